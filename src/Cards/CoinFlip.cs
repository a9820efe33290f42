/*
 * Gives each holder a random stat swing every round. Heads multiplies damage; tails multiplies
 * attack speed and reload time. Each multiplier is raised to the power of the copy count. At round
 * start the master client, or an offline game, flips once for each holding player and sends
 * RPCA_Flip to every client, so all of them apply the same result. RPCA_Flip reverts and replaces
 * any earlier CoinFlipBonus, then starts a coin animation above the player; removing the last copy
 * destroys the bonus.
 */
using System.Collections;
using LanroRex.Art;
using LanroRex.Effects;
using UnboundLib;
using UnboundLib.GameModes;
using UnboundLib.Networking;
using UnityEngine;

namespace LanroRex.Cards
{
  public class CoinFlip : ChaosCard
  {
    public static CardInfo Card;

    public const float HeadsDamage = 2f;
    public const float TailsAttackSpeed = 1.5f;
    public const float TailsReload = 1.25f;

    protected override string GetTitle() => "Coin Flip";
    protected override string GetDescription() => "Flip a coin each round. Extra copies stack on the same flip.\n<color=#FFD24A>Combo with Gambler's Mag + Russian Roulette</color>";
    protected override GameObject GetCardArt() => CardArt.Template<CoinFlipArt>("Coin Flip art");
    protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Common;
    protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.FirepowerYellow;
    protected override CardInfoStat[] CardStats() => new[]
    {
      Stat("Heads", "+100% DMG"), Stat("Tails", "-50% ATKSPD", false), Stat("Tails", "+25% reload", false)
    };

    public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data,
      HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
    {
      Combos.MergeSoon(player);
      // In the sandbox, a flip happens as soon as the card is added instead of waiting for a round
      // start.
      if (TestTools.InSandbox)
      {
        // OnAddCard runs locally before the RPC reaches everyone, so flip after it lands
        LanroRex.Instance.ExecuteAfterFrames(2, () =>
          NetworkingManager.RPC(typeof(CoinFlip), nameof(RPCA_Flip), player.playerID, Random.value < 0.5f, Count(player, Card)));
      }
    }

    public override void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data,
      HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
    {
      // Destroyed only when at most one copy is counted, so losing one of several copies keeps the
      // current flip.
      if (Count(player, Card) <= 1)
        UnityEngine.Object.Destroy(player.GetComponent<CoinFlipBonus>());
    }

    internal static IEnumerator OnRoundStart(IGameModeHandler gm)
    {
      // Only one machine rolls, so every client receives the same result through the RPC.
      if (!Photon.Pun.PhotonNetwork.IsMasterClient && !Photon.Pun.PhotonNetwork.OfflineMode) yield break;
      foreach (Player player in PlayerManager.instance.players)
      {
        // Players without the card are skipped; copies is sent so every client uses the same
        // exponent.
        int copies = Count(player, Card);
        if (copies > 0)
          NetworkingManager.RPC(typeof(CoinFlip), nameof(RPCA_Flip), player.playerID, Random.value < 0.5f, copies);
      }
    }

    [UnboundRPC]
    static void RPCA_Flip(int playerId, bool heads, int copies)
    {
      Player player = PlayerManager.instance.players.Find(p => p.playerID == playerId);
      if (player == null) return;

      CoinFlipBonus old = player.GetComponent<CoinFlipBonus>();
      // Reverting before destroying undoes the last round's multipliers, so flips do not pile up
      // across rounds.
      if (old != null) { old.Revert(); UnityEngine.Object.Destroy(old); }

      CoinFlipBonus bonus = player.gameObject.AddComponent<CoinFlipBonus>();
      if (heads)
      {
        // Example: two copies on heads give 2^2 = 4 times damage.
        bonus.gunStatModifier.damage_mult = Mathf.Pow(HeadsDamage, copies);
      }
      else
      {
        // Example: two copies on tails give 1.5^2 = 2.25 for attack speed and 1.25^2 = 1.5625 for
        // reload time.
        bonus.gunStatModifier.attackSpeed_mult = Mathf.Pow(TailsAttackSpeed, copies);
        bonus.gunAmmoStatModifier.reloadTimeMultiplier_mult = Mathf.Pow(TailsReload, copies);
      }
      LanroRex.Log.LogInfo($"Coin Flip: player {playerId} got {(heads ? "heads" : "tails")} ({copies} copies)");
      LanroRex.Instance.StartCoroutine(Popup(player, heads));
    }

    internal static IEnumerator Popup(Player player, bool heads)
    {
      Sprite result = CardArt.Sprite(heads ? "coin_heads" : "coin_tails");
      Sprite other = CardArt.Sprite(heads ? "coin_tails" : "coin_heads");
      SpriteRenderer coin = Sprites.Create("Coin Flip coin", result, player.transform.position, 1f, Color.white, 100);
      // Five full turns on the way up, so the coin lands face-on and the landing pop is
      // the only size change after that
      float baseScale = result != null ? 1.8f / result.bounds.size.x : 1.8f;
      // The coin spins up for 1.1s and then holds; over the final 0.4s of the 3.1s its alpha falls
      // from 1 to 0.
      const float duration = 3.1f, riseTime = 1.1f;

      for (float t = 0f; t < duration; t += Time.deltaTime)
      {
        // Stops early if the player is destroyed during the animation.
        if (player == null) break;
        float p = Mathf.Clamp01(t / riseTime);
        // Ease-out for the rise: p 0.5 gives 0.75, so the spin slows near the top.
        float eased = 1f - (1f - p) * (1f - p);
        // eased runs 0 to 1, giving five cosine periods; the sign picks the face shown and the
        // magnitude narrows the width to fake the turn.
        float spin = Mathf.Cos(eased * 5f * 2f * Mathf.PI);
        // An arc up to 0.8 units that returns to zero when the rise ends.
        float lift = Mathf.Sin(p * Mathf.PI) * 0.8f;

        coin.sprite = spin >= 0f ? result : other;
        // Dampened sine after touchdown
        float pop = 0.25f * Mathf.Exp(-8f * (t - riseTime)) * Mathf.Sin(18f * (t - riseTime));
        float scale = t > riseTime ? 1f + pop : 1f;

        coin.transform.position = player.transform.position + Vector3.up * (3.2f + lift);
        // Width is clamped to at least 5% so the coin never disappears when edge-on.
        coin.transform.localScale = new Vector3(
          baseScale * Mathf.Max(0.05f, Mathf.Abs(spin)) * scale, baseScale * scale, 1f);
        // Hold through the landing, then fade
        coin.color = new Color(1f, 1f, 1f, Mathf.Clamp01((duration - t) / 0.4f));
        yield return null;
      }
      Object.Destroy(coin.gameObject);
    }
  }

  /// <summary>
  /// An empty subclass, so GetComponent finds this card's bonus and not another RoundBonus.
  /// </summary>
  public class CoinFlipBonus : RoundBonus { }
}
