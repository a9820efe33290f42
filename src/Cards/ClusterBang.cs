/*
 * Defines a card that raises move speed, shortens block cooldown and throws a combined grenade
 * when its holder blocks. ClusterBangMono listens to the player's BlockAction. On the owning
 * client it checks a cooldown and sends RPCA_Throw to every client, and each client builds a local
 * FlashbangProjectile keyed by player ID and throw counter. When that projectile lands, its
 * callback sends RPCA_Bang with the same key. Every client then removes and destroys its copy and
 * runs both the flashbang and the concussion burst at that point.
 */
using System;
using System.Collections.Generic;
using LanroRex.Art;
using UnboundLib;
using UnboundLib.Networking;
using UnityEngine;

namespace LanroRex.Cards
{
  public class ClusterBang : ChaosCard
  {
    public static CardInfo Card;

    public const float Cooldown = 6f;
    public const float Radius = 10f;
    public const float EffectTime = 3f;

    /// <summary>
    /// Each copy past the first halves the cooldown: one copy gives 6s, two give 3s, three give
    /// 1.5s; zero copies is clamped to the base 6s.
    /// </summary>
    internal static float CooldownFor(Player player)
      => Cooldown * Mathf.Pow(0.5f, Mathf.Max(0, Count(player, Card) - 1));

    protected override string GetTitle() => "Cluster Bang";
    protected override string GetDescription() => "Secret combo! Blocking throws a flashbang and a concussion grenade taped together: both go off at once, wider and longer. Hits you too.";
    protected override GameObject GetCardArt() => CardArt.Template<ClusterBangArt>("Cluster Bang art");
    protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Rare;
    protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.FirepowerYellow;

    public override bool GetEnabled() => false;

    protected override CardInfoStat[] CardStats() => new[]
    {
      Stat("Block CD", "-50%"), Stat("Move speed", "+50%"), Stat("Cooldown", "6s", false)
    };

    public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats,
      CharacterStatModifiers statModifiers, Block block)
    {
      // 1.5 gives the +50% move speed and 0.5 the -50% block cooldown listed in CardStats.
      statModifiers.movementSpeed = 1.5f;
      block.cdMultiplier = 0.5f;
    }

    public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data,
      HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
    {
      // GetOrAdd keeps a single thrower per player however many copies are taken.
      player.gameObject.GetOrAddComponent<ClusterBangMono>();
    }

    public override void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data,
      HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
    {
      // The component is destroyed only when at most one copy is counted, so removing one of
      // several copies keeps the shared thrower.
      if (Count(player, Card) <= 1)
        UnityEngine.Object.Destroy(player.GetComponent<ClusterBangMono>());
    }
  }

  public class ClusterBangMono : MonoBehaviour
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

    void Start()
    {
      _player = GetComponent<Player>();
      // Subscribed here and removed in OnDestroy, so destroying the component stops the throws.
      _player.data.block.BlockAction += OnBlock;
    }

    void OnDestroy()
    {
      if (_player != null) _player.data.block.BlockAction -= OnBlock;
    }

    void OnBlock(BlockTrigger.BlockTriggerType trigger)
    {
      // Only the client that owns the player's view reacts, so one block sends one RPC rather than
      // one per client.
      if (!_player.data.view.IsMine || Time.time < _readyAt || _player.data.dead) return;
      _readyAt = Time.time + ClusterBang.CooldownFor(_player);

      Vector2 aim = _player.data.aimDirection;
      // A near-zero aim falls back to throwing right instead of normalizing a tiny vector.
      Vector2 dir = aim.sqrMagnitude > 0.01f ? aim.normalized : Vector2.right;
      // Speed and gravity come from the gun's base bullet; the grenade flies at 1.5 times that
      // speed.
      FlashbangMono.BaseBullet(_player.data.weaponHandler.gun, out float speed, out float gravity);
      NetworkingManager.RPC(typeof(ClusterBangMono), nameof(RPCA_Throw),
        _player.playerID, _throws++, (Vector2)_player.transform.position, dir * speed * 1.5f, gravity);
    }

    /// <summary>
    /// Keyed by "playerId:throwId", which every client builds the same way, so RPCA_Bang finds its
    /// local copy.
    /// </summary>
    static readonly Dictionary<string, FlashbangProjectile> Flying = new Dictionary<string, FlashbangProjectile>();

    [UnboundRPC]
    static void RPCA_Throw(int playerId, int throwId, Vector2 start, Vector2 velocity, float gravity)
    {
      Player owner = PlayerManager.instance.players.Find(p => p.playerID == playerId);
      if (owner == null) return;

      Sprite art = CardArt.Sprite("clusterbang");
      SpriteRenderer body = Sprites.Create("Cluster Bang picture", art, start, 1f, Color.white, 60);
      // Scales the picture to 1.2 world units tall whatever the sprite's size.
      body.transform.localScale = Vector3.one * (art != null ? 1.2f / art.bounds.size.y : 1f);

      GameObject go = new GameObject("Cluster Bang");
      go.transform.position = start;
      // Keeping world position leaves the picture at the start point while it now moves with the
      // projectile object.
      body.transform.SetParent(go.transform, true);
      FlashbangProjectile projectile = go.AddComponent<FlashbangProjectile>();
      projectile.Init(owner, body.transform, velocity, gravity, $"{playerId}:{throwId}", throwId, Bang);
      Flying[projectile.Key] = projectile;
    }

    static void Bang(FlashbangProjectile projectile, Vector2 at)
    {
      // Broadcast from the landing callback so every client detonates at the same reported point.
      NetworkingManager.RPC(typeof(ClusterBangMono), nameof(RPCA_Bang),
        projectile.Owner.playerID, projectile.Key, at);
    }

    [UnboundRPC]
    static void RPCA_Bang(int playerId, string key, Vector2 at)
    {
      // A key that is not found still lets the burst play below.
      if (Flying.TryGetValue(key, out FlashbangProjectile projectile))
      {
        Flying.Remove(key);
        if (projectile != null) UnityEngine.Object.Destroy(projectile.gameObject);
      }

      // Both grenades go off together, wider and longer
      FlashbangMono.Burst(at, ClusterBang.Radius, ClusterBang.EffectTime, 0.9f);
      // Both bursts share the radius and duration; the concussion burst uses 0.6 as its sound
      // pitch.
      ConcussionGrenadeMono.Burst(at, ClusterBang.Radius, ClusterBang.EffectTime, 0.6f);
    }
  }
}
