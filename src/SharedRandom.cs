using System;
using UnityEngine;

namespace LanroRex
{
    // A random number, generated alike, on every client - for things that must look the same everywhere.
    // Unity's own generator is seeded per machine; this one is keyed on a shared value and a salt.
    public static class SharedRandom
    {
        // 0..1 - pure: the same seed always gives the same answer.
        public static float Roll(float seed, int salt)
        {
            // Uses the float's bits, so seeds that differ in any bit differ. The salt is
            // multiplied first, so salts 1, 2, 3 land far apart.
            var x = BitConverter.ToInt32(BitConverter.GetBytes(seed), 0) ^ (int)((uint)salt * 2654435769);
            x = (x ^ (int)((uint)x >> 16)) * 0x7feb352d;
            x = (x ^ (int)((uint)x >> 15)) * unchecked((int)0x846ca68b);
            // Keeps 24 bits and divides by 2^24. The result is 0 up to 0xFFFFFF/0x1000000 ≈
            // 0.99999994, never 1.
            return ((x ^ (int)((uint)x >> 16)) & 0xFFFFFF) / (float)0x1000000;
        }
    }
}
