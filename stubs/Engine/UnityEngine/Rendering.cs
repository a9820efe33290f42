// Stand-in for UnityEngine rendering, text, UI canvas, camera and audio: they keep their values and draw nothing.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    /// <summary>Base of renderers: enabled state, sorting and materials.</summary>
    public class Renderer : Component
    {
        private static Material _spritesDefault;
        private Material[] _materials;
        private bool _enabled = true;

        internal override bool IsEnabled => _enabled;

        public bool enabled { get => _enabled; set => _enabled = value; }

        public int sortingOrder { get; set; }

        public int sortingLayerID { get; set; }

        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? _materials[0] : null;
            set => _materials = new[] { value };
        }

        public Material[] sharedMaterials
        {
            get => _materials ?? (_materials = this is SpriteRenderer || this is LineRenderer || this is TrailRenderer || this is ParticleSystemRenderer
                ? new[] { _spritesDefault ?? (_spritesDefault = new Material(Shader.Find("Sprites/Default")) { name = "Sprites-Default" }) }
                : new Material[0]);
            set => _materials = value;
        }

        /// <summary>The renderer's own copy of its first material.</summary>
        public Material material
        {
            get
            {
                var m = sharedMaterial;
                // The copy keeps the source's name here, unlike Unity, which appends " (Instance)"
                // to the name of the material it instantiates.
                if (m != null && !m._instance) { m = new Material(m) { _instance = true }; sharedMaterial = m; }
                return m;
            }
            set => sharedMaterial = value;
        }
    }

    /// <summary>Draws a sprite.</summary>
    public sealed class SpriteRenderer : Renderer
    {
        public Color color { get; set; } = Color.white;
        public Sprite sprite { get; set; }
        public bool flipX { get; set; }
        public bool flipY { get; set; }
    }

    /// <summary>Draws a polyline.</summary>
    public sealed class LineRenderer : Renderer
    {
        private Vector3[] _positions = new Vector3[2];

        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;

        public int positionCount
        {
            get => _positions.Length;
            set => Array.Resize(ref _positions, Math.Max(0, value));
        }

        public void SetPosition(int index, Vector3 position) => _positions[index] = position;
    }

    /// <summary>Draws a trail behind a moving object.</summary>
    public sealed class TrailRenderer : Renderer
    {
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public float widthMultiplier { get; set; } = 1f;
        public bool emitting { get; set; } = true;
        public float time { get; set; } = 5f;
        public AnimationCurve widthCurve { get; set; } = new AnimationCurve(new Keyframe(0f, 1f));
        public Gradient colorGradient { get; set; } = new Gradient();

        public float startWidth
        {
            get => widthCurve.Evaluate(0f) * widthMultiplier;
            set => widthCurve = AnimationCurve.Linear(0f, widthMultiplier == 0f ? 0f : value / widthMultiplier, 1f, widthCurve.Evaluate(1f));
        }

        public float endWidth
        {
            get => widthCurve.Evaluate(1f) * widthMultiplier;
            set => widthCurve = AnimationCurve.Linear(0f, widthCurve.Evaluate(0f), 1f, widthMultiplier == 0f ? 0f : value / widthMultiplier);
        }

        /// <summary>
        /// Does nothing here, unlike Unity, which removes every point the trail has recorded so
        /// far.
        /// </summary>
        public void Clear() { }
    }

    /// <summary>Renderer of a ParticleSystem (added with it).</summary>
    public sealed class ParticleSystemRenderer : Renderer
    {
        public SpriteMaskInteraction maskInteraction { get; set; }
    }

    /// <summary>Draws the mesh of a MeshFilter (or a TextMesh).</summary>
    public sealed class MeshRenderer : Renderer { }

    /// <summary>Masks sprites.</summary>
    public class SpriteMask : Renderer
    {
    }

    /// <summary>Holds a mesh.</summary>
    public sealed class MeshFilter : Component
    {
        private Mesh _mesh;

        public Mesh mesh { get => _mesh ?? (_mesh = new Mesh()); set => _mesh = value; }
    }

    /// <summary>Vertices, colours and triangles.</summary>
    public sealed class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Color[] colors { get; set; } = new Color[0];
        public int[] triangles { get; set; } = new int[0];
        public Bounds bounds { get; set; }

        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (var v in vertices) b.Encapsulate(v);
            bounds = b;
        }
    }

    /// <summary>A shader found by name.</summary>
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> _shaders = new Dictionary<string, Shader>();

        public static Shader Find(string name)
        {
            if (!_shaders.TryGetValue(name, out var s)) _shaders[name] = s = new Shader { name = name };
            return s;
        }
    }

    /// <summary>Shader, texture and parameters.</summary>
    public class Material : Object
    {
        private readonly HashSet<string> _keywords = new HashSet<string>();
        internal bool _instance;

        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }

        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            name = source.name;
            shader = source.shader;
            mainTexture = source.mainTexture;
            color = source.color;
            _keywords.UnionWith(source._keywords);
        }

        public Shader shader { get; set; }
        public Texture mainTexture { get; set; }
        public Color color { get; set; } = Color.white;

        public bool IsKeywordEnabled(string keyword) => _keywords.Contains(keyword);
        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);
        /// <summary>
        /// The value is dropped here, unlike Unity, which stores it on the material so that
        /// GetFloat returns it later.
        /// </summary>
        public void SetFloat(string name, float value) { }
    }

    /// <summary>Base of textures.</summary>
    public class Texture : Object
    {
        internal int _width, _height;

        public int width => _width;
        public int height => _height;
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    /// <summary>A 2D texture: keeps its size and the pixels set on it.</summary>
    public sealed class Texture2D : Texture
    {
        private Color[] _pixels;

        /// <summary>
        /// The mipChain argument is ignored and no mipmaps are built, unlike Unity, which creates a
        /// mip chain when it is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            _width = width;
            _height = height;
            format = textureFormat;
        }

        public TextureFormat format { get; }

        private Color[] Pixels => _pixels ?? (_pixels = new Color[Math.Max(0, _width * _height)]);

        public void SetPixels(Color[] colors) => Array.Copy(colors, Pixels, Math.Min(colors.Length, Pixels.Length));
        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < _width && y < _height) Pixels[y * _width + x] = color;
        }
        /// <summary>
        /// Does nothing here, unlike Unity, which uploads the pixels set so far to the GPU.
        /// </summary>
        public void Apply() { }
    }

    public enum TextureFormat { Alpha8, RGB24, RGBA32, ARGB32 }

    public enum TextureWrapMode { Repeat, Clamp, Mirror }

    public enum FilterMode { Point, Bilinear, Trilinear }

    /// <summary>Image file decoding: reads a PNG's size from its IHDR chunk.</summary>
    public static class ImageConversion
    {
        /// <summary>
        /// Only a PNG header is checked, and only its width and height are read: no pixels are
        /// decoded and the format is unchanged. JPEG data returns false here, unlike Unity, which
        /// decodes both PNG and JPEG into the texture.
        /// </summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            if (tex == null || data == null || data.Length < 24 || data[0] != 0x89 || data[1] != (byte)'P' || data[12] != (byte)'I' || data[15] != (byte)'R')
                return false;
            tex._width = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19];
            tex._height = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            return true;
        }
    }

    /// <summary>A rectangle of a texture placed in the world by pivot and pixels per unit.</summary>
    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        /// <summary>Pivot in pixels from the rect's corner.</summary>
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        public Bounds bounds
        {
            get
            {
                var size = rect.size / pixelsPerUnit;
                var center = (rect.size * 0.5f - pivot) / pixelsPerUnit;
                return new Bounds(center, new Vector3(size.x, size.y, 0.2f));
            }
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new Sprite
        {
            texture = texture,
            rect = rect,
            pivot = Vector2.Scale(pivot, rect.size),
            pixelsPerUnit = pixelsPerUnit,
            name = texture != null ? texture.name : ""
        };
    }

    /// <summary>Sorting layers: only "Default".</summary>
    public struct SortingLayer
    {
        public int id { get; private set; }
        public string name { get; private set; }
        public int value { get; private set; }

        public static SortingLayer[] layers => new[] { new SortingLayer { id = 0, name = "Default", value = 0 } };

        public static int GetLayerValueFromID(int id) => Array.Find(layers, l => l.id == id).value;
    }

    public enum SpriteMaskInteraction { None, VisibleInsideMask, VisibleOutsideMask }

    /// <summary>3D text in the world.</summary>
    public sealed class TextMesh : Component
    {
        public Color color { get; set; } = Color.white;
        public string text { get; set; } = "";
        public float characterSize { get; set; } = 1f;
        public Font font { get; set; }
        public int fontSize { get; set; }
        public TextAnchor anchor { get; set; }
        public FontStyle fontStyle { get; set; }
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    /// <summary>A font and its material.</summary>
    public sealed class Font : Object
    {
        private Material _material;

        public Material material { get => _material ?? (_material = new Material(Shader.Find("GUI/Text Shader")) { name = "Font Material" }); set => _material = value; }
    }

    /// <summary>A UI canvas.</summary>
    public sealed class Canvas : Behaviour
    {
        public delegate void WillRenderCanvases();

        public static event WillRenderCanvases willRenderCanvases;

        internal static void RaiseWillRender()
        {
            try { willRenderCanvases?.Invoke(); }
            catch (Exception e) { EngineLoop.Log(e); }
        }

        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;
        public int sortingOrder { get; set; }
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    /// <summary>A camera with a fixed orthographic screen mapping (1920x1080).</summary>
    public sealed class Camera : Behaviour
    {
        public static Camera main
        {
            get
            {
                // When no enabled, active camera is tagged MainCamera, a new one is created here,
                // unlike Unity, which returns null.
                foreach (var go in EngineLoop._objects)
                    if (go.CompareTag("MainCamera") && go.activeInHierarchy && go.GetComponent<Camera>() is Camera c && c.enabled) return c;
                var n = new GameObject("Main Camera") { tag = "MainCamera" };
                n.transform.position = new Vector3(0f, 0f, -100f);
                return n.AddComponent<Camera>();
            }
        }

        public bool orthographic { get; set; } = true;
        public float orthographicSize { get; set; } = 20f;
        public float aspect => (float)Screen.width / Screen.height;

        /// <summary>
        /// The camera's rotation is ignored here and z is added to the camera's own z, unlike
        /// Unity, which maps through the full camera transform.
        /// </summary>
        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            var c = transform.position;
            return new Vector3(c.x + (position.x - 0.5f) * 2f * orthographicSize * aspect, c.y + (position.y - 0.5f) * 2f * orthographicSize, c.z + position.z);
        }

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var c = transform.position;
            return new Vector3((position.x - c.x) / (2f * orthographicSize * aspect) + 0.5f, (position.y - c.y) / (2f * orthographicSize) + 0.5f, position.z - c.z);
        }

        public Vector3 ScreenToWorldPoint(Vector3 position) => ViewportToWorldPoint(new Vector3(position.x / Screen.width, position.y / Screen.height, position.z));

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var v = WorldToViewportPoint(position);
            return new Vector3(v.x * Screen.width, v.y * Screen.height, v.z);
        }

        public Ray ScreenPointToRay(Vector3 pos) => new Ray(ScreenToWorldPoint(new Vector3(pos.x, pos.y, 0f)), transform.forward);
    }

    /// <summary>Plays an audio clip: isPlaying lasts the clip's length.</summary>
    public sealed class AudioSource : Behaviour
    {
        private float _end = float.NegativeInfinity;

        public float volume { get; set; } = 1f;
        public AudioClip clip { get; set; }
        public float spatialBlend { get; set; }
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }

        public bool isPlaying => loop ? _end > float.NegativeInfinity : Time.time < _end;

        public void Play() => _end = clip == null ? float.NegativeInfinity : Time.time + clip.length / Math.Max(Math.Abs(pitch), 0.01f);
    }

    /// <summary>Sound data: a name and a length.</summary>
    public sealed class AudioClip : Object
    {
        internal AudioClip(string name, float length) { this.name = name; this.length = length; }

        public float length { get; }
    }

    public enum AudioType { UNKNOWN, WAV, MPEG, OGGVORBIS }

    /// <summary>Base of data assets.</summary>
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }
}
