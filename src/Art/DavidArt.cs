/*
 * Plays a looping attack scene on CardArtAnimation. Build creates the images once. Animate derives
 * everything from t: how many rocks have landed, the time since the latest landing, and where the
 * current rock is in its throw. A rock is thrown every Every seconds and lands Flight seconds
 * later. Each landing makes the giant flinch, flashes an impact and leaves a fading chunk on the
 * health bar. After 3 seconds the throws stop and the bar refills.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
  // David: a small hero hurls grey rocks at a giant whose health bar floats above his head.
  // Five land in turn, and every one chips a chunk off his bar before it refills.
  public class DavidArt : CardArtAnimation
  {
    private const float ShooterSize = 0.12f;
    private const float GiantSize = 0.62f;
    private const float Every = 0.6f;
    private const float Flight = 0.35f;
    /// <summary>
    /// Fraction of the bar each landed rock removes; five rocks leave 0.25.
    /// </summary>
    private const float Share = 0.15f;
    private const int Shots = 5;

    private static readonly Vector2 Shooter = new Vector2(0.14f, 0.18f);
    private static readonly Vector2 Giant = new Vector2(0.66f, 0.42f);
    private static readonly Color Green = new Color(0.35f, 0.9f, 0.4f);
    private static readonly Color Gold = new Color(1f, 0.85f, 0.2f);

    private Image _shooter;
    private Image _giant;
    private Image _rock;
    private Image _barBack;
    private Image _bar;
    private Image _chunk;
    private Image _impact;

    protected override float Loop => 3.7f;

    protected override void Build()
    {
      _giant = Piece("player", EnemyColor);
      _shooter = Piece("player", PlayerColor);
      _rock = Piece("rock", null);
      _impact = Piece("twinkle", Gold);
      _barBack = Piece("square", new Color(0.15f, 0.15f, 0.18f));
      _chunk = Piece("square", Color.white);
      _bar = Piece("square", Green);
    }

    // How much of him is left once a number of shots have landed.
    private static float HpAfter(int hits) => 1f - Share * Mathf.Max(0, hits);

    protected override void Animate(float t)
    {
      bool knocked = t > 3f;
      // Landings happen at 0.35, 0.95, 1.55, 2.15 and 2.75. For example, at t = 1.0 the floor of
      // 1.083 plus 1 gives 2 landed, and time = 1.0 - 0.6 - 0.35 = 0.05 seconds since that
      // landing.
      int landed = Mathf.Clamp(Mathf.FloorToInt((t - Flight) / Every) + 1, 0, Shots);
      float time = t - (landed - 1) * Every - Flight;

      // A new throw begins every 0.6 seconds. For the first 0.12 seconds of each, the shooter bobs
      // up once.
      float aim = t % Every;
      float raise = !knocked && aim < 0.12f ? Mathf.Sin(aim / 0.12f * Mathf.PI) : 0f;
      Place(_shooter, Shooter + new Vector2(0f, 0.015f * raise), ShooterSize);

      float flinch = landed > 0 && time >= 0f && time < 0.2f ? 1f - time / 0.2f : 0f;
      Place(_giant, Giant + new Vector2(0.012f * flinch, 0f), GiantSize, squash: 1f - 0.04f * flinch, stretch: 1f + 0.04f * flinch);

      Vector2 from = Shooter + new Vector2(0.05f, 0.04f);
      Vector2 to = Giant + new Vector2(-0.14f, 0.12f);
      // The rock is visible only during the first 0.35 seconds of each throw, on an arc that peaks
      // 0.18 above the straight line.
      if (!knocked && aim < Flight)
      {
        float f = aim / Flight;
        Vector2 at = Vector2.Lerp(from, to, f) + new Vector2(0f, 0.18f * Mathf.Sin(f * Mathf.PI));
        Place(_rock, at, 0.09f, -aim * 900f);
      }
      else Hide(_rock);

      if (landed > 0 && !knocked && time >= 0f && time < 0.25f)
      {
        Place(_impact, to, 0.2f * Mathf.Sin(time / 0.25f * Mathf.PI), time * 200f);
      }
      else Hide(_impact);

      // Once knocked, the bar lerps from 0.25 back to full between 3.2 and 3.6 seconds. Before
      // that it steps down with each landing.
      float now = knocked ? Mathf.Lerp(HpAfter(Shots), 1f, Phase(t, 3.2f, 0.4f)) : HpAfter(landed);
      float before = HpAfter(landed - 1);
      Vector2 barAt = new Vector2(Giant.x, Giant.y + GiantSize / 2f + 0.07f);
      // span is the bar's full width divided by Aspect. The left edge sits at barAt.x - span/2,
      // and the green bar is centred span*now/2 past it.
      float span = 0.5f / Aspect;

      PlaceBox(_barBack, barAt, new Vector2(0.5f, 0.055f));
      PlaceBox(_bar, new Vector2(barAt.x - span / 2f + span * now / 2f, barAt.y), new Vector2(0.5f * now, 0.055f));
      if (!knocked && landed > 0 && time >= 0f && time < 0.4f)
      {
        // The chunk fills the gap between now and before. With 2 landed, now is 0.7 and before is
        // 0.85, so it is centred at 0.775 of the span with width 0.5 * 0.15, and it fades over 0.4
        // seconds.
        float spent = (now + before) / 2f;
        PlaceBox(_chunk, new Vector2(barAt.x - span / 2f + span * spent, barAt.y), new Vector2(0.5f * (before - now), 0.055f), 0f, 1f - time / 0.4f);
      }
      else Hide(_chunk);
    }
  }
}
