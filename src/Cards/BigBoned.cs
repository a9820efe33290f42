using System.Collections;
using System.Linq;
using ModdingUtils.MonoBehaviours;
using UnboundLib;
using UnboundLib.GameModes;
using UnityEngine;

namespace LanroRex.Cards
{
    /// <summary>
    /// Big Boned: large body, +2% HP and speed per 1% of size added. Cards that resize
    /// change the body afterwards, so the bonus re-reads the size.
    /// </summary>
    public class BigBoned : ChaosCard
    {
        public static CardInfo Card;

        /// <summary>Size added by the card.</summary>
        public const float SizeMultiplier = 1.4f;

        /// <summary>HP and speed added per 1% of extra size, so 40% size gives +80% HP and speed.</summary>
        public const float BonusPerSize = 2f;

        protected override string GetTitle() => "Big Boned";
        protected override string GetDescription() =>
            "Bigger is better: +2% HP and speed per 1% of extra size.";
        protected override GameObject GetCardArt() => CardArt.Template<Art.BigBonedArt>("Big Boned art");
        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Rare;
        protected override CardThemeColor.CardThemeColorType GetTheme() =>
            CardThemeColor.CardThemeColorType.NatureBrown;
        protected override CardInfoStat[] CardStats()
        {
            return new CardInfoStat[]
            {
                Stat("Size", "+40%", positive: false),
                Stat("HP", "+80%", positive: true),
                Stat("Speed", "+80%", positive: true),
            };
        }

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
        {
            statModifiers.sizeMultiplier = SizeMultiplier;
        }

        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            var mono = player.gameObject.GetOrAddComponent<BigBonedMono>();
            // Deferred two frames so the size read includes this card's size change.
            LanroRex.Instance.ExecuteAfterFrames(2, mono.Recalculate);
        }

        public override void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            // The mono stays while more than one copy is counted. Removing the mono drops the
            // bonus through its OnDestroy.
            if (ChaosCard.Count(player, Card) <= 1)
            {
                Object.Destroy(player.GetComponent<BigBonedMono>());
            }
        }

        /// <summary>
        /// Re-read every point, so resize cards picked later change the bonus.
        /// </summary>
        internal static IEnumerator OnPointStart(IGameModeHandler gm)
        {
            foreach (var mono in Object.FindObjectsOfType<BigBonedMono>())
            {
                mono.Recalculate();
            }
            yield break;
        }
    }

    public class BigBonedMono : MonoBehaviour
    {
        private BigBonedBonus _bonus;

        /// <summary>Recomputes both stats from the current size, so resizing cards stack without compounding.</summary>
        public void Recalculate()
        {
            // Catches a mono already destroyed before a deferred call runs.
            if (this == null)
            {
                return;
            }

            // Drops the previous bonus first, so bonuses never pile up one per point.
            if (_bonus != null)
            {
                _bonus.Destroy();
            }

            var stats = GetComponent<CharacterStatModifiers>();
            // A size below 1 gives no bonus rather than a loss. Example: size 1.4 gives extra 0.4,
            // bonus 0.8, and both multipliers become 1.8.
            var extra = Mathf.Max(0f, stats.sizeMultiplier - 1f);
            var bonus = extra * BigBoned.BonusPerSize;

            _bonus = gameObject.AddComponent<BigBonedBonus>();
            // int.MaxValue lives so deaths never use up the effect.
            _bonus.SetLivesToEffect(int.MaxValue);
            _bonus.characterDataModifier.maxHealth_mult = 1f + bonus;
            _bonus.characterStatModifiersModifier.movementSpeed_mult = 1f + bonus;

            LanroRex.Log.LogInfo($"Big Boned: player {GetComponent<Player>().playerID} extra size {extra:P0} -> +{bonus:P0} HP and speed");
        }

        private void OnDestroy()
        {
            // Removing the bonus here reverts HP and speed when the card's mono goes away.
            if (_bonus != null)
            {
                _bonus.Destroy();
            }
        }
    }

    /// <summary>Reversible HP and speed bonus from Big Boned.</summary>
    public class BigBonedBonus : ReversibleEffect
    {
    }
}
