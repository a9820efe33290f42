/*
 * Per player, this turns a pending fill request into a full shield and watches health for drops.
 * It regenerates the shield once neither health nor the shield has been hit for RegenDelay
 * seconds.
 */
using LanroRex.Effects;
using UnityEngine;

namespace LanroRex.Cards
{
    // Keeps an Exoskeleton player's shield full from round start, and topped up after lulls.
    public class ExoskeletonMono : MonoBehaviour
    {
        private Player _player;
        private float _lastDamage = -999f;
        private float _lastHealth;
        private bool _fillPending;

        private void Awake()
        {
            _player = GetComponent<Player>();
        }

        /// <summary>
        /// With 100 max health the cap is 150.
        /// </summary>
        private float Cap => _player.data.maxHealth * Exoskeleton.ShieldShare;

        internal void Fill()
        {
            _fillPending = true;
        }

        private void Update()
        {
            CharacterData data = _player != null ? _player.data : null;
            if (data == null)
            {
                return;
            }

            // A fill requested while dead waits until the player is alive again.
            if (_fillPending && !data.dead)
            {
                _fillPending = false;
                ShieldMono.Of(_player).TopUp(Cap, Cap);
                _lastHealth = data.health;
                _lastDamage = -999f;     // damage from an earlier fight doesn't hold back regen
            }

            if (data.dead || !data.isPlaying)
            {
                // While out of play, the last health value is kept current so a stale reading
                // cannot register as damage on return.
                _lastHealth = data.health;
                return;
            }

            // The 0.01 tolerance ignores tiny float changes.
            if (data.health < _lastHealth - 0.01f)
            {
                _lastDamage = Time.time;
            }
            _lastHealth = data.health;

            ShieldMono shield = ShieldMono.Of(_player);
            // The delay counts from whichever came later, the last health loss or the last shield
            // hit.
            if (Time.time - Mathf.Max(_lastDamage, shield.LastHit) >= Exoskeleton.RegenDelay && shield.Amount < Cap)
            {
                // Refill runs at Cap / RegenTime per second. A cap of 150 gives 25 per second, so
                // an empty shield is full after 6 seconds.
                shield.TopUp(Cap / Exoskeleton.RegenTime * Time.deltaTime, Cap);
            }
        }
    }
}
