/*
 * Plays a looping card scene on CardArtAnimation. Three shots fly from the shooter to the target
 * at fixed times, and each landing opens a wound. The number of open wounds sets how strongly the
 * target flashes red. Every wound owns a fixed slice of the drop images, and its drops fall in
 * staggered repeating cycles. The shooter, target and drops fade out from Fade to the end of the
 * loop.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
  // Deep Wounds: three shots each open a wound, the target flickers red, and blood keeps
  // dripping from every wound in staggered drops.
  public class DeepWoundsArt : CardArtAnimation
  {
    private const int DropsPerWound = 3;
    private const float PlayerSize = 0.22f;
    private const float Flight = 0.3f;
    private const float Fade = 2.6f;
    private static readonly Vector2 Shooter = new Vector2(0.18f, 0.4f);
    private static readonly Vector2 Target = new Vector2(0.78f, 0.4f);
    private static readonly Color Blood = new Color(0.8f, 0.05f, 0.12f);
    /// <summary>
    /// Launch times. With Flight, the wounds open at 0.5, 0.9 and 1.3 seconds.
    /// </summary>
    private static readonly float[] Shots = { 0.2f, 0.6f, 1f };

    private Image _shooter;
    private Image _target;
    private Image[] _bullets;
    private Image[] _drops;

    protected override float Loop => 3f;

    protected override void Build()
    {
      _shooter = Piece("player", PlayerColor);
      _target = Piece("player", EnemyColor);
      _bullets = new Image[Shots.Length];
      for (int i = 0; i < _bullets.Length; i++) _bullets[i] = Piece("bullet", Color.white);
      // Drops are stored wound by wound, so wound i uses indices i*3 to i*3+2.
      _drops = new Image[Shots.Length * DropsPerWound];
      for (int i = 0; i < _drops.Length; i++) _drops[i] = Piece("orb", Blood);
    }

    protected override void Animate(float t)
    {
      float gone = 1f - Phase(t, Fade, Loop - Fade);
      Place(_shooter, Shooter, PlayerSize, opacity: gone);

      int open = 0;
      for (int i = 0; i < Shots.Length; i++)
      {
        if (t >= Shots[i] + Flight) open++;
      }
      // The PingPong repeats every 0.5 seconds. Its strength scales with the open wounds: 0.3,
      // 0.6, then 0.9.
      float redden = open > 0 ? Mathf.PingPong(t * 4f, 1f) : 0f;
      Tint(_target, Color.Lerp(EnemyColor, Blood, redden * Mathf.Min(1f, open * 0.3f)));
      Place(_target, Target, PlayerSize, opacity: gone);

      for (int i = 0; i < Shots.Length; i++)
      {
        float flying = Phase(t, Shots[i], Flight);
        if (t < Shots[i] || flying >= 1f) Hide(_bullets[i]);
        else Place(_bullets[i], Vector2.Lerp(Shooter + new Vector2(0.07f, 0f), Target - new Vector2(0.06f, 0f), flying), 0.05f, 0f, 1f, 2f, 1f);

        float since = t - Shots[i] - Flight;
        for (int k = 0; k < DropsPerWound; k++)
        {
          Image drop = _drops[i * DropsPerWound + k];
          // Drops in a wound start 0.15 seconds apart. Each one then falls 0.25 on a quadratic
          // curve every 0.5 seconds while it shrinks and fades.
          float life = since - k * 0.15f;
          if (life < 0f) { Hide(drop); continue; }
          float fall = (life % 0.5f) / 0.5f;
          // Wound mouths step diagonally across the target: (-0.04, 0.03), (-0.005, 0) and (0.03,
          // -0.03).
          Vector2 mouth = Target + new Vector2(-0.04f + 0.035f * i, 0.03f - 0.03f * i);
          Place(drop, mouth + new Vector2(0f, -0.25f * fall * fall), Mathf.Lerp(0.035f, 0.02f, fall), 0f, (1f - fall) * gone);
        }
      }
    }
  }
}
