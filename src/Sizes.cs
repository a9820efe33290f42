using HarmonyLib;
using UnityEngine;

namespace LanroRex
{
    // Stock body math (CharacterData.MaxHealthUpdate): the size is only a multiplier on top,
    // and the mass comes out of it on its own too.
    public static class Sizes
    {
        public static float ScaleFor(float maxHealth, float sizeMultiplier)
            => 1.2f * Mathf.Pow(Mathf.Max(1f, maxHealth) / 100f * 1.2f, 0.2f) * sizeMultiplier;

        // Sets a player's size, with the size multiplier and the mass to match it.
        public static void Match(Player player, float scale)
        {
            var stats = player.data.stats;
            // Dividing by the health-only scale makes ScaleFor(maxHealth, sizeMultiplier) equal
            // scale again.
            stats.sizeMultiplier = scale / ScaleFor(player.data.maxHealth, 1f);
            player.transform.localScale = Vector3.one * scale;
            // Private field, set by reflection. Example: 100 HP gives 100 × 1.2^0.8 ≈ 115.7 times
            // the multiplier.
            Traverse.Create(player.data.playerVel).Field("mass")
                .SetValue(100f * Mathf.Pow(Mathf.Max(1f, player.data.maxHealth) / 100f * 1.2f, 0.8f) * stats.sizeMultiplier);
        }
    }
}
