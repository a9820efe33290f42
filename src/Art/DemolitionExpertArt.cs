/*
 * Plays a looping card scene on CardArtAnimation. The mines blink and the enemy's potato fizzes
 * until the keg lands at landAt. That landing switches the enemy from idle to being blown away,
 * and it also starts the explosion window. Because the keg's flight ends exactly at landAt, the
 * throw and the blast line up.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
  // Demolition Expert: landmines blink on the floor while the enemy wears a lit potato; you
  // lob a keg onto him and the blast flings him away spinning with a big boom.
  public class DemolitionExpertArt : CardArtAnimation
  {
    private const float ThrowAt = 0.3f;
    private const float Flight = 0.55f;
    private const float Floor = 0.17f;
    private static readonly Vector2 Me = new Vector2(0.18f, 0.3f);
    private static readonly Vector2 Enemy = new Vector2(0.78f, 0.3f);
    private readonly Image[] _mines = new Image[2];

    private Image _floor;
    private Image _player;
    private Image _enemy;
    private Image _keg;
    private Image _boom;
    private Image _potato;
    private Image _spark;

    protected override float Loop => 2.05f;

    protected override void Build()
    {
      _floor = Piece("square", new Color(0.3f, 0.3f, 0.35f));
      for (int i = 0; i < _mines.Length; i++) _mines[i] = Piece("landmine", null);
      _player = Piece("player", PlayerColor);
      _enemy = Piece("player", EnemyColor);
      _potato = Piece("potato", null);
      _spark = Piece("spark", new Color(1f, 0.8f, 0.3f));
      _keg = Piece("keg", null);
      _boom = Piece("boom", null);
    }

    protected override void Animate(float t)
    {
      PlaceBox(_floor, new Vector2(0.5f, 0.14f), new Vector2(1.2f, 0.06f));

      for (int i = 0; i < _mines.Length; i++)
      {
        // Each mine is at full opacity only while its sine is above 0.6, and the 2-radian offset
        // staggers the two blinks.
        float lit = Mathf.Sin(t * 8f + i * 2f) > 0.6f ? 1f : 0.75f;
        Place(_mines[i], new Vector2(0.38f + i * 0.17f, Floor + 0.012f), 0.08f, opacity: lit);
      }

      Place(_player, Me, 0.18f);

      // 0.85 equals ThrowAt + Flight, the moment the keg arrives.
      float landAt = 0.85f;
      float fuse = Phase(t, landAt, 0.5f);
      bool on = t >= landAt;
      // After landing, the enemy slides 0.15 right, hops 0.1, spins up to -200 degrees, and fades
      // out between 1.25 and 1.55.
      Place(_enemy, Enemy + (on ? new Vector2(0.15f * EaseOut(fuse), 0.1f * Mathf.Sin(fuse * Mathf.PI)) : Vector2.zero), 0.18f, on ? -200f * fuse : 0f, 1f - Phase(t, landAt + 0.4f, 0.3f));

      if (!on)
      {
        Vector2 head = Enemy + new Vector2(0f, 0.16f + 0.01f * Mathf.Sin(t * 20f));
        Place(_potato, head, 0.09f, 8f * Mathf.Sin(t * 15f));
        Place(_spark, head + new Vector2(0.03f, 0.05f), 0.04f + 0.015f * Mathf.Sin(t * 40f), t * 500f);
      }
      else { Hide(_potato); Hide(_spark); }

      float thrown = Phase(t, ThrowAt, Flight);
      if (thrown > 0f && thrown < 1f)
      {
        Vector2 at = Vector2.Lerp(Me + new Vector2(0.06f, 0.05f), Enemy, thrown) + new Vector2(0f, 0.35f * Mathf.Sin(thrown * Mathf.PI));
        Place(_keg, at, 0.1f, -thrown * 540f);
      }
      else Hide(_keg);

      if (fuse > 0f && fuse < 1f)
      {
        // The boom springs in from 0.85 to 1.35 seconds. Its opacity falls as 1 - fuse², and the
        // shake weakens to zero over the same span.
        Place(_boom, Enemy, 0.5f * Spring(fuse), 0f, 1f - fuse * fuse);
        Shake(0.03f * (1f - fuse));
      }
      else Hide(_boom);
    }
  }
}
