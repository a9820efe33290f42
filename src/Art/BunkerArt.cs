/*
 * Animates a sandbag wall. Four enemy bullets fly in and stop against its right face with a puff,
 * then the player pops up from behind it, fires once and ducks. The wall is laid out row by row
 * from Rows. The bullets, puff, pop-up and shot are each driven by their own phase of the loop
 * time t.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
    /// <summary>Bunker: a sandbag wall the shots thud into; behind it you pop up and shoot.</summary>
    public class BunkerArt : CardArtAnimation
    {
        private const int Shots = 4;
        private const float Every = 0.35f, Travel = 0.3f;
        private const float PeekAt = 1.75f, ShotTravel = 0.45f;
        /// <summary>
        /// 1.75 + 0.45 + 0.4 = 2.6, so the loop ends 0.4 after the player's shot lands.
        /// </summary>
        protected override float Loop => PeekAt + ShotTravel + 0.4f;

        private const float MeX = 0.20f, EnemyX = 0.82f;
        private const float WallX = 0.38f, BagW = 0.12f, BagH = 0.065f, Ground = 0.12f;
        /// <summary>
        /// These are the bags per row, bottom row first. Their sum, 7, matches the size of _bags,
        /// which the wall loop fills one entry at a time.
        /// </summary>
        private static readonly int[] Rows = { 3, 2, 2 };
        private static readonly Color Sand = new Color(0.78f, 0.66f, 0.42f);

        private Image _ground, _player, _enemy, _shot, _flash, _thud;
        private readonly Image[] _bags = new Image[7];
        private readonly Image[] _bullets = new Image[Shots];

        protected override void Build()
        {
            _ground = Piece("ground");
            _enemy = Piece("player", EnemyColor);
            _player = Piece("player", PlayerColor);
            _shot = Piece("bullet", PlayerColor);
            _flash = Piece("spark", new Color(1f, 0.85f, 0.4f));
            for (int i = 0; i < _bags.Length; i++)
                _bags[i] = Piece("disc", Color.Lerp(Sand, Color.black, 0.2f * Hash(i + 5)));
            for (int i = 0; i < Shots; i++) _bullets[i] = Piece("bullet", EnemyColor);
            _thud = Piece("smoke", Sand);
        }

        protected override void Animate(float t)
        {
            PlaceBox(_ground, new Vector2(0.5f, Ground / 2f), new Vector2(Aspect * 1.1f, Ground), 0f, 1f);

            // The enemy holds back, out of the way.
            Place(_enemy, new Vector2(EnemyX, Ground + 0.2f / 2f), 0.2f, 0f, 1f, 1f, 1f);

            // Behind the wall: pop up, shoot, duck — once a loop.
            float popT = Phase(t, PeekAt - 0.2f, 0.2f) * (1f - Phase(t, PeekAt + 0.35f, 0.2f));
            // popT rises over 1.55–1.75 and falls over 2.10–2.30, raising the player by up to 0.1
            // around the shot.
            Place(_player, new Vector2(MeX, Ground + 0.2f * 0.35f + 0.1f * EaseOut(popT)),
                0.2f, 0f, 1f, 1f, 1f);

            // The wall.
            int n = 0;
            for (int r = 0; r < Rows.Length; r++)
            for (int c = 0; c < Rows[r]; c++)
            {
                // Bags in a row are centred on WallX and spaced at 85% of their width, so they
                // overlap. Rows step up by 80% of a bag's height.
                float x = WallX + (c - (Rows[r] - 1) / 2f) * BagW * 0.85f / Aspect;
                PlaceBox(_bags[n],
                    new Vector2(x, Ground + BagH / 2f + r * BagH * 0.8f),
                    new Vector2(BagW, BagH), 0f, 1f);
                n++;
            }

            // Shots thudding into the wall: they stop against it in a puff.
            bool thud = false;
            // The stopping point lies just right of the wall's face.
            float sx = WallX + BagW * 1.4f / Aspect;
            for (int i = 0; i < Shots; i++)
            {
                // Bullet i flies from 0.35·i for 0.3; for the last bullet that is 1.05 to 1.35.
                float f = (t - i * Every) / Travel;
                // A bullet that landed within the last 0.12 (f from 1 up to 1.4) keeps the puff
                // shown. One puff image serves all four bullets.
                if (f < 0f || f >= 1f) { thud = thud || (f >= 1f && f < 1.4f); Hide(_bullets[i]); continue; }
                // Each bullet keeps a fixed height taken from a hash of its index.
                float y = Ground + 0.04f + 0.1f * Hash(i + 9);
                Place(_bullets[i], Vector2.Lerp(new Vector2(0.74f, y), new Vector2(sx, y), f),
                    0.03f, 180f, 1f, 1.6f, 1f);
            }
            if (thud) Place(_thud, new Vector2(sx, Ground + 0.2f / 2f), 0.10f, t * 200f, 0.6f, 1f, 1f);
            else Hide(_thud);

            // The shot from behind the wall.
            float fire = Phase(t, PeekAt, ShotTravel);
            var muzzle = new Vector2(MeX + 0.1f, Ground + 0.2f * 0.95f);
            if (fire > 0f && fire < 1f)
                Place(_shot, Vector2.Lerp(muzzle, new Vector2(EnemyX - 0.06f, Ground + 0.2f * 0.6f), fire),
                    0.035f, -8f, 1f, 1.6f, 1f);
            else Hide(_shot);

            // The muzzle flash shows only during the first 0.06 of the shot.
            if (t > PeekAt && t < PeekAt + 0.06f)
                Place(_flash, muzzle, 0.07f, t * 900f, 1f, 1f, 1f);
            else Hide(_flash);
        }
    }
}
