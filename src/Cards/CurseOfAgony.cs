using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using LanroRex.Art;
using LanroRex.Effects;
using UnboundLib;
using UnboundLib.GameModes;
using UnboundLib.Networking;
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Cards;

/// <summary>Whoever has the most max HP loses a share of it every second for the first seconds of each fight.
/// It can only ever give back the HP it has taken itself.</summary>
public class CurseOfAgony : Curse
{
    public static CardInfo Card;

    public override string Code => "Ag";
    protected override string GetTitle() => "Curse of Agony";
    protected override string GetDescription() => "Whoever has the most max HP loses max HP at the start of each fight. It can't be healed back.";
    protected override GameObject GetCardArt() => CardArt.Template<CurseOfAgonyArt>("Curse of Agony art");
    protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Uncommon;

    protected override IEnumerable<CardInfoStat> CurseStats()
    {
        yield return Stat("max HP/s", "-4%", false);
        yield return Stat("each fight", "10s", false);
    }
    /// <summary>
    /// The curse goes to whoever has the most max HP right now.
    /// </summary>
    public override float Score(Player player) => player.data.maxHealth;

    // max HP taken from a player, and where their max should stand after it
    private class Taken
    {
        /// <summary>
        /// Total max HP taken and not yet given back.
        /// </summary>
        public float Lost;
        /// <summary>
        /// The max HP the player should have after the last drain, used to tell whether a stat
        /// apply started from the drained value.
        /// </summary>
        public float Expected;
        /// <summary>
        /// Set when stats were rebuilt without the loss. While set, the loss is not in maxHealth.
        /// </summary>
        public bool Rebuilt;
    }
    private static readonly Dictionary<int, Taken> TakenBy = new();

    /// <summary>What this has taken from someone.</summary>
    internal static float Lost(Player player)
        => player != null && TakenBy.TryGetValue(player.playerID, out var t) ? t.Lost : 0f;

    // -------------------------------------------------------------- losing HP

    /// <summary>Whether the player holds this card.</summary>
    private static bool Has(Player player) => Card != null && player != null && player.data != null
        && player.data.currentCards.Any(c => c != null && c.name == Card.name);

    /// <summary>Called after stats were applied. If max HP was where the drain left it, the loss scales along with it;
    /// otherwise the hold was rebuilt and <see cref="Hold"/> takes the loss off again.</summary>
    internal static void BeforeApply(Player player, float before, float after)
    {
        // Players that have lost nothing need no tracking.
        if (!TakenBy.TryGetValue(player.playerID, out var t) || t.Lost <= 0) return;
        // If the apply started from the drained value, the loss scales with it. Lost 20 at
        // Expected 80, doubled to 160, becomes Lost 40 and Expected 160. The Max(1, before) keeps
        // the division away from zero.
        if (!t.Rebuilt && Mathf.Abs(before - t.Expected) <= 0.01f)
        {
            t.Lost *= after / Mathf.Max(1f, before);
            t.Expected = after;
        }
        else t.Rebuilt = true;
    }

    public override void Hold(Player player)
    {
        // Acts only after a rebuild, taking the loss off again (down to at least 1) and lowering
        // health to fit.
        if (TakenBy.TryGetValue(player.playerID, out var t) && t.Rebuilt)
        {
            t.Rebuilt = false;
            player.data.maxHealth = Mathf.Max(1f, player.data.maxHealth - t.Lost);
            player.data.health = Mathf.Min(player.data.health, player.data.maxHealth);
            t.Expected = player.data.maxHealth;
        }
    }

    /// <summary>Counts fights, so a drain from an earlier one stops.</summary>
    private static int _fight;

    internal static IEnumerator OnBattleStart(IGameModeHandler gm)
    {
        // Each drain keeps the fight number it started in. OnPointEnd bumps _fight, so older
        // drains see a mismatch and stop.
        var fight = ++_fight;
        // Only the owning client drives the drain. It sends ticks to everyone by RPC, so each tick
        // is applied once per client.
        foreach (var player in PlayerManager.instance.players.Where(p => p != null && p.data.view.IsMine && Has(p)))
            LanroRex.Instance.StartCoroutine(Drain(player, fight));
        yield break;
    }

    /// <summary>How much is lost each second, as a share of that player's max HP.</summary>
    public const float ShareTick = 0.04f;
    /// <summary>How many seconds the drain lasts each fight.</summary>
    public const int Ticks = 10;
    /// <summary>Who is already losing, so drawing it again in the round doesn't bring in two at once.</summary>
    private static readonly HashSet<int> Draining = new();

    public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data,
        HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
    {
        base.OnAddCard(player, gun, gunAmmo, data, health, gravity, block, characterStats);
        // Skipped while a drain is already running for this player. The drain takes the current
        // fight number, so it still ends when the point ends.
        if (TestTools.InSandbox && player.data.view.IsMine && !Draining.Contains(player.playerID))
            LanroRex.Instance.StartCoroutine(Drain(player, _fight));
    }

    private static IEnumerator Drain(Player player, int fight)
    {
        var id = player.playerID;
        // The id is removed in the finally when the drain ends, either normally or through the
        // early stop.
        Draining.Add(id);
        try
        {
            // The tick size is fixed when the drain starts. At 100 max HP it is 4 a second, up to
            // 40 over 10 ticks.
            var tick = Mathf.Max(1f, player.data.maxHealth) * ShareTick;
            LanroRex.Log.LogInfo($"Curse of Agony: player {id} starts losing {tick:0.#} max HP a second");
            for (var i = 0; i < Ticks; i++)
            {
                yield return new WaitForSeconds(1f);
                if (fight != _fight || player == null || !Has(player))
                {
                    LanroRex.Log.LogInfo($"Curse of Agony: player {id}'s drain stops early (fight over or curse gone)");
                    yield break;
                }
                // A dead player misses ticks, but the loop still counts them toward the 10.
                if (!player.data.dead)
                    NetworkingManager.RPC(typeof(CurseOfAgony), nameof(RPCA_Tick), id, tick);
            }
        }
        finally { Draining.Remove(id); }
    }

    [UnboundRPC]
    private static void RPCA_Tick(int playerId, float amount)
    {
        // Runs on every client, so each one changes its own copy of the player's max HP.
        var player = PlayerManager.instance.players.Find(p => p.playerID == playerId);
        if (player == null || player.data.dead) return;

        var data = player.data;
        if (!TakenBy.TryGetValue(playerId, out var taken)) TakenBy[playerId] = taken = new Taken();

        amount = Mathf.Min(amount, data.maxHealth - 1f); // always leaves at least 1 max HP
        // Zero or less once max HP is already down to 1.
        if (amount <= 0) return;

        data.maxHealth -= amount;
        taken.Lost += amount;
        // Recorded so BeforeApply can tell whether a later stat apply started from this value.
        taken.Expected = data.maxHealth;
        const float floor = 1f;
        // Health goes no lower than 1 from this, and health already below 1 is not raised. Health
        // 3 minus 4 gives 1, while 0.5 stays 0.5.
        var before = Mathf.Min(data.health, floor);
        data.health = Mathf.Clamp(data.health - amount, before, data.maxHealth);
        // runs on every client, so everyone sees the bite
        LanroRex.Instance.StartCoroutine(Bite(player));
        LanroRex.Log.LogInfo($"Curse of Agony: player {playerId} -{amount:0.#} max HP, now {data.maxHealth:0.#} ({taken.Lost:0.#} lost)");
    }

    /// <summary>A skull drops onto the drained player's head, bites and rises away again. Its size follows the player's own.</summary>
    private static IEnumerator Bite(Player player)
    {
        var skull = Sprites.Create("Agony skull", CardArt.Sprite("skull"), player.transform.position, 1f, Curses.Purple, 100);
        var eyes = Sprites.Create("Agony skull eyes", CardArt.Sprite("skull_eyes"), player.transform.position, 1f, Color.white, 101);
        eyes.transform.SetParent(skull.transform, false);
        eyes.transform.localPosition = Vector3.zero; // the eyes are a child, so they follow the skull

        // Sprite width in world units, defaulting to 1 with no sprite and kept at least 0.01
        // because it is divided by.
        var spriteSize = Mathf.Max(0.01f, skull.sprite != null ? skull.sprite.bounds.size.x : 1f);
        var bitten = false;
        // 0.59s in all: fade in 0.12, drop 0.10, bite 0.12, then rise and fade 0.25.
        for (var t = 0f; t < 0.12f + 0.10f + 0.12f + 0.25f; t += Time.deltaTime)
        {
            // Breaking still reaches the Destroy below.
            if (player == null || player.data.dead) break;

            var diameter = PlayerOverlay.Diameter(player);
            var depth = diameter * 0.5f;
            // Scaled so the skull is three quarters of the player's diameter wide.
            var baseSize = diameter * 0.75f / spriteSize;
            float gap, squash = 1f, alpha = 1f;
            if (t < 0.12f) { var k = t / 0.12f; gap = diameter * 0.9f; alpha = k; squash = Mathf.Lerp(0.6f, 1f, k); }
            else if (t < 0.22f) { var k = (t - 0.12f) / 0.10f; gap = Mathf.Lerp(diameter * 0.9f, diameter * 0.15f, k * k); }
            else if (t < 0.34f)
            {
                var k = (t - 0.22f) / 0.12f;
                gap = diameter * 0.15f;
                squash = 1f - 0.3f * Mathf.Sin(k * Mathf.PI);
                // The smoke puffs only once, on the first frame of the bite.
                if (!bitten) { bitten = true; Smoke.Puff(player.transform.position + Vector3.up * depth, 0.3f); }
            }
            else { var k = (t - 0.22f - 0.12f) / 0.25f; gap = Mathf.Lerp(diameter * 0.15f, diameter * 0.6f, EaseOut(k)); alpha = 1f - k; }

            skull.transform.position = player.transform.position + Vector3.up * (depth + gap);
            // The skull widens by as much as it flattens: squash 0.7 gives width ×1.3 and height
            // ×0.7.
            skull.transform.localScale = new Vector3(baseSize * (2f - squash), baseSize * squash, 1f);
            // hidden while the player is invisible
            var show = !Invisibility.IsHidden(player);
            skull.enabled = eyes.enabled = show;
            skull.color = new Color(Curses.Purple.r, Curses.Purple.g, Curses.Purple.b, alpha);
            eyes.color = new Color(1f, 1f, 1f, alpha);
            yield return null;
        }
        // Also removes the eyes, since they are parented to the skull.
        Destroy(skull.gameObject);
    }

    /// <summary>
    /// Fast start, slow finish: 0.5 maps to 0.75.
    /// </summary>
    private static float EaseOut(float x) => 1f - (1f - x) * (1f - x);

    // Everything this has taken goes back when the point ends.

    internal static IEnumerator OnPointEnd(IGameModeHandler gm)
    {
        // Ends every running drain at its next check.
        _fight++;
        foreach (var kv in TakenBy)
        {
            var player = PlayerManager.instance.players.Find(p => p.playerID == kv.Key);
            // A rebuilt max HP no longer holds the loss, so only unrebuilt players get it added
            // back.
            if (player != null && !kv.Value.Rebuilt) player.data.maxHealth += kv.Value.Lost;
        }
        // Lost now reads 0 for everyone, which hides every agony bar.
        TakenBy.Clear();
        yield break;
    }
}

/// <summary>Shows the max HP this has taken as a striped section at the right end of a player's health bar.</summary>
public class AgonyBar : MonoBehaviour
{
    private static readonly Color Back = new(0.07f, 0.07f, 0.08f, 1f);
    private static readonly Color Stripe = new(0.42f, 0.42f, 0.45f, 1f);
    /// <summary>Spacing between stripes, as a multiple of the bar's height.</summary>
    private const float Gap = 0.75f;
    private const float Thickness = 0.28f;

    private HealthBar _bar;
    private Player _player;
    private RectTransform _box;
    private RectTransform _section;
    private readonly List<RectTransform> _stripes = new();

    private void Start()
    {
        _bar = GetComponent<HealthBar>();
        _player = GetComponentInParent<Player>();
    }

    /// <summary>
    /// The box copies the fill's layout exactly and sits just above it, so it draws over the fill.
    /// </summary>
    private void Make()
    {
        var hp = _bar.hp.rectTransform;
        _box = new GameObject("Agony bar", typeof(RectTransform)).GetComponent<RectTransform>();
        _box.SetParent(hp.parent, false);
        _box.anchorMin = hp.anchorMin;
        _box.anchorMax = hp.anchorMax;
        _box.pivot = hp.pivot;
        _box.anchoredPosition = hp.anchoredPosition;
        _box.sizeDelta = hp.sizeDelta;
        _box.localRotation = hp.localRotation;
        _box.localScale = hp.localScale;
        _box.SetSiblingIndex(hp.GetSiblingIndex() + 1);

        _section = new GameObject("Lost max HP", typeof(RectTransform)).GetComponent<RectTransform>();
        _section.SetParent(_box, false);
        _section.pivot = new Vector2(0f, 0.5f);
        _section.offsetMin = _section.offsetMax = Vector2.zero;
        var image = _section.gameObject.AddComponent<Image>();
        image.color = Back;
        image.raycastTarget = false;
        // The stripes run on past the section's ends, and this is what clips them back to it
        _section.gameObject.AddComponent<RectMask2D>();
    }

    private void LateUpdate()
    {
        var lost = CurseOfAgony.Lost(_player);
        // Built lazily, the first time this player has something lost.
        if (_box == null)
        {
            if (lost <= 0 || _bar == null || _bar.hp == null) return;
            Make();
        }
        var shown = lost > 0 && _bar.hp.gameObject.activeInHierarchy && !Invisibility.IsHidden(_player);
        if (_box.gameObject.activeSelf != shown) _box.gameObject.SetActive(shown);
        if (!shown) return;

        // share of the bar the lost HP takes up
        var fraction = Mathf.Clamp01(lost / Mathf.Max(1f, _player.data.maxHealth) * ShieldMono.BarScaleOf(_player));
        _section.anchorMin = new Vector2(1f - fraction, 0f);
        _section.anchorMax = new Vector2(1f, 1f);
        _section.offsetMin = _section.offsetMax = Vector2.zero;

        var width = _box.rect.width;
        var height = _box.rect.height;
        // The rect can be empty before layout has run.
        if (width <= 0 || height <= 0) return;

        var spacing = height * Gap;
        var edge = (1f - fraction) * width;
        // Starts one bar height before the section's left edge and ends one height past the bar,
        // so tilted stripes cover both ends. Width 100, height 10 and fraction 0.25 give spacing
        // 7.5, edge 75, indices 8 to 15, 8 used.
        var first = Mathf.Max(0, Mathf.FloorToInt((edge - height) / spacing));
        var last = Mathf.CeilToInt((width + height) / spacing);
        var used = last - first + 1;

        for (var i = 0; i < used; i++)
        {
            // Stripes are pooled: they are only made when more are needed, and extras are turned
            // off.
            if (i >= _stripes.Count)
            {
                var go = new GameObject("Stripe", typeof(RectTransform));
                go.transform.SetParent(_section, false);
                var image = go.AddComponent<Image>();
                image.color = Stripe;
                image.raycastTarget = false;
                var rt = (RectTransform)go.transform;
                rt.anchorMin = rt.anchorMax = new Vector2(0f, 0.5f);
                rt.pivot = new Vector2(0.5f, 0.5f);
                // 1.8 times the bar height, so a stripe tilted by 40° still spans the bar.
                rt.localRotation = Quaternion.Euler(0f, 0f, -40f);
                _stripes.Add(rt);
            }
            var s = _stripes[i];
            s.gameObject.SetActive(true);
            s.sizeDelta = new Vector2(height * Thickness, height * 1.8f);
            // Spaced by a fixed amount along the bar, so the pattern stays put while the section grows
            s.anchoredPosition = new Vector2((first + i) * spacing - edge, 0f);
        }
        for (var i = used; i < _stripes.Count; i++) _stripes[i].gameObject.SetActive(false);
    }

    private void OnDestroy()
    {
        // The box hangs under the fill's parent, not this object, so it has to be removed by hand.
        if (_box != null) Destroy(_box.gameObject);
    }
}

/// <summary>Tells Agony what each stat application did to a player's max HP.</summary>
[HarmonyLib.HarmonyPatch(typeof(ApplyCardStats), "ApplyStats")]
internal static class AgonyApplyStatsPatch
{
    /// <summary>
    /// Reads max HP before any other prefix changes it, and the postfix runs last to see the final
    /// value.
    /// </summary>
    [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.First)]
    private static void Prefix(Player ___playerToUpgrade, out float __state)
        => __state = ___playerToUpgrade != null ? ___playerToUpgrade.data.maxHealth : 0f;

    [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.Last)]
    private static void Postfix(Player ___playerToUpgrade, float __state)
    {
        if (___playerToUpgrade != null)
            CurseOfAgony.BeforeApply(___playerToUpgrade, __state, ___playerToUpgrade.data.maxHealth);
    }
}

[HarmonyLib.HarmonyPatch(typeof(HealthBar), "Update")]
internal static class AgonyBarPatch
{
    private static void Postfix(HealthBar __instance)
    {
        // Added once per health bar, and only once the Agony card exists.
        if (CurseOfAgony.Card != null && __instance.GetComponent<AgonyBar>() == null)
            __instance.gameObject.AddComponent<AgonyBar>();
    }
}
