/*
 * Builds and caches what card art is made from. Template makes an inactive prototype object that
 * carries a chosen CardArtAnimation, and Sprite turns a PNG embedded in the assembly into a
 * sprite, loading each name once. Stretch is shared with CardArtAnimation to make a RectTransform
 * fill its parent.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex
{
    public static class CardArt
    {
        private static Transform _holder;

        public static GameObject Template<T>(string name) where T : CardArtAnimation
        {
            // The holder is created once, inactive and kept across scene loads. Templates parented
            // to it stay inactive, so their animation's Awake does not run until a copy is placed
            // under an active parent.
            if (_holder == null)
            {
                GameObject holder = new GameObject("LanroRex card art templates (inactive)");
                holder.SetActive(false);
                Object.DontDestroyOnLoad(holder);
                _holder = holder.transform;
            }

            GameObject template = new GameObject(name, typeof(RectTransform));
            template.transform.SetParent(_holder, false);
            Stretch((RectTransform) template.transform);
            template.AddComponent<T>();
            return template;
        }

        public static void Stretch(RectTransform rt)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
        }

        public static Sprite Sprite(string name)
        {
            // Only successful loads are cached, so a missing resource is looked up and warned
            // about again on every call.
            if (Loaded.TryGetValue(name, out Sprite sprite))
            {
                return sprite;
            }

            using (Stream stream = typeof(CardArt).Assembly
                .GetManifestResourceStream("LanroRex.Art." + name + ".png"))
            {
                if (stream == null)
                {
                    LanroRex.Log.LogWarning("Card art piece not found: " + name);
                    return null;
                }

                byte[] bytes = new byte[stream.Length];
                stream.Read(bytes, 0, bytes.Length);
                // The 2x2 size is replaced by the image's own size when LoadImage decodes the
                // bytes.
                Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                texture.LoadImage(bytes);
                texture.wrapMode = TextureWrapMode.Clamp;
                sprite = UnityEngine.Sprite.Create(
                    texture,
                    new Rect(0, 0, texture.width, texture.height),
                    new Vector2(0.5f, 0.5f));
            }

            Loaded[name] = sprite;
            return sprite;
        }

        private static readonly Dictionary<string, Sprite> Loaded =
            new Dictionary<string, Sprite>();
    }
}
