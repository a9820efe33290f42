/*
 * Iron Will multiplies health by 1.4 and makes its holder ignore stuns and silences. Two Harmony
 * prefixes, on StunHandler.StartStun and SilenceHandler.StartSilence, ask Has whether the
 * handler's player holds the card; if so they zero the matching CharacterData timer, show a brief
 * spark through ShrugOff, and return false so the game's own method is skipped.
 */
using System.Collections;
using HarmonyLib;
using LanroRex.Art;
using UnboundLib.Cards;
using UnityEngine;

namespace LanroRex.Cards
{
    public class IronWill : ChaosCard
    {
        public static CardInfo Card;

        public const float HealthMultiplier = 1.4f;

        /// <summary>
        /// Shared by every player, so the half-second limit is global: a spark on one player also
        /// holds back another player's spark within that window.
        /// </summary>
        private static float _lastSpark;

        protected override string GetTitle() => "Iron Will";

        protected override string GetDescription()
            => "Nothing stops you: stuns and silences don't work on you.";

        protected override GameObject GetCardArt() => CardArt.Template<IronWillArt>("Iron Will art");

        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Uncommon;
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.DefensiveBlue;

        protected override CardInfoStat[] CardStats() => new[]
        {
            Stat("HP", "+40%", local: true),
            Stat("Stun", "Immune", local: true),
            Stat("Silence", "Immune", local: true),
        };

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
        {
            statModifiers.health = HealthMultiplier;
        }

        /// <summary>True if this component is on a player who has Iron Will.</summary>
        internal static bool Has(Component c)
        {
            // A null component, or one on an object without a Player, counts as not having the
            // card.
            var player = c != null ? c.GetComponent<Player>() : null;
            return player != null && ChaosCard.Count(player, Card) > 0;
        }

        /// <summary>A pale blue spark above the player, instead of nothing at all.</summary>
        internal static void ShrugOff(Component c)
        {
            // At most one spark every half second.
            if (Time.time - _lastSpark < 0.5f) return;
            _lastSpark = Time.time;
            LanroRex.Instance.StartCoroutine(Spark(c.transform));
        }

        private static IEnumerator Spark(Transform player)
        {
            var spark = Sprites.Create("Iron Will spark", CardArt.Sprite("twinkle"),
                player.position, 1f, new Color(0.75f, 0.85f, 1f), 80);
            // Makes the sprite 1.2 units wide at full size, or uses scale 1.2 when the art is
            // missing.
            var baseScale = spark.sprite != null ? 1.2f / spark.sprite.bounds.size.x : 1.2f;
            // The loop also stops once the player's transform is destroyed; the sprite is removed
            // either way.
            for (var t = 0f; t < 0.35f && player != null; t += Time.deltaTime)
            {
                var f = t / 0.35f;
                spark.transform.position = player.position + Vector3.up * 1.8f;
                // Sin(f·π) grows from 0 to full size at 0.175 s and back to 0 by 0.35 s, while the
                // spark turns half a circle.
                spark.transform.localScale = Vector3.one * baseScale * Mathf.Sin(f * Mathf.PI);
                spark.transform.rotation = Quaternion.Euler(0, 0, f * 180f);
                yield return null;
            }
            Object.Destroy(spark.gameObject);
        }
    }

    /// <summary>
    /// Stuns and silences on an Iron Will player are cancelled before they start, with a spark in their place.
    /// </summary>
    [HarmonyPatch(typeof(StunHandler), "StartStun")]
    internal static class IronWillStunPatch
    {
        private static bool Prefix(StunHandler __instance)
        {
            if (!IronWill.Has(__instance)) return true;
            // Clearing the timer leaves no stun duration on the character even though the start is
            // skipped.
            __instance.GetComponent<CharacterData>().stunTime = 0f;
            IronWill.ShrugOff(__instance);
            return false;
        }
    }

    /// <summary>
    /// Same handling for silence, clearing silenceTime instead.
    /// </summary>
    [HarmonyPatch(typeof(SilenceHandler), "StartSilence")]
    internal static class IronWillSilencePatch
    {
        private static bool Prefix(SilenceHandler __instance)
        {
            if (!IronWill.Has(__instance)) return true;
            __instance.GetComponent<CharacterData>().silenceTime = 0f;
            IronWill.ShrugOff(__instance);
            return false;
        }
    }
}
