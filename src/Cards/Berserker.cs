using System.Collections;
using UnityEngine;
using HarmonyLib;
using ModdingUtils.MonoBehaviours;

namespace LanroRex.Cards
{
    /// <summary>
    /// Berserker: each time you take damage you attack and move faster for 4s, stacking up to 5 times.
    /// </summary>
    public class Berserker : ChaosCard
    {
        public static CardInfo Card;

        // +15% faster per stack.
        public const float PerStack = 15f / 100f;
        public const int MaxStacks = 5;
        public const float Duration = 4f;

        public static readonly Color Rage = new Color(1f, 0.2f, 0.15f);

        protected override string GetTitle() => "Berserker";
        protected override string GetDescription() =>
            $"Each time you take damage, you attack and move faster for {Duration:0}s. Stacks up to {MaxStacks} times.";
        protected override GameObject GetCardArt() => CardArt.Template<Art.BerserkerArt>("Berserker art");
        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Uncommon;
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.DestructiveRed;

        protected override CardInfoStat[] CardStats() => [
            Stat("ATKSPD when hit", $"+{PerStack * 100:0}%", positive: true),
            Stat("Speed when hit", $"+{PerStack * 100:0}%", positive: true),
            Stat("HP", "+50%", positive: true),
        ];

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
        {
            statModifiers.health = 1.5f;
        }
    }

    /// <summary>
    /// The stacks themselves: one effect per player, refreshed by each hit.
    /// </summary>
    public class BerserkerRage : ReversibleEffect
    {
        private int _stacks;
        private float _timeLeft;
        private float _nextSpark;
        private bool _started;

        // Stacks expire all at once, so one more damage restarts the count from one.
        public override void OnUpdate()
        {
            _timeLeft -= Time.deltaTime;
            // Expiry or death ends the effect with all its stacks.
            if (_timeLeft <= 0f || data.dead) { Destroy(); return; }

            // Sparks come faster with more stacks.
            if (Time.time >= _nextSpark)
            {
                // One stack sparks every 0.25s; five stacks every 0.05s.
                _nextSpark = Time.time + 0.25f / _stacks;
                LanroRex.Instance.StartCoroutine(Spark(player));
            }
        }

        public override void OnStart() => _started = true;

        private void Set(int stacks)
        {
            _stacks = stacks;
            // Copies multiply the bonus. Five stacks with two copies give 1.5: shot delay ×0.4 and
            // movement ×2.5.
            float bonus = Berserker.PerStack * stacks * Mathf.Max(1, ChaosCard.Count(player, Berserker.Card));
            // The first grant happens before OnStart; later ones have to clear first, or the
            // multipliers stack on top of each other instead of replacing one another.
            if (_started) ClearModifiers(true);
            // Attack speed is a delay between shots, so faster means dividing it.
            gunStatModifier.attackSpeed_mult = 1f / (1f + bonus);
            characterStatModifiersModifier.movementSpeed_mult = 1f + bonus;   // CharacterStatModifiers.movementSpeed_mult
            if (_started) ApplyModifiers();
        }

        // A spark flares somewhere about the body, rises and burns out, scaled to the player's size.
        private static IEnumerator Spark(Player player)
        {
            // Spark spread, size and rise all scale with twice the body radius.
            float reach = 2f * Effects.Thrown.BodyRadius(player);
            Vector3 at = player.transform.position + new Vector3(
                UnityEngine.Random.Range(-0.4f, 0.4f) * reach,
                UnityEngine.Random.Range(-0.3f, 0.2f) * reach, 0f);
            SpriteRenderer sr = Sprites.Create("Berserker spark", CardArt.Sprite("spark"), at, 0.35f * reach, Berserker.Rage,
                sortingOrder: 95);
            for (float t = 0f; t < 0.5f && sr != null; t += Time.deltaTime)
            {
                float f = t / 0.5f;
                sr.transform.position = at + Vector3.up * 1.2f * reach * f;
                sr.transform.rotation = Quaternion.Euler(0f, 0f, t * 300f);
                sr.color = new Color(Berserker.Rage.r, Berserker.Rage.g + 0.5f * f, Berserker.Rage.b, 1f - f);
                yield return null;
            }
            if (sr != null) Destroy(sr.gameObject);
        }

        public static void Hit(Player player)
        {
            BerserkerRage rage = player.gameObject.GetComponent<BerserkerRage>();
            if (rage == null)
            {
                rage = player.gameObject.AddComponent<BerserkerRage>();
                // Must be set before Set, which reads the player's card count.
                rage.player = player;
            }
            // Every hit restarts the full duration, even at max stacks.
            rage._timeLeft = Berserker.Duration;
            int stacks = Mathf.Min(Berserker.MaxStacks, rage._stacks + 1);
            // At the cap the modifiers are not reapplied; only the timer refreshes.
            if (stacks != rage._stacks) rage.Set(stacks);
        }
    }

    /// <summary>
    /// Spots hits by watching HP drop across the damage method.
    /// </summary>
    [HarmonyPatch(typeof(HealthHandler), nameof(HealthHandler.DoDamage))]
    internal static class BerserkerDamagePatch
    {
        /// <summary>
        /// A null or dead character records zero, and the postfix returns early on those anyway.
        /// </summary>
        private static void Prefix(CharacterData ___data, out float __state)
            => __state = ___data != null && !___data.dead ? ___data.health : 0f;

        private static void Postfix(CharacterData ___data, float __state)
        {
            try
            {
                // Only an actual health drop counts. Damage that leaves health unchanged adds no
                // stack.
                if (___data == null || ___data.dead || ___data.health >= __state
                    || ChaosCard.Count(___data.player, Berserker.Card) == 0) return;
                BerserkerRage.Hit(___data.player);
            }
            catch (System.Exception e)
            {
                LanroRex.Log.LogError($"Berserker: {e}");
            }
        }
    }
}
