/*
 * Builds white procedural sprites on first use and caches them: a soft-edged disc, a ring with a
 * hollow centre, and a plain square. Each has its pixels-per-unit equal to its width, so it spans
 * one world unit. Create can then use the diameter directly as the transform scale. The sprites
 * are white so that the renderer's colour alone sets their tint.
 */
using UnityEngine;

namespace LanroRex
{
    /// <summary>
    /// The sprites everything else is drawn with — soft discs, rings, and building blocks.
    /// </summary>
    public static class Sprites
    {
        private static Sprite _circle;
        private static Sprite _ring;
        private static Sprite _square;

        public static Sprite Circle => _circle ?? (_circle = Make(false));
        public static Sprite Ring => _ring ?? (_ring = Make(true));

        public static Sprite Square
        {
            get
            {
                if (_square == null)
                {
                    var texture = new Texture2D(4, 4, TextureFormat.RGBA32, false);
                    var pixels = new Color[16];
                    for (int i = 0; i < pixels.Length; i++)
                    {
                        pixels[i] = Color.white;
                    }

                    texture.SetPixels(pixels);
                    texture.Apply();
                    // 4 pixels at 4 pixels per unit makes the square one unit wide.
                    _square = Sprite.Create(texture, new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f), 4f);
                }

                return _square;
            }
        }

        private static Sprite Make(bool ring)
        {
            const int size = 128;
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
            var center = size / 2f;
            for (int x = 0; x < size; x++)
            {
                for (int y = 0; y < size; y++)
                {
                    var distance = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(center, center)) / center;
                    // Alpha is 1 inside and falls to 0 over the last 1/64 of the radius, about one
                    // pixel, which smooths the edge.
                    float alpha = Mathf.Clamp01((1f - distance) * size / 2f);
                    if (ring)
                    {
                        // The second ramp clears everything inside 80% of the radius and reaches
                        // full alpha about one pixel further out, leaving a thin band.
                        alpha *= Mathf.Clamp01((distance - 0.8f) * size / 2f);
                    }

                    texture.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
                }
            }

            texture.Apply();
            // Pixels per unit equals the texture width, so the sprite is one world unit across.
            return Sprite.Create(texture, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), size);
        }

        public static SpriteRenderer Create(string name, Sprite sprite, Vector3 position, float diameter, Color color, int order = 10)
        {
            var gameObject = new GameObject(name);
            gameObject.transform.position = position;
            gameObject.transform.localScale = Vector3.one * diameter;
            var renderer = gameObject.AddComponent<SpriteRenderer>();
            renderer.sprite = sprite;
            renderer.color = color;
            renderer.sortingOrder = order;
            return renderer;
        }
    }
}
