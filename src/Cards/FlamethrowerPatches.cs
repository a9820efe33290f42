/*
 * Burning players get a cluster of rising flame sprites that lasts while Keep keeps being called.
 * The Harmony patches hand a flamethrower gun's firing to the flamethrower. The hold patch fires
 * whenever the game calls WeaponHandler.Attack with the trigger down. The cooldown patch swaps the
 * gun's cooldown for the flamethrower's tick, and the ammo patch spends at most one round per
 * tenth of a second. BulletInit passes each new bullet to the flamethrower, and shot sounds and
 * hit particles are suppressed. When a flame tick hits a live enemy, the client owning that tick
 * ignites them.
 */
using System.Collections.Generic;
using LanroRex.Cards;
using HarmonyLib;
using UnityEngine;
using Photon.Pun;

namespace LanroRex.Cards
{
    public class BurnEffect : MonoBehaviour
    {
        private const float FlameLife = 0.45f;
        private Player _player;
        private float _until;
        private float _next;
        /// <summary>
        /// Never below 1; it shortens the time between new flames.
        /// </summary>
        private int _stacks = 1;
        /// <summary>
        /// Each entry holds the sprite, its offset from the player, its age and its scale, in that
        /// order.
        /// </summary>
        private readonly List<(SpriteRenderer, Vector2, float, float)> _flames = new List<(SpriteRenderer, Vector2, float, float)>();
        private void Awake()
        {
            _player = GetComponent<Player>();
        }

        /// <summary>
        /// Overwrites the stack count instead of adding to it, and pushes the end to BurnTick plus
        /// 0.2s from now, so the burn stops unless Keep is called again within that window.
        /// </summary>
        internal void Keep(int stacks) { _stacks = Mathf.Max(1, stacks); _until = Time.time + Flamethrower.BurnTick + 0.2f; }
        private void Update()
        {
            var burning = _player != null && !_player.data.dead && Time.time < _until;
            // Offsets and sizes scale with the player's x scale, so larger players get larger,
            // wider-spread flames.
            var body = _player != null ? _player.transform.localScale.x : 1f;
            if (burning && Time.time >= _next)
            {
                // The spacing shortens with stacking.
                _next = Time.time + 0.07f / Mathf.Clamp(1f + (_stacks - 1) / 4f, 1f, 4f);
                // With spacing 0.07 / clamp(1 + (stacks - 1) / 4, 1, 4), one stack spawns every
                // 0.07s, five stacks every 0.035s, and thirteen or more every 0.0175s.
                var offset = new Vector2(Random.Range(-0.7f, 0.7f), Random.Range(-0.5f, 0.4f)) * body;
                // Created at the player's centre; the loop below moves it to its offset in the
                // same frame.
                var sprite = Sprites.Create("Burn flame", CardArt.Sprite("flame"), _player.transform.position, 0.1f, UnityEngine.Color.white, 64);
                _flames.Add((sprite, offset, 0f, Random.Range(0.35f, 0.6f) * body));
            }
            for (var i = _flames.Count - 1; i >= 0; i--)
            {
                var (sprite, offset, age, scale) = _flames[i];
                age += Time.deltaTime;
                // A flame is dropped once its sprite is gone, it reaches FlameLife, or the player
                // is gone.
                if (sprite == null || age >= FlameLife || _player == null)
                {
                    if (sprite != null)
                        Destroy(sprite.gameObject);
                    _flames.RemoveAt(i);
                    continue;
                }
                var life = age / FlameLife;
                // Drifts upward from its offset by up to 0.8 times its scale over its life.
                sprite.transform.position = _player.transform.position + (Vector3)(offset + Vector2.up * life * 0.8f * scale);
                // The 180° turn flips the sprite, and the sine wobbles it ±10°; the index shifts
                // each flame's phase.
                sprite.transform.rotation = Quaternion.Euler(0f, 0f, 180f + Mathf.Sin(age * 25f + i) * 10f);
                // Swells quickly, then shrinks while it fades.
                var puff = scale * Mathf.Sin(Mathf.Min(1f, life * 1.5f) * Mathf.PI * 0.5f) * (1f - life * 0.5f);
                // Dividing by the sprite's height makes the flame's world height equal to puff,
                // whatever size the texture is.
                var bounds = sprite.sprite != null ? sprite.sprite.bounds.size.y : 1f;
                sprite.transform.localScale = new Vector3(puff * 0.6f, puff, 1f) / bounds;
                // Fades from yellowish to deep orange. Alpha is 1 - life², so it stays bright
                // until late: 0.75 at half life.
                sprite.color = new UnityEngine.Color(1f, Mathf.Lerp(0.9f, 0.4f, life), Mathf.Lerp(0.5f, 0.1f, life), 1f - life * life);
                // Tuples are values, so the new age has to be written back into the list.
                _flames[i] = (sprite, offset, age, scale);
            }
            // Once the burn has run out, the component stays until its last flames finish, then
            // removes itself.
            if (!burning && _flames.Count == 0)
                Destroy(this);
        }

        /// <summary>
        /// Flames still alive when the component goes away are destroyed with it.
        /// </summary>
        private void OnDestroy()
        {
            foreach (var (sprite, _, _, _) in _flames)
                if (sprite != null)
                    Destroy(sprite.gameObject);
        }
    }

    public class FlamethrowerLook : GunSkin
    {
        protected override string SpriteName => "flamethrower";
        protected override float Length => 1.9f;
        protected override float Forward => 0.2f;
        /// <summary>
        /// Yields is true when a BoxerLook is on the same object or the flamethrower isn't active.
        /// </summary>
        protected override bool Yields => GetComponent<BoxerLook>() != null || !Active(this);

        /// <summary>
        /// Active needs a Player, a FlamethrowerLook and a flamethrower on the player's gun, all on
        /// the same object.
        /// </summary>
        internal static bool Active(Component c)
        {
            var player = c != null ? c.GetComponent<Player>() : null;
            return player != null && c.GetComponent<FlamethrowerLook>() != null && Flamethrower.Of(player.data.weaponHandler.gun) != null;
        }
    }

    // The tick's one gun hook: every bullet the gun spawns is handed to the flamethrower.
    [HarmonyPatch(typeof(Gun), "BulletInit")]
    internal static class FlamethrowerBulletPatch
    {
        /// <summary>
        /// Runs after the game has set the bullet up. OnBullet may destroy it straight away if it
        /// falls within the current tick.
        /// </summary>
        private static void Postfix(Gun __instance, GameObject bullet)
        {
            var mono = Flamethrower.Of(__instance);
            if (mono != null)
                mono.OnBullet(bullet);
        }
    }

    [HarmonyPatch(typeof(Gun), "Attack")]
    internal static class FlamethrowerCooldownPatch
    {
        // The flamethrower fires on its own cadence, scaled by attack speed, in place of the gun's own cooldown.
        private static readonly AccessTools.FieldRef<Gun, float> SinceAttack = AccessTools.FieldRefAccess<Gun, float>("sinceAttack");

        /// <summary>
        /// A forced attack, or a gun without a flamethrower, goes through the game's code
        /// unchanged.
        /// </summary>
        private static bool Prefix(Gun __instance, ref bool forceAttack, ref bool __result)
        {
            if (forceAttack || Flamethrower.Of(__instance) == null)
                return true;
            // Time since the last attack is divided by attackSpeedMultiplier. With a multiplier of
            // 0.5, 0.05s counts as 0.1s, which halves the wait. The 0.01 floor guards against
            // dividing by zero.
            if (SinceAttack(__instance) / Mathf.Max(0.01f, __instance.attackSpeedMultiplier) < Flamethrower.Tick || __instance.isReloading)
            {
                // Skips the game's method and reports that no attack happened.
                __result = false;
                return false;
            }
            // The original then runs as a forced attack.
            forceAttack = true;
            return true;
        }
    }

    // Holding the trigger keeps firing on a flamethrower, in place of the game's own hold handling.
    [HarmonyPatch(typeof(WeaponHandler), "Attack")]
    internal static class FlamethrowerHoldPatch
    {
        private static bool Prefix(WeaponHandler __instance)
        {
            var gun = __instance.gun;
            if (Flamethrower.Of(gun) == null)
                return true;
            var data = gun.player.data;
            if (data.input.shootIsPressed && !data.isSilenced)
                gun.Attack(0f);
            // The game's own hold handling never runs for a flamethrower gun, even when the
            // trigger is up.
            return false;
        }
    }

    [HarmonyPatch(typeof(GunAmmo), "Shoot")]
    internal static class FlamethrowerAmmoPatch
    {
        private static bool Prefix(GunAmmo __instance)
        {
            // Finds the Gun above the ammo component in the hierarchy.
            var mono = Flamethrower.Of(__instance.GetComponentInParent<Gun>());
            // When PayAmmo refuses, GunAmmo.Shoot is skipped for that shot.
            return mono == null || mono.PayAmmo();
        }
    }

    // A flame tick throws no hit particles.
    [HarmonyPatch(typeof(DynamicParticles), "PlayBulletHit")]
    internal static class FlamethrowerImpactPatch
    {
        /// <summary>
        /// When there is no spawner, the particles still play.
        /// </summary>
        private static bool Prefix(Transform spawnerTransform) => spawnerTransform == null || spawnerTransform.GetComponent<FlameTick>() == null;
    }

    // The gun's shot sound is culled — the flame has its own loop.
    [HarmonyPatch(typeof(SoundImplementation.SoundGun), "PlayShot")]
    internal static class FlamethrowerShotSoundPatch
    {
        /// <summary>
        /// Reads the private parentGun field of SoundGun.
        /// </summary>
        private static readonly AccessTools.FieldRef<SoundImplementation.SoundGun, Gun> ParentGun = AccessTools.FieldRefAccess<SoundImplementation.SoundGun, Gun>("parentGun");
        private static bool Prefix(SoundImplementation.SoundGun __instance) => Flamethrower.Of(ParentGun(__instance)) == null;
    }

    [HarmonyPatch(typeof(ProjectileHit), "RPCA_DoHit")]
    internal static class FlamethrowerHitPatch
    {
        private static void Postfix(ProjectileHit __instance, int viewID, bool wasBlocked)
        {
            var player = __instance.ownPlayer;
            // Returns early if there is no owner, the hit was blocked, viewID is -1, or the bullet
            // isn't a flame tick.
            if (player == null || wasBlocked || viewID == -1 || __instance.GetComponent<FlameTick>() == null)
                return;
            var view = __instance.GetComponent<PhotonView>();
            // Only the client that owns the bullet's view ignites, so Ignite runs once per hit
            // rather than once per client.
            if (view == null || !view.IsMine)
                return;
            var targetView = PhotonNetwork.GetPhotonView(viewID);
            var target = targetView != null ? targetView.GetComponent<Player>() : null;
            // Only living players on another team are set alight.
            if (target != null && target.teamID != player.teamID && !target.data.dead)
                Flamethrower.Ignite(player, target, player.data.weaponHandler.gun);
        }
    }
}
