/*
 * Replaces the ammo count after each reload with a random roll and shows the number above the
 * player. A Harmony postfix on GunAmmo.ReloadAmmo asks Gambler whether the gun belongs to a
 * locally owned player holding the card. If it does, Roll writes a value between a quarter and
 * triple of maxAmmo into the private currentAmmo field and starts the Show coroutine. A second
 * patch on GunAmmo.Update holds the passive reload counters at zero while a roll leaves ammo above
 * maxAmmo.
 */
using System.Collections;
using HarmonyLib;
using UnityEngine;

namespace LanroRex.Cards;

/// <summary>
/// A weird mag: every reload gives a random amount of ammo, no matter what's
/// missing. Cartoon numbers pop up over the player's head when they reload.
/// </summary>
public class GamblersMag : ChaosCard
{
    public static CardInfo Card;

    /// <summary>
    /// These Harmony field references reach GunAmmo's private fields by name, so reading or
    /// assigning through them works on the live instance.
    /// </summary>
    internal static readonly AccessTools.FieldRef<GunAmmo, int> CurrentAmmo =
        AccessTools.FieldRefAccess<GunAmmo, int>("currentAmmo");
    internal static readonly AccessTools.FieldRef<GunAmmo, float> FreeReloadCounter =
        AccessTools.FieldRefAccess<GunAmmo, float>("freeReloadCounter");
    internal static readonly AccessTools.FieldRef<GunAmmo, float> RegCounter =
        AccessTools.FieldRefAccess<GunAmmo, float>("currentRegCounter");
    internal static readonly AccessTools.FieldRef<GunAmmo, Gun> GunOf =
        AccessTools.FieldRefAccess<GunAmmo, Gun>("gun");

    /// <summary>
    /// Roll multiplies maxAmmo by Min and Max to get the roll's bounds.
    /// </summary>
    public const float Min = 0.25f;
    public const float Max = 3f;

    protected override string GetTitle() => "Gambler's Mag";

    protected override string GetDescription() =>
        "Each reload gives you a random amount of ammo, from a quarter of your max to triple it.\n" +
        "<color=#FFD24A>Combo with Coin Flip + Russian Roulette</color>";

    protected override GameObject GetCardArt() =>
        CardArt.Template<Art.GamblersMagArt>("Gambler's Mag art");

    protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Common;

    protected override CardThemeColor.CardThemeColorType GetTheme() =>
        CardThemeColor.CardThemeColorType.FirepowerYellow;

    protected override CardInfoStat[] CardStats() => new[]
    {
        Stat("Ammo per reload", "x0.25 to x3", true),
        Stat("Reload time", "-15%", true),
    };

    public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats,
        CharacterStatModifiers statModifiers)
    {
        // 0.85 matches the -15% reload time stat listed in CardStats.
        gun.reloadTime = 0.85f;
    }

    public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data,
        HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
    {
        Combos.MergeSoon(player);
    }

    internal static Player Gambler(GunAmmo ammo)
    {
        var gun = GunOf(ammo);
        var player = gun != null ? gun.player : null;
        // Returns null unless this client owns the player's view and the player holds at least one
        // copy, so only the owning client rolls.
        return player != null && player.data.view.IsMine && Count(player, Card) > 0 ? player : null;
    }

    internal static void Roll(Player player, GunAmmo ammo)
    {
        // For maxAmmo 8 the bounds are 2 and 24. The lower bound never drops below 1 and the upper
        // never below the lower, so maxAmmo 0 always rolls 1.
        var min = Mathf.Max(1, Mathf.RoundToInt(ammo.maxAmmo * Min));
        var max = Mathf.Max(min, Mathf.RoundToInt(ammo.maxAmmo * Max));
        // The integer overload of Random.Range excludes its upper bound, so the + 1 is what makes
        // the maximum (24 in the example) reachable.
        int rolled = Random.Range(min, max + 1);
        CurrentAmmo(ammo) = rolled;
        LanroRex.Log.LogInfo($"Gambler's Mag: player {player.playerID} reloads {rolled} (max {ammo.maxAmmo})");
        // The coroutine is run on the plugin instance's MonoBehaviour.
        LanroRex.Instance.StartCoroutine(Show(player, rolled, ammo.maxAmmo));
    }

    private static IEnumerator Show(Player player, int amount, int max)
    {
        // Gold for a roll above max, red for one below, white for exactly max.
        var color = amount > max ? new Color(1f, 0.82f, 0.3f)
            : amount < max ? new Color(1f, 0.35f, 0.3f)
            : Color.white;
        var text = WorldText.Create("Gambler's Mag roll", amount.ToString(), player.transform.position,
            color, 0.12f, 101, TextAnchor.MiddleCenter);
        const float life = 1.1f;
        // The loop also ends early if the player object is destroyed, and the text is destroyed in
        // both cases.
        for (float t = 0f; t < life && player != null; t += Time.deltaTime)
        {
            var k = t / life;
            // Over the 1.1 seconds the text rises from 2.2 to 2.8 units above the player.
            text.transform.position = player.transform.position + Vector3.up * (2.2f + 0.6f * k);
            // Damped wobble: the scale swings around 1 by up to 0.4 and settles as exp(-8t)
            // decays, for example to under 0.04 after 0.3 s.
            text.transform.localScale = Vector3.one * (1f + 0.4f * Mathf.Exp(-8f * t) * Mathf.Sin(25f * t));
            // Alpha falls as 1 - k², slowly at first and fastest at the end.
            text.color = new Color(color.r, color.g, color.b, 1f - k * k);
            yield return null;
        }
        Object.Destroy(text.gameObject);
    }
}

[HarmonyPatch(typeof(GunAmmo), nameof(GunAmmo.ReloadAmmo))]
internal static class GamblersMagReloadPatch
{
    private static void Postfix(GunAmmo __instance)
    {
        var player = GamblersMag.Gambler(__instance);
        if (player == null) return;
        // As a postfix this runs after ReloadAmmo, so the roll overwrites whatever count the
        // reload set.
        GamblersMag.Roll(player, __instance);
        // DontRequireReceiver keeps SendMessage from logging an error when no component handles
        // SetActiveBullets.
        __instance.SendMessage("SetActiveBullets", false, SendMessageOptions.DontRequireReceiver);
    }
}

/// Rolls can go past maxAmmo; while they do, passive reload counters are held at zero.
[HarmonyPatch(typeof(GunAmmo), "Update")]
internal static class GamblersMagOverMaxPatch
{
    private static void Prefix(GunAmmo __instance)
    {
        // As a prefix this runs before Update's own logic, on every frame that ammo stays above
        // maxAmmo.
        if (GamblersMag.CurrentAmmo(__instance) > __instance.maxAmmo)
        {
            GamblersMag.FreeReloadCounter(__instance) = 0f;
            GamblersMag.RegCounter(__instance) = 0f;
        }
    }
}
