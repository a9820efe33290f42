using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
    // Three moments: the curse skull fades in, dives at the blessed player and
    // is stopped by the golden barrier, then shatters in a burst of light.
    public class LightBlessedArt : CardArtAnimation
    {
        private static readonly Color Gold = new Color(1f, 0.85f, 0.4f);
        private static readonly Color Spark = new Color(1f, 0.95f, 0.7f);
        private static readonly Color CursePurple = new Color(0.7f, 0.3f, 1f);
        private static readonly Color Flash = new Color(1f, 0.95f, 0.8f);
        private static readonly Color CrackColor = new Color(0.45f, 0.3f, 0.05f);
        private static readonly Vector2 HaloAt = new Vector2(0.5f, 0.45f);
        private static readonly Vector2 PlayerAt = new Vector2(0.5f, 0.36f);
        private static readonly Vector2 SkullFrom = new Vector2(0.84f, 0.82f);
        private const int Motes = 10;
        private const int Bursts = 7;
        private const float HaloSize = 0.9f;
        private const float PlayerSize = 0.26f;
        private const float BarrierSize = 0.5f;
        private const float SkullSize = 0.22f;
        private const float Form = 0.25f;
        private const float Dive = 0.65f;
        private const float Hit = 0.95f;
        private const float Burst = 1.35f;

        private Image _backdrop;
        private Image _glow;
        private Image _halo;
        private Image _player;
        private Image _barrier;
        private Image _skull;
        private Image _eyes;
        private Image _crack;
        private Image _flash;
        private Image[] _motes;
        private Image[] _bursts;

        protected override float Loop => 3.2f;

        protected override void Build()
        {
            _backdrop = Piece("holy_backdrop");
            _glow = Piece("orb", Gold);
            _halo = Piece("halo", Gold);
            _motes = new Image[Motes];
            for (var i = 0; i < Motes; i++) _motes[i] = Piece("twinkle", Spark);

            _player = Piece("player", PlayerColor);
            _barrier = Piece("bubble", Gold);
            _skull = Piece("skull", CursePurple);
            _eyes = Piece("skull_eyes");
            _crack = Piece("crack", CrackColor);
            _bursts = new Image[Bursts];
            for (var i = 0; i < Bursts; i++) _bursts[i] = Piece("twinkle", Spark);
            _flash = Piece("orb", Flash);
        }

        protected override void Animate(float t)
        {
            // This uses unscaled time, not t. Breath, halo spin and motes never restart with the
            // loop, and Time.timeScale does not freeze them.
            var now = UnityEngine.Time.unscaledTime;
            var sinceHit = t - Hit;
            // Lingering is 0 before the hit, 1 at it, then decays by e^-3 per second, to about
            // 0.05 after 1 s.
            var lingering = sinceHit >= 0f ? Mathf.Exp(-3f * sinceHit) : 0f;

            // A slow breath shared by the glow, the halo and the barrier.
            var breathe = 0.5f + 0.5f * Mathf.Sin(now * 2.2f);

            // The holy backdrop fills the card behind everything.
            PlaceBox(_backdrop, new Vector2(0.5f, 0.5f),
                new Vector2(Aspect * 1.04f, 1.04f));

            // The glow and halo brighten when the hit lands; the halo keeps
            // spinning and both pulse with the breath.
            Place(_glow, HaloAt, HaloSize * (0.8f + 0.1f * lingering), 0f,
                0.18f + 0.08f * breathe + 0.4f * lingering);
            Place(_halo, HaloAt, HaloSize * (1f + 0.05f * lingering), now * 10f,
                0.45f + 0.1f * breathe + 0.45f * lingering);

            // Wisps of light drift downward in slow lanes under the scene.
            for (var i = 0; i < Motes; i++)
            {
                // Each mote's lifetime depends on its own hash, so motes fall at different speeds.
                // The seeds 7, 57, 107 and 157 keep speed, start, lane and size unrelated.
                var life = 3.5f + 2f * Hash(i + 7);
                var f = Mathf.Repeat(now / life + Hash(i + 57), 1f);
                var x = 0.08f + 0.84f * Hash(i + 107) + 0.02f * Mathf.Sin(now * 1.3f + i);
                // The alpha, sin(f * PI), is zero at top and bottom, so the wrap of Repeat is
                // never seen.
                Place(_motes[i], new Vector2(x, Mathf.Lerp(0.98f, 0.02f, f)),
                    0.035f + 0.025f * Hash(i + 157), now * 40f + i * 30f,
                    Mathf.Sin(f * Mathf.PI) * 0.8f);
            }

            // The hit lands: the player squashes once and springs back.
            var jolt = sinceHit >= 0f
                ? 1f - 0.08f * Mathf.Exp(-8f * sinceHit) * Mathf.Cos(16f * sinceHit) : 1f;
            // x scales by 2 - jolt while y scales by jolt, so the player widens as it squashes.
            Place(_player, PlayerAt, PlayerSize, 0f, 1f, 2f - jolt, jolt);

            // The barrier swells with a spring and brightens when the hit lands.
            var swell = sinceHit >= 0f ? Spring(Phase(t, Hit, 0.3f)) : 1f;
            Place(_barrier, PlayerAt, BarrierSize * (0.95f + 0.1f * swell * lingering), 0f,
                0.25f + 0.1f * breathe + 0.65f * lingering);

            // The skull fades in at the top right, dives at the player, meets the
            // barrier and is bleached gold and cracked as it bounces off. Its
            // eyes fade as it turns gold.
            var skullAt = Shift(PlayerAt, new Vector2(0.22f, 0.2f)); // where the curse sits, top right
            // The skull exists only from Form to Burst, 0.25 to 1.35 s.
            if (t < Form || t >= Burst)
            {
                Hide(_skull);
                Hide(_eyes);
                Hide(_crack);
            }
            else
            {
                Vector2 at;
                var size = SkullSize;
                var alpha = 1f;
                if (t < Dive)
                {
                    // From 0.25 to 0.65 s the skull hovers, fades in and grows from 0.6 to full
                    // size.
                    var rise = Phase(t, Form, Dive - Form);
                    at = SkullFrom + new Vector2(0f, 0.01f * Mathf.Sin(t * 6f));
                    size *= Mathf.Lerp(0.6f, 1f, EaseOut(rise));
                    alpha = rise;
                }
                else if (t < Hit)
                {
                    var f = Phase(t, Dive, Hit - Dive);
                    // f * f starts slow and speeds up into the barrier.
                    at = Vector2.Lerp(SkullFrom, skullAt, f * f); // accelerating dive
                }
                else
                {
                    // meets the barrier and bounces off, stuttering
                    var bounce = EaseOut(Phase(t, Hit, Burst - Hit));
                    // A fresh random offset each frame gives the stutter, so this part does not
                    // repeat identically from loop to loop.
                    at = Vector2.Lerp(skullAt, Shift(skullAt, new Vector2(0.08f, 0.06f)), bounce)
                         + Random.insideUnitCircle * 0.006f;
                }

                // Gold takes over between 0.95 and 1.25 s, and the eyes fade with it.
                var healed = Phase(t, Hit, 0.3f);
                Tint(_skull, Color.Lerp(CursePurple, Gold, healed));
                Place(_skull, at, size, -12f * Phase(t, Dive, 0.3f), alpha);
                Place(_eyes, at, size, -12f * Phase(t, Dive, 0.3f),
                    alpha * (1f - healed) * Phase(t, 0.4f, 0.2f));
                if (sinceHit >= 0f)
                    PlaceBox(_crack, at, new Vector2(size * 0.9f * EaseOut(Phase(t, 1.05f, 0.15f)), size * 0.3f), 60f, 0.9f);
                else Hide(_crack);
            }

            // Shattering: a ring of sparks bursts from where the skull was
            // knocked to.
            var burstAt = Shift(skullAt, new Vector2(0.08f, 0.06f));
            for (var i = 0; i < Bursts; i++)
            {
                // Every spark shares one timeline from 1.35 to 2.05 s. Only direction and reach
                // differ.
                var f = Phase(t, Burst, 0.7f);
                if (f <= 0f || f >= 1f) { Hide(_bursts[i]); continue; }
                // The sparks are spaced a seventh of a turn apart, with a small hashed jitter so
                // the ring isn't even.
                var angle = (i / (float)Bursts + 0.1f * Hash(i)) * Mathf.PI * 2f;
                var dir = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * (0.18f + 0.06f * Hash(i + 20));
                Place(_bursts[i], Shift(burstAt, dir * EaseOut(f)), 0.07f * (1f - 0.6f * f),
                    f * 200f, 1f - f * f);
            }

            // The hit flashes the card, and the shattering flashes it again,
            // more faintly.
            var flashAmount = sinceHit >= 0f && sinceHit < 0.4f ? 0.45f * Mathf.Exp(-9f * sinceHit) : 0f;
            var shattered = t - Burst;
            // The second flash overlaps only through Max, so the two never add.
            if (shattered >= 0f && shattered < 0.3f)
                flashAmount = Mathf.Max(flashAmount, 0.25f * Mathf.Exp(-10f * shattered));
            // Below 0.01 the flash is hidden rather than drawn near-invisible.
            if (flashAmount > 0.01f)
                PlaceBox(_flash, new Vector2(0.5f, 0.5f), new Vector2(Aspect * 1.3f, 1.3f), 0f, flashAmount);
            else Hide(_flash);

            // The shake lasts the first 0.12 s after the hit.
            if (sinceHit >= 0f && sinceHit < 0.12f) Shake(0.014f);
        }
    }
}
