/*
 * Runs a looping card scene on top of the CurseBrandArt base. BuildScene creates every image once,
 * and AnimateScene places all of them again from the loop time t on each frame, so nothing but the
 * image references carries over between frames. The timeline goes from the incoming bullet and its
 * deflection at BlockAt to the shield, then to three effects that rise in staggered order, each
 * with its own freeze, stamp and smoke windows. Strike returns FirstStamp, and every piece fades
 * out together from FadeAt to the end of the loop.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
  // Curse of Silence: a bullet sails at you, you brace and it is knocked away while a shield
  // pops up. Then a flashbang, a twinkle and a boom rise out of you one after another, freeze
  // grey, get stamped with a purple X and fizzle away in a puff of smoke.
  public class CurseOfSilenceArt : CurseBrandArt
  {
    private const float PlayerSize = 0.24f;
    private const float ShieldSize = 0.34f;
    private const float BulletSize = 0.1f;
    /// <summary>
    /// Seconds at which the bullet reaches the player; before it the bullet flies in, after it the
    /// bullet is flung away and the brace wobble starts.
    /// </summary>
    private const float BlockAt = 0.55f;
    private const float Emerge = 0.65f;
    /// <summary>
    /// With StampEvery the three marks land at 1.05, 1.21 and 1.37 seconds, one per effect.
    /// </summary>
    private const float FirstStamp = 1.05f;
    private const float StampEvery = 0.16f;
    private const float FadeAt = 2.9f;
    private static readonly Color Bullet = new Color(1f, 0.85f, 0.4f);
    private static readonly Color Dead = new Color(0.45f, 0.42f, 0.5f);
    private static readonly Color Smoke = new Color(0.55f, 0.45f, 0.65f);
    private static readonly Vector2 PlayerAt = new Vector2(0.3f, 0.36f);

    /// <summary>
    /// Effects, EffectAt and EffectSize are parallel arrays read with the same index, so they must
    /// keep the same length because every loop runs to Effects.Length.
    /// </summary>
    private static readonly string[] Effects = { "flashbang", "twinkle", "boom" };
    private static readonly Vector2[] EffectAt = { new Vector2(0.47f, 0.74f), new Vector2(0.64f, 0.8f), new Vector2(0.8f, 0.66f) };
    private static readonly float[] EffectSize = { 0.22f, 0.15f, 0.2f };

    private Image _player;
    private Image _shield;
    private Image _bullet;
    private Image[] _effects;
    private Image[] _marks;
    private Image[] _smoke;

    protected override float Loop => 3.4f;
    /// <summary>
    /// The first stamp time is what Strike reports.
    /// </summary>
    protected override float Strike => FirstStamp;

    protected override void BuildScene()
    {
      _player = Piece("player", CardArtAnimation.PlayerColor);
      _bullet = Piece("bullet", Bullet);
      _shield = Piece("shield", null);

      _effects = new Image[Effects.Length];
      _smoke = new Image[Effects.Length];
      _marks = new Image[Effects.Length];
      for (int i = 0; i < Effects.Length; i++)
      {
        // Each smoke puff is created just before its own effect.
        _smoke[i] = Piece("smoke", Smoke);
        _effects[i] = Piece(Effects[i], null);
      }
      // The marks are made in a separate loop, so all of them come after every effect and puff in
      // creation order.
      for (int i = 0; i < Effects.Length; i++) _marks[i] = Piece("x_mark", CursePurple);
    }

    protected override void AnimateScene(float t)
    {
      // The code uses Phase as progress through a window, so fade stays 1 until 2.9 and reaches 0
      // at the end of the 3.4 second loop.
      float fade = 1f - Phase(t, FadeAt, Loop - FadeAt);
      Vector2 me = Shift(PlayerAt, new Vector2(0.15f, 0f));

      float hit = t - BlockAt;
      // A damped wobble that starts on impact: at hit 0, brace is 0.88 and 2 - brace is 1.12, so
      // the two factors always sum to 2. By hit 0.5 the amplitude has dropped to about 0.002.
      float brace = hit >= 0f ? 1f - 0.12f * Mathf.Exp(-8f * hit) * Mathf.Cos(16f * hit) : 1f;
      Place(_player, PlayerAt, PlayerSize, 0f, fade, 2f - brace, brace);

      if (hit < 0f)
      {
        // Before the block, f runs from 0 to 1 across BlockAt, carrying the bullet from just off
        // the right edge to the player.
        float f = t / BlockAt;
        Vector2 from = Vector2.Lerp(new Vector2(1.05f, me.y), me + new Vector2(0.03f, 0f), f);
        Place(_bullet, from, BulletSize, 180f, fade, 1.6f, 1f);
      }
      else if (hit < 0.5f)
      {
        // For half a second after the block the bullet is thrown up and right and fades as f
        // reaches 1.
        float f = hit / 0.5f;
        Vector2 flung = Vector2.Lerp(me + new Vector2(0.03f, 0f), new Vector2(1.05f, me.y + 0.25f), EaseOut(f));
        Place(_bullet, flung, BulletSize, 15f, fade * (1f - f), 1.6f, 1f);
      }
      else Hide(_bullet);

      float shielding = Phase(t, 0.5f, 0.15f);
      float unshielding = Phase(t, 1.7f, 0.4f);
      // The shield pops in from 0.5 to 0.65 seconds and shrinks out from 1.7 to 2.1, and it is
      // hidden outside that span.
      if (shielding > 0f && unshielding < 1f)
      {
        Place(_shield, me, ShieldSize * Spring(shielding), 0f, fade * (1f - unshielding), 1f, 1f);
      }
      else Hide(_shield);

      for (int i = 0; i < Effects.Length; i++)
      {
        // Each effect starts emerging 0.08 seconds after the one before it: at 0.65, 0.73 and
        // 0.81.
        float emerging = Phase(t, Emerge + i * 0.08f, 0.3f);
        float stamp = FirstStamp + i * StampEvery;
        // After its stamp, an effect greys out over 0.4 seconds starting 0.1 seconds later, then
        // fizzles over 0.35 seconds starting at stamp + 0.45. For the last effect that ends at
        // 2.17.
        float frozen = Phase(t, stamp + 0.1f, 0.4f);
        float fizzle = Phase(t, stamp + 0.45f, 0.35f);

        // An effect that has not begun to emerge hides its mark and smoke too, so nothing from a
        // previous pass lingers.
        if (emerging <= 0f)
        {
          Hide(_effects[i]); Hide(_marks[i]); Hide(_smoke[i]);
          continue;
        }

        Vector2 at = Vector2.Lerp(me, EffectAt[i], EaseOut(emerging));
        // Effects shake only until their own stamp lands. The + i offsets each one's shake.
        float jitter = t < stamp ? 0.006f * Mathf.Sin(t * 40f + i) : 0f;
        Tint(_effects[i], Color.Lerp(Color.white, Dead, frozen));
        Place(_effects[i], at + new Vector2(jitter, 0f), EffectSize[i] * Spring(emerging) * (1f - 0.5f * fizzle), 0f, fade * (1f - fizzle), 1f, 1f);

        float marking = Phase(t, stamp, 0.1f);
        // The mark shrinks from 1.8 to 0.95 of the effect size in 0.1 seconds and disappears once
        // the fizzle completes.
        if (marking > 0f && fizzle < 1f)
        {
          Place(_marks[i], at, EffectSize[i] * Mathf.Lerp(1.8f, 0.95f, marking), 0f, fade * marking * (1f - fizzle), 1f, 1f);
        }
        else Hide(_marks[i]);

        // The smoke rises over 0.7 seconds, starting at stamp + 0.4, and its opacity follows a
        // sine hump that is 0 at both ends. For the last effect it ends at 2.47.
        float puff = Phase(t, stamp + 0.4f, 0.7f);
        if (puff > 0f && puff < 1f)
        {
          Place(_smoke[i], at + new Vector2(0f, 0.06f * puff), EffectSize[i] * (0.8f + 0.8f * puff), 0f, fade * 0.8f * Mathf.Sin(puff * Mathf.PI), 1f, 1f);
        }
        else Hide(_smoke[i]);
      }
    }
  }
}
