using System.IO;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex
{
    // Animated card art. Each piece is an embedded transparent PNG. A card's art is a stretch-filled
    // GameObject with a CardArtAnimation component; the component builds its own UI pieces in Build() and
    // moves them in Animate(), all in normalized coordinates of the art area. Everything loops every Loop
    // seconds and is driven by Update.
    public static class CardArt
    {
        private static Transform _holder;

        // An inactive template holding the animation component, stretched to fill its parent.
        public static GameObject Template<T>(string name) where T : CardArtAnimation
        {
            if (_holder == null)
            {
                // An inactive, scene-surviving parent keeps every template out of view and alive
                // across scene loads; the null check also catches a holder Unity has destroyed.
                var holder = new GameObject("LanroRex card art templates (inactive)");
                holder.SetActive(false);
                Object.DontDestroyOnLoad(holder);
                _holder = holder.transform;
            }

            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(_holder, false);
            Stretch((RectTransform) go.transform);
            // The holder is inactive, so this component's Awake, and with it Build, waits until a
            // copy is activated under a real parent.
            go.AddComponent<T>();
            return go;
        }

        // Stretch to fill a parent, whatever its anchors and size.
        public static void Stretch(RectTransform rt)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
        }

        private static readonly System.Collections.Generic.Dictionary<string, Sprite> Loaded =
            new System.Collections.Generic.Dictionary<string, Sprite>();

        // A piece of card art, loaded from the embedded PNG of the mod.
        public static Sprite Sprite(string name)
        {
            // Only successful loads are cached, so a missing piece is looked up and warned about
            // on every call.
            if (Loaded.TryGetValue(name, out var sprite))
            {
                return sprite;
            }

            using (var stream = typeof(CardArt).Assembly.GetManifestResourceStream("LanroRex.Art." + name + ".png"))
            {
                if (stream == null)
                {
                    LanroRex.Log.LogWarning("Card art piece not found: " + name);
                    return null;
                }

                var bytes = new byte[stream.Length];
                stream.Read(bytes, 0, bytes.Length);
                // The 2x2 size is only a start; LoadImage resizes the texture to the PNG.
                var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                ImageConversion.LoadImage(texture, bytes);
                // Clamping stops pixels from one edge bleeding into the opposite one.
                texture.wrapMode = TextureWrapMode.Clamp;
                sprite = UnityEngine.Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
            }

            Loaded[name] = sprite;
            return sprite;
        }
    }

    public abstract class CardArtAnimation : MonoBehaviour
    {
        // A card's art is wider than tall; used until the art has been laid out.
        private static readonly Vector2 FallbackSize = new Vector2(500, 320);

        protected static readonly Color
            PlayerColor = new Color(1.00f, 0.55f, 0.15f),
            EnemyColor = new Color(0.30f, 0.60f, 1.00f);

        private RectTransform _shaker;
        private float _time;

        private void Awake()
        {
            // Without a laid-out parent, fall back to a fixed size.
            var rt = (RectTransform) transform;
            var parent = transform.parent as RectTransform;
            // A height under one pixel means the parent has not been laid out yet.
            if (parent == null || parent.rect.height < 1)
            {
                rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
                rt.sizeDelta = FallbackSize;
            }

            // Pieces hang under this extra child rather than under the art itself, so Shake can
            // offset all of them with one position.
            var shake = new GameObject("Shaker", typeof(RectTransform));
            shake.transform.SetParent(transform, false);
            _shaker = (RectTransform) shake.transform;
            CardArt.Stretch(_shaker);
            Root = _shaker;
            Build();
        }

        protected abstract float Loop { get; }

        // Builds the UI pieces, each its own child of Root.
        protected abstract void Build();

        // Moves the pieces for time t in [0..Loop).
        protected abstract void Animate(float t);

        protected RectTransform Root { get; private set; }

        // 0..1 through the loop.
        protected float Time01 { get; private set; }

        private void Update()
        {
            // Unscaled time keeps the art moving while game time is paused or slowed. The modulo
            // keeps _time in [0, Loop); Loop must be above zero.
            _time = (_time + Time.unscaledDeltaTime) % Loop;
            Time01 = _time / Loop;
            // Reset before Animate, so a shake lasts only for frames in which Animate calls Shake
            // again.
            _shaker.anchoredPosition = Vector2.zero;
            Animate(_time);
        }

        // Height of the art area in pixels (pieces are sized as a fraction of it).
        protected float Height => Mathf.Max(1, ((RectTransform) transform).rect.height);

        // Width over height of the art area, so horizontal positions can be converted from
        // height-fractions.
        protected float Aspect
        {
            get
            {
                var rect = ((RectTransform) transform).rect;
                // The fallback gives 500 / 320 = 1.5625.
                return rect.height > 1 ? rect.width / rect.height : FallbackSize.x / FallbackSize.y;
            }
        }

        // Moves a normalized position by a normalized (height-relative) displacement, scaled
        // horizontally back into the art's own proportions.
        protected Vector2 Shift(Vector2 position, Vector2 delta) => position + new Vector2(delta.x / Aspect, delta.y);

        // A normalized vector rotated by a number of degrees (counter-clockwise).
        protected static Vector2 Rotate(Vector2 v, float degrees)
        {
            var radians = degrees * Mathf.Deg2Rad;
            return new Vector2(
                v.x * Mathf.Cos(radians) - v.y * Mathf.Sin(radians),
                v.x * Mathf.Sin(radians) + v.y * Mathf.Cos(radians));
        }

        // Deterministic 0..1 noise from an integer.
        protected static float Hash(int i)
        {
            // The same i always gives the same value, so pieces keyed by index stay put from frame
            // to frame.
            var x = Mathf.Sin(i * 12.9898f + 78.233f) * 43758.5453f;
            return x - Mathf.Floor(x);
        }


        // A piece of art. tint multiplies the sprite's own color: white keeps it as painted.
        protected Image Piece(string sprite, Color? tint = null)
        {
            var go = new GameObject(sprite, typeof(RectTransform));
            go.transform.SetParent(Root, false);
            var image = go.AddComponent<Image>();
            image.sprite = CardArt.Sprite(sprite);
            image.raycastTarget = false;
            // Hidden until the first Place, so no frame draws it at its default size.
            image.enabled = false;
            if (tint != null)
            {
                image.color = tint.Value;
            }

            var rt = (RectTransform) go.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f); // sizeDelta is then the size in pixels
            return image;
        }

        // Places a piece by a normalized position (0..1 of the art area), a size as a fraction of the
        // art's height (the piece keeps its own aspect ratio), a rotation and an opacity.
        // stretchX and stretchY (also stretch and squash) then stretch the width and height; opacity scales alpha.
        protected void Place(Image piece, Vector2 position, float size, float angle = 0, float alpha = 1f,
            float stretchX = 1f, float stretchY = 1f, float opacity = 1f, float squash = 1f, float stretch = 1f)
        {
            var sprite = piece.sprite;
            // Example: a 200x100 sprite with size 0.5 in a 320-pixel-high area gets a box of
            // 320x160 pixels.
            var aspect = sprite != null ? sprite.rect.width / sprite.rect.height : 1f;
            PlaceBox(piece, position, new Vector2(size * aspect * stretchX * stretch, size * stretchY * squash), angle, alpha * opacity);
        }

        // Like Place, but the size is a width:height box in height-fractions instead of keeping the
        // piece's own aspect ratio.
        protected void PlaceBox(Image piece, Vector2 position, Vector2 size, float angle = 0, float alpha = 1f)
        {
            var rt = piece.rectTransform;
            // Both anchors sit on the normalized point and the offset is zero, so the piece
            // centers there whatever the parent's size.
            rt.anchorMin = rt.anchorMax = position;
            rt.anchoredPosition = Vector2.zero;
            rt.sizeDelta = size * Height;
            rt.localEulerAngles = new Vector3(0, 0, angle);
            var c = piece.color;
            // Keeps the tint's color and replaces only its alpha; Tint does the reverse.
            piece.color = new Color(c.r, c.g, c.b, alpha);
            // A fully faded-out piece doesn't get drawn.
            piece.enabled = alpha > 0.001f && size.x > 0.001f && size.y > 0.001f;
        }

        protected static void Tint(Image piece, Color color)
        {
            var c = piece.color;
            piece.color = new Color(color.r, color.g, color.b, c.a);
        }

        protected static void Hide(Image piece) => piece.enabled = false;

        // Offsets the whole art area by a jitter, as a fraction of the art's height.
        protected void Shake(float strength) => _shaker.anchoredPosition = UnityEngine.Random.insideUnitCircle * strength * Height;

        // ----- easing -----
        protected static float EaseOut(float x) => 1f - (1f - x) * (1f - x);

        /// <summary>
        /// Smoothstep; meant for x in 0..1.
        /// </summary>
        protected static float EaseInOut(float x) => x * x * (3f - 2f * x);

        // Progress of phase [start .. start + duration], 0..1, staying 1 afterwards.
        protected static float Phase(float t, float start, float duration) =>
            Mathf.Clamp01((t - start) / duration);

        // 0 -> 1 with a small overshoot at the end (a spring settling).
        protected static float Spring(float x)
        {
            // The value peaks near x = 0.31 at about 1.15, then settles; at x = 1 it is about
            // 1.002, so the jump to exactly 1 is unseen.
            return x < 1 ? 1f - Mathf.Exp(-6f * x) * Mathf.Cos(10f * x) : 1f;
        }
    }
}
