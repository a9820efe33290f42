/*
 * Turns projectile hits into stacking bleed damage and shows it as blood drops. A Harmony postfix
 * on ProjectileHit.RPCA_DoHit runs on the client that owns the projectile and calls Open. Open
 * records a wound in a static list and starts one shared coroutine if none is running. That
 * coroutine bills every live wound in 0.25s slices, sends one damage RPC per shooter and target
 * pair and one RPCA_Bleed per target, and stops once the list empties. RPCA_Bleed keeps a
 * BleedEffect alive on the target, which animates drop sprites and removes itself once bleeding
 * lapses; OnPointStart clears all wounds.
 */
using System.Collections;
using System.Collections.Generic;
using LanroRex.Art;
using Photon.Pun;
using UnboundLib;
using UnboundLib.GameModes;
using UnboundLib.Networking;
using UnityEngine;

namespace LanroRex.Cards
{
    // Your hits bleed for an extra 40% of their damage over 4s. Wounds stack.
    public class DeepWounds : ChaosCard
    {
        /// <summary>
        /// Passed to Count by Open and the hit patch; a count of zero turns the effect off for that
        /// player.
        /// </summary>
        public static CardInfo Card;

        /// <summary>
        /// A hit bills BleedFraction of its damage in total, spread evenly over BleedTime seconds.
        /// </summary>
        public const float BleedFraction = 0.4f;
        public const float BleedTime = 4f;
        /// <summary>
        /// Seconds per damage slice; BleedEffect.Keep also uses it so the visual outlives the gap
        /// between ticks.
        /// </summary>
        public const float Tick = 0.25f;

        /// <summary>
        /// Start and Until bound the wound in Time.time; PerSecond is already scaled by the card
        /// count.
        /// </summary>
        private class Wound { public Player Shooter, Target; public float PerSecond, Start, Until; }
        /// <summary>
        /// Static and shared by all players on this client; only the client owning the hitting
        /// projectile adds to it.
        /// </summary>
        private static readonly List<Wound> Wounds = new List<Wound>();
        /// <summary>
        /// Time banked toward the next slice; any leftover past Tick carries over.
        /// </summary>
        private static float _sinceTick;
        /// <summary>
        /// True while a BleedWhileWounded coroutine runs, so Open starts at most one.
        /// </summary>
        private static bool _bleeding;

        protected override string GetTitle() => "Deep Wounds";

        protected override string GetDescription() =>
            $"Your hits bleed for an extra {BleedFraction * 100:0}% of their damage over {BleedTime:0}s. Wounds stack.";

        protected override GameObject GetCardArt() => CardArt.Template<DeepWoundsArt>("Deep Wounds art");

        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Common;

        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.DestructiveRed;

        protected override CardInfoStat[] CardStats() => new[]
        {
            Stat("Bleed", $"+{BleedFraction * 100:0}% over {BleedTime:0}s"),
            Stat("Reload time", "-35%"),
            Stat("Ammo", "-2", false),
        };

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats,
            CharacterStatModifiers statModifiers)
        {
            // These values match the Ammo -2 and Reload time -35% stats.
            gun.ammo = -2;
            gun.reloadTime = 0.65f;
        }

        internal static IEnumerator OnPointStart(IGameModeHandler gm)
        {
            // Wounds from the last point are dropped; a running coroutine then sees an empty list
            // and ends on its next frame.
            Wounds.Clear();
            yield break;
        }

        // Negative damage heals — nothing to bleed.
        internal static void Open(Player shooter, Player target, float damage)
        {
            int count = Count(shooter, Card);
            if (count == 0 || damage <= 0f) return;

            // Example: a 50-damage hit with one copy gives 50 × 0.4 × 1 / 4 = 5 per second, 20 in
            // all over 4s; two copies make it 10 per second.
            float perSecond = damage * BleedFraction * count / BleedTime;
            Wounds.Add(new Wound
            {
                Shooter = shooter,
                Target = target,
                PerSecond = perSecond,
                Start = Time.time,
                Until = Time.time + BleedTime,
            });

            if (!_bleeding)
            {
                _bleeding = true;
                // The coroutine runs on the plugin instance, not on either player object.
                LanroRex.Instance.StartCoroutine(BleedWhileWounded());
            }
        }

        private static IEnumerator BleedWhileWounded()
        {
            // The first slice is billed about one Tick after the wound opens.
            _sinceTick = 0f;
            while (Bleed()) yield return null;
            // Cleared only after Bleed reports no wounds, letting the next Open start a fresh
            // coroutine.
            _bleeding = false;
        }

        // One grouped TakeDamage RPC per shooter and target per tick, billing the part of each
        // wound that falls inside the tick. The visual rides as a separate RPC.
        private static bool Bleed()
        {
            _sinceTick += Time.deltaTime;
            // Between ticks it only reports whether wounds remain; subtracting Tick instead of
            // zeroing keeps the leftover so ticks don't drift.
            if (_sinceTick < Tick) return Wounds.Count > 0;
            _sinceTick -= Tick;

            // The slice billed is the last Tick seconds before now.
            float now = Time.time, from = now - Tick;
            Dictionary<(Player shooter, Player target), float> dealt = new Dictionary<(Player, Player), float>();
            Dictionary<Player, int> wounds = new Dictionary<Player, int>();

            foreach (Wound w in Wounds)
            {
                if (w.Target == null || w.Shooter == null || w.Target.data.dead) continue;
                // Overlap of the wound's lifetime with the slice. Example: a wound that started
                // 0.1s before now gets dt 0.1, so at 5 per second it bills 0.5; an expired wound
                // gives dt <= 0 and is skipped.
                float dt = Mathf.Min(now, w.Until) - Mathf.Max(from, w.Start);
                if (dt <= 0f) continue;
                // Wounds from the same shooter on the same target are summed into one amount.
                dealt.TryGetValue((w.Shooter, w.Target), out float total);
                dealt[(w.Shooter, w.Target)] = total + w.PerSecond * dt;
                // Counts wounds per target, which sets the drop rate in BleedEffect.
                wounds.TryGetValue(w.Target, out int count);
                wounds[w.Target] = count + 1;
            }

            // Pruning comes after billing so a wound ending inside this slice still bills its last
            // part.
            Wounds.RemoveAll(w => w.Target == null || w.Shooter == null || w.Target.data.dead || now >= w.Until);

            foreach (KeyValuePair<(Player shooter, Player target), float> kv in dealt)
            {
                (Player shooter, Player target) = kv.Key;
                // Sent to all clients as a downward vector whose length is the billed amount, at
                // the target's current position, credited to the shooter's playerID.
                target.data.view.RPC("RPCA_SendTakeDamage", RpcTarget.All,
                    Vector2.down * kv.Value, (Vector2)target.transform.position, true, shooter.playerID);
            }
            // One bleed visual per target with its wound count, sent through UnboundLib's
            // networking.
            foreach (KeyValuePair<Player, int> kv in wounds)
                NetworkingManager.RPC(typeof(DeepWounds), nameof(RPCA_Bleed), kv.Key.playerID, kv.Value);

            return Wounds.Count > 0;
        }

        [UnboundRPC]
        private static void RPCA_Bleed(int playerId, int wounds)
        {
            // Looked up by playerID; an unknown or dead player gets no effect.
            Player player = PlayerManager.instance.players.Find(p => p.playerID == playerId);
            if (player != null && !player.data.dead)
                player.gameObject.GetOrAddComponent<BleedEffect>().Keep(wounds);
        }
    }

    // Blood seeping from a wounded player: drops that mostly ooze near the body, some flung off
    // in arcs, stretching along their flight and fading.
    public class BleedEffect : MonoBehaviour
    {
        private static readonly Color Blood = new Color(0.75f, 0.03f, 0.08f);
        /// <summary>
        /// Each drop lives 0.7s; its fade and shrink are fractions of this.
        /// </summary>
        private const float DropLife = 0.7f;

        private Player _player;
        /// <summary>
        /// Pushed forward by each Keep call; drops stop spawning once it passes.
        /// </summary>
        private float _until;
        private float _nextDrop;

        /// <summary>
        /// Per drop: its sprite, current velocity, age in seconds and base world size.
        /// </summary>
        private readonly List<(SpriteRenderer sprite, Vector2 velocity, float age, float span)> _drops
            = new List<(SpriteRenderer, Vector2, float, float)>();

        private void Awake() => _player = GetComponent<Player>();

        // one tick past the last bleed, plus a little slack
        internal void Keep(int wounds)
        {
            // Example: with Tick 0.25 the effect stays live 0.45s after each call, so calls
            // arriving every tick keep it running without gaps.
            _wounds = wounds;
            _until = Time.time + DeepWounds.Tick + 0.2f;
        }

        /// <summary>
        /// Latest wound count from RPCA_Bleed; it replaces the previous value rather than adding to
        /// it.
        /// </summary>
        private int _wounds;

        private void Update()
        {
            bool live = _player != null && !_player.data.dead && Time.time < _until;
            if (live && Time.time >= _nextDrop)
            {
                // Spawn interval from the wound count clamped to 1–4: one wound gives 6 drops a
                // second, four or more give 24.
                _nextDrop = Time.time + 1f / (6f * Mathf.Clamp(_wounds, 1, 4));
                Spawn();
            }

            // Walks backwards so RemoveAt does not skip entries.
            for (int i = _drops.Count - 1; i >= 0; i--)
            {
                (SpriteRenderer sprite, Vector2 velocity, float age, float span) = _drops[i];
                age += Time.deltaTime;
                // Drops whose sprite was destroyed elsewhere also leave the list.
                if (sprite == null || age >= DropLife)
                {
                    if (sprite != null) Destroy(sprite.gameObject);
                    _drops.RemoveAt(i);
                    continue;
                }

                velocity += Vector2.down * 25f * Time.deltaTime; // flung, then pulled down
                sprite.transform.position += (Vector3)(velocity * Time.deltaTime);
                // f runs from 0 to 1 over the drop's life.
                float f = age / DropLife;
                // Turns the sprite's x axis along its velocity.
                sprite.transform.rotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(velocity.y, velocity.x) * Mathf.Rad2Deg);
                // Stretching out along its flight, shrinking as it spends itself.
                sprite.transform.localScale = new Vector3(
                    span * (1f + 0.04f * velocity.magnitude), span, 1f) * (1f - 0.5f * f)
                    / Mathf.Max(0.01f, sprite.sprite.bounds.size.x);
                // Alpha is 1 − f²: a drop is still 0.75 opaque at half life and fades fast near
                // the end.
                sprite.color = new Color(Blood.r, Blood.g, Blood.b, 1f - f * f);
                // Tuples are values, so the updated velocity and age must be written back.
                _drops[i] = (sprite, velocity, age, span);
            }

            // Removes itself only once bleeding has lapsed and every drop has faded.
            if (!live && _drops.Count == 0) Destroy(this);
        }

        // Most drops stay close to the wound; some are flung.
        private void Spawn()
        {
            // Drop spread and size follow the player's scale.
            float span = transform.localScale.x;
            Vector2 at = (Vector2)transform.position + UnityEngine.Random.insideUnitCircle * 0.6f * span;
            // A 30% chance of a flung drop moving up at 2–6 and sideways up to 6; otherwise a slow
            // ooze.
            Vector2 velocity = UnityEngine.Random.value < 0.3f
                ? new Vector2(UnityEngine.Random.Range(-6f, 6f), UnityEngine.Random.Range(2f, 6f))
                : new Vector2(UnityEngine.Random.Range(-0.8f, 0.8f), UnityEngine.Random.Range(-1f, 1f));
            // Example: at scale 1 a drop is 0.18–0.32 wide; at scale 4 twice that.
            float size = UnityEngine.Random.Range(0.18f, 0.32f) * Mathf.Sqrt(span);

            SpriteRenderer sprite = Sprites.Create("Bleed drop", Sprites.Circle, at, size, Blood, 58);
            _drops.Add((sprite, velocity, 0f, size));
        }

        private void OnDestroy()
        {
            // If the component or its player goes away mid-bleed, leftover drops are destroyed
            // with it.
            foreach ((SpriteRenderer sprite, _, _, _) in _drops)
                if (sprite != null) Destroy(sprite.gameObject);
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(ProjectileHit), nameof(ProjectileHit.RPCA_DoHit))]
    internal static class DeepWoundsHitPatch
    {
        private static void Postfix(ProjectileHit __instance, int viewID, bool wasBlocked)
        {
            Player shooter = __instance.ownPlayer;
            // Blocked hits and hits with viewID -1 open no wound.
            if (shooter == null || wasBlocked || viewID == -1 || ChaosCard.Count(shooter, DeepWounds.Card) == 0)
                return;
            PhotonView view = __instance.GetComponent<PhotonView>();
            // RPCA_DoHit runs on every client; only the client owning the projectile's view opens
            // the wound, so each hit is recorded and its bleed sent once.
            if (view == null || !view.IsMine)
                return;
            PhotonView hitView = PhotonNetwork.GetPhotonView(viewID);
            Player target = hitView != null ? hitView.GetComponent<Player>() : null;
            // Teammates and dead targets are ignored; the bleed is based on the projectile's
            // damage field.
            if (target != null && target.teamID != shooter.teamID && !target.data.dead)
                DeepWounds.Open(shooter, target, __instance.damage);
        }
    }
}
