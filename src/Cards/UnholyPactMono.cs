using ModdingUtils.MonoBehaviours;
using UnboundLib;
using UnityEngine;

namespace LanroRex.Cards
{
    public class UnholyPactMono : MonoBehaviour
    {
        private Player _player;
        private UnholyPactBoost _boost;

        [HideWhenVanished]
        private SpriteRenderer _glow;

        [HideWhenVanished]
        private SpriteRenderer _flash;
        private float _flashTime = -1f;

        internal bool Charged;

        // blocked while empty, waiting to reload
        internal bool Pending;

        // haven't reloaded since the free shot
        internal bool Penalty;

        public bool Boosted => _boost != null;

        private void Start()
        {
            _player = GetComponent<Player>();
            _glow = Sprites.Create(
                "Unholy Pact glow", Sprites.Circle,
                transform.position, 1f, Color.clear, 5);
            _flash = Sprites.Create(
                "Unholy Pact flash", Sprites.Ring,
                transform.position, 1f, Color.clear, 6);
        }

        // a bullet hit us, and it was blockable so we weren't hitting back either
        internal void OnBlockedBullet()
        {
            // A block that lands while already charged or already pending changes nothing, so
            // repeated blocks never stack and never resend the charge.
            if (Charged || Pending)
            {
                return;
            }

            Gun gun = _player.data.weaponHandler.gun;
            GunAmmo ammo = gun != null
                ? gun.GetComponentInChildren<GunAmmo>()
                : null;
            if (ammo == null)
            {
                return;
            }

            // with an empty or reloading gun the charge waits for the reload
            if (gun.isReloading || GamblersMag.CurrentAmmo(ammo) <= 0)
            {
                Pending = true;
                return;
            }

            Charged = true;
            UnholyPact.SendCharge(_player, true);
        }

        internal void BeforeShot(GunAmmo ammo)
        {
            // the last round is free, use the time to say your prayers
            if (Charged && (GamblersMag.CurrentAmmo(ammo) <= 1))
            {
                // The check is <= 1 because this prefix runs before Shoot spends the round, so a
                // count of 1 means the round now firing is the last one.
                Charged = false;
                // This stays set until OnReloaded clears it, so it covers the whole reload after
                // the free shot.
                Penalty = true;

                // a bursted gun fires the first round of the burst from the
                // cooldown when the button comes down, before any player hook
                // has seen the empty mag, so the free shot extends this. leave
                // it enough time to queue the whole burst, and if there was no
                // burst the boost was wasted on a free shot
                StartCoroutine(EndBoostSoon());
            }
        }

        private System.Collections.IEnumerator EndBoostSoon()
        {
            yield return new WaitForSeconds(UnholyPact.LastBulletGrace);

            // The boost ends only if no new charge came in during the 0.3 s wait. A charge from a
            // reload in that gap keeps the boost on.
            if (!Charged)
            {
                UnholyPact.SendCharge(_player, false);
            }
        }

        internal void OnReloaded()
        {
            Penalty = false;
            if (Pending)
            {
                Pending = false;
                // A block that came in while the gun was empty or reloading becomes the charge
                // now, once the mag has been refilled.
                Charged = true;
                UnholyPact.SendCharge(_player, true);
            }
        }

        internal void ResetAll()
        {
            Charged = Pending = Penalty = false;

            // a round or so pass between the last charge expiring and the player losing,
            // and the boost would still be on for all of them
            SetBoost(false);
        }

        internal void SetBoost(bool on)
        {
            // Asking for the state already in place does nothing, so the buff component is never
            // added twice or destroyed when absent.
            if (on == Boosted)
            {
                return;
            }

            if (on)
            {
                _boost = _player.gameObject.AddComponent<UnholyPactBoost>();
                // This restarts the 0.4 s flash that LateUpdate draws.
                _flashTime = Time.time;
            }
            else
            {
                Destroy(_boost);
                _boost = null;
            }
        }

        private void LateUpdate()
        {
            if (_player == null)
            {
                return;
            }

            bool visible = !_player.data.dead && _player.data.isPlaying;
            float size = transform.localScale.x;

            _glow.enabled = visible && Boosted;
            if (_glow.enabled)
            {
                // Pulse stays within 0 to 1, since the terms are 0.5 ± 0.3 ± 0.2. The glow then
                // runs from 2.6 to 3.0 times the player's scale, with alpha from 0.2 to 0.45.
                float pulse =
                    0.5f
                    + 0.3f * Mathf.Sin(Time.time * 11f)
                    + 0.2f * Mathf.Sin(Time.time * 27f);
                _glow.transform.position = transform.position;
                _glow.transform.localScale =
                    Vector3.one * size * (2.6f + 0.4f * pulse);
                _glow.color = new Color(
                    UnholyPact.Fel.r, UnholyPact.Fel.g, UnholyPact.Fel.b, 0.2f + 0.25f * pulse);
            }

            // the burst that says it took
            float age = _flashTime < 0f
                ? 1f
                : (Time.time - _flashTime) / 0.4f;
            // The flash lasts 0.4 s. At 0.2 s, age is 0.5, the ring is 3.75 times the player's
            // scale and alpha is 0.45. A _flashTime of -1 means it has never fired, so age is 1
            // and the ring stays off.
            _flash.enabled = visible && age < 1f;
            if (_flash.enabled)
            {
                _flash.transform.position = transform.position;
                _flash.transform.localScale =
                    Vector3.one * size * Mathf.Lerp(1.5f, 6f, age);
                _flash.color = new Color(
                    UnholyPact.Fel.r, UnholyPact.Fel.g, UnholyPact.Fel.b, 0.9f * (1f - age));
            }
        }

        private void OnDestroy()
        {
            // The buff is its own component on the player, so it has to be removed along with this
            // one.
            if (_boost != null)
            {
                Destroy(_boost);
            }

            // the sprites live on their own objects, so they go explicitly
            foreach (SpriteRenderer dead in new[] { _glow, _flash })
            {
                if (dead != null)
                {
                    Destroy(dead.gameObject);
                }
            }
        }
    }

    /// <summary>
    /// the buff itself
    /// </summary>
    public class UnholyPactBoost : ReversibleEffect
    {
        public override void OnStart()
        {
            // All three modifiers go on together and come off together when the component is
            // destroyed.
            gunStatModifier.damage_mult = UnholyPact.DamageMultiplier;
            gunStatModifier.attackSpeed_mult = 0.5f;
            gunStatModifier.projectileSpeed_mult = UnholyPact.BulletSpeed;
            ApplyModifiers();
        }
    }

    // their hit, not ours: we never see the block happen
    [HarmonyLib.HarmonyPatch(typeof(ProjectileHit), "RPCA_DoHit")]
    internal static class UnholyPactBlockPatch
    {
        private static void Postfix(
            ProjectileHit __instance, int viewID, bool wasBlocked)
        {
            // With no view id there is no target player to look up, so there is nothing to charge.
            if (!wasBlocked || viewID == -1)
            {
                return;
            }

            Photon.Pun.PhotonView view =
                Photon.Pun.PhotonNetwork.GetPhotonView(viewID);
            Player target = view != null
                ? view.GetComponent<Player>()
                : null;
            Player shooter = __instance.ownPlayer;

            // bullets from your own team don't count
            if (target == null || !target.data.view.IsMine
                || (shooter != null && shooter.teamID == target.teamID))
            {
                return;
            }

            // This is reached only on the client that owns the blocking player, so each block is
            // handled once rather than once per client.
            UnholyPactMono pact = target.GetComponent<UnholyPactMono>();
            if (pact != null)
            {
                pact.OnBlockedBullet();
            }
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(GunAmmo), "Shoot")]
    internal static class UnholyPactShootPatch
    {
        private static void Prefix(GunAmmo __instance)
        {
            UnholyPactMono pact = Of(__instance);
            if (pact != null)
            {
                pact.BeforeShot(__instance);
            }
        }

        internal static UnholyPactMono Of(GunAmmo ammo)
        {
            Gun gun = GamblersMag.GunOf(ammo);
            Player player = gun != null ? gun.player : null;
            // This returns null for players this client does not own, so the shot and reload hooks
            // only ever act on the local player's own gun.
            return player != null && player.data.view.IsMine
                ? player.GetComponent<UnholyPactMono>()
                : null;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(GunAmmo), "ReloadAmmo")]
    internal static class UnholyPactReloadPatch
    {
        private static void Postfix(GunAmmo __instance)
        {
            UnholyPactMono pact = UnholyPactShootPatch.Of(__instance);
            if (pact != null)
            {
                pact.OnReloaded();
            }
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(GunAmmo), "ReloadTime")]
    internal static class UnholyPactReloadTimePatch
    {
        private static void Postfix(GunAmmo __instance, ref float __result)
        {
            UnholyPactMono pact = UnholyPactShootPatch.Of(__instance);
            if (pact != null && pact.Penalty)
            {
                __result *= UnholyPact.ReloadPenalty;
            }
        }
    }
}
