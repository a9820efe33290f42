using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Effects;

/// <summary>
/// Black ticks across a player's health bar, 1 per 100 hp up to 5000 hp and 1 per 1000 hp beyond.
/// The spacing is measured in hit points, so the ticks are laid out again whenever max hp or the bar's width changes.
/// </summary>
public class HealthTicks : MonoBehaviour
{
    public const float Step = 100f;
    public const float BigStep = 1000f;
    private const int MaxThin = 50;

    private static readonly Color Ink = new(0f, 0f, 0f, 1f);

    [HideWhenVanished] private readonly List<Image> _ticks = new();
    private HealthBar _bar;
    private CharacterData _data;
    private RectTransform _box;
    private float _lastTotal = -1f;
    private float _lastWidth = -1f;
    internal static bool Enabled = true;

    // Scale applied to the bar once, when its ticks start.
    internal static float BarScale = 1f;

    private void Start()
    {
        _bar = GetComponent<HealthBar>();
        _data = GetComponentInParent<CharacterData>();
        // The scale is only changed when it differs noticeably from 1; Start runs once per bar, so
        // the scaling never compounds.
        if (BarScale > 0f && Mathf.Abs(BarScale - 1f) > 0.001f)
        {
            transform.localScale *= BarScale;
        }
    }

    private RectTransform Box()
    {
        if (_box == null && _bar != null && _bar.hp != null)
        {
            RectTransform bar = _bar.hp.rectTransform;
            GameObject box = new("Health ticks", typeof(RectTransform));
            _box = (RectTransform)box.transform;
            // The box is a sibling that copies the hp image's rect, so the ticks line up with the
            // bar without being children of the fill.
            _box.SetParent(bar.parent, false);
            _box.anchorMin = bar.anchorMin;
            _box.anchorMax = bar.anchorMax;
            _box.pivot = bar.pivot;
            _box.anchoredPosition = bar.anchoredPosition;
            _box.sizeDelta = bar.sizeDelta;
            _box.localRotation = bar.localRotation;
            _box.localScale = bar.localScale;
        }
        return _box;
    }

    private void LateUpdate()
    {
        if (_bar == null || _data == null || Box() == null)
        {
            return;
        }
        _box.gameObject.SetActive(Enabled);
        if (!Enabled)
        {
            return;
        }
        // Moved last every frame, so the ticks draw above the bar's other children.
        _box.SetAsLastSibling();

        // Per full hp bar: the bar scale already maps more hp onto a longer bar.
        float bars = ShieldMono.BarScaleOf(_data.player);
        // Example: 300 max HP on one bar gives 300 hp per bar, so step 100 and 2 ticks, at 100 and
        // 200; no tick is drawn at the full end.
        float total = Mathf.Max(1f, _data.maxHealth) / Mathf.Max(0.0001f, bars);
        float width = _box.rect.width;
        // These tolerances stop small float drift from redoing the layout every frame.
        if (Mathf.Abs(total - _lastTotal) < 0.5f && Mathf.Abs(width - _lastWidth) < 0.01f)
        {
            return;
        }
        _lastTotal = total;
        _lastWidth = width;

        // Thin 100 hp steps are used while there are at most 50 of them (5000 hp); beyond that,
        // 1000 hp steps.
        float step = total / Step <= MaxThin ? Step : BigStep;
        int count = Mathf.Max(0, Mathf.CeilToInt(total / step) - 1);
        float perTick = width * step / total;
        // Never bulkier than a third of its own gap.
        float thickness = Mathf.Max(0.0001f, Mathf.Min(width * 0.025f, perTick * 0.3f));

        for (int i = 0; i < count; i++)
        {
            if (i >= _ticks.Count)
            {
                GameObject tick = new("Tick", typeof(RectTransform));
                tick.transform.SetParent(_box, false);
                Image image = tick.AddComponent<Image>();
                image.color = Ink;
                image.raycastTarget = false;
                _ticks.Add(image);
            }
            float hp = (i + 1) * step;
            // Ticks on whole thousands are full height, and the others cover only the upper half.
            bool big = Mathf.Abs(hp % BigStep) < 0.5f;
            RectTransform rect = _ticks[i].rectTransform;
            float anchor = hp / total;
            rect.anchorMin = new Vector2(anchor, big ? 0f : 0.5f);
            rect.anchorMax = new Vector2(anchor, 1f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = Vector2.zero;
            // Capped at 0.45 of the gap, so neighbouring ticks never touch.
            rect.sizeDelta = new Vector2(Mathf.Min(thickness * (big ? 2f : 1f), perTick * 0.45f), 0f);
            _ticks[i].enabled = true;
        }
        // Spare ticks are hidden rather than destroyed, so they can be reused when max HP grows
        // again.
        for (int i = count; i < _ticks.Count; i++)
        {
            _ticks[i].enabled = false;
        }
    }

    private void OnDestroy()
    {
        if (_box != null)
        {
            Destroy(_box.gameObject);
        }
    }
}

/// <summary>Gives every health bar its ticks the first time it updates without them.</summary>
[HarmonyPatch(typeof(HealthBar), "Update")]
internal static class HealthTicksPatch
{
    private static void Postfix(HealthBar __instance)
    {
        if (__instance.GetComponent<HealthTicks>() == null)
        {
            __instance.gameObject.AddComponent<HealthTicks>();
        }
    }
}
