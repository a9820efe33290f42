/*
 * Curse aimed at the player with the most bounces. Score adds the three bounce counters on the
 * gun, so 3 reflects plus 1 random bounce give 4. Hold sets all three counters to zero, so bullets
 * from the holder's gun stop bouncing.
 */
using System.Collections;
using System.Collections.Generic;
using LanroRex.Art;
using UnityEngine;

namespace LanroRex.Cards
{
    public class CurseOfStone : Curse
    {
        public static CardInfo Card;

        protected override string GetTitle() => "Curse of Stone";

        protected override string GetDescription() => "Whoever has the most bounces: their bullets stop bouncing.";

        protected override GameObject GetCardArt() => CardArt.Template<CurseStoneArt>("Curse of Stone art");

        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Uncommon;

        public override string Code => "St";

        protected override IEnumerable<CardInfoStat> CurseStats()
        {
            yield return Stat("bounces", "No");
        }

        public override float Score(Player player)
        {
            var gun = player.data.weaponHandler.gun;
            // Smart and random bounces are weighted the same as plain reflects.
            return gun.reflects + gun.smartBounce + gun.randomBounces;
        }

        public override void Hold(Player player)
        {
            var gun = player.data.weaponHandler.gun;
            gun.reflects = 0;
            gun.smartBounce = 0;
            gun.randomBounces = 0;
        }
    }
}
