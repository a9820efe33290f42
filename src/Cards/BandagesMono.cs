/*
 * A per-player component that adds health regeneration once its player has been calm for
 * Bandages.Wait seconds, and shows a pulsing red cross on a white plate above them while it does.
 * Calm means not losing health, not dead, and staying within 0.15 units of an anchor point. Update
 * resets the calm clock on any of those, and BlockAction and outside callers reset it through
 * Interrupt. The regeneration is changed only by the difference from what this component added
 * last frame, so OnDestroy can take back exactly its own share.
 */
using UnboundLib;
using UnityEngine;

namespace LanroRex.Cards
{
    /// <summary>
    /// Bandages: after 2s of calm, a red cross grows above you and you regenerate
    /// 10% max HP/s. Blocking, shooting, moving or being hit resets the wait.
    /// </summary>
    public class BandagesMono : MonoBehaviour
    {
        private static readonly Color Red = new Color(0.9f, 0.1f, 0.12f);

        private Player _player;
        private Vector2 _anchor;
        /// <summary>
        /// Time of the last disturbance. Healing measures the wait from here.
        /// </summary>
        private float _calmSince;
        private float _lastHealth;
        /// <summary>
        /// The regeneration this component currently contributes. Keeping it lets each change apply
        /// as a delta and leaves regeneration from other sources alone.
        /// </summary>
        private float _regenAdded;

        // Two seconds of calm, standing still and unhurt.
        private bool Healing => Time.time - _calmSince >= Bandages.Wait;

        [HideWhenVanished] private SpriteRenderer _plate;
        [HideWhenVanished] private SpriteRenderer _barH;
        [HideWhenVanished] private SpriteRenderer _barV;

        private void Start()
        {
            _player = GetComponent<Player>();
            _anchor = transform.position;
            _calmSince = Time.time;
            // Seeded from current health so the first Update does not read a drop.
            _lastHealth = _player.data.health;
            _plate = Sprites.Create("Bandages plate", Sprites.Square, transform.position, 0.62f, Color.white, 60);
            _barH = Sprites.Create("Bandages cross", Sprites.Square, transform.position, 1f, Red, 61);
            _barV = Sprites.Create("Bandages cross", Sprites.Square, transform.position, 1f, Red, 61);
            // Unsubscribed again in OnDestroy.
            _player.data.block.BlockAction += OnBlock;
        }

        private void OnBlock(BlockTrigger.BlockTriggerType trigger) => Interrupt();

        internal void Interrupt()
        {
            _anchor = transform.position;
            _calmSince = Time.time;
        }

        private void Update()
        {
            if (_player == null) return;
            Vector2 pos = transform.position;
            // Only a drop of more than 0.01 HP counts as a hit, so tiny float noise does not reset
            // the wait. Movement is measured from the anchor, which moves on each reset.
            if (_player.data.health < _lastHealth - 0.01f || _player.data.dead
                || Vector2.Distance(pos, _anchor) > 0.15f)
            {
                _anchor = pos;
                _calmSince = Time.time;
            }
            // Stored every frame, so a heal never reads as damage on the next comparison.
            _lastHealth = _player.data.health;

            // Treated as at least one copy. For example, with a Regen of 0.1, 100 max HP and two
            // copies, extra is 20 per second.
            int count = Mathf.Max(1, ChaosCard.Count(_player, Bandages.Card));
            float extra = Healing && !_player.data.dead ? _player.data.maxHealth * Bandages.Regen * count : 0f;
            // The delta is applied, so going from 20 to 0 subtracts exactly 20.
            if (!Mathf.Approximately(extra, _regenAdded))
            {
                _player.data.healthHandler.regeneration += extra - _regenAdded;
                _regenAdded = extra;
            }

            ShowCross();
        }

        // The cross grows in over 0.2s once healing starts and beats like a heart,
        // sitting above the player.
        private void ShowCross()
        {
            bool show = !_player.data.dead && Healing;
            _barH.enabled = _barV.enabled = _plate.enabled = show;
            if (!show) return;
            // Ramps from 0 to 1 over 0.2s after the wait ends. At 0.1s into healing it is 0.5.
            float fill = Mathf.Clamp01((Time.time - _calmSince - Bandages.Wait) / 0.2f);
            float beat = Mathf.Sin(Time.time * 8f);
            // The beat swings the size by up to 12%. The square root makes a larger player's cross
            // bigger, but less than in proportion.
            float size = 0.62f * fill * (1f + 0.12f * beat) * Mathf.Sqrt(transform.localScale.x);
            Vector3 top = transform.position + Vector3.up * (1.6f * transform.localScale.y + 0.9f);
            _plate.transform.position = top;
            _plate.transform.localScale = Vector3.one * size;
            _plate.color = Color.white;
            // Multiplying a Color scales its alpha as well, so the next line sets it back to 1.
            Color bright = Red * (1f + 0.25f * beat);
            bright.a = 1f;
            _barH.transform.position = _barV.transform.position = top;
            // The two bars are 78% long and 26% thick relative to the plate, crossed at the same
            // point.
            _barH.transform.localScale = new Vector3(size * 0.78f, size * 0.26f, 1f);
            _barV.transform.localScale = new Vector3(size * 0.26f, size * 0.78f, 1f);
            _barH.color = _barV.color = bright;
        }

        private void OnDestroy()
        {
            if (_player != null)
            {
                // Removes exactly what this component added.
                _player.data.healthHandler.regeneration -= _regenAdded;
                _player.data.block.BlockAction -= OnBlock;
            }
            foreach (SpriteRenderer r in new[] { _plate, _barH, _barV })
                if (r != null) Destroy(r.gameObject);
        }
    }
}
