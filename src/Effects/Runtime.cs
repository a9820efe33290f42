/*
 * Tracks each player's hard crowd control (stun, silence, or blindness reported through MarkBlind)
 * frame by frame over a sliding window, and once enough builds up it grants a short immunity, ends
 * the stun and silence in progress and shows a ring and label. Two Harmony prefixes ask Immune,
 * and while it holds they drop any new stun or silence. The per-player state sits in a static
 * dictionary keyed by playerID, wiped at each point and game start. At game start the host, or an
 * offline game, sends its enable flag by RPC so every client runs with the same setting.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnboundLib;
using UnboundLib.GameModes;
using UnboundLib.Networking;
using UnityEngine;
using HarmonyLib;
using ModdingUtils.Extensions;
using LanroRex.Cards;

namespace LanroRex.Effects
{
    public class ChainCC : MonoBehaviour
    {
        // Tunables.
        internal static bool Enabled = true;
        public const float Window = 7f;
        public const float Immunity = 3f;
        public const float Threshold = 4f;

        private class Track
        {
            /// <summary>
            /// Each sample holds the frame's time and its deltaTime, and Total is the sum of the
            /// queued dt values, so expiring a sample takes out exactly what it added.
            /// </summary>
            public readonly Queue<(float time, float dt)> Samples = new Queue<(float, float)>();
            public float Total;
            public float BlindUntil;
            public float ImmuneUntil;
        }

        /// <summary>
        /// Static, so it is shared by every ChainCC component; Of makes an entry on first lookup,
        /// so callers always get a track back.
        /// </summary>
        private static readonly Dictionary<int, Track> Tracks = new Dictionary<int, Track>();
        private static Track Of(Player player)
        {
            if (!Tracks.TryGetValue(player.playerID, out Track track)) Tracks[player.playerID] = track = new Track();
            return track;
        }

        // The guard both the stun and the silence patch ask: immune players shrug off new stun and silence.
        internal static bool Immune(Player player) => Enabled && player != null && Time.time < Of(player).ImmuneUntil;
        /// <summary>
        /// Finds the Player on the handler's object; if there is none, the null reaches Immune,
        /// which returns false.
        /// </summary>
        internal static bool Immune(Component c) => Immune(c != null ? c.GetComponent<Player>() : null);

        // For Vanish: the chain counts being blinded, and blinding is not fed through either patch.
        internal static void MarkBlind(Player player, float seconds)
        {
            Track track = Of(player);
            // Max stops a shorter later mark from cutting an existing blind short: blind until 10
            // plus a 2 second mark at time 5 stays at 10.
            track.BlindUntil = Mathf.Max(track.BlindUntil, Time.time + seconds);
        }

        private static bool UnderCC(Player player, Track track)
            => player.data.isStunned || player.data.isSilenced || Time.time < track.BlindUntil;

        // Four seconds of CC inside a seven second window earn three seconds of immunity.
        private void Update()
        {
            if (!Enabled || PlayerManager.instance == null) return;
            float now = Time.time;
            float dt = Time.deltaTime;
            foreach (Player player in PlayerManager.instance.players)
            {
                if (player == null) continue;
                Track track = Of(player);
                // Dying clears the accumulated CC, so time spent disabled before death never
                // counts toward the next life; ImmuneUntil is left as it is.
                if (player.data.dead) { track.Samples.Clear(); track.Total = 0f; track.BlindUntil = 0f; continue; }
                if (now < track.ImmuneUntil) continue; // already covered, the window starts over at the end of it
                if (UnderCC(player, track)) { track.Samples.Enqueue((now, dt)); track.Total += dt; }
                while (track.Samples.Count > 0 && track.Samples.Peek().time < now - Window) track.Total -= track.Samples.Dequeue().dt;
                // Expiry runs before this check, so only time inside the window counts: four
                // seconds of stun spread across seven seconds reaches the threshold.
                if (track.Total >= Threshold) Grant(player, track);
            }
        }

        private static void Grant(Player player, Track track)
        {
            LanroRex.Log.LogInfo($"Chain CC: player {player.playerID} under hard CC {track.Total:F1}s of the last {Window}s: immune for {Immunity}s");
            // Clearing the samples and the blind here, while Update skips the player until
            // ImmuneUntil, makes a fresh window start from zero when immunity ends.
            track.ImmuneUntil = Time.time + Immunity;
            track.Samples.Clear();
            track.Total = 0f;
            track.BlindUntil = 0f;
            // Cleanse the effect in progress.
            player.data.stunHandler.StopStun();
            player.data.silenceHandler.StopSilence();
            // Vanish's blackout is not stun, so it is ended here as well.
            if (player.data.view.IsMine) Whiteout.End();
            LanroRex.Instance.StartCoroutine(ShieldFlash(player));
        }

        // A ring around the player and a floating label show the cleanse.
        private static IEnumerator ShieldFlash(Player player)
        {
            SpriteRenderer ring = Sprites.Create("Chain CC immunity", Sprites.Ring, player.transform.position, 1f, Color.white, 92);
            TextMesh text = WorldText.Create("Chain CC text", Loc.T("CC IMMUNE!"), player.transform.position, Color.white, 0.11f, 101, TextAnchor.MiddleCenter);
            const float duration = 3f;
            // Stops early if the player is gone or dies; the ring and any label left are destroyed
            // after the loop either way.
            for (float t = 0f; t < duration && player != null && !player.data.dead; t += Time.deltaTime)
            {
                float grow = Mathf.Clamp01(t / 0.15f);        // bust out fast, then hang there until it ends
                float flex = 1f + 0.06f * Mathf.Sin(t * 14f); // and a little breathing on the way
                ring.transform.position = player.transform.position;
                // grow rises from 0 to 1 over the first 0.15 s, so the ring shrinks from 1.4 to 1
                // times its base of 2.6 player widths.
                ring.transform.localScale = Vector3.one * player.transform.localScale.x * 2.6f * flex * (1.4f - 0.4f * grow);
                // Alpha fades in with grow and fades out over the last 0.3 s: at t = 2.85 the
                // factor is 0.5, giving alpha 0.4.
                ring.color = new Color(1f, 1f, 1f, 0.8f * grow * Mathf.Clamp01((duration - t) / 0.3f));
                if (text != null)
                {
                    // The label has its own 1.4 s life: it fades between t = 0.84 and 1.4 and is
                    // destroyed then, well before the ring.
                    float life = t / 1.4f;
                    Vector3 at = player.transform.position + Vector3.up * (1.6f * player.transform.localScale.y + 0.9f + 0.5f * life);
                    text.transform.position = at;
                    // The sine term adds a wobble whose size starts at 0.35 and decays by
                    // exp(-8t), so it settles within a fraction of a second.
                    text.transform.localScale = Vector3.one * (grow + 0.35f * Mathf.Exp(-8f * t) * Mathf.Sin(25f * t));
                    text.color = new Color(1f, 1f, 1f, 1f - Mathf.Clamp01((life - 0.6f) / 0.4f));
                    if (life >= 1f) { UnityEngine.Object.Destroy(text.gameObject); text = null; }
                }
                yield return null;
            }
            UnityEngine.Object.Destroy(ring.gameObject);
            if (text != null) UnityEngine.Object.Destroy(text.gameObject);
        }

        internal static IEnumerator OnPointStart(IGameModeHandler gm)
        {
            Tracks.Clear();
            yield break;
        }

        internal static IEnumerator OnGameStart(IGameModeHandler gm)
        {
            Tracks.Clear();
            // Only the host or an offline game sends, so every client takes
            // LanroRex.ChainCCImmunity from the host.
            if (Photon.Pun.PhotonNetwork.IsMasterClient || Photon.Pun.PhotonNetwork.OfflineMode) NetworkingManager.RPC(typeof(ChainCC), nameof(RPCA_SetEnabled), LanroRex.ChainCCImmunity);
            yield break;
        }

        // The host decides, the flag rides along to everyone else.
        [UnboundRPC]
        private static void RPCA_SetEnabled(bool enabled)
        {
            Enabled = enabled;
            LanroRex.Log.LogInfo($"Chain CC immunity: {(enabled ? "on" : "off")}");
        }
    }

    // Stun and silence are skipped while the player is immune.
    [HarmonyPatch(typeof(StunHandler), "StartStun")]
    internal static class ChainCCStunPatch
    {
        private static bool Prefix(StunHandler __instance)
        {
            // Returning false skips the original StartStun, and zeroing stunTime drops the pending
            // duration so it does not wait for after immunity.
            if (!ChainCC.Immune(__instance)) return true;
            __instance.GetComponent<CharacterData>().stunTime = 0f;
            return false;
        }
    }

    [HarmonyPatch(typeof(SilenceHandler), "StartSilence")]
    internal static class ChainCCSilencePatch
    {
        private static bool Prefix(SilenceHandler __instance)
        {
            if (!ChainCC.Immune(__instance)) return true;
            __instance.GetComponent<CharacterData>().silenceTime = 0f;
            return false;
        }
    }
}
