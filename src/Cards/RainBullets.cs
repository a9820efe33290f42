/*
 * Adds a RainBullet component to the shots of card holders. The client that owns a bullet watches
 * for an enemy below it and sends one RPC. Every client then freezes the bullet above that enemy
 * for StopTime seconds and drops it straight down. Only the stop point travels over the network,
 * so all clients hover and fall from the same place. Each bullet rains at most once, and the first
 * qualifying target in the player list wins.
 */
using LanroRex.Art;
using Photon.Pun;
using UnboundLib;
using UnboundLib.Networking;
using UnityEngine;

namespace LanroRex.Cards
{
    // Bullets stop above a target they fly over and fall down. A target behind a wall doesn't count.
    public class RainBullets : ChaosCard
    {
        public static CardInfo Card;
        public static readonly Color Rain = new Color(0.45f, 0.75f, 1f);
        public const float StopTime = 0.2f;
        /// <summary>
        /// Extra horizontal slack, beyond the target's half-width, when testing whether a bullet is
        /// over them.
        /// </summary>
        public const float Margin = 0.25f;
        public const float MinFallSpeed = 30f;

        protected override string GetTitle() => "Rain Bullets";
        protected override string GetDescription() => "Bullets that fly over an enemy stop above their center for 0.2s, then rain straight down.";
        protected override GameObject GetCardArt() => CardArt.Template<RainBulletsArt>("Rain Bullets art");
        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Uncommon;
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.ColdBlue;

        protected override CardInfoStat[] CardStats() => new[]
        {
            Stat("Damage", "+20%", true),
            Stat("Bullet speed", "+25%", true),
            Stat("Ammo", "+2", true),
            Stat("Over an enemy", "Rain", true),
            Stat("ATKSPD", "-25%", false),
        };

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
        {
            gun.damage = 1.2f;
            gun.projectileSpeed = 1.25f;
            gun.ammo = 2;
            // 1.25 is a weight, and larger means slower fire, hence -25% ATKSPD.
            gun.attackSpeed = 1.25f;
        }

        internal static void OnShot(Player player, GameObject bullet)
        {
            // The component check stops several copies, or a second call, from stacking components
            // on one bullet.
            if (Count(player, Card) <= 0 || bullet.GetComponent<RainBullet>() != null) return;
            bullet.AddComponent<RainBullet>();
        }

        // Runs on every client: stops the bullet at the point its owner chose.
        [UnboundRPC]
        internal static void RPCA_Rain(int viewId, Vector2 at)
        {
            var view = PhotonView.Find(viewId);
            if (view == null) return;
            // A client whose bullet lacks the component gets one here, so every client can stop
            // the bullet. If the view is not found, the bullet no longer exists on this client and
            // the call is dropped.
            var rain = view.GetComponent<RainBullet>() ?? view.gameObject.AddComponent<RainBullet>();
            rain.Stop(at);
        }
    }

    public class RainBullet : MonoBehaviour
    {
        ProjectileHit _hit;
        MoveTransform _move;
        RayCastTrail _trail;
        bool _used, _stopped;
        Vector3 _at;
        /// <summary>
        /// _seed offsets the wobble phase so that stopped bullets don't shake in step.
        /// </summary>
        float _until, _speed, _seed;

        void Awake()
        {
            _hit = GetComponent<ProjectileHit>();
            _move = GetComponent<MoveTransform>();
            _trail = GetComponent<RayCastTrail>();
            _seed = UnityEngine.Random.value * 100f;
        }

        void Update()
        {
            if (_stopped)
            {
                var t = Time.time * 40f + _seed;
                // Wobble of 0.05 units around the stop point. Fall later resets the exact
                // position.
                transform.position = _at + new Vector3(Mathf.Sin(t), Mathf.Cos(t * 1.3f), 0f) * 0.05f;
                if (Time.time >= _until) Fall();
                return;
            }
            // Only the client that owns the bullet's view searches for a target, and only while
            // the bullet is moving and has not triggered yet.
            if (_used || _hit == null || _move == null || _hit.view == null || !_hit.view.IsMine || !_move.enabled)
                return;
            var shooter = _hit.ownPlayer;
            if (shooter == null) return;

            var top = (Vector2)transform.position;
            foreach (var target in PlayerManager.instance.players)
            {
                if (target == null || target == shooter || target.teamID == shooter.teamID || target.data.dead)
                    continue;
                var at = (Vector2)target.transform.position;
                var half = target.transform.localScale.x * 0.5f;
                // Example: a target at (0,0) with x scale 1 gives half = 0.5. A bullet at (0.6, 2)
                // is above 0.5 and within 0.75 sideways, so it rains from (0, 2).
                if (top.y <= at.y + half || Mathf.Abs(top.x - at.x) > half + RainBullets.Margin
                    || AchooMono.BehindWall(top, at, null))
                    continue;

                // Set before the RPC so that later frames don't send it again.
                _used = true;
                NetworkingManager.RPC(typeof(RainBullets), nameof(RainBullets.RPCA_Rain),
                    _hit.view.ViewID, new Vector2(at.x, top.y));
                return;
            }
        }

        internal void Stop(Vector2 at)
        {
            if (_stopped || _move == null) return;
            _used = true;
            _stopped = true;
            _at = new Vector3(at.x, at.y, transform.position.z);
            transform.position = _at;
            // Speed is read before the move component is disabled and is kept for the fall.
            _speed = Mathf.Max(RainBullets.MinFallSpeed, _move.velocity.magnitude);
            _until = Time.time + RainBullets.StopTime;
            _move.enabled = false;
            if (_trail != null) _trail.enabled = false;

            BulletLook.Paint(gameObject, RainBullets.Rain);
        }

        void Fall()
        {
            _stopped = false;
            transform.position = _at;
            _move.simulateGravity = 1;
            _move.velocity = Vector3.down * _speed;
            transform.rotation = Quaternion.LookRotation(Vector3.down, Vector3.forward);
            _move.enabled = true;
            if (_trail != null) _trail.enabled = true;
        }
    }
}
