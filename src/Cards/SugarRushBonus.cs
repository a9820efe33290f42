/*
 * A timed RoundBonus that ends itself once game time reaches endsAt, and draws a fading coloured
 * trail behind the player while it is active. The trail lives on its own child GameObject, which
 * is created in OnStart and destroyed in OnOnDestroy.
 */
using LanroRex.Effects;
using UnityEngine;

namespace LanroRex.Cards
{
    public class SugarRushBonus : RoundBonus
    {
        /// <summary>
        /// Absolute Time.time value at which OnUpdate reverts and removes the bonus;
        /// SugarRush.StartRush sets it.
        /// </summary>
        public float endsAt;

        [HideWhenVanished] private TrailRenderer _trail;

        public override void OnStart()
        {
            base.OnStart();

            var go = new GameObject("Sugar Rush trail");
            // Passing false places the child at the player's position instead of keeping its
            // earlier world placement.
            go.transform.SetParent(player.transform, false);
            _trail = go.AddComponent<TrailRenderer>();
            // Trail segments last 0.35 s and narrow from a width of 0.9 to 0.
            _trail.time = 0.35f;
            _trail.startWidth = 0.9f;
            _trail.endWidth = 0;
            // A sorting order of -1 draws the trail behind renderers at order 0 on the same layer.
            _trail.sortingOrder = -1;

            // Borrow the default sprite material so the trail has one
            var probe = new GameObject("material probe");
            // The probe is destroyed right away, and only its shared material is kept.
            _trail.material = probe.AddComponent<SpriteRenderer>().sharedMaterial;
            Object.Destroy(probe);

            var gradient = new Gradient();
            // Colour runs from pink through yellow to light blue along the trail, while alpha
            // fades from 0.8 to 0.
            gradient.SetKeys(
                new[]
                {
                    new GradientColorKey(new Color(1, 0.45f, 0.75f), 0),
                    new GradientColorKey(new Color(1, 0.9f, 0.4f), 0.5f),
                    new GradientColorKey(new Color(0.5f, 0.85f, 1), 1),
                },
                new[]
                {
                    new GradientAlphaKey(0.8f, 0),
                    new GradientAlphaKey(0, 1),
                });
            _trail.colorGradient = gradient;
        }

        public override void OnUpdate()
        {
            if (Time.time >= endsAt)
            {
                // Revert comes before Destroy so the stat changes are undone while the component
                // is still live.
                Revert();
                Destroy(this);
            }
        }

        public override void OnOnDestroy()
        {
            base.OnOnDestroy();
            // The trail is a separate GameObject, so without this it would outlive the component.
            if (_trail != null) Destroy(_trail.gameObject);
        }
    }
}
