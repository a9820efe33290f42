using JeusticeHazards.Art;
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
    /// <summary>
    /// <see cref="CurseOfChains"/>: the player zips in, two heavy chains whip around and clamp,
    /// a padlock snaps shut where they land.
    /// </summary>
    public class CurseOfChainsArt : CurseBrandArt
    {
        private const float PlayerSize = 0.24f;
        private const float ChainSize = 0.11f;
        private const float Zip = 0.9f;
        private const float SlamTime = 0.22f;
        private const float LockAt = 1.45f;
        private const float Fade = 2.9f;
        private static readonly Vector2 Center = new Vector2(0.5f, 0.42f);
        // Two chains, swinging in from either side of the player.
        private static readonly float[] ChainAngles = { 35f, -35f };

        private Image _player, _lock;
        private Image[] _chains, _trail;

        /// <summary>The padlock - the moment the victim is locked in.</summary>
        protected override float Strike => LockAt;
        protected override float Loop => 3.3f;

        protected override void BuildScene()
        {
            // The trail - ghost copies of the player streaking in at the start.
            _trail = new Image[3];
            for (int i = 0; i < _trail.Length; i++)
                _trail[i] = Piece("player", CardArtAnimation.PlayerColor);

            _player = Piece("player", CardArtAnimation.PlayerColor);
            _chains = new Image[ChainAngles.Length];
            for (int i = 0; i < _chains.Length; i++) _chains[i] = Piece("chain");
            _lock = Piece("padlock");
        }

        protected override void AnimateScene(float t)
        {
            // Fades the scene over the last 0.4s, from 2.9 to 3.3.
            float a = 1f - CardArtAnimation.Phase(t, Fade, Loop - Fade);

            // The player yanks in - a hard spring - and is held with a small shudder once locked.
            float zip = t < Zip ? 0.22f * Mathf.Sin(t / Zip * Mathf.PI * 2f) : 0f;
            // The positive half of a sine gives pulses of about 0.35s every 0.7s.
            float held = t > LockAt ? Mathf.Max(0f, Mathf.Sin((t - LockAt) * 9f)) * 0.035f : 0f;
            Vector2 pos = Shift(Center, new Vector2(zip + held, 0f));
            // The two scale factors always sum to 2: up to 8% wider and 8% shorter.
            float squash = t > LockAt ? 1f + Mathf.Abs(Mathf.Sin((t - LockAt) * 9f)) * 0.08f : 1f;
            Place(_player, pos, PlayerSize, 0f, a, squash, 2f - squash);

            for (int i = 0; i < _trail.Length; i++)
            {
                // The ghosts replay the zip 0.05, 0.1 and 0.15s late at alpha 0.3, 0.22 and 0.14,
                // and all vanish once t reaches Zip.
                float behind = t - 0.05f * (i + 1);
                if (t >= Zip || behind < 0f) { CardArtAnimation.Hide(_trail[i]); continue; }
                float ghostZip = 0.22f * Mathf.Sin(behind / Zip * Mathf.PI * 2f);
                Place(_trail[i], Shift(Center, new Vector2(ghostZip, 0f)), PlayerSize, 0f, 0.3f - 0.08f * i);
            }

            // The chains whip in from either side and clamp across the player.
            for (int i = 0; i < _chains.Length; i++)
            {
                // The chains land at 1.12s and 1.24s, before the padlock starts dropping at 1.25s.
                float flyAt = Zip + 0.12f * i;
                float fly = CardArtAnimation.Phase(t, flyAt, SlamTime);
                if (fly <= 0f) { CardArtAnimation.Hide(_chains[i]); continue; }

                // Each chain starts out on its own side and pulls in across the player.
                float angle = ChainAngles[i];
                Vector2 along = new Vector2(Mathf.Cos(angle * Mathf.Deg2Rad), Mathf.Sin(angle * Mathf.Deg2Rad));
                // Only the first chain comes from the negative side; every later one uses +1.
                float side = i == 0 ? -1f : 1f;

                // Rides the player in and back out, and shares their small shudder while held.
                float sway = t > LockAt ? Mathf.Max(0f, Mathf.Sin((t - LockAt) * 9f)) * 0.012f : 0f;
                // Starts 1.4 out along its own angle and eases in to the centre.
                Vector2 cp = Shift(Center, along * side * 1.4f * (1f - CardArtAnimation.EaseOut(fly)) + new Vector2(sway, 0f));
                Place(_chains[i], cp, ChainSize, angle, a);

                // The clamp - a small shake the moment it bites down.
                if (t > flyAt + SlamTime && t < flyAt + SlamTime + 0.08f) Shake(0.012f);
            }

            // The padlock - it drops in and snaps shut.
            float lockAppear = CardArtAnimation.Phase(t, 1.25f, 0.2f);
            if (lockAppear <= 0f) CardArtAnimation.Hide(_lock);
            else
            {
                // While dropping, snap stays 1, so the padlock falls at its resting size. It
                // finishes dropping at 1.45s, exactly LockAt, where the 0.35s spring begins.
                float snap = lockAppear >= 1f ? CardArtAnimation.Spring(CardArtAnimation.Phase(t, LockAt, 0.35f)) : 1f;
                // Squared so the fall accelerates, from 0.6 above centre to just below it.
                Vector2 lp = Shift(Center, new Vector2(0f, Mathf.Lerp(0.6f, -0.02f, lockAppear * lockAppear)));
                Place(_lock, lp, 0.17f * Mathf.Lerp(1.3f, 1f, snap), 0f, a);
            }

            // Matches Strike.
            if (t > LockAt && t < LockAt + 0.08f) Shake(0.018f);
        }
    }
}
