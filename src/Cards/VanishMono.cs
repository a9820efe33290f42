/*
 * Hides a player for the length of a block-triggered vanish, then gives their next shot a one-time
 * stun. VanishMono sits on the player: a block adds VanishSpeed and starts an Invisibility look,
 * and Reveal removes both, arms the stun and starts the cooldown. Harmony postfixes route damage
 * reports to OnDamaged, and they stun the first enemy hit by a bullet marked with
 * VanishStunBullet. Invisibility keeps a static list of looks on non-owning clients and switches
 * off their renderers again every frame. It records what it disabled, so End can restore those
 * components.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using LanroRex.Art;
using ModdingUtils.MonoBehaviours;
using UnboundLib.Cards;
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Cards;

// Block activates the invisibility; any shot from the invisible player — or
// any damage they take — cancels it, and the first shot after it ends may
// stun its target for a second.
public class VanishMono : MonoBehaviour
{
    private Player _player;
    private float _until;
    /// <summary>
    /// Reveal sets this, so the cooldown counts from when the player reappears, not from when they
    /// vanished.
    /// </summary>
    private float _readyAt;
    private bool _active;
    /// <summary>
    /// Every Reveal sets this. The next OnShot that reads it clears it, or Disarm does, so each
    /// vanish yields at most one stunning shot.
    /// </summary>
    private bool _stunArmed;
    private VanishSpeed _speed;
    private Invisibility _look;

    private void Start()
    {
        _player = GetComponent<Player>();
        _player.data.block.BlockAction += OnBlock;
    }

    private void OnDestroy()
    {
        if (_player != null)
        {
            _player.data.block.BlockAction -= OnBlock;
        }
        Reveal();
    }

    private void OnBlock(BlockTrigger.BlockTriggerType trigger)
    {
        // A block during an active vanish does not extend it. Before the first vanish _readyAt is
        // zero, so any block qualifies.
        if (_player.data.dead || _active || Time.time < _readyAt)
        {
            return;
        }
        _until = Time.time + Vanish.Duration;
        _active = true;
        _speed = gameObject.AddComponent<VanishSpeed>();
        _look = Invisibility.Begin(_player);
    }

    private void Update()
    {
        if (_active && (Time.time >= _until || _player.data.dead))
        {
            Reveal();
        }
    }

    /// <summary>
    /// Applies the owner's ghost look every frame after all Update calls. On other clients the look
    /// has no ghost, so Apply does nothing.
    /// </summary>
    private void LateUpdate()
    {
        if (_active)
        {
            _look?.Apply();
        }
    }

    /// <summary>
    /// Any shot first ends an active vanish, and Reveal arms the stun, so the shot that breaks the
    /// vanish itself returns true. Example: an invisible player fires, the flag is set, then
    /// consumed, and true is returned. Their next shot returns false. A player without VanishMono
    /// always gets false.
    /// </summary>
    internal static bool OnShot(Player shooter)
    {
        VanishMono mono = shooter != null ? shooter.GetComponent<VanishMono>() : null;
        if (mono == null)
        {
            return false;
        }
        if (mono._active)
        {
            mono.Reveal();
        }
        if (!mono._stunArmed)
        {
            return false;
        }
        mono._stunArmed = false;
        return true;
    }

    internal void Disarm() => _stunArmed = false;

    // Any damage taken breaks the disguise.
    internal static void OnDamaged(Player player)
    {
        VanishMono mono = player != null ? player.GetComponent<VanishMono>() : null;
        if (mono != null && mono._active)
        {
            mono.Reveal();
        }
    }

    /// <summary>
    /// Only the first call after OnBlock does anything, because later calls find _active already
    /// false. OnDestroy relies on this.
    /// </summary>
    internal void Reveal()
    {
        if (!_active)
        {
            return;
        }
        _active = false;
        _stunArmed = true;
        _readyAt = Time.time + Vanish.Cooldown;
        if (_speed != null)
        {
            _speed.Destroy();
            _speed = null;
        }
        _look?.End();
        _look = null;
    }
}

// The player disguise: on other clients every renderer and canvas of the
// player and their gun is switched off just before canvases render, and
// restored when it ends. The owning player sees a ghost look instead.
public class Invisibility
{
    /// <summary>
    /// Only non-owner looks are added, so the owner's ghost look is never hidden by HideAll.
    /// </summary>
    private static readonly List<Invisibility> Hidden = new List<Invisibility>();

    /// <summary>
    /// Keyed by concrete type. Types with no tagged fields cache an empty array, so each type is
    /// reflected over only once.
    /// </summary>
    private static readonly Dictionary<System.Type, FieldInfo[]> TaggedFields
        = new Dictionary<System.Type, FieldInfo[]>();

    private readonly Player _player;
    private readonly HashSet<Renderer> _hiddenRenderers = new HashSet<Renderer>();
    private readonly HashSet<Canvas> _hiddenCanvases = new HashSet<Canvas>();
    private readonly HashSet<Graphic> _hiddenGraphics = new HashSet<Graphic>();
    // The owning player still sees themself, with the ghost look.
    private Ghosting _ghostLook;

    static Invisibility()
    {
        Canvas.willRenderCanvases += HideAll;
    }

    private Invisibility(Player player)
    {
        _player = player;
    }

    /// <summary>
    /// On the owning client the player's look is never in Hidden, so this returns false there even
    /// while they are vanished.
    /// </summary>
    public static bool IsHidden(Player player)
        => player != null && Hidden.Exists(h => h._player == player);

    public static Invisibility Begin(Player player)
    {
        Invisibility look = new Invisibility(player);
        Smoke.Puff(player.transform.position, 1f);
        // The owner gets the ghost look. Every other client hides the player at once instead of
        // waiting for the next canvas pass.
        if (player.data.view.IsMine)
        {
            look._ghostLook = new Ghosting(look.Roots());
        }
        else
        {
            Hidden.Add(look);
            look.Hide();
        }
        return look;
    }

    public void Apply()
    {
        _ghostLook?.Apply();
    }

    public void End()
    {
        Hidden.Remove(this);
        // Components that were already off before the vanish were never recorded, so they stay
        // off.
        foreach (Renderer renderer in _hiddenRenderers)
        {
            if (renderer != null)
            {
                renderer.enabled = true;
            }
        }
        foreach (Canvas canvas in _hiddenCanvases)
        {
            if (canvas != null)
            {
                canvas.enabled = true;
            }
        }
        foreach (Graphic graphic in _hiddenGraphics)
        {
            if (graphic != null)
            {
                graphic.enabled = true;
            }
        }
        _hiddenRenderers.Clear();
        _hiddenCanvases.Clear();
        _hiddenGraphics.Clear();
        _ghostLook?.Restore();
        _ghostLook = null;
        if (_player != null)
        {
            Smoke.Puff(_player.transform.position, 1f);
        }
    }

    private static void HideAll()
    {
        for (int i = Hidden.Count - 1; i >= 0; i--)
        {
            // Unity's null check catches a destroyed player. Its entry is dropped without End
            // being called.
            if (Hidden[i]._player == null)
            {
                Hidden.RemoveAt(i);
                continue;
            }
            // One failing entry must not skip the rest of the list this frame.
            try
            {
                Hidden[i].Hide();
            }
            catch (System.Exception e)
            {
                LanroRex.Log.LogWarning("Invisibility: " + e.Message);
            }
        }
    }

    private List<Transform> Roots()
    {
        // The gun's root is added only when it differs from the player's, so no hierarchy is
        // scanned twice.
        List<Transform> roots = new List<Transform> { _player.transform };
        Gun gun = _player.data.weaponHandler != null ? _player.data.weaponHandler.gun : null;
        if (gun != null && gun.transform.root != _player.transform)
        {
            roots.Add(gun.transform.root);
        }
        return roots;
    }

    private void Hide()
    {
        foreach (Transform root in Roots())
        {
            // Inactive children are included, so a renderer on a disabled object also stays off if
            // the object is reactivated before End.
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                HideRenderer(renderer);
            }
            foreach (Canvas canvas in root.GetComponentsInChildren<Canvas>(true))
            {
                if (canvas.enabled)
                {
                    canvas.enabled = false;
                    _hiddenCanvases.Add(canvas);
                }
            }
        }
        // Components that keep renderers in fields: disable those fields'
        // renderers too. Only fields carrying the attribute are read; the scan
        // is cached per type.
        foreach (MonoBehaviour behaviour in _player.GetComponentsInChildren<MonoBehaviour>(true))
        {
            if (behaviour == null)
            {
                continue;
            }
            foreach (FieldInfo field in FieldsOf(behaviour.GetType()))
            {
                HideValue(field.GetValue(behaviour));
            }
        }
    }

    private void HideRenderer(Renderer r)
    {
        // Only renderers that are still on get disabled and recorded, so End turns on nothing it
        // did not turn off.
        if (r != null && r.enabled)
        {
            r.enabled = false;
            _hiddenRenderers.Add(r);
        }
    }

    // Disables a renderer, UI graphic, or every such value in a collection.
    private void HideValue(object value)
    {
        // A null value matches no case. IDictionary must come before IEnumerable: enumerating a
        // dictionary yields entries that no case matches, while its Values hold the renderers.
        switch (value)
        {
            case Renderer r:
                HideRenderer(r);
                break;
            case Graphic g:
                if (g != null && g.enabled)
                {
                    g.enabled = false;
                    _hiddenGraphics.Add(g);
                }
                break;
            case System.Collections.IDictionary dictionary:
                foreach (object item in dictionary.Values)
                {
                    HideValue(item);
                }
                break;
            case System.Collections.IEnumerable seq:
                foreach (object item in seq)
                {
                    HideValue(item);
                }
                break;
        }
    }

    // Walks the type's own fields and its base classes' up to MonoBehaviour.
    private static FieldInfo[] FieldsOf(System.Type type)
    {
        if (!TaggedFields.TryGetValue(type, out FieldInfo[] fields))
        {
            List<FieldInfo> all = new List<FieldInfo>();
            // Each level's declared fields are read while walking up BaseType, so base-class
            // private fields are found exactly once. MonoBehaviour's own fields are never read.
            for (System.Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                foreach (FieldInfo field in t.GetFields(BindingFlags.Instance
                    | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.IsDefined(typeof(HideWhenVanishedAttribute), false))
                    {
                        all.Add(field);
                    }
                }
            }
            TaggedFields[type] = fields = all.ToArray();
        }
        return fields;
    }
}

[HarmonyPatch(typeof(CharacterStatModifiers), "WasDealtDamage")]
internal static class VanishDamagePatch
{
    private static void Postfix(CharacterStatModifiers __instance)
    {
        VanishMono.OnDamaged(__instance.GetComponent<Player>());
        PuppeteerMono.OnDamaged(__instance.GetComponent<Player>());
    }
}

// Marks a bullet whose first hit stuns the target for a second.
public class VanishStunBullet : MonoBehaviour
{
    /// <summary>
    /// Set only when a stun lands, so a blocked hit or a hit on a teammate leaves the bullet armed.
    /// </summary>
    public bool Used;
}

[HarmonyPatch(typeof(ProjectileHit), "RPCA_DoHit")]
internal static class VanishStunPatch
{
    /// <summary>
    /// Returns at once for bullets without VanishStunBullet. A viewID of -1 is skipped before
    /// lookup. The hit counts only for a living Player on another team.
    /// </summary>
    private static void Postfix(ProjectileHit __instance, int viewID, bool wasBlocked)
    {
        if (__instance.GetComponent<VanishStunBullet>() is not VanishStunBullet vanish
            || vanish.Used || wasBlocked || viewID == -1 || __instance.ownPlayer == null)
        {
            return;
        }
        Photon.Pun.PhotonView view = Photon.Pun.PhotonNetwork.GetPhotonView(viewID);
        Player victim = view != null ? view.GetComponent<Player>() : null;
        if (victim != null
            && victim.teamID != __instance.ownPlayer.teamID && !victim.data.dead)
        {
            vanish.Used = true;
            victim.data.stunHandler.AddStun(Vanish.StunTime);
        }
    }
}

public class VanishSpeed : ReversibleEffect
{
    public override void OnAwake()
    {
        characterStatModifiersModifier.movementSpeed_mult = Vanish.MoveSpeedMultiplier;
    }
}
