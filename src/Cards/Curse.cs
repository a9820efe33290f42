using System.Collections;
using System.Collections.Generic;
using LanroRex.Effects;
using Photon.Pun;
using UnboundLib;
using UnboundLib.GameModes;
using UnityEngine;

namespace LanroRex.Cards;

/// <summary>A card that curses other players rather than helping the one taking it.</summary>
public abstract class Curse : ChaosCard
{
    /// <summary>Rounds a curse lasts, by rarity.</summary>
    public const int CommonRounds = 3;
    /// <summary>See <see cref="CommonRounds"/>.</summary>
    public const int UncommonRounds = 3;
    /// <summary>See <see cref="CommonRounds"/>.</summary>
    public const int RareRounds = 3;

    /// <summary>Two-letter tag for the card.</summary>
    public abstract string Code { get; }
    protected abstract IEnumerable<CardInfoStat> CurseStats();

    /// <summary>
    /// Common goes to a random enemy and Uncommon to the highest scorer. Rare and anything above it
    /// hit everyone.
    /// </summary>
    public CurseTarget Target => GetRarity() switch
    {
        CardInfo.Rarity.Common => CurseTarget.Random,
        CardInfo.Rarity.Uncommon => CurseTarget.Highest,
        _ => CurseTarget.Everyone,
    };

    /// <summary>What players are ranked by when the curse goes to the highest.</summary>
    public virtual float Score(Player player) => 0f;

    /// <summary>One-shot curses land once and never hold.</summary>
    public virtual bool Instant => false;

    public virtual bool FizzlesWithoutStat => false;

    /// <summary>How many rounds the curse lasts; 0 for the whole game.</summary>
    public virtual int Rounds => GetRarity() switch
    {
        CardInfo.Rarity.Common => CommonRounds,
        CardInfo.Rarity.Uncommon => UncommonRounds,
        _ => RareRounds,
    };

    /// <summary>
    /// True only for rarities outside Common, Uncommon and Rare.
    /// </summary>
    public bool IgnoresLightBlessed => GetRarity() is not (CardInfo.Rarity.Common or CardInfo.Rarity.Uncommon or CardInfo.Rarity.Rare);

    public string Title => GetTitle();

    /// <summary>Applies the curse to a cursed player.</summary>
    public virtual void Hold(Player player)
    {
    }

    /// <summary>An extra line about the curse for this player, or null.</summary>
    public virtual string Note(Player player) => null;

    /// <summary>Runs after the curse has been cast on its targets.</summary>
    public virtual IEnumerator AfterCast(List<Player> targets)
    {
        yield break;
    }

    /// <summary>
    /// Sealed so every curse shows its target and duration the same way. A Highest target adds no
    /// line, and instant curses show no duration.
    /// </summary>
    protected sealed override CardInfoStat[] CardStats()
    {
        var stats = new List<CardInfoStat>(CurseStats());
        if (Target == CurseTarget.Random)
            stats.Add(Stat("enemy", "Random", false));
        else if (Target == CurseTarget.Everyone)
            stats.Add(Stat("cursed", "Everyone", false));
        if (!Instant)
            stats.Add(Rounds == 0 ? Stat("game", "Whole", false) : Stat("rounds", $"{Rounds}", false));

        return stats.ToArray();
    }

    /// <summary>
    /// Any rarity above Rare falls through to EvilPurple.
    /// </summary>
    protected sealed override CardThemeColor.CardThemeColorType GetTheme() => GetRarity() switch
    {
        CardInfo.Rarity.Common => CardThemeColor.CardThemeColorType.TechWhite,
        CardInfo.Rarity.Uncommon => CardThemeColor.CardThemeColorType.ColdBlue,
        CardInfo.Rarity.Rare => CardThemeColor.CardThemeColorType.MagicPink,
        _ => CardThemeColor.CardThemeColorType.EvilPurple,
    };

    public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data,
        HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
    {
        // only the host casts
        if (TestTools.InSandbox && (PhotonNetwork.IsMasterClient || PhotonNetwork.OfflineMode))
            LanroRex.Instance.StartCoroutine(Curses.CastPending(player, true));
    }
}

/// <summary>Who a curse lands on (see <see cref="Curse.Target"/>).</summary>
public enum CurseTarget { Random, Highest, Everyone }
