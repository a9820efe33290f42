/*
 * Throws a lobbed grenade that explodes and damages players near its blast point. Throw picks a
 * direction with some random spread and a speed based on the owner's gun, then broadcasts
 * RPCA_Throw. RPCA_Throw builds the same FlashbangProjectile on every client and stores it in
 * Flying under a "playerId:throwId" key. When the projectile calls Bang, damage is worked out from
 * the owner's estimated DPS and RPCA_Bang is broadcast. RPCA_Bang removes and destroys the
 * matching projectile, plays the explosion, and has each client damage the players it owns inside
 * Radius.
 */
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using UnboundLib;
using UnboundLib.GameModes;
using UnboundLib.Networking;
using UnityEngine;

namespace LanroRex.Cards
{
    /// <summary>A thrown grenade that explodes and damages nearby players.</summary>
    internal static class DiceGrenade
    {
        public const float Radius = 6f;
        public const float DpsMultiplier = 1f;
        private const float Spread = 8f;

        private static readonly Color Frag = new Color(0.55f, 0.75f, 0.4f);
        /// <summary>
        /// Grenades in flight by key, so RPCA_Bang can find the projectile it refers to; an entry
        /// leaves only when its bang arrives.
        /// </summary>
        private static readonly Dictionary<string, FlashbangProjectile> Flying = new Dictionary<string, FlashbangProjectile>();
        /// <summary>
        /// A counter on each client; joined with the player id it gives a key that is unique across
        /// clients.
        /// </summary>
        private static int _throws;

        internal static void Throw(Player owner)
        {
            var aim = (Vector2)owner.data.aimDirection;
            // An aim near zero falls back to facing right, so a zero vector is never normalized.
            var dir = aim.sqrMagnitude > 0.01f ? aim.normalized : Vector2.right;
            // Rotates the aim by a random angle within ±Spread (8) degrees.
            dir = Quaternion.Euler(0f, 0f, Random.Range(-Spread, Spread)) * dir;

            FlashbangMono.BaseBullet(owner.data.weaponHandler.gun, out var baseSpeed, out var baseGravity);

            // The launch speed is 1.5 times the gun's base bullet speed, and the grenade uses the
            // gun's bullet gravity.
            NetworkingManager.RPC(typeof(DiceGrenade), nameof(RPCA_Throw),
                owner.playerID, _throws++, (Vector2)owner.transform.position, dir * baseSpeed * 1.5f, baseGravity);
        }

        [UnboundRPC]
        private static void RPCA_Throw(int playerId, int throwId, Vector2 start, Vector2 velocity, float gravity)
        {
            var owner = PlayerManager.instance.players.Find(p => p.playerID == playerId);
            if (owner == null)
            {
                return;
            }

            var art = CardArt.Sprite("concussiongrenade");
            var picture = Sprites.Create("Dice grenade picture", art, start, 1f, Frag, 60);
            // Scales the art to one world unit tall, or keeps scale 1 when the art is missing.
            picture.transform.localScale = Vector3.one * (art != null ? 1f / art.bounds.size.y : 1f);

            var root = new GameObject("Dice grenade");
            root.transform.position = start;
            // Passing true keeps the picture where it was placed while it follows the root.
            picture.transform.SetParent(root.transform, true);

            var projectile = root.AddComponent<FlashbangProjectile>();
            projectile.Init(owner, picture.transform, velocity, gravity, $"{playerId}:{throwId}", throwId, Bang);
            Flying[projectile.Key] = projectile;
        }

        private static void Bang(FlashbangProjectile projectile, Vector2 at)
        {
            // With DpsMultiplier at 1, the damage equals the owner's estimated DPS.
            float damage = PlayerDps.Estimate(projectile.Owner) * DpsMultiplier;
            NetworkingManager.RPC(typeof(DiceGrenade), nameof(RPCA_Bang), projectile.Owner.playerID, projectile.Key, at, damage);
        }

        [UnboundRPC]
        private static void RPCA_Bang(int playerId, string key, Vector2 at, float damage)
        {
            // A key this client doesn't have is tolerated: the effects and damage below still run.
            if (Flying.TryGetValue(key, out var projectile))
            {
                Flying.Remove(key);
                if (projectile != null)
                {
                    Object.Destroy(projectile.gameObject);
                }
            }

            var owner = PlayerManager.instance.players.Find(p => p.playerID == playerId);
            Sounds.Play(Sounds.Flashbang, at, 0.6f, 1f);
            Smoke.Puff(at, 1.2f);
            LanroRex.Instance.StartCoroutine(Boom(at));

            foreach (var player in PlayerManager.instance.players)
            {
                // Only players owned by this client take damage here, so each victim is hit once,
                // by its own client; the thrower is skipped, teammates are not.
                if (player == owner || player.data.dead || !player.data.view.IsMine)
                {
                    continue;
                }
                if (Vector2.Distance(player.transform.position, at) > Radius)
                {
                    continue;
                }
                var dir = ((Vector2)player.transform.position - at).normalized;
                player.data.healthHandler.CallTakeDamage(dir * damage, at, null, owner, true);
            }
        }

        private static IEnumerator Boom(Vector2 at)
        {
            var boom = Sprites.Create("Dice grenade boom", CardArt.Sprite("boom"), at, 1f, Color.white, 92);
            // Scales the boom art to 12 units wide, twice Radius, so the picture spans the blast
            // area.
            float baseScale = boom.sprite != null ? 12f / boom.sprite.bounds.size.x : 12f;
            for (float t = 0f; t < 0.35f; t += Time.deltaTime)
            {
                float k = t / 0.35f;
                // Grows from 40% to full size along a square-root curve while alpha fades as 1 -
                // k².
                boom.transform.localScale = Vector3.one * baseScale * Mathf.Lerp(0.4f, 1f, Mathf.Sqrt(k));
                boom.color = new Color(1f, 1f, 1f, 1f - k * k);
                yield return null;
            }
            Object.Destroy(boom.gameObject);
        }
    }
}
