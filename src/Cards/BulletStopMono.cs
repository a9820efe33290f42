/*
 * Holds each bullet this player dodges frozen in place and then fires it back toward its shooter
 * as this player's own green bullet. OnDodged records the bullet's spot, speed and a random seed
 * in _frozen and disables its movement and trail. Update shakes each held bullet around its
 * recorded spot every frame. OnWindowClosed hands the bullets to this player, aims and speeds them
 * up again, and empties the list. Rearm also empties the list, and OnDestroy releases every held
 * bullet before the component goes.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace LanroRex.Cards
{
    public class BulletStopMono : ReflexesMono
    {
        protected override float Window => 0.75f;
        protected override float Cooldown => 5f;
        protected override bool Ripples => false;

        /// <summary>
        /// Bullets currently held, each at most once; filled by OnDodged and emptied by
        /// OnWindowClosed or Rearm.
        /// </summary>
        private readonly List<Frozen> _frozen = new List<Frozen>();

        private class Frozen
        {
            public ProjectileHit Hit;
            public MoveTransform Move;
            public RayCastTrail Trail;
            public Player Shooter;
            public Vector3 At;
            /// <summary>
            /// At least 30, so a slow bullet still returns quickly: a bullet moving at 12 comes
            /// back at 30, one moving at 50 keeps 50.
            /// </summary>
            public float Speed;
            /// <summary>
            /// Random phase in [0, 100) so bullets held together don't shake in step.
            /// </summary>
            public float Seed;
        }

        protected override void OnDodged(ProjectileHit bullet)
        {
            MoveTransform move = bullet.GetComponent<MoveTransform>();
            RayCastTrail trail = bullet.GetComponent<RayCastTrail>();
            // A bullet without a MoveTransform can't be frozen, and a bullet already held is not
            // recorded a second time.
            if (move == null || _frozen.Exists(f => f.Hit == bullet))
            {
                return;
            }
            _frozen.Add(new Frozen
            {
                Hit = bullet,
                Move = move,
                Trail = trail,
                Shooter = bullet.ownPlayer,
                At = bullet.transform.position,
                Speed = Mathf.Max(30f, move.velocity.magnitude),
                Seed = UnityEngine.Random.value * 100f,
            });
            // With movement off the bullet stops, and Update then pins it near At.
            move.enabled = false;
            if (trail != null)
            {
                trail.enabled = false;
            }
        }

        protected override void OnWindowClosed()
        {
            foreach (Frozen frozen in _frozen)
            {
                // Bullets destroyed while held are skipped.
                if (frozen.Hit == null || frozen.Move == null)
                {
                    continue;
                }
                ProjectileHit bullet = frozen.Hit;
                // Snaps the bullet back from its shake offset before aiming.
                bullet.transform.position = frozen.At;
                // Aims at a living shooter; with no shooter, or a dead one, it aims back along the
                // bullet's own reverse heading.
                Vector3 away = frozen.Shooter != null && !frozen.Shooter.data.dead
                    ? frozen.Shooter.transform.position - frozen.At
                    : -bullet.transform.forward * 10f;
                // A shooter standing on the freeze point gives a near-zero vector that can't be
                // normalized, so it falls back to the reverse heading.
                away = away.sqrMagnitude > 0.001f ? away.normalized : -bullet.transform.forward;

                bullet.ownPlayer = _player;
                SpawnedAttack attack = bullet.GetComponent<SpawnedAttack>();
                if (attack != null)
                {
                    attack.spawner = _player;
                }
                // Reads the bullet's private playersHit list through reflection and empties it, so
                // targets it already struck can be hit again; a null list is skipped.
                Traverse.Create(bullet).Field("playersHit").GetValue<List<HealthHandler>>()?.Clear();
                BulletLook.Paint(bullet.gameObject, BulletStop.Green);
                frozen.Move.simulateGravity = 1;
                frozen.Move.velocity = away * frozen.Speed;
                // Faces the new velocity, using world forward as the up axis.
                bullet.transform.rotation = Quaternion.LookRotation(away, Vector3.forward);
                frozen.Move.enabled = true;
                if (frozen.Trail != null)
                {
                    frozen.Trail.teamID = _player.playerID;
                    frozen.Trail.enabled = true;
                }
            }
            _frozen.Clear();
        }

        private void Update()
        {
            foreach (Frozen frozen in _frozen)
            {
                if (frozen.Hit != null)
                {
                    // Fast phase of 40 radians a second plus the seed; x and y run at different
                    // rates, so the 0.05-unit shake is not a plain circle.
                    float t = Time.time * 40f + frozen.Seed;
                    frozen.Hit.transform.position = frozen.At
                        + new Vector3(Mathf.Sin(t), Mathf.Cos(t * 1.3f), 0f) * 0.05f;
                }
            }
        }

        internal override void Rearm()
        {
            base.Rearm();
            // Forgets held bullets without releasing them.
            _frozen.Clear();
        }

        protected override void OnDestroy()
        {
            // Releases any held bullets before the component is destroyed.
            OnWindowClosed();
            base.OnDestroy();
        }
    }
}
