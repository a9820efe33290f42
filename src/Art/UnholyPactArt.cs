/*
 * Plays a 3.2-second exchange between a player on the left and an enemy on the right. An enemy
 * shot travels to the player's rim while a shield pops, a ring bursts and the view shakes. The
 * glowing player then fires five timed bullets whose landings flash and push the enemy, and
 * finally a radial ring fills around the player. Animate recomputes every piece from t, carrying
 * only eatAge across the bullet loop to know whether a hit just landed.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art {
    // Play: an enemy shot is blocked, a fel burst charges the player, who fires five shots into the enemy.
    // Then the power reloads around the player.
    public class UnholyPactArt : CardArtAnimation {
        private static readonly Color Fel = new Color(0.45f, 1f, 0.15f);
        private static readonly Vector2 Me = new Vector2(0.2f, 0.32f), Enemy = new Vector2(0.8f, 0.32f);
        private UnityEngine.UI.Image _ground, _glow, _player, _enemy, _incoming, _shield, _burst, _reload;
        private UnityEngine.UI.Image[] _bullets;
        protected override float Loop { get { return 3.2f; } }

        protected override void Build() {
            _ground = Piece("ground");
            _glow = Piece("orb", Fel);
            _incoming = Piece("bullet", EnemyColor);
            _bullets = new UnityEngine.UI.Image[Shots];
            for (int i = 0; i < Shots; i++) _bullets[i] = Piece("bullet", Fel);
            _player = Piece("player", PlayerColor);
            _enemy = Piece("player", EnemyColor);
            _shield = Piece("shield");
            _burst = Piece("ring", Fel);
            _reload = Piece("ring", new Color(0.7f, 0.7f, 0.7f));
        }

        private const int Shots = 5;
        private const float BlockAt = 0.4f, FireAt = 0.75f, Interval = 0.12f, Flight = 0.18f;
        private const float ReloadAt = 1.5f, Floor = 0.20f;

        protected override void Animate(float t) {
            // The floor both players stand on.
            Image ground = _ground;
            PlaceBox(ground, new Vector2(0.5f, 0.10f), new Vector2(Aspect * 1.1f, Floor), 0f);
            // An enemy shot flies in and is stopped just short of the player.
            Vector2 muzzle = Shift(Me, new Vector2(Interval, 0.02f));
            Vector2 line = Shift(Enemy, new Vector2(-0.09f, 0.02f));
            Vector2 rim = Shift(Me, new Vector2(0.10f, 0.02f));
            float eaten = Phase(t, 0f, BlockAt);
            if (eaten < 1f) Place(_incoming, Vector2.Lerp(line, rim, eaten), 0.05f, 180f);
            else Hide(_incoming);
            // The player's shield pops up as the shot arrives.
            float shield = Phase(t, 0.32f, 0.30f);
            // The shield reaches full size within the first third of its 0.3-second phase and
            // fades over the whole of it.
            if (shield > 0f && shield < 1f)
                Place(_shield, rim, Floor * Spring(Mathf.Min(1f, shield * 3f)), 0f, 1f - shield);
            else Hide(_shield);
            float burst = Phase(t, BlockAt, BlockAt);
            if (burst > 0f && burst < 1f) {
                Place(_burst, Me, Mathf.Lerp(Floor, 0.9f, EaseOut(burst)), 0f, 0.9f * (1f - burst));
                Shake(0.015f * (1f - burst));
            }
            else Hide(_burst);

            // The player glows and fires five bullets down the line at the enemy.
            float now = FireAt + (Shots - 1) * Interval;
            // now = 0.75 + 4 × 0.12 = 1.23 is the last shot's start. The glow therefore holds from
            // 0.4 to 1.38, and the player's recoil tilt lasts until 1.33.
            bool charging = t >= BlockAt && t < now + 0.15f;
            if (charging) {
                // Two sine terms at different rates give an irregular flicker around 0.5, which
                // drives both the glow's size and its alpha.
                float pulse = 0.5f + 0.3f * Mathf.Sin(t * 22f) + Floor * Mathf.Sin(t * 51f);
                Place(_glow, Me, 0.42f + 0.05f * pulse, 0f, 0.35f + 0.3f * pulse);
            }
            else Hide(_glow);
            Tint(_player, charging ? Color.Lerp(PlayerColor, Fel, 0.25f) : PlayerColor);
            Place(_player, Me, 0.22f, t > FireAt && t < now + 0.1f ? -5f : 0f);
            float eatAge = 0f;
            for (int i = 0; i < Shots; i++) {
                float start = FireAt + i * Interval;
                float crossing = Phase(t, start, Flight);
                if (crossing > 0f && crossing < 1f) {
                    Vector2 at = Vector2.Lerp(muzzle, line, crossing);
                    Place(_bullets[i], at, 0.08f, 0f, 1f, 1.6f);
                }
                else Hide(_bullets[i]);
                float left = t - start - Flight;
                // Shots land at 0.93, 1.05, 1.17, 1.29 and 1.41. After each landing eatAge falls
                // from 1 to 0 over 0.1. Because shots are 0.12 apart, these windows never overlap,
                // so at most one landing sets it.
                if (left >= 0f && left < 0.1f) eatAge = 1f - left / 0.1f;
            }
            // The enemy flashes and recoils with each hit, then slides back.
            float slump = Mathf.Clamp01((t - FireAt - Flight) / 0.6f);
            Tint(_enemy, Color.Lerp(EnemyColor, Color.white, 0.6f * eatAge));
            // The enemy is pushed right by up to 0.06 as slump rises from 0.93 to 1.53. The last
            // factor slides it back over 1.5–2.0.
            Place(_enemy, Shift(Enemy, new Vector2(0.06f * EaseOut(slump) * (1f - Phase(t, ReloadAt, 0.5f)), 0f)), 0.22f, 10f * eatAge);

            // The power reloads around the player.
            float reload = Phase(t, ReloadAt, Loop - ReloadAt - 0.15f);
            if (reload > 0f && reload < 1f) {
                // The ring is switched to a radial Unity UI fill on every call, and fillAmount
                // follows reload. Reload runs from 1.5 for 1.55 seconds and ends 0.15 before the
                // loop wraps.
                _reload.type = Image.Type.Filled; _reload.fillMethod = Image.FillMethod.Radial360; _reload.fillAmount = reload;
                Place(_reload, Me, 0.36f, 0f, 0.85f);
            }
            else Hide(_reload);
        }
    }
}
