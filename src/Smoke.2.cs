/*
 * Spawns self-cleaning smoke puffs. Puff builds a temporary particle object that fires one burst
 * of 28 particles; they spread out, grow and fade. The stop action destroys the object once all
 * particles are gone. Every puff shares one material, built on first use.
 */
using UnityEngine;

namespace LanroRex
{
    /// <summary>
    /// A cloud of radially-expanding, fading smoke.
    /// </summary>
    public static class Smoke
    {
        private static Material _material;

        private static Material Material
        {
            get
            {
                // The material is made once, by copying a SpriteRenderer's default material and
                // swapping in the soft circle texture.
                if (_material == null)
                {
                    var probe = new GameObject("material probe");
                    _material = new Material(probe.AddComponent<SpriteRenderer>().sharedMaterial)
                    {
                        mainTexture = Sprites.Circle.texture
                    };
                    // The probe object only supplies that default material and is removed straight
                    // after the copy.
                    Object.Destroy(probe);
                }

                return _material;
            }
        }

        /// <summary>
        /// A one-shot puff of smoke at <paramref name="position"/>.
        /// </summary>
        public static void Puff(Vector3 position, float size = 1f)
        {
            var smokeObject = new GameObject("Smoke puff");
            smokeObject.transform.position = position;

            var system = smokeObject.AddComponent<ParticleSystem>();
            // A new system can start playing at once, and its duration can't be set while it
            // plays, so it is stopped and cleared before setup.
            system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = system.main;
            main.duration = 0.2f;
            main.loop = false;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.6f, 1.1f);
            // size scales speed, particle size and emitter radius together: size 2 gives speeds of
            // 3 to 9 and sizes of 1.8 to 3.6.
            main.startSpeed = new ParticleSystem.MinMaxCurve(1.5f * size, 4.5f * size);
            main.startSize = new ParticleSystem.MinMaxCurve(0.9f * size, 1.8f * size);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.55f, 0.55f, 0.6f, 0.85f), new Color(0.8f, 0.8f, 0.85f, 0.85f));
            // The slight negative gravity lets the smoke drift upward.
            main.gravityModifier = -0.05f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.stopAction = ParticleSystemStopAction.Destroy;

            var emission = system.emission;
            emission.rateOverTime = 0f;
            // With no continuous emission, this single burst at time 0 is the whole puff.
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, 28) });

            var shape = system.shape;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = 0.6f * size;

            var sizeOverLifetime = system.sizeOverLifetime;
            sizeOverLifetime.enabled = true;
            sizeOverLifetime.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.7f, 1f, 1.6f));

            var colorOverLifetime = system.colorOverLifetime;
            colorOverLifetime.enabled = true;
            var gradient = new Gradient();
            gradient.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.8f, 0.3f), new GradientAlphaKey(0f, 1f) }
            );
            colorOverLifetime.color = gradient;

            var limitVelocity = system.limitVelocityOverLifetime;
            limitVelocity.enabled = true;
            // Particles faster than 0.5 are damped, so the burst bursts out fast and then lingers.
            limitVelocity.limit = 0.5f;
            limitVelocity.dampen = 0.15f;

            var renderer = smokeObject.GetComponent<ParticleSystemRenderer>();
            renderer.material = Material;
            // Order 50 draws the smoke above sprites made by Sprites.Create, whose default order
            // is 10.
            renderer.sortingOrder = 50;

            system.Play();
        }
    }
}
