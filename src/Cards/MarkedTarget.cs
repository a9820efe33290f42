/*
 * A card that raises damage, lowers health and lets its holder mark enemies. When the holder's
 * bullet lands, OnBulletDamage lets each shooter–target pair fire once per point and broadcasts
 * RPCA_Mark. RPCA_Mark gives the target a MarkMono that holds a MarkTime timer and a multiplier of
 * 1 plus DamageTaken per card. DamageTakenFor reads that multiplier while the mark is active, and
 * OnPointStart clears the pair set and every existing mark. MarkMono also draws and animates the
 * scope sprite that shows the mark.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using LanroRex.Effects;
using TeltelinHazards;
using UnboundLib;
using UnboundLib.GameModes;
using UnboundLib.Networking;
using UnityEngine;

namespace LanroRex.Cards
{
    public class MarkedTarget : ChaosCard
    {
        public static CardInfo Card;

        public const float MarkTime = 4f;
        public const float DamageTaken = 0.25f;   // per card

        // One mark per shooter per target per point; a new point re-arms it.
        private static readonly HashSet<long> Marked = new HashSet<long>();

        protected override string GetTitle() => "Marked Target";
        protected override string GetDescription() => "Your first hit on each enemy each fight marks them for 4s. Marked enemies take +25% damage from everyone.";
        protected override GameObject GetCardArt() => CardArt.Template<Art.MarkedTargetArt>("Marked Target art");
        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Common;
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.DestructiveRed;
        protected override CardInfoStat[] CardStats() => new[]
        {
            Stat("Mark DMG", "+25%", true),
            Stat("Damage", "+30%", true),
            Stat("HP", "-10%", false),
        };

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
        {
            // Multipliers matching the stat lines: ×1.3 damage, ×0.9 health.
            gun.damage = 1.3f;
            statModifiers.health = 0.9f;
        }

        internal static IEnumerator OnPointStart(IGameModeHandler gm)
        {
            Marked.Clear();
            foreach (Player player in PlayerManager.instance.players)
            {
                MarkMono mark = player != null ? player.GetComponent<MarkMono>() : null;
                if (mark != null)
                {
                    mark.Clear();
                }
            }
            yield break;
        }

        // Runs for each landed bullet: marks the target once per shooter and
        // target per point and tells everyone.
        internal static void OnBulletDamage(Player shooter, Player target)
        {
            int cards = ChaosCard.Count(shooter, Card);
            // No effect without the card, or on self, teammates or dead targets.
            if (cards == 0 || target == shooter || target.teamID == shooter.teamID || target.data.dead)
            {
                return;
            }
            // Packs both IDs into one number: shooter 2 and target 5 give 200005, which stays
            // unique while target IDs are below 100000.
            long key = (long)shooter.playerID * 100000 + target.playerID;
            // In the sandbox an expired mark may be set again.
            if (Marked.Contains(key))
            {
                MarkMono mark = target.GetComponent<MarkMono>();
                // Outside the sandbox a repeated pair always returns here; in the sandbox it
                // returns only while the mark is still active.
                if (!TestTools.InSandbox || (mark != null && mark.Active))
                {
                    return;
                }
            }
            Marked.Add(key);
            // With 2 cards the multiplier is 1 + 0.25 × 2 = 1.5.
            NetworkingManager.RPC(typeof(MarkedTarget), nameof(RPCA_Mark), target.playerID, 1f + DamageTaken * cards);
        }

        [UnboundRPC]
        private static void RPCA_Mark(int targetId, float multiplier)
        {
            Player player = PlayerManager.instance.players.Find(p => p.playerID == targetId);
            if (player != null)
            {
                // Marking again restarts the timer and replaces the multiplier, so the latest
                // marker's card count applies.
                player.gameObject.GetOrAddComponent<MarkMono>().Mark(MarkTime, multiplier);
                LanroRex.Log.LogInfo($"Marked Target: player {targetId} marked (x{multiplier:F2} damage taken)");
            }
        }

        // The damage taken multiplier; 1 when the player is not marked.
        internal static float DamageTakenFor(Player player)
        {
            MarkMono mark = player != null ? player.GetComponent<MarkMono>() : null;
            // An expired mark, or a dead or missing player, counts as unmarked.
            return mark != null && mark.Active ? mark.Multiplier : 1f;
        }
    }

    // The effect on a marked player: a red scope spinning around them for the duration.
    public class MarkMono : MonoBehaviour
    {
        private Player _player;
        [HideWhenVanished] private SpriteRenderer _sight;
        /// <summary>
        /// Seconds of mark remaining; this keeps falling below zero once the mark runs out.
        /// </summary>
        private float _left;
        /// <summary>
        /// Seconds since the last Mark call; it drives the sweep-in and the spin.
        /// </summary>
        private float _since;

        internal float Multiplier = 1f;
        internal bool Active => _left > 0f && _player != null && !_player.data.dead;

        private static readonly Color Red = new Color(1f, 0.15f, 0.12f);

        private void Awake()
        {
            _player = GetComponent<Player>();
            // The sprite is created once and hidden until a mark is set; OnDestroy removes it with
            // the component.
            _sight = Sprites.Create("Marked Target sight", CardArt.Sprite("scope"),
                transform.position, 1f, Red, 10);
            _sight.enabled = false;
        }

        private void OnDestroy()
        {
            if (_sight != null)
            {
                Destroy(_sight.gameObject);
            }
        }

        private void OnDisable()
        {
            if (_sight != null)
            {
                _sight.enabled = false;
            }
        }

        internal void Mark(float seconds, float multiplier)
        {
            _left = seconds;
            _since = 0f;
            Multiplier = multiplier;
        }

        internal void Clear()
        {
            // Only the timer is reset; the old multiplier stays but is unused while Active is
            // false.
            _left = 0f;
        }

        private void LateUpdate()
        {
            _left -= Time.deltaTime;
            _since += Time.deltaTime;
            bool shown = Active;
            _sight.enabled = shown;
            if (!shown)
            {
                return;
            }
            // Larger than the aura, with the scope sweeping in fast before
            // settling into a slow spin.
            float grow = Mathf.Clamp01(_since / 0.2f);
            // Ease-out over 0.2 s: grow 0.5 gives 1 − 0.25 = 0.75, so the scale is lerped from 1.8
            // to 1 at 0.75, which is 1.2. It settles at 1.35 aura diameters.
            float target = PlayerOverlay.Diameter(_player) * 1.35f * Mathf.Lerp(1.8f, 1f, 1f - (1f - grow) * (1f - grow));
            float size = _sight.sprite != null ? _sight.sprite.bounds.size.x : 1f;
            _sight.transform.position = transform.position;
            _sight.transform.rotation = Quaternion.Euler(0f, 0f, _since * 45f);
            _sight.transform.localScale = Vector3.one * target / size;
            // Steady, blinking in the last second of the mark.
            float pulse = _left < 1f ? (Mathf.Repeat(_left * 6f, 1f) < 0.5f ? 0.35f : 0.95f) : 0.95f;
            // Multiplying by grow also fades the scope in during the 0.2 s sweep.
            _sight.color = new Color(Red.r, Red.g, Red.b, pulse * grow);
            // Draw over the aura.
            PlayerOverlay.InFront(_sight, _player, 1);
        }
    }
}
