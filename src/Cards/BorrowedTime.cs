using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using UnboundLib.GameModes;
using UnityEngine;

namespace LanroRex.Cards
{
    // A secret, undrawn combo.
    // 
    // Once per fight, instead of dying, you come back at full HP and then lose HP until you die.
    public class BorrowedTime : ChaosCard
    {
        public static CardInfo Card;

        public static readonly Color Tint = new Color(0.75f, 0.1f, 0.15f);

        public const float DrainPerSecond = 0.15f; // fraction of max HP per second

        /// <summary>
        /// Used: players who spent the second life this point. Active: players draining now.
        /// </summary>
        private static readonly HashSet<int> Used = new HashSet<int>();
        private static readonly HashSet<int> Active = new HashSet<int>();
        /// <summary>
        /// Changed at every point start and end. A Drain started under an older value stops at its
        /// next frame.
        /// </summary>
        private static int _point;

        protected override string GetTitle() => "Borrowed Time";
        protected override string GetDescription() => "Secret combo! Once per fight, instead of dying, you heal to full, then lose HP until you die.\nThe less HP you have, the more damage you deal.";
        protected override GameObject GetCardArt() => CardArt.Template<Art.BorrowedTimeArt>("Borrowed Time art");
        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Rare;
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.DestructiveRed;
        public override bool GetEnabled() => false; // shown only by the secret-combo sandbox

        protected override CardInfoStat[] CardStats() => new[]
        {
            Stat("Second life", "100% HP", true),
            Stat("Damage", "+60%", true),
            Stat("HP drain", "15%/s", false),
            Stat("HP", "-20%", false),
        };

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
        {
            // 1.6 and 0.8 match the +60% damage and -20% HP stats.
            gun.damage = 1.6f;
            statModifiers.health = 0.8f;
        }

        internal static System.Collections.IEnumerator OnPointStart(IGameModeHandler gm)
        {
            _point++;
            // Cleared each point, so "once per fight" means once per point.
            Used.Clear();
            Active.Clear();
            yield break;
        }

        internal static System.Collections.IEnumerator OnPointEnd(IGameModeHandler gm)
        {
            // Used is left as it is until the next point starts.
            _point++; // ends the drain
            Active.Clear();
            yield break;
        }

        internal static bool IsActive(Player player) => player != null && Active.Contains(player.playerID);

        // True saves you; false lets you die.
        internal static bool TryBorrow(Player player, CharacterData data)
        {
            int id = player.playerID;

            // Already in your second life: anything that would have killed you is the drain.
            if (Active.Contains(id))
            {
                // At or below half max HP, the call is taken as the drain's death, most often the
                // RPCA_Die the drain sends at 0 HP.
                if (data.health > data.maxHealth * 0.5f) return true; // whatever this is, it is not you dying
                Active.Remove(id); // the drain has finished with you
                return false;
            }

            // Needs the card and an unused second life this point.
            if (ChaosCard.Count(player, Card) == 0 || Used.Contains(id)) return false;

            Used.Add(id);
            Active.Add(id);
            data.health = data.maxHealth;
            LanroRex.Log.LogInfo($"Borrowed Time: player {id} is back at full HP, draining");

            // Passes the current point so the drain ends if the point changes.
            LanroRex.Instance.StartCoroutine(Drain(player, _point));
            return true;
        }

        // Red glow plus a stopwatch that follow the player. The glow pulses faster as the HP goes.
        private static IEnumerator Drain(Player player, int point)
        {
            SpriteRenderer glow = Sprites.Create("Borrowed Time glow", Sprites.Circle, player.transform.position, 1f, Tint, 61);
            SpriteRenderer watch = Sprites.Create("Borrowed Time watch", CardArt.Sprite("stopwatch"), player.transform.position, 1f, Color.white, 62);

            bool sent = false;
            float tick = 0f;
            // Stops when the player is gone or dead, the point changes, or the second life ends.
            while (player != null && point == _point && Active.Contains(player.playerID) && !player.data.dead)
            {
                CharacterData data = player.data;

                WeatherNoRegen.Block(player, 0.2f);

                // A fraction of max HP per second, on every client.
                data.health = Mathf.Max(0f, data.health - data.maxHealth * DrainPerSecond * Time.deltaTime);

                // Sent once, and only by the owner's client.
                if (data.health <= 0f && !sent && data.view.IsMine)
                {
                    sent = true;
                    // The owner kills you, the same RPC ordinary damage uses, so it is synced.
                    data.view.RPC("RPCA_Die", RpcTarget.All, Vector2.up);
                }

                // Heartbeat: 1.5/s at full, 6/s near zero. Written as a phase so the frequency can
                // change without the pulse jumping.
                float frac = data.maxHealth > 0f ? Mathf.Clamp01(data.health / data.maxHealth) : 0f;
                // At half HP the beat is 3.75/s.
                tick += Time.deltaTime * Mathf.Lerp(6f, 1.5f, frac);
                float beat = 0.5f + 0.5f * Mathf.Sin(tick * Mathf.PI * 2f);

                float size = player.transform.localScale.x;
                glow.transform.position = player.transform.position;
                glow.transform.localScale = Vector3.one * size * (1.7f + 0.2f * beat);
                glow.color = new Color(Tint.r, Tint.g, Tint.b, Mathf.Lerp(0.12f, 0.4f, beat));

                // Above you, rocking side to side.
                const float watchSize = 0.9f;
                Sprite sprite = watch.sprite;
                // Fits the watch into 0.9 units on its longer side.
                float watchScale = sprite != null ? watchSize / Mathf.Max(sprite.bounds.size.x, sprite.bounds.size.y) : 1f;
                watch.transform.position = player.transform.position + Vector3.up * (size * 1.3f + 0.6f);
                watch.transform.localScale = Vector3.one * watchScale * (1f + 0.12f * beat);
                // Rocks ±10° at half the beat frequency.
                watch.transform.rotation = Quaternion.Euler(0f, 0f, Mathf.Sin(tick * Mathf.PI) * 10f);

                yield return null;
            }

            if (glow != null) Destroy(glow.gameObject);
            if (watch != null) Destroy(watch.gameObject);
        }

        // Ends the second life on revive; in the sandbox it can be used again.
        internal static void OnRevive(Player player)
        {
            Active.Remove(player.playerID);
            // In the sandbox the second life can be tried again after a revive.
            if (TestTools.InSandbox) Used.Remove(player.playerID);
        }
    }
}
