/*
 * Gives each player holding Roll the Dice one random face from one to six per copy, and turns each
 * face into a stat bonus. The host picks the faces in RollFor and sends one RPCA_Roll per copy, so
 * every client builds the same DiceBonus components and plays the same die popup. RollFor is
 * called for every player from OnRoundStart, or from OnAddCard in the sandbox. DiceBonus maps a
 * face to modifier values in Setup and hooks blocks or ammo in OnStart. DiceAmmoPatch skips
 * GunAmmo.Shoot for a player holding a face-six bonus.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Photon.Pun;
using UnboundLib;
using UnboundLib.Cards;
using UnboundLib.GameModes;
using UnboundLib.Networking;
using LanroRex.Art;
using LanroRex.Effects;

namespace LanroRex.Cards;

public class RollTheDice : ChaosCard
{
    public static CardInfo Card;

    protected override string GetTitle() => "Roll the Dice";
    protected override string GetDescription() =>
        "Roll a die every round:\n" +
        "<color=#ff5a5a>1:</color> -60% HP, +100% block CD\n" +
        "<color=#9be36b>2:</color> +4 extra blocks, every block throws a grenade (100% DPS)\n" +
        "<color=#9be36b>3:</color> +750% damage, 1 ammo, +50% bullet size\n" +
        "<color=#9be36b>4:</color> +100% HP, +150% lifesteal, DMG taken over 5s\n" +
        "<color=#9be36b>5:</color> +10 bounces, +25% dmg & +10% bullet speed per bounce\n" +
        "<color=#ffd04a>6: JACKPOT</color>";
    protected override GameObject GetCardArt() => CardArt.Template<RollTheDiceArt>("Roll the Dice art");
    protected override CardInfo.Rarity GetRarity() => ModdedRarity("Epic", CardInfo.Rarity.Rare);
    protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.EvilPurple;
    protected override CardInfoStat[] CardStats() => new CardInfoStat[] { };

    /// <summary>
    /// Offline play counts as host, so rolls still happen in single player; clients never roll and
    /// only receive faces through RPCA_Roll.
    /// </summary>
    private static bool IsHost => PhotonNetwork.IsMasterClient || PhotonNetwork.OfflineMode;

    public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
    {
        // Adding the card rolls at once only in the sandbox and only on the host; otherwise the
        // first roll waits for OnRoundStart.
        if (!TestTools.InSandbox || !IsHost) return;

        LanroRex.Instance.ExecuteAfterFrames(2, () => RollFor(player));
    }

    public override void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
    {
        // A count of one or less is taken as the last copy leaving, so every DiceBonus on the
        // player is destroyed; with copies left, the current bonuses stay until the next roll.
        if (Count(player, Card) <= 1)
            foreach (var bonus in player.GetComponents<DiceBonus>())
                Object.Destroy(bonus);
    }

    internal static IEnumerator OnRoundStart(IGameModeHandler gm)
    {
        if (IsHost)
            foreach (var player in PlayerManager.instance.players)
                RollFor(player);
        yield break;
    }

    private static void RollFor(Player player)
    {
        int copies = Count(player, Card);
        // One die per copy: with three copies, three RPCs go out with index 0, 1 and 2 and dice 3.
        // Random.Range with int bounds excludes 7, so faces run from 1 to 6.
        for (int i = 0; i < copies; i++)
            NetworkingManager.RPC(typeof(RollTheDice), nameof(RPCA_Roll), player.playerID, Random.Range(1, 7), i, copies);
    }

    [UnboundRPC]
    private static void RPCA_Roll(int playerId, int face, int index, int dice)
    {
        var player = PlayerManager.instance.players.Find(p => p.playerID == playerId);
        if (player == null) return;

        // Only the first die of a roll clears the previous bonuses, so the later dice of the same
        // roll stack next to it instead of replacing each other.
        if (index == 0)
            foreach (var old in player.GetComponents<DiceBonus>())
            {
                old.Revert();
                Object.Destroy(old);
            }

        var bonus = player.gameObject.AddComponent<DiceBonus>();
        bonus.Setup(face);

        LanroRex.Log.LogInfo($"Roll the Dice: player {playerId} rolled a {face}");
        LanroRex.Instance.StartCoroutine(Popup(player, face, index, dice));
    }

    private static IEnumerator Popup(Player player, int face, int index, int dice)
    {
        // Places the dice side by side, 1.9 units apart and centred on the player: with dice 3,
        // indices 0, 1 and 2 get offsets -1.9, 0 and 1.9; a single die gets 0.
        float offset = (index - (dice - 1) / 2f) * 1.9f;
        var sr = Sprites.Create("Roll the Dice die", CardArt.Sprite("die_" + face), player.transform.position, 1f, Color.white, 100);
        // Scales the sprite to 1.6 world units wide, whatever its pixel size; without a sprite the
        // raw scale 1.6 is used.
        float baseScale = sr.sprite != null ? 1.6f / sr.sprite.bounds.size.x : 1.6f;

        // The die tumbles for 1.1s, then shows the rolled face and settles, and it fades out over
        // the last 0.4s of 3.3s.
        const float total = 3.3f;
        int shown = face;
        float nextFlick = 0f;
        for (float t = 0f; t < total; t += Time.deltaTime)
        {
            // Stops early if the player object is gone; the sprite is still destroyed after the
            // loop.
            if (player == null) break;

            float k = Mathf.Clamp01(t / 1.1f);
            if (t < 1.1f && t >= nextFlick)
            {
                // Adding 0 to 4 and wrapping into 1..6 moves the face forward by 1 to 5 steps, so
                // each flick shows a different face: shown 6 with 0 added gives 1.
                shown = (shown + Random.Range(0, 5)) % 6 + 1;
                // Flicks slow from one every 0.05s to one every 0.2s as the tumble nears its end.
                nextFlick = t + Mathf.Lerp(0.05f, 0.2f, k);
            }
            if (t >= 1.1f) shown = face;

            sr.sprite = CardArt.Sprite("die_" + shown);

            // Three hops, from the sine over 3π, that shrink to nothing as k reaches 1 and stay
            // under 0.8 units.
            float bounce = Mathf.Abs(Mathf.Sin(k * Mathf.PI * 3f)) * (1f - k) * 0.8f;
            // The spin eases out from 720 degrees to 0, following the square of the remaining
            // tumble time.
            float spin = (1f - k) * (1f - k) * 720f;
            // After landing, the scale wobbles on a decaying sine of up to about 25% that dies out
            // within about half a second.
            float stomp = t > 1.1f
                ? 1f + 0.25f * Mathf.Exp(-8f * (t - 1.1f)) * Mathf.Sin(18f * (t - 1.1f))
                : 1f;

            sr.transform.position = player.transform.position + new Vector3(offset, 3.2f + bounce, 0f);
            sr.transform.rotation = Quaternion.Euler(0f, 0f, spin);
            sr.transform.localScale = Vector3.one * (baseScale * stomp);
            // Alpha stays 1 until 2.9s, then falls in a straight line to 0 at 3.3s.
            sr.color = new Color(1f, 1f, 1f, Mathf.Clamp01((total - t) / 0.4f));
            yield return null;
        }
        Object.Destroy(sr.gameObject);
    }
}

/// <summary>
/// Holds the modifiers for one rolled face; RollTheDice adds one per die and removes them on the
/// next first die or when the last card is removed.
/// </summary>
public class DiceBonus : RoundBonus
{
    public int Face { get; private set; }
    /// <summary>
    /// DiceAmmoPatch reads this to let face six fire without spending ammo.
    /// </summary>
    public bool InfiniteAmmo => Face == 6;
    public const float OneShotSize = 1.5f;

    public void Setup(int face)
    {
        Face = face;
        switch (face)
        {
            case 1:
                // 0.4 times max health is the -60% HP, and twice the block cooldown is the +100%
                // block CD from the description.
                characterDataModifier.maxHealth_mult = 0.4f;
                blockModifier.cdMultiplier_mult = 2f;
                break;
            case 2:
                blockModifier.additionalBlocks_add = 4;
                break;
            case 3:
                // 8.5 times damage is +750%, so 40 damage becomes 340; the ammo multiplier of 0
                // plus 1 added is the description's single round.
                gunStatModifier.damage_mult = 8.5f;
                gunAmmoStatModifier.maxAmmo_mult = 0;
                gunAmmoStatModifier.maxAmmo_add = 1;
                break;
            case 4:
                characterDataModifier.maxHealth_mult = 2f;
                // 1.5 lifesteal is the +150%, and damage taken is spread over 5 extra seconds.
                characterStatModifiersModifier.lifeSteal_add = 1.5f;
                characterStatModifiersModifier.secondsToTakeDamageOver_add = 5f;
                break;
            case 5:
                // Ten extra bounces, each multiplying damage by 1.25 and bullet speed by 1.1.
                gunStatModifier.reflects_add = 10;
                gunStatModifier.dmgMOnBounce_mult = 1.25f;
                gunStatModifier.speedMOnBounce_mult = 1.1f;
                break;
            case 6:
                // Face six sets no ammo modifier; its free shots come from DiceAmmoPatch.
                gunStatModifier.attackSpeed_mult = 1f / 11f;
                gunStatModifier.projectileSpeed_mult = 2.5f;
                break;
        }
    }

    public override void OnStart()
    {
        base.OnStart();
        // Only face two listens to blocks, so only that face throws grenades.
        if (Face == 2)
            block.BlockAction += GrenadeGuard;
        // Faces six and three redraw the ammo display after base.OnStart has run; face six also
        // clears any reload in progress.
        if (Face == 6 && gunAmmo != null)
        {
            gunAmmo.ReDrawTotalBullets();
            gun.isReloading = false;
        }
        if (Face == 3 && gunAmmo != null)
            gunAmmo.ReDrawTotalBullets();
    }

    public override void OnOnDestroy()
    {
        base.OnOnDestroy();
        // Unsubscribes for every face, since removing a handler that was never added does nothing;
        // block may already be destroyed, hence the null check.
        if (block != null)
            block.BlockAction -= GrenadeGuard;
    }

    private void GrenadeGuard(BlockTrigger.BlockTriggerType trigger)
    {
        // Only Default and Echo triggers throw. Only the living owner's client throws, so each
        // block makes one grenade rather than one per client.
        if (trigger == BlockTrigger.BlockTriggerType.Default || trigger == BlockTrigger.BlockTriggerType.Echo)
            if (data != null && !data.dead && data.view.IsMine)
            {
                // Only Default blocks are logged, not Echo blocks.
                if (trigger == BlockTrigger.BlockTriggerType.Default)
                    LanroRex.Log.LogInfo($"Roll the Dice: player {player.playerID} blocks with face 2, {block.additionalBlocks} extra blocks");
                DiceGrenade.Throw(player);
            }
    }
}

[HarmonyLib.HarmonyPatch(typeof(GunAmmo), "Shoot")]
internal static class DiceAmmoPatch
{
    // Face 6 shoots for free
    private static bool Prefix(GunAmmo __instance)
    {
        var gun = __instance.GetComponentInParent<Gun>();
        var player = gun != null ? gun.player : null;
        // Returning false skips the original Shoot, so a player with any face-six bonus fires
        // without using ammo; a gun with no player always runs Shoot as normal.
        return player == null || !player.GetComponents<DiceBonus>().Any(d => d.InfiniteAmmo);
    }
}
