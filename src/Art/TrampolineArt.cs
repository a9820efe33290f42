using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art {
    // Play: a shield flash, the trampoline springs up, the player bounces once, then is flung skyward.
    public class TrampolineArt : CardArtAnimation {
        private Image _ground, _pad, _me, _shield;
        protected override float Loop { get { return 2.2f; } }
        private static readonly Color Shield = new Color(0.50f, 0.80f, 1f);

        protected override void Build() {
            _ground = Piece("square", new Color(0.35f, 0.35f, 0.40f));
            _pad = Piece("trampoline");
            _shield = Piece("ring", Shield);
            _me = Piece("player", PlayerColor);
        }

        /// <summary>
        /// Fling is both the start and the length of the throw, so the flight runs from 0.8 to 1.6
        /// s.
        /// </summary>
        private const float Ground = 0.12f, Drop = 0.30f, Hop = 0.50f, Fling = 0.80f;

        protected override void Animate(float t) {
            // The ground strip.
            PlaceBox(_ground, new Vector2(0.5f, 0.01f + Ground / 2f), new Vector2(2f, 0.1f), 0f);

            // px serves as the player's base height and the shield's y. It is not used as an x.
            float px = 0.24f, tx = 0.5f;
            // Power up: the shield flashes and fades.
            float land = Phase(t, 0f, 0.25f);
            if (land > 0f && land < 1f)
                Place(_shield, new Vector2(tx, px), Drop + 0.1f * land, 0f, 1f - land);
            else Hide(_shield);

            // Pad stands from nothing; stepping on it squashes it and throws the player up.
            float stand = Spring(Phase(t, 0.05f, Drop));
            float pad = Ground * stand, top = px;
            float hop = Phase(t, Drop, Hop);
            float squash = 0f;
            // The hop peaks 0.25 above the pad top at 0.55 s.
            if (hop > 0f && hop < 1f) top = px + Ground + 0.25f * Mathf.Sin(hop * Mathf.PI);
            float fly = Phase(t, Fling, Fling);
            if (fly > 0f) {
                // Squash falls from 1 to 0 over the first fifth of the flight, so the pad and
                // player squeeze only at launch.
                squash = Mathf.Max(0f, 1f - fly * 5f);
                // The rise waits out the first 10% of the flight, then eases up by 1.1.
                top = px + Ground - 0.05f * squash + 1.1f * EaseOut(Mathf.Clamp01((fly - 0.1f) / 0.9f));
            }
            // The centre sits half the squashed height above Ground, so the pad's base stays on
            // the ground line.
            Place(_pad, new Vector2(tx, Ground + pad * (1f - 0.35f * squash) / 2f), pad * (1f - 0.35f * squash), 0f, 1f, 1f + 0.1f * squash);
            Place(_me, new Vector2(tx, top), 0.22f, 0f, 1f, 1f + 0.15f * squash, 1f - 0.15f * squash);
        }
    }
}
