// Stand-in for UnityEngine.UI and UnityEngine.EventSystems.UIBehaviour: Graphic, Image, AspectRatioFitter, RectMask2D.
namespace UnityEngine.EventSystems
{
    /// <summary>Base of UI components (gives the object a RectTransform).</summary>
    public class UIBehaviour : MonoBehaviour { }
}

namespace UnityEngine.UI
{
    using UnityEngine.EventSystems;

    /// <summary>A drawable UI element: colour, material, raycast target.</summary>
    public abstract class Graphic : UIBehaviour
    {
        private static Material _default;
        private Material _material;

        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;

        public virtual Material material
        {
            get => _material ?? (_default ?? (_default = new Material(Shader.Find("UI/Default")) { name = "Default UI Material" }));
            set => _material = value;
        }
    }

    /// <summary>A Graphic that masks can clip.</summary>
    public abstract class MaskableGraphic : Graphic
    {
    }

    /// <summary>Shows a sprite, optionally filled.</summary>
    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }

        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }

        public enum Origin360 { Bottom, Right, Top, Left }

        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public FillMethod fillMethod { get; set; } = FillMethod.Radial360;
        public float fillAmount { get => _fill; set => _fill = Mathf.Clamp01(value); }
        public int fillOrigin { get; set; }
        public bool preserveAspect { get; set; }

        private float _fill = 1f;
    }

    /// <summary>Sizes its RectTransform to an aspect ratio.</summary>
    public class AspectRatioFitter : UIBehaviour
    {
        public enum AspectMode { None, WidthControlsHeight, HeightControlsWidth, FitInParent, EnvelopeParent }

        public AspectMode aspectMode { get; set; }
        public float aspectRatio { get; set; } = 1f;
    }

    /// <summary>Clips children to its rect.</summary>
    public class RectMask2D : UIBehaviour { }
}
