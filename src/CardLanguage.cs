/*
 * Re-letters chaos cards in the chosen language. After each DrawCard, a Harmony postfix attaches a
 * CardLanguage component to the displayer. The component records the English name, description and
 * stat lines along with the text fields they went into, then writes translations through Loc.T.
 * Because the English is kept, Apply can be rerun at any time. ApplyAll does so for every recorded
 * card when Loc.SetFrench flips the language, and this restores English when French is off.
 */
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace LanroRex;

/// <summary>Translates a chaos card's visuals into French, component by component:
/// the name/description/stat lines are re-lettered after the card draws.</summary>
[HarmonyPatch(typeof(CardInfoDisplayer), nameof(CardInfoDisplayer.DrawCard))]
internal static class CardTranslationPatch
{
    private static void Postfix(CardInfoDisplayer __instance, CardInfoStat[] stats, string cardName, string description)
    {
        var info = __instance.GetComponentInParent<CardInfo>();
        // Cards without a ChaosCard component, and displayers outside a CardInfo, keep the game's
        // own text and get no component.
        if (info == null || info.GetComponent<ChaosCard>() == null)
        {
            return;
        }

        // One component per displayer is reused across redraws; Capture clears its rows first, so
        // a redraw replaces the recorded lines instead of adding to them.
        var cache = __instance.gameObject.GetComponent<CardLanguage>()
            ?? __instance.gameObject.AddComponent<CardLanguage>();
        cache.Capture(__instance, stats ?? new CardInfoStat[0], cardName, description);
        cache.Apply();
    }
}

public class CardLanguage : MonoBehaviour
{
    private CardInfoDisplayer _displayer;
    private string _name;
    private string _description;
    private readonly List<(TextMeshProUGUI nameTxt, string nameEn, TextMeshProUGUI valueTxt, string valueEn)> _rows
        = new List<(TextMeshProUGUI, string, TextMeshProUGUI, string)>();

    internal void Capture(CardInfoDisplayer displayer, CardInfoStat[] stats, string name, string description)
    {
        _displayer = displayer;
        _name = name;
        _description = description;
        _rows.Clear();

        // Stat rows: stat pool objects are cloned under the grid, in the supplied order
        var rows = new List<Transform>();
        var pool = displayer.statObject;
        foreach (Transform t in displayer.grid.transform)
        {
            if (pool != null && t.gameObject != pool && t.name.StartsWith(pool.name) && t.childCount >= 2)
            {
                rows.Add(t);
            }
        }
        // Only the last stats.Length matching rows are taken, in order. With 5 matching rows and 3
        // stats, offset is 2, so rows 2, 3 and 4 receive stats 0, 1 and 2. With fewer rows than
        // stats the offset is negative and no stat row is recorded.
        int offset = rows.Count - stats.Length;
        for (int i = 0; i < stats.Length && offset >= 0; i++)
        {
            var row = rows[offset + i];
            _rows.Add((row.GetChild(0).GetComponent<TextMeshProUGUI>(), stats[i]?.stat,
                row.GetChild(1).GetComponent<TextMeshProUGUI>(), stats[i]?.amount));
        }
    }

    internal void Apply()
    {
        if (_displayer == null)
        {
            return;
        }
        if (_displayer.nameText != null && _name != null)
        {
            // Upper-cased after translating, so the key looked up is the card name exactly as
            // passed to DrawCard.
            _displayer.nameText.text = Loc.T(_name).ToUpper();
        }
        if (_displayer.effectText != null && !string.IsNullOrEmpty(_description))
        {
            _displayer.effectText.text = Loc.T(_description);
        }
        foreach (var (nameTxt, nameEn, valueTxt, valueEn) in _rows)
        {
            if (nameTxt != null && nameEn != null)
            {
                nameTxt.text = Loc.T(nameEn);
            }
            if (valueTxt != null && valueEn != null)
            {
                valueTxt.text = Loc.T(valueEn);
            }
        }
    }

    /// <summary>Re-letters every chaos card currently visible (used when the toggle flips).</summary>
    internal static void ApplyAll()
    {
        foreach (var cache in FindObjectsOfType<CardLanguage>())
        {
            cache.Apply();
        }
    }
}
