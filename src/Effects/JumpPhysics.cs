using HarmonyLib;
using UnityEngine;

namespace LanroRex.Effects
{
    // How high a jump takes a player: the stock physics (PlayerJump holds a jump by pushing up until released
    // or 0.2 s), integrated to the tick.
    internal static class JumpPhysics
    {
        // How high speed `speed` carries a player before the jump's gravity brings it back to rest;
        // `holdBoost` is the extra speed a held jump adds per second, for `holdTime` seconds — 0 for none.
        internal static float Height(Player p, float speed, float holdBoost = 0f, float holdTime = 0f)
        {
            var g = p.GetComponent<Gravity>();
            // With no Gravity component, only the fixed 20 per second slowing applies.
            var gravity = g != null ? g.gravityForce : 0f;
            var pow = g != null ? g.exponent : 1f;
            // The step is at least 0.005 s, which bounds the loop.
            var dt = Mathf.Max(0.005f, Time.fixedDeltaTime);

            var v = speed;
            var height = 0f;
            var held = 0f;
            // Capped at 2000 steps, which is 40 s of flight at a 0.02 s tick.
            for (var i = 0; i < 2000 && (v > 0f || held < holdTime); i++)
            {
                if (held < holdTime) v += holdBoost * dt;
                // held keeps counting after the hold ends, so this term uses time since the jump.
                v -= 20f * dt + 0.02f * gravity * Mathf.Pow(held, pow);
                // Only upward motion adds height, so the sum stops at the apex.
                height += Mathf.Max(0f, v) * dt;
                held += dt;
            }
            return height;
        }

        // The height of a standing, fully held jump.
        internal static float JumpHeight(Player p)
        {
            var jump = p.GetComponent<PlayerJump>();
            var force = (jump != null ? jump.upForce : 0f) * p.data.stats.jump;
            // The 0.01 and 0.04 factors turn upForce × jump into a start speed and a hold boost.
            return Height(p, 0.01f * force, 0.04f * force, 0.2f);
        }

        // The speed used to jump to `height` metres, by searching the curve `Height` gives.
        internal static float SpeedFor(Player p, float height)
        {
            // Bisection: 30 halvings of 0..400 leave about 4e-7. It relies on Height growing with
            // speed.
            float lo = 0f, hi = 400f;
            for (var i = 0; i < 30; i++)
            {
                var mid = (lo + hi) / 2;
                // Searched without a hold boost, so the speed is for an unheld jump.
                if (Height(p, mid) < height) lo = mid; else hi = mid;
            }
            // hi always reaches at least the height, or is 400 when even that falls short.
            return hi;
        }
    }
}
