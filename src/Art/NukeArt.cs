/*
 * Loops a scene where three skulls pop up in turn, a bomb falls, and a blast with a mushroom cloud
 * clears them. The timing hangs off FallAt and FallTime. BoomAt is when the fall ends, the skulls
 * hide from that moment, and the blast fills the rest of the 4 s loop except its last 0.2 s.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art;

public class NukeArt : CardArtAnimation
{
    private const float Ground = 0.12f;
    private const float KillEvery = 0.35f;
    private const float FallAt = 1.3f;
    private const float FallTime = 0.45f;
    private const int Kills = 3;

    private Image _ground, _bomb, _fire, _stem, _cap, _flash;
    private Image[] _skulls;
    private float BoomAt => FallAt + FallTime;

    protected override float Loop => 4.0f;

    protected override void Build()
    {
        _stem = Piece("smoke", new Color(0.45f, 0.4f, 0.38f));
        _cap = Piece("smoke", new Color(0.6f, 0.48f, 0.4f));
        _fire = Piece("boom");
        _ground = Piece("ground");
        _bomb = Piece("nuke");
        _skulls = new Image[Kills];
        for (int i = 0; i < Kills; i++) _skulls[i] = Piece("skull", new Color(1f, 0.85f, 0.4f));
        _flash = Piece("nuke_flash", Color.white);
        // Falls back to the square sprite when the piece has no sprite, so the white flash still
        // covers the card.
        if (_flash.sprite == null) _flash.sprite = CardArt.Sprite("square");
    }

    protected override void Animate(float t)
    {
        PlaceBox(_ground, new Vector2(0.5f, Ground / 2f), new Vector2(Aspect * 1.1f, Ground), 0f);

        for (int i = 0; i < Kills; i++)
        {
            // The skulls appear at 0.2, 0.55 and 0.9 s, at x offsets of -0.28, 0 and 0.28 from the
            // centre.
            float s = Phase(t, 0.2f + i * KillEvery, 0.3f);
            if (s <= 0f || t >= BoomAt) { Hide(_skulls[i]); continue; }
            Place(_skulls[i], Shift(new Vector2(0.5f, 0.8f), new Vector2((i - 1) * 0.28f, 0f)), 0.2f * Spring(s));
        }

        float fall = Phase(t, FallAt, FallTime);
        // Squaring the progress makes the bomb speed up as it falls from y = 1.3 to 0.24.
        if (fall > 0f && fall < 1f) Place(_bomb, new Vector2(0.5f, Mathf.Lerp(1.3f, 0.24f, fall * fall)), 0.30f, 180f);
        else Hide(_bomb);

        // The blast starts at 1.75 s and runs for 2.05 s, ending 0.2 s before the loop wraps.
        float boom = Phase(t, BoomAt, Loop - BoomAt - 0.2f);
        if (boom > 0f && boom < 1f)
        {
            float flash = 1f - Phase(t, BoomAt, 0.35f);
            PlaceBox(_flash, new Vector2(0.5f, 0.5f), new Vector2(Aspect * 1.2f, 1.2f), 0f, flash);
            // Shake starts at 0.03 and falls to zero over the first 15% of the blast, about 0.31
            // s.
            if (boom < 0.15f) Shake(0.03f * (1f - boom / 0.15f));
            float fade = 1f - Phase(boom, 0.7f, 0.3f);
            Vector2 at = new Vector2(0.5f, Ground);
            // The square root makes the cloud shoot up fast and then slow. At boom = 0.25, rise is
            // 0.5, so the cap sits at 0.12 + 0.275 = 0.395.
            float rise = Mathf.Sqrt(boom);
            // The fireball reaches full size by boom = 0.25, and its alpha reaches 0 by boom =
            // 1/3.
            Place(_fire, at, Mathf.Lerp(0.3f, 0.9f, Mathf.Sqrt(Mathf.Clamp01(boom * 4f))), alpha: 1f - Mathf.Clamp01(boom * 3f));
            float top = Ground + 0.55f * rise;
            // The stem spans from the ground up to the cap. The 0.01 floor keeps its height above
            // zero on the first frame.
            PlaceBox(_stem, new Vector2(0.5f, (Ground + top) / 2f), new Vector2(0.18f, Mathf.Max(0.01f, top - Ground)), 0f, 0.9f * fade);
            PlaceBox(_cap, new Vector2(0.5f, top), new Vector2(Mathf.Lerp(0.2f, 0.7f, rise), Mathf.Lerp(0.15f, 0.35f, rise)), 0f, 0.95f * fade);
        }
        else
        {
            Hide(_flash);
            Hide(_fire);
            Hide(_stem);
            Hide(_cap);
        }
    }
}
