/*
 * Reacts to the owning player's block by sending a delivery RPC toward the cursor. It runs only on
 * the owner's client, only while the player is alive, and only once the cooldown has passed. The
 * cooldown length comes from SurpriseDelivery.CooldownFor each time the strike fires.
 */
using HarmonyLib;
using Photon.Pun;
using UnboundLib;
using UnboundLib.Networking;
using UnboundLib.Utils;
using UnityEngine;

namespace LanroRex.Cards
{
    /// <summary>
    /// Surprise Delivery: a player block earns a free strike toward your cursor,
    /// on a cooldown.
    /// </summary>
    public class SurpriseDeliveryMono : MonoBehaviour
    {
        private Player _player;
        private float _readyAt;

        private void Start()
        {
            _player = GetComponent<Player>();
            // The handler is removed in OnDestroy so a destroyed component is never called back.
            _player.data.block.BlockAction += OnBlock;
        }

        private void OnDestroy()
        {
            if (_player != null)
            {
                _player.data.block.BlockAction -= OnBlock;
            }
        }

        private void OnBlock(BlockTrigger.BlockTriggerType trigger)
        {
            if (!_player.data.view.IsMine || _player.data.dead || Time.time < _readyAt)
            {
                return;
            }
            // The ready time is set before the RPC, so a second block in the same frame is already
            // on cooldown.
            _readyAt = Time.time + SurpriseDelivery.CooldownFor(_player);

            Vector2 from = _player.transform.position;
            // Gives +1 when the cursor is at or right of the player and -1 otherwise; a player at
            // x=2 with the cursor at x=2 gets +1.
            float dir = BatSwarmMono.CursorOnPlane().x >= from.x ? 1f : -1f;
            NetworkingManager.RPC(typeof(SurpriseDelivery), "RPCA_Deliver", _player.playerID, from, dir);
        }
    }
}
