/*
 * Once the last card of a hand is spawned for a holder of this card, AfterSpawn rolls which shown
 * cards jump across the Uncommon/Rare line, then a coroutine swaps them one at a time. AfterSpawn
 * picks the slots, sets a hold deadline when any roll hits, and starts Twist. Twist replaces each
 * card in place through CardChoice's private Spawn and sends a TwistFx burst to every client for
 * the outgoing and the incoming card. While the deadline lies ahead, the Harmony prefix at the end
 * skips CardChoice.DoPlayerSelect. Twist clears the deadline however it ends, and OnGameStart
 * clears it at each new game.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using ModdingUtils.Utils;
using Photon.Pun;
using UnboundLib;
using UnboundLib.Networking;
using UnityEngine;
using UnityEngine.UI;
using RarityLib.Utils;

namespace LanroRex.Cards
{
    // Each card shown to that player may change rarity: one rolled at
    // Common or Uncommon may come out Rare or better, and one rolled at
    // Rare, Epic, Godly or any modded rarity above may come out Common or
    // Uncommon instead. The twist begins only once every card in the round
    // has appeared - and it hits everyone else too, since the choices are
    // shared. The whole round is held until it has played out, so nobody
    // is left waiting inside a finished choice. Each copy strengthens it.
    public class TwistOfFate : ChaosCard
    {
        /// <summary>
        /// AfterSpawn does nothing while this is null.
        /// </summary>
        public static CardInfo Card;

        // Chance to upgrade a Common or Uncommon card, per copy.
        public const float UpPerCopy = 0.08f;
        // Chance to downgrade a high card, per copy.
        public const float DownPerCopy = 0.04f;
        /// <summary>
        /// Both caps are first reached at seven copies: 7 × 0.08 = 0.56 is held to 0.5, and 7 ×
        /// 0.04 = 0.28 is held to 0.25.
        /// </summary>
        public const float MaxUp = 0.5f;
        public const float MaxDown = 0.25f;

        /// <summary>
        /// Seconds the outgoing card charges before it is replaced; TwistFx uses the same value for
        /// its charge animation, so the two stay in step.
        /// </summary>
        public const float Charge = 0.9f;
        /// <summary>
        /// Extra real-time seconds Twist waits after the last swap before it releases the hold.
        /// </summary>
        public const float After = 0.5f;

        /// <summary>
        /// Deadline in Time.realtimeSinceStartup seconds until which picking is held; zero means no
        /// hold.
        /// </summary>
        private static float _busyUntil;

        protected override string GetTitle() { return "Twist of Fate"; }
        protected override string GetDescription()
        {
            return "Each card offered to you can change rarity: a Common or Uncommon can become a "
                 + "Rare or better, and a Rare or better can become a Common or Uncommon.";
        }
        protected override GameObject GetCardArt() { return CardArt.Template<Art.TwistOfFateArt>("Twist of Fate art"); }
        protected override CardInfo.Rarity GetRarity() { return CardInfo.Rarity.Uncommon; }
        protected override CardThemeColor.CardThemeColorType GetTheme()
        {
            return CardThemeColor.CardThemeColorType.MagicPink;
        }
        protected override CardInfoStat[] CardStats()
        {
            // These texts are fixed and show the one-copy chances, not the capped per-copy values
            // used in AfterSpawn.
            return new[]
            {
                Stat("Upgrade", "8%", true),
                Stat("Downgrade", "4%", false),
            };
        }

        // The round is on hold until the twist has played out.
        internal static bool Busy { get { return Time.realtimeSinceStartup < _busyUntil; } }

        internal static IEnumerator OnGameStart(UnboundLib.GameModes.IGameModeHandler gm)
        {
            // Without this, a hold left over from an earlier game would still block picking.
            _busyUntil = 0f;
            yield break;
        }

        // Called as each card of the round is spawned.
        internal static void AfterSpawn(CardChoice choice, GameObject spawned)
        {
            if (spawned == null || Card == null) { return; }
            Player picker = ChooseYourFate.Picker(choice);
            // Only a picker holding at least one copy gets a twist; hands flagged by
            // ChooseYourFate.IsFateHand or ChaosEngine.IsEngineHand are left alone.
            if (picker == null || ChaosCard.Count(picker, Card) <= 0 || ChooseYourFate.IsFateHand(picker) || ChaosEngine.IsEngineHand(picker))
            {
                return;
            }

            // CardChoice's private fields are read through Harmony's Traverse; if either read
            // comes back null, nothing happens.
            var shown = Traverse.Create(choice).Field("spawnedCards").GetValue<List<GameObject>>();
            var slots = Traverse.Create(choice).Field("children").GetValue<Transform[]>();
            // Acts only at the spawn that completes the hand: counting the new card, the list must
            // then have exactly one entry per element of children. Earlier spawns return here.
            if (shown == null || slots == null || shown.Count != slots.Length - 1) { return; }

            int copies = ChaosCard.Count(picker, Card);
            // With 3 copies, up = min(0.5, 0.24) = 0.24 and down = min(0.25, 0.12) = 0.12.
            float up = Mathf.Min(MaxUp, UpPerCopy * copies);
            float down = Mathf.Min(MaxDown, DownPerCopy * copies);

            // The card just spawned is not in the list yet.
            var whole = shown.Concat(new[] { spawned }).ToList();
            // Each entry pairs a slot index in whole with true for an upgrade or false for a
            // downgrade; entries stay in hand order.
            var twists = new List<KeyValuePair<int, bool>>();
            for (int slot = 0; slot < whole.Count; slot++)
            {
                CardInfo info = whole[slot] != null ? whole[slot].GetComponent<CardInfo>() : null;
                if (info == null) { continue; }
                // Low and high cards each get their own roll; a card that is neither, or whose
                // roll misses, stays as it is. Null entries and objects without a CardInfo are
                // skipped.
                if (IsLow(info.rarity) && UnityEngine.Random.value < up)
                {
                    twists.Add(new KeyValuePair<int, bool>(slot, true));
                }
                else if (IsHigh(info.rarity) && UnityEngine.Random.value < down)
                {
                    twists.Add(new KeyValuePair<int, bool>(slot, false));
                }
            }

            if (twists.Count == 0) { return; }
            // Hold estimate: 1 s plus 1.3 s per twist plus 0.5 s, so 2 twists give 4.1 s. Twist
            // itself needs 0.5 s plus 1.3 s per twist plus After, 3.6 s for the same 2, and clears
            // the hold when done, so the hold ends at whichever comes first.
            _busyUntil = Time.realtimeSinceStartup + 1f + twists.Count * 1.3f + 0.5f;
            // Started on the mod's plugin instance, so the coroutine does not run on the
            // CardChoice object.
            LanroRex.Instance.StartCoroutine(Twist(choice, picker, twists));
        }

        private static IEnumerator Twist(CardChoice choice, Player player, List<KeyValuePair<int, bool>> twists)
        {
            // The finally block releases the hold however the coroutine ends, including every
            // yield break below.
            try
            {
                // Let the deal finish.
                yield return new WaitForSecondsRealtime(0.5f);

                // Re-read after the wait, since the list AfterSpawn read did not yet hold the card
                // then being spawned; the slot indices from AfterSpawn index into this list.
                var hand = Traverse.Create(choice).Field("spawnedCards").GetValue<List<GameObject>>();
                foreach (KeyValuePair<int, bool> change in twists)
                {
                    int slot = change.Key;
                    bool up = change.Value;
                    // Any sign that the hand is gone or the choice is closed (a negative pickrID)
                    // abandons all remaining twists, not just this one.
                    if (hand == null || slot >= hand.Count || hand[slot] == null || choice.pickrID < 0) { yield break; }

                    GameObject old = hand[slot];
                    CardInfo oldInfo = old.GetComponent<CardInfo>();
                    // Draw sees the live hand, so a card twisted in earlier in this loop is not
                    // drawn again.
                    CardInfo replacement = Draw(player, hand, up);
                    // No candidate leaves the card unchanged and moves straight on, with no effect
                    // and no wait.
                    if (replacement == null)
                    {
                        LanroRex.Log.LogInfo("Twist of Fate: nothing to twist " + oldInfo.cardName + " into");
                        continue;
                    }

                    // The charge effect runs on every client, found there through the outgoing
                    // card's PhotonView ID.
                    NetworkingManager.RPC(typeof(TwistOfFate), nameof(RPCA_Fx), old.GetComponent<PhotonView>().ViewID, up, false);
                    yield return new WaitForSecondsRealtime(Charge);
                    // The old card may have been destroyed during the charge; Unity's == null
                    // check catches that.
                    if (old == null || choice.pickrID < 0) { yield break; }
                    LanroRex.Log.LogInfo(string.Format("Twist of Fate: player {0}'s {1} twists {2} into {3}",
                        player.playerID, oldInfo.cardName, up ? "up" : "down", replacement.cardName));

                    // Spawn is private on CardChoice, so it is called by reflection, placing the
                    // replacement at the old card's position and rotation.
                    GameObject fresh = (GameObject)AccessTools.Method(typeof(CardChoice), "Spawn")
                        .Invoke(choice, new object[] { replacement.gameObject, old.transform.position, old.transform.rotation });
                    fresh.GetComponent<CardInfo>().sourceCard = replacement;
                    fresh.GetComponentInChildren<DamagableEvent>().GetComponent<Collider2D>().enabled = false;
                    // PublicInt carries the slot index on the new card.
                    fresh.AddComponent<PublicInt>().theInt = slot;
                    // The list entry is switched before the old card is destroyed, so the hand
                    // never points at a destroyed card.
                    hand[slot] = fresh;

                    // PhotonNetwork.Destroy removes the old card for all clients; the arrive
                    // effect then plays on the new one.
                    PhotonNetwork.Destroy(old);
                    NetworkingManager.RPC(typeof(TwistOfFate), nameof(RPCA_Fx), fresh.GetComponent<PhotonView>().ViewID, up, true);
                    yield return new WaitForSecondsRealtime(0.4f);
                }
                yield return new WaitForSecondsRealtime(After);
            }
            finally
            {
                _busyUntil = 0f;
            }
        }

        // A card on the right side of the line to swap in, or null.
        private static CardInfo Draw(Player player, List<GameObject> hand, bool up)
        {
            // Unity names spawned copies after their prefab plus "(Clone)", so stripping it lets
            // hand names match the card list's names and keeps a card already shown from being
            // offered again.
            var inHand = new HashSet<string>(hand.Where(g => g != null).Select(g => g.name.Replace("(Clone)", "")));
            // Candidates sit on the far side of the line: high cards for an upgrade, low cards for
            // a downgrade. Any card for which Effects.Curses.Of returns something is left out.
            CardInfo[] options = CardChoice.instance.cards.Where(c =>
                c != null
                && (up ? IsHigh(c.rarity) : IsLow(c.rarity))
                && Effects.Curses.Of(c) == null
                && !inHand.Contains(c.gameObject.name)).ToArray();
            if (options.Length == 0) { return null; }
            // The condition accepts every card, so the pick comes only from the filtered options.
            return ModdingUtils.Utils.Cards.instance.DrawRandomCardWithCondition(options,
                player, null, null, null, null, null, null, null, (c, p, g, a, d, h, gr, b, s) => true, 1000);
        }

        /// <summary>
        /// Uses RarityLib's relativeRarity, where a larger value means a more common rarity; a
        /// rarity without data counts as 1.
        /// </summary>
        private static float Weight(CardInfo.Rarity r)
        {
            RarityData data = RarityUtils.GetRarityData(r);
            return data == null ? 1f : data.relativeRarity;
        }
        /// <summary>
        /// Low means at least as common as Uncommon, and high at most as common as Rare, so modded
        /// rarities fall on either side by weight alone. The 0.0001 slack keeps Uncommon and Rare
        /// themselves inside despite float rounding.
        /// </summary>
        private static bool IsLow(CardInfo.Rarity r) { return Weight(r) >= Weight(CardInfo.Rarity.Uncommon) - 0.0001f; }
        private static bool IsHigh(CardInfo.Rarity r) { return Weight(r) <= Weight(CardInfo.Rarity.Rare) + 0.0001f; }

        [UnboundRPC]
        private static void RPCA_Fx(int viewId, bool up, bool arrive)
        {
            // Runs on every client; where the card's view no longer exists, nothing is shown.
            PhotonView view = PhotonNetwork.GetPhotonView(viewId);
            if (view != null) { view.gameObject.AddComponent<TwistFx>().Init(up, arrive); }
        }
    }

    // One end of a twist, shown to everyone: the card roiling and shaking
    // as its fate is cast, then an upward rush when the other comes out.
    public class TwistFx : MonoBehaviour
    {
        private static readonly Color Gold = new Color(1.00f, 0.82f, 0.25f);
        private static readonly Color Grey = new Color(0.55f, 0.55f, 0.60f);

        private bool _up;
        private bool _arrive;
        /// <summary>
        /// Unscaled seconds since Init.
        /// </summary>
        private float _age;

        /// <summary>
        /// The card's canvas is moved and scaled during the charge; _pos and _scale hold its
        /// starting pose for OnDestroy to restore.
        /// </summary>
        private RectTransform _canvas;
        private Vector3 _pos;
        private Vector3 _scale;
        private Image _ring;
        private Image _flash;
        private readonly List<Image> _bits = new List<Image>();

        /// <summary>
        /// The charge length matches Twist's wait between the charge effect and the swap.
        /// </summary>
        private float Duration { get { return _arrive ? 0.6f : TwistOfFate.Charge; } }

        public void Init(bool up, bool arrive)
        {
            _up = up;
            _arrive = arrive;

            var canvas = GetComponentInChildren<Canvas>();
            // Without a canvas there is nothing to draw on, so the component removes itself.
            if (canvas == null) { Destroy(this); return; }
            _canvas = (RectTransform)canvas.transform;
            _pos = _canvas.localPosition;
            _scale = _canvas.localScale;

            Color c = up ? Gold : Grey;
            _ring = Add("ring", c);
            _flash = Add("orb", c);
            // Six particles: twinkles on the way up, cracks on the way down.
            for (int b = 0; b < 6; b++)
            {
                _bits.Add(Add(up ? "twinkle" : "crack", up ? new Color(1f, 0.95f, 0.7f) : Grey));
            }

            // The incoming card also calls GamefeelManager.GameFeel with a random direction of
            // length 6 for an upgrade or 3 for a downgrade.
            if (arrive) { GamefeelManager.GameFeel(UnityEngine.Random.insideUnitCircle.normalized * (up ? 6f : 3f)); }
            // One Update runs at once, so the images get their first size and alpha before the
            // next frame draws them.
            Update();
        }

        private Image Add(string sprite, Color color)
        {
            // Each image is a child of the card's canvas and is placed last so it draws over the
            // card face. With raycastTarget off it catches no pointer input, and its alpha starts
            // at 0 until Set gives it one.
            var go = new GameObject("Twist of Fate " + sprite, typeof(RectTransform));
            go.transform.SetParent(_canvas, false);
            go.transform.SetAsLastSibling();
            var image = go.AddComponent<Image>();
            image.sprite = CardArt.Sprite(sprite);
            image.raycastTarget = false;
            image.color = new Color(color.r, color.g, color.b, 0f);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = Vector2.zero;
            return image;
        }

        private void Update()
        {
            if (_canvas == null) { Destroy(this); return; }
            // Unscaled time keeps the animation at the same pace whatever Time.timeScale is.
            _age += Time.unscaledDeltaTime;
            // p runs from 0 to 1 over Duration; m, the larger side of the canvas, scales every
            // size so the effects fit the card.
            float p = Mathf.Clamp01(_age / Duration);
            Vector2 size = _canvas.rect.size;
            float m = Mathf.Max(size.x, size.y);

            if (!_arrive)
            {
                // The card rolls and shakes harder as its fate is cast.
                float shake = p * p * m * 0.025f;
                // The shake grows with p squared: with m = 400 it is 2.5 at p = 0.5 and 10 at the
                // end, times the starting x scale.
                _canvas.localPosition = _pos + (Vector3)(UnityEngine.Random.insideUnitCircle * shake * _scale.x);
                // The card swells to 1.15 times its size by the end of the charge.
                _canvas.localScale = _scale * (1f + 0.15f * p);

                // The ring pulses by ±0.1 m, turns 120 degrees a second and fades in to 0.7.
                Set(_ring, m * (1.1f + 0.1f * Mathf.Sin(_age * 25f)), 0.7f * p, _age * 120f);
                Set(_flash, m * 0.9f, 0.25f * p * p, 0f);
                for (int b = 0; b < _bits.Count; b++)
                {
                    // The spin factor rises from 3 to 9 as p grows, while the orbit tightens from
                    // 0.6 m to 0.35 m.
                    float angle = b * Mathf.PI * 2f / _bits.Count + _age * (3f + 6f * p);
                    float radius = m * (0.6f - 0.25f * p);
                    Set(_bits[b], m * 0.14f, p, _age * 200f,
                        new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius);
                }
            }
            else
            {
                // The new fate comes out the other way, glittering.
                _canvas.localPosition = _pos;
                // The card starts at 1.25 times its size and eases back to normal, shrinking
                // fastest at first.
                _canvas.localScale = _scale * (1f + 0.25f * (1f - EaseOut(p)));

                // The ring grows from m to 2.2 m while fading from 0.9; the flash grows from 0.8 m
                // to 1.4 m while fading from 0.6.
                Set(_ring, m * (1f + 1.2f * EaseOut(p)), 0.9f * (1f - p), 0f);
                Set(_flash, m * (0.8f + 0.6f * p), 0.6f * (1f - p), 0f);
                for (int b = 0; b < _bits.Count; b++)
                {
                    float angle = b * Mathf.PI * 2f / _bits.Count;
                    // The bits burst outward from 0.3 m to 0.9 m, each at a fixed angle and
                    // rotation, fading out and shrinking to half size.
                    float radius = m * (0.3f + 0.6f * EaseOut(p));
                    Set(_bits[b], m * 0.18f * (1f - p * 0.5f), 1f - p, b * 40f,
                        new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius);
                }
            }

            // Destroying the component triggers OnDestroy, which restores the card and removes the
            // images.
            if (_age >= Duration) { Destroy(this); }
        }

        /// <summary>
        /// Quadratic ease-out: 0.5 maps to 0.75.
        /// </summary>
        private static float EaseOut(float x) { return 1f - (1f - x) * (1f - x); }

        /// <summary>
        /// Sets a square size, an offset from the centre, a z rotation and an alpha while keeping
        /// the image's colour; a null image is ignored.
        /// </summary>
        private static void Set(Image image, float size, float alpha, float angle, Vector2 offset = default(Vector2))
        {
            if (image == null) { return; }
            var rt = image.rectTransform;
            rt.sizeDelta = new Vector2(size, size);
            rt.anchoredPosition = offset;
            rt.localEulerAngles = new Vector3(0f, 0f, angle);
            Color c = image.color;
            image.color = new Color(c.r, c.g, c.b, alpha);
        }

        private void OnDestroy()
        {
            // Put the card back in its place.
            if (_canvas != null)
            {
                _canvas.localPosition = _pos;
                _canvas.localScale = _scale;
            }
            // The images are removed even when the canvas is already gone.
            foreach (Image image in _bits.Concat(new[] { _ring, _flash }))
            {
                if (image != null) { Destroy(image.gameObject); }
            }
        }
    }

    // While the twist is on hold, block the local pick entirely.
    [HarmonyPatch(typeof(CardChoice), "DoPlayerSelect")]
    internal static class TwistOfFateBlockPick
    {
        /// <summary>
        /// Harmony skips the original DoPlayerSelect when a prefix returns false, so every call
        /// made during the hold is dropped rather than delayed.
        /// </summary>
        private static bool Prefix()
        {
            return !TwistOfFate.Busy;
        }
    }
}
