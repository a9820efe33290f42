/*
 * Boosts bullet damage against targets with more max HP than the shooter. Multiplier turns the HP
 * gap into a factor. A Harmony prefix on ProjectileHit.RPCA_DoHit combines that factor with
 * Bully's, scales the projectile's damage for the hit and keeps the old value in __state. The
 * postfix puts the old damage back, so the change lasts only for that one hit call.
 */
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace LanroRex.Cards;

/// <summary>
/// +1% damage per 5 max HP your target has more than you (up to +300%).
/// The hit patch also applies Bully's multiplier.
/// </summary>
public class GiantSlayer : ChaosCard
{
    public static CardInfo Card;

    public const float HpPerPercent = 5f;
    public const float MaxBonus = 3f;

    protected override string GetTitle() => "Giant Slayer";

    protected override string GetDescription() =>
        "+1% damage per 5 max HP your target has over you (up to +300%).\n" +
        "<color=#FFD24A>Combo with Mighty Small</color>";

    protected override GameObject GetCardArt() =>
        CardArt.Template<Art.GiantSlayerArt>("Giant Slayer art");

    protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Uncommon;

    protected override CardThemeColor.CardThemeColorType GetTheme() =>
        CardThemeColor.CardThemeColorType.DestructiveRed;

    protected override CardInfoStat[] CardStats() => new[]
    {
        Stat("Vs bigger HP", "+1%/5 HP", true),
        Stat("Size", "-15%", true),
        Stat("Move speed", "+40%", true),
    };

    public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats,
        CharacterStatModifiers statModifiers)
    {
        // 0.85 and 1.4 match the -15% size and +40% move speed stats.
        statModifiers.sizeMultiplier = 0.85f;
        statModifiers.movementSpeed = 1.4f;
    }

    public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data,
        HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
    {
        Combos.MergeSoon(player);
    }

    internal static float Multiplier(Player shooter, Player target, int copies)
    {
        var gap = target.data.maxHealth - shooter.data.maxHealth;
        // Example: a target with 300 max HP against a shooter with 100 gives a gap of 200, and
        // 200/5/100 = 0.4, so the factor is 1.4 with one copy and 1.8 with two. The +300% cap is
        // applied before multiplying by copies. An equal or smaller target gives exactly 1.
        return gap <= 0f ? 1f : 1f + Mathf.Min(MaxBonus, gap / HpPerPercent / 100f) * copies;
    }
}

[HarmonyPatch(typeof(ProjectileHit), nameof(ProjectileHit.RPCA_DoHit))]
internal static class GiantSlayerHitPatch
{
    private static void Prefix(ProjectileHit __instance, int viewID, ref float __state)
    {
        // -1 marks damage as unchanged, which tells the postfix whether to restore it.
        __state = -1f;
        var shooter = __instance.ownPlayer;
        int own = ChaosCard.Count(shooter, GiantSlayer.Card), shares = ChaosCard.Count(shooter, Bully.Card);
        // Skips when the shooter holds neither card or the hit carries no view ID.
        if (own == 0 && shares == 0 || viewID == -1) return;
        var view = PhotonNetwork.GetPhotonView(viewID);
        var target = view != null ? view.GetComponent<Player>() : null;
        // No boost applies against non-players or against the shooter itself.
        if (target == null || target == shooter) return;
        var factor = GiantSlayer.Multiplier(shooter, target, own)
            * Bully.Multiplier(shooter, target, shares);
        // A neutral factor leaves damage untouched and __state at -1.
        if (factor == 1f) return;
        __state = __instance.damage;
        __instance.damage *= factor;
    }

    private static void Postfix(ProjectileHit __instance, float __state)
    {
        // Restoring after the hit stops repeated hits from compounding the multiplier on the same
        // projectile.
        if (__state >= 0f) __instance.damage = __state;
    }
}
