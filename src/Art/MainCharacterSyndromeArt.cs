/*
 * Spotlights the player on a 3.5-second loop. The light swings in and settles, and the player and
 * a card above it bob together. The card turns gold with a pulse and a twinkle. Between 2.6 and
 * 2.9 s the light flickers out and the card fades.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art;

public class MainCharacterSyndromeArt : CardArtAnimation
{
    private static readonly Vector2 Hero = new(0.5f, 0.2f);
    private static readonly Vector2 CardPos = new(0.5f, 0.55f);
    private static readonly Color Gold = new(1f, 0.82f, 0.25f);

    private Image _light;
    private Image _hero;
    private Image _card;
    private Image _sparkle;

    protected override float Loop => 3.5f;

    protected override void Build()
    {
        _light = Piece("spotlight", new Color(1f, 0.95f, 0.75f));
        _hero = Piece("player", PlayerColor);
        _card = Piece("card");
        _sparkle = Piece("twinkle", new Color(1f, 0.95f, 0.7f));
    }

    protected override void Animate(float t)
    {
        float pick = EaseInOut(Phase(t, 0, 0.7f));
        float gone = Phase(t, 2.6f, 0.3f);
        // While fading out, the light switches between full and 20% strength with the sign of
        // sin(90t).
        float flicker = gone > 0 && gone < 1 ? (Mathf.Sin(t * 90) > 0 ? 1f : 0.2f) : 1f;
        float alpha = 0.75f * Phase(t, 0, 0.3f) * (1 - gone) * flicker;

        Place(_light, new Vector2(0.5f, 0.6f), 1.05f, Mathf.Lerp(35f, 0f, pick), alpha);

        // The same bob offset is applied to hero and card, so they move as one; it starts at 0.7 s
        // and shrinks to 0 as gone completes.
        float joy = Phase(t, 0.7f, 0.2f) * (1 - gone) * Mathf.Abs(Mathf.Sin(t * 6)) * 0.04f;
        Place(_hero, Shift(Hero, new Vector2(0, joy)), 0.26f);

        float shine = Phase(t, 0.8f, 0.4f);
        Tint(_card, Color.Lerp(Color.white, Gold, shine));
        // Clamping keeps scale at 1 outside 0.8–1.2 s; inside it, the card swells to 1.15 at t =
        // 1.0 and back.
        float scale = 1f + 0.15f * Mathf.Sin(Mathf.Clamp01((t - 0.8f) / 0.4f) * Mathf.PI);
        Place(_card, Shift(CardPos, new Vector2(0, joy)), 0.36f * scale, 5 * Mathf.Sin(t * 2), 1 - gone);

        float twinkle = Phase(t, 1.1f, 0.4f);
        if (twinkle > 0 && twinkle < 1)
            Place(_sparkle, Shift(CardPos, new Vector2(0.13f, 0.13f)), 0.26f * Mathf.Sin(twinkle * Mathf.PI),
                twinkle * 90);
        else Hide(_sparkle);
    }
}
