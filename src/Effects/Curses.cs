/*
 * Runs the curse cards on the host and shows their state to every client. When a pick ends, each
 * curse card a player holds beyond their tracked countdowns is cast: it is taken from the picker,
 * given to one or more targets, and a Held entry records each victim, card name and rounds. At
 * round end the countdowns tick and expired cards are taken back. Announce packs text, reveal
 * groups and countdown pairs into one RPC that each client shows as a popup and skull animations.
 * Forget trims the Held list to the copies actually held and runs before casting, ticking and
 * announcing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using LanroRex.Cards;
using Photon.Pun;
using UnboundLib;
using UnboundLib.GameModes;
using UnboundLib.Networking;
using UnboundLib.Utils;
using UnityEngine;
using Object = UnityEngine.Object;

namespace LanroRex.Effects
{
    /// <summary>
    /// Casts curse cards on other players when a pick ends, counts their rounds down,
    /// and shows everyone who holds which curse.
    /// </summary>
    public static class Curses
    {
        /// <summary>One curse card held by a player, with its rounds left (0 means for good).</summary>
        private class Held
        {
            /// <summary>
            /// Matched against Player.playerID, and found again through Find, so an entry can
            /// outlive its player.
            /// </summary>
            public int PlayerId;
            /// <summary>
            /// Holds the card's internal name, not its display cardName, so entries match card
            /// copies by name.
            /// </summary>
            public string Card;
            /// <summary>
            /// 0 means the curse never expires. A positive value drops by one at each round end,
            /// and the entry expires when it reaches 0.
            /// </summary>
            public int RoundsLeft;

            /// <summary>Gained since the last time the game showed this line.</summary>
            public bool Fresh;
        }

        /// <summary>
        /// Can hold several entries for the same player and card, one per copy. CastPending
        /// compares the entries with the copies held, so entries decide which copies were received
        /// as curses and which are still to be cast.
        /// </summary>
        private static readonly List<Held> HeldCurses = new List<Held>();

        public static readonly Color Purple = new Color(0.7f, 0.3f, 1f);

        /// <summary>
        /// Offline mode counts as host, so single-machine games also cast, tick and announce.
        /// </summary>
        private static bool IsHost => PhotonNetwork.IsMasterClient || PhotonNetwork.OfflineMode;

        public static Curse Of(CardInfo card)
        {
            // A null result means the card is not a curse; every curse test in this class goes
            // through this.
            return card == null ? null : card.GetComponent<Curse>();
        }

        private static Player Find(int id)
        {
            // Returns null when no player has that id, and every caller checks for that.
            return PlayerManager.instance.players.Find(p => p.playerID == id);
        }

        private static int Copies(Player player, string card)
        {
            // Counts copies by internal name, skipping null entries in the card list.
            return player.data.currentCards.Count(c => c != null && c.name == card);
        }

        /// <summary>Shed every curse on a player.</summary>
        internal static void Purge(Player player)
        {
            if (player == null || player.data == null)
            {
                return;
            }

            // Drops the countdowns first, so nothing is ticked or announced for cards that are
            // about to go.
            HeldCurses.RemoveAll(h => h.PlayerId == player.playerID);

            // Iterates a snapshot, because removing cards changes currentCards while the loop
            // runs.
            foreach (CardInfo card in player.data.currentCards.Where(c => Of(c) != null).ToList())
            {
                ModdingUtils.Utils.Cards.instance.RemoveCardFromPlayer(player, card,
                    ModdingUtils.Utils.Cards.SelectionType.Oldest, true);
            }

            CurseOfFlesh.Lift(player);
        }

        /// <summary>A new match forgets the last one's curses and hubris debts.</summary>
        internal static IEnumerator OnGameStart(IGameModeHandler gm)
        {
            // Also runs on clients, where HeldCurses normally stays empty anyway.
            HeldCurses.Clear();
            CurseOfHubris.Clear();
            yield break;
        }

        /// <summary>Each time a pick ends there may be curses to deal.</summary>
        internal static IEnumerator OnPickEnd(IGameModeHandler gm)
        {
            if (!IsHost)
            {
                yield break;
            }

            // Handles players one at a time and waits for each one's casts to finish, so casts
            // never interleave. Hubris is reconciled only after every player is done.
            foreach (Player playerToUpgrade in PlayerManager.instance.players.ToList())
            {
                yield return CastPending(playerToUpgrade, false);
            }

            yield return CurseOfHubris.Reconcile();
        }

        internal static IEnumerator CastPending(Player picker, bool announce)
        {
            // Waits one frame, then trims stale countdowns so the pending count below compares
            // against current holdings.
            yield return null;
            Forget();

            // Distinct names, so each curse type is counted once, with its own pending number.
            List<string> names = picker.data.currentCards.Where(c => Of(c) != null).Select(c => c.name)
                .Distinct().ToList();
            bool cast = false;
            foreach (string name in names)
            {
                // Copies already tracked on the picker were cast on them and stay put. Example:
                // three copies held and one Held entry for this player gives pending 2, so two
                // casts.
                int pending = Copies(picker, name) -
                              HeldCurses.Count(h => h.PlayerId == picker.playerID && h.Card == name);
                CardInfo card = picker.data.currentCards.First(c => c != null && c.name == name);
                for (int copy = 0; copy < pending; copy++)
                {
                    cast = true;
                    yield return Cast(picker, card);
                }
            }

            // OnPickEnd passes false, which leaves the display to OnRoundStart.
            if (announce && cast)
            {
                Announce();
            }
        }

        private static IEnumerator Cast(Player picker, CardInfo card)
        {
            Curse curse = Of(card);
            List<Player> everyone = PlayerManager.instance.players;

            List<Player> targets;
            switch (curse.Target)
            {
                case CurseTarget.Everyone:
                {
                    targets = everyone.ToList();
                    break;
                }
                case CurseTarget.Highest:
                {
                    // Score is the curse's own per-player measure, and best is its maximum over
                    // all players.
                    float best = everyone.Max(curse.Score);
                    // The card is still taken from the picker further down, so a fizzled curse is
                    // spent with no target.
                    if (best <= 0f && curse.FizzlesWithoutStat)
                    {
                        targets = new List<Player>();
                        string text = Loc.F("{0}: nobody to curse", Loc.T(card.cardName));
                        NetworkingManager.RPC(typeof(Curses), nameof(RPCA_Announce), text, new int[0], new int[0]);
                    }
                    else
                    {
                        // The 0.0001 tolerance treats nearly equal floats as tied. Example: scores
                        // 2.0, 2.00005 and 1.5 give best 2.00005; 2.0 ≥ 1.99995, so the first two
                        // tie and one is picked at random.
                        List<Player> tied = everyone.Where(p => curse.Score(p) >= best - 0.0001f).ToList();
                        targets = new List<Player> { tied[UnityEngine.Random.Range(0, tied.Count)] };
                    }

                    break;
                }
                default:
                {
                    // Every other target kind falls here: one random player from another team.
                    List<Player> other = everyone.Where(p => p.teamID != picker.teamID).ToList();
                    if (other.Count == 0)
                    {
                        // Without anyone on another team, anyone may be picked.
                        other = everyone.ToList();
                    }

                    targets = new List<Player> { other[UnityEngine.Random.Range(0, other.Count)] };
                    break;
                }
            }

            // Light-blessed players are removed after selection without a re-roll, so a blessed
            // single target means nobody is cursed.
            if (!curse.IgnoresLightBlessed)
            {
                targets = targets.Where(p => !LightBlessed.Has(p)).ToList();
            }

            LanroRex.Log.LogInfo($"Curses: player {picker.playerID} cast {curse.Title} on " +
                                      $"players {string.Join(", ", targets.Select(p => p.playerID))}");
            // The card leaves the picker before victims receive it, so in the Everyone case the
            // picker gets a fresh copy back as a victim.
            ModdingUtils.Utils.Cards.instance.RemoveCardFromPlayer(picker, card,
                ModdingUtils.Utils.Cards.SelectionType.Newest, true);
            // The waits use real time, so they are not stretched by Time.timeScale.
            yield return new WaitForSecondsRealtime(0.1f);

            foreach (Player victim in targets)
            {
                // The entry is added before the card. It marks this copy as received, so the
                // victim's next CastPending does not cast it again.
                HeldCurses.Add(new Held
                {
                    PlayerId = victim.playerID,
                    Card = card.name,
                    RoundsLeft = curse.Rounds,
                    Fresh = true
                });
                ModdingUtils.Utils.Cards.instance.AddCardToPlayer(victim, card, false, curse.Code, 0f, 0f, true);
                yield return new WaitForSecondsRealtime(0.1f);
            }

            // AfterCast gets the final filtered list, which can be empty.
            yield return curse.AfterCast(targets);
        }

        /// <summary>
        /// A curse card moved from one player to another: the old countdown goes and the new holder
        /// starts a fresh one. True when the new holder is shielded by a light blessing.
        /// </summary>
        internal static bool Moved(Player from, Player to, CardInfo card)
        {
            Curse curse = Of(card);
            if (curse == null)
            {
                // False for a non-curse means no countdown is touched.
                return false;
            }

            // Takes the giver's lowest-RoundsLeft entry, where 0 (for good) sorts first, the same
            // order Forget uses.
            Held held = HeldCurses
                .Where(h => h.PlayerId == from.playerID && h.Card == card.name)
                .OrderBy(h => h.RoundsLeft).FirstOrDefault();
            if (held != null)
            {
                HeldCurses.Remove(held);
            }

            // Returns true before any entry is added, so the shielded receiver gets no countdown.
            if (LightBlessed.Has(to) && !curse.IgnoresLightBlessed)
            {
                return true;
            }

            // The new holder starts the full Rounds, not what the old holder had left.
            HeldCurses.Add(new Held
            {
                PlayerId = to.playerID,
                Card = card.name,
                RoundsLeft = curse.Rounds,
                Fresh = true
            });
            return false;
        }

        /// <summary>
        /// Drops countdowns beyond the copies of a card a player still holds, shortest ones first.
        /// </summary>
        private static void Forget()
        {
            foreach (IGrouping<(int, string), Held> group in HeldCurses.GroupBy(h => (h.PlayerId, h.Card))
                         .ToList())
            {
                Player player = Find(group.Key.Item1);
                // A player who has left counts as holding 0 copies, so all their entries go.
                // Example: 3 entries and 1 copy give excess 2. A negative excess makes Take return
                // nothing.
                int excess = group.Count() - (player != null ? Copies(player, group.Key.Item2) : 0);
                // Sorting is ascending by RoundsLeft, so entries with 0 (for good) are dropped
                // before any entry with a countdown.
                foreach (Held held in group.OrderBy(h => h.RoundsLeft).Take(excess).ToList())
                {
                    HeldCurses.Remove(held);
                }
            }
        }

        internal static string Name(Player player)
        {
            // Uses the Photon owner's nickname online. Offline, or with no view or owner, it falls
            // back to a numbered label.
            string owner = PhotonNetwork.OfflineMode || player.data.view == null || player.data.view.Owner == null
                ? null
                : player.data.view.Owner.NickName;
            // Shows the player id as a 1-based label: id 0 becomes "Player 1".
            return string.IsNullOrEmpty(owner) ? $"Player {player.playerID + 1}" : owner;
        }

        internal static IEnumerator OnRoundEnd(IGameModeHandler gm)
        {
            if (!IsHost)
            {
                yield break;
            }

            // Trims first, so countdowns for cards already gone are not ticked.
            Forget();
            foreach (Held held in HeldCurses.ToList())
            {
                if (held.RoundsLeft == 0)
                {
                    continue; // for good
                }

                // Example: 2 becomes 1 and stays; 1 becomes 0 and expires. Permanent entries were
                // skipped above.
                if (--held.RoundsLeft > 0)
                {
                    continue;
                }

                // The entry goes even when its player or card is gone.
                HeldCurses.Remove(held);
                Player player = Find(held.PlayerId);
                CardInfo card = player?.data.currentCards.FirstOrDefault(c => c != null && c.name == held.Card);
                if (card != null)
                {
                    LanroRex.Log.LogInfo($"Curses: {card.cardName} expired on player {held.PlayerId}");
                    // Removes the oldest copy of that name, which may not be the copy this entry
                    // was made for.
                    ModdingUtils.Utils.Cards.instance.RemoveCardFromPlayer(player, card,
                        ModdingUtils.Utils.Cards.SelectionType.Oldest, true);
                    yield return new WaitForSecondsRealtime(0.1f);
                }
            }

            // Hubris is reconciled after expired cards are gone.
            yield return CurseOfHubris.Reconcile();
        }

        /// <summary>At the start of each fight the game shows who holds a curse, and for how long.</summary>
        internal static IEnumerator OnRoundStart(IGameModeHandler gm)
        {
            if (IsHost)
            {
                // Trims first, so the announcement lists only curses still held.
                Forget();
                Announce();
            }

            yield break;
        }

        private static void Announce()
        {
            // parts become popup lines. reveals holds player ids in groups ended by -1. counts
            // holds flat (player id, rounds) pairs.
            var parts = new List<string>();
            var reveals = new List<int>();
            var counts = new List<int>();

            // The same card, cast on several people at once, is one line for all of them.
            List<Held> fresh = HeldCurses.Where(h => h.Fresh).ToList();
            // Fresh entries are grouped by card name.
            foreach (IGrouping<string, Held> group in fresh.GroupBy(h => h.Card))
            {
                CardInfo card = CardManagerCard(group.Key);
                // Distinct, so a player who got two copies at once is named once.
                var victims = group.Select(h => Find(h.PlayerId)).Where(p => p != null).Distinct().ToList();

                // "Everyone" appears only when more than one victim is named and the count equals
                // the whole player list.
                string who = victims.Count > 1 && victims.Count == PlayerManager.instance.players.Count
                    ? Loc.T("Everyone")
                    : string.Join(", ", victims.Select(Name));
                // The line shows the first entry's rounds for the whole group.
                int rounds = group.First().RoundsLeft;
                string name = Loc.T(card?.cardName ?? group.Key);
                parts.Add(rounds == 0
                    ? Loc.F("{0}: {1} for good", who, name)
                    : Loc.F("{0}: {1} for {2} rounds", who, name, rounds));
                reveals.AddRange(victims.Select(p => p.playerID));
                // -1 closes this card's group for Show.
                reveals.Add(-1);

                foreach (Held held in group)
                {
                    // Clearing Fresh puts these entries into the per-entry lines at the next
                    // announcement.
                    held.Fresh = false;
                }
            }

            // Curses held from before get a line each, with the rounds left.
            foreach (Held held in HeldCurses.Except(fresh))
            {
                // Every non-fresh entry gets its own line, so two copies on one player make two
                // lines.
                Player player = Find(held.PlayerId);
                CardInfo card = CardManagerCard(held.Card);
                // Entries for players who have left are skipped here but still go into counts
                // below.
                if (player == null)
                {
                    continue;
                }

                string name = Loc.T(card?.cardName ?? held.Card);
                string line = held.RoundsLeft == 0
                    ? Loc.F("{0}: {1}, for good", Name(player), name)
                    : held.RoundsLeft == 1
                        ? Loc.F("{0}: {1}, last round", Name(player), name)
                        : Loc.F("{0}: {1}, {2} rounds left", Name(player), name, held.RoundsLeft);
                // The note comes from the curse, and only when the card is found in CardManager.
                string note = card != null ? Of(card)?.Note(player) : null;
                parts.Add(note != null ? $"{line} ({note})" : line);
            }

            // Every entry is sent, fresh ones included. Example: player 2 with entries of 3 and 0
            // sends (2,3),(2,0).
            foreach (Held held in HeldCurses)
            {
                counts.Add(held.PlayerId);
                counts.Add(held.RoundsLeft);
            }

            // With no lines, no RPC is sent at all, so no countdowns show either.
            if (parts.Count > 0)
            {
                NetworkingManager.RPC(typeof(Curses), nameof(RPCA_Announce), string.Join("\n", parts),
                    reveals.ToArray(), counts.ToArray());
            }
        }

        /// <summary>Tell everyone what a curse just did, in its own little box.</summary>
        internal static void Tell(string text)
        {
            // Empty arrays make clients show only the popup, with no skulls or countdowns.
            NetworkingManager.RPC(typeof(Curses), nameof(RPCA_Announce), text, new int[0], new int[0]);
        }

        private static CardInfo CardManagerCard(string name)
        {
            // Searches every registered card by internal name and returns null when none matches.
            return CardManager.cards.Values.Select(c => c.cardInfo)
                .FirstOrDefault(c => c != null && c.name == name);
        }

        /// <summary>
        /// Shows the text to everyone, then the skulls for new curses and the rounds left above
        /// each cursed player.
        /// </summary>
        [UnboundRPC]
        private static void RPCA_Announce(string text, int[] reveals, int[] counts)
        {
            // Runs on every client, the host included.
            Unbound.BuildInfoPopup($"<color=#B44DFF>{text}</color>");
            // The static class cannot run coroutines itself, so the plugin instance runs them.
            LanroRex.Instance.StartCoroutine(Show(reveals, counts));
        }

        private static IEnumerator Show(int[] reveals, int[] counts)
        {
            // Everyone who had the same card cast at once shares one reveal; `-1` ends each such group.
            var group = new List<Player>();
            // Groups are revealed one after another, each waiting for the previous to finish.
            foreach (int id in reveals)
            {
                if (id >= 0)
                {
                    Player hit = Find(id);
                    if (hit != null)
                    {
                        group.Add(hit);
                    }

                    // Ids with no player are skipped; the group still reveals if anyone in it was
                    // found.
                    continue;
                }

                if (group.Count > 0)
                {
                    // Reveal gets a copy, because group is cleared and reused for the next run.
                    yield return Reveal(group.ToList());
                }

                group.Clear();
            }

            var rounds = new Dictionary<int, int>();
            // Reads pairs, and ignores a trailing odd value.
            for (int i = 0; i + 1 < counts.Length; i += 2)
            {
                // Permanent (0) maps to int.MaxValue so any countdown wins the Min. Example:
                // (1,0),(1,2) gives 2; (1,0) alone stays MaxValue and shows ∞.
                int value = counts[i + 1] == 0 ? int.MaxValue : counts[i + 1];
                rounds[counts[i]] = rounds.TryGetValue(counts[i], out int take) ? Mathf.Min(take, value) : value;
            }

            foreach (KeyValuePair<int, int> count in rounds)
            {
                Player holder = Find(count.Key);
                if (holder != null)
                {
                    // Countdowns run side by side, and Show does not wait for them.
                    LanroRex.Instance.StartCoroutine(Countdown(holder, count.Value));
                }
            }
        }

        private const float Height = 3.4f;
        private const float SkullSize = 1.4f;

        /// <summary>
        /// Puts a point Height units above the player's position, used for every skull and label.
        /// </summary>
        private static Vector3 Above(Player p) => p.transform.position + Vector3.up * Height;

        /// <summary>
        /// A skull hops between players and lands on the cursed, then a skull marks each of them.
        /// </summary>
        private static IEnumerator Reveal(List<Player> victims)
        {
            // Only living players take part in the hops.
            List<Player> players = PlayerManager.instance.players.Where(p => p != null && !p.data.dead).ToList();
            SpriteRenderer skull = Sprites.Create("Curse skull", CardArt.Sprite("skull"), Vector3.zero, SkullSize, Purple,
                100);
            SpriteRenderer eyes = Eyes(skull);

            // Divides the wanted size by the sprite's width; the 0.01 floor stops a division by
            // zero.
            float scale = SkullSize / Mathf.Max(0.01f, skull.sprite != null ? skull.sprite.bounds.size.x : 1f);
            // Six hops only when fewer are cursed than are alive. If everyone is hit, the skull is
            // destroyed at once and the marks appear straight away.
            int hops = victims.Count < players.Count ? 6 : 0;
            // Starts above a random living player, or above the first victim when nobody is alive.
            Vector3 from = Above(players.Count > 0 ? players[UnityEngine.Random.Range(0, players.Count)] : victims[0]);
            for (int i = 0; i < hops; i++)
            {
                // The last hop always lands on the first victim; the others go to random living
                // players.
                Player next = i == hops - 1 ? victims[0] : players[UnityEngine.Random.Range(0, players.Count)];
                Vector3 to = Above(next);
                // Each hop lasts 0.22 s and arcs up to 1.2 units at its midpoint, using sin(kπ).
                for (float t = 0f; t < 0.22f; t += Time.deltaTime)
                {
                    float k = t / 0.22f;
                    skull.transform.position = Vector3.Lerp(from, to, k) + Vector3.up * Mathf.Sin(k * Mathf.PI) * 1.2f;
                    skull.transform.localScale = Vector3.one * scale;
                    yield return null;
                }

                from = to;
            }

            // The eyes are a child of the skull and are destroyed with it.
            Object.Destroy(skull.gameObject);
            Object.Destroy(eyes.gameObject);

            var marks = victims.Select(v =>
                Sprites.Create("Curse skull", CardArt.Sprite("skull"), Above(v), SkullSize, Purple, 100)).ToList();
            marks.ForEach(m => Eyes(m));

            for (float t = 0f; t < 0.6f; t += Time.deltaTime)
            {
                // The damped bounce starts at scale 1 and fades out. At t = 0.6 the amplitude is
                // 0.4·e^-3.6 ≈ 0.011.
                float wobble = 1f + 0.4f * Mathf.Exp(-6f * t) * Mathf.Sin(20f * t);
                for (int i = 0; i < marks.Count; i++)
                {
                    // Each mark follows its victim with a shake that shrinks linearly to nothing
                    // by 0.6 s.
                    if (victims[i] != null)
                    {
                        marks[i].transform.position = Above(victims[i]) +
                                                      (Vector3)(UnityEngine.Random.insideUnitCircle * 0.08f *
                                                                (1f - t / 0.6f));
                    }

                    marks[i].transform.localScale = Vector3.one * scale * wobble;
                }

                yield return null;
            }

            foreach (SpriteRenderer mark in marks)
            {
                Object.Destroy(mark.gameObject);
            }
        }

        /// <summary>The number of rounds left shows by the cursed player for a few seconds.</summary>
        private static IEnumerator Countdown(Player player, int rounds)
        {
            SpriteRenderer skull =
                Sprites.Create("Curse countdown", CardArt.Sprite("skull"), Above(player), SkullSize, Purple, 100);
            float scale = SkullSize / Mathf.Max(0.01f, skull.sprite != null ? skull.sprite.bounds.size.x : 1f);
            skull.transform.localScale = Vector3.one * scale;
            SpriteRenderer eyes = Eyes(skull);
            // Shows int.MaxValue, the permanent case, as ∞.
            TextMesh label = WorldText.Create("Curse countdown text", rounds == int.MaxValue ? "∞" : $"{rounds}",
                Above(player), Color.white, 0.09f, 102, TextAnchor.MiddleLeft);

            const float Lifetime = 3f;
            for (float t = 0f; t < Lifetime; t += Time.deltaTime)
            {
                // Unity's null check ends the display early if the player object is destroyed.
                if (player == null)
                {
                    break;
                }

                // Alpha stays 1 until the last 0.5 s, then fades. Example: t = 2.75 gives 0.5.
                float a = Mathf.Clamp01((Lifetime - t) / 0.5f);
                skull.transform.position = Above(player);
                skull.color = new Color(Purple.r, Purple.g, Purple.b, a);
                // The eyes flicker between 75% and 100% of the fade alpha.
                eyes.color = new Color(1f, 1f, 1f, a * (0.75f + 0.25f * Mathf.Sin(t * 12f)));
                label.transform.position = Above(player) + Vector3.right * SkullSize * 0.6f;
                label.color = new Color(1f, 1f, 1f, a);
                yield return null;
            }

            // The eyes are destroyed with their parent skull.
            Object.Destroy(skull.gameObject);
            Object.Destroy(label.gameObject);
        }

        /// <summary>Eyes that shine from the skull's eye sockets.</summary>
        private static SpriteRenderer Eyes(SpriteRenderer skull)
        {
            SpriteRenderer eyes = Sprites.Create("Curse skull eyes", CardArt.Sprite("skull_eyes"),
                skull.transform.position, 1f, Color.white, skull.sortingOrder + 1);
            // Parenting with local identity makes the eyes follow the skull's position and scale.
            eyes.transform.SetParent(skull.transform, false);
            eyes.transform.localPosition = Vector3.zero;
            eyes.transform.localScale = Vector3.one;
            return eyes;
        }

        /// <summary>Right after a pick, each player's own effects have to be put back.</summary>
        [HarmonyPatch(typeof(ApplyCardStats), "ApplyStats")]
        private static class ApplyStatsPatch
        {
            /// <summary>
            /// Harmony injects the patched method's private playerToUpgrade field through the
            /// triple-underscore name.
            /// </summary>
            private static void Postfix(Player ___playerToUpgrade)
            {
                Player player = ___playerToUpgrade;
                // Waits two frames so HoldAll runs after the stat recompute, not before it.
                LanroRex.Instance.ExecuteAfterFrames(2, () => HoldAll(player));
            }
        }

        /// <summary>True while any curse is on a player.</summary>
        internal static bool IsCursed(Player player)
        {
            // Checks the cards actually held, not the Held entries, so it is true on clients too.
            return player != null && player.data != null && player.data.currentCards.Any(c => Of(c) != null);
        }

        /// <summary>
        /// Put each card's effect back in place — the pick recomputes everything from the bare
        /// stats, which would otherwise leave a curse undone.
        /// </summary>
        internal static void HoldAll(Player player)
        {
            if (player == null || player.data == null)
            {
                return;
            }

            // Iterates a copy, so a Hold that changes the player's cards cannot break the loop.
            foreach (CardInfo card in player.data.currentCards.ToList())
            {
                Of(card)?.Hold(player);
            }

            // Adds the sigil at most once per player. Nothing here removes it; it hides itself
            // once the player is no longer cursed.
            if (IsCursed(player) && player.GetComponent<CurseSigil>() == null)
            {
                player.gameObject.AddComponent<CurseSigil>();
            }
        }
    }

    /// <summary>
    /// A sigil turns around a cursed player for a second every few seconds. Once added it stays
    /// on the player and checks whether they are still cursed.
    /// </summary>
    public class CurseSigil : MonoBehaviour
    {
        /// <summary>
        /// Every is the cycle length and Shown is how long the sigil is visible per cycle, both in
        /// seconds.
        /// </summary>
        private const float Every = 5f;
        private const float Shown = 1f; // seconds visible in every period
        private const float Size = 2.2f;

        private Player _player;
        [HideWhenVanished] private SpriteRenderer _sigil;
        private bool _cursed;
        private float _checkAt;

        private void Start()
        {
            _player = GetComponent<Player>();
            // The sigil is a separate object, not a child of the player. Update moves it each
            // frame and OnDestroy removes it.
            _sigil = Sprites.Create("Curse sigil", CardArt.Sprite("sigil"), transform.position, 1f, Curses.Purple,
                50);
            _sigil.enabled = false;
        }

        private void Update()
        {
            if (_player == null || _sigil == null)
            {
                return;
            }

            // Rechecks the curse state four times a second and reuses the result in between.
            if (Time.time >= _checkAt)
            {
                // This runs every frame for everyone; none of it changes fast enough for that.
                _checkAt = Time.time + 0.25f;
                _cursed = Curses.IsCursed(_player);
            }

            // Each player is offset by 0.7 s per id. Example: id 2 at time 10 gives Repeat(11.4,
            // 5) = 1.4, which is not below 1, so the sigil is hidden.
            float phase = Mathf.Repeat(Time.time + _player.playerID * 0.7f, Every) / Shown;
            bool show = _cursed && phase < Shown && !_player.data.dead &&
                        !Invisibility.IsHidden(_player);
            _sigil.enabled = show;
            if (!show)
            {
                return;
            }

            // Fades in over 0.2 and out over the last 0.35 of the shown second. Example: phase 0.9
            // gives min(1, 0.286) = 0.286.
            float fade = Mathf.Min(Mathf.Clamp01(phase / 0.2f), Mathf.Clamp01((1f - phase) / 0.35f));
            // Grows from 80% to 100% of its size over the first 0.3 s, eased.
            float size = PlayerOverlay.Diameter(_player) * Size * Mathf.Lerp(0.8f, 1f, EaseOut(Mathf.Clamp01(phase / 0.3f)));
            float spriteSize = _sigil.sprite != null ? _sigil.sprite.bounds.size.x : 1f;
            _sigil.transform.position = _player.transform.position;
            _sigil.transform.localScale = Vector3.one * size / Mathf.Max(0.01f, spriteSize);
            // Turns clockwise at 40 degrees per second.
            _sigil.transform.rotation = Quaternion.Euler(0f, 0f, -Time.time * 40f);
            _sigil.color = new Color(Curses.Purple.r, Curses.Purple.g, Curses.Purple.b, 0.75f * fade);
            PlayerOverlay.InFront(_sigil, _player, 1);
        }

        /// <summary>
        /// Quadratic ease-out: x = 0.5 gives 0.75.
        /// </summary>
        private static float EaseOut(float x) => 1f - (1f - x) * (1f - x);

        private void OnDestroy()
        {
            // The sigil is not a child of the player, so it must be destroyed here.
            if (_sigil != null)
            {
                Object.Destroy(_sigil.gameObject);
            }
        }
    }
}
