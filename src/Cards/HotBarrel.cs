/*
 * Defines a card that adds ammo and attaches HotBarrelMono, which holds a per-player heat value in
 * [0,1] that scales attack speed. On the owner's client, Update raises heat while fire is held and
 * lowers it when fire is released. It zeroes heat while the player is reloading, dead or not
 * playing, and sends it through SendHeat to RPCA_Heat on the other clients. HotBarrelSpeedPatch
 * runs after CharacterStatModifiers.Update and multiplies attackSpeedMultiplier by the heat
 * multiplier. LateUpdate draws a glow and smoke at the muzzle on every client.
 */
using HarmonyLib;
using Photon.Pun;
using UnboundLib;
using UnboundLib.Cards;
using UnboundLib.Networking;
using UnityEngine;

namespace LanroRex.Cards
{
    // Holding fire heats the barrel and raises attack speed; letting go cools it, and reloading
    // resets it. The owner's client tracks the heat and sends it to the others.
    public class HotBarrel : ChaosCard
    {
        public static CardInfo Card;
        public const float HeatTime = 5f;
        public const float CoolTime = 2f;

        // Attack-speed bonus at full heat, per copy.
        public const float MaxBonus = 1f;

        protected override string GetTitle() => "Hot Barrel";
        protected override string GetDescription() => $"Hold fire and the barrel heats up: up to +{MaxBonus * 100:0}% attack speed after {HeatTime:0}s. Reloading cools it down.";
        protected override GameObject GetCardArt() => CardArt.Template<global::LanroRex.Art.HotBarrelArt>("Hot Barrel art");
        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Common;
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.FirepowerYellow;
        protected override CardInfoStat[] CardStats() => new[]
        {
            ChaosCard.Stat("Ammo", "+3", true),
            ChaosCard.Stat("Holding fire", $"+{MaxBonus * 100:0}% ATKSPD", true),
        };

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
        {
            gun.ammo = 3;
        }

        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            // GetOrAddComponent keeps a single component however many copies are held. The copy
            // count is applied later, in Multiplier.
            player.gameObject.GetOrAddComponent<HotBarrelMono>();
        }

        public override void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            // Remove the component only for the final copy.
            if (ChaosCard.Count(player, Card) <= 1) UnityEngine.Object.Destroy(player.GetComponent<HotBarrelMono>());
        }

        // Only the named player's component is written, and never on the owner's own client.
        [UnboundRPC]
        static void RPCA_Heat(int playerId, float heat)
        {
            Player self = PlayerManager.instance.players.Find(p => p != null && p.playerID == playerId);
            HotBarrelMono mono = self != null ? self.GetComponent<HotBarrelMono>() : null;
            if (mono != null && !self.data.view.IsMine) mono.Heat = heat;
        }

        internal static void SendHeat(Player player, float heat)
        {
            // RPC_Others skips the sender, so the owner's locally simulated Heat is never
            // overwritten by its own broadcast.
            NetworkingManager.RPC_Others(typeof(HotBarrel), nameof(RPCA_Heat), player.playerID, heat);
        }
    }

    public class HotBarrelMono : MonoBehaviour
    {
        private static readonly Color Warm = new Color(1f, 0.35f, 0.10f);
        private static readonly Color Hot = new Color(1f, 0.85f, 0.45f);
        [HideWhenVanished] private SpriteRenderer _glow;

        private Player _player;
        private float _sent;      // last `Heat` value actually broadcast, to send on change only
        private float _sentAt;    // paces rapid in-between changes
        private float _nextSmoke;

        // Read by `HotBarrelSpeedPatch`; set by the owner and by `RPCA_Heat` on other clients.
        public float Heat;

        /// <summary>
        /// Each copy adds MaxBonus at full heat. With two copies and Heat 0.5, the result is 1 +
        /// 0.5 × 1 × 2 = 2.
        /// </summary>
        public float Multiplier => 1f + Heat * HotBarrel.MaxBonus * Mathf.Max(1, ChaosCard.Count(_player, HotBarrel.Card));
        
        private void Start()
        {
            _player = GetComponent<Player>();
            _glow = Sprites.Create("Hot Barrel glow", Sprites.Circle, transform.position, 1f, Color.clear, 62);
            _glow.enabled = false;
        }

        private void Update()
        {
            // Only the owning client simulates heat. Other clients get Heat from RPCA_Heat and use
            // it only for drawing and for the speed patch.
            if (_player == null || !_player.data.view.IsMine) return;

            CharacterData data = _player.data;
            Gun gun = data.weaponHandler != null ? data.weaponHandler.gun : null;
            bool charging = !data.dead && data.isPlaying && gun != null && !gun.isReloading;
            // Going from 0 to 1 takes HeatTime (5s) of held fire, and going from 1 to 0 takes
            // CoolTime (2s). For example, 60 frames of 1/60s while firing add 0.2.
            if (!charging) Heat = 0f;
            else if (data.input.shootIsPressed) Heat = Mathf.Min(1f, Heat + Time.deltaTime / HotBarrel.HeatTime);
            else Heat = Mathf.Max(0f, Heat - Time.deltaTime / HotBarrel.CoolTime);

            // When heat reaches exactly 0 or 1 it is sent at once, so other clients land on the
            // exact extremes. Otherwise a send needs a change of at least 0.08 and more than 0.15s
            // since the last send. && binds tighter than ||, so the two conditions are separate
            // groups.
            if ((Heat == 0f || Heat == 1f) && Heat != _sent || Mathf.Abs(Heat - _sent) >= 0.08f && Time.time - _sentAt > 0.15f)
            {
                _sent = Heat;
                _sentAt = Time.time;
                HotBarrel.SendHeat(_player, Heat);
            }
        }

        private void LateUpdate()
        {
            if (_glow == null || _player == null) return;
            Gun gun = _player.data.weaponHandler != null ? _player.data.weaponHandler.gun : null;
            // This runs on every client from the synced Heat. The glow stays hidden below 0.02
            // heat and while DenialOfDeath reports the player raging.
            bool visible = Heat > 0.02f && gun != null && !_player.data.dead && _player.data.isPlaying && !DenialOfDeath.IsRaging(_player);
            _glow.enabled = visible;
            if (!visible) return;

            Vector3 at = gun.shootPosition != null ? gun.shootPosition.position : gun.transform.position;
            float size = _player.transform.localScale.x;
            // The pulse amplitude scales with heat, so at Heat 1 the size wobbles by ±8%.
            float pulse = 1f + 0.08f * Mathf.Sin(Time.time * 23f) * Heat;
            _glow.transform.position = at;
            _glow.transform.localScale = Vector3.one * size * Mathf.Lerp(0.3f, 0.9f, Heat) * pulse;
            // Squaring heat keeps the color near Warm until late: at Heat 0.5 it is only 25% of
            // the way to Hot.
            Color c = Color.Lerp(Warm, Hot, Heat * Heat);
            _glow.color = new Color(c.r, c.g, c.b, Mathf.Lerp(0.25f, 0.8f, Heat));

            if (Heat > 0.6f && Time.time >= _nextSmoke)
            {
                // Smoke appears above 0.6 heat, and the gap between puffs shrinks as heat rises.
                // At Heat 0.8 the gap is 0.4 + (0.15 - 0.4) × 0.8 = 0.2s.
                _nextSmoke = Time.time + Mathf.Lerp(0.4f, 0.15f, Heat);
                Smoke.Puff(at, 0.35f);
            }
        }

        private void OnDestroy()
        {
            if (_glow != null) Destroy(_glow.gameObject);
        }
    }

    [HarmonyPatch(typeof(CharacterStatModifiers), nameof(CharacterStatModifiers.Update))]
    internal static class HotBarrelSpeedPatch
    {
        private static void Postfix(CharacterStatModifiers __instance)
        {
            HotBarrelMono mono = __instance.GetComponent<HotBarrelMono>();
            // Multiplier reads the copy count on every call, so gaining or losing a copy changes
            // the bonus straight away.
            if (mono != null && mono.Heat > 0f) __instance.attackSpeedMultiplier *= mono.Multiplier;
        }
    }
}
