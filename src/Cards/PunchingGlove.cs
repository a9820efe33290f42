/*
 * Implements a card that throws a glove when the player blocks. The owner's client applies the
 * cooldown and sends RPCA_Throw, and each peer that receives it spawns a GloveProjectile under the
 * key "playerId:throwId". Only the owner's copy of the glove looks for opponents. On a hit,
 * RPCA_Punch squashes the glove on every peer and applies the push on the victim's own client.
 * Gloves that reach their range, or that meet a blocking opponent, leave the Flying map and fade
 * out.
 */
using System.Collections;
using System.Collections.Generic;
using LanroRex.Art;
using UnboundLib;
using UnboundLib.Networking;
using UnityEngine;

namespace LanroRex.Cards;

public class PunchingGlove : ChaosCard
{
    public static CardInfo Card;

    public const float Cooldown = 6f;
    public const float Range = 6f;

    // Each extra copy of the card halves the cooldown and adds RangePerCopy to the range.
    internal static float CooldownFor(Player player) => Cooldown * Mathf.Pow(0.5f, Mathf.Max(0, ChaosCard.Count(player, Card) - 1));
    internal static float RangeFor(Player player) => Range + (RangePerCopy * Mathf.Max(0, ChaosCard.Count(player, Card) - 1));
    public const float RangePerCopy = 2f;
    /// <summary>
    /// Measured in world units per second, so a 6-unit throw lasts about 0.15 s.
    /// </summary>
    public const float Speed = 40.5f;
    /// <summary>
    /// This is scaled by the owner's gun knockback at the moment of the punch, so a knockback of 3
    /// gives an impulse of 9000.
    /// </summary>
    public const float BasePush = 3000f;
    /// <summary>
    /// This upward part is added before normalizing, so a flat throw along (1, 0) pushes along
    /// about (0.97, 0.24).
    /// </summary>
    public const float Lift = 0.25f;

    protected override string GetTitle() => "Punching Glove";

    protected override string GetDescription() => "Blocking throws a glove through walls. It shoves the first opponent it hits, harder with more knockback.\n<color=#FFD24A>Combo with Punchy Bullets + Heavyweight</color>";

    protected override GameObject GetCardArt() => CardArt.Template<PunchingGloveArt>("Punching Glove art");

    protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Common;

    protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.DestructiveRed;

    protected override CardInfoStat[] CardStats() => new[]
    {
        Stat("Knockback", "+200%", true),
        Stat("Damage", "+10%", true),
        Stat("Cooldown", "6s"),
    };

    public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
    {
        gun.knockback = 3f;
        gun.damage = 1.1f;
    }

    public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
    {
        player.gameObject.GetOrAddComponent<PunchingGloveMono>();
        Combos.MergeSoon(player);
    }

    public override void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
    {
        // The component stays while another copy remains or while any Boxer card is held.
        if (ChaosCard.Count(player, Card) <= 1
            && ChaosCard.Count(player, Boxer.Card) == 0)
        {
            Object.Destroy(player.GetComponent<PunchingGloveMono>());
        }
    }
}

public class PunchingGloveMono : MonoBehaviour
{
    private Player _player;
    /// <summary>
    /// Time.time before which a block throws nothing.
    /// </summary>
    private float _readyAt;
    /// <summary>
    /// A counter for each thrower. Together with the player ID it forms the key that links every
    /// peer's copy of one glove.
    /// </summary>
    private int _throws;
    /// <summary>
    /// The map is static, so it serves every player's gloves on this peer.
    /// </summary>
    private static readonly Dictionary<string, GloveProjectile> Flying = new();

    private void Start()
    {
        _player = GetComponent<Player>();
        // Subscribed here and removed in OnDestroy, so a destroyed component leaves no handler on
        // the block.
        _player.data.block.BlockAction += OnBlock;
    }

    private void OnDestroy()
    {
        if (_player != null)
        {
            _player.data.block.BlockAction -= OnBlock;
        }
    }

    private void OnBlock(BlockTrigger.BlockTriggerType trigger)
    {
        // Only the owning client throws, so each block sends at most one RPC. The cooldown is set
        // before sending, so blocks during it are ignored.
        if (!_player.data.view.IsMine || Time.time < _readyAt || _player.data.dead)
        {
            return;
        }
        _readyAt = Time.time + PunchingGlove.CooldownFor(_player);

        Vector2 dir = _player.data.input.aimDirection;
        // Example: with projectileSpeed 1 the aim drops by 0.13 before normalizing, and at 2 it
        // drops by 0.065. The clamp keeps speeds below 1 from tilting it more.
        if (dir.sqrMagnitude > 0.01f)
        {
            // Tilt the aim slightly downward, less so the faster the gun's bullets fly.
            dir -= Vector2.up * 0.13f / Mathf.Clamp(_player.data.weaponHandler.gun.projectileSpeed, 1f, 100f);
        }
        // An aim near zero, which the tilt can also produce, falls back to throwing right.
        Vector2 direction = dir.sqrMagnitude > 0.01f ? dir.normalized : Vector2.right;
        float range = PunchingGlove.RangeFor(_player);

        // Start, direction and range are fixed here, so every peer flies the glove along the same
        // line.
        NetworkingManager.RPC(typeof(PunchingGloveMono), nameof(RPCA_Throw), _player.playerID, _throws++, (Vector2)_player.transform.position, direction, range);
    }

    [UnboundRPC]
    private static void RPCA_Throw(int playerId, int throwId, Vector2 start, Vector2 dir, float range)
    {
        Player owner = PlayerManager.instance.players.Find(p => p.playerID == playerId);
        if (owner == null)
        {
            return;
        }
        var glove = new GameObject("Punching glove").AddComponent<GloveProjectile>();
        glove.Init(owner, start, dir, range, $"{playerId}:{throwId}");
        // Registered so that RPCA_Punch and Forget can find this peer's copy by its key.
        Flying[glove.Key] = glove;
    }

    [UnboundRPC]
    private static void RPCA_Punch(string key, int victimId, Vector2 at, Vector2 force)
    {
        // The entry is removed first, so a second punch for the same key finds nothing. The null
        // check covers a glove that Unity has already destroyed.
        if (Flying.TryGetValue(key, out GloveProjectile glove))
        {
            Flying.Remove(key);
            if (glove != null)
            {
                glove.Punched(at);
            }
        }

        // Heard by everyone, struck player included
        Sounds.Play(Sounds.Punch, at, UnityEngine.Random.Range(0.92f, 1.08f));

        Player victim = PlayerManager.instance.players.Find(p => p.playerID == victimId);
        // Only the victim's own client applies the impulse, so the push happens once.
        if (victim != null && victim.data.view.IsMine && !victim.data.dead)
        {
            LanroRex.Log.LogInfo($"Punching Glove: player {victimId} punched ({force.magnitude:F0})");
            victim.data.healthHandler.CallTakeForce(force, ForceMode2D.Impulse, false);
        }
    }

    internal static void Punch(GloveProjectile glove, Player victim, Vector2 at)
    {
        // The force is built on the owner's client and sent in the RPC, so every peer receives the
        // same vector.
        Vector2 direction = (glove.Direction + (Vector2.up * PunchingGlove.Lift)).normalized;
        float knockback = glove.Owner.data.weaponHandler.gun.knockback;
        NetworkingManager.RPC(typeof(PunchingGloveMono), nameof(RPCA_Punch), glove.Key, victim.playerID, at, direction * PunchingGlove.BasePush * knockback);
    }

    internal static void Forget(GloveProjectile glove)
    {
        Flying.Remove(glove.Key);
    }
}

// Glove flying along a straight line; the owner's client detects the hit and sends the
// punch to everyone. Passes through walls; a blocking opponent stops it harmlessly.
public class GloveProjectile : MonoBehaviour
{
    /// <summary>
    /// Size is the drawn height of the glove in world units. Reach is extra hit radius added on top
    /// of each player's collider.
    /// </summary>
    private const float Size = 1.1f;
    private const float Reach = 0.45f;

    public Player Owner { get; private set; }
    public string Key { get; private set; }
    public Vector2 Direction { get; private set; }

    private SpriteRenderer _picture;
    private Vector2 _start;
    private float _range;
    private float _travelled;
    private bool _stopped;

    public void Init(Player owner, Vector2 start, Vector2 dir, float range, string key)
    {
        Owner = owner;
        Key = key;
        Direction = dir;
        _start = start;
        _range = range;
        transform.position = start;
        Sprite sprite = CardArt.Sprite("glove");
        _picture = Sprites.Create("Glove picture", sprite, start, 1f, Color.white, 60);
        _picture.transform.SetParent(transform);
        // Scales the sprite so its height equals Size. Example: a sprite 2.2 units tall gets a
        // scale of 0.5. Without a sprite the scale stays at 1.
        _picture.transform.localScale = Vector3.one * (sprite != null ? Size / sprite.bounds.size.y : 1f);
        float angle = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg;
        // Aiming left flips it vertically so it never draws upside-down.
        bool flip = dir.x < 0f;
        _picture.flipY = flip;
        transform.rotation = Quaternion.Euler(0f, 0f, angle);
    }

    private void Update()
    {
        if (_stopped)
        {
            return;
        }
        Vector2 from = transform.position;
        // The step is clamped to the range left, so _travelled ends exactly at _range and the
        // glove never overshoots.
        float step = Mathf.Min(PunchingGlove.Speed * Time.deltaTime, _range - _travelled);
        Vector2 to = from + (Direction * step);
        _travelled += step;
        transform.position = to;

        // Other peers only move their copy until RPCA_Punch or the range stops it.
        if (Owner != null && Owner.data.view.IsMine)
        {
            Player victim = FirstOpponent(from, to, out Vector2 at);
            if (victim != null)
            {
                _stopped = true;
                transform.position = at;
                // No RPC is sent for a blocking victim, so other peers' copies fly on to full
                // range.
                if (victim.data.block.IsBlocking())
                {
                    PunchingGloveMono.Forget(this);
                    StartCoroutine(FadeOut());
                }
                else
                {
                    PunchingGloveMono.Punch(this, victim, at);
                }
                return;
            }
        }
        if (_travelled >= _range)
        {
            _stopped = true;
            // Out of range: drop it from the flying list so a late punch can't squash it.
            PunchingGloveMono.Forget(this);
            StartCoroutine(FadeOut());
        }
    }

    // First living player from another team along this step of the travel line, within
    // Reach units of their collider.
    private Player FirstOpponent(Vector2 from, Vector2 to, out Vector2 at)
    {
        // If nothing is hit, at stays at the end of the step.
        at = to;
        Player best = null;
        float bestDistance = float.MaxValue;
        Vector2 span = to - from;
        float length = span.magnitude;
        foreach (Player player in PlayerManager.instance.players)
        {
            if (player == null || player == Owner || player.teamID == Owner.teamID || player.data.dead)
            {
                continue;
            }
            Vector2 target = player.transform.position;
            // Projects the player's position onto the step and clamps it to the segment. Example:
            // a step from (0,0) to (1,0) and a player at (0.6, 0.9) with 0.5 extents give along
            // 0.6, and the distance 0.9 ≤ 0.95, so it hits at (0.6, 0).
            float along = length > 0f ? Mathf.Clamp(Vector2.Dot(target - from, span / length), 0f, length) : 0f;
            Vector2 onLine = from + (length > 0f ? (span / length) * along : Vector2.zero);
            Collider2D collider = player.GetComponent<Collider2D>();
            // Uses the larger half-extent of the collider, or 0.5 when there is none. No wall test
            // is made anywhere on the path.
            float width = collider != null ? Mathf.Max(collider.bounds.extents.x, collider.bounds.extents.y) : 0.5f;
            // The smallest along wins, so the opponent met first on this step is chosen.
            if (Vector2.Distance(target, onLine) <= width + Reach && along < bestDistance)
            {
                best = player;
                bestDistance = along;
                at = onLine;
            }
        }
        return best;
    }

    internal void Punched(Vector2 at)
    {
        // Runs on every peer through RPCA_Punch, including the owner, whose copy has already
        // stopped at the same point.
        _stopped = true;
        transform.position = at;
        StartCoroutine(FadeOut(squash: true));
    }

    private IEnumerator FadeOut(bool squash = false)
    {
        Vector3 scale = _picture.transform.localScale;
        // Fades over 0.25 s, then destroys the glove object along with its child picture.
        for (float t = 0f; t < 0.25f; t += Time.deltaTime)
        {
            float p = t / 0.25f;
            _picture.color = new Color(1f, 1f, 1f, 1f - p);
            // sin(pπ) peaks at p = 0.5, where the glove is 60% as wide and 125% as tall as before.
            if (squash)
            {
                // Squashes flat and pops back while it fades.
                _picture.transform.localScale = new Vector3(
                    scale.x * (1f - (0.4f * Mathf.Sin(p * Mathf.PI))),
                    scale.y * (1f + (0.25f * Mathf.Sin(p * Mathf.PI))),
                    1f);
            }
            yield return null;
        }
        Destroy(gameObject);
    }
}
