using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
    /// <summary>
    /// Hot Barrel: the gun fires faster and faster as the barrel heats up, with a growing glow and heat
    /// bar; then the heat drops and a spent round falls out for the reload.
    /// </summary>
    public class HotBarrelArt : CardArtAnimation
    {
        private static readonly Vector2 Me = new Vector2(0.22f, 0.4f), Target = new Vector2(0.92f, 0.42f);
        private static readonly Color Warm = new Color(1f, 0.35f, 0.1f), Hot = new Color(1f, 0.9f, 0.55f);

        // the bullets fired while the barrel heats, with gaps that get shorter
        private const int Bullets = 14;
        private readonly Image[] _bullets = new Image[Bullets];
        private readonly float[] _firedAt = new float[Bullets];
        private const float Hold = 2.4f, Reload = 0.8f, Travel = 0.20f;

        private Image _player, _glow, _barBack, _bar, _round;
        protected override float Loop => Hold + Reload;

        protected override void Build()
        {
            _player = Piece("player", PlayerColor);
            for (int i = 0; i < Bullets; i++) _bullets[i] = Piece("bullet", new Color(1f, 0.85f, 0.4f));
            _glow = Piece("disc", Warm);
            _barBack = Piece("square", new Color(0.15f, 0.15f, 0.18f));
            _bar = Piece("square", Warm);
            _round = Piece("round");

            // the fire times start slow and speed up as the heat builds
            float at = 0.05f;
            for (int i = 0; i < Bullets; i++)
            {
                _firedAt[i] = at;
                // The gap shrinks as fire times near Hold. Any time at or past Hold is never drawn
                // (see Animate).
                at += Mathf.Lerp(0.30f, 0.10f, Mathf.Clamp01(at / Hold));
            }
        }

        protected override void Animate(float t)
        {
            // Heat climbs linearly across Hold and drops straight to zero when the reload begins.
            float heat = t < Hold ? t / Hold : 0f;

            // the bullets fired while the gun holds
            Vector2 muzzle = Me + new Vector2(0.11f, 0.02f);
            // 99 stands for no shot yet, so there is no kick before the first bullet.
            float lastShot = 99f;
            for (int i = 0; i < Bullets; i++)
            {
                float k = (t - _firedAt[i]) / Travel;
                if (_firedAt[i] < Hold && t >= _firedAt[i]) lastShot = Mathf.Min(lastShot, t - _firedAt[i]);
                if (_firedAt[i] >= Hold || k < 0f || k >= 1f) Hide(_bullets[i]);
                else Place(_bullets[i], Vector2.Lerp(muzzle, Target, k), 0.03f, 0f, 1f, 1.8f);
            }

            // the gun kicks back a little with each shot
            float hit = lastShot < 0.05f ? 0.008f * 1f : 0f;
            Place(_player, Me - new Vector2(hit, 0f), 0.20f, 0f);

            // the heat - the glow and the little heat bar - goes up while the gun holds
            Color glow = Color.Lerp(Warm, Hot, heat * heat);
            if (heat > 0.02f)
            {
                Place(_glow, muzzle, Mathf.Lerp(0.05f, 0.14f, heat) * (1f + 0.1f * Mathf.Sin(t * 40f) * heat), 0f, Mathf.Lerp(0.3f, 0.9f, heat));
                Tint(_glow, glow);
            }
            else Hide(_glow);

            Vector2 barAt = Me + new Vector2(0f, 0.20f);
            PlaceBox(_barBack, barAt, new Vector2(0.30f / Aspect, 0.03f));
            // The bar is left-anchored like its back. It goes transparent below 0.01 so no
            // zero-width sliver is drawn.
            PlaceBox(_bar, barAt - new Vector2(0.30f * (1 - heat) / 2f / Aspect, 0f), new Vector2(0.30f * heat / Aspect, 0.03f),
                0f, heat > 0.01f ? 1f : 0f);
            Tint(_bar, glow);

            // and during the reload a spent round falls out
            float reload = Phase(t, Hold, Reload * 0.6f);
            if (t >= Hold && reload < 1f)
                Place(_round, Me + new Vector2(0f, -0.10f + 0.08f * (1 - EaseOut(reload))), 0.07f, 90f, 1f - reload * reload);
            else Hide(_round);
        }
    }
}
