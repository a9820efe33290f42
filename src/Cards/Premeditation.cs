/*
 * Defines an uncommon card that turns the time spent with an empty magazine into a damage bonus.
 * Harmony postfixes on GunAmmo.Update and ReloadAmmo feed the player's PremeditationMono, and only
 * on the machine that owns that gun. Reloaded stores the bonus, DamageFor turns it into a
 * multiplier, and an RPC shows a gold popup on every peer. OnPointStart clears all bonuses.
 */
using System.Collections;
using System.Collections.Generic;
using LanroRex.Art;
using UnboundLib;
using UnboundLib.GameModes;
using UnboundLib.Networking;
using UnityEngine;

namespace LanroRex.Cards;

public class Premeditation : ChaosCard
{
    public static CardInfo Card;

    public static readonly Color Gold = new(1f, 0.82f, 0.3f);

    public const float DamagePerSecond = 0.3f;
    
    protected override string GetTitle() => "Premeditation";

    protected override string GetDescription() => "Every second spent reloading adds +30% damage to your next magazine.";

    protected override GameObject GetCardArt() => CardArt.Template<PremeditationArt>("Premeditation art");

    protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Uncommon;

    protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.FirepowerYellow;

    protected override CardInfoStat[] CardStats() => new[]
    {
        Stat("Ammo", "+3", true),
        Stat("Reload time", "+50%"),
    };

    public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
    {
        gun.ammo = 3;
        gun.reloadTime = 1.5f;
    }

    public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
    {
        player.gameObject.GetOrAddComponent<PremeditationMono>();
    }

    public override void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
    {
        // The one shared component is destroyed only when the count is one or fewer, so a player
        // who still holds other copies keeps the timer.
        if (ChaosCard.Count(player, Card) <= 1)
        {
            Object.Destroy(player.GetComponent<PremeditationMono>());
        }
    }

    internal static IEnumerator OnPointStart(IGameModeHandler gm)
    {
        foreach (PremeditationMono mono in Object.FindObjectsOfType<PremeditationMono>())
        {
            mono.ResetBonus();
        }
        yield break;
    }

    /// <summary>
    /// Returns a multiplier, not the bonus. A stored 0.6 gives 1.6, and a player without the
    /// component gets 1.
    /// </summary>
    internal static float DamageFor(Player player)
    {
        PremeditationMono mono = player.GetComponent<PremeditationMono>();
        return mono != null ? 1f + mono.Bonus : 1f;
    }

    /// <summary>
    /// Returns the component only on the client whose view owns the gun's player. On other peers it
    /// returns null, so both patches do nothing there.
    /// </summary>
    internal static PremeditationMono Of(GunAmmo ammo)
    {
        Gun gun = GamblersMag.GunOf(ammo);
        Player player = gun != null ? gun.player : null;
        return player != null && player.data.view.IsMine ? player.GetComponent<PremeditationMono>() : null;
    }

    [UnboundRPC]
    private static void RPCA_Gained(int playerId, float total)
    {
        Player player = PlayerManager.instance.players.Find(p => p.playerID == playerId);
        if (player != null)
        {
            LanroRex.Instance.StartCoroutine(Show(player, total));
        }
    }

    /// <summary>
    /// Receivers only display the total and leave their own Bonus unchanged.
    /// </summary>
    internal static void Gained(Player player, float total)
    {
        NetworkingManager.RPC(typeof(Premeditation), nameof(RPCA_Gained), player.playerID, total);
    }

    private static IEnumerator Show(Player player, float total)
    {
        // The label is a rounded percentage, so a total of 0.6 shows "+60%".
        TextMesh text = WorldText.Create("Premeditation bonus", $"+{Mathf.RoundToInt(total * 100f)}%", player.transform.position, Gold, 0.12f, 101, TextAnchor.MiddleCenter);
        // Runs for 1.1 s, or until the player object is gone. The text rises from 2.2 to 2.8 units
        // above the player, and its alpha falls as 1 − p², slowly at first and then fast.
        for (float t = 0f; t < 1.1f && player != null; t += Time.deltaTime)
        {
            float p = t / 1.1f;
            text.transform.position = player.transform.position + Vector3.up * (2.2f + (0.6f * p));
            // Little pop when it appears, then it rises while it fades
            text.transform.localScale = Vector3.one * (1f + (0.4f * Mathf.Exp(-8f * t) * Mathf.Sin(25f * t)));
            text.color = new Color(Gold.r, Gold.g, Gold.b, 1f - (p * p));
            yield return null;
        }
        Object.Destroy(text.gameObject);
    }
}

public class PremeditationMono : MonoBehaviour
{
    public float Bonus { get; private set; }
    private Player _player;
    /// <summary>
    /// -1 means no empty period is being timed. Any other value is the Time.time at which the
    /// magazine was first seen empty.
    /// </summary>
    private float _emptySince = -1f;

    private void Start()
    {
        _player = GetComponent<Player>();
    }

    public void ResetBonus()
    {
        Bonus = 0f;
        _emptySince = -1f;
    }

    // Called every frame for the local player's own gun only, so the bonus is timed on
    // the shooter's clock
    internal void Tick(int currentAmmo)
    {
        // Only the first empty frame starts the clock. The previous bonus is dropped at that
        // moment, so it ends with the magazine it powered.
        if (currentAmmo <= 0 && _emptySince < 0f)
        {
            _emptySince = Time.time;
            Bonus = 0f;
        }
    }

    internal void Reloaded()
    {
        // A reload with no recorded empty period earns nothing and keeps the current bonus.
        if (_emptySince < 0f || _player == null)
        {
            return;
        }
        float reloadTime = Time.time - _emptySince;
        _emptySince = -1f;
        // The bonus has no cap. Example: 2 s empty with one copy gives 2 × 0.3 = 0.6, and two
        // copies give 1.2.
        Bonus = reloadTime * Premeditation.DamagePerSecond * ChaosCard.Count(_player, Premeditation.Card);
        LanroRex.Log.LogInfo($"Premeditation: player {_player.playerID} reloaded for {reloadTime:0.00}s -> +{Bonus:P0} damage");
        Premeditation.Gained(_player, Bonus);
    }
}

[HarmonyLib.HarmonyPatch(typeof(GunAmmo), "Update")]
static class PremeditationEmptyPatch
{
    private static void Postfix(GunAmmo __instance)
    {
        PremeditationMono mono = Premeditation.Of(__instance);
        if (mono != null)
        {
            mono.Tick(GamblersMag.CurrentAmmo(__instance));
        }
    }
}

[HarmonyLib.HarmonyPatch(typeof(GunAmmo), nameof(GunAmmo.ReloadAmmo))]
static class PremeditationReloadPatch
{
    private static void Postfix(GunAmmo __instance)
    {
        PremeditationMono mono = Premeditation.Of(__instance);
        if (mono != null)
        {
            mono.Reloaded();
        }
    }
}
