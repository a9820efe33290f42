using Photon.Pun;
using UnityEngine;

namespace LanroRex.Effects
{
    // Something to draw over a player: sized to the body, and sorted just in front of
    // whatever the player's own sprites are.
    internal static class PlayerOverlay
    {
        /// <summary>
        /// Twice the body radius.
        /// </summary>
        internal static float Diameter(Player p) => 2f * Thrown.BodyRadius(p);

        // In front of everything the player's own sprites are.
        internal static void InFront(SpriteRenderer sr, Player p, int above = 1)
        {
            var layer = sr.sortingLayerID;
            // int.MinValue marks that no other renderer was found.
            var order = int.MinValue;
            var top = int.MinValue;
            foreach (var own in p.GetComponentsInChildren<Renderer>())
            {
                if (own == sr) continue;
                var l = SortingLayer.GetLayerValueFromID(own.sortingLayerID);
                // Compares the layer's position in the layer list, not its ID. Ties go to the
                // higher sortingOrder.
                if (l > top || l == top && own.sortingOrder > order)
                {
                    top = l;
                    layer = own.sortingLayerID;
                    order = own.sortingOrder;
                }
            }
            // With no other renderer on the player, sr is left as it was.
            if (order == int.MinValue) return;
            sr.sortingLayerID = layer;
            sr.sortingOrder = order + above;
        }

        // True while in an online room.
        internal static bool Online => !PhotonNetwork.OfflineMode && PhotonNetwork.CurrentRoom != null;
    }
}
