/*
 * Creates a bold TextMesh at a world position using Unity's built-in Arial font and returns it, so
 * the caller can move, change or destroy it.
 */
using UnityEngine;

namespace LanroRex
{
    // A text floating in the game world (not in a UI).
    public static class WorldText
    {
        public static TextMesh Create(string name, string text, Vector3 position, Color color, float characterSize, int order = 101, TextAnchor anchor = TextAnchor.MiddleCenter)
        {
            var mesh = new GameObject(name).AddComponent<TextMesh>();
            mesh.transform.position = position;
            mesh.text = text;
            mesh.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            // TextMesh size in the world comes from characterSize, and a large font size keeps the
            // glyph texture sharp at that size.
            mesh.fontSize = 64;
            mesh.characterSize = characterSize;
            mesh.anchor = anchor;
            mesh.fontStyle = FontStyle.Bold;
            mesh.color = color;
            var renderer = mesh.GetComponent<MeshRenderer>();
            // The renderer needs the font's own material, whose texture holds the glyphs, or the
            // text will not draw correctly.
            renderer.material = mesh.font.material;
            renderer.sortingOrder = order;
            return mesh;
        }
    }
}
