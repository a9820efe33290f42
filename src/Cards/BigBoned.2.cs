using LanroRex.Art;
using Photon.Pun;
using System.Collections;
using System.Collections.Generic;
using UnboundLib;
using UnboundLib.GameModes;
using UnityEngine;

namespace LanroRex.Cards
{
    /// <summary>
    /// Grows the player, and refunds the size: +1% HP and +1% speed for every 1% of size above
    /// regular.
    /// </summary>
    public class BigBoned : ChaosCard
    {
        public static CardInfo Card;

        protected override string GetTitle()
        {
            return "Big Boned";
        }

        protected override string GetDescription()
        {
            return "Bigger is better: +1% HP and speed per 1% of extra size.";
        }

        public const float SizeMultiplier = 1.6f;

        protected override GameObject GetCardArt()
        {
            return CardArt.Template<BigBonedArt>("Big Boned art");
        }

        protected override CardInfo.Rarity GetRarity()
        {
            return CardInfo.Rarity.Rare;
        }

        protected override CardThemeColor.CardThemeColorType GetTheme()
        {
            return CardThemeColor.CardThemeColorType.NatureBrown;
        }

        protected override CardInfoStat[] CardStats()
        {
            return new[]
            {
                Stat("Size", $"+{(SizeMultiplier - 1f):0%}"),
                Stat("HP", $"+{(SizeMultiplier - 1f):0%}", true),
                Stat("Speed", $"+{(SizeMultiplier - 1f):0%}", true)
            };
        }

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
        {
            // Every copy sets the same 1.6 multiplier; the stats shown advertise 60%.
            statModifiers.sizeMultiplier = SizeMultiplier;
        }

        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health,
            Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            var mono = player.gameObject.GetOrAddComponent<BigBonedMono>();
            // Card stats are still updating when the card is applied; recalculate a couple of
            // frames later so the new size is picked up.
            LanroRex.Instance.ExecuteAfterFrames(2, mono.Recalculate);
        }

        public override void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health,
            Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            var mono = player.GetComponent<BigBonedMono>();
            // Count still includes the copy being removed, so the bonus goes only when the last
            // copy leaves.
            if (ChaosCard.Count(player, Card) <= 1)
            {
                UnityEngine.Object.Destroy(mono);
            }
        }

        // Recompute at the start of every point, for everyone carrying the card.
        internal static IEnumerator OnPointStart(IGameModeHandler gm)
        {
            foreach (var mono in UnityEngine.Object.FindObjectsOfType<BigBonedMono>())
            {
                mono.Recalculate();
            }

            yield break;
        }
    }

    /// <summary>
    /// Compensating bonus for Big Boned: +1% health and movement speed per 1% of size above
    /// plain. Sizes at or below plain give no bonus.
    /// </summary>
    public class BigBonedMono : MonoBehaviour
    {
        private BigBonedBonus _bonus;

        public void Recalculate()
        {
            // Guards the deferred call: the component may be destroyed during the two-frame wait,
            // and the Unity null check catches that.
            if (this == null)
            {
                return;
            }

            // The old bonus is removed before adding a new one, so repeated recalculation never
            // stacks bonuses.
            if (_bonus != null)
            {
                _bonus.Destroy();
            }

            var stats = GetComponent<CharacterStatModifiers>();
            // Only size above 1 counts: a multiplier of 1.6 gives 60% extra, so health and speed
            // are both multiplied by 1.6, and 0.8 gives nothing.
            float extra = Mathf.Max(0f, stats.sizeMultiplier - 1f);

            _bonus = gameObject.AddComponent<BigBonedBonus>();
            // Lasts for any number of lives; it is replaced by Recalculate or removed on destroy
            // rather than expiring.
            _bonus.SetLivesToEffect(int.MaxValue);
            _bonus.characterDataModifier.maxHealth_mult = 1f + extra;
            _bonus.characterStatModifiersModifier.movementSpeed_mult = 1f + extra;
            LanroRex.Log.LogInfo($"Big Boned: player {GetComponent<Player>().playerID} extra size {extra:P0} -> +{extra:P0} HP and speed");
        }

        /// <summary>
        /// Removing the component, including the last copy's removal, must also undo the health and
        /// speed bonus.
        /// </summary>
        private void OnDestroy()
        {
            if (_bonus != null)
            {
                _bonus.Destroy();
            }
        }
    }

    public class BigBonedBonus : ModdingUtils.MonoBehaviours.ReversibleEffect
    {
    }
}
