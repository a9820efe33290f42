using System.Collections;
using System.Collections.Generic;
using InControl;
using UnboundLib;
using UnboundLib.Networking;
using UnboundLib.GameModes;
using UnityEngine;

namespace LanroRex.Cards
{
    /// <summary>
    /// Boomerang!: every 4 seconds you may throw a boomerang. It flies where you are
    /// pointing — your cursor, or the right stick — and comes back. It deals 40% of your
    /// DPS going out and 80% coming back.
    /// </summary>
    public class Boomerang : ChaosCard
    {
        public static CardInfo Card;

        /// <summary>Seconds between throws.</summary>
        public const float Cooldown = 4f;

        /// <summary>Damage share while flying away, with the round's DPS.</summary>
        public const float OutShare = 0.4f;

        /// <summary>Damage share while coming back, with the round's DPS.</summary>
        public const float BackShare = 0.8f;

        /// <summary>Seconds to wait after catching it.</summary>
        public const float CatchCooldown = 0.5f;

        /// <summary>Units per second, out.</summary>
        public const float OutSpeed = 26f;

        /// <summary>Units per second, back.</summary>
        public const float BackSpeed = 30f;

        /// <summary>Seconds spent braking to a stop at the far end.</summary>
        public const float BrakeTime = 0.35f;

        /// <summary>Seconds spent speeding back up to the return speed.</summary>
        public const float AccelTime = 0.45f;

        /// <summary>Units travelled before turning back.</summary>
        public const float Range = 30f;

        /// <summary>Degrees per second, coming back.</summary>
        public const float TurnRate = 270f;

        /// <summary>Distance the cursor must be from the player for the aim to follow it.</summary>
        public const float SteerDeadZone = 1.5f;

        /// <summary>Reference size of the boomerang.</summary>
        public const float Size = 2f;

        /// <summary>Catch radius.</summary>
        public const float HitRadius = 1.1f;

        /// <summary>Degrees per second the model spins while flying.</summary>
        public const float SpinSpeed = 1080f;

        protected override string GetTitle() => "Boomerang!";
        protected override string GetDescription() =>
            "Throw a boomerang you steer with your cursor. Catch it to throw again. If a wall breaks it, wait 4s.";
        protected override GameObject GetCardArt() => CardArt.Template<Art.BoomerangArt>("Boomerang art");
        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Uncommon;
        protected override CardThemeColor.CardThemeColorType GetTheme() =>
            CardThemeColor.CardThemeColorType.FirepowerYellow;
        protected override CardInfoStat[] CardStats()
        {
            return new CardInfoStat[]
            {
                Stat("Going out", "40% DPS", positive: true),
                Stat("Coming back", "80% DPS", positive: true),
                Stat("Damage", "+35%", positive: true),
                Stat("ATKSPD", "-20%", positive: false),
            };
        }

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
        {
            gun.damage = 1.35f;
            gun.attackSpeed = 1.2f;
        }

        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            player.gameObject.GetOrAddComponent<BoomerangMono>();
        }

        public override void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            if (ChaosCard.Count(player, Card) <= 1)
            {
                Object.Destroy(player.GetComponent<BoomerangMono>());
            }
        }

        internal static IEnumerator OnPointStart(IGameModeHandler gm)
        {
            // Cleared before Restart, so no flight from the last point survives into this one.
            BoomerangFlight.ClearAll();
            foreach (var p in PlayerManager.instance.players)
            {
                var mono = p != null ? p.GetComponent<BoomerangMono>() : null;
                if (mono != null)
                {
                    mono.Restart();
                }
            }
            yield break;
        }
    }

    public class BoomerangMono : MonoBehaviour
    {
        private Player _player;
        private int _thrown;
        private string _inAir;
        /// <summary>
        /// The first throw waits a full cooldown.
        /// </summary>
        private float _wait = Boomerang.Cooldown;
        private float _sinceThrow;
        private readonly List<SpriteRenderer> _dots = new List<SpriteRenderer>();

        /// <summary>Dots along the aim line.</summary>
        private const int Dots = 10;

        /// <summary>Seconds before the throw during which the aim line shows.</summary>
        private const float Telegraph = 0.5f;

        /// <summary>Distance from the player to the last dot.</summary>
        private const float LineLength = 9f;

        private void Awake()
        {
            _player = GetComponent<Player>();
        }

        private void OnDestroy()
        {
            foreach (var dot in _dots)
            {
                if (dot != null)
                {
                    Object.Destroy(dot.gameObject);
                }
            }
        }

        private void OnDisable()
        {
            ShowDots(false, Vector2.zero, 0f);
        }

        /// <summary>A line of fading dots along the flight direction.</summary>
        private void ShowDots(bool show, Vector2 dir, float k)
        {
            if (show && _dots.Count == 0)
            {
                for (var i = 0; i < Dots; i++)
                {
                    _dots.Add(Sprites.Create("Boomerang aim", Sprites.Circle, transform.position, 0.22f, Color.white, 96));
                }
            }

            for (var i = 0; i < _dots.Count; i++)
            {
                var dot = _dots[i];
                if (dot == null)
                {
                    continue;
                }
                dot.enabled = show;
                if (!show)
                {
                    continue;
                }

                // Dots run from 1.98 units (i = 0) to 9 units (i = 9, which is LineLength).
                var along = 1.2f + 7.8f * (i + 1) / Dots;
                dot.transform.position = (Vector2)transform.position + dir * along;
                // As k goes from 0 to 1, alpha rises from 0.35 to 0.9 and green falls from 0.9 to
                // 0.4.
                dot.color = new Color(1f, 0.9f - 0.5f * k, 0.3f, 0.35f + 0.55f * k);
                dot.transform.localScale = Vector3.one * (0.18f + 0.1f * k);
            }
        }

        private void LateUpdate()
        {
            var stats = _player.data;
            // Only the owning client shows the line, under the same conditions that gate the throw
            // in Update.
            var telegraphing = stats.view.IsMine
                && _inAir == null
                && _wait <= Telegraph
                && !stats.dead
                && stats.isPlaying
                && !stats.isSilenced
                && !Chicken.IsChicken(_player);

            var dir = telegraphing ? Steer(_player, transform.position, Vector2.right) : Vector2.zero;
            // k goes from 0 at 0.5 s left to 1 at the throw.
            ShowDots(telegraphing, dir, telegraphing ? 1f - Mathf.Clamp01(_wait / Telegraph) : 0f);
        }

        /// <summary>New point: no boomerang in the air, full cooldown.</summary>
        internal void Restart()
        {
            _wait = Boomerang.Cooldown;
            _inAir = null;
        }

        /// <summary>Caught ends the flight; a wall break starts the full cooldown.</summary>
        internal void Ended(bool broken)
        {
            _inAir = null;
            // A catch waits 0.5 s; a wall break waits the full 4 s.
            _wait = broken ? Boomerang.Cooldown : Boomerang.CatchCooldown;
        }

        private void Update()
        {
            var stats = _player.data;
            // Only the owner decides throws. Other clients learn of them through the RPC.
            if (!stats.view.IsMine)
            {
                return;
            }

            if (_inAir != null)
            {
                _sinceThrow += Time.deltaTime;
                // A missing flight counts as broken only after the first second since the throw.
                if (BoomerangFlight.InAir(_inAir) || _sinceThrow < 1f)
                {
                    return;
                }
                // Falls through, so the countdown starts this same frame.
                Ended(broken: true);
            }

            // The cooldown only counts down while nothing is in the air.
            _wait -= Time.deltaTime;
            if (_wait > 0f || stats.dead || !stats.isPlaying || stats.isSilenced || Chicken.IsChicken(_player))
            {
                return;
            }

            _wait = Boomerang.Cooldown;
            var origin = (Vector2)transform.position;
            var heading = Steer(_player, origin, Vector2.right);
            // DPS is estimated once and sent with the throw, so every client uses the same value.
            var dps = PlayerDps.Estimate(_player);

            // The id rises with each throw, so "playerID:id" names one flight per player.
            var id = _thrown++;
            _inAir = $"{_player.playerID}:{id}";
            _sinceThrow = 0f;
            NetworkingManager.RPC(typeof(BoomerangFlight), "RPCA_Throw",
                _player.playerID, id, origin, heading, dps);
        }

        internal static Vector2 Steer(Player player, Vector2 at, Vector2 heading)
        {
            var stats = player.data;
            // Keyboard and mouse leaves playerActions.Device null; aim at the cursor then.
            if (stats.playerActions == null || stats.playerActions.Device == null)
            {
                var cursor = BatSwarmMono.CursorOnPlane();
                var toCursor = cursor - at;
                // A cursor inside the dead zone keeps the fallback heading.
                return toCursor.magnitude > Boomerang.SteerDeadZone ? toCursor.normalized : heading;
            }
            // A stick below a length of 0.1 (sqrMagnitude 0.01) keeps the fallback heading.
            return stats.aimDirection.sqrMagnitude > 0.01f ? (Vector2)stats.aimDirection.normalized : heading;
        }
    }
}
