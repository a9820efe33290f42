/*
 * Plays a looping card scene on CardArtAnimation. A bullet crosses from the shooter to the enemy,
 * and a ring of smoke puffs then grows around the enemy's feet. How far the cloud has grown sets
 * both the skull's opacity and the strength of the enemy's pulsing rot tint. Everything is
 * recomputed from t each frame, and the cloud fades out near the end of the loop.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
  // Death and Decay: your shot hits them and a cloud of swirling smoke grows around them,
  // their colour pulses toward rot and a skull bobs above their head until the cloud fades.
  public class DeathAndDecayArt : CardArtAnimation
  {
    private const float Floor = 0.2f;
    private const float ShootAt = 0.2f;
    private const float Flight = 0.35f;
    private const float Grow = 1.3f;
    private const int Puffs = 7;
    private static readonly Vector2 Me = new Vector2(0.14f, 0.32f);
    private static readonly Vector2 Enemy = new Vector2(0.75f, 0.32f);
    private static readonly Color Decay = new Color(0.5f, 0.18f, 0.7f);
    private static readonly Color Rot = new Color(0.24f, 0.06f, 0.32f);

    private Image _ground;
    private Image _player;
    private Image _enemy;
    private Image _bullet;
    private Image _skull;
    private Image[] _puffs;

    protected override float Loop => 2.8f;

    protected override void Build()
    {
      _ground = Piece("ground", null);
      _player = Piece("player", PlayerColor);
      _enemy = Piece("player", EnemyColor);
      _puffs = new Image[Puffs];
      for (int i = 0; i < Puffs; i++) _puffs[i] = Piece("smoke", Decay);
      _bullet = Piece("bullet", new Color(1f, 0.85f, 0.25f));
      _skull = Piece("skull", Decay);
    }

    protected override void Animate(float t)
    {
      PlaceBox(_ground, new Vector2(0.5f, Floor / 2f), new Vector2(Aspect * 1.1f, Floor));
      Vector2 me = Shift(Me, new Vector2(0.12f, 0.06f));
      Vector2 them = new Vector2(Enemy.x - 0.08f, Floor + 0.01f);

      // 0.55 is ShootAt + Flight, the moment the bullet arrives, so the cloud starts right on
      // impact.
      float shot = 0.55f;
      float incoming = Phase(t, ShootAt, Flight);
      if (incoming > 0f && incoming < 1f)
      {
        Place(_bullet, Vector2.Lerp(me, them, incoming), 0.05f, -12f);
      }
      else Hide(_bullet);

      float grown = EaseOut(Phase(t, shot, Grow));
      // The cloud dissolves from 2.3 to 2.75 seconds.
      float gone = 1f - Phase(t, Loop - 0.5f, 0.45f);
      bool clouded = t >= shot && gone > 0f;

      for (int i = 0; i < Puffs; i++)
      {
        if (!clouded) { Hide(_puffs[i]); continue; }
        // Puffs start evenly spaced around a circle, 2π/7 apart. Even puffs turn one way at 0.6
        // radians per second and odd puffs the other way at 0.5.
        float direction = i / (float) Puffs * Mathf.PI * 2f + t * (i % 2 == 0 ? 0.6f : -0.5f);
        float reach = 0.06f + 0.16f * grown;
        // The horizontal offset is divided by Aspect and stretched by 1.6. The vertical offset
        // uses the absolute sine, so every puff stays above the enemy's feet.
        Vector2 at = them + new Vector2(Mathf.Cos(direction) * reach / Aspect * 1.6f, 0.06f + Mathf.Abs(Mathf.Sin(direction)) * reach * 0.8f);
        // Hash is seeded only by the puff index, so each puff keeps the same shade and size
        // variation from frame to frame.
        Tint(_puffs[i], Color.Lerp(Decay, Rot, Hash(i)));
        Place(_puffs[i], at, (0.12f + 0.22f * grown) * (0.85f + 0.3f * Hash(i + 7)), t * 20f * (i % 2 == 0 ? 1f : -1f), 0.55f * gone);
      }

      // The skull and the rot appear as grown climbs from 0.3 to 0.7, and they fade with the
      // cloud.
      float died = clouded ? Mathf.Clamp01((grown - 0.3f) / 0.4f) * gone : 0f;
      float redden = died * (0.5f + 0.5f * Mathf.Sin(t * 18f));
      if (died > 0.05f)
      {
        Place(_skull, Shift(Enemy, new Vector2(0f, 0.22f + 0.01f * Mathf.Sin(t * 6f))), 0.09f, 0f, died);
      }
      else Hide(_skull);

      // The shooter tilts -6 degrees for 0.1 seconds after firing.
      Place(_player, Me, 0.22f, t > ShootAt && t < ShootAt + 0.1f ? -6f : 0f);
      Tint(_enemy, Color.Lerp(EnemyColor, Rot, 0.6f * redden));
      Place(_enemy, Enemy, 0.22f);
    }
  }
}
