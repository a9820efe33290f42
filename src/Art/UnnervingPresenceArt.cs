using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
    /// <summary>
    /// Unnerving Presence: a hit drags the enemy toward the player, into the purple aura around
    /// them, and there the enemy is silenced.
    /// </summary>
    public class UnnervingPresenceArt : CardArtAnimation
    {
        private static readonly Vector2 Me = new Vector2(0.28f, 0.42f);
        private static readonly Vector2 Enemy = new Vector2(0.82f, 0.42f);
        private static readonly Color Purple = new Color(0.6f, 0.25f, 0.9f);

        private const float Aura = 0.6f;
        private const float ShotAt = 0.3f, HitAt = 0.6f, Pull = 0.6f, FadeAt = 2.6f;
        private const int Wisps = 3;

        private readonly Image[] _wisps = new Image[Wisps];
        private Image _aura, _player, _enemy, _bullet, _mark;

        protected override float Loop => 3f;

        protected override void Build()
        {
            _aura = Piece("ring", Purple);
            for (int i = 0; i < Wisps; i++) _wisps[i] = Piece("ghost", Purple);
            _enemy = Piece("player", EnemyColor);
            _player = Piece("player", PlayerColor);
            _bullet = Piece("bullet", Purple);
            _mark = Piece("x_mark", Purple);
        }

        protected override void Animate(float t)
        {
            // The aura breathes three times a loop, and the wisps circle once inside it.
            float breathe = Mathf.Sin(t / Loop * 6f * Mathf.PI);
            Place(_aura, Me, Aura * (1f + 0.04f * breathe), 0f, 0.5f + 0.1f * breathe);
            for (int i = 0; i < Wisps; i++)
                Place(_wisps[i], Shift(Me, Rotate(new Vector2(0.2f, 0f), t / Loop * 360f + i * 120f)), 0.07f, 0f, 0.6f);
            Place(_player, Me, 0.2f);

            float fly = Phase(t, ShotAt, HitAt - ShotAt);
            if (fly > 0f && fly < 1f) Place(_bullet, Vector2.Lerp(Shift(Me, new Vector2(0.12f, 0f)), Enemy, fly), 0.04f, 0f, 1f, 1.8f, 1f);
            else Hide(_bullet);

            // The hit pulls the enemy inside the aura; it fades out at the end and back in at the start.
            Vector2 pulled = Vector2.Lerp(Enemy, Shift(Me, new Vector2(0.24f, 0f)), EaseOut(Phase(t, HitAt, Pull)));
            float alpha = Phase(t, 0f, 0.2f) * (1f - Phase(t, FadeAt, Loop - FadeAt));
            float silenced = Phase(t, HitAt + Pull, 0.2f);
            Tint(_enemy, Color.Lerp(EnemyColor, Purple, 0.4f * silenced));
            Place(_enemy, pulled, 0.2f, 0f, alpha);
            if (silenced > 0f) Place(_mark, pulled + new Vector2(0f, 0.16f), 0.09f * Spring(silenced), 0f, alpha);
            else Hide(_mark);
        }
    }
}
