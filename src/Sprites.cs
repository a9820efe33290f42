/*
 * Builds white sprites in code so they can be tinted elsewhere. A circle, a ring and a square are
 * each created on first use and cached, and Generate, which is not cached, fills a texture from an
 * alpha formula in polar terms. Every sprite uses its texture width as pixels per unit and has a
 * centred pivot. That makes each one exactly one world unit across, so the diameter given to
 * Create becomes the object's scale.
 */
using System;
using UnityEngine;

namespace LanroRex
{
    public static class Sprites
    {
        static Sprite _circle;
        static Sprite _ring;
        static Sprite _square;

        public static Sprite Circle => _circle ??= Make(false);
        public static Sprite Ring => _ring ??= Make(true);
        // A white square.
        public static Sprite Square
        {
            get
            {
                if (_square == null)
                {
                    var texture = new Texture2D(4, 4, TextureFormat.RGBA32, false);
                    var pixels = new Color[4 * 4];
                    for (var i = 0; i < pixels.Length; i++) pixels[i] = Color.white;
                    texture.SetPixels(pixels);
                    texture.Apply();
                    _square = Sprite.Create(texture, new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f), 4);
                }
                return _square;
            }
        }

        static Sprite Make(bool ring)
        {
            const int size = 128;
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
            var center = new Vector2(size / 2f, size / 2f);
            for (var y = 0; y < size; y++)
            {
                for (var x = 0; x < size; x++)
                {
                    // Measuring from each pixel's centre keeps the disc symmetric about the
                    // middle.
                    var distance = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), center);
                    var r = distance / (size / 2f);
                    // The alpha is 0 at r = 1 and reaches 1 once r is at most 1 - 2/size, so the
                    // edge blends over about one pixel. At size 128, r = 0.99 gives 0.01 × 64 =
                    // 0.64.
                    var alpha = Mathf.Clamp01((1f - r) * size / 2f); // soft outer edge
                    // The inner edge sits at r = 0.8 and is also about one pixel wide, so the ring
                    // is the outer fifth of the radius.
                    if (ring) alpha *= Mathf.Clamp01((r - 0.8f) * size / 2f); // soft inner edge
                    texture.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
                }
            }
            texture.Apply();
            return Sprite.Create(texture, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), size);
        }

        // Build a sprite from a formula of (radius, angle): the radius is 1 at half the image's width,
        // the angle is the usual atan2 (-pi..pi); the result is the alpha, clamped to 0..1.
        public static Sprite Generate(int size, Func<float, float, float> alpha)
        {
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
            var half = size / 2f;
            // Pixels are gathered row by row as y*size+x and written with one SetPixels call,
            // which matches Unity's bottom-up row order.
            var pixels = new Color[size * size];
            for (var y = 0; y < size; y++)
            {
                for (var x = 0; x < size; x++)
                {
                    var d = new Vector2(x + 0.5f - half, y + 0.5f - half);
                    pixels[y * size + x] = new Color(1, 1, 1, Mathf.Clamp01(alpha(d.magnitude / half, Mathf.Atan2(d.y, d.x))));
                }
            }
            texture.SetPixels(pixels);
            texture.Apply();
            // Clamp wrapping stops bilinear sampling at a border from pulling in pixels from the
            // opposite edge.
            texture.wrapMode = TextureWrapMode.Clamp;
            return Sprite.Create(texture, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), size);
        }

        // A ring `width` wide (as a fraction of the radius), brightest along its middle.
        public static Sprite ThinRing(float width)
        {
            var inner = 1f - width;
            return Generate(512, (d, _) =>
            {
                var target = (inner + 1f) / 2f; // the mid-line of the ring
                var half = width / 2f; // half the ring's width
                return Mathf.Clamp01(1f - Mathf.Abs(d - target) / half) * 1.6f;
            });
        }

        public static SpriteRenderer Create(string name, Sprite sprite, Vector3 position, float diameter = 1f, Color? color = null, int order = 10, int? sortingOrder = null, int? z = null)
        {
            var go = new GameObject(name);
            go.transform.position = position;
            go.transform.localScale = Vector3.one * diameter; // the sprite is 1 unit wide
            var renderer = go.AddComponent<SpriteRenderer>();
            renderer.sprite = sprite;
            renderer.color = color ?? Color.white;
            // The first non-null of z and sortingOrder wins, and order is used only when both are
            // null.
            renderer.sortingOrder = z ?? sortingOrder ?? order;
            return renderer;
        }
    }
}
