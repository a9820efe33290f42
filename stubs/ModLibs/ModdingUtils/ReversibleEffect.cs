// Stand-in for ModdingUtils.MonoBehaviours: ReversibleEffect, a player effect whose stat modifiers are applied and then reverted.
using System.Collections.Generic;
using System.Reflection;
using ModdingUtils.Extensions;
using UnityEngine;

namespace ModdingUtils.MonoBehaviours
{
    /// <summary>
    /// Put on a player: Start fills player/data/gun/gunAmmo/block, calls OnStart, then applies the modifiers
    /// (once). ClearModifiers, Destroy() or the component's destruction revert them, once. The effect also
    /// ends after the player has died livesToEffect times (1 by default).
    /// </summary>
    public class ReversibleEffect : MonoBehaviour
    {
        public Player player;
        public CharacterData data;
        public Gun gun;
        public GunAmmo gunAmmo;
        public Block block;
        public HealthHandler health;
        public Gravity gravity;
        public CharacterStatModifiers characterStatModifiers;

        public GunStatModifier gunStatModifier = new GunStatModifier();
        public GunAmmoStatModifier gunAmmoStatModifier = new GunAmmoStatModifier();
        public CharacterDataModifier characterDataModifier = new CharacterDataModifier();
        public CharacterStatModifiersModifier characterStatModifiersModifier = new CharacterStatModifiersModifier();
        public GravityModifier gravityModifier = new GravityModifier();
        public BlockModifier blockModifier = new BlockModifier();
        public HealthHandlerModifier healthHandlerModifier = new HealthHandlerModifier();

        public int livesToEffect = 1;

        private readonly List<(object, FieldInfo, double, double)> _applied = new List<(object, FieldInfo, double, double)>();
        private bool _isApplied;

        public void Awake() => OnAwake();

        public void Start()
        {
            if (player == null) player = GetComponentInParent<Player>();
            data = player.data;
            gun = data.weaponHandler != null ? data.weaponHandler.gun : null;
            gunAmmo = gun != null ? gun.GetComponentInChildren<GunAmmo>(true) : null;
            block = data.block;
            health = data.healthHandler;
            gravity = player.GetComponent<Gravity>();
            characterStatModifiers = data.stats;
            if (PlayerManager.instance != null) PlayerManager.instance.PlayerDiedAction += PlayerDied;
            OnStart();
            ApplyModifiers();
        }

        public void Update() => OnUpdate();

        public void FixedUpdate() => OnFixedUpdate();

        public void OnDestroy()
        {
            if (PlayerManager.instance != null) PlayerManager.instance.PlayerDiedAction -= PlayerDied;
            ClearModifiers();
            OnOnDestroy();
        }

        public virtual void OnAwake()
        {
        }

        public virtual void OnStart()
        {
        }

        public virtual void OnUpdate()
        {
        }

        public virtual void OnFixedUpdate()
        {
        }

        public virtual void OnOnDestroy()
        {
        }

        /// <summary>Applies every modifier to the player; a second call before a clear does nothing.</summary>
        public void ApplyModifiers()
        {
            if (_isApplied || data == null) return;
            _isApplied = true;
            float ratio = data.maxHealth > 0f ? data.health / data.maxHealth : 1f;
            StatDeltas.Apply(gunStatModifier, gun, _applied);
            StatDeltas.Apply(gunAmmoStatModifier, gunAmmo, _applied);
            StatDeltas.Apply(characterDataModifier, data, _applied);
            StatDeltas.Apply(characterStatModifiersModifier, characterStatModifiers, _applied);
            StatDeltas.Apply(blockModifier, block, _applied);
            StatDeltas.Apply(gravityModifier, gravity, _applied);
            StatDeltas.Apply(healthHandlerModifier, health, _applied);
            Settle(ratio);
        }

        /// <summary>Takes back what ApplyModifiers added (the current health ratio is kept).</summary>
        public void ClearModifiers(bool clear = true)
        {
            if (!_isApplied) return;
            float ratio = data != null && data.maxHealth > 0f ? data.health / data.maxHealth : 1f;
            StatDeltas.Revert(_applied);
            if (clear)
            {
                _applied.Clear();
                _isApplied = false;
            }
            Settle(ratio);
        }

        /// <summary>Reverts the modifiers and removes the effect.</summary>
        public void Destroy()
        {
            ClearModifiers();
            Destroy(this);
        }

        public void SetLivesToEffect(int lives = 1)
        {
            livesToEffect = lives;
        }

        private void Settle(float healthRatio)
        {
            if (data == null) return;
            data.health = healthRatio * data.maxHealth;
            if (characterStatModifiers != null) characterStatModifiers.ConfigureMassAndSize();
        }

        private void PlayerDied(Player died, int alive)
        {
            if (died == player && --livesToEffect <= 0 && this != null) Destroy();
        }
    }
}

namespace ModdingUtils.RoundsEffects
{
    /// <summary>ModdingUtils' effect namespace; the plug-in imports it but calls nothing in it.</summary>
    public static class RoundsEffectsInfo
    {
    }
}
