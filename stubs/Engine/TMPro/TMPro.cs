// Stand-in for TextMesh Pro (TMPro): TMP_Text and TextMeshProUGUI keep their text.
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>Base of TextMesh Pro texts.</summary>
    public abstract class TMP_Text : MaskableGraphic
    {
        public string text { get; set; } = "";
    }

    /// <summary>TextMesh Pro text on a canvas.</summary>
    public class TextMeshProUGUI : TMP_Text { }
}
