/*
 * Animates three blocked shots, one every 0.7 s. A stopwatch hand turns once per cycle, and each
 * bullet crosses from the enemy to the player in 0.35 s. The shield and spark are driven by flags
 * gathered over all bullets in one pass.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
    /// <summary>
    /// Enemy bullets arrive one per stopwatch turn; the player's shield rises
    /// just as each one lands, and a spark marks the catch.
    /// </summary>
    public class TimingMasterArt : CardArtAnimation
    {
        private const int Shots = 3;
        private const float Every = 0.7f;
        private const float Travel = 0.35f;
        private static readonly Vector2 Me = new Vector2(0.25f, 0.36f);
        private static readonly Vector2 Enemy = new Vector2(0.82f, 0.36f);
        private static readonly Vector2 Watch = new Vector2(0.25f, 0.72f);
        private readonly Image[] _bullets = new Image[Shots];
        private Image _player;
        private Image _enemy;
        private Image _shield;
        private Image _watch;
        private Image _hand;
        private Image _spark;

        protected override float Loop => 2.1f;

        protected override void Build()
        {
            _enemy = Piece("player", EnemyColor);
            _player = Piece("player", PlayerColor);
            _shield = Piece("shield");
            _spark = Piece("spark", new Color(0.6f, 0.85f, 1f));
            for (int i = 0; i < Shots; i++)
            {
                _bullets[i] = Piece("bullet", EnemyColor);
            }

            _watch = Piece("stopwatch");
            _hand = Piece("square", new Color(0.85f, 0.15f, 0.15f));
        }

        protected override void Animate(float t)
        {
            Place(_player, Me, 0.2f, 0f, 1f, 1f, 1f);
            Place(_enemy, Enemy, 0.2f, 0f, 1f, 1f, 1f);

            // The stopwatch hand snaps a full turn in the first third of each cycle.
            float cycle = t / Every;
            // cycle counts 0.7 s periods, and its fraction is tripled and clamped. At t = 0.84,
            // cycle = 1.2, so EaseOut gets 0.6 of the second turn. From a third of the way through
            // each period, the hand rests on a whole turn.
            float turn = -360f * (Mathf.Floor(cycle) + EaseOut(Mathf.Clamp01((cycle % 1f) * 3f)));
            Place(_watch, Watch, 0.22f, 0f, 1f, 1f, 1f);
            Vector2 tip = Rotate(Vector2.up, turn);
            Vector2 pivot = Watch + new Vector2(0f, -0.018f);
            // The hand's centre is offset 0.04 from the pivot along its own direction, with x
            // divided by Aspect, so the box turns about one end rather than its middle.
            PlaceBox(_hand, pivot + new Vector2(tip.x * 0.04f / Aspect, tip.y * 0.04f), new Vector2(0.012f / Aspect, 0.08f), turn, 1f);

            // One bullet per cycle; the shield is up as each arrives and a
            // spark shows the catch.
            bool held = false;
            bool caught = false;
            for (int i = 0; i < Shots; i++)
            {
                // f is bullet i's progress. Bullets arrive at 0.35 s, 1.05 s and 1.75 s. The
                // shield counts as held from 0.75 of the flight until 1.4, about 0.14 s after
                // arrival, and the spark shows from arrival until 1.25.
                float f = (t - (i * Every)) / Travel;
                if (f < 0f || f >= 1f)
                {
                    Hide(_bullets[i]);
                    // Using |= means any single bullet inside its window is enough to raise the
                    // shield or spark flag.
                    held |= f >= 1f && f < 1.4f;
                    caught |= f >= 1f && f < 1.25f;
                    continue;
                }

                held |= f > 0.75f;
                Place(_bullets[i], Vector2.Lerp(Enemy - new Vector2(0.08f, 0f), Me + new Vector2(0.11f, 0f), f), 0.04f, 180f, 1f, 1.6f, 1f);
            }

            if (held)
            {
                Place(_shield, Me + new Vector2(0.03f, 0f), 0.3f, 0f, 0.95f, 1f, 1f);
            }
            else
            {
                Hide(_shield);
            }

            if (caught)
            {
                Place(_spark, Me + new Vector2(0.12f, 0f), 0.07f, t * 700f, 1f, 1f, 1f);
            }
            else
            {
                Hide(_spark);
            }
        }
    }
}
