/*
 * Loops a player firing two bullets 0.18 s apart, the second one gold. Each bullet flies from just
 * ahead of the shooter to x = 1.05 in 0.7 s, and a gold twinkle rides along with the second.
 * Animate passes each bullet its time since firing, and Bullet hides it outside its flight.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
    public class DoubleTapArt : CardArtAnimation
    {
        private const float PlayerSize = 0.22f;
        private const float Flight = 0.7f;
        private const float Gap = 0.18f;

        private static readonly Vector2 Shooter = new Vector2(0.15f, 0.32f);
        private static readonly Color Gold = new Color(1f, 0.85f, 0.25f);

        private Image _player;
        private Image _first;
        private Image _second;
        private Image _twinkle;

        protected override float Loop => 2f;

        protected override void Build()
        {
            _player = Piece("player", PlayerColor);
            _first = Piece("bullet", PlayerColor);
            _second = Piece("bullet", Gold);
            _twinkle = Piece("twinkle", Gold);
        }

        protected override void Animate(float t)
        {
            // The body recoils as each shot leaves it.
            float recoil = Mathf.Max(0f, 1f - t / 0.12f) + Mathf.Max(0f, 1f - Mathf.Abs(t - Gap) / 0.12f);
            // Each shot adds a pulse that fades over 0.12 s either side of its firing time. At t =
            // 0 the first term is 1 and the second is 0, so the body is pushed 0.015 left.
            Place(_player, Shooter + new Vector2(-0.015f * recoil, 0f), PlayerSize);

            Bullet(_first, t);
            Bullet(_second, t - Gap);

            // The twinkle follows the second bullet's path 0.06 higher for 0.5 s. Its size peaks
            // at the midpoint, and it spins half a turn.
            float flare = Phase(t, Gap, 0.5f);
            if (flare > 0f && flare < 1f)
                Place(_twinkle, new Vector2(Mathf.Lerp(Shooter.x + 0.1f, 1.05f, (t - Gap) / Flight), Shooter.y + 0.06f),
                    0.12f * Mathf.Sin(flare * Mathf.PI), flare * 180f);
            else Hide(_twinkle);
        }

        private void Bullet(Image bullet, float a)
        {
            // a is the time since this bullet fired; a negative value means it has not fired yet.
            if (a < 0f || a > Flight) { Hide(bullet); return; }
            Place(bullet, new Vector2(Mathf.Lerp(Shooter.x + 0.1f, 1.05f, a / Flight), Shooter.y), 0.07f);
        }
    }
}
