/*
 * Lays landmines where a mine holder's shots land, and sets them off. A Harmony postfix on the
 * projectile hit RPC runs on the shooter's own client. It first lets the hit set off nearby armed
 * mines, then calls Place, which sends the new mine to every peer. Each peer keeps its own copy of
 * every mine in one keyed table and ages and arms it locally. The peer that controls a nearby
 * player sends the explode intent, and on explosion each peer damages only the players it
 * controls.
 */
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnboundLib;
using UnboundLib.Networking;
using ModdingUtils.RoundsEffects;

namespace LanroRex.Cards
{
    [HarmonyPatch(typeof(ProjectileHit), "RPCA_DoHit")]
    internal static class LandminesHitPatch
    {
        /// <summary>
        /// Peers that don't own the projectile's view return early, so the trigger check and
        /// placement happen once per shot rather than once per client.
        /// </summary>
        static void Postfix(ProjectileHit __instance, Vector2 hitPoint, Vector2 hitNormal, int viewID, int colliderID)
        {
            var owner = __instance.ownPlayer;
            PhotonView view = __instance.GetComponent<PhotonView>();
            if (owner == null || view == null || !view.IsMine)
            {
                return;
            }

            // Any shot landing near a mine sets it off, whether or not its shooter places mines.
            Landmine.ShotAt(hitPoint);
            // A mine is laid only for a hit reported with viewID -1 and a real colliderID, and
            // only if the shooter holds Landmines or Demolition Expert. Every other hit gets just
            // the trigger check above.
            if (viewID != -1 || colliderID == -1 || (ChaosCard.Count(owner, Landmines.Card) + ChaosCard.Count(owner, DemolitionExpert.Card)) == 0)
            {
                return;
            }

            // A normal of length 0.1 or less (squared 0.01) is replaced by straight up, so the
            // mine still gets a usable angle and offset.
            Landmine.Place(owner, hitPoint, hitNormal.sqrMagnitude > 0.01f ? hitNormal : Vector2.up);
        }
    }

    /// <summary>
    /// Runs at its own position. Proximity is local math, so the trigger omits PhotonView and RPCs only carry intents.
    /// </summary>
    public class Landmine : MonoBehaviour
    {
        /// <summary>
        /// Every mine on this peer, keyed "ownerId:mineId"; loops over it still skip entries that
        /// compare null.
        /// </summary>
        private static readonly Dictionary<string, Landmine> All = new Dictionary<string, Landmine>();

        // Per-owner mine counts, used to give every mine its own key.
        private static readonly Dictionary<int, int> Placed = new Dictionary<int, int>();

        private string _key;
        private Player _owner;
        private float _damage;
        private float _age;
        private bool _exploded;
        private SpriteRenderer _sprite;

        /// <summary>
        /// Runs on the shooter's client only. The damage is worked out here once and carried in the
        /// RPC, so every peer applies the same figure.
        /// </summary>
        internal static void Place(Player owner, Vector2 at, Vector2 normal)
        {
            int mineId;
            // TryGetValue leaves mineId at 0 for an owner's first mine, so player 3 gets "3:0",
            // then "3:1". Place is the only writer and nothing clears the counter, so a key is
            // never reused.
            Placed.TryGetValue(owner.playerID, out mineId);
            Placed[owner.playerID] = mineId + 1;
            // Flat stats, value fixed when the mine is placed.
            float damage = PlayerDps.Estimate(owner) * Landmines.DpsMultiplier;
            NetworkingManager.RPC(typeof(Landmine), nameof(RPCA_Place), owner.playerID, mineId, at, normal, damage);
        }

        internal static void ShotAt(Vector2 at)
        {
            // Loops over a copy, so the loop stays valid if an explode handler removes mines from
            // All while it runs.
            foreach (Landmine mine in new List<Landmine>(All.Values))
            {
                // Shots already in the air when it goes in don't count - it's protected the whole time they cross.
                if (mine == null || mine._exploded || mine._age < Landmines.ArmTime || Vector2.Distance(mine.transform.position, at) > Landmines.ShotRadius)
                {
                    continue;
                }
                // Marked locally before the RPC, so a second nearby shot on this peer doesn't send
                // another explode for the same mine.
                mine._exploded = true;
                NetworkingManager.RPC(typeof(Landmine), nameof(RPCA_Explode), mine._key);
            }
        }

        [UnboundRPC]
        private static void RPCA_Place(int ownerId, int mineId, Vector2 at, Vector2 normal, float damage)
        {
            // Runs on every peer, the sender included; an owner id that matches no player places
            // nothing.
            Player owner = PlayerManager.instance.players.Find(p => p.playerID == ownerId);
            if (owner == null)
            {
                return;
            }

            List<Landmine> held = new List<Landmine>();
            foreach (Landmine m in All.Values)
            {
                if (m != null && m._owner == owner)
                {
                    held.Add(m);
                }
            }
            // At the cap, only the oldest held mine is removed (largest _age, first after the
            // descending sort), making room for this one.
            if (held.Count >= Landmines.MaxPerPlayer)
            {
                held.Sort((a, b) => b._age.CompareTo(a._age));
                held[0].Remove();
            }

            GameObject go = new GameObject("Landmine");
            Landmine mine = go.AddComponent<Landmine>();
            mine._key = ownerId + ":" + mineId;
            mine._owner = owner;
            mine._damage = damage;

            // Turns the sprite so its up axis follows the normal. A floor normal (0,1) gives atan2
            // 90° minus 90 = 0°; a wall normal (1,0) gives -90°.
            float angle = Mathf.Atan2(normal.y, normal.x) * Mathf.Rad2Deg - 90f;
            Sprite sprite = CardArt.Sprite("landmine");
            mine._sprite = Sprites.Create("Landmine picture", sprite, at, 1f, Color.white, 40);
            // Scales the sprite to Landmines.Width world units across. Without a sprite, the width
            // value itself is used as the scale.
            mine._sprite.transform.localScale = Vector3.one * (sprite != null ? Landmines.Width / sprite.bounds.size.x : Landmines.Width);
            mine._sprite.transform.rotation = Quaternion.Euler(0f, 0f, angle);

            // Resting on the surface instead of buried inside it.
            float reach = sprite != null ? sprite.bounds.size.y * mine._sprite.transform.localScale.y / 2f : 0.25f;
            mine._sprite.transform.position = at + normal.normalized * reach;
            go.transform.position = mine._sprite.transform.position;
            // Keeps the world pose while parenting, so the sprite stays where it was placed and is
            // destroyed with the root.
            mine._sprite.transform.SetParent(go.transform, true);

            // A repeated key overwrites the earlier entry.
            All[mine._key] = mine;
        }

        internal static void ClearAll()
        {
            // Destroyed, not just unregistered.
            foreach (Landmine mine in new List<Landmine>(All.Values))
            {
                if (mine != null) mine.Remove();
            }
            // Clearing after the removals also drops null entries the loop skipped.
            All.Clear();
        }

        private void Remove()
        {
            All.Remove(_key);
            Destroy(gameObject);
        }

        /// <summary>
        /// Each peer advances its own _age, so arming and expiry are timed locally.
        /// </summary>
        private void Update()
        {
            _age += Time.deltaTime;
            // The mine also goes once its owner reference is gone.
            if (_age >= Landmines.Lifetime || _owner == null)
            {
                Remove();
                return;
            }

            // Steeper once it's armed, getting faster as time runs out.
            float pulse = _age < Landmines.ArmTime ? 2f : (Landmines.Lifetime - _age < 2f ? 10f : 4f);
            // PingPong(x, 1) cycles every 2 units of x, so a full white-to-red cycle lasts 1s
            // unarmed, 0.5s armed and 0.2s in the last two seconds.
            _sprite.color = Color.Lerp(Color.white, new Color(1f, 0.7f, 0.7f), Mathf.PingPong(Time.time * pulse, 1f));

            if (_exploded || _age < Landmines.ArmTime)
            {
                return;
            }

            foreach (Player player in PlayerManager.instance.players)
            {
                // The owner counts as not allied, so owners can set off their own mines; teammates
                // can't.
                bool allied = player != _owner && player.teamID == _owner.teamID;
                // Only players this peer controls are checked, so each victim's own client decides
                // the trigger.
                if (player.data.view.IsMine && !allied && !player.data.dead && Vector2.Distance(player.transform.position, transform.position) <= Landmines.TriggerRadius)
                {
                    _exploded = true;
                    NetworkingManager.RPC(typeof(Landmine), nameof(RPCA_Explode), _key);
                    return;
                }
            }
        }

        [UnboundRPC]
        private static void RPCA_Explode(string key)
        {
            // A key already removed, by expiry, the cap or an earlier explosion, makes a repeat
            // explode do nothing.
            if (!All.TryGetValue(key, out Landmine mine) || mine == null)
            {
                return;
            }

            Vector2 at = mine.transform.position;
            Sounds.Play(Sounds.Flashbang, at, 0.8f, 0.8f);
            Smoke.Puff(at, 0.9f);
            // The effect runs on the mod instance because the mine is destroyed at the end of this
            // method, and coroutines on it would stop with it.
            LanroRex.Instance.StartCoroutine(Boom(at));
            foreach (Player player in PlayerManager.instance.players)
            {
                bool allied = player != mine._owner && player.teamID == mine._owner.teamID;
                // Like the trigger, damage is applied only to players this peer controls, the
                // owner included and allies excluded.
                if (allied || player.data.dead || !player.data.view.IsMine || Vector2.Distance(player.transform.position, at) > Landmines.BlastRadius)
                {
                    continue;
                }
                Vector2 direction = ((Vector2)player.transform.position - at).normalized;
                // The damage vector points away from the blast and its length is the damage stored
                // at placement.
                player.data.healthHandler.CallTakeDamage(direction * mine._damage, at, null, mine._owner);
            }
            mine.Remove();
        }

        private static System.Collections.IEnumerator Boom(Vector2 at)
        {
            SpriteRenderer boom = Sprites.Create("Landmine boom", CardArt.Sprite("boom"), at, 1f, Color.white, 92);
            // Sized to 7 world units across at full scale.
            float baseScale = boom.sprite != null ? 7f / boom.sprite.bounds.size.x : 7f;
            for (float t = 0f; t < 0.3f; t += Time.deltaTime)
            {
                float progress = t / 0.3f;
                // At t 0.15, progress is 0.5, so the scale factor is 0.4 + 0.6·√0.5 ≈ 0.82 and
                // alpha is 1 − 0.25 = 0.75.
                boom.transform.localScale = Vector3.one * baseScale * Mathf.Lerp(0.4f, 1f, Mathf.Sqrt(progress));
                boom.color = new Color(1f, 1f, 1f, 1f - progress * progress);
                yield return null; // timeScale-sensitive
            }
            Destroy(boom.gameObject);
        }
    }
}
