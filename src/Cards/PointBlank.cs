using HarmonyLib;
using LanroRex.Art;
using UnityEngine;

namespace LanroRex.Cards;

public class PointBlank : ChaosCard
{
    public static CardInfo Card;

    /// <summary>
    /// Range is also written into the description as "6 units" and Bonus as "+60%", so change the
    /// text with them.
    /// </summary>
    public const float Range = 6f;
    public const float Bonus = 0.6f;

    protected override string GetTitle() => "Point Blank";

    protected override string GetDescription() => "Hits within 6 units of where you fired deal +60% damage.";

    protected override GameObject GetCardArt() => CardArt.Template<PointBlankArt>("Point Blank art");

    protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Common;

    protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.DestructiveRed;

    protected override CardInfoStat[] CardStats() => new[]
    {
        Stat("Close-range DMG", "+60%", true),
        Stat("Speed", "+15%", true),
    };

    public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
    {
        statModifiers.movementSpeed = 1.15f;
    }

    internal static void OnShot(Player player, GameObject bullet)
    {
        // Without the card the bullet gets no PointBlankShot, so the hit patch leaves its damage
        // alone.
        int copies = ChaosCard.Count(player, Card);
        if (copies <= 0)
        {
            return;
        }
        PointBlankShot shot = bullet.AddComponent<PointBlankShot>();
        // Distance is measured from where the bullet spawned, not from the shooter's position at
        // hit time.
        shot.From = bullet.transform.position;
        // Copies stack additively: two copies give 1 + 0.6 * 2 = 2.2 times damage.
        shot.Multiplier = 1f + (Bonus * copies);
    }
}

public class PointBlankShot : MonoBehaviour
{
    public Vector2 From;
    public float Multiplier;
}

// RPCA_DoHit runs on every peer with the same hitPoint, so each one scales the damage the
// same way; the original value is put back once the hit is done, so the multiplier only
// lasts for that one hit.
[HarmonyPatch(typeof(ProjectileHit), nameof(ProjectileHit.RPCA_DoHit))]
static class PointBlankHitPatch
{
    static void Prefix(ProjectileHit __instance, Vector2 hitPoint, int viewID, ref float __state)
    {
        // -1 tells the finalizer nothing was scaled.
        __state = -1f;
        PointBlankShot shot = __instance.GetComponent<PointBlankShot>();
        if (shot == null || viewID == -1 || Vector2.Distance(shot.From, hitPoint) > PointBlank.Range)
        {
            return;
        }
        __state = __instance.damage;
        __instance.damage *= shot.Multiplier;
    }

    // The reset lives in a finalizer, not a Postfix, so the damage is restored on every
    // exit path, including when the hit method throws.
    [HarmonyFinalizer]
    static void Finalizer(ProjectileHit __instance, float __state)
    {
        if (__state >= 0f)
        {
            __instance.damage = __state;
        }
    }
}
