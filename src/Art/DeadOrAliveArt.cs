/*
 * Plays a looping card scene on CardArtAnimation. The poster, face and cross share one position
 * and one swing angle, so they drop and sway as a unit. Three bullets arrive in fixed,
 * non-overlapping windows. Each impact briefly drives a single shared spark, a red tint on the
 * face and a shake. Everything fades during the last 0.3 seconds of the loop.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
  // Dead or Alive: a wanted poster drops in around the target's face, three shots come in
  // from the sides one after another, the face flickers red with each hit, and the poster
  // ends up crossed out.
  public class DeadOrAliveArt : CardArtAnimation
  {
    private const float PosterSize = 0.88f;
    private const float FaceSize = 0.3f;
    private const float Drop = 0.45f;
    private const float FirstShot = 0.8f;
    private const float Every = 0.4f;
    private const float ShotTime = 0.2f;
    private const float Crossed = 2.1f;
    private const int Shots = 3;
    private static readonly Vector2 Center = new Vector2(0.5f, 0.48f);

    private Image _poster;
    private Image _face;
    private Image _cross;
    private Image _spark;
    private Image[] _bullets;

    protected override float Loop => 3.2f;

    protected override void Build()
    {
      _poster = Piece("poster", null);
      _face = Piece("player", PlayerColor);
      _cross = Piece("cross", null);
      _spark = Piece("spark", null);
      _bullets = new Image[Shots];
      for (int i = 0; i < Shots; i++)
      {
        _bullets[i] = Piece("bullet", new Color(1f, 0.85f, 0.4f));
      }
    }

    protected override void Animate(float t)
    {
      float dropped = Phase(t, 0f, Drop);
      Vector2 at = Vector2.Lerp(Center + new Vector2(0f, 0.8f), Center, EaseOut(dropped));
      // After the drop, the poster rocks with a sine swing of up to 6 degrees that decays as e to
      // the power of -1.5 times the time since landing.
      float clang = dropped < 1f ? 0f : 6f * Mathf.Sin((t - Drop) * 7f) * Mathf.Exp(-(t - Drop) * 1.5f);
      float alpha = 1f - Phase(t, Loop - 0.3f, 0.3f);
      Place(_poster, at, PosterSize, clang, alpha);

      Color blown = PlayerColor;
      // The one spark image is hidden first every frame, so it shows only while some hit's 0.18
      // second window is open. The windows sit 0.4 seconds apart, so they never compete.
      Hide(_spark);
      for (int i = 0; i < Shots; i++)
      {
        // Shots launch at 0.8, 1.2 and 1.6 and strike 0.2 seconds later.
        float start = FirstShot + i * Every;
        float flying = Phase(t, start, ShotTime);
        // Shots alternate sides: the first and third come from the left, the middle one from the
        // right, and it is rotated 180 degrees to face left.
        float side = i % 2 == 0 ? -1f : 1f;
        // Hit points spread diagonally over the face: (-0.06, 0.04), (0, 0) and (0.06, -0.04) for
        // i = 0, 1 and 2.
        Vector2 origin = Shift(at, new Vector2((i - 1) * 0.06f, (1 - i) * 0.04f));
        if (flying > 0f && flying < 1f)
        {
          Place(_bullets[i], Vector2.Lerp(Shift(origin, new Vector2(side * 1.2f, 0.1f)), origin, flying), 0.07f, side < 0f ? 0f : 180f);
        }
        else Hide(_bullets[i]);

        float since = t - start - ShotTime;
        if (since >= 0f && since < 0.18f)
        {
          // The face starts fully red at impact and returns to its normal colour over 0.18
          // seconds.
          blown = Color.Lerp(PlayerColor, Color.red, 1f - since / 0.18f);
          Place(_spark, origin, 0.16f, since * 400f, 1f - since / 0.18f);
          Shake(0.01f);
        }
      }
      Tint(_face, blown);
      Place(_face, at, FaceSize, clang, alpha);

      // The cross springs in from 2.1 seconds and stays until the loop ends.
      float crossing = Phase(t, Crossed, 0.25f);
      if (crossing > 0f)
      {
        Place(_cross, at, 0.33f * Spring(crossing), clang, alpha);
      }
      else Hide(_cross);
    }
  }
}
