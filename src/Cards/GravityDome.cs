/*
 * Lets blocking spawn a temporary dome that slows bullets. The card attaches one GravityDomeMono
 * per player, which listens to the block event. On the owning client, once the cooldown allows, it
 * sends an RPC that makes every client create a GravityDomeField at the blocker's position. Fields
 * register in a static list, animate their bubble and expire after Duration. Once per frame a
 * single field scans the scene's projectiles, slowing those inside any dome and restoring those
 * that left, and a GravityDomeSlowed marker keeps each change from being applied twice.
 */
using System.Collections.Generic;
using Photon.Pun;
using UnboundLib;
using UnboundLib.Networking;
using UnityEngine;

namespace LanroRex.Cards;

/// <summary>
/// Blocking raises a 6-second purple gravity dome around you: bullets inside
/// it move at 1% speed. 12-second cooldown, halved per extra copy.
/// </summary>
public class GravityDome : ChaosCard
{
    public static CardInfo Card;
    public readonly static Color Purple = new Color(0.6f, 0.4f, 1f);

    public const float Cooldown = 12f;
    public const float Duration = 6f;
    public const float Radius = 6f;
    public const float BulletSpeed = 0.01f;

    /// <summary>
    /// Halves per copy beyond the first: 1 copy gives 12 s, 2 copies 6 s, 3 copies 3 s. A count of
    /// 0 also gives 12 s.
    /// </summary>
    internal static float CooldownFor(Player player) =>
        Cooldown * Mathf.Pow(0.5f, Mathf.Max(0, Count(player, Card) - 1));

    protected override string GetTitle() => "Gravity Dome";

    protected override string GetDescription() =>
        "Blocking creates a gravity dome around you. Bullets inside it move 99% slower.\n" +
        "<color=#FFD24A>Combo with Earthquake</color>";

    protected override GameObject GetCardArt() =>
        CardArt.Template<Art.GravityDomeArt>("Gravity Dome art");

    protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Uncommon;

    protected override CardThemeColor.CardThemeColorType GetTheme() =>
        CardThemeColor.CardThemeColorType.MagicPink;

    protected override CardInfoStat[] CardStats() => new[]
    {
        Stat("HP", "+15%", true),
        Stat("Block CD", "-20%", true),
        Stat("Dome", "6s", true),
        Stat("Cooldown", "12s", false),
    };

    public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats,
        CharacterStatModifiers statModifiers, Block block)
    {
        statModifiers.health = 1.15f;
        // 0.8 matches the -20% block cooldown stat.
        block.cdMultiplier = 0.8f;
    }

    public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data,
        HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
    {
        Combos.MergeSoon(player);
        player.gameObject.GetOrAddComponent<GravityDomeMono>();
    }

    public override void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data,
        HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
    {
        // All copies share one component, so it is destroyed only when the count is one or less.
        if (Count(player, Card) <= 1)
            UnityEngine.Object.Destroy(player.GetComponent<GravityDomeMono>());
    }
}

public class GravityDomeMono : MonoBehaviour
{
    private Player _player;
    private float _readyAt;

    private void Start()
    {
        _player = GetComponent<Player>();
        // The handler is subscribed here and removed in OnDestroy, so a destroyed component stops
        // reacting to blocks.
        _player.data.block.BlockAction += OnBlock;
    }

    private void OnDestroy()
    {
        if (_player != null) _player.data.block.BlockAction -= OnBlock;
    }

    private void OnBlock(BlockTrigger.BlockTriggerType trigger)
    {
        // Only the owning client triggers domes. _readyAt is tracked locally and moves forward
        // only when a dome actually fires.
        if (!_player.data.view.IsMine || Time.time < _readyAt || _player.data.dead) return;
        _readyAt = Time.time + GravityDome.CooldownFor(_player);
        // The RPC runs on every client, this one included, and each builds its own field from the
        // sent position.
        NetworkingManager.RPC(typeof(GravityDomeMono), nameof(RPCA_Dome), (Vector2)transform.position);
    }

    [UnboundRPC]
    private static void RPCA_Dome(Vector2 at) =>
        new GameObject("Gravity Dome").AddComponent<GravityDomeField>().Init(at);
}

/// <summary>The world-space dome: drawn on every client, and every client slows
/// the bullets inside it in its own simulation.</summary>
public class GravityDomeField : MonoBehaviour
{
    /// <summary>
    /// Active holds every live dome. _updatedFrame records the last frame in which the bullet pass
    /// ran.
    /// </summary>
    private static readonly List<GravityDomeField> Active = new List<GravityDomeField>();
    private static int _updatedFrame = -1;

    private Vector2 _center;
    private float _age;
    private SpriteRenderer _dome;

    internal void Init(Vector2 at)
    {
        _center = at;
        transform.position = at;
        _dome = Sprites.Create("Gravity Dome bubble", CardArt.Sprite("dome"), at,
            1f, GravityDome.Purple, 55);
        _dome.transform.SetParent(transform, true);
        Sounds.Play(Sounds.Bubble, at, 1f, 0.8f);
        Active.Add(this);
    }

    private void Update()
    {
        _age += Time.deltaTime;
        if (_age >= GravityDome.Duration)
        {
            Destroy(gameObject);
            return;
        }

        // appear goes from 0 to 1 over the first 0.25 s. burst starts at 0 and overshoots 1 before
        // settling; for example, appear 0.3 gives about 1.16.
        var appear = _age / 0.25f;
        var burst = appear >= 1f ? 1f
            : 1f - Mathf.Exp(-6f * appear) * Mathf.Cos(10f * appear); // springy pop-in
        // The diameter is twice the radius with a 2% breathing wobble. Dividing by the sprite's
        // world width turns it into a scale factor.
        var diameter = GravityDome.Radius * 2f * burst * (1f + 0.02f * Mathf.Sin(_age * 6f));
        var reach = _dome.sprite != null ? _dome.sprite.bounds.size.x : 1f;
        _dome.transform.localScale = Vector3.one * diameter / reach;
        // Alpha holds at 0.55 until the last 0.4 s and then fades; at age 5.8 it is 0.275.
        float fade = 0.55f * Mathf.Clamp01((GravityDome.Duration - _age) / 0.4f);
        _dome.color = new Color(GravityDome.Purple.r, GravityDome.Purple.g, GravityDome.Purple.b, fade);

        // One shared pass per frame: every field resyncs the whole scene.
        if (_updatedFrame != Time.frameCount)
        {
            _updatedFrame = Time.frameCount;
            UpdateBullets();
        }
    }

    private void OnDestroy()
    {
        // Removing this field first and then rescanning at once restores bullets that were inside
        // only this dome.
        Active.Remove(this);
        UpdateBullets();
    }

    private static bool Inside(Vector2 position)
    {
        foreach (var field in Active)
            if (field != null && Vector2.Distance(position, field._center) <= GravityDome.Radius)
                return true;
        return false;
    }

    /// <summary>
    /// Bullets standing in any dome run at 1% speed; bullets that have left
    /// every dome get their speed back.
    /// </summary>
    private static void UpdateBullets()
    {
        foreach (var mover in Object.FindObjectsOfType<MoveTransform>())
        {
            // Only movers that carry a ProjectileHit count as bullets.
            if (mover.GetComponent<ProjectileHit>() == null) continue;
            var mark = mover.GetComponent<GravityDomeSlowed>();
            bool inside = Inside(mover.transform.position);
            if (inside && mark == null)
            {
                // The marker stops the 0.01 factor from being applied again on later frames while
                // the bullet stays inside.
                mover.multiplier *= GravityDome.BulletSpeed;
                mover.gameObject.AddComponent<GravityDomeSlowed>();
            }
            else if (!inside && mark != null)
            {
                // Dividing by 0.01 undoes the single multiplication made on entry.
                mover.multiplier /= GravityDome.BulletSpeed;
                Object.Destroy(mark);
            }
        }
    }
}

/// Marks a bullet that's currently being slowed by a dome, so leaving the dome,
/// or the field disappearing, can restore its speed exactly once.
public class GravityDomeSlowed : MonoBehaviour { }
