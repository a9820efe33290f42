/*
 * Lowers the damage a player's own bullets, mines and explosions do to them, for each Safety
 * Goggles copy held. The card itself gives one bounce, 1.25 times health and 0.9 times movement
 * speed. A Harmony prefix on HealthHandler.CallTakeDamage scales the incoming damage vector before
 * the original method uses it.
 */
using System;
using UnityEngine;
using HarmonyLib;
using UnboundLib;
using UnboundLib.Cards;
using LanroRex.Art;

namespace LanroRex.Cards;

public class SafetyGoggles : ChaosCard
{
    public static CardInfo Card;

    public const float SelfDamageTaken = 0.7f;

    protected override string GetTitle() => "Safety Goggles";
    protected override string GetDescription() => "Your own bullets, mines and explosions hurt you 30% less.";
    protected override GameObject GetCardArt() => CardArt.Template<SafetyGogglesArt>("Safety Goggles art");
    protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Common;
    protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.DefensiveBlue;
    protected override CardInfoStat[] CardStats() => new CardInfoStat[]
    {
        Stat("Self-damage","-30%"), Stat("Bounces","+1"), Stat("HP","+25%"), Stat("Speed","-10%", false),
    };

    public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
    {
        gun.reflects = 1;
        statModifiers.health = 1.25f;
        statModifiers.movementSpeed = 0.9f;
    }
}

[HarmonyPatch(typeof(HealthHandler), "CallTakeDamage")]
internal static class SafetyGogglesPatch
{
    private static void Prefix(ref Vector2 damage, Player damagingPlayer, CharacterData ___data)
    {
        try
        {
            var player = ___data == null ? null : ___data.player;
            // Only hits the player deals to itself are scaled; nothing is scaled while
            // PotatoBomb.Exploding is set, and a zero vector is left alone.
            if (player == null || damagingPlayer != player || PotatoBomb.Exploding || damage == Vector2.zero) return;

            int cards = ChaosCard.CountRaw(player, SafetyGoggles.Card);
            // Copies stack by multiplication: two cards give 0.7 squared, which is 0.49, so 100
            // self-damage becomes 49.
            if (cards > 0) damage *= Mathf.Pow(SafetyGoggles.SelfDamageTaken, cards);
        }
        catch (Exception e)
        {
            // On a failure the error is logged and the damage goes through unchanged, so the hit
            // itself still happens.
            LanroRex.Log.LogError($"Safety Goggles: {e}");
        }
    }
}
