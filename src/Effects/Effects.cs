using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnboundLib;
using UnityEngine;
using LanroRex;
using LanroRex.Cards;

namespace LanroRex.Effects
{
    /// <summary>
    /// Helpers for thrown objects that have to agree with the path a round would take.
    /// </summary>
    internal static class Thrown
    {
        internal static int WallMask(Player player)
        {
            Gun gun = player != null ? player.data.weaponHandler.gun : null;
            GameObject prefab = gun != null && gun.projectiles != null && gun.projectiles.Length > 0 ? gun.projectiles[0].objectToSpawn : null;
            RayCastTrail template = prefab != null ? prefab.GetComponent<RayCastTrail>() : null;
            // Without a player, gun, first projectile or RayCastTrail on it, a fixed fallback mask
            // is used instead.
            return template != null ? (int)template.mask : -5;
        }

        // Straight at the aim point, with the drop compensated for the gun's projectile speed.
        internal static Vector2 StraightAim(Player player)
        {
            Vector2 direction = player.data.input.aimDirection;
            // Near-zero aim is left alone so it is not nudged into a direction. The offset is 0.13
            // over a speed clamped to 1..100, so speed 10 lowers the aim by 0.013 and no gun
            // shifts it by more than 0.13.
            if (direction.sqrMagnitude > 0.01f) direction = direction - Vector2.up * 0.13f / Mathf.Clamp(player.data.weaponHandler.gun.projectileSpeed, 1f, 100f);
            // Zero-length aim would not normalize, so it falls back to facing right.
            return direction.sqrMagnitude <= 0.01f ? Vector2.right : direction.normalized;
        }

        // Nearest wall on a segment, same ray the round uses.
        internal static bool HitsWall(Vector2 from, Vector2 to, int mask, out Vector2 point)
        {
            // Stays at the segment end when nothing qualifies.
            point = to;
            Vector2 delta = to - from;
            float length = delta.magnitude;
            if (length <= 0f) return false;
            float nearest = float.MaxValue;
            RaycastHit2D[] hits = Physics2D.RaycastAll(from, delta, length, mask);
            foreach (RaycastHit2D hit in hits)
            {
                // Skips hits at distance zero, hits no nearer than the best so far, and anything
                // under a player's root. Players are bodies, not walls, and the nearest is kept
                // whatever order the hits come in.
                if (!hit || hit.distance <= 0f || hit.distance >= nearest || hit.transform.root.GetComponent<Player>() != null) continue;
                nearest = hit.distance;
                point = hit.point;
            }
            // True only if some hit passed the filter.
            return nearest < float.MaxValue;
        }

        // Nearest opponent along the segment, body radius plus reach.
        internal static Player FirstOpponent(Player owner, Vector2 from, Vector2 to, float reach, out Vector2 at)
        {
            at = to;
            Player found = null;
            float nearestParam = float.MaxValue;
            Vector2 delta = to - from;
            float length = delta.magnitude;
            foreach (Player candidate in PlayerManager.instance.players)
            {
                // Self, teammates and the dead are never candidates.
                if (candidate == null || candidate == owner || candidate.teamID == owner.teamID || candidate.data.dead) continue;
                Vector2 center = candidate.transform.position;
                // Projects the centre onto the segment, clamped to its ends. A zero-length segment
                // tests against the start point.
                float param = length > 0f ? Mathf.Clamp(Vector2.Dot(center - from, delta / length), 0f, length) : 0f;
                Vector2 nearest = from + (length > 0f ? delta / length * param : Vector2.zero);
                // On equal distance along the segment, the earlier player in the list is kept.
                if (Vector2.Distance(center, nearest) > BodyRadius(candidate) + reach || param >= nearestParam) continue;
                found = candidate;
                nearestParam = param;
                at = nearest;
            }
            return found;
        }

        internal static float BodyRadius(Player p)
        {
            CircleCollider2D circle = p.GetComponent<CircleCollider2D>();
            // Only the x scale is used. Without a circle collider the radius is taken as half that
            // scale.
            return circle != null ? circle.radius * p.transform.localScale.x : 0.5f * p.transform.localScale.x;
        }
    }

    /// <summary>
    /// All rolls below come from randomSeed, so every client running this with the same seed gets
    /// the same outcome.
    /// </summary>
    [HarmonyPatch(typeof(Gun), "BulletInit")]
    internal static class BulletPatch
    {
        // Salts for the rolls off the round's own seed.
        private const int RouletteSalt = 1;
        /// <summary>
        /// Distinct salts keep speed, colour and roulette rolls independent of each other.
        /// </summary>
        private const int DiscoSpeedSalt = 2;
        private const int DiscoColorSalt = 3;

        private static void Postfix(Gun __instance, GameObject bullet, int usedNumberOfProjectiles, float damageM, float randomSeed, bool useAmmo)
        {
            ProjectileHit hit = bullet.GetComponent<ProjectileHit>();
            Player owner = hit != null ? hit.ownPlayer : null;
            // Rounds without a ProjectileHit or an owner are left untouched.
            if (owner == null) return;
            // Added before the early returns, so sidearm and shrapnel rounds carry the seed too.
            bullet.AddComponent<BulletSeed>().Seed = randomSeed;

            // Sidearm rounds branch off before any of the rest.
            if (__instance.GetComponent<SidearmGun>() != null) { SidearmMono.OnPistolBullet(owner, bullet); return; }
            // Shrapnel takes the round over when it handles it.
            if (Shrapnel.OnBulletInit(owner, bullet, hit)) return;

            // Disco Rounds: speed spreads by powers of five, color off its own roll
            if (ChaosCard.Count(owner, DiscoRounds.Card) > 0)
            {
                MoveTransform move = bullet.GetComponent<MoveTransform>();
                if (move != null)
                {
                    // A roll of 0 gives 0.6x speed, 0.5 about 1.34x and 1 gives 3x.
                    float multiplier = DiscoRounds.MinSpeed * Mathf.Pow(5f, SharedRandom.Roll(randomSeed, DiscoSpeedSalt));
                    move.localForce *= multiplier;
                }
                Color pick = Color.HSVToRGB(SharedRandom.Roll(randomSeed, DiscoColorSalt), 0.85f, 1f);
                BulletLook.Paint(bullet, pick);
            }
            // Russian Roulette: each stack is its own chance at the jackpot, rolled off the round's seed
            int stacks = ChaosCard.Count(owner, RussianRoulette.Card);
            bool flatFourX = false;
            // Stack i uses salt 1 + 100*i, so it never lands on the disco salts 2 and 3.
            for (int i = 0; i < stacks; i++)
                if (SharedRandom.Roll(randomSeed, RouletteSalt + 100 * i) < RussianRoulette.LuckyChance)
                {
                    // Stacks compound: two hits in one round give 16x damage.
                    hit.damage *= RussianRoulette.LuckyMultiplier;
                    flatFourX = true;
                }
            // The look is applied once however many stacks hit.
            if (flatFourX)
            {
                BulletLook.Paint(bullet, new Color(1f, 0.08f, 0.08f));
                BulletLook.Scale(bullet, RussianRoulette.LuckyScale);                             // 4x damage reads as an obvious hitter
            }
            // Jackpot spins off the same randomSeed
            if (ChaosCard.Count(owner, Jackpot.Card) > 0) Jackpot.Spin(owner, bullet, hit, randomSeed);

            // Kamehameha paints every round blue
            if (Kamehameha.Of(owner) != null) BulletLook.Paint(bullet, Kamehameha.Blue);

            // Snowball: stacks raise the round's damage and size
            SnowballMono snowball = owner.GetComponent<SnowballMono>();
            if (snowball != null && snowball.Stacks > 0)
            {
                hit.damage *= snowball.DamageMultiplier;
                BulletLook.Grow(bullet, hit, snowball.SizeScale);
            }

            // Damage multipliers rolled at fire
            hit.damage *= Momentum.DamageFor(owner);
            hit.damage *= MightySmall.DamageFor(owner);
            hit.damage *= Adrenaline.DamageFor(owner);
            hit.damage *= OneIsEnough.DamageFor(owner);
            // Premeditation damage applies only on the owner's client, as do the two calls below.
            if (owner.data.view.IsMine) hit.damage *= Premeditation.DamageFor(owner);
            if (owner.data.view.IsMine) OneMore.OnShot(owner, bullet, hit);
            if (owner.data.view.IsMine) RazorSharp.OnShot(owner, bullet, hit);

            // Heavy Rounds: every stack multiplies the slug's size
            int heavy = ChaosCard.Count(owner, HeavyRounds.Card);
            // Two stacks give 2.25x size, three give about 3.38x.
            if (heavy > 0) BulletLook.Grow(bullet, hit, Mathf.Pow(HeavyRounds.BulletSize, heavy));

            // Tailwind speeds up every projectile you fire
            float haste = Tailwind.SpeedFor(owner);
            // A neutral value skips the lookup.
            if (haste != 1f)
            {
                MoveTransform tailwindMove = bullet.GetComponent<MoveTransform>();
                if (tailwindMove != null) tailwindMove.localForce *= haste;
            }

            // Dice: face three grows the round
            foreach (DiceBonus bonus in owner.GetComponents<DiceBonus>())
            {
                // Each DiceBonus showing three grows the round again, so two of them give 2.25x.
                if (bonus.Face == 3) BulletLook.Grow(bullet, hit, DiceBonus.OneShotSize);
            }

            // Precision Shooter: the lock-on bonus adds damage and size
            float locked = PrecisionShooter.BonusFor(owner);
            if (locked > 0f)
            {
                // A bonus of 0.4 gives 1.4x damage and 1.1x size.
                hit.damage *= 1f + locked;
                BulletLook.Scale(bullet, 1f + locked * 0.25f); // +25% size per point of bonus
            }

            // Boxer: the round leaves the barrel carrying a boxing glove.
            if (ChaosCard.Count(owner, Boxer.Card) > 0) bullet.AddComponent<BoxerGlove>();
            Haymaker.OnShot(owner, bullet, hit);

            KegLauncherMono keg = owner.GetComponent<KegLauncherMono>();
            if (keg != null && keg.NextIsKeg()) KegBullet.Make(bullet);

            Rock.OnShot(owner, bullet);

            BlockThis.OnShot(owner, bullet, hit);
            RainBullets.OnShot(owner, bullet);
            Wraparound.OnShot(owner, bullet);
            PointBlank.OnShot(owner, bullet);
            UnholyPact.OnShot(owner, bullet);

            // Vanish: some rounds stun whoever they catch.
            if (VanishMono.OnShot(owner))
            {
                bullet.AddComponent<VanishStunBullet>();
                BulletLook.Paint(bullet, Vanish.StunColor);
                BulletLook.Scale(bullet, 1.5f);
            }

            // Puppeteer: a shot lifts the veil, and a clone's rounds deal nothing.
            PuppeteerMono.OnShot(owner);
            if (PuppeteerClones.IsClone(owner)) PuppeteerClones.MakeHarmless(bullet, hit);

            // Ammo: both only on shots that use ammo, on the owner's client.
            if (useAmmo && owner.data.view.IsMine)
            {
                SilverBullet.OnShot(owner, __instance, bullet, hit);
                StreetSmart.OnShot(owner, __instance);
            }
        }
    }

    // The round's seed, for effects that roll off it later.
    public class BulletSeed : MonoBehaviour
    {
        /// <summary>
        /// The randomSeed handed to BulletInit for this round.
        /// </summary>
        public float Seed;
    }

    [HarmonyPatch(typeof(Player), "FullReset")]
    internal static class CardResetPatch
    {
        /// <summary>
        /// This mod's own assembly. Any component whose type comes from it counts as a mod effect.
        /// </summary>
        private static readonly Assembly ModAssembly = typeof(CardResetPatch).Assembly;

        // Runs before FullReset: removes every effect component this mod added to the player.
        private static void Prefix(Player __instance)
        {
            // Inactive children are included. The list is built first so nothing is destroyed
            // mid-enumeration.
            List<MonoBehaviour> ours = __instance.GetComponentsInChildren<MonoBehaviour>(true)
                .Where(c => c != null && c.GetType().Assembly == ModAssembly).ToList();
            // Removed immediately so the components are already gone when FullReset runs.
            foreach (MonoBehaviour effect in ours) if (effect != null) UnityEngine.Object.DestroyImmediate(effect);
            if (ours.Count > 0) LanroRex.Log.LogInfo($"Card reset: removed {ours.Count} LanroRex effects from player {__instance.playerID}");
        }
    }
}
