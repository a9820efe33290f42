/*
 * A card that, on block, shows a spinning gold magazine above the player on every client and, on
 * the owning client, reloads the gun if it is reloading or not full. TrickUpYourSleeveMono hooks
 * the block event while the card is held; the card also sets damage, reload time and block
 * cooldown multipliers.
 */
using System.Collections;
using LanroRex.Art;
using UnboundLib;
using UnityEngine;

namespace LanroRex.Cards
{
    public class TrickUpYourSleeve : ChaosCard
    {
        public static CardInfo Card;

        /// <summary>
        /// Tint of the magazine that Pop shows.
        /// </summary>
        public static readonly Color Gold = new Color(1.0f, 0.82f, 0.30f);

        protected override string GetTitle() => "Trick Up Your Sleeve!";

        protected override string GetDescription() => "Blocking instantly reloads your gun.";

        protected override GameObject GetCardArt() =>
            CardArt.Template<TrickUpYourSleeveArt>("Trick Up Your Sleeve art");

        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Uncommon;
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.MagicPink;

        protected override CardInfoStat[] CardStats() => new[]
        {
            ChaosCard.Stat("Block", "Instant reload"),
            ChaosCard.Stat("Damage", "+30%"),
            ChaosCard.Stat("Block CD", "-15%"),
            ChaosCard.Stat("Reload time", "+25%", false),
        };

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers, Block block)
        {
            // Multipliers for +30% damage, +25% reload time and a 15% shorter block cooldown.
            gun.damage = 1.30f;
            gun.reloadTime = 1.25f;
            block.cdMultiplier = 0.85f;
        }

        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health,
            Gravity gravity, Block block, CharacterStatModifiers characterStats)
            => player.gameObject.GetOrAddComponent<TrickUpYourSleeveMono>();

        public override void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health,
            Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            // The listener goes only when Count reports at most one copy.
            if (Count(player, Card) <= 1) Object.Destroy(player.GetComponent<TrickUpYourSleeveMono>());
        }
    }

    public class TrickUpYourSleeveMono : MonoBehaviour
    {
        private Player _player;

        private void Start()
        {
            _player = GetComponent<Player>();
            // Subscribed here and unsubscribed in OnDestroy.
            _player.data.block.BlockAction += OnBlock;
        }

        private void OnDestroy() { if (_player != null) _player.data.block.BlockAction -= OnBlock; }

        private void OnBlock(BlockTrigger.BlockTriggerType trigger)
        {
            if (_player.data.dead) return;

            // Everyone sees the trick; the gun itself is reloaded on its owner's machine.
            LanroRex.Instance.StartCoroutine(Pop(_player));

            // The animation has already started; only the owner goes on to touch the gun.
            if (!_player.data.view.IsMine) return;

            var gun = _player.data.weaponHandler.gun;
            // The ammo component is searched for under the gun; without a gun or ammo nothing more
            // happens.
            var ammo = gun != null ? gun.GetComponentInChildren<GunAmmo>() : null;
            if (ammo == null) return;

            // A full magazine that is not reloading is left alone.
            if (gun.isReloading || GamblersMag.CurrentAmmo(ammo) < Revolver.MaxAmmo(ammo))
                ammo.ReloadAmmo(true);
        }

        /// <summary>A gold magazine that spins up out of a blocking player.</summary>
        private static IEnumerator Pop(Player player)
        {
            // The player's scale sizes the magazine and its rise.
            float size = player.transform.localScale.x;
            var mag = Sprites.Create("Trick mag", CardArt.Sprite("magazine"),
                player.transform.position, 0.9f * size, TrickUpYourSleeve.Gold, 62);

            float t = 0f;
            // Lasts 0.45 s and stops early if the magazine or the player is destroyed.
            while (t < 0.45f && mag != null && player != null)
            {
                float f = t / 0.45f;
                // Eases up from 1.6 to 2.8 scaled units above the player: halfway, sin(pi/4) gives
                // about 2.45.
                mag.transform.position = player.transform.position + Vector3.up * size * (1.6f + 1.2f * Mathf.Sin(f * Mathf.PI * 0.5f));
                // One full turn over the animation.
                mag.transform.rotation = Quaternion.Euler(0, 0, 360f * f);
                // Alpha 1 - f squared fades slowly and then fast: 0.75 at the halfway point.
                mag.color = new Color(TrickUpYourSleeve.Gold.r, TrickUpYourSleeve.Gold.g, TrickUpYourSleeve.Gold.b, 1f - f * f);
                yield return null;
                // Time is added after the yield, so the first frame draws at f = 0.
                t += Time.deltaTime;
            }
            if (mag != null) Object.Destroy(mag.gameObject);
        }
    }
}
