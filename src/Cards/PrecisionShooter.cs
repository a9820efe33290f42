/*
 * Defines a rare card that rewards holding fire. BonusFor is asked for a bonus on each shot and
 * grows it with the idle time that has passed since the last bonus window. OnBattleStart records
 * when the point began and wipes every player's state, so the first shot of a point counts from
 * that moment.
 */
using System.Collections;
using System.Collections.Generic;
using LanroRex.Art;
using UnboundLib.GameModes;
using UnityEngine;

namespace LanroRex.Cards;

public class PrecisionShooter : ChaosCard
{
    public static CardInfo Card;

    public const float PerSecond = 0.2f;
    public const float MaxBonus = 3f;

    // The first second of a pause banks nothing, so blocking between shots doesn't pay off
    public const float Window = 1f;

    /// <summary>
    /// Holds one entry per playerID, created on that player's first shot with the card and cleared
    /// in OnBattleStart.
    /// </summary>
    private static readonly Dictionary<int, State> States = new();
    private static float _pointStart;

    private class State
    {
        public float WindowStart;
        public float WindowBonus;
    }

    protected override string GetTitle() => "Precision Shooter";

    protected override string GetDescription() => "Each second not spent shooting adds +20% damage to your next shot, up to +300%.";

    protected override GameObject GetCardArt() => CardArt.Template<PrecisionShooterArt>("Precision Shooter art");

    protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Rare;

    protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.FirepowerYellow;

    protected override CardInfoStat[] CardStats() => new[]
    {
        Stat("Per second idle", "+20% dmg", true),
        Stat("Max charge", "+300%", true),
        Stat("Damage", "+25%", true),
        Stat("Bullet speed", "+50%", true),
    };

    public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
    {
        gun.damage = 1.25f;
        gun.projectileSpeed = 1.5f;
    }

    // Each pause since the last shot banks once; shots within the same window reuse the
    // banked bonus. The first shot of a point banks the whole time since the point started.
    internal static float BonusFor(Player player)
    {
        int copies = ChaosCard.Count(player, Card);
        if (copies == 0)
        {
            return 0f;
        }
        float now = Time.time;
        if (!States.TryGetValue(player.playerID, out State state))
        {
            // The start is backdated so the window check below passes and banked comes out as the
            // time since the point started, never negative. Example: the point starts at 10 and
            // the first shot comes at 15, so 5 s are banked, giving min(3, 0.2 × 5) = 1.0, or
            // +100%.
            state = new State { WindowStart = now - Window - Mathf.Max(0f, now - _pointStart) };
            States[player.playerID] = state;
        }
        if (now < state.WindowStart + Window)
        {
            return state.WindowBonus;
        }
        // Only idle time past the one-second window counts. Example: the last bank was at 15 and
        // the next shot comes at 18, so 2 s are banked, giving +40%. Copies scale both the rate
        // and the cap, so two copies give +40% per second, up to +600%.
        float banked = now - (state.WindowStart + Window);
        state.WindowStart = now;
        state.WindowBonus = Mathf.Min(MaxBonus * copies, PerSecond * copies * banked);
        if (state.WindowBonus >= 0.5f)
        {
            LanroRex.Log.LogInfo($"Precision Shooter: player {player.playerID} fires after {banked:F1}s -> +{state.WindowBonus:P0}");
        }
        return state.WindowBonus;
    }

    /// <summary>
    /// After this, each player's next shot creates fresh state and banks from _pointStart.
    /// </summary>
    internal static IEnumerator OnBattleStart(IGameModeHandler gm)
    {
        _pointStart = Time.time;
        States.Clear();
        yield break;
    }
}
