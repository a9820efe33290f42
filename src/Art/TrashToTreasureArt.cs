/*
 * Drives a looping card animation. Build creates a glow, the player, one junk card and one coin
 * image per slot, and a twinkle. Animate then places or hides each of them from the loop time t
 * alone. All four slots run the same timeline, offset by Every: a card falls toward the player,
 * then a coin rises and fades above it. A count of landed cards feeds the player's glow, size and
 * tint.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art {
    // Play: junk cards fall in; each one changed in mid-air into a coin. The player keeps everything.
    public class TrashToTreasureArt : CardArtAnimation {
        private readonly Image[] _cards = new Image[Cards];
        private readonly Image[] _coins = new Image[Cards];
        private Image _glow, _player, _twinkle;
        protected override float Loop { get { return 3.1f; } }
        private static readonly Vector2 Player = new Vector2(0.5f, 0.32f);
        private static readonly Color Gold = new Color(1f, 0.82f, 0.30f), Junk = new Color(0.6f, 0.6f, 0.62f);

        protected override void Build() {
            _glow = Piece("orb", Gold);
            _player = Piece("player", PlayerColor);
            for (int i = 0; i < Cards; i++) {
                _cards[i] = Piece("card", Junk);
                _coins[i] = Piece("coin_heads");
            }
            _twinkle = Piece("twinkle", Gold);
        }

        private const int Cards = 4;
        private const float PlayerSize = 0.20f, Every = 0.45f, Fall = 0.40f, CoinTime = 0.45f;

        protected override void Animate(float t) {
            int changed = 0;
            for (int i = 0; i < Cards; i++) {
                // Slots start at 0.1, 0.55, 1.0 and 1.45. Each card falls for 0.4 and its coin
                // follows for 0.45, so the last coin finishes at 2.3, just after the twinkle
                // begins at 2.2.
                float start = 0.1f + i * Every;
                float fall = Phase(t, start, Fall);
                float flip = Phase(t, start + Fall, CoinTime);
                float drift = Hash(i) - 0.5f;
                if (fall > 0f && fall < 1f) {
                    Vector2 from = new Vector2(Player.x + drift * 0.3f, 1.05f), to = new Vector2(Player.x, Player.y + 0.05f);
                    // Squaring the fall progress makes the drop speed up as it nears the player,
                    // while x moves linearly from its drifted start.
                    float v = Mathf.Lerp(from.y, to.y, fall * fall);
                    Place(_cards[i], new Vector2(Mathf.Lerp(from.x, to.x, fall), v), 0.14f, (Hash(i + 5) - 0.5f) * 80f + fall * 200f);
                }
                else Hide(_cards[i]);
                if (flip > 0f && flip < 1f) {
                    // Upright coin, rising a little as it changes: mid-air transformation.
                    Place(_coins[i], new Vector2(Player.x, Player.y + 0.12f + 0.12f * EaseOut(flip)), 0.10f * Spring(flip), 0f, 1f - flip * flip);
                }
                else Hide(_coins[i]);
                // Counts cards whose fall has finished. At t = 1.0 the first two slots, landing at
                // 0.5 and 0.95, give changed = 2.
                if (fall >= 1f) changed++;
            }
            // Nothing is lost: a warm glow pools around the player as the cards keep arriving.
            float settle = Phase(t, Loop - Fall, Fall);
            // The glow grows with the share of landed cards, reaching 1 with all four. The settle
            // phase, starting at Loop - Fall = 2.7, fades it back toward 0 before the loop
            // restarts.
            float glow = (float)changed / Cards * (1f - settle);
            Place(_glow, Player, PlayerSize * (1.3f + 0.7f * glow), 0f, 0.55f * glow);
            Place(_player, Player, PlayerSize * (1f + 0.15f * glow));
            Tint(_player, Color.Lerp(PlayerColor, Gold, glow * 0.35f));
            // A twinkle as the last coin settles.
            float twinkle = Phase(t, 2.2f, 0.5f);
            if (twinkle > 0f && twinkle < 1f)
                Place(_twinkle, Shift(Player, new Vector2(0.09f, 0.10f)), 0.14f * Mathf.Sin(twinkle * Mathf.PI), twinkle * 120f);
            else Hide(_twinkle);
        }
    }
}
