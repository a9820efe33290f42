/*
 * Tracks a per-fight hit streak for each holder in OneMoreMono. At the start of each point every
 * mono restarts and advances its fight number. OnShot boosts the first shot of a fight and any
 * bullets fired in the same frame. Each boosted bullet carries a OneMoreBullet that reports on
 * destroy. When the last pending report arrives, a hit rearms the next shot and a miss breaks the
 * streak, after which every shot takes MissPenalty. RPCs tint the boosted bullets gold on all
 * clients and show streak or miss popups.
 */
using System.Collections;
using System.Collections.Generic;
using LanroRex.Art;
using UnboundLib;
using UnityEngine;
using UnboundLib.Networking;

namespace LanroRex.Cards
{
    public class OneMore : ChaosCard
    {
        public static CardInfo Card;
        public static readonly Color Gold = new Color(1f, 0.8f, 0.2f);
        /// <summary>
        /// Applied once per copy: two copies make a boosted shot deal 1 + 1 × 2 = 3 times damage.
        /// </summary>
        public const float Bonus = 1f;
        public const float MissPenalty = 0.9f;

        protected override string GetTitle() { return "One More..."; }
        protected override string GetDescription()
        {
            return "Your first bullet each fight deals +100% damage. Each time a boosted bullet hits, your next bullet is boosted too. When one misses, the bonus stops and you deal 10% less damage until the next fight.";
        }
        protected override GameObject GetCardArt() { return CardArt.Template<OneMoreArt>("One More art"); }
        protected override CardInfo.Rarity GetRarity() { return CardInfo.Rarity.Common; }
        protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.FirepowerYellow; }

        protected override CardInfoStat[] CardStats()
        {
            return new[] { Stat("Hit streak", "+100% dmg", good: true), Stat("After a miss", "-10% dmg") };
        }

        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            player.gameObject.GetOrAddComponent<OneMoreMono>();
        }

        public override void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            if (Count(player, Card) <= 1)
            {
                Destroy(player.GetComponent<OneMoreMono>());
            }
        }

        internal static IEnumerator OnPointStart(UnboundLib.GameModes.IGameModeHandler gm)
        {
            foreach (OneMoreMono mono in FindObjectsOfType<OneMoreMono>())
            {
                mono.Restart();
            }
            yield break;
        }

        internal static void OnShot(Player player, GameObject bullet, ProjectileHit hit)
        {
            OneMoreMono mono = player.GetComponent<OneMoreMono>();
            if (mono != null)
            {
                mono.OnShot(bullet, hit);
            }
        }

        [UnboundRPC]
        private static void RPCA_Gold(float seed)
        {
            foreach (Effects.BulletSeed bullet in FindObjectsOfType<Effects.BulletSeed>())
            {
                // The shared seed picks out the same bullet on each client.
                if (bullet.Seed == seed)
                {
                    BulletLook.Paint(bullet.gameObject, Gold);
                    BulletLook.Scale(bullet.gameObject, 1.3f);
                }
            }
        }

        internal static void Gold_(float seed)
        {
            NetworkingManager.RPC(typeof(OneMore), nameof(RPCA_Gold), seed);
        }

        internal static void Popup(Player player, int streak)
        {
            NetworkingManager.RPC(typeof(OneMore), nameof(RPCA_Popup), player.playerID, streak);
        }

        [UnboundRPC]
        private static void RPCA_Popup(int playerId, int streak)
        {
            Player player = PlayerManager.instance.players.Find(p => p.playerID == playerId);
            if (player != null)
            {
                LanroRex.Instance.StartCoroutine(Pop(player, streak));
            }
        }

        private static IEnumerator Pop(Player player, int streak)
        {
            // A streak of -1 marks a miss; a streak of 1 shows "x2".
            string label = streak < 0 ? Loc.T("Missed!") : string.Format("x{0}", streak + 1);
            Color color = streak < 0 ? new Color(0.7f, 0.7f, 0.75f) : Gold;
            TextMesh text = WorldText.Create("One More text", label, player.transform.position, color, 0.11f);
            for (float t = 0; t < 0.9f && text != null && player != null; t += Time.deltaTime)
            {
                float f = t / 0.9f;
                // Starts above the head in proportion to the player's scale and rises 0.6 units
                // over 0.9 s.
                text.transform.position = player.transform.position + Vector3.up * (1.6f * player.transform.localScale.y + 0.8f + 0.6f * f);
                // Scales up to 1 over 0.12 s, plus a quickly fading wobble.
                text.transform.localScale = Vector3.one * (Mathf.Clamp01(t / 0.12f) + 0.3f * Mathf.Exp(-8f * t) * Mathf.Sin(25f * t));
                text.color = new Color(color.r, color.g, color.b, 1f - Mathf.Clamp01((f - 0.6f) / 0.4f));
                yield return null;
            }
            if (text != null)
            {
                Destroy(text.gameObject);
            }
        }
    }

    /// <summary>One More tracking: the hit streak of a player across shots.</summary>
    public class OneMoreMono : MonoBehaviour
    {
        private Player _player;
        /// <summary>
        /// Advanced by Restart; bullets tagged with an older value are ignored.
        /// </summary>
        private int _fight;
        /// <summary>
        /// Frame of the current boosted volley, used to boost other bullets fired in that same
        /// frame.
        /// </summary>
        private int _shotFrame = -1;
        private int _streak;
        /// <summary>
        /// Boosted bullets not yet reported.
        /// </summary>
        private int _pending;
        /// <summary>
        /// When true, the next shot starts a boosted volley.
        /// </summary>
        private bool _armed = true;
        private bool _broken;
        private bool _shotHit;
        private bool _wasDead;

        private void Awake()
        {
            _player = GetComponent<Player>();
        }

        internal void Restart()
        {
            _fight++;
            _streak = 0;
            _pending = 0;
            _armed = true;
            _broken = false;
            _shotHit = false;
            _shotFrame = -1;
        }

        private void Update()
        {
            bool dead = _player.data.dead;
            // In the sandbox, respawning starts a new streak.
            if (_wasDead && !dead && TestTools.InSandbox)
            {
                Restart();
            }
            _wasDead = dead;
        }

        internal void OnShot(GameObject bullet, ProjectileHit hit)
        {
            if (_broken)
            {
                // Once broken, every shot is cut to 90% until the next Restart.
                hit.damage *= OneMore.MissPenalty;
                return;
            }
            // Bullets fired in the boosted volley's frame, such as a spread, are boosted too.
            bool extra = _pending > 0 && _shotFrame == Time.frameCount;
            if (!_armed && !extra)
            {
                return;
            }
            if (_armed)
            {
                _armed = false;
                _shotHit = false;
                _shotFrame = Time.frameCount;
            }
            // Max(1, …) keeps at least one bonus even if Count returns 0.
            hit.damage *= 1f + OneMore.Bonus * Mathf.Max(1, ChaosCard.Count(_player, OneMore.Card));
            _pending++;
            bullet.AddComponent<OneMoreBullet>().Init(this, _fight);
            Effects.BulletSeed seed = bullet.GetComponent<Effects.BulletSeed>();
            if (seed != null)
            {
                OneMore.Gold_(seed.Seed);
            }
        }

        internal void Report(bool hitEnemy, int fight)
        {
            // Reports from a past fight, after a break, or to a destroyed mono are ignored.
            if (fight != _fight || _broken || this == null)
            {
                return;
            }
            _shotHit |= hitEnemy;
            // A three-bullet volley sets _pending to 3; one hit and two misses still give _shotHit
            // true when the third report brings it to 0.
            _pending = Mathf.Max(0, _pending - 1);
            if (_pending > 0)
            {
                return;
            }
            if (_shotHit)
            {
                _streak++;
                _armed = true;
                OneMore.Popup(_player, _streak);
            }
            else
            {
                _broken = true;
                LanroRex.Log.LogInfo($"One More: player {_player.playerID} missed after a streak of {_streak}");
                OneMore.Popup(_player, -1);
            }
        }
    }

    /// <summary>Marks a boosted bullet; reports on destroy whether it hit an enemy.</summary>
    public class OneMoreBullet : MonoBehaviour
    {
        /// <summary>
        /// Read when the bullet is destroyed and passed on to the owner's Report.
        /// </summary>
        internal bool HitEnemy;
        private OneMoreMono _owner;
        private int _fight;

        internal void Init(OneMoreMono owner, int fight)
        {
            _owner = owner;
            _fight = fight;
        }

        private void OnDestroy()
        {
            if (_owner != null)
            {
                _owner.Report(HitEnemy, _fight);
            }
        }
    }
}
