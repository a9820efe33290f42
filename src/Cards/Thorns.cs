/*
 * Adds 50% HP and 20% bullet speed, and reflects part of a hit back to a nearby enemy shooter.
 * OnBulletHit sends the game's damage RPC to the shooter on all clients. It also sends an Unbound
 * RPC that plays a thorn animation on the shooter on each client. Stuck draws five thorn sprites
 * fanned toward the side the hit came from, flies them in, then slides them down and fades them,
 * and destroys them after 0.7 s.
 */
using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using LanroRex.Art;
using LanroRex.Effects;
using UnboundLib;
using UnboundLib.Networking;
using UnityEngine;
using Random = UnityEngine.Random;

namespace LanroRex.Cards
{
    public class Thorns : ChaosCard
    {
        public static CardInfo Card;
        public const float Fraction = 0.3f;
        public const float Radius = 8f;
        public const float StuckTime = 0.5f; // fade starts here, gone 0.2s later

        protected override string GetTitle() => "Thorns";

        protected override string GetDescription() => "When a nearby enemy shoots you, part of the damage goes straight back to them.";

        protected override GameObject GetCardArt() => CardArt.Template<ThornsArt>("Thorns art");

        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Uncommon;

        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.NatureBrown;

        protected override CardInfoStat[] CardStats() => new[]
        {
            Stat("Thorn", $"{(int)(Fraction * 100f)}% dmg", true),
            Stat("HP", "+50%", true),
            Stat("Bullet speed", "+20%", true)
        };

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
        {
            statModifiers.health = 1.5f;
            gun.projectileSpeed = 1.2f;
        }

        internal static void OnBulletHit(Player victim, Player shooter, float damage)
        {
            int cards = Count(victim, Card);
            // Nothing is reflected without a copy, for self or team hits, to a dead shooter, or
            // beyond 8 units.
            if (cards == 0 || shooter == null || shooter == victim || shooter.teamID == victim.teamID
                || shooter.data.dead || Vector2.Distance(victim.transform.position, shooter.transform.position) > Radius)
            {
                return;
            }
            // The reflected amount stacks linearly; 40 damage with 2 copies sends 40 × 0.3 × 2 =
            // 24 back.
            float back = damage * Fraction * cards;
            Vector2 from = victim.transform.position;
            // Points from the victim to the shooter, so the damage vector pushes away from the
            // victim; it is zero if both stand on the same spot.
            Vector2 dir = ((Vector2)shooter.transform.position - from).normalized;
            LanroRex.Log.LogInfo($"Thorns: player {victim.playerID} sends {back:F0} back to player {shooter.playerID}");
            shooter.data.view.RPC("RPCA_SendTakeDamage", RpcTarget.All,
                dir * back, (Vector2)shooter.transform.position, true, victim.playerID);
            NetworkingManager.RPC(typeof(Thorns), nameof(RPCA_Stick), shooter.playerID, from);
        }

        [UnboundRPC]
        private static void RPCA_Stick(int targetId, Vector2 from)
        {
            // The target is looked up by playerID on each client and skipped if it is missing or
            // dead.
            Player target = PlayerManager.instance.players.Find(p => p.playerID == targetId);
            if (target != null && !target.data.dead)
            {
                LanroRex.Instance.StartCoroutine(Stuck(target, from));
            }
        }

        private static IEnumerator Stuck(Player target, Vector2 from)
        {
            Sprite sprite = CardArt.Sprite("thorn");
            // A width of 1 is used when there is no sprite, so the scale division stays defined.
            float spriteLength = sprite != null ? sprite.bounds.size.x : 1f;
            Vector2 away = from - (Vector2)target.transform.position;
            Vector2 awayDir = away.normalized;
            // When the target stands on the hit point the direction is too short to use, so the
            // fan points up.
            if (awayDir.sqrMagnitude < 0.01f)
            {
                awayDir = Vector2.up;
            }
            float baseAngle = Mathf.Atan2(awayDir.y, awayDir.x);
            // Five thorns fanned around the direction of the shooter.
            var thorns = new List<(SpriteRenderer r, float angle)>();
            for (int i = 0; i < 5; i++)
            {
                // Offsets of -2 to +2 steps of 0.38 rad spread the fan about ±0.76 rad, plus up to
                // ±0.1 rad of random tilt per thorn.
                float angle = baseAngle + (i - 2) * 0.38f + Random.Range(-0.1f, 0.1f);
                SpriteRenderer renderer = Sprites.Create("Thorns stuck", sprite, target.transform.position, 1f, Color.white, 95);
                thorns.Add((renderer, angle));
            }
            // The loop runs StuckTime + 0.2 = 0.7 s and stops early if the target object is
            // destroyed.
            for (float t = 0f; t < StuckTime + 0.2f && target != null; t += Time.deltaTime)
            {
                // The size is re-read each frame, so thorns follow changes in body size.
                float r = Thrown.BodyRadius(target);
                float len = 0.9f * r;
                // Fly in from beyond the body's edge; after StuckTime they
                // slide down off the target and fade.
                float fly = Mathf.Clamp01(t / 0.06f);
                float rake = Mathf.Clamp01((t - StuckTime) / 0.2f);
                foreach ((SpriteRenderer renderer, float angle) in thorns)
                {
                    Vector2 cardinal = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                    // At t = 0 a thorn sits at r + 1.35·len and reaches r + 0.35·len after 0.06 s;
                    // with len = 0.9r that is about 2.2r in to 1.3r.
                    float reach = r + len * 0.35f + (1f - fly) * len;
                    // The rake drop is quadratic: 1.5 × rake² units, reaching 1.5 at the end.
                    Vector2 pos = (Vector2)target.transform.position + cardinal * reach + Vector2.down * 1.5f * rake * rake;
                    // The thorns quiver by up to ±4° while stuck and stop once they start to
                    // slide.
                    float jitter = rake > 0f ? 0f : Mathf.Sin(t * 60f + angle * 10f) * 4f;
                    renderer.transform.position = pos;
                    // The 180° turn points each sprite back toward the target's centre.
                    renderer.transform.rotation = Quaternion.Euler(0f, 0f, angle * Mathf.Rad2Deg + 180f + jitter);
                    // Scales the sprite so its width equals len in world units.
                    renderer.transform.localScale = Vector3.one * len / spriteLength;
                    renderer.color = new Color(1f, 1f, 1f, 1f - rake);
                    PlayerOverlay.InFront(renderer, target, 1);
                }
                yield return null;
            }
            foreach ((SpriteRenderer renderer, float _) in thorns)
            {
                // Renderers already destroyed elsewhere are skipped.
                if (renderer != null)
                {
                    Object.Destroy(renderer.gameObject);
                }
            }
        }
    }
}
