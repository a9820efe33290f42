using UnityEngine;
using UnityEngine.UI;

namespace LanroRex;

/// <summary>Lets a player flip this pack's cards (and texts) between English and French themselves.
/// A small FR toggle while the card picker is open: only changes what you see, so players can still
/// use different languages together.</summary>
public class LanguageToggle : MonoBehaviour
{
    private GUIStyle _style;

    private void OnGUI()
    {
        // Not in the card picker -> no widget at all
        if (CardChoice.instance == null || !CardChoice.instance.IsPicking)
        {
            return;
        }

        // Sizes are scaled from a 1080-pixel-high screen. At 720 px, u is about 0.667 and the font
        // is 17.
        float u = Screen.height / 1080f;
        if (_style == null)
        {
            // GUI.skin can only be read inside OnGUI, so the style is built here on first use.
            _style = new GUIStyle(GUI.skin.toggle);
        }
        _style.fontSize = Mathf.RoundToInt(26f * u);
        _style.fontStyle = FontStyle.Bold;
        _style.normal.textColor = _style.onNormal.textColor
            = _style.hover.textColor = _style.onHover.textColor = Color.white;

        float w = 90f * u, h = 40f * u, margin = 20f * u;
        var rect = new Rect(Screen.width - w - margin, margin, w, h);
        GUI.Box(rect, GUIContent.none);

        bool now = GUI.Toggle(new Rect(rect.x + 10f * u, rect.y + 4f * u, w - 14f * u, h - 8f * u),
            Loc.French, " FR", _style);
        // SetFrench runs only on an actual change. Otherwise ApplyAll would run on every GUI
        // event.
        if (now != Loc.French)
        {
            Loc.SetFrench(now);
        }
    }
}
