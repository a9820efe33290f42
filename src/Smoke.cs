/*
 * Spawns a short cloud of grey smoke at a point. A one-shot particle system emits a single burst
 * of 28 soft round particles that drift upward, grow and fade, and then the system destroys its
 * own GameObject. All puffs share one material, created on first use by copying the default sprite
 * material and giving it the circle texture from Sprites.
 */
using UnityEngine;

namespace LanroRex
{
    public static class Smoke
    {
        static Material _material;

        static Material Material
        {
            get
            {
                if (_material == null)
                {
                    // A new SpriteRenderer comes with Unity's default sprite material, so a
                    // throwaway object is made only to copy that material and is then destroyed.
                    var probe = new GameObject("material probe");
                    _material = new Material(probe.AddComponent<SpriteRenderer>().sharedMaterial) { mainTexture = Sprites.Circle.texture };
                    Object.Destroy(probe);
                }
                return _material;
            }
        }

        public static void Puff(Vector3 position, float size = 1f)
        {
            var go = new GameObject("Smoke puff");
            go.transform.position = position;
            var ps = go.AddComponent<ParticleSystem>();
            // A newly added system plays on awake, and Unity refuses to change the duration while
            // it is playing, so it is stopped and cleared until the single Play at the end.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = ps.main;
            main.duration = 0.2f;
            main.loop = false;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.6f, 1.1f);
            // Speeds, start sizes and the shape radius all scale with size. For example, size 2
            // gives speeds of 3 to 9, start sizes of 1.8 to 3.6 and a radius of 1.2.
            main.startSpeed = new ParticleSystem.MinMaxCurve(1.5f * size, 4.5f * size);
            main.startSize = new ParticleSystem.MinMaxCurve(0.9f * size, 1.8f * size);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, 360f * Mathf.Deg2Rad);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.55f, 0.55f, 0.6f, 0.85f), new Color(0.8f, 0.8f, 0.85f, 0.85f));
            // A slight negative gravity makes the smoke rise slowly.
            main.gravityModifier = -0.05f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // With looping off, the system stops once its duration and its last particle are over,
            // and Destroy then removes the object, so callers need no reference to it.
            main.stopAction = ParticleSystemStopAction.Destroy;

            var emission = ps.emission;
            emission.rateOverTime = 0f;
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, 28) });

            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = 0.6f * size;

            var size_ot = ps.sizeOverLifetime;
            size_ot.enabled = true;
            // Each particle grows from 0.7 to 1.6 times its start size over its life.
            size_ot.size = new ParticleSystem.MinMaxCurve(1f,
                AnimationCurve.Linear(0f, 0.7f, 1f, 1.6f));

            var color_ot = ps.colorOverLifetime;
            color_ot.enabled = true;
            var gradient = new Gradient();
            // White colour keys leave the start colour unchanged, so only the alpha fades: from
            // full, to 0.8 at 30% of the particle's life, to zero at its end.
            gradient.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.8f, 0.3f), new GradientAlphaKey(0f, 1f) });
            color_ot.color = gradient;

            var limit = ps.limitVelocityOverLifetime;
            limit.enabled = true;
            // Speeds above 0.5 are damped each frame, so the fast burst slows into a drifting
            // cloud.
            limit.limit = 0.5f;
            limit.dampen = 0.15f;

            var renderer = go.GetComponent<ParticleSystemRenderer>();
            renderer.material = Material;
            renderer.sortingOrder = 50;

            ps.Play();
        }
    }
}
