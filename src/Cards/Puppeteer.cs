/*
 * Puppeteer is a card that raises health, damage, speed and bullet speed, and it gives its holders
 * a vanish-and-decoy show each fight. Game-mode hooks refresh a category blacklist at game and
 * pick start, start PuppeteerShow for each locally controlled non-clone bearer at battle start,
 * and stop every show at point end. PuppeteerMono holds a bearer's Invisibility for a limited time
 * and ends it on shooting, damage, death or removal. PuppeteerClones builds AI minions as copies
 * and recognizes them on each client through a count sent by RPC beforehand. It also parks, wakes,
 * disarms and explodes those copies, tracking them in static dictionaries keyed by owner playerID
 * and by copy view ID.
 */
using System;
using System.Collections;
using System.Linq;
using CardCategories = CardChoiceSpawnUniqueCardPatch.CustomCategories.CustomCardCategories;
using UnboundLib;
using UnboundLib.Networking;
using UnboundLib.GameModes;
using HarmonyLib;
using ModdingUtils.AIMinion;
using ModdingUtils.AIMinion.Extensions;
using ModdingUtils.Extensions;
using Photon.Pun;
using UnityEngine;

namespace LanroRex.Cards
{
    /// <summary>
    /// Each fight the bearer vanishes for two seconds, and three harmless copies of
    /// them appear. When a copy dies, it silences and slows enemies near it.
    /// </summary>
    public class Puppeteer : ChaosCard
    {
        public static CardInfo Card;
        public static readonly Color Purple = new Color(0.7f, 0.30f, 1f);
        public const int Clones = 3;
        public const float VanishTime = 2f;
        public const float CloneLife = 6f;
        /// <summary>
        /// Fraction of the owner's maxHealth a copy gets: an owner with 100 max health yields
        /// copies with 50.
        /// </summary>
        public const float CloneHealth = 0.5f;
        /// <summary>
        /// Used as the enemy distance cutoff in Explode and as the shockwave ring's final radius.
        /// </summary>
        public const float BlastRadius = 6f;
        public const float SilenceTime = 2.5f;
        public const float SlowTime = 2.5f;
        public const float SlowMultiplier = 0.8f;

        public const float MinBlockGap = 1f;
        public const float MaxBlockGap = 4f;

        private static CardCategory _category;
        /// <summary>
        /// Created on first access, so CardCategories.instance must exist by then.
        /// </summary>
        internal static CardCategory Category => _category ??= CardCategories.instance.CardCategory("TeltelinPuppeteer");

        protected override string GetTitle() => "Puppeteer";
        protected override string GetDescription() =>
            "Each fight, vanish for 2s, then 3 harmless clones of you appear. When a clone dies, it silences nearby enemies.";
        protected override GameObject GetCardArt() => CardArt.Template<Art.PuppeteerArt>("Puppeteer art");
        protected override CardInfo.Rarity GetRarity() => ModdedRarity("Epic", CardInfo.Rarity.Rare);
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.EvilPurple;

        protected override CardInfoStat[] CardStats() => new[]
        {
            Stat("HP", "+40%", true),
            Stat("Damage", "+40%", true),
            Stat("Speed", "+25%", true),
            Stat("Bullet speed", "+60%", true),
        };

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
        {
            // Multipliers: 1.4f, 1.4f, 1.25f and 1.6f are shown as +40%, +40%, +25% and +60%.
            statModifiers.health = 1.4f;
            gun.damage = 1.4f;
            statModifiers.movementSpeed = 1.25f;
            gun.projectileSpeed = 1.6f;

            // Appends the Puppeteer category to whatever categories the card already has, treating
            // null as empty. RefreshBan blacklists this same category.
            cardInfo.categories = (cardInfo.categories ?? new CardCategory[0]).Concat(new[] { Category }).ToArray();
        }

        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data,
            HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            // Checked before GetOrAddComponent, so it is true only when no PuppeteerMono existed
            // yet.
            bool firstCopy = player.GetComponent<PuppeteerMono>() == null;
            player.gameObject.GetOrAddComponent<PuppeteerMono>();
            RefreshBan();

            // Sandbox only: the veil is normally once per fight, which a sandbox does not
            // play. A second copy adds nothing.
            if (firstCopy && TestTools.InSandbox && player.data.view.IsMine)
            {
                LanroRex.Instance.ExecuteAfterSeconds(0.5f, () => PuppeteerShow.Start(player));
            }
        }

        public override void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data,
            HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            // Destroying the mono runs its OnDestroy, which ends any veil still in place.
            if (Count(player, Card) <= 1)
                UnityEngine.Object.Destroy(player.GetComponent<PuppeteerMono>());
        }

        // ------------------------------------------------------------------ the category

        internal static void RefreshBan()
        {
            // Does nothing until both the card and the category manager exist.
            if (Card == null || CardCategories.instance == null) return;

            // People are added and removed, so this is worked out fresh rather than
            // remembered.
            var people = PlayerManager.instance.players.Where(p => p != null && !PuppeteerClones.IsClone(p)).ToList();
            // Clones are left out of both the holders and the players whose blacklist is changed.
            bool anyone = people.Any(p => Count(p, Card) > 0);

            foreach (var p in people)
            {
                var banned = p.data.stats.GetAdditionalData().blacklistedCategories;
                // Contains guards against adding the category twice. When nobody holds the card,
                // the category is removed from every player's blacklist.
                if (anyone && !banned.Contains(Category)) banned.Add(Category);
                else if (!anyone) banned.Remove(Category);
            }
        }

        // ------------------------------------------------------------------ the rounds

        internal static IEnumerator OnGameStart(IGameModeHandler gm)
        {
            // Prunes copies whose objects or views are gone, resets the minion-id patch, then
            // recomputes the blacklist.
            PuppeteerClones.ForgetMissing();
            PuppeteerMinionIdPatch.Reset();
            RefreshBan();
            yield break;
        }

        internal static IEnumerator OnPickStart(IGameModeHandler gm)
        {
            RefreshBan();
            yield break;
        }

        internal static IEnumerator OnBattleStart(IGameModeHandler gm)
        {
            // Once per fight, per bearer. A copy asking to vanish does nothing.
            foreach (var player in PlayerManager.instance.players.ToList())
                if (player != null && !PuppeteerClones.IsClone(player) && Count(player, Card) > 0 && player.data.view.IsMine)
                    PuppeteerShow.Start(player);
            // ToList takes a snapshot, since the player list can change while the show runs.
            // IsMine limits the start to the client that controls the bearer.
            yield break;
        }

        internal static IEnumerator OnPointEnd(IGameModeHandler gm)
        {
            // Ends every running show at the end of a point.
            PuppeteerShow.StopAll();
            yield break;
        }
    }

    /// <summary>
    /// One of these per bearer. It holds the veil while it lasts and reapplies it
    /// every LateUpdate.
    /// </summary>
    public class PuppeteerMono : MonoBehaviour
    {
        private Player _player;
        /// <summary>
        /// The active Invisibility, or null when the bearer is visible.
        /// </summary>
        private Invisibility _look;
        /// <summary>
        /// Time.time at which the current veil expires.
        /// </summary>
        private float _until;

        private void Start() => _player = GetComponent<Player>();

        private void OnDestroy() => Reveal();

        internal void Vanish()
        {
            // Ends any earlier veil first, so two Invisibility objects never run at once.
            Reveal();
            // Vanish can be called on the frame the component is added, before Start has run.
            if (_player == null) _player = GetComponent<Player>();
            _look = Invisibility.Begin(_player);
            _until = Time.time + Puppeteer.VanishTime;
        }

        internal void Reveal()
        {
            _look?.End();
            // Clearing the reference stops LateUpdate from reapplying an ended veil.
            _look = null;
        }

        private void Update()
        {
            // The veil lifts on its own when its two seconds are up, and for good if the
            // bearer dies.
            if (_look != null && (Time.time >= _until || _player == null || _player.data.dead))
                Reveal();
        }

        // Shooting lifts the veil.
        internal static void OnShot(Player shooter)
        {
            // Players without a PuppeteerMono are ignored, as are null shooters.
            var mono = shooter != null ? shooter.GetComponent<PuppeteerMono>() : null;
            if (mono == null) return;
            mono.Reveal();
        }

        // Getting hit lifts the veil.
        internal static void OnDamaged(Player player)
        {
            var mono = player != null ? player.GetComponent<PuppeteerMono>() : null;
            if (mono == null) return;
            mono.Reveal();
        }

        /// <summary>
        /// Reapplies the veil after Update each frame, for as long as _look is set.
        /// </summary>
        private void LateUpdate() => _look?.Apply();
    }

    /// <summary>
    /// The three copies, and everything done to them.
    /// </summary>
    internal static class PuppeteerClones
    {
        /// <summary>
        /// True only during the Revive call in Wake. The finally block clears it even if Revive
        /// throws.
        /// </summary>
        internal static bool Waking;
        private const float HoldTime = 0.6f;

        /// <summary>
        /// Owner playerID mapped to that owner's copy Players.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<Player>> ByOwner = new System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<Player>>();
        /// <summary>
        /// Copy view ID mapped to its owner's playerID. IsClone checks this dictionary.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<int, int> OwnerOf = new System.Collections.Generic.Dictionary<int, int>();
        // Copies a player is still owed, counted down as each one is set up.
        private static readonly System.Collections.Generic.Dictionary<int, int> Expected = new System.Collections.Generic.Dictionary<int, int>();
        internal static readonly System.Collections.Generic.Dictionary<int, float> BlockWindow = new System.Collections.Generic.Dictionary<int, float>();

        internal static bool IsClone(Player player) =>
            player != null && player.data != null && player.data.view != null &&
            OwnerOf.ContainsKey(player.data.view.ViewID);

        /// <summary>
        /// Who a clone is a copy of.
        /// </summary>
        internal static Player OwnerOfClone(Player clone)
        {
            // Returns null for non-clones, and also when the owner is no longer in PlayerManager's
            // list.
            if (clone == null || !OwnerOf.TryGetValue(clone.data.view.ViewID, out int owner)) return null;
            return PlayerManager.instance.players.Find(p => p.playerID == owner);
        }

        internal static System.Collections.Generic.List<Player> Of(Player owner)
        {
            // Unknown owners get a new empty list that is not stored.
            if (owner == null || !ByOwner.TryGetValue(owner.playerID, out var list)) return new System.Collections.Generic.List<Player>();
            // Destroyed Unity objects compare equal to null, so this drops copies whose objects
            // are gone. The stored list itself is returned, not a copy.
            list.RemoveAll(c => c == null);
            return list;
        }

        /// <summary>
        /// Returns the largest playerID among living copies, or -1 when there are none.
        /// </summary>
        internal static int HighestId() =>
            ByOwner.Values.SelectMany(l => l).Where(c => c != null).Select(c => c.playerID).DefaultIfEmpty(-1).Max();

        /// <summary>
        /// Forgets the copies whose objects are gone.
        /// </summary>
        internal static void ForgetMissing()
        {
            foreach (var list in ByOwner.Values) list.RemoveAll(c => c == null);
            // ToList is needed because removing from a dictionary while enumerating its keys
            // throws.
            foreach (int v in OwnerOf.Keys.Where(id => PhotonView.Find(id) == null).ToList()) OwnerOf.Remove(v);
        }

        /// <summary>
        /// Builds whatever copies are still missing, counting those that exist and
        /// those already on their way.
        /// </summary>
        internal static void SpawnMissing(Player owner)
        {
            Expected.TryGetValue(owner.playerID, out int outstanding);
            // Example: with one copy existing and one still owed, 3 - 1 - 1 = 1 new copy is
            // spawned.
            int missing = Puppeteer.Clones - Of(owner).Count - outstanding;
            if (missing <= 0) return;

            LanroRex.Log.LogInfo($"Puppeteer: player {owner.playerID} spawns {missing} clones");
            // Every client records how many copies are on their way.
            NetworkingManager.RPC(typeof(PuppeteerClones), nameof(RPCA_Expect), owner.playerID, missing);

            // A null face falls back to feature ID 0 and zero offsets in the call below.
            var look = OwnFace(owner);
            // Each copy is created with the owner as spawner, on the owner's team, with half the
            // owner's max health.
            for (int i = 0; i < missing; i++)
            AIMinionHandler.CreateAIWithStats(
                true,
                owner.playerID,
                owner.teamID,
                PhotonNetwork.LocalPlayer.ActorNumber,
                AIMinionHandler.AISkill.Normal,
                AIMinionHandler.AIAggression.Normal,
                AIMinionHandler.AI.Average,
                owner.data.maxHealth * Puppeteer.CloneHealth,
                null, null, null, null, null, null,
                null, false, AIMinionHandler.SpawnLocation.Center_Random,
                look?.eyeID ?? 0, look?.eyeOffset ?? Vector2.zero,
                look?.mouthID ?? 0, look?.mouthOffset ?? Vector2.zero,
                look?.detailID ?? 0, look?.detailOffset ?? Vector2.zero,
                look?.detail2ID ?? 0, look?.detail2Offset ?? Vector2.zero,
                false, null, null);
        }

        private static PlayerFace OwnFace(Player owner)
        {
            try
            {
                // Offline mode uses the owner's own face slot, and online mode uses slot 0. Any
                // failure, such as a missing handler or a bad index, gives null.
                return CharacterCreatorHandler.instance.selectedPlayerFaces[PhotonNetwork.OfflineMode ? owner.playerID : 0];
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Counts add up: requests of 2 and then 1 before any setup leave 3 owed.
        /// </summary>
        [UnboundLib.Networking.UnboundRPC]
        private static void RPCA_Expect(int ownerId, int count) =>
            Expected[ownerId] = (Expected.TryGetValue(ownerId, out var n) ? n : 0) + count;

        /// <summary>
        /// A minion has just been set up: if its spawner is still owed copies, it is
        /// recorded as one of them, and one set up active is parked like the others.
        /// </summary>
        internal static void OnMinionSetUp(int viewID, int spawnerPlayerID, bool activeNow)
        {
            // Spawners owed nothing are left alone.
            if (!Expected.TryGetValue(spawnerPlayerID, out var left) || left <= 0) return;

            // Any minion its spawner is owed is taken as a copy, whatever spawned it.
            var view = PhotonView.Find(viewID);
            var copy = view != null ? view.GetComponent<Player>() : null;
            var owner = PlayerManager.instance.players.Find(p => p.playerID == spawnerPlayerID);
            // If the view or owner cannot be found, nothing is recorded and the owed count stays
            // the same.
            if (copy == null || owner == null) return;

            // Registers the copy in both dictionaries after using up one owed slot.
            Expected[spawnerPlayerID] = left - 1;
            OwnerOf[viewID] = spawnerPlayerID;
            if (!ByOwner.TryGetValue(spawnerPlayerID, out var mine)) ByOwner[spawnerPlayerID] = mine = new System.Collections.Generic.List<Player>();
            mine.Add(copy);

            // CreateAIWithStats registers the minion on its spawner's data and in the
            // game's player lists; a copy is taken out of those here, on every client.
            owner.data.GetAdditionalData().minions.Remove(copy);
            owner.data.GetAdditionalData().oldMinions.Remove(copy);
            PlayerAssigner.instance.players.Remove(copy.data);
            // A copy that arrives active is parked at once, like the others.
            if (activeNow) Park(copy);

            LanroRex.Log.LogInfo($"Puppeteer: player {copy.playerID} is a clone of player {spawnerPlayerID}");
        }

        // ------------------------------------------------------------------ the show

        /// <summary>
        /// The copies wake where they are drawn up, their stats catch up with their
        /// owner's, and they are held in place for a moment before being let go.
        /// </summary>
        internal static IEnumerator Wake(Player owner, Vector2 at)
        {
            // A snapshot, so later changes to the registry list do not affect this coroutine.
            var clones = Of(owner).ToList();

            foreach (var copy in clones)
            {
                try
                {
                    // Kept out of play while it is moved and activated. isPlaying is set back to
                    // true only after the revive below.
                    copy.data.isPlaying = false;
                    copy.transform.position = at;
                    copy.gameObject.SetActive(true);
                    if (!PlayerManager.instance.players.Contains(copy))
                    {
                        PlayerManager.instance.players.Add(copy);
                        // Parked copies were removed from this list. Re-adding them and sorting
                        // keeps the list ordered by playerID.
                        PlayerManager.instance.players.Sort((a, b) => a.playerID.CompareTo(b.playerID));
                    }
                }
                catch (Exception e) { LanroRex.Log.LogError($"Puppeteer: waking clone {copy?.playerID}: {e}"); }
            }

            // Pins the copies for three frames before their stats are touched.
            for (int i = 0; i < 3; i++) { Hold(clones, at); yield return null; }

            foreach (var copy in clones)
            {
                try
                {
                    // Each copy has its own try, so one failure does not stop the others.
                    var data = copy.data;
                    // Full HP of half the owner's maximum.
                    data.maxHealth = owner.data.maxHealth * Puppeteer.CloneHealth;

                    Sizes.Match(copy, owner.transform.localScale.x);
                    // Must come after Sizes.Match and before Revive, so the copy revives with the
                    // owner's current stats.
                    CopyStats(owner, copy);

                    // Switch the copy's input back on.
                    var input = copy.GetComponent<GeneralInput>();
                    if (input != null) input.enabled = true;

                    Waking = true;
                    // Waking is raised only around this call.
                    try { data.healthHandler.Revive(true); }
                    finally { Waking = false; }
                    data.isPlaying = true;
                    // simulated is set through Traverse because the code reaches it by reflection.
                    // Park turns it off.
                    Traverse.Create(data.playerVel).Field("simulated").SetValue(true);
                }
                catch (Exception e) { LanroRex.Log.LogError($"Puppeteer: reviving clone {copy?.playerID}: {e}"); }
            }

            // Hold the copies in place a little longer before letting them go.
            for (float t = 0f; t < HoldTime; t += Time.deltaTime)
            {
                // Runs for about HoldTime seconds, counted by summing frame times.
                Hold(clones, at);
                yield return null;
            }

            LanroRex.Log.LogInfo($"Puppeteer: {clones.Count} clones of player {owner.playerID} are out");
        }

        private static void Hold(System.Collections.Generic.List<Player> clones, Vector2 at)
        {
            foreach (var copy in clones)
            {
                // Only copies this client controls are moved. Dead or destroyed copies are
                // skipped.
                if (copy == null || copy.data.dead || !copy.data.view.IsMine) continue;
                copy.transform.position = at;
                // Zeroing the velocity stops the copy drifting from the point between frames.
                Traverse.Create(copy.data.playerVel).Field("velocity").SetValue(Vector2.zero);
            }
        }

        private static void CopyStats(Player owner, Player clone)
        {
            var src = owner.data;
            var dst = clone.data;

            // Gun, ammo, stats, gravity and block fields are copied by name from the owner. The
            // CharacterData fields come last.
            Copy(src.weaponHandler.gun, dst.weaponHandler.gun, GunFields);
            Copy(src.weaponHandler.gun.GetComponentInChildren<GunAmmo>(), dst.weaponHandler.gun.GetComponentInChildren<GunAmmo>(), AmmoFields);
            Copy(src.stats, dst.stats, StatFields);
            Copy(owner.GetComponent<Gravity>(), clone.GetComponent<Gravity>(), GravityFields);
            Copy(src.block, dst.block, BlockFields);

            Copy(src, dst, DataFields);
        }

        private static void Copy(object from, object to, string[] fields)
        {
            // A missing component on either side skips that whole group.
            if (from == null || to == null) return;
            foreach (var name in fields)
            {
                // The field is looked up on the source's type and written to the target, so both
                // objects must share that field.
                var f = AccessTools.Field(from.GetType(), name);
                // An unknown name is logged and skipped, and the rest of the list is still copied.
                if (f == null) { LanroRex.Log.LogWarning($"Puppeteer: no field {from.GetType().Name}.{name} to copy"); continue; }
                f.SetValue(to, f.GetValue(from));
            }
        }

        /// <summary>
        /// Takes the clones out of play: out of the player list and parked, inactive,
        /// far above the board.
        /// </summary>
        internal static void ParkAll(Player owner)
        {
            // Of prunes destroyed copies before they are parked.
            foreach (var copy in Of(owner)) Park(copy);
        }

        internal static void Park(Player clone)
        {
            if (clone == null) return;
            // Parking reverses Wake: out of play, physics off, out of the list, moved 200 units
            // up, then deactivated.
            clone.data.isPlaying = false;
            Traverse.Create(clone.data.playerVel).Field("simulated").SetValue(false);
            PlayerManager.instance.players.Remove(clone);
            clone.transform.position = Vector3.up * 200f;
            clone.gameObject.SetActive(false);
        }

        /// <summary>
        /// Turns a bullet of the clone's into one that deals nothing.
        /// </summary>
        internal static void MakeHarmless(GameObject bullet, ProjectileHit hit)
        {
            // Zeroes damage, force, percentage damage, slow and stun so a hit changes nothing on
            // the target.
            hit.damage = 0f;
            hit.dealDamageMultiplierr = 0f;
            hit.force = 0f;
            hit.percentageDamage = 0f;
            hit.movementSlow = 0f;
            hit.stun = 0f;
            // An empty array means the bullet spawns no hit objects.
            hit.objectsToSpawn = new ObjectsToSpawn[0];
            hit.canPushBox = false;
        }

        /// <summary>
        /// The clone dies with a flash where it stood: enemies in range are silenced
        /// and slowed.
        /// </summary>
        internal static void Explode(Player clone)
        {
            // The position is captured first, so the blast stays where the clone stood.
            Vector2 c = clone.transform.position;
            LanroRex.Log.LogInfo($"Puppeteer: clone {clone.playerID} explodes");

            Sounds.Play(Sounds.Flashbang, c, 0.8f, 1f);
            // Runs on the mod instance, because a static class cannot host a coroutine.
            LanroRex.Instance.StartCoroutine(Shockwave(c));

            // ToList snapshots the player list before the loop.
            foreach (var p in PlayerManager.instance.players.ToList())
            {
                // Only living players on another team are hit. Other copies are never silenced.
                if (p == null || p.data.dead || p.teamID == clone.teamID || IsClone(p)) continue;
                if (Vector2.Distance(p.transform.position, c) > Puppeteer.BlastRadius) continue;

                p.data.silenceHandler.RPCA_AddSilence(Puppeteer.SilenceTime);
                // Both effects last 2.5 seconds.
                PuppeteerSlow.Apply(p, Puppeteer.SlowTime);
            }
        }

        private static IEnumerator Shockwave(Vector2 center)
        {
            float radius = Puppeteer.BlastRadius;
            var ring = Sprites.Create("Puppeteer ring", Sprites.Ring, center, 0.1f, Puppeteer.Purple, 55);
            var core = Sprites.Create("Puppeteer flash", Sprites.Circle, center, 0.1f, new Color(0.9f, 0.7f, 1f, 0.9f), 56);

            Smoke.Puff(center, 1.2f);

            // The animation lasts 0.4 seconds, with f running from 0 to 1.
            for (float t = 0f; t < 0.4f; t += Time.deltaTime)
            {
                float f = t / 0.4f;
                // The square root makes the ring grow fast and then slow. At t = 0.1, f is 0.25
                // and sqrt(f) is 0.5, so the scale is 6.5 on the way to 12.
                ring.transform.localScale = Vector3.one * Mathf.Lerp(1f, radius * 2f, Mathf.Sqrt(f));
                ring.color = new Color(Puppeteer.Purple.r, Puppeteer.Purple.g, Puppeteer.Purple.b, 1f - f);
                // The core shrinks from 3 to 0.5 while its alpha fades out with the ring's.
                core.transform.localScale = Vector3.one * Mathf.Lerp(3f, 0.5f, f);
                core.color = new Color(0.9f, 0.7f, 1f, 0.9f * (1f - f));
                yield return null;
            }
            // Both sprites are destroyed when the loop ends.
            UnityEngine.Object.Destroy(ring.gameObject);
            UnityEngine.Object.Destroy(core.gameObject);
        }

        // The fields copied from the owner onto each copy.
        private static readonly string[] GunFields = new[] { "recoil", "bodyRecoil", "shake", "forceSpecificShake", "damage", "reloadTime", "reloadTimeAdd", "recoilMuiltiplier", "knockback", "attackSpeed", "projectileSpeed", "projectielSimulatonSpeed", "gravity", "damageAfterDistanceMultiplier", "bulletDamageMultiplier", "multiplySpread", "shakeM", "ammo", "ammoReg", "size", "overheatMultiplier", "timeToReachFullMovementMultiplier", "numberOfProjectiles", "bursts", "reflects", "smartBounce", "bulletPortal", "randomBounces", "timeBetweenBullets", "projectileSize", "speedMOnBounce", "dmgMOnBounce", "drag", "dragMinSpeed", "spread", "evenSpread", "cos", "chargeDamageMultiplier", "chargeSpreadTo", "chargeEvenSpreadTo", "chargeSpeedTo", "chargeRecoilTo", "chargeNumberOfProjectilesTo", "destroyBulletAfter", "forceSpecificAttackSpeed", "lockGunToDefault", "unblockable", "ignoreWalls", "useCharge", "dontAllowAutoFire", "projectileColor", "waveMovement", "hitMovementMultiplier", "defaultCooldown", "attackSpeedMultiplier" };
        /// <summary>
        /// Each name here is looked up exactly as written on the component's type. A name that is
        /// not found only logs a warning.
        /// </summary>
        private static readonly string[] AmmoFields = new[] { "maxAmmo", "reloadTime", "reloadTimeMultiplier", "reloadTimeAdd", "ammoReg" };
        private static readonly string[] StatFields = new[] { "movementSpeed", "jump", "gravity", "numberOfJumps", "attackSpeedMultiplier", "automaticReload", "secondsToTakeDamageOver", "regen", "tasteOfBloodSpeed", "rageSpeed" };
        private static readonly string[] GravityFields = new[] { "gravityForce", "exponent" };
        private static readonly string[] BlockFields = new[] { "cooldown", "cdMultiplier", "cdAdd", "additionalBlocks" };
        /// <summary>
        /// Copied last, from CharacterData.
        /// </summary>
        private static readonly string[] DataFields = new[] { "jumps" };
    }
}
