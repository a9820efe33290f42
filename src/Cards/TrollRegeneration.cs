/*
 * A card that adds health and, through a per-player component, keeps regeneration equal to 4% of
 * current max HP per copy while cutting lifesteal. The component remembers exactly how much
 * regeneration it added and how much lifesteal it took, changes each only by the difference each
 * frame, and gives both back when destroyed.
 */
using HarmonyLib;
using LanroRex.Art;
using LanroRex.Effects;
using UnboundLib;
using UnityEngine;

namespace LanroRex.Cards
{
    public class TrollRegeneration : ChaosCard
    {
        public static CardInfo Card;

        /// <summary>
        /// Stat multiplier, regeneration share of max HP per copy, and lifesteal share kept per
        /// copy.
        /// </summary>
        public const float HealthMultiplier = 1.4f;
        public const float RegenPerMaxHealth = 0.04f;
        public const float LifestealKept = 0.5f;

        protected override string GetTitle() => "Troll Regeneration";

        protected override string GetDescription() =>
            "You regenerate 4% of your max HP per second.\n" +
            "<color=#FFD24A>Combo with Tortoise Shell</color>";

        protected override GameObject GetCardArt() =>
            CardArt.Template<TrollRegenerationArt>("Troll Regeneration art");

        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Uncommon;
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.PoisonGreen;

        protected override CardInfoStat[] CardStats() => new[]
        {
            ChaosCard.Stat("HP", "+40%"),
            ChaosCard.Stat("Regen", "4% HP/s"),
            ChaosCard.Stat("Lifesteal", "-50%", false),
        };

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
        {
            statModifiers.health = HealthMultiplier;
        }

        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health,
            Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            // Combos.MergeSoon is called for the player before the component is added.
            Combos.MergeSoon(player);
            player.gameObject.GetOrAddComponent<TrollRegenerationMono>();
        }

        public override void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health,
            Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            // The component is destroyed only when Count reports at most one copy, which hands
            // back its changes.
            if (Count(player, Card) <= 1) Object.Destroy(player.GetComponent<TrollRegenerationMono>());
        }
    }

    public class TrollRegenerationMono : MonoBehaviour
    {
        private Player _player;
        /// <summary>
        /// Regeneration this component has added and not yet removed.
        /// </summary>
        private float _regenAdded;
        /// <summary>
        /// Lifesteal this component has taken away and not yet returned.
        /// </summary>
        private float _lifestealRemoved;

        private void Start()
        {
            _player = GetComponent<Player>();
        }

        private void Update()
        {
            if (_player == null) return;
            // Never below 1, so the effect holds even while Count reads 0.
            int copies = Mathf.Max(1, ChaosCard.Count(_player, TrollRegeneration.Card));

            // Fraction of the current max HP, recomputed so a max-health change scales it
            // without double counting.
            float regen = _player.data.maxHealth * TrollRegeneration.RegenPerMaxHealth * copies;
            // Only the difference is applied: max HP 100 with one copy adds 4; raising max HP to
            // 140 gives 5.6, adding 1.6 more.
            if (!Mathf.Approximately(regen, _regenAdded))
            {
                _player.data.healthHandler.regeneration += regen - _regenAdded;
                _regenAdded = regen;
            }

            // Each copy halves the lifesteal; what was taken is tracked so it can be given back.
            var stats = _player.data.stats;
            // Adding back what was taken rebuilds the base value; one copy takes 50%, two take
            // 75%, so base 0.4 with one copy leaves 0.2 and the next frame finds nothing to
            // change.
            float want = (stats.lifeSteal + _lifestealRemoved) * (1f - Mathf.Pow(TrollRegeneration.LifestealKept, copies));
            if (!Mathf.Approximately(want, _lifestealRemoved))
            {
                stats.lifeSteal -= want - _lifestealRemoved;
                _lifestealRemoved = want;
            }
        }

        private void OnDestroy()
        {
            if (_player == null) return;
            // Returns exactly the tracked amounts.
            _player.data.healthHandler.regeneration -= _regenAdded;
            _player.data.stats.lifeSteal += _lifestealRemoved;
        }
    }
}
