/*
 * Lets bullets pass through a player, either through a dodge ability component or through the
 * Lucky Clover chance. A high-priority Harmony prefix on ProjectileHit.Hit checks each fresh enemy
 * hit. If the ability's TryDodge or Dodges succeeds, it records the player as hit by that bullet
 * and skips the original, so no damage or hit effects happen. The clover chance comes from the
 * bullet's shared seed, so every peer reaches the same answer. Only clover dodges show the rising
 * clover.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using ModdingUtils.Extensions;
using ModdingUtils.RoundsEffects;

namespace LanroRex.Cards
{
    [HarmonyPatch(typeof(ProjectileHit), "Hit")]
    [HarmonyPriority(Priority.High)]
    internal static class LuckyCloverPatch
    {
        private static bool Prefix(ProjectileHit __instance, HitInfo hit, List<HealthHandler> ___playersHit)
        {
            if (hit.transform == null)
            {
                return true;
            }
            Player player = hit.transform.GetComponent<Player>();
            // Own bullets, dead targets and players already recorded for this bullet go straight
            // to the original.
            if (player == null || player == __instance.ownPlayer || player.data.dead || ___playersHit.Contains(player.data.healthHandler))
            {
                return true;
            }

            // BulletStopMono is tried before ReflexesMono, and either ability is tried only while
            // the player isn't blocking.
            ReflexesMono ability = player.GetComponent<BulletStopMono>();
            if (ability == null)
            {
                ability = player.GetComponent<ReflexesMono>();
            }
            bool blockedShot = ability != null && !player.data.block.IsBlocking() && ability.TryDodge(__instance);
            if (!blockedShot && !LuckyClover.Dodges(player, __instance))
            {
                return true;
            }

            // Recording the player makes later calls for this bullet take the early return above
            // instead of rolling again.
            ___playersHit.Add(player.data.healthHandler);
            if (!blockedShot)
            {
                LanroRex.Instance.StartCoroutine(LuckyClover.Pop(player));
            }
            // Skipping the original Hit lets the bullet pass without touching the player.
            return false;
        }
    }

    /// <summary>
    /// * 10% chance for a bullet to pass through you, stacking up to 85%
    /// * +20% damage, +15% move speed, -15% HP
    /// </summary>
    public class LuckyClover : ChaosCard
    {
        public static CardInfo Card;

        public static readonly Color Green = new Color(0.35f, 0.85f, 0.4f);
        public const float Chance = 0.1f;
        public const float DodgeCap = 0.85f;
        private const int Salt = 11;

        protected override string GetTitle()
        {
            return "Lucky Clover";
        }

        protected override string GetDescription()
        {
            return "10% chance for a bullet to pass right through you.";
        }

        protected override GameObject GetCardArt()
        {
            return CardArt.Template<Art.LuckyCloverArt>("Lucky Clover art");
        }

        protected override CardInfo.Rarity GetRarity()
        {
            return CardInfo.Rarity.Common;
        }

        protected override CardThemeColor.CardThemeColorType GetTheme()
        {
            return CardThemeColor.CardThemeColorType.PoisonGreen;
        }

        protected override CardInfoStat[] CardStats()
        {
            return new CardInfoStat[]
            {
                Stat("Dodge", "10%"),
                Stat("Damage", "+20%"),
                Stat("Move speed", "+15%"),
                Stat("HP", "-15%", false),
            };
        }

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
        {
            gun.damage = 1.2f;
            statModifiers.movementSpeed = 1.15f;
            statModifiers.health = 0.85f;
        }

        // The shot's seed decides, so every player checks the same bullet the same way.
        // Stacks approach the 85% ceiling.
        internal static bool Dodges(Player target, ProjectileHit bullet)
        {
            int count = ChaosCard.Count(target, LuckyClover.Card);
            Effects.BulletSeed seed = bullet.GetComponent<Effects.BulletSeed>();
            // A bullet without a BulletSeed never dodges.
            if (count == 0 || seed == null)
            {
                return false;
            }
            // One copy gives 10%, two 19%, three 27.1%. The 85% cap takes over from 19 copies,
            // where 1 − 0.9^19 ≈ 86.5%.
            float chance = Mathf.Min(LuckyClover.DodgeCap, 1f - Mathf.Pow(1f - LuckyClover.Chance, count));
            // Adding 97 × playerID to the salt gives each target its own roll from the same bullet
            // seed; a roll below chance dodges.
            return SharedRandom.Roll(seed.Seed, LuckyClover.Salt + 97 * target.playerID) < chance;
        }

        internal static IEnumerator Pop(Player player)
        {
            SpriteRenderer clover = Sprites.Create("Lucky Clover dodge", CardArt.Sprite("clover"), player.transform.position, 1f, Color.white, 90);
            float size = clover.sprite != null ? 1.2f / clover.sprite.bounds.size.x : 1f;
            Vector3 start = player.transform.position + Vector3.up * 1.5f;
            for (float t = 0f; t < 0.6f; t += Time.deltaTime)
            {
                float progress = t / 0.6f;
                clover.transform.position = start + Vector3.up * progress;
                // Grows from 0.6 to 1.2 times size over the first third, then holds while it rises
                // one unit and fades over 0.6s.
                clover.transform.localScale = Vector3.one * size * (0.6f + 0.6f * Mathf.Sin(Mathf.Min(1f, progress * 3f) * Mathf.PI / 2f));
                clover.color = new Color(1f, 1f, 1f, 1f - progress * progress);
                yield return null;
            }
            Destroy(clover.gameObject);
        }
    }
}
