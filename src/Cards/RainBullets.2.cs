/*
 * Defines the Rain Bullets card and the per-bullet behaviour that stops a shot above an enemy and
 * drops it straight down. OnShot attaches RainBullet to a holder's bullet; on the machine that
 * owns the bullet, RainBullet checks each frame whether it is above an enemy and, if so, sends
 * RPCA_Rain with the bullet's view and the stop point. RPCA_Rain runs on every machine and calls
 * Stop, which holds the bullet with a small jitter for StopTime seconds before Fall sends it down
 * with gravity.
 */
using HarmonyLib;
using Photon.Pun;
using UnboundLib;
using UnboundLib.Networking;
using UnityEngine;

namespace LanroRex.Cards
{
    public class RainBullets : ChaosCard
    {
        public static CardInfo Card;
        public static readonly Color Rain = new Color(0.45f, 0.75f, 1f);
        public const float StopTime = 0.2f;
        /// <summary>
        /// Extra horizontal slack beyond the body's half-width when checking whether a bullet is
        /// over a target.
        /// </summary>
        public const float Margin = 0.25f;
        /// <summary>
        /// Lowest downward speed after a stop; a slower bullet falls at this speed instead.
        /// </summary>
        public const float MinFallSpeed = 30f;
        protected override string GetTitle() => "Rain Bullets";
        protected override string GetDescription() => "Bullets that fly over an enemy stop above their center for 0.2s, then rain straight down.";
        protected override GameObject GetCardArt() => CardArt.Template<Art.RainBulletsArt>("Rain Bullets art");
        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Uncommon;
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.ColdBlue;
        protected override CardInfoStat[] CardStats() => new[] {
            Stat("Damage", "+20%", true), Stat("Bullet speed", "+25%", true),
            Stat("Ammo", "+2", true), Stat("Over an enemy", "Rain", true), Stat("ATKSPD", "-25%", false) };
        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
        {
            gun.damage = 1.2f;
            gun.projectileSpeed = 1.25f;
            gun.ammo = 2;
            gun.attackSpeed = 1.25f;
        }

        internal static void OnShot(Player player, GameObject bullet)
        {
            // The component check keeps a bullet from getting a second RainBullet.
            if (ChaosCard.Count(player, Card) > 0 && bullet.GetComponent<RainBullet>() == null)
            {
                bullet.AddComponent<RainBullet>();
            }
        }

        [UnboundRPC]
        internal static void RPCA_Rain(int viewId, Vector2 at)
        {
            var view = PhotonView.Find(viewId);
            // A missing view ends the call; otherwise the bullet gets a RainBullet if this
            // machine's copy has none, so Stop can run everywhere.
            if (view == null) { return; }
            (view.GetComponent<RainBullet>() ?? view.gameObject.AddComponent<RainBullet>()).Stop(at);
        }
    }

    /// <summary>
    /// Only the shooter's machine detects the bullet passing over an enemy and broadcasts
    /// Stop(at); every machine then holds the bullet there for 0.2s and drops it straight down.
    /// </summary>
    public class RainBullet : MonoBehaviour
    {
        private ProjectileHit _hit;
        private MoveTransform _move;
        private RayCastTrail _trail;
        /// <summary>
        /// _used marks that this bullet already triggered or was stopped, so it rains at most once;
        /// _stopped is true only during the hover.
        /// </summary>
        private bool _used;
        private bool _stopped;
        private Vector3 _at;
        private float _until;
        private float _speed;
        private float _seed;

        private void Awake()
        {
            _hit = GetComponent<ProjectileHit>();
            _move = GetComponent<MoveTransform>();
            _trail = GetComponent<RayCastTrail>();
            // Random phase so hovering bullets don't jitter in step.
            _seed = Random.value * 100f;
        }

        private void Update()
        {
            if (_stopped)
            {
                // Hover jitter: the bullet moves within 0.05 units of _at, the 1.3 factor on the
                // cosine keeping the path from being a plain circle.
                var angle = Time.time * 40f + _seed;
                transform.position = _at + new Vector3(Mathf.Sin(angle), Mathf.Cos(angle * 1.3f), 0f) * 0.05f;
                if (Time.time >= _until) { Fall(); }
                return;
            }
            // The owner's machine alone stops the bullet, once, for everyone.
            if (_used || _hit == null || _move == null || _hit.view == null
                || !_hit.view.IsMine || !_move.enabled) { return; }
            var owner = _hit.ownPlayer;
            if (owner == null) { return; }
            var here = (Vector2)transform.position;
            foreach (var target in PlayerManager.instance.players)
            {
                if (target == null || target == owner || target.teamID == owner.teamID || target.data.dead)
                {
                    continue;
                }
                var body = (Vector2)target.transform.position;
                var radius = target.transform.localScale.x * 0.5f;
                // A target counts when the bullet is above the top of its body (center y plus half
                // its x scale), within that half-width plus Margin sideways, and not behind a
                // wall. Example: a target at (0, 0) with scale 1 has radius 0.5; a bullet at (0.6,
                // 2) is above 0.5 and within 0.75 sideways, so it stops at (0, 2), over the
                // center.
                if (here.y <= body.y + radius || Mathf.Abs(here.x - body.x) > radius + Margin
                    || AchooMono.BehindWall(here, body, null))
                {
                    continue;
                }
                // Set before the RPC so the next frame doesn't send a second one.
                _used = true;
                NetworkingManager.RPC(typeof(RainBullets), nameof(RainBullets.RPCA_Rain), _hit.view.ViewID,
                    new Vector2(body.x, here.y));
                return;
            }
        }

        internal void Stop(Vector2 at)
        {
            // A second Stop, or one on a bullet without MoveTransform, does nothing.
            if (_stopped || _move == null) { return; }
            _used = true;
            _stopped = true;
            _at = new Vector3(at.x, at.y, transform.position.z);
            transform.position = _at;
            // The speed is kept for Fall; disabling MoveTransform and the trail holds the bullet
            // in place during the hover.
            _speed = Mathf.Max(RainBullets.MinFallSpeed, _move.velocity.magnitude);
            _until = Time.time + RainBullets.StopTime;
            _move.enabled = false;
            if (_trail != null) { _trail.enabled = false; }
            BulletLook.Paint(gameObject, RainBullets.Rain);
        }

        private void Fall()
        {
            _stopped = false;
            // Snaps out of the jitter back to the exact stop point before falling.
            transform.position = _at;
            _move.simulateGravity = 1;
            _move.velocity = Vector3.down * _speed;
            // Turns the bullet to face straight down, its new direction of travel.
            transform.rotation = Quaternion.LookRotation(Vector3.down, Vector3.forward);
            _move.enabled = true;
            if (_trail != null) { _trail.enabled = true; }
        }
    }
}
