/*
 * Plays a swap trick on a 2.2-second loop. Three cards orbit the player at Start while a ring
 * tightens at End. The player vanishes in two smoke puffs at 0.8 s, then reappears at End after
 * the Gone gap with a burst of six sparks. The you and me flags split time into before, during and
 * after the vanish.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art;

public class MagicTrickArt : CardArtAnimation
{
    private static readonly Color Purple = new(0.7f, 0.4f, 1f);
    private static readonly Vector2 Start = new(0.22f, 0.3f);
    private static readonly Vector2 End = new(0.75f, 0.5f);

    private const float Swirl = 0.6f;
    private const float Gone = 0.15f;

    private Image _me;
    private Image _ring;
    private Image _puffA;
    private Image _puffB;
    private readonly Image[] _cards = new Image[3];
    private readonly Image[] _sparks = new Image[6];

    protected override float Loop => 2.2f;

    protected override void Build()
    {
        _ring = Piece("ring", Purple);
        _puffA = Piece("smoke", new Color(0.85f, 0.8f, 0.95f));
        _puffB = Piece("smoke", new Color(0.85f, 0.8f, 0.95f));
        _me = Piece("player", PlayerColor);
        for (int i = 0; i < _cards.Length; i++) _cards[i] = Piece("card");
        for (int i = 0; i < _sparks.Length; i++) _sparks[i] = Piece("twinkle", Purple);
    }

    protected override void Animate(float t)
    {
        float toMe = Phase(t, 0.2f, Swirl);
        bool you = t < 0.8f;
        // Between 0.8 and 0.95 s neither flag is set, so the player is hidden.
        bool me = t >= 0.8f + Gone;

        if (you) Place(_me, Start, 0.24f);
        else if (me)
            Place(_me, End, 0.24f * Mathf.Min(1f, 0.6f + 0.4f * Spring(Phase(t, 0.8f + Gone, 0.3f))));
        else Hide(_me);

        for (int i = 0; i < _cards.Length; i++)
            if (toMe > 0 && you)
            {
                // Cards are spaced 120 degrees apart and spin together, while the orbit radius
                // shrinks from 0.2 to 0.1 as toMe rises.
                float a = t * 12 + i * 2 * Mathf.PI / _cards.Length;
                float r = 0.2f - 0.1f * toMe;
                Place(_cards[i], Shift(Start, new Vector2(Mathf.Cos(a) * r, Mathf.Sin(a) * r)), 0.1f,
                    a * Mathf.Rad2Deg);
            }
            else Hide(_cards[i]);

        // The ring keeps its final size after toMe reaches 1 and disappears only once the player
        // reappears at End.
        if (toMe > 0 && !me)
            Place(_ring, End, Mathf.Lerp(0.6f, 0.28f, toMe), 0, 0.3f + 0.6f * toMe);
        else Hide(_ring);

        float puff = Phase(t, 0.8f, 0.4f);
        if (puff > 0 && puff < 1)
        {
            Place(_puffA, Start, 0.25f + 0.15f * puff, 0, 1 - puff);
            Place(_puffB, End, 0.25f + 0.15f * puff, 0, 1 - puff);
        }
        else
        {
            Hide(_puffA);
            Hide(_puffB);
        }

        float back = Phase(t, 0.8f + Gone, 0.45f);
        for (int i = 0; i < _sparks.Length; i++)
            if (back > 0 && back < 1)
            {
                // Six sparks at 60-degree steps fly outward, and the square root makes them move
                // fast at first and then slow.
                float a = i * Mathf.PI / 3;
                Place(_sparks[i],
                    Shift(End, new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * 0.2f * Mathf.Sqrt(back)),
                    0.06f, t * 300, 1 - back);
            }
            else Hide(_sparks[i]);
    }
}
