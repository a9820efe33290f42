/*
 * Card that halves damage from the first bullets each fight. Each player with the card gets a
 * VestMono holding Hits plates per copy. OnBulletHit halves an incoming bullet's damage while
 * plates remain and spends one, mirroring that spend to other machines by RPC when online.
 * VestMono draws the vest over the player, shows a cracked sprite on the last plate, pulses on
 * each hit and throws the vest off when empty. OnPointStart refills the plates each point from the
 * current copy count.
 */
using System.Collections;
using Photon.Pun;
using UnityEngine;
using UnboundLib;
using UnboundLib.Cards;
using UnboundLib.GameModes;
using UnboundLib.Networking;

namespace LanroRex.Cards
{
    // A vest worn over the body: the first two bullets that hit the player each fight deal
    // half damage, then it falls off and the bullets land in full.
    public class BulletproofVest : ChaosCard
    {
        public static CardInfo Card;

        /// <summary>
        /// Plates per copy; Refill multiplies this by the copy count.
        /// </summary>
        public const int Hits = 2;
        /// <summary>
        /// Multiplier on damage while a plate is left, so 40 damage becomes 20.
        /// </summary>
        public const float DamageTaken = 0.5f;

        protected override string GetTitle() => "Bulletproof Vest";
        protected override string GetDescription() => $"The first {Hits} bullets that hit you each fight deal half damage.";
        protected override GameObject GetCardArt() => CardArt.Template<Art.BulletproofVestArt>("Bulletproof Vest art");
        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Common;
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.DefensiveBlue;

        protected override CardInfoStat[] CardStats() => new[]
        {
            Stat("First 2 hits", "-50% dmg"),
            Stat("HP", "+30%"),
        };

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats,
            CharacterStatModifiers statModifiers)
        {
            // A multiplier, shown as +30% HP.
            statModifiers.health = 1.3f;
        }

        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data,
            HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            // Refilling here raises the plates to the new total at once; a second copy brings them
            // to four.
            player.gameObject.GetOrAddComponent<VestMono>().Refill(ChaosCard.Count(player, Card));
        }

        public override void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data,
            HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            // The component is destroyed only when Count reports one copy or fewer.
            if (ChaosCard.Count(player, Card) <= 1)
            {
                var mono = player.GetComponent<VestMono>();
                if (mono != null) Object.Destroy(mono);
            }
        }

        /// <summary>
        /// Every vest in the scene is refilled from its player's current copy count, so plates
        /// spent in the last fight come back.
        /// </summary>
        internal static IEnumerator OnPointStart(IGameModeHandler gm)
        {
            foreach (var mono in Object.FindObjectsOfType<VestMono>())
                mono.Refill(ChaosCard.Count(mono.GetComponent<Player>(), Card));
            yield break;
        }

        // Called for every hit before damage is applied.
        internal static void OnBulletHit(Player victim, ref Vector2 damage)
        {
            // Players without a vest, or with no plates left, take the damage unchanged.
            var vest = victim != null ? victim.GetComponent<VestMono>() : null;
            if (vest == null || vest.Left <= 0) return;

            // Halves both components of the damage vector.
            damage *= DamageTaken;
            vest.Use();
            // Use runs locally first. Other machines are then told to spend their own plate, so
            // every Left count stays in step.
            if (Effects.PlayerOverlay.Online) NetworkingManager.RPC_Others(typeof(BulletproofVest), nameof(RPCA_Used), victim.playerID);
        }

        [UnboundRPC]
        private static void RPCA_Used(int playerId)
        {
            // Looks the player up by ID; a missing player or vest is ignored.
            var player = PlayerManager.instance.players.Find(p => p.playerID == playerId);
            var vest = player != null ? player.GetComponent<VestMono>() : null;
            if (vest != null) vest.Use();
        }
    }

    /// <summary>
    /// Per-player vest state and visual. Left counts plates, Use spends one, and LateUpdate draws
    /// the vest sprite over the player each frame.
    /// </summary>
    public class VestMono : MonoBehaviour
    {
        // Plates left this fight.
        internal int Left;
        private Player _player;
        /// <summary>
        /// Last frame's death state, used to spot a respawn.
        /// </summary>
        private bool _wasDead;
        [HideWhenVanished] private SpriteRenderer _vest;
        private Sprite _whole, _cracked;
        /// <summary>
        /// Set to 1 on each hit and decayed to 0 in LateUpdate, driving a brief swell and warm
        /// tint.
        /// </summary>
        private float _hitPulse;

        private void Awake()
        {
            _player = GetComponent<Player>();
            _whole = CardArt.Sprite("vest_on");
            _cracked = CardArt.Sprite("vest_cracked");
            // Not parented to the player. LateUpdate moves and scales it every frame, and
            // OnDestroy removes it.
            _vest = Sprites.Create("Bulletproof Vest", _whole, transform.position, 1f,
                Color.white, order: 10);
        }

        private void OnDestroy()
        {
            if (_vest != null) Destroy(_vest.gameObject);
        }

        internal void Refill(int copies)
        {
            // Gives at least one copy's worth: zero copies still give 2 plates, and three copies
            // give 6.
            Left = Cards.BulletproofVest.Hits * Mathf.Max(1, copies);
        }

        internal void Use()
        {
            // Calls after the last plate, local or by RPC, do nothing, so Left never goes below
            // zero.
            if (Left <= 0) return;
            Left--;
            LanroRex.Log.LogInfo($"Bulletproof Vest: player {_player.playerID} stopped a " +
                $"bullet, {Left} plates left");
            // The last plate sounds lower.
            Sounds.Play(Sounds.Punch, transform.position, Left == 0 ? 0.7f : 1.4f, 0.5f);
            _hitPulse = 1f;
            // Only the step down to zero starts the falling animation.
            if (Left == 0) LanroRex.Instance.StartCoroutine(FallOff(_player, _cracked));
        }

        private void LateUpdate()
        {
            bool dead = _player.data.dead;
            // In the sandbox the vest is restored when the player respawns.
            if (_wasDead && !dead && TestTools.InSandbox) Refill(ChaosCard.Count(_player, Cards.BulletproofVest.Card));
            _wasDead = dead;
            // Hidden when empty or dead, and the early return skips positioning while hidden.
            bool show = Left > 0 && !dead;
            _vest.enabled = show;
            if (!show) return;

            // The cracked sprite shows only with exactly one plate left, so with four plates the
            // vest stays whole until three are spent.
            _vest.sprite = Left == 1 ? _cracked : _whole;
            // Decays at 5 per second, so a pulse lasts 0.2 seconds. At its peak the vest is 8%
            // larger and tinted orange.
            _hitPulse = Mathf.MoveTowards(_hitPulse, 0f, Time.deltaTime * 5f);
            float size = Effects.PlayerOverlay.Diameter(_player) * (1f + 0.08f * _hitPulse);
            float native = _vest.sprite != null ? _vest.sprite.bounds.size.x : 1f;
            _vest.transform.position = transform.position;
            // Dividing by the sprite's native width makes the vest as wide as the player's overlay
            // diameter.
            _vest.transform.localScale = Vector3.one * size / native;
            _vest.color = Color.Lerp(Color.white, new Color(1f, 0.85f, 0.6f), _hitPulse);
            Effects.PlayerOverlay.InFront(_vest, _player);
        }

        private static IEnumerator FallOff(Player player, Sprite sprite)
        {
            // Drawn at order 95, above the worn vest. It runs on the mod instance, so it finishes
            // even after the VestMono is gone.
            var sr = Sprites.Create("Bulletproof Vest falling", sprite,
                player.transform.position, 1f, Color.white, order: 95);
            Effects.PlayerOverlay.InFront(sr, player);
            float size = Effects.PlayerOverlay.Diameter(player) / (sprite != null ? sprite.bounds.size.x : 1f);
            var start = player.transform.position;
            // Either side may be chosen on each machine: the fall is cosmetic.
            float side = UnityEngine.Random.value < 0.5f ? -1f : 1f;

            for (float t = 0f; t < 0.6f && sr != null; t += Time.deltaTime)
            {
                float k = t / 0.6f;
                // A short arc: y rises to about 0.09 at k=0.15, then falls to -2.8 by the end,
                // while x drifts 0.6 toward the chosen side.
                sr.transform.position = start + new Vector3(side * 0.6f * k, 1.2f * k - 4f * k * k, 0f);
                // Turns up to 70 degrees, clockwise when falling right and counter-clockwise when
                // falling left.
                sr.transform.rotation = Quaternion.Euler(0f, 0f, -side * 70f * k);
                sr.transform.localScale = Vector3.one * size;
                // Alpha falls as 1-k², so the vest stays mostly visible early on and fades fast at
                // the end.
                sr.color = new Color(1f, 1f, 1f, 1f - k * k);
                yield return null;
            }
            if (sr != null) Object.Destroy(sr.gameObject);
        }
    }
}
