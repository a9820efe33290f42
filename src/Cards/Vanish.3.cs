/*
 * Defines a card that makes its holder invisible and faster for a short time after blocking.
 * VanishMono subscribes to the player's block action. When the player is alive, not vanished and
 * off cooldown, a block adds VanishSpeed and makes the player invisible for 2.5 seconds. The
 * owner's client shows itself through Ghosting, while other clients disable the player's renderers
 * and canvases. Reveal undoes all of this and starts a 5-second cooldown; it runs on timeout,
 * death, shooting, taking damage, the end of a point, or destruction of the component.
 */
using System.Collections;
using System.Collections.Generic;
using LanroRex.Art;
using ModdingUtils.MonoBehaviours;
using UnboundLib;
using UnboundLib.GameModes;
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Cards
{
    public class Vanish : ChaosCard
    {
        public static CardInfo Card;
        public const float Duration = 2.5f;
        public const float Cooldown = 5f;
        public const float MoveSpeedMultiplier = 2f;

        protected override string GetTitle() => "Vanish";
        protected override string GetDescription() => "Block to turn invisible and faster. Shooting or getting hit reveals you.";
        protected override GameObject GetCardArt() => CardArt.Template<VanishArt>("Vanish art");
        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Rare;
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.EvilPurple;

        protected override CardInfoStat[] CardStats() => new[]
        {
            ChaosCard.Stat("Invisible", "2.5s", positive: true),
            ChaosCard.Stat("Speed", "+100%", positive: true),
            ChaosCard.Stat("Cooldown", "5s", positive: false)
        };

        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data,
            HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            player.gameObject.GetOrAddComponent<VanishMono>();
        }

        public override void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data,
            HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            if (ChaosCard.Count(player, Card) <= 1)
            {
                Object.Destroy(player.GetComponent<VanishMono>());
            }
        }

        /// <summary>Reveals every vanished player when a point ends.</summary>
        internal static IEnumerator OnPointEnd(IGameModeHandler gm)
        {
            // FindObjectsOfType finds every VanishMono in the scene; for any that is not vanished,
            // Reveal does nothing.
            foreach (var mono in Object.FindObjectsOfType<VanishMono>())
            {
                mono.Reveal();
            }
            yield break;
        }
    }

    /// <summary>
    /// The speed part of the effect.
    /// </summary>
    public class VanishSpeed : ReversibleEffect
    {
        public override void OnAwake()
        {
            characterStatModifiersModifier.movementSpeed_mult = Vanish.MoveSpeedMultiplier;
        }
    }

    /// <summary>
    /// The invisibility logic, local to each client: only renderers are
    /// toggled, nothing synced. The owner sees itself through Ghosting,
    /// everyone else has it hidden.
    /// </summary>
    public class VanishMono : MonoBehaviour
    {
        private void Start()
        {
            _player = GetComponent<Player>();
            // Start is where the handler is attached; OnDestroy detaches it, so a destroyed
            // component gets no more block events.
            _player.data.block.BlockAction += OnBlock;
        }

        private void OnDestroy()
        {
            if (_player != null)
            {
                _player.data.block.BlockAction -= OnBlock;
            }
            // Revealing on destroy means removing the card during a vanish still restores
            // renderers and speed.
            Reveal();
        }

        private void OnBlock(BlockTrigger.BlockTriggerType trigger)
        {
            // Ignores blocks while dead, already vanished, or still on cooldown.
            if (_player.data.dead || _active || Time.time < _readyAt)
            {
                return;
            }

            _until = Time.time + Vanish.Duration;
            _active = true;
            // A new VanishSpeed is added on each vanish; Reveal destroys it.
            _speed = _player.gameObject.AddComponent<VanishSpeed>();
            Smoke.Puff(_player.transform.position, 1f);

            // Only the owning client sees its player through Ghosting; on other clients the player
            // is hidden.
            if (_player.data.view.IsMine)
            {
                _ghostLook = new Ghosting(Roots());
            }
            else
            {
                Hide();
            }
        }

        private void Update()
        {
            if (_active && (Time.time >= _until || _player.data.dead))
            {
                Reveal();
            }
        }

        private void LateUpdate()
        {
            // While a Ghosting is set, it is applied again every LateUpdate.
            _ghostLook?.Apply();
        }

        /// <summary>Called on the shooter's client when it shoots.</summary>
        internal static void OnShot(Player shooter)
        {
            var mono = shooter != null ? shooter.GetComponent<VanishMono>() : null;
            if (mono != null && mono._active)
            {
                mono.Reveal();
            }
        }

        /// <summary>Called when the player takes a hit.</summary>
        internal static void OnDamaged(Player player)
        {
            var mono = player != null ? player.GetComponent<VanishMono>() : null;
            if (mono != null && mono._active)
            {
                mono.Reveal();
            }
        }

        /// <summary>
        /// The player's own transform plus the root of the held gun, when
        /// that is a separate object.
        /// </summary>
        private List<Transform> Roots()
        {
            var roots = new List<Transform> { _player.transform };
            var gun = _player.data.weaponHandler != null ? _player.data.weaponHandler.gun : null;
            // The gun is added only when its root is outside the player's hierarchy; otherwise the
            // player's own root already covers it.
            if (gun != null && gun.transform.root != _player.transform)
            {
                roots.Add(gun.transform.root);
            }
            return roots;
        }

        private void Hide()
        {
            foreach (var root in Roots())
            {
                foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
                {
                    // Only components that were enabled are recorded, so Reveal does not switch on
                    // anything that was off before the vanish.
                    if (renderer.enabled)
                    {
                        renderer.enabled = false;
                        _hiddenRenderers.Add(renderer);
                    }
                }
                foreach (var canvas in root.GetComponentsInChildren<Canvas>(true))
                {
                    if (canvas.enabled)
                    {
                        canvas.enabled = false;
                        _hiddenCanvases.Add(canvas);
                    }
                }
            }
        }

        internal void Reveal()
        {
            if (!_active)
            {
                return;
            }
            _active = false;
            // The cooldown starts when the player reappears, not when they block, so a full vanish
            // allows the next one 7.5 seconds after the block.
            _readyAt = Time.time + Vanish.Cooldown;

            foreach (var renderer in _hiddenRenderers)
            {
                // Renderers or canvases destroyed during the vanish are skipped.
                if (renderer != null)
                {
                    renderer.enabled = true;
                }
            }
            foreach (var canvas in _hiddenCanvases)
            {
                if (canvas != null)
                {
                    canvas.enabled = true;
                }
            }
            _hiddenRenderers.Clear();
            _hiddenCanvases.Clear();

            if (_speed != null)
            {
                _speed.Destroy();
                _speed = null;
            }
            _ghostLook?.Restore();
            _ghostLook = null;

            if (_player != null)
            {
                Smoke.Puff(_player.transform.position, 1f);
            }
        }

        private Player _player;
        private float _until;
        private float _readyAt;
        private bool _active;
        private VanishSpeed _speed;
        private Ghosting _ghostLook;
        private readonly List<Renderer> _hiddenRenderers = new List<Renderer>();
        private readonly List<Canvas> _hiddenCanvases = new List<Canvas>();
    }

    [HarmonyLib.HarmonyPatch(typeof(CharacterStatModifiers), "WasDealtDamage")]
    internal static class VanishDamagePatch
    {
        private static void Postfix(CharacterStatModifiers __instance)
        {
            // OnDamaged does nothing when the component has no Player or the player is not
            // vanished.
            VanishMono.OnDamaged(__instance.GetComponent<Player>());
        }
    }
}
