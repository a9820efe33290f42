using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using ModdingUtils.MonoBehaviours;
using UnityEngine;
using UnboundLib.GameModes;

namespace LanroRex.Effects;

/// <summary>
/// A reversible stat bonus that pays off within a round and is later undone, so times it
/// stacked inside the round equal the times it was used, never more. Every instance
/// reverts itself when its round ends; ReversibleEffect's own cleanup (destroy, owner
/// leaving) reverts too, guarded so a player whose gun is gone is left untouched.
/// </summary>
public class RoundBonus : ReversibleEffect
{
    public int smartBounceAdd;
    public float ammoRegMult = 1f;
    private float _ammoRegDelta;
    private int _smartBounceDelta;

    public override void OnAwake()
    {
        // Round-duration: keep until reverted or destroyed.
        SetLivesToEffect(int.MaxValue);
    }

    public override void OnStart()
    {
        _smartBounceDelta = smartBounceAdd;
        // The exact amount added is stored, so the revert takes back the same amount. Example:
        // ammoReg 2 with a mult of 1.5 gives 1.
        _ammoRegDelta = gunAmmo.ammoReg * (ammoRegMult - 1f);
        gun.smartBounce += _smartBounceDelta;
        gunAmmo.ammoReg += _ammoRegDelta;
    }

    /// <summary>Undo the bonus now, once: the deltas are zeroed so repeat calls do nothing.</summary>
    public void Revert()
    {
        // If the player's gun is gone, nothing is touched.
        if (gun == null || gunAmmo == null)
        {
            return;
        }
        ClearModifiers(true);
        gun.smartBounce -= _smartBounceDelta;
        gunAmmo.ammoReg -= _ammoRegDelta;
        _smartBounceDelta = 0;
        _ammoRegDelta = 0f;
    }

    public override void OnOnDestroy()
    {
        Revert();
    }

    /// <summary>Revert every live instance (and free it) right now, e.g. on a mode change.</summary>
    public static void ClearAll<T>() where T : RoundBonus
    {
        foreach (T bonus in Object.FindObjectsOfType<T>())
        {
            bonus.Revert();
            // Destroy takes effect later and its OnOnDestroy calls Revert again, which does
            // nothing because the deltas are already 0.
            Object.Destroy(bonus);
        }
    }

    /// <summary>
    /// True for a bonus that should survive card picks for the whole game: revert once,
    /// at game end, instead of at every round end.
    /// </summary>
    public virtual bool KeepsThroughPicks => false;

    /// <summary>Revert every round's bonus at round end.</summary>
    internal static IEnumerator OnRoundEnd(IGameModeHandler gm)
    {
        foreach (RoundBonus bonus in Object.FindObjectsOfType<RoundBonus>())
        {
            // Game-long bonuses are skipped here; they are reverted by RevertGameLong or at game
            // end.
            if (!bonus.KeepsThroughPicks)
            {
                bonus.Revert();
                Object.Destroy(bonus);
            }
        }
        yield break;
    }

    /// <summary>Revert a player's game-long (pick-long) bonuses now.</summary>
    public static void RevertGameLong(Player player)
    {
        if (player == null)
        {
            return;
        }
        foreach (RoundBonus bonus in player.GetComponents<RoundBonus>())
        {
            if (bonus.KeepsThroughPicks)
            {
                bonus.Revert();
                Object.Destroy(bonus);
            }
        }
    }

    /// <summary>Clear any leftover bonus at game end.</summary>
    internal static IEnumerator OnGameEnd(IGameModeHandler gm)
    {
        ClearAll<RoundBonus>();
        yield break;
    }
}

/// <summary>
/// ResetStats wipes the stat modifiers between rounds and stacks, so the reverts above
/// would subtract against those wiped numbers. Settle every outstanding bonus first.
/// </summary>
[HarmonyPatch(typeof(CharacterStatModifiers), "ResetStats")]
internal static class RoundBonusResetPatch
{
    private static void Prefix(CharacterStatModifiers __instance)
    {
        // Reverting before the wipe means each subtraction is taken from the numbers it was added
        // to.
        foreach (RoundBonus bonus in __instance.GetComponentsInChildren<RoundBonus>())
        {
            bonus.Revert();
            Object.Destroy(bonus);
        }
    }
}
