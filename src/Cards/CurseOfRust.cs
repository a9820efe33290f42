/*
 * Curse that sets the holder's gun back to the base firing delay and normal bullet speed each time
 * Hold runs. Both values are overwritten rather than scaled, so any bonuses on them are discarded.
 */
using System.Collections;
using System.Collections.Generic;
using LanroRex.Art;
using UnityEngine;

namespace LanroRex.Cards
{
    public class CurseOfRust : Curse
    {
        public static CardInfo Card;

        /// <summary>The base delay between shots.</summary>
        public const float BaseAttackSpeed = 0.3f;

        protected override string GetTitle() => "Curse of Rust";

        protected override string GetDescription() => "Everyone's attack speed and bullet speed go back to normal.";

        protected override GameObject GetCardArt() => CardArt.Template<CurseOfRustArt>("Curse of Rust art");

        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Rare;

        public override string Code => "Ru";

        protected override IEnumerable<CardInfoStat> CurseStats()
        {
            yield return Stat("attack speed", "Base");
            yield return Stat("bullet speed", "Base");
        }

        public override void Hold(Player player)
        {
            var gun = player.data.weaponHandler.gun;
            // A multiplier of 1 and a projectile speed of 1 are the neutral values. Together with
            // BaseAttackSpeed they undo every bonus to fire rate and bullet speed.
            gun.attackSpeed = BaseAttackSpeed;
            gun.attackSpeedMultiplier = 1f;
            gun.projectileSpeed = 1f;
        }
    }
}
