/*
 * Turns each bullet of a player holding this card into a slot-machine spin. Spin rolls once per
 * copy against cumulative slot weights and multiplies the hit's damage for every copy that lands a
 * slot. It then paints and scales the bullet for the rarest slot hit, and KeepDrillHitbox takes
 * back the hole growth that the extra damage would give a drilling bullet. A jackpot starts
 * Celebrate on the mod instance, which animates a banner and coins for 1.2 seconds and then
 * destroys them.
 */
using System.Collections;
using LanroRex.Art;
using UnityEngine;

namespace LanroRex.Cards;

/// <summary>
/// Secret combo: every bullet is a spin of a slot machine. Most are normal; some are
/// amplified. Regular copies never appear.
/// </summary>
public class Jackpot : ChaosCard
{
    public static CardInfo Card;

    // Lucky rolls come from the bullet's shared seed, so every client amplifies the same
    // bullet identically; a second card re-rolls independently.
    private static readonly (float Weight, float Damage, Color Core, float Scale)[] Slots =
    {
        (0.02f, 20f, new Color(1f, 0.82f, 0.2f), 2.2f),     // JACKPOT
        (0.08f, 6f, new Color(0.75f, 0.35f, 1f), 1.7f),
        (0.25f, 3f, new Color(0.3f, 0.85f, 1f), 1.3f),
    };
    /// <summary>
    /// Copy i rolls with key Salt + 100 * i, so copy 0 uses 7 and copy 1 uses 107, giving each copy
    /// its own roll from the same seed.
    /// </summary>
    public const int Salt = 7;

    protected override string GetTitle() => "Jackpot";
    protected override string GetDescription() =>
        "Secret combo! Every bullet spins a slot machine:\n" +
        "65% normal, 25% <color=#9be36b>x3</color>, 8% <color=#9be36b>x6</color>, 2% <color=#ffd04a>JACKPOT x20</color>";
    protected override GameObject GetCardArt() => CardArt.Template<JackpotArt>("Jackpot art");
    protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Rare;
    protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.FirepowerYellow;
    public override bool GetEnabled() => false;
    protected override CardInfoStat[] CardStats() => new[]
    {
        Stat("Ammo", "+3", positive: true),
        Stat("Reload time", "-15%", positive: true),
    };

    public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
    {
        gun.ammo = 3;
        gun.reloadTime = 0.85f;
    }

    internal static void Spin(Player player, GameObject bullet, ProjectileHit hit, float seed)
    {
        int copies = Count(player, Card);
        float before = hit.damage;
        bool jackpot = false;
        int chosen = -1;
        // Copies stack multiplicatively: with two copies landing x3 and x6, damage is multiplied
        // by 18.
        for (int i = 0; i < copies; i++)
        {
            float roll = SharedRandom.Roll(seed, Salt + 100 * i);
            float accumulated = 0f;
            // Weights add up as the loop walks, giving thresholds of 0.02, 0.10 and 0.35. A roll
            // of 0.05 misses slot 0 and lands slot 1 (x6), while a roll of 0.35 or more matches no
            // slot and leaves damage unchanged.
            for (int s = 0; s < Slots.Length; s++)
            {
                accumulated += Slots[s].Weight;
                if (roll < accumulated)
                {
                    hit.damage *= Slots[s].Damage;
                    // The lowest index is the rarest slot, so the bullet's look follows the best
                    // result among all copies.
                    chosen = chosen < 0 ? s : Mathf.Min(chosen, s);
                    jackpot |= s == 0;
                    break;
                }
            }
        }
        if (chosen < 0)
        {
            return;
        }
        BulletLook.Paint(bullet, Slots[chosen].Core);
        BulletLook.Scale(bullet, Slots[chosen].Scale);
        KeepDrillHitbox(bullet, before, hit.damage);
        if (jackpot)
        {
            LanroRex.Instance.StartCoroutine(Celebrate(player));
        }
    }

    /// <summary>
    /// A drilling bullet's hole grows with its damage; the extra radius that the amplified
    /// damage would add is taken back off the trail's size.
    /// </summary>
    private static void KeepDrillHitbox(GameObject bullet, float damageBefore, float damageAfter)
    {
        // Worked through: damage 55 gives 55^0.85/400 ≈ 0.075, and tripled to 165 it gives ≈
        // 0.192, so about 0.117 is taken off extraSize.
        float Radius(float damage) => Mathf.Clamp(Mathf.Pow(Mathf.Max(0f, damage), 0.85f) / 400f, 0f, 100f);

        RayCastTrail trail = bullet.GetComponent<RayCastTrail>();
        // Only bullets with both a RayCastTrail and a RayHitDrill, inactive children included, are
        // adjusted.
        if (trail == null || bullet.GetComponentInChildren<RayHitDrill>(true) == null)
        {
            return;
        }
        trail.extraSize -= Mathf.Max(0f, Radius(damageAfter) - Radius(damageBefore));
    }

    private static IEnumerator Celebrate(Player player)
    {
        Vector2 start = player.transform.position;
        Color gold = new Color(1f, 0.82f, 0.3f);
        TextMesh text = WorldText.Create("Jackpot text", Loc.T("JACKPOT!"),
            start, gold, 0.16f, 101);
        Sprite coin = CardArt.Sprite("coin_heads");
        SpriteRenderer[] pieces = new SpriteRenderer[14];
        Vector2[] velocity = new Vector2[14];
        for (int i = 0; i < 14; i++)
        {
            pieces[i] = Sprites.Create("Jackpot coin", coin, start, 0.7f, Color.white, 60);
            // Angles between 20 and 160 degrees send every coin upward, spread left and right, at
            // 8 to 16 units per second.
            float angle = UnityEngine.Random.Range(20f, 160f) * Mathf.Deg2Rad;
            velocity[i] = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * UnityEngine.Random.Range(8f, 16f);
        }
        // Over 1.2 seconds u runs from 0 to 1. Alpha 1 - u² keeps the text and coins bright early
        // and fades them quickly near the end.
        for (float t = 0f; t < 1.2f; t += Time.deltaTime)
        {
            float u = t / 1.2f;
            if (player != null)
            {
                text.transform.position = player.transform.position + Vector3.up * (2.4f + 0.8f * u);
            }
            // Damped wobble: the scale swings up to ±50% at 20 radians per second and decays by
            // e^-6t, so it has mostly settled after half a second.
            text.transform.localScale = Vector3.one * (1f + 0.5f * Mathf.Exp(-6f * t) * Mathf.Sin(20f * t));
            text.color = new Color(gold.r, gold.g, gold.b, 1f - u * u);
            for (int i = 0; i < 14; i++)
            {
                velocity[i] += Vector2.down * 30f * Time.deltaTime;
                pieces[i].transform.position += (Vector3)(velocity[i] * Time.deltaTime);
                pieces[i].transform.Rotate(0f, 0f, 400f * Time.deltaTime);
                pieces[i].color = new Color(1f, 1f, 1f, 1f - u * u);
            }
            yield return null;
        }
        Destroy(text.gameObject);
        foreach (SpriteRenderer piece in pieces)
        {
            Destroy(piece.gameObject);
        }
    }
}
