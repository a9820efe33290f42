/*
 * Base for animated card art. A subclass creates its images once in Build and moves them each
 * frame in Animate, driven by a looping clock. Awake sizes the art, inserts a Shaker child as Root
 * so all pieces can be jolted together, then calls Build. Positions are fractions of the art's
 * rect, and sizes are fractions of its height, which the Place helpers turn into pixels.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex
{
    public abstract class CardArtAnimation : MonoBehaviour
    {
        private RectTransform _shaker;
        private float _time;

        protected abstract float Loop { get; }
        protected abstract void Build();
        protected abstract void Animate(float t);

        protected RectTransform Root { get; private set; }
        protected float Time01 { get; private set; }

        private static readonly Vector2 FallbackSize = new Vector2(500f, 320f);

        protected static readonly Color PlayerColor = new Color(1f, 0.55f, 0.15f);
        protected static readonly Color EnemyColor = new Color(0.3f, 0.6f, 1f);

        private void Awake()
        {
            RectTransform rect = (RectTransform) transform;
            RectTransform host = transform.parent as RectTransform;
            // Without a parent of usable height, the art is centred at a fixed 500x320 instead of
            // following the parent's layout.
            if (host == null || host.rect.height < 1f)
            {
                rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
                rect.sizeDelta = FallbackSize;
            }

            GameObject shaker = new GameObject("Shaker", typeof(RectTransform));
            shaker.transform.SetParent(transform, false);
            _shaker = (RectTransform) shaker.transform;
            CardArt.Stretch(_shaker);
            Root = _shaker;

            // Build runs only after Root exists, because Piece parents every image to it.
            Build();
        }

        private void Update()
        {
            // Unscaled time keeps the loop running when the game's time scale is zero, and the
            // modulo wraps the clock back toward 0 once it reaches Loop.
            _time = (_time + Time.unscaledDeltaTime) % Loop;
            Time01 = _time / Loop;
            // The shake offset is cleared before Animate, so a Shake lasts only for the frame it
            // is called in.
            _shaker.anchoredPosition = Vector2.zero;
            Animate(_time);
        }

        protected float Height => Mathf.Max(1f, ((RectTransform) transform).rect.height);
        protected float Aspect
        {
            get
            {
                Rect rect = ((RectTransform) transform).rect;
                return rect.height > 1f ? rect.width / rect.height : FallbackSize.x / FallbackSize.y;
            }
        }

        // Offsets are in art heights; the x offset is divided by the art's aspect ratio.
        protected Vector2 Shift(Vector2 position, Vector2 delta)
        {
            // For example, with the fallback aspect of 1.5625, a delta of (0.1, 0) moves the
            // anchor 0.064 of the width, which equals 0.1 of the height.
            return position + new Vector2(delta.x / Aspect, delta.y);
        }

        protected static Vector2 Rotate(Vector2 v, float degrees)
        {
            float r = degrees * Mathf.Deg2Rad;
            return new Vector2(v.x * Mathf.Cos(r) - v.y * Mathf.Sin(r),
                v.x * Mathf.Sin(r) + v.y * Mathf.Cos(r));
        }

        protected static float Hash(int i)
        {
            // Returns the fractional part of a scaled sine, a value in [0, 1) that is the same
            // every time for the same i.
            float s = Mathf.Sin(i * 12.9898f + 78.233f) * 43758.5453f;
            return s - Mathf.Floor(s);
        }

        protected Image Piece(string sprite, Color? tint = null)
        {
            GameObject gameObject = new GameObject(sprite, typeof(RectTransform));
            gameObject.transform.SetParent(Root, false);
            Image image = gameObject.AddComponent<Image>();
            image.sprite = CardArt.Sprite(sprite);
            image.raycastTarget = false;
            // Pieces start hidden and are shown only by PlaceBox. raycastTarget is off so they
            // never catch pointer input.
            image.enabled = false;
            if (tint.HasValue)
            {
                image.color = tint.Value;
            }

            RectTransform rt = (RectTransform) gameObject.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            return image;
        }

        // A piece's size is the height it covers as a fraction of the art's height.
        // stretchX and stretchY deform it.
        protected void Place(Image piece, Vector2 position, float size, float angle = 0f,
            float alpha = 1f, float stretchX = 1f, float stretchY = 1f)
        {
            Sprite sprite = piece.sprite;
            // A piece keeps its sprite's proportions: a 200x100 sprite placed at size 0.5 gets a
            // box 1.0 wide and 0.5 high, in art heights.
            float ratio = sprite != null
                ? sprite.rect.width / sprite.rect.height : 1f;
            PlaceBox(piece, position, new Vector2(size * ratio * stretchX, size * stretchY), angle, alpha);
        }

        // size is both sides, in art heights.
        protected void PlaceBox(Image piece, Vector2 position, Vector2 size, float angle = 0f,
            float alpha = 1f)
        {
            RectTransform rt = piece.rectTransform;
            // Anchoring both corners at position puts the piece's centre at that fraction of the
            // art's width and height.
            rt.anchorMin = rt.anchorMax = position;
            rt.anchoredPosition = Vector2.zero;
            rt.sizeDelta = size * Height;
            rt.localEulerAngles = new Vector3(0f, 0f, angle);

            Color color = piece.color;
            piece.color = new Color(color.r, color.g, color.b, alpha);
            // A piece that is fully transparent or has no area is disabled rather than drawn.
            piece.enabled = alpha > 0.001f && size.x > 0.001f && size.y > 0.001f;
        }

        // Overall alpha stays where the animation put it.
        protected static void Tint(Image piece, Color color)
        {
            piece.color = new Color(color.r, color.g, color.b, piece.color.a);
        }

        protected static void Hide(Image piece)
        {
            piece.enabled = false;
        }

        protected void Shake(float strength)
        {
            // The offset is random within a circle whose radius is strength times the art height,
            // and it moves Root and every piece on it.
            _shaker.anchoredPosition = Random.insideUnitCircle * strength * Height;
        }

        protected static float EaseOut(float x)
        {
            // Quadratic ease-out: 0.5 becomes 0.75.
            return 1f - (1f - x) * (1f - x);
        }

        protected static float EaseInOut(float x)
        {
            return x * x * (3f - 2f * x);
        }

        protected static float Phase(float t, float start, float duration)
        {
            // Gives progress through a time window. With start 1 and duration 2, t = 1.5 gives
            // 0.25; before the window the result is 0, and after it 1.
            return Mathf.Clamp01((t - start) / duration);
        }

        // Overshoots 1 and settles back. Callers need to allow for the overshoot.
        protected static float Spring(float x)
        {
            if (x >= 1f)
            {
                return 1f;
            }

            // This is a damped cosine: x = 0.2 gives about 1.125, above 1.
            return 1f - Mathf.Exp(-6f * x) * Mathf.Cos(10f * x);
        }
    }
}
