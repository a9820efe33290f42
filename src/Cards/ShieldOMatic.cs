/*
 * Lets Shield-o-matic holders block a bullet that is about to hit them, without input, and then
 * wait out a cooldown. A Harmony prefix on ProjectileHit.Hit runs on the shooter's client and
 * checks whether the target's AutoShieldMono is ready. If it is, the prefix makes the target block
 * and sends an RPC so the other clients start the same cooldown. The card also sets the block
 * cooldown multiplier to 0.85.
 */
using UnityEngine;
using HarmonyLib;
using UnboundLib;
using UnboundLib.Cards;
using UnboundLib.Networking;
using LanroRex.Art;

namespace LanroRex.Cards;

public class ShieldOMatic : ChaosCard
{
    public static CardInfo Card;
    /// <summary>
    /// CooldownFor gives 12s for one copy, 6s for two and 3s for three; with no copies the exponent
    /// is clamped to 0, which also gives 12s.
    /// </summary>
    public const float Cooldown = 12f;

    // Each copy halves the wait
    internal static float CooldownFor(Player player) =>
        Cooldown * Mathf.Pow(0.5f, Mathf.Max(0, Count(player, Card) - 1));

    protected override string GetTitle() => "Shield-o-matic";
    protected override string GetDescription() => "Automatically blocks the next bullet that would hit you. Copies halve the cooldown.\n<color=#FFD24A>Combo with Déjà Vu</color>";
    protected override GameObject GetCardArt() => CardArt.Template<ShieldOMaticArt>("Shield-o-matic art");
    protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Uncommon;
    protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.DefensiveBlue;
    protected override CardInfoStat[] CardStats() => new CardInfoStat[]
    {
        Stat("Auto-block", $"{Cooldown:0}s"), Stat("Block cooldown","-15%"),
    };

    public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers, Block block)
        => block.cdMultiplier = 0.85f;

    public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
    {
        // One component per player; extra copies only shorten its cooldown.
        player.gameObject.GetOrAddComponent<AutoShieldMono>();
        Combos.MergeSoon(player);
    }

    public override void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
    {
        if (Count(player, Card) <= 1)
            Object.Destroy(player.GetComponent<AutoShieldMono>());
    }
}

public class AutoShieldMono : MonoBehaviour
{
    private Player _player;
    /// <summary>
    /// Starts at zero, so the shield is ready for the first bullet that arrives.
    /// </summary>
    private float _readyAt;

    public bool Ready => Time.time >= _readyAt && _player != null && !_player.data.dead;

    private void Start()
    {
        _player = GetComponent<Player>();
    }

    public void Use() => _readyAt = Time.time + ShieldOMatic.CooldownFor(_player);

    // A bullet that was going to hit us is blocked instead.
    // Runs on the shooter's client
    public void TriggerFromShooter()
    {
        Use();
        // Use runs before the block, so Ready is already false for any other hit checked after
        // this one.
        _player.data.block.CallDoBlock(true, true, BlockTrigger.BlockTriggerType.Default);
        // The other clients only start the cooldown; this client has already set its own through
        // Use.
        NetworkingManager.RPC_Others(typeof(AutoShieldMono), nameof(RPCA_Used), _player.playerID);
    }

    // Starts the same cooldown on the other clients
    [UnboundRPC]
    private static void RPCA_Used(int playerId)
    {
        var player = PlayerManager.instance.players.Find(p => p.playerID == playerId);
        var mono = player != null ? player.GetComponent<AutoShieldMono>() : null;
        if (mono != null) mono.Use();
    }
}

[HarmonyPatch(typeof(ProjectileHit), "Hit")]
internal static class AutoShieldPatch
{
    // Prefix on the shooter
    private static void Prefix(ProjectileHit __instance, HitInfo hit, System.Collections.Generic.List<HealthHandler> ___playersHit)
    {
        // Only the client that owns the projectile decides, so the shield is triggered once per
        // hit.
        if (!__instance.view.IsMine || hit.transform == null) return;

        var target = hit.transform.GetComponent<Player>();
        // Skips hits on the shooter, targets this bullet has already hit, and targets already
        // blocking, so no shield charge is spent on them.
        if (target == null || target == __instance.ownPlayer || ___playersHit.Contains(target.data.healthHandler) || target.data.block.IsBlocking()) return;
        if (__instance.GetComponent<BoulderBullet>() != null) return;  // unblockable

        var mono = target.GetComponent<AutoShieldMono>();
        if (mono != null && mono.Ready)
            mono.TriggerFromShooter();
    }
}
