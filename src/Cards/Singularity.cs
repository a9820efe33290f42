/*
 * Grants stats and, on block, opens a black hole at the blocker's cursor. Singularity adds a
 * SingularityMono to the player, which listens for the block action. On the owner's client it
 * enforces a cooldown that halves with each extra copy, then broadcasts the cursor point. Each
 * client then creates its own SingularityHole for that player and point, and OnPointEnd removes
 * every hole when a point ends. PullFactor turns a player's max health into a pull scale.
 */
using System.Collections;
using LanroRex.Art;
using UnboundLib;
using UnboundLib.GameModes;
using UnboundLib.Networking;
using UnityEngine;

namespace LanroRex.Cards
{
    // Not offered in the normal draw; only handed out as a secret combo.
    public class Singularity : ChaosCard
    {
        public static CardInfo Card;

        public const float Cooldown = 8f;
        public const float Warning = 1.5f;
        public const float Duration = 4f;
        public const float PullRadius = 10f;
        public const float CoreRadius = 1.5f;

        public const float PlayerPullEdge = 15000f;
        public const float PlayerPullCore = 60000f;
        public const float MinPull = 0.35f;
        public const float BulletPullEdge = 800f;
        public const float BulletPullCore = 5000f;
        public const float ObjectPullEdge = 60f;
        public const float ObjectPullCore = 300f;

        public static readonly Color Purple = new Color(0.55f, 0.2f, 0.9f);

        // Each time you double your max HP the hole pulls on you with four fifths as much force.
        public static readonly float BaseMass = 100f * Mathf.Pow(1.2f, 0.8f);
        /// <summary>
        /// Equals −log2(0.8), about 0.322, so 2 to the power of −0.322 is 0.8: each doubling of
        /// health multiplies the pull factor by 0.8.
        /// </summary>
        public static readonly float PullExponent = -Mathf.Log(0.8f, 2f);

        /// <summary>
        /// Health is floored at 1 and the result at MinPull. 100 HP gives 1, 200 gives 0.8, 400
        /// gives 0.64, 50 gives 1.25, and about 2600 HP or more gives 0.35.
        /// </summary>
        internal static float PullFactor(float maxHealth) =>
            Mathf.Max(MinPull, Mathf.Pow(Mathf.Max(1f, maxHealth) / 100f, -PullExponent));

        /// <summary>
        /// One copy gives 8 seconds, two give 4 and three give 2; zero copies also give 8.
        /// </summary>
        internal static float CooldownFor(Player player) =>
            Cooldown * Mathf.Pow(0.5f, Mathf.Max(0, Count(player, Card) - 1));

        protected override string GetTitle() => "Singularity";

        protected override string GetDescription() =>
            "Secret combo! Block: a black hole opens at your cursor after 1.5s, for 4s.\n" +
            "It pulls everyone and every bullet in. The center kills. Hits you too.";

        protected override GameObject GetCardArt() => CardArt.Template<SingularityArt>("Singularity art");

        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Rare;

        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.EvilPurple;

        public override bool GetEnabled() => false;

        protected override CardInfoStat[] CardStats() => new[]
        {
            Stat("Damage", "+40%", true), Stat("HP", "+40%", true),
            Stat("Block CD", "-20%", true), Stat("Cooldown", "8s", false),
        };

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers, Block block)
        {
            gun.damage = 1.4f;
            statModifiers.health = 1.4f;
            block.cdMultiplier = 0.8f;
        }

        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            player.gameObject.GetOrAddComponent<SingularityMono>();
        }

        public override void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            if (Count(player, Card) <= 1)
            {
                Destroy(player.GetComponent<SingularityMono>());
            }
        }

        /// <summary>
        /// Coroutine that destroys every hole at once and finishes without waiting a frame.
        /// </summary>
        internal static IEnumerator OnPointEnd(IGameModeHandler gm)
        {
            foreach (SingularityHole hole in Object.FindObjectsOfType<SingularityHole>())
            {
                Destroy(hole.gameObject);
            }
            yield break;
        }
    }

    public class SingularityMono : MonoBehaviour
    {
        private Player _player;
        /// <summary>
        /// Zero until the first block, so the first block is never held back by the cooldown.
        /// </summary>
        private float _readyAt;

        private void Start()
        {
            _player = GetComponent<Player>();
            // Subscribed in Start and removed in OnDestroy; the null check there covers a
            // component destroyed before Start ran.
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
            // Only the owner's client opens a hole, and only while alive and off cooldown.
            if (!_player.data.view.IsMine || _player.data.dead || Time.time < _readyAt)
            {
                return;
            }

            // The cooldown is stored before the RPC goes out, and the cursor point is read here,
            // so every client uses the owner's cursor point.
            _readyAt = Time.time + Singularity.CooldownFor(_player);
            NetworkingManager.RPC(typeof(SingularityMono), nameof(RPCA_Open),
                _player.playerID, BatSwarmMono.CursorOnPlane());
        }

        [UnboundRPC]
        private static void RPCA_Open(int playerId, Vector2 at)
        {
            // Each receiving client looks the player up by ID; an unknown ID opens nothing.
            Player player = PlayerManager.instance.players.Find(p => p.playerID == playerId);
            if (player == null)
            {
                return;
            }

            // A plain local GameObject, not a network object, is created on each client that
            // receives the RPC.
            GameObject holder = new GameObject("Singularity");
            holder.AddComponent<SingularityHole>().Init(player, at);
        }
    }
}
