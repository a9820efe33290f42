using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnboundLib;
using UnboundLib.Networking;
using UnboundLib.GameModes;
using UnityEngine;

namespace LanroRex.Cards
{
    /// <summary>Bullets that hit the ground, a wall, or run out of range leave a mine there for a few seconds.
    /// It detonates when anyone lingers inside (spawner included) or it is shot down.
    /// </summary>
    public class Landmines : ChaosCard
    {
        public static CardInfo Card;

        /// <summary>How hard it hurts, as a multiplier of the player's current DPS.</summary>
        public const float DpsMultiplier = 0.3f;

        /// <summary>Seconds until a mine that has not detonated removes itself.</summary>
        public const float Lifetime = 6f;

        /// <summary>Seconds a mine is safe from its own spawner stepping on it at birth.</summary>
        public const float ArmTime = 0.3f;

        public const float ShotRadius = 0.8f;

        /// <summary>How close a player must be to set a mine off.</summary>
        public const float TriggerRadius = 1.5f;

        /// <summary>The blast itself — wider than the trigger, so stepping off in time still gets you.</summary>
        public const float BlastRadius = 3.5f;

        /// <summary>Per player at once — the oldest standing mine gives way beyond this.</summary>
        public const int MaxPerPlayer = 12;

        public const float Width = 1.2f;

        protected override string GetTitle()
        {
            return "Landmines";
        }

        protected override string GetDescription()
        {
            return "Your bullets that hit the ground or a wall leave a mine there for 6s. It explodes when anyone walks near it or shoots it, you included.\n<color=#FFD24A>Combo with Surprise Delivery + Hot Potato</color>";
        }

        protected override GameObject GetCardArt()
        {
            return CardArt.Template<Art.LandminesArt>("Landmines art");
        }

        protected override CardInfo.Rarity GetRarity()
        {
            return CardInfo.Rarity.Common;
        }

        protected override CardThemeColor.CardThemeColorType GetTheme()
        {
            return CardThemeColor.CardThemeColorType.DestructiveRed;
        }

        /// <summary>
        /// The 30% is DpsMultiplier. A player at 200 DPS sets mines worth 60. The blast reaches 3.5
        /// while the trigger is 1.5, so a player 3 units away when a mine goes off is still hit.
        /// </summary>
        protected override CardInfoStat[] CardStats()
        {
            return new CardInfoStat[]
            {
                ChaosCard.Stat("Mine", "30% DPS", positive: true),
                ChaosCard.Stat("Bullet speed", "+50%", positive: true),
            };
        }

        public override void SetupCard(
            CardInfo cardInfo,
            Gun gun,
            ApplyCardStats cardStats,
            CharacterStatModifiers statModifiers)
        {
            // Faster shots land sooner; set only — never compound on re-stack.
            gun.projectileSpeed = 1.5f;
        }

        // All mines go when a point starts, or a dead player's mine would sit until its own Lifetime.
        internal static IEnumerator OnPointStart(IGameModeHandler gm)
        {
            Landmine.ClearAll();

            yield break;
        }

        /// <summary>Checks soon whether the player's cards now form a combo.</summary>
        public override void OnAddCard(
            Player player,
            Gun gun,
            GunAmmo gunAmmo,
            CharacterData data,
            HealthHandler health,
            Gravity gravity,
            Block block,
            CharacterStatModifiers characterStats)
        {
            Combos.MergeSoon(player);
        }
    }
}
