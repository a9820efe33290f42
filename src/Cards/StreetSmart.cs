/*
 * Turns an empty magazine into a thrown projectile. When a shot leaves the gun with no ammo,
 * OnShot starts StreetSmartMono's half-second wind-up, which shows an aiming line of dots on the
 * owner's machine. If the player is still alive when the wind-up ends, the owner broadcasts
 * RPCA_Throw with the start point, aim and damage, and every machine spawns its own MagProjectile
 * from those same values. Each projectile flies straight for up to Range units and stops at the
 * first wall or opponent. It deals damage only on the owner's machine, then drops and fades before
 * destroying itself.
 */
using System.Collections;
using Photon.Pun;
using Sonigon;
using UnboundLib;
using UnboundLib.Cards;
using UnboundLib.Networking;
using UnityEngine;
using LanroRex.Cards;
using LanroRex.Effects;

namespace LanroRex.Cards
{
    public class StreetSmart : ChaosCard
    {
        public static CardInfo Card;

        /// <summary>
        /// Seconds between the magazine emptying and the throw.
        /// </summary>
        public const float Windup = 0.5f;
        public const float DpsMultiplier = 1.0f;
        /// <summary>
        /// Units per second, and the maximum distance in units, for the thrown magazine.
        /// </summary>
        public const float Speed = 45f;
        public const float Range = 25f;

        protected override string GetTitle() => "Street Smart";
        protected override string GetDescription() =>
            "0.5s after your magazine runs empty, you throw it at your cursor. It hits the first enemy in its path.";
        protected override GameObject GetCardArt() => CardArt.Template<Art.StreetSmartArt>("Street Smart art");
        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Common;
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.DestructiveRed;
        protected override CardInfoStat[] CardStats() => new[]
        {
            Stat("Mag throw", "100% DPS", true),
            Stat("Reload time", "-25%", true),
        };

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
        {
            // Matches the card's -25% reload time line.
            gun.reloadTime = 3f / 4f;
        }

        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data,
            HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            player.gameObject.GetOrAddComponent<StreetSmartMono>();
        }

        public override void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data,
            HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            if (Count(player, Card) <= 1) Object.Destroy(player.GetComponent<StreetSmartMono>());
        }

        // Called after a shot: once the magazine is empty, the throw winds up.
        internal static void OnShot(Player player, Gun gun)
        {
            var mono = player.GetComponent<StreetSmartMono>();
            var gunAmmo = gun.GetComponentInChildren<GunAmmo>();
            // GamblersMag.CurrentAmmo reads the remaining rounds. Nothing happens while any
            // remain.
            if (mono != null && gunAmmo != null && GamblersMag.CurrentAmmo(gunAmmo) <= 0)
                mono.Wind();
        }
    }

    public class StreetSmartMono : MonoBehaviour
    {
        private const int Dots = 10;
        private const float LineLength = 9f;

        private Player _player;
        private bool _winding;
        private int _throws;

        private void Awake()
        {
            _player = GetComponent<Player>();
        }

        // One chain at a time.
        internal void Wind()
        {
            // Skips calls while a wind-up is running, if the player is dead, or on machines that
            // do not own the player.
            if (_winding || _player.data.dead || !_player.data.view.IsMine) return;
            StartCoroutine(WindUp());
        }

        private IEnumerator WindUp()
        {
            _winding = true;

            var dots = new System.Collections.Generic.List<SpriteRenderer>();
            for (int i = 0; i < Dots; i++)
                dots.Add(Sprites.Create("Street Smart aim", Sprites.Circle, transform.position, 0.22f, Color.white, 96));

            // The aim is re-read every frame, so the dots follow the cursor. The loop ends early
            // if the player dies.
            for (float t = 0f; t < StreetSmart.Windup && !_player.data.dead; t += Time.deltaTime)
            {
                float p = t / StreetSmart.Windup;
                Vector2 dir = Thrown.StraightAim(_player);
                for (int i = 0; i < Dots; i++)
                {
                    // Dots sit between 1.98 units (i = 0) and 9 units (i = 9) from the player.
                    float along = 1.2f + 7.8f * (i + 1) / Dots;
                    dots[i].transform.position = (Vector2)transform.position + dir * along;
                    // Over the wind-up, the green channel falls from 0.9 to 0.4 and alpha rises
                    // from 0.35 to 0.9, warming the dots toward orange.
                    dots[i].color = new Color(1f, 0.90f - 0.5f * p, 0.3f, 0.35f + 0.55f * p);
                    dots[i].transform.localScale = Vector3.one * (0.18f + 0.1f * p);
                }
                yield return null;
            }
            foreach (SpriteRenderer dot in dots)
            {
                Object.Destroy(dot.gameObject);
            }

            // A dead player doesn't throw.
            if (_player.data.dead) { _winding = false; yield break; }

            // Damage is one estimated DPS per copy, and at least one: a 40 DPS estimate with two
            // copies throws for 80.
            float damage = PlayerDps.Estimate(_player) * StreetSmart.DpsMultiplier
                           * Mathf.Max(1, ChaosCard.Count(_player, StreetSmart.Card));
            // The post-increment gives each throw a new ID, which every machine uses to pick the
            // spin direction.
            NetworkingManager.RPC(typeof(StreetSmartMono), nameof(RPCA_Throw),
                _player.playerID, _throws++, (Vector2)transform.position,
                Thrown.StraightAim(_player), damage);
            // Cleared only after sending, so shots fired during the wind-up cannot start a second
            // throw.
            _winding = false;
        }

        // ── The projectile, on every machine ──

        [UnboundRPC]
        private static void RPCA_Throw(int playerId, int throwId, Vector2 start, Vector2 dir, float damage)
        {
            // Runs on every machine. The throw is dropped if the owner is no longer in the player
            // list.
            Player owner = PlayerManager.instance.players.Find(p => p.playerID == playerId);
            if (owner == null) return;
            new GameObject("Street Smart magazine").AddComponent<MagProjectile>()
                .Init(owner, start, dir, damage, throwId);
        }
    }

    public class MagProjectile : MonoBehaviour
    {
        private const float Size = 0.8f;
        private const float Reach = 0.3f;

        private Player _owner;
        private Vector2 _dir;
        private float _damage;
        private float _travelled;
        private float _angle;
        private float _spin;
        private int _mask;
        private SpriteRenderer _picture;
        private bool _done;

        public void Init(Player owner, Vector2 start, Vector2 dir, float damage, int seed)
        {
            _owner = owner;
            _dir = dir;
            _damage = damage;
            _mask = Thrown.WallMask(owner);
            // Even throw IDs spin at +900 degrees per second and odd ones at -900, so consecutive
            // throws alternate.
            _spin = (seed % 2 == 0 ? 1f : -1f) * 900f;
            transform.position = start;
            Sprite sprite = CardArt.Sprite("magazine");
            _picture = Sprites.Create("Street Smart magazine picture", sprite, start, 1f, Color.white, 60);
            _picture.transform.SetParent(transform, true);
            // Scales the picture so its height is 0.8 units. Without a sprite, scale 1 is used.
            _picture.transform.localScale = Vector3.one * (sprite != null ? Size / sprite.bounds.size.y : 1f);
        }

        private void Update()
        {
            // After a stop, Fall moves the object and Update does nothing.
            if (_done) return;
            if (_owner == null) { Destroy(gameObject); return; }

            _angle += _spin * Time.deltaTime;
            _picture.transform.rotation = Quaternion.Euler(0f, 0f, _angle);

            Vector2 from = transform.position;
            // The last step is clipped to what remains of Range, so the total never goes past 25.
            // At 45 units/s and 0.02 s frames, that is 0.9 units per frame.
            float step = Mathf.Min(StreetSmart.Speed * Time.deltaTime, StreetSmart.Range - _travelled);
            Vector2 to = from + _dir * step;
            _travelled += step;

            Player target = Thrown.FirstOpponent(_owner, from, to, Reach, out Vector2 hit);
            // The wall check runs only up to the opponent's hit point, so an opponent behind a
            // wall is not hit.
            if (Thrown.HitsWall(from, target != null ? hit : to, _mask, out Vector2 wall))
            {
                transform.position = wall;
                Sounds.Play(Sounds.Punch, wall, 1.5f, 0.3f);
                Stop();
                return;
            }
            transform.position = target != null ? hit : to;

            if (target != null)
            {
                // Damaged on the owner's machine (authoritative); the target sees the hit.
                if (_owner.data.view.IsMine)
                {
                    LanroRex.Log.LogInfo($"Street Smart: player {_owner.playerID}'s magazine hit player " +
                        $"{target.playerID} for {_damage:F0}");
                    target.data.healthHandler.CallTakeDamage(_dir * _damage, hit, null, _owner, true);
                }
                Sounds.Play(Sounds.Punch, hit, 1.1f, 0.8f);
                Stop();
            }
            else if (_travelled >= StreetSmart.Range) Stop();
        }

        private void Stop()
        {
            _done = true;
            StartCoroutine(Fall());
        }

        // Lands a little behind the throw and flops — the magazine doesn't fly on in a straight line.
        private IEnumerator Fall()
        {
            // Bounces back against the throw direction and upward, pulled down by 30 units/s² of
            // gravity, fading out over half a second.
            Vector2 velocity = -_dir * 4f + Vector2.up * 6f;
            for (float t = 0f; t < 0.5f; t += Time.deltaTime)
            {
                velocity += Vector2.down * 30f * Time.deltaTime;
                transform.position += (Vector3)(velocity * Time.deltaTime);
                _angle += _spin * 0.3f * Time.deltaTime;
                _picture.transform.rotation = Quaternion.Euler(0f, 0f, _angle);
                _picture.color = new Color(1f, 1f, 1f, 1f - t / 0.5f);
                yield return null;
            }
            Destroy(gameObject);
        }
    }
}
