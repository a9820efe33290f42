/*
 * Four rounds load one by one into a magazine above the shooter while a gold glow builds. At 1.9 a
 * single large shot knocks the enemy back with an explosion. fill drives both the rounds and the
 * glow until the shot. Once shoot completes, the rounds vanish and the glow drains over 0.3.
 */
using UnityEngine;

namespace LanroRex.Art
{
    public class PremeditationArt : CardArtAnimation
    {
        private static readonly Color Gold = new Color(1f, 0.82f, 0.3f);
        private static readonly Vector2 Left = new Vector2(0.2f, 0.3f);
        private static readonly Vector2 Right = new Vector2(0.8f, 0.3f);
        private static readonly Vector2 Mag = new Vector2(0.2f, 0.68f);
        private const int Rounds = 4;
        private const float PlayerSize = 0.2f;
        private const float FillTime = 1.6f;
        private const float ShootAt = 1.9f;
        private const float Travel = 0.4f;
        private const float BoomTime = 0.5f;

        private UnityEngine.UI.Image _glow, _left, _right, _bullet, _boom;
        private readonly UnityEngine.UI.Image[] _rounds = new UnityEngine.UI.Image[Rounds];
        protected override float Loop => 3.2f;

        protected override void Build()
        {
            _glow = Piece("orb", Gold);
            _left = Piece("player", PlayerColor);
            _right = Piece("player", EnemyColor);
            for (int i = 0; i < Rounds; i++) _rounds[i] = Piece("bullet", Gold);
            _bullet = Piece("bullet", Gold);
            _boom = Piece("boom");
        }

        protected override void Animate(float t)
        {
            float fill = Phase(t, 0.1f, FillTime);
            float shoot = Phase(t, ShootAt, 0.05f);

            // Rounds load one by one
            for (int i = 0; i < Rounds; i++)
            {
                // Each round takes a quarter of fill. For example, fill 0.6 gives round 2 the
                // value 0.4 and round 3 the value 0.
                float placed = Mathf.Clamp01(fill * Rounds - i);
                if (placed <= 0f || shoot >= 1f)
                    Hide(_rounds[i]);
                else
                    Place(_rounds[i], Shift(Mag, new Vector2((i - 1.5f) * 0.07f, 0f)),
                        0.08f * Spring(placed), 90f);
            }

            // One charged shot, no dilution
            float charge = shoot >= 1f ? 1f - Phase(t, ShootAt, 0.3f) : fill;
            // The glow grows from 1.2 to 1.8 times the player's size as charge goes from 0 to 1.
            Place(_glow, Left, PlayerSize * (1.2f + 0.6f * charge), 0f, 0.5f * charge);
            float recoil = Mathf.Sin(Phase(t, ShootAt, 0.25f) * Mathf.PI) * 0.04f;
            Place(_left, Left - new Vector2(recoil, 0f), PlayerSize);

            float flight = Phase(t, ShootAt, Travel);
            float ko = Phase(t, ShootAt + Travel, BoomTime);
            // knock reaches 1 halfway through ko and then holds. The trailing factor returns it to
            // 0 over the loop's last 0.4, from 2.8.
            float knock = ko > 0f ? Mathf.Sin(Mathf.Min(1f, ko * 2f) * Mathf.PI * 0.5f) *
                            (1f - Phase(t, Loop - Travel, Travel)) : 0f;
            Place(_right, Right + new Vector2(0.09f * knock, 0f), PlayerSize, -25f * knock);

            if (flight > 0f && flight < 1f)
                Place(_bullet, new Vector2(Mathf.Lerp(Left.x + 0.1f, Right.x - 0.1f, flight),
                    Right.y), 0.14f, 0f, 1f, 1.6f);
            else
                Hide(_bullet);

            if (ko > 0f && ko < 1f)
            {
                Place(_boom, Right, 0.55f * Spring(ko), ko * 30f, 1f - ko);
                // The shake runs only during the first 30% of the explosion and weakens to nothing
                // by then.
                if (ko < 0.3f) Shake(0.025f * (1f - ko / 0.3f));
            }
            else
                Hide(_boom);
        }
    }
}
