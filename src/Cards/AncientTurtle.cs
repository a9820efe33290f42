/*
 * A card kept out of normal draws (GetEnabled returns false) that raises health to 2.2x and lowers
 * movement speed to 0.85x. On add it attaches both the Tortoise Shell component and
 * AncientTurtleMono. AncientTurtleMono adds 10% of max HP per copy to the player's health
 * regeneration and keeps that amount in step with max health. On removal the turtle component is
 * dropped once at most one copy is counted. The shell component it shares with Tortoise Shell is
 * dropped only when no Tortoise Shell card remains.
 */
using UnityEngine;
using UnboundLib;
using UnboundLib.Cards;
using ModdingUtils.Extensions;

namespace LanroRex.Cards
{
    /// <summary>Hidden combo: Tortoise Shell with extra regen.</summary>
    public class AncientTurtle : ChaosCard
    {
        public static CardInfo Card;

        public const float DamageTaken = 0.30f;
        public const float Regen = 0.10f;

        protected override string GetTitle() => "Ancient Turtle";

        protected override string GetDescription() => $"Secret combo! Regen <color=#9be36b>10%</color> HP/s.\nStanding still: <color=#9be36b>-70%</color> damage taken, no knockback.";

        protected override GameObject GetCardArt() => CardArt.Template<Art.AncientTurtleArt>("Ancient Turtle art");

        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Rare;

        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.NatureBrown;

        public override bool GetEnabled() => false;

        protected override CardInfoStat[] CardStats() => new[]
        {
            Stat("HP", "+120%", positive: true),
            Stat("Speed", "-15%", positive: false)
        };

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
        {
            statModifiers.health = 2.2f;
            statModifiers.movementSpeed = 0.85f;
        }

        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            player.gameObject.GetOrAddComponent<TortoiseShellMono>();
            // GetOrAddComponent keeps one instance of each component per player, however many
            // copies are added.
            player.gameObject.GetOrAddComponent<AncientTurtleMono>();
        }

        public override void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            if (Count(player, Card) <= 1)
            {
                Object.Destroy(player.GetComponent<AncientTurtleMono>());
                // The shell component is shared, so it stays while any Tortoise Shell card still
                // needs it.
                if (Count(player, TortoiseShell.Card) == 0) Object.Destroy(player.GetComponent<TortoiseShellMono>());
            }
        }
    }

    /// <summary>Adds 10% of max HP per card to the player's regeneration, following max HP as it changes.</summary>
    public class AncientTurtleMono : MonoBehaviour
    {
        private Player _player;
        private TortoiseShellMono _shell;
        /// <summary>
        /// The regeneration this component has added so far. Only the difference is ever applied,
        /// so the game's own regeneration value is never overwritten.
        /// </summary>
        private float _regenAdded;

        private void Start()
        {
            _player = GetComponent<Player>();
            _shell = GetComponent<TortoiseShellMono>();
        }

        private void Update()
        {
            if (_player == null) return;
            if (_shell == null) _shell = GetComponent<TortoiseShellMono>();

            // Max keeps at least one stack's worth while the component exists, even if the count
            // reads zero.
            int stacks = Mathf.Max(1, ChaosCard.Count(_player, AncientTurtle.Card));
            float regen = _player.data.maxHealth * AncientTurtle.Regen * stacks;
            if (!Mathf.Approximately(regen, _regenAdded))
            {
                // Only the change is added. For example, max HP 220 with one stack gives 22; if
                // max HP rises to 300 the target becomes 30 and just 8 more is added.
                _player.data.healthHandler.regeneration += regen - _regenAdded;
                _regenAdded = regen;
            }
        }

        private void OnDestroy()
        {
            // Removes exactly what was added, so other regeneration sources are left as they were.
            if (_player != null) _player.data.healthHandler.regeneration -= _regenAdded;
        }
    }
}
