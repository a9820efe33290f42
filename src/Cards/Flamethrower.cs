/*
 * Defines the Flamethrower card plus a static burn system shared by every shooter. Each flame hit
 * passed to Ignite records a Burn entry and starts one coroutine if none is running. Every
 * BurnTick that coroutine drops expired entries. It sends one damage RPC per shooter-and-target
 * pair and one stack-count RPC per target, then stops when no burns remain. RangeOf, WidthOf and
 * BurnPerSecond derive the flame's reach, width and burn strength from the gun's stats.
 */
using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using UnboundLib;
using UnboundLib.GameModes;
using UnboundLib.Networking;
using UnityEngine;

namespace LanroRex.Cards
{
    // No bullets. Hold fire to spray a cone of flame. Unblockable. Every flame hit adds a
    // burn stack: 10% DPS per stack per second for 4s.
    public class Flamethrower : ChaosCard
    {
        public static CardInfo Card;

        public const float Tick = 0.15f;
        public const float BurnTick = 0.25f;
        public const float BaseRange = 10f;
        public const float MaxRange = 20f;
        public const float HitWidth = 0.8f;
        public const float WidthPerSize = 3f;
        public const float MaxWidth = 3f;
        public const float BurnShare = 0.1f;

        public const float BurnTime = 4f;
        public static readonly Color Fire = new Color(1f, 0.55f, 0.1f);

        // Who is burned by which shooter, and for how much per second.
        private class Burn
        {
            public Player Shooter;
            public Player Target;
            public float PerSecond;
            public float Until;
        }

        /// <summary>
        /// Each hit adds its own entry, so the number of live entries on a target is its burn stack
        /// count, and each entry expires on its own.
        /// </summary>
        private static readonly List<Burn> Burns = new List<Burn>();
        /// <summary>
        /// This flag ensures only one BurnWhileLit coroutine runs at a time.
        /// </summary>
        private static bool _burning;

        internal const float SameTick = 0.1f;

        protected override string GetTitle() => "Flamethrower";

        protected override string GetDescription() => "Your gun is a flamethrower. Hold fire to spray flames. Unblockable. Burns stack.";

        protected override GameObject GetCardArt() => CardArt.Template<Art.FlamethrowerArt>("Flamethrower art");

        protected override CardInfo.Rarity GetRarity() => ChaosCard.ModdedRarity("Epic", CardInfo.Rarity.Rare);

        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.FirepowerYellow;

        protected override CardInfoStat[] CardStats() => new []
        {
            Stat("Burn stack", "10% DPS/s"),
            Stat("Damage", "+25%"),
            Stat("Bullet speed", "+60%"),
            Stat("Ammo", "+8"),
            Stat("Speed", "+25%"),
            Stat("Range", "Short", positive: false),
        };

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
        {
            gun.damage = 1.25f;
            gun.projectileSpeed = 1.6f;
            gun.ammo = 8;
            statModifiers.movementSpeed = 1.25f;
        }

        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            player.gameObject.GetOrAddComponent<FlamethrowerMono>();
            player.gameObject.GetOrAddComponent<FlamethrowerLook>();
        }

        public override void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            if (ChaosCard.Count(player, Card) <= 1)
            {
                Destroy(player.GetComponent<FlamethrowerMono>());
                Destroy(player.GetComponent<FlamethrowerLook>());
            }
        }

        // A Flamethrower that is also a Ninja or Kamehameha belongs to that card.
        internal static FlamethrowerMono Of(Gun gun)
        {
            Player player = gun != null ? gun.player : null;
            // Null is returned for players holding Ninja or Kamehameha, so those cards drive the
            // gun instead.
            if (player == null || ChaosCard.Count(player, Ninja.Card) > 0 || ChaosCard.Count(player, Kamehameha.Card) > 0)
            {
                return null;
            }
            return player.GetComponent<FlamethrowerMono>();
        }

        internal static float RangeOf(Gun gun)
        {
            // Range is BaseRange times the square root of projectile speed, clamped. Speed 1 gives
            // 10, speed 1.6 gives about 12.6 and speed 4 or more gives 20.
            return Mathf.Clamp(BaseRange * Mathf.Sqrt(Mathf.Max(0f, gun.projectileSpeed)), BaseRange, MaxRange);
        }

        internal static float WidthOf(Gun gun)
        {
            // Width grows by WidthPerSize per unit of bullet size and is clamped. Size 0.5 gives
            // 2.3, and anything above about 0.73 gives the 3 cap.
            return Mathf.Clamp(HitWidth + Mathf.Max(0f, gun.size) * WidthPerSize, HitWidth, MaxWidth);
        }

        internal static float BurnPerSecond(Gun gun)
        {
            // With damage 1 and multiplier 1, dps is 55 / 0.15, about 366.7, so each stack burns
            // about 36.7 per second.
            float dps = 55f * gun.damage * gun.bulletDamageMultiplier / Tick;
            return dps * BurnShare;
        }

        // A new exchange starts with a clean slate.
        internal static IEnumerator OnPointStart(IGameModeHandler gm)
        {
            // Clearing the list makes a running coroutine find nothing on its next tick and end.
            Burns.Clear();
            yield break;
        }

        // A hit from the flamethrower.
        internal static void Ignite(Player shooter, Player target, Gun gun)
        {
            // A burn lasts BurnTime seconds from this hit.
            Burns.Add(new Burn { Shooter = shooter, Target = target, PerSecond = BurnPerSecond(gun), Until = Time.time + BurnTime });
            if (!_burning)
            {
                _burning = true;
                LanroRex.Instance.StartCoroutine(BurnWhileLit());
            }
        }

        private static IEnumerator BurnWhileLit()
        {
            WaitForSeconds wait = new WaitForSeconds(BurnTick);
            // The loop waits before each tick, so the first burn damage lands one BurnTick after
            // the first hit.
            while (Burns.Count > 0)
            {
                yield return wait;
                float now = Time.time;
                // The 0.01 slack lets a burn whose end falls on a tick boundary still deal that
                // final tick.
                Burns.RemoveAll(b => b.Target == null || b.Shooter == null || b.Target.data.dead || now > b.Until + 0.01f);

                // Sum this tick's damage per shooter and target, and count the stacks on each target.
                Dictionary<(Player, Player), float> hits = new Dictionary<(Player, Player), float>();
                Dictionary<Player, int> stacks = new Dictionary<Player, int>();
                foreach (Burn burn in Burns)
                {
                    hits.TryGetValue((burn.Shooter, burn.Target), out float dealt);
                    // Each tick deals a quarter of PerSecond, for example about 9.2 from 36.7.
                    // Entries from the same shooter on the same target add up into one hit.
                    hits[(burn.Shooter, burn.Target)] = dealt + burn.PerSecond * BurnTick;
                    stacks.TryGetValue(burn.Target, out int count);
                    stacks[burn.Target] = count + 1;
                }

                foreach (var pair in hits)
                {
                    Player shooter = pair.Key.Item1;
                    Player target = pair.Key.Item2;
                    // Damage counts for the shooter.
                    target.data.view.RPC("RPCA_SendTakeDamage", RpcTarget.All, Vector2.down * pair.Value, (Vector2)target.transform.position, true, shooter.playerID);
                }
                foreach (KeyValuePair<Player, int> burning in stacks)
                {
                    // Every client learns each target's current stack count, so burn visuals
                    // match.
                    NetworkingManager.RPC(typeof(Flamethrower), nameof(RPCA_Burning), burning.Key.playerID, burning.Value);
                }
            }
            // Clearing the flag lets the next Ignite start a fresh coroutine.
            _burning = false;
        }

        [UnboundRPC]
        private static void RPCA_Burning(int playerId, int stacks)
        {
            Player player = PlayerManager.instance.players.Find(p => p.playerID == playerId);
            if (player != null && !player.data.dead)
            {
                // Dead players get no burn effect. Otherwise the effect is added if missing and
                // given the current stack count.
                player.gameObject.GetOrAddComponent<BurnEffect>().Keep(stacks);
            }
        }
    }
}
