using System.Collections;
using System.Collections.Generic;
using UnboundLib;
using UnityEngine;

namespace LanroRex.Cards
{
    // A secret, undrawn combo.
    // 
    // Your bullets are gloves, reaching 6 units at your bullet speed and flying through walls.
    // If they put someone into a wall, they are stunned for a second and a half.
    public class Boxer : ChaosCard
    {
        public static CardInfo Card;

        public const float Range = 6f; // units at OwnSpeed, the straight gloves reach
        public const float MaxRange = 10f; // what a very fast bullet can give you
        public const float OwnSpeed = 1.35f; // a bullet speed +35%: the counterweight for ignoreWalls

        // The reach grows with the square root of the bullet speed, from 6 at the speed this card
        // sets up to 10. Below OwnSpeed the 6 floor wins.
        internal static float ReachOf(Gun gun)
            => gun == null ? Range : Mathf.Clamp(Range * Mathf.Sqrt(Mathf.Max(0f, gun.projectileSpeed) / OwnSpeed), Range, MaxRange);
        public const float StunTime = 1.5f;
        public const float SlamWindow = 0.6f; // a slam this fast is always a throw into a wall
        public const float SlamSpeed = 15f; // how fast the glove has to move to dent a wall

        protected override string GetTitle() => "Boxer";
        protected override string GetDescription() => "Secret combo! Your bullets are punching gloves: 6 units, through walls.\nKnock someone into a wall to stun them for 1.5s.";
        protected override GameObject GetCardArt() => CardArt.Template<Art.BoxerArt>("Boxer art");
        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Rare;
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.DestructiveRed;
        public override bool GetEnabled() => false; // shown only by the secret-combo sandbox

        protected override CardInfoStat[] CardStats() => new[]
        {
            Stat("Knockback", "+444%", true),
            Stat("HP", "+66%", true),
            Stat("Damage", "+15%", true),
            Stat("Ammo", "Infinite", true),
            Stat("Size", "+15%", false),
        };

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
        {
            // 5.44 matches the +444% knockback stat.
            gun.knockback = 5.44f;
            gun.ignoreWalls = true;
            gun.projectileSpeed = OwnSpeed;
            gun.damage = 1.15f; // +15%
            statModifiers.health = 1.66f;
            statModifiers.sizeMultiplier = 1.15f;
        }

        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            // Extra copies reuse the same components.
            player.gameObject.GetOrAddComponent<PunchingGloveMono>();
            player.gameObject.GetOrAddComponent<BoxerLook>();
        }

        public override void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            // The components are removed only when the last Boxer copy goes.
            if (Count(player, Card) <= 1)
            {
                Object.Destroy(player.GetComponent<BoxerLook>());
                // The glove stays while punching gloves do.
                if (Count(player, PunchingGlove.Card) == 0) Object.Destroy(player.GetComponent<PunchingGloveMono>());
            }
        }

        [UnboundLib.Networking.UnboundRPC]
        internal static void RPCA_Slam(int playerId, Vector2 at)
        {
            Player player = PlayerManager.instance.players.Find(p => p.playerID == playerId);
            // Runs on every client. Unknown or dead players are not stunned.
            if (player == null || player.data.dead) return;
            player.data.stunHandler.AddStun(StunTime);
            Sounds.Play(Sounds.Punch, at, 0.8f, 1f);
            LanroRex.Instance.StartCoroutine(Bam(player, at));
        }

        // Yellow BAM! where the hit landed, with a ring of stars over the player, for as long as the stun lasts.
        internal static IEnumerator Bam(Player player, Vector2 at) { return Bam(player, at, StunTime, "BAM!", new Color(1f, 0.85f, 0.2f)); }

        // The same poster with its own stun time, word and colour.
        internal static IEnumerator Bam(Player player, Vector2 at, float stunTime, string word, Color gold)
        {
            TextMesh text = WorldText.Create("Boxer BAM", Loc.T(word), at, gold, 0.14f, 101, UnityEngine.TextAnchor.MiddleCenter);

            List<SpriteRenderer> stars = new List<SpriteRenderer>();
            for (int i = 0; i < 3; i++)
                stars.Add(Sprites.Create("Boxer star", CardArt.Sprite("twinkle"), player.transform.position, 0.45f, gold, 100));

            for (float f = 0f; f < stunTime; f += Time.deltaTime)
            {
                float pop = Mathf.Clamp01(f / 0.15f);
                // Grows in over 0.15 s with a damped wobble that starts at up to 30% overshoot.
                text.transform.localScale = Vector3.one * (pop * (1f + 0.3f * Mathf.Exp(-8f * f) * Mathf.Sin(30f * f)));
                // Fades on StunTime, not on stunTime: fully visible until 0.25 s, gone at 0.75 s.
                text.color = new Color(gold.r, gold.g, gold.b, Mathf.Clamp01(StunTime - f * 2f));

                // The loop ends early if the player is gone. Text and stars are still destroyed
                // below.
                if (player == null) break;
                Vector3 head = player.transform.position + Vector3.up * (1.2f * player.transform.localScale.y + 0.4f);
                for (int i = 0; i < stars.Count; i++)
                {
                    // Three stars 120° apart circle on a flat ellipse, 0.7 wide and 0.25 tall.
                    float angle = f * 6f + i * Mathf.PI * 2f / stars.Count;
                    stars[i].transform.position = head + new Vector3(Mathf.Cos(angle) * 0.7f, Mathf.Sin(angle) * 0.25f, 0f);
                    // The stars fade over the last 0.3 s.
                    stars[i].color = new Color(gold.r, gold.g, gold.b, 1f - Mathf.Clamp01((f - stunTime + 0.3f) / 0.3f));
                }
                yield return null;
            }

            Object.Destroy(text.gameObject);
            foreach (SpriteRenderer star in stars) Object.Destroy(star.gameObject);
        }
    }
}
