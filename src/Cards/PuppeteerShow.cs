/*
 * Runs Puppeteer's vanish-and-clone sequence across the network. Start, on the owner's machine,
 * tops up the clones and broadcasts RPCA_Vanish; every machine calls Vanish on the owner and bumps
 * a per-owner show number, and the owner's machine alone runs the Run coroutine. Run waits for the
 * clones, broadcasts RPCA_Wake with the owner's position, makes each clone block at random
 * intervals for CloneLife seconds, then kills them all. The show number in Shows cancels work:
 * StopAll or a newer vanish changes it, and running coroutines check it through Current.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ModdingUtils.MonoBehaviours;
using Photon.Pun;
using UnboundLib;
using UnboundLib.Networking;
using UnityEngine;

namespace LanroRex.Cards
{
    /// <summary>
    /// Puppeteer's vanish step. The owner vanishes, the clones are woken where the
    /// owner stood, block at random for a while, and then all die together.
    /// </summary>
    internal static class PuppeteerShow
    {
        /// <summary>
        /// Longest time, in seconds, Run waits after the vanish for all Puppeteer.Clones clones to
        /// exist.
        /// </summary>
        private const float MaxWaitForClones = 3f;
        /// <summary>
        /// Owner playerID to the current show number; a coroutine holding an older number stops at
        /// its next Current check.
        /// </summary>
        private static readonly Dictionary<int, int> Shows = new Dictionary<int, int>();
        /// <summary>
        /// Owner playerID to the nameplate objects HideName switched off, so ShowName turns back on
        /// only those.
        /// </summary>
        private static readonly Dictionary<int, List<GameObject>> HiddenNames =
            new Dictionary<int, List<GameObject>>();
        /// <summary>
        /// Owner playerID to the Time.time of the last accepted Start, used to drop starts less
        /// than 2.5s apart.
        /// </summary>
        private static readonly Dictionary<int, float> LastStart = new Dictionary<int, float>();

        internal static void Start(Player owner)
        {
            // Only the owner's machine may start, so the vanish RPC is sent once per show.
            if (owner == null || owner.data.dead || !owner.data.view.IsMine) { return; }
            if (LastStart.TryGetValue(owner.playerID, out var last) && Time.time - last < 2.5f) { return; }
            LastStart[owner.playerID] = Time.time;
            PuppeteerClones.SpawnMissing(owner);
            NetworkingManager.RPC(typeof(PuppeteerShow), nameof(RPCA_Vanish), owner.playerID);
        }

        /// <summary>Ends every running show and brings all owners and their names back.</summary>
        internal static void StopAll()
        {
            // Bumping each number makes Current false for every running Run and
            // RestoreNameWhenDone, which then stop.
            foreach (var id in Shows.Keys.ToList()) { Shows[id]++; }
            foreach (var player in PlayerManager.instance.players.ToList())
            {
                if (player == null || PuppeteerClones.IsClone(player)) { continue; }
                player.GetComponent<PuppeteerMono>()?.Reveal();
                PuppeteerClones.ParkAll(player);
                ShowName(player);
            }
        }

        private static Player Find(int id) => PlayerManager.instance.players.Find(p => p.playerID == id);

        [UnboundRPC]
        private static void RPCA_Vanish(int ownerId)
        {
            var owner = Find(ownerId);
            if (owner == null) { return; }
            // Each machine counts its own show numbers; RPCA_Wake later overwrites this with the
            // owner's number so all machines agree.
            var show = Shows[ownerId] = (Shows.TryGetValue(ownerId, out var s) ? s : 0) + 1;
            owner.gameObject.GetOrAddComponent<PuppeteerMono>().Vanish();
            // Only the owner's machine drives clone blocking and the final kill.
            if (owner.data.view.IsMine) { LanroRex.Instance.StartCoroutine(Run(owner, show)); }
        }

        private static IEnumerator Run(Player owner, int show)
        {
            yield return new WaitForSeconds(Puppeteer.VanishTime);
            // Waits frame by frame until all clones exist or 3s have passed, adding each frame's
            // deltaTime to waited.
            for (var waited = 0f; PuppeteerClones.Of(owner).Count < Puppeteer.Clones && waited < MaxWaitForClones;
                 waited += Time.deltaTime)
            {
                yield return null;
            }
            // Stops if a newer show or StopAll replaced this one, the owner died, or no clone
            // exists at all.
            if (!Current(owner, show) || owner.data.dead || PuppeteerClones.Of(owner).Count == 0) { yield break; }
            // The owner's position travels with the show so every machine wakes the clones at the same spot.
            NetworkingManager.RPC(typeof(PuppeteerShow), nameof(RPCA_Wake), owner.playerID, show,
                (Vector2)owner.transform.position);

            var clones = PuppeteerClones.Of(owner).ToList();
            // -1 means no block is scheduled for that clone yet.
            var nextBlock = clones.ToDictionary(c => c, _ => -1f);
            var end = Time.time + Puppeteer.CloneLife;
            while (Time.time < end && Current(owner, show))
            {
                foreach (var clone in clones)
                {
                    if (clone == null || clone.data.dead || !clone.gameObject.activeInHierarchy) { continue; }
                    var windowed = PuppeteerClones.BlockWindow.TryGetValue(clone.data.view.ViewID, out var window)
                        && Time.time < window;
                    if (!windowed)
                    {
                        // For a clone outside a block window: on cooldown it loses its schedule;
                        // unscheduled it gets a random time between MinBlockGap and MaxBlockGap
                        // from now; once that time comes it opens a 0.2s window. Example: at
                        // Time.time 10 with a drawn gap of 1, the window opens at 11 and lasts
                        // until 11.2.
                        if (clone.data.block.IsOnCD()) { nextBlock[clone] = -1f; }
                        else if (nextBlock[clone] < 0f) { nextBlock[clone] = Time.time + Random.Range(Puppeteer.MinBlockGap, Puppeteer.MaxBlockGap); }
                        else if (Time.time >= nextBlock[clone])
                        {
                            nextBlock[clone] = -1f;
                            PuppeteerClones.BlockWindow[clone.data.view.ViewID] = window =
                                Time.time + 0.2f;
                            windowed = true;
                        }
                    }
                    // Blocking is asked for on every frame of the window; PuppeteerBlockPatch lets
                    // a local clone's TryBlock through only during that window.
                    if (!windowed) { continue; }
                    // Clones with a PlayerAPI block through it; others press the shield key.
                    var api = clone.GetComponentInChildren<PlayerAPI>();
                    if (api != null) { api.Block(); }
                    else { clone.data.input.shieldWasPressed = true; }
                }
                yield return null;
            }
            if (!Current(owner, show)) { yield break; }
            KillAll(owner);
        }

        internal static void KillAll(Player owner)
        {
            foreach (var clone in PuppeteerClones.Of(owner).ToList())
            {
                // Dead, inactive or not-playing clones are skipped, so none is sent a second
                // death.
                if (clone == null || clone.data.dead || !clone.data.isPlaying
                    || !clone.gameObject.activeInHierarchy)
                {
                    continue;
                }
                // Synced so the clone dies on every machine.
                clone.data.view.RPC(nameof(HealthHandler.RPCA_Die), RpcTarget.All, Vector2.up);
            }
        }

        private static bool Current(Player owner, int show)
            => owner != null && Shows.TryGetValue(owner.playerID, out var s) && s == show;

        [UnboundRPC]
        private static void RPCA_Wake(int ownerId, int show, Vector2 at)
        {
            var owner = Find(ownerId);
            if (owner == null) { return; }
            // Adopts the owner's show number, so Current on this machine agrees with the owner's
            // machine for the name watcher.
            Shows[ownerId] = show;
            owner.GetComponent<PuppeteerMono>()?.Reveal();
            Smoke.Puff(at, 1.2f);
            LanroRex.Instance.StartCoroutine(PuppeteerClones.Wake(owner, at));
            HideName(owner);
            LanroRex.Instance.StartCoroutine(RestoreNameWhenDone(owner, show));
        }

        private static IEnumerator RestoreNameWhenDone(Player owner, int show)
        {
            // The first check comes half a second after the wake; after that the names return once
            // the show is replaced or no clone is alive and active.
            yield return new WaitForSeconds(0.5f);
            while (owner != null && Current(owner, show)
                && PuppeteerClones.Of(owner).Any(c => c != null && !c.data.dead && c.gameObject.activeInHierarchy))
            {
                yield return null;
            }
            ShowName(owner);
        }

        // Nameplates are deactivated and remembered so ShowName can restore them.
        private static void HideName(Player owner)
        {
            // Restores any earlier hidden set first; otherwise those nameplates, now inactive,
            // would be skipped below and their record lost when the entry is overwritten.
            ShowName(owner);
            var hidden = new List<GameObject>();
            foreach (var name in owner.GetComponentsInChildren<PlayerName>(true))
            {
                // Nameplates already off are left out, so ShowName never turns on ones this code
                // did not turn off.
                if (!name.gameObject.activeSelf) { continue; }
                name.gameObject.SetActive(false);
                hidden.Add(name.gameObject);
            }
            HiddenNames[owner.playerID] = hidden;
        }

        private static void ShowName(Player owner)
        {
            if (owner == null || !HiddenNames.TryGetValue(owner.playerID, out var hidden)) { return; }
            foreach (var name in hidden) { if (name != null) { name.SetActive(true); } }
            HiddenNames.Remove(owner.playerID);
        }
    }

    /// <summary>Slows the target's movement for a while.</summary>
    public class PuppeteerSlow : ReversibleEffect
    {
        private float _timeLeft;
        /// <summary>
        /// While the component exists, movement speed is multiplied by Puppeteer.SlowMultiplier;
        /// OnUpdate counts down and calls Destroy when the time runs out.
        /// </summary>
        public override void OnAwake() => characterStatModifiersModifier.movementSpeed_mult = Puppeteer.SlowMultiplier;
        public override void OnUpdate() { _timeLeft -= Time.deltaTime; if (_timeLeft <= 0f) { Destroy(); } }
        public static void Apply(Player target, float seconds)
        {
            // Reuses an existing slow instead of stacking, keeping the longer of the remaining and
            // new time: with 1.2s left, Apply(0.5) leaves 1.2 and Apply(3) sets 3. A new component
            // starts at 0, so it takes seconds as given.
            var slow = target.gameObject.GetComponent<PuppeteerSlow>() ?? target.gameObject.AddComponent<PuppeteerSlow>();
            slow._timeLeft = Mathf.Max(slow._timeLeft, seconds);
        }
    }
}
