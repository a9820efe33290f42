using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using LanroRex.Art;
using LanroRex.Effects;
using Photon.Pun;
using UnboundLib;
using UnboundLib.GameModes;
using UnboundLib.Networking;
using UnityEngine;

namespace LanroRex.Cards
{
    /// <summary>
    /// Bomb management. Every bomb has a 7-second fuse, and whoever holds it when the timer hits zero blows up.
    /// A bomb travels only when its holder shoots someone: each hit hands the holder's oldest passable bomb to
    /// the victim. When a holder dies, their bombs vanish with them.
    /// </summary>
    internal static class Bombs
    {
        /// <summary>
        /// Keyed by bomb id. Every client stores the same id, so the pass and explode RPCs can name
        /// one bomb everywhere.
        /// </summary>
        internal static readonly Dictionary<int, PotatoBomb> All = new Dictionary<int, PotatoBomb>();
        /// <summary>
        /// Only the host advances this, through Spawn. It is never reset, so ids only grow and a
        /// lower id always means an older bomb.
        /// </summary>
        private static int _nextId;

        private static Player Find(int playerId)
            => PlayerManager.instance.players.Find(p => p.playerID == playerId);

        /// <summary>Server-side: spawns one bomb for the owner, network-wide.</summary>
        internal static void Spawn(Player owner)
        {
            if (owner == null) return;
            // The fuse travels as an argument, but Update's heat curve also divides by 7. Changing
            // one without the other skews the glow and shake.
            NetworkingManager.RPC(typeof(Bombs), nameof(RPCA_Spawn), _nextId++, owner.playerID, HotPotato.Fuse);
        }

        /// <summary>Removes every bomb on this client.</summary>
        internal static void ClearLocal()
        {
            // The dictionary empties at once, while Destroy only takes effect at the end of the
            // frame. OnHit and the stacking count stop seeing these bombs straight away.
            foreach (var bomb in All.Values)
                if (bomb != null) UnityEngine.Object.Destroy(bomb.gameObject);
            All.Clear();
        }

        /// <summary>
        /// Server-side. The shooter's oldest bomb that may move again passes to the victim; the PassableAt check
        /// keeps a bomb that just arrived from hopping straight on.
        /// </summary>
        internal static void OnHit(Player shooter, Player target)
        {
            // Ordering by Id picks the oldest eligible bomb. A bomb passed within the last half
            // second is skipped, so the shooter's next one goes instead.
            var bomb = All.Values
                .Where(b => b != null && b.Holder == shooter && Time.time >= b.PassableAt)
                .OrderBy(b => b.Id)
                .FirstOrDefault();
            // Only the id and the victim travel. Each client moves its own copy.
            if (bomb != null) NetworkingManager.RPC(typeof(Bombs), nameof(RPCA_Pass), bomb.Id, target.playerID);
        }

        [UnboundRPC]
        private static void RPCA_Spawn(int id, int ownerId, float fuse)
        {
            // A client that doesn't know the owner creates no bomb, and later pass or explode RPCs
            // for that id are ignored there.
            var owner = Find(ownerId);
            if (owner == null) return;
            var go = new GameObject("Hot Potato");
            var bomb = go.AddComponent<PotatoBomb>();
            bomb.Init(id, owner, fuse);
            // The indexer replaces an entry with the same id rather than throwing.
            All[id] = bomb;
            LanroRex.Log.LogInfo($"Hot Potato: bomb {id} for player {ownerId}");
        }

        [UnboundRPC]
        private static void RPCA_Pass(int id, int holderId)
        {
            var holder = Find(holderId);
            if (All.TryGetValue(id, out var bomb) && bomb != null && holder != null) bomb.PassTo(holder);
        }

        [UnboundRPC]
        private static void RPCA_Explode(int id)
        {
            if (!All.TryGetValue(id, out var bomb) || bomb == null) return;
            // Removed before Explode, so the stacking count and OnHit never see a bomb that is
            // going off.
            All.Remove(id);
            bomb.Explode();
        }

        /// <summary>Server-side: tells everyone the bomb went off, then explodes everywhere.</summary>
        internal static void Detonate(PotatoBomb bomb) => NetworkingManager.RPC(typeof(Bombs), nameof(RPCA_Explode), bomb.Id);
    }

    /// <summary>
    /// One bomb above its holder's head. Every client draws it locally; only the host decides when it
    /// explodes, once its own timer hits zero.
    /// </summary>
    public class PotatoBomb : MonoBehaviour
    {
        public int Id { get; private set; }
        public Player Owner { get; private set; }
        public Player Holder { get; private set; }
        /// <summary>Time.time before which the bomb refuses to move again, so shooting one body twice in the same instant doesn't pass it along twice.</summary>
        public float PassableAt { get; private set; }

        /// <summary>True while the explosion's own damage is being dealt.</summary>
        internal static bool Exploding;

        private const float Size = 1.3f;

        private float _explodeAt;
        private bool _detonating;
        private SpriteRenderer _sprite;
        private SpriteRenderer _spark;

        public void Init(int id, Player owner, float fuse)
        {
            Id = id;
            Owner = owner;
            Holder = owner;
            // This deadline uses the local clock, so clients may differ slightly. Only the host's
            // timer triggers the explosion.
            _explodeAt = Time.time + fuse;

            var potatoArt = CardArt.Sprite("potato");
            _sprite = Sprites.Create("Hot Potato bomb",
                potatoArt, transform.position, 1f, Color.white, 90);
            _sprite.transform.SetParent(transform, false);
            // Scales the sprite to Size world units tall. A sprite 2.6 units high gets scale 0.5.
            // With no sprite, the scale is 1.3.
            _sprite.transform.localScale = Vector3.one * (potatoArt != null ? Size / potatoArt.bounds.size.y : Size);

            _spark = Sprites.Create("Hot Potato spark",
                CardArt.Sprite("spark"), transform.position, 1f, Color.white, 91);
            _spark.transform.SetParent(transform, false);
        }

        /// <summary>Both sides: hands the bomb to a new holder.</summary>
        public void PassTo(Player holder)
        {
            Holder = holder;
            PassableAt = Time.time + HotPotato.PassCooldown;
            Sounds.Play(Sounds.Slash, holder.transform.position, 1.5f, 0.4f);
            LanroRex.Log.LogInfo($"Hot Potato: bomb {Id} passed to player {holder.playerID}");
        }

        private void Update()
        {
            // Each client drops the bomb on its own when the holder dies or is gone. No RPC is
            // involved, so this happens on every client.
            if (Holder == null || Holder.data.dead)
            {
                if (Holder != null) Smoke.Puff(transform.position, 0.5f); // disappearing with its holder still needs something to see
                Bombs.All.Remove(Id);
                Destroy(gameObject);
                return;
            }

            var remaining = _explodeAt - Time.time;

            // Every extra bomb of the same holder stacks above the one below it.
            var carried = Bombs.All.Values.Count(b => b != null && b.Holder == Holder && b.Id < Id);
            // Follows the holder's size. At scale 1 the bomb sits 2.5 units above.
            var height = 1.6f * Holder.transform.localScale.y + 0.9f;

            // The heat goes from 0 to 1 over the fuse, and the shake grows with its square.
            var flames = 1f - Mathf.Clamp01(remaining / HotPotato.Fuse);
            var jitter = UnityEngine.Random.insideUnitCircle * 0.12f * flames * flames;
            transform.position = Holder.transform.position + Vector3.up * (height + carried * 1.1f) + (Vector3)jitter;

            // The potato glows hotter as the fuse runs out. When the holder is under Invisibility, the whole
            // bomb hides with them.
            _sprite.color = Color.Lerp(Color.white, new Color(1f, 0.35f, 0.25f), flames);
            _sprite.enabled = _spark.enabled = !Invisibility.IsHidden(Holder);
            var flicker = Mathf.Sin(Time.time * Mathf.Lerp(12f, 45f, flames)) * 0.5f + 0.5f; // barely twitching at 7s, frantic at 0
            _spark.transform.localPosition = new Vector3(0.28f, 0.62f, 0f);
            _spark.transform.localScale = Vector3.one * Mathf.Lerp(0.35f, 0.6f, flicker); // "small lingering spark"

            // _detonating stops the host sending the RPC every frame until RPCA_Explode removes
            // the bomb.
            if (remaining <= 0f && !_detonating && HotPotato.IsHost)
            {
                _detonating = true;
                Bombs.Detonate(this);
            }
        }

        /// <summary>Both sides: visual + the holder takes 40% of their own max HP (credited to the owner).</summary>
        public void Explode()
        {
            var at = (Vector2)transform.position;
            if (Holder != null && !Holder.data.dead)
            {
                at = Holder.transform.position;

                // Only the client that owns the holder's view deals the damage, so it lands once.
                // Other clients only play the effects.
                if (Holder.data.view.IsMine)
                {
                    // With 100 max HP, the holder takes 40.
                    var damage = Holder.data.maxHealth * HotPotato.DamageFraction;
                    // Exploding is true only for this call. The finally resets it even if the
                    // damage call throws.
                    Exploding = true;
                    try { Holder.data.healthHandler.CallTakeDamage(Vector2.up * damage, at, null, Owner, false); }
                    finally { Exploding = false; }
                }

                LanroRex.Log.LogInfo($"Hot Potato: bomb {Id} exploded on player {Holder.playerID}");
            }

            Sounds.Play(Sounds.Flashbang, at, 0.75f, 1f);
            Smoke.Puff(at, 1.4f);
            LanroRex.Instance.StartCoroutine(Boom(at));
            Destroy(gameObject);
        }

        /// <summary>
        /// The bomb's own visual, on top of the smoke: a flash that swells and fades, then a screen shake.
        /// </summary>
        private static IEnumerator Boom(Vector2 at)
        {
            var renderer = Sprites.Create("Hot Potato boom",
                CardArt.Sprite("boom"), at, 1f, Color.white, 92);
            // Sizes the flash to 4 world units wide.
            var baseScale = renderer.sprite != null ? 4f / renderer.sprite.bounds.size.x : 4f;
            for (var t = 0f; t < 0.35f; t += Time.deltaTime)
            {
                var f = t / 0.35f;
                // The square root grows the flash fast at first, and the alpha fades slowly, then
                // fast. At f = 0.5 the scale factor is about 0.99 of baseScale and the alpha is
                // 0.75.
                renderer.transform.localScale = Vector3.one * baseScale * Mathf.Lerp(0.5f, 1.2f, Mathf.Sqrt(f));
                renderer.color = new Color(1, 1, 1, 1 - f * f);
                yield return null;
            }
            Destroy(renderer.gameObject);

            // Any exception from the shake is swallowed. The flash is already destroyed by then.
            try { GamefeelManager.GameFeel(Vector2.up * 6f); } catch { } // the slam
        }
    }

    /// <summary>
    /// The pass happens here, after the same RPCA_DoHit that applies the hit. Blocked bullets pass nothing.
    /// </summary>
    [HarmonyPatch(typeof(ProjectileHit), "RPCA_DoHit")]
    internal static class HotPotatoHitPatch
    {
        private static void Postfix(ProjectileHit __instance, int viewID, bool wasBlocked)
        {
            // Only the host moves bombs. A viewID of -1 gives no view to look up.
            if (!HotPotato.IsHost || Bombs.All.Count == 0 || wasBlocked || viewID == -1) return;

            var shooter = __instance.ownPlayer;
            var view = PhotonNetwork.GetPhotonView(viewID);
            var target = view != null ? view.GetComponent<Player>() : null;
            // A bomb never passes to its own holder or to a dead player.
            if (shooter != null && target != null && target != shooter && !target.data.dead) Bombs.OnHit(shooter, target);
        }
    }
}
