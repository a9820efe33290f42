/*
 * Defines a card that shortens block cooldown and raises move speed, and whose holder throws a
 * grenade on blocking. The grenade silences and slows every living player near where it lands, the
 * thrower included. The owning client's OnBlock checks the cooldown and sends RPCA_Throw. Every
 * client builds a FlashbangProjectile keyed by player ID and throw count, and that projectile's
 * landing callback sends RPCA_Bang. Each client then removes its copy and runs Burst, which plays
 * a sound, starts the Shockwave visual and applies silence plus a slow of the same length. Cluster
 * Bang calls Burst with its own radius and duration.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using LanroRex.Art;
using UnboundLib;
using UnboundLib.Networking;
using UnityEngine;

namespace LanroRex.Cards
{
  public class ConcussionGrenade : ChaosCard
  {
    public static CardInfo Card;

    public const float Cooldown = 8f;
    public const float SilenceTime = 2f;
    public const float Radius = 8f;
    /// <summary>
    /// Tint shared by the shockwave ring and sparks.
    /// </summary>
    public static readonly Color Yellow = new Color(1f, 0.85f, 0.2f);

    /// <summary>
    /// Each copy past the first halves it: 8s for one copy, 4s for two, 2s for three.
    /// </summary>
    internal static float CooldownFor(Player player)
      => Cooldown * Mathf.Pow(0.5f, Mathf.Max(0, Count(player, Card) - 1));

    protected override string GetTitle() => "Concussion Grenade";
    protected override string GetDescription() => "Blocking throws a concussion grenade at your cursor. Anyone near the bang, you too, is silenced and slowed for 2s.\n<color=#FFD24A>Combo with Flashbang</color>";
    protected override GameObject GetCardArt() => CardArt.Template<ConcussionGrenadeArt>("Concussion Grenade art");
    protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Uncommon;
    protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.TechWhite;
    protected override CardInfoStat[] CardStats() => new[]
    {
      Stat("Block CD", "-20%"), Stat("Move speed", "+20%"), Stat("Silence", "2s"), Stat("Slow", "50%"), Stat("Cooldown", "8s", false)
    };

    public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats,
      CharacterStatModifiers statModifiers, Block block)
    {
      // 0.8 gives the -20% block cooldown and 1.2 the +20% move speed listed in CardStats.
      block.cdMultiplier = 0.8f;
      statModifiers.movementSpeed = 1.2f;
    }

    public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data,
      HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
    {
      // GetOrAdd keeps a single thrower per player across copies.
      player.gameObject.GetOrAddComponent<ConcussionGrenadeMono>();
      Combos.MergeSoon(player);
    }

    public override void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data,
      HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
    {
      // Destroyed only when at most one copy is counted, so removing one of several copies keeps
      // the thrower.
      if (Count(player, Card) <= 1)
        UnityEngine.Object.Destroy(player.GetComponent<ConcussionGrenadeMono>());
    }
  }

  public class ConcussionGrenadeMono : MonoBehaviour
  {
    Player _player;
    /// <summary>
    /// Time.time at which the next block may throw again.
    /// </summary>
    float _readyAt;
    /// <summary>
    /// Per-player counter that makes each throw's key distinct.
    /// </summary>
    int _throws;
    /// <summary>
    /// Separate from Cluster Bang's table; keys "playerId:throwId" are built identically on every
    /// client.
    /// </summary>
    static readonly Dictionary<string, FlashbangProjectile> Flying = new Dictionary<string, FlashbangProjectile>();

    void Start()
    {
      _player = GetComponent<Player>();
      // Removed again in OnDestroy, so destroying the component stops the throws.
      _player.data.block.BlockAction += OnBlock;
    }

    void OnDestroy()
    {
      if (_player != null) _player.data.block.BlockAction -= OnBlock;
    }

    void OnBlock(BlockTrigger.BlockTriggerType trigger)
    {
      // Only the client owning the player's view reacts, so one block sends one RPC.
      if (!_player.data.view.IsMine || Time.time < _readyAt || _player.data.dead) return;
      _readyAt = Time.time + ConcussionGrenade.CooldownFor(_player);

      Vector2 aim = _player.data.aimDirection;
      // A near-zero aim falls back to throwing right.
      Vector2 dir = aim.sqrMagnitude > 0.01f ? aim.normalized : Vector2.right;
      FlashbangMono.BaseBullet(_player.data.weaponHandler.gun, out float speed, out float gravity);
      // Throw speed is 1.5 times the gun's base bullet speed, and the post-incremented counter
      // gives this throw its own key.
      NetworkingManager.RPC(typeof(ConcussionGrenadeMono), nameof(RPCA_Throw),
        _player.playerID, _throws++, (Vector2)_player.transform.position, dir * speed * 1.5f, gravity);
    }

    [UnboundRPC]
    static void RPCA_Throw(int playerId, int throwId, Vector2 start, Vector2 velocity, float gravity)
    {
      Player owner = PlayerManager.instance.players.Find(p => p.playerID == playerId);
      if (owner == null) return;

      Sprite art = CardArt.Sprite("concussiongrenade");
      SpriteRenderer body = Sprites.Create("Concussion grenade picture", art, start, 1f, Color.white, 60);
      // Scales the picture to 1 world unit tall whatever the sprite's size.
      body.transform.localScale = Vector3.one * (art != null ? 1f / art.bounds.size.y : 1f);

      GameObject go = new GameObject("Concussion grenade");
      go.transform.position = start;
      // Keeping world position leaves the picture at the start point while it moves with the
      // projectile.
      body.transform.SetParent(go.transform, true);
      FlashbangProjectile projectile = go.AddComponent<FlashbangProjectile>();
      projectile.Init(owner, body.transform, velocity, gravity, $"{playerId}:{throwId}", throwId, Bang);
      Flying[projectile.Key] = projectile;
    }

    static void Bang(FlashbangProjectile projectile, Vector2 at)
    {
      // Broadcast from the landing callback so every client detonates at the same point.
      NetworkingManager.RPC(typeof(ConcussionGrenadeMono), nameof(RPCA_Bang),
        projectile.Owner.playerID, projectile.Key, at);
    }

    [UnboundRPC]
    static void RPCA_Bang(int playerId, string key, Vector2 at)
    {
      // A key that is not found still lets the burst play.
      if (Flying.TryGetValue(key, out FlashbangProjectile projectile))
      {
        Flying.Remove(key);
        if (projectile != null) UnityEngine.Object.Destroy(projectile.gameObject);
      }
      // 0.65 is the sound pitch for a plain concussion grenade.
      Burst(at, ConcussionGrenade.Radius, ConcussionGrenade.SilenceTime, 0.65f);
    }

    // Shared with Cluster Bang
    internal static void Burst(Vector2 at, float radius, float silenceTime, float pitch)
    {
      Sounds.Play(Sounds.Flashbang, at, pitch, 1f);
      LanroRex.Instance.StartCoroutine(Shockwave(at, radius));
      foreach (Player player in PlayerManager.instance.players)
      {
        // Dead players are skipped; a player exactly at the radius is still hit, since only a
        // larger distance is skipped.
        if (player.data.dead) continue;
        if (Vector2.Distance(player.transform.position, at) > radius) continue;
        LanroRex.Log.LogInfo($"Concussion Grenade: player {player.playerID} silenced for {silenceTime}s");
        // Called locally on each client, since Burst itself runs from an RPC on every client.
        player.data.silenceHandler.RPCA_AddSilence(silenceTime);
        // Slowed for as long as the silence lasts
        FlashbangSlow.Apply(player, silenceTime);
      }
    }

    static IEnumerator Shockwave(Vector2 center, float radius)
    {
      // Ring and core start at scale 0.1; sorting orders 55, 56 and 57 stack ring, core and
      // sparks.
      SpriteRenderer ring = Sprites.Create("Concussion grenade ring", Sprites.Ring, center, 0.1f, ConcussionGrenade.Yellow, 55);
      SpriteRenderer core = Sprites.Create("Concussion grenade flash", Sprites.Circle, center, 0.1f, new Color(1f, 1f, 0.8f, 0.9f), 56);

      // Sparks flying out to just inside the blast edge
      var sparks = new List<(SpriteRenderer sr, Vector2 dir)>();
      for (int i = 0; i < 8; i++)
      {
        // Eight directions 45 degrees apart, each jittered by up to 0.2 radians.
        float angle = i * Mathf.PI / 4f + UnityEngine.Random.Range(-0.2f, 0.2f);
        sparks.Add((Sprites.Create("Concussion grenade spark", CardArt.Sprite("spark"), center, 0.8f, ConcussionGrenade.Yellow, 57),
          new Vector2(Mathf.Cos(angle), Mathf.Sin(angle))));
      }

      const float duration = 0.35f;
      for (float t = 0f; t < duration; t += Time.deltaTime)
      {
        float p = t / duration;
        // The square root makes the ring grow fast and then slow, ending at scale radius*2, e.g.
        // 16 for radius 8.
        ring.transform.localScale = Vector3.one * Mathf.Lerp(1f, radius * 2f, Mathf.Sqrt(p));
        ring.color = new Color(ConcussionGrenade.Yellow.r, ConcussionGrenade.Yellow.g, ConcussionGrenade.Yellow.b, 1f - p);
        // The core shrinks from scale 3 to 0.5 while fading out.
        core.transform.localScale = Vector3.one * Mathf.Lerp(3f, 0.5f, p);
        core.color = new Color(1f, 1f, 0.8f, 0.9f * (1f - p));
        foreach (var (sr, dir) in sparks)
        {
          // Sparks travel to 80% of the radius, 6.4 units for radius 8.
          sr.transform.position = center + dir * radius * 0.8f * Mathf.Sqrt(p);
          sr.color = new Color(1f, 1f, 1f, 1f - p);
        }
        yield return null;
      }
      // Every visual is destroyed once the 0.35s animation ends.
      UnityEngine.Object.Destroy(ring.gameObject);
      UnityEngine.Object.Destroy(core.gameObject);
      foreach (var (sr, _) in sparks) UnityEngine.Object.Destroy(sr.gameObject);
    }
  }
}
