/*
 * Plays a looping card animation of a gift box that shakes, pops its lid and fans out two cards.
 * Build creates the six images once. Animate then places or hides each of them from the loop time
 * t alone, so any frame can be drawn without the frames before it.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art;

public class MysteryBoxArt : CardArtAnimation
{
    private static readonly Color Box = new Color(0.75f, 0.35f, 0.9f);
    private static readonly Color Ribbon = new Color(1f, 0.82f, 0.3f);
    private static readonly Vector2 Base = new Vector2(0.5f, 0.25f);
    private const float Wobble = 0.7f;
    private const float Pop = 0.25f;

    private Image _box, _ribbon, _lid, _cardA, _cardB, _twinkle;

    protected override float Loop => 2.4f;

    protected override void Build()
    {
        _cardA = Piece("card");
        _cardB = Piece("card", Ribbon);
        _box = Piece("square", Box);
        _ribbon = Piece("square", Ribbon);
        _lid = Piece("square", Box * 0.8f + Color.black * 0.2f);
        _twinkle = Piece("twinkle", Ribbon);
    }

    protected override void Animate(float t)
    {
        // Everything fades out over the last 0.3 s of the 2.4 s loop.
        float fade = 1f - Phase(t, Loop - 0.3f, 0.3f);
        // The wobble amplitude grows linearly to 6 at t = 0.7 (at t = 0.35 it swings up to 3),
        // then stops at once when the lid pops.
        float wob = t < Wobble ? Mathf.Sin(t * 40f) * 6f * (t / Wobble) : 0f;
        PlaceBox(_box, Base, new Vector2(0.34f, 0.26f), wob, fade);
        PlaceBox(_ribbon, Base, new Vector2(0.06f, 0.26f), wob, fade);
        float p = Phase(t, Wobble, 0.5f);
        // The lid drifts 0.25 to the right. Its height offset rises by an eased 0.5 and falls by
        // 0.3·p², so it ends at 0.35 above Base instead of the resting 0.15.
        Vector2 lidPos = Shift(Base, new Vector2(Pop * p, 0.15f + 0.5f * EaseOut(p) - 0.3f * p * p));
        // The lid spins an extra 200 as it flies and fades out between 1.1 and 1.3 s.
        PlaceBox(_lid, lidPos, new Vector2(0.38f, 0.07f), wob + p * 200f, fade * (1f - Phase(t, 1.1f, 0.2f)));
        float fan = EaseOut(Phase(t, Wobble, 0.5f));
        if (fan > 0f)
        {
            Place(_cardA, Shift(Base, new Vector2(-0.14f * fan, 0.1f + 0.38f * fan)), 0.24f, 14f * fan, fade);
            Place(_cardB, Shift(Base, new Vector2(0.14f * fan, 0.1f + 0.42f * fan)), 0.24f, -14f * fan, fade);
        }
        else
        {
            Hide(_cardA);
            Hide(_cardB);
        }
        float tw = Phase(t, Wobble, 0.4f);
        if (tw > 0f && tw < 1f) Place(_twinkle, Shift(Base, new Vector2(0f, 0.3f)), 0.3f * Mathf.Sin(tw * Mathf.PI), tw * 180f);
        else Hide(_twinkle);
        // The box jolts only in the 0.08 s after the wobble ends.
        if (t > Wobble && t < 0.78f) Shake(0.012f);
    }
}
