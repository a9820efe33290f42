/*
 * Runs a win-the-game card. Each kill a holder makes of an enemy is broadcast, and every client
 * adds it to a shared per-player counter. Once the counter reaches KillsNeeded, a default block by
 * the owning client starts a synced siren shown by NukeMono. If the holder is still alive and
 * playing when the countdown ends, the owner broadcasts a launch aimed at the camera centre. The
 * launch makes the nuker immune to DoDamage through the Harmony prefix and sets their team one
 * point short of winning. Drop then animates the bomb, shows NukeFlash and kills everyone else
 * before the nuker.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using LanroRex.Art;
using LanroRex.Effects;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnboundLib;
using UnboundLib.Networking;

namespace LanroRex.Cards
{
    public class Nuke : ChaosCard
    {
        /// <summary>
        /// Compared against in every Count check to tell whether a player holds this card.
        /// </summary>
        public static CardInfo Card;
        public const int KillsNeeded = 3;
        public const float SirenTime = 5f;
        public const float FallTime = 0.9f;
        public static readonly Color Red = new Color(1f, 0.2f, 0.15f);
        /// <summary>
        /// Shared by all NukeMono instances and keyed by playerID. It is written only in RPCA_Kill,
        /// so every client increments from the same broadcast, and it is cleared by OnGameStart.
        /// </summary>
        private static readonly Dictionary<int, int> Kills = new Dictionary<int, int>();
        /// <summary>
        /// PlayerID of the nuker while a drop is running, or -1 when none is; Untouchable reads it.
        /// </summary>
        private static int _launched = -1;

        protected override string GetTitle() { return "Nuke"; }
        protected override string GetDescription() { return "3 kills arm it. Block: a 5s siren, then everyone dies and you win the game. Killing you stops the siren."; }
        protected override GameObject GetCardArt() { return CardArt.Template<NukeArt>("Nuke art"); }
        protected override CardInfo.Rarity GetRarity() { return ModdedRarity("Legendary", CardInfo.Rarity.Rare); }
        protected override CardThemeColor.CardThemeColorType GetTheme() { return GoldTheme; }

        protected override CardInfoStat[] CardStats()
        {
            return new CardInfoStat[] { Stat("Armed after", "3 kills", good: true), Stat("Wins", "The game", good: true), Stat("Siren", "5s", false) };
        }

        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            player.gameObject.GetOrAddComponent<NukeMono>();
        }

        public override void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            // Only the last copy removes the counter component, so dropping one of two copies
            // keeps it.
            if (Count(player, Card) <= 1)
            {
                Destroy(player.GetComponent<NukeMono>());
            }
        }

        public static int KillsOf(Player player)
        {
            if (player == null)
            {
                return 0;
            }
            // A player with no recorded kill counts as 0.
            return Kills.TryGetValue(player.playerID, out int kills) ? kills : 0;
        }

        public static bool Armed(Player player)
        {
            return KillsOf(player) >= KillsNeeded;
        }

        /// <summary>Nothing can damage the nuker while the bomb is falling.</summary>
        internal static bool Untouchable(Player player)
        {
            // True only between RPCA_Launch and the end of Drop's final wait.
            return player != null && player.playerID == _launched;
        }

        internal static IEnumerator OnGameStart(UnboundLib.GameModes.IGameModeHandler gm)
        {
            Kills.Clear();
            _launched = -1;
            yield break;
        }

        internal static void OnDeath(Player victim)
        {
            Player killer = victim.data.lastSourceOfDamage;
            // Suicides, team kills, deaths with no recorded source and killers without the card
            // earn nothing.
            if (killer == null || killer == victim || killer.teamID == victim.teamID || Count(killer, Card) == 0)
            {
                return;
            }
            // Sent as an RPC so that each client's Kills changes together.
            NetworkingManager.RPC(typeof(Nuke), nameof(RPCA_Kill), killer.playerID);
        }

        [UnboundRPC]
        private static void RPCA_Kill(int killerId)
        {
            Player killer = PlayerManager.instance.players.Find(p => p.playerID == killerId);
            // The card is checked again on the receiving side before counting.
            if (Count(killer, Card) == 0)
            {
                return;
            }
            // No cap: a killer going from 2 to 3 becomes Armed, and further kills keep counting
            // past 3.
            Kills[killerId] = KillsOf(killer) + 1;
            LanroRex.Log.LogInfo($"Nuke: player {killerId} has {Kills[killerId]}/{KillsNeeded} kills");
            NukeMono mono = killer.GetComponent<NukeMono>();
            if (mono != null)
            {
                // Starts the label's size bounce; see UpdateLabel.
                mono.Pop();
            }
        }

        [UnboundRPC]
        private static void RPCA_Siren(int playerId, bool on)
        {
            Player player = PlayerManager.instance.players.Find(p => p.playerID == playerId);
            NukeMono mono = player != null ? player.GetComponent<NukeMono>() : null;
            if (mono != null)
            {
                // Every client records the start time so every label shows the countdown, but only
                // the owner launches.
                mono.SetSiren(on);
            }
        }

        internal static void SendSiren(Player player, bool on)
        {
            NetworkingManager.RPC(typeof(Nuke), nameof(RPCA_Siren), player.playerID, on);
        }

        internal static void SendLaunch(Player player, Vector2 target)
        {
            NetworkingManager.RPC(typeof(Nuke), nameof(RPCA_Launch), player.playerID, target);
        }

        [UnboundRPC]
        private static void RPCA_Launch(int playerId, Vector2 target)
        {
            Player nuker = PlayerManager.instance.players.Find(p => p.playerID == playerId);
            if (nuker == null)
            {
                return;
            }
            // Set before the drop starts so the nuker is already immune when the others are
            // killed.
            _launched = playerId;
            LanroRex.Log.LogInfo($"Nuke: player {playerId} launched the nuke");
            NukeMono mono = nuker.GetComponent<NukeMono>();
            if (mono != null)
            {
                // Stops the siren sound and countdown on every client, including those that never
                // reached zero.
                mono.SetSiren(false);
            }
            SetWinningScore(nuker.teamID);
            LanroRex.Instance.StartCoroutine(Drop(nuker, target));
        }

        /// <summary>Top score minus one: first point goes to point end then game end.</summary>
        private static void SetWinningScore(int team)
        {
            // Reads the mode's settings; if either key is missing, the score is left alone.
            var handler = UnboundLib.GameModes.GameModeManager.CurrentHandler;
            if (handler == null || handler.Settings == null
                || !handler.Settings.TryGetValue("pointsToWinRound", out object pointsToWin)
                || !handler.Settings.TryGetValue("roundsToWinGame", out object roundsToWin))
            {
                return;
            }
            // With pointsToWinRound 2 and roundsToWinGame 5 the team gets TeamScore(1, 4), so the
            // next point ends the round and that round ends the game.
            handler.SetTeamScore(team, new UnboundLib.GameModes.TeamScore((int)pointsToWin - 1, (int)roundsToWin - 1));
        }

        private static IEnumerator Drop(Player nuker, Vector2 target)
        {
            float screen = ScreenHeight();
            // Starts 1.3 screen heights above the target, above the visible area.
            Vector2 start = target + Vector2.up * screen * 1.3f;
            SpriteRenderer bomb = Sprites.Create("Nuke bomb", CardArt.Sprite("nuke"), start, z: 90);
            // Sizes the bomb to half a screen tall: with screen 40 and a sprite 2 units high, unit
            // is 10, so the bomb is 20 units tall.
            float unit = bomb.sprite != null ? screen * 0.5f / bomb.sprite.bounds.size.y : 1f;
            bomb.transform.localScale = Vector3.one * unit;
            for (float t = 0f; t < FallTime; t += Time.deltaTime)
            {
                float f = t / FallTime;
                // Squaring f makes the fall speed up: at t = 0.45, f = 0.5 but only a quarter of
                // the distance is covered.
                bomb.transform.position = Vector2.Lerp(start, target, f * f);
                yield return null;
            }
            Destroy(bomb.gameObject);

            // Boom
            NukeFlash.Show();
            Sounds.Play(Sounds.Earthquake, target, 0.45f);
            Sounds.Play(Sounds.Flashbang, target, 0.6f);
            GamefeelManager.GameFeel(Vector2.up * 30f);
            LanroRex.Instance.StartCoroutine(Mushroom(target, screen));

            // Each client kills only the players whose view it owns; Obliterate broadcasts the
            // death, so each victim dies once for everyone.
            foreach (Player victim in PlayerManager.instance.players)
            {
                if (victim != nuker && victim.data.view.IsMine && !victim.data.dead)
                {
                    Obliterate(victim, target);
                }
            }
            // Only the nuker's owner runs this. It waits up to 3 s for the battle to end, then 0.3
            // s more, then kills the nuker if still alive.
            if (nuker != null && nuker.data.view.IsMine)
            {
                for (float t = 0f; t < 3f && GameManager.instance.battleOngoing; t += Time.deltaTime)
                {
                    yield return null;
                }
                yield return new WaitForSeconds(0.3f);
                if (nuker != null && !nuker.data.dead)
                {
                    Obliterate(nuker, target);
                }
            }
            // Every client waits before clearing _launched, so the nuker stays untouchable through
            // the point's end.
            yield return new WaitForSeconds(3f);
            _launched = -1;
        }

        private static void Obliterate(Player player, Vector2 from)
        {
            Vector2 dir = (Vector2)player.transform.position - from;
            // Pushes the body away from the blast, or straight up when it is within 0.1 units of
            // it (squared 0.01).
            dir = dir.sqrMagnitude > 0.01f ? dir.normalized : Vector2.up;
            // No respawns makes the death final.
            player.data.stats.remainingRespawns = 0;
            // With no damage source, OnDeath returns early, so nuked players credit no kill.
            player.data.lastSourceOfDamage = null;
            player.data.view.RPC("RPCA_Die", Photon.Pun.RpcTarget.All, dir * 100f);
        }

        private static float ScreenHeight()
        {
            Camera cam = Camera.main;
            // Full view height of an orthographic camera, or 40 when there is none or it uses
            // perspective.
            return cam != null && cam.orthographic ? cam.orthographicSize * 2f : 40f;
        }

        private static IEnumerator Mushroom(Vector2 at, float screen)
        {
            // Lifetime in seconds of the mushroom cloud.
            const float life = 4f;
            SpriteRenderer fire = Sprites.Create("Nuke fireball", CardArt.Sprite("boom"), at, z: 85);
            SpriteRenderer stem = Sprites.Create("Nuke stem", CardArt.Sprite("smoke"), at, z: 84, color: new Color(0.45f, 0.4f, 0.38f));
            SpriteRenderer cap = Sprites.Create("Nuke cap", CardArt.Sprite("smoke"), at, z: 86, color: new Color(0.55f, 0.45f, 0.4f));
            // These factors turn sprite widths into 1 world unit, so later scales are measured in
            // world units.
            float unit = fire.sprite != null ? 1f / fire.sprite.bounds.size.x : 1f;
            float smokeUnit = cap.sprite != null ? 1f / cap.sprite.bounds.size.x : 1f;
            for (float t = 0f; t < life; t += Time.deltaTime)
            {
                float f = t / life;
                // Stays at 1 until f = 0.6, then falls linearly to 0 at f = 1; f = 0.8 gives 0.5.
                float left = 1f - Mathf.Clamp01((f - 0.6f) / 0.4f);
                // The fireball grows from 0.3 to 2.5 screen heights during the first third of the
                // lifetime, eased by the square root.
                fire.transform.localScale = Vector3.one * unit * screen * Mathf.Lerp(0.3f, 2.5f, Mathf.Sqrt(Mathf.Clamp01(f * 3f)));
                // The fireball is fully transparent by f = 0.4.
                fire.color = new Color(1f, 1f, 1f, 1f - Mathf.Clamp01(f * 2.5f));
                float rise = screen * Mathf.Lerp(0f, 0.6f, Mathf.Sqrt(f));
                // The stem is centred halfway up the rise, so it spans from the ground to the cap.
                stem.transform.position = at + Vector2.up * rise / 2f;
                // The stem's height equals the rise, with a floor of 1 unit so it never collapses
                // to zero.
                stem.transform.localScale = new Vector3(smokeUnit * screen * 0.22f, smokeUnit * Mathf.Max(1f, rise), 1f);
                stem.color = new Color(stem.color.r, stem.color.g, stem.color.b, 0.9f * left);
                // The cap rides on top of the stem, rising up to 0.6 screen heights.
                cap.transform.position = at + Vector2.up * rise;
                cap.transform.localScale = new Vector3(
                    smokeUnit * screen * Mathf.Lerp(0.2f, 1.3f, Mathf.Sqrt(f)),
                    smokeUnit * screen * Mathf.Lerp(0.15f, 0.55f, Mathf.Sqrt(f)), 1f);
                cap.color = new Color(cap.color.r, cap.color.g, cap.color.b, 0.95f * left);
                yield return null;
            }
            Destroy(fire.gameObject);
            Destroy(stem.gameObject);
            Destroy(cap.gameObject);
        }
    }

    /// <summary>Kill counter, siren, and a big red overhead count.</summary>
    public class NukeMono : MonoBehaviour
    {
        /// <summary>
        /// Height above the player and base character size of the world-space label.
        /// </summary>
        private const float Height = 2.6f;
        private const float Size = 0.07f;
        private Player _player;
        private TextMesh _label;
        private AudioSource _sound;
        /// <summary>
        /// Starts far in the past so no bounce plays at spawn.
        /// </summary>
        private float _pop = -10f;
        /// <summary>
        /// -1 means no siren is running; any value of 0 or more is the siren's start time.
        /// </summary>
        private float _sirenStart = -1f;

        private void Start()
        {
            _player = GetComponent<Player>();
            // OnDestroy unsubscribes this handler.
            _player.data.block.BlockAction += OnBlock;
            _label = WorldText.Create("Nuke count", "", transform.position, Nuke.Red, Size);
        }

        private void OnDestroy()
        {
            if (_player != null)
            {
                _player.data.block.BlockAction -= OnBlock;
            }
            if (_label != null)
            {
                Destroy(_label.gameObject);
            }
            // Also stops a siren sound that is still playing.
            StopSound();
        }

        internal void Pop()
        {
            _pop = Time.time;
        }

        private void OnBlock(BlockTrigger.BlockTriggerType trigger)
        {
            // Only the owning, living, playing player can start it, only with a default block,
            // only when armed and only if no siren is already running.
            if (!_player.data.view.IsMine || _player.data.dead || !_player.data.isPlaying
                || trigger != BlockTrigger.BlockTriggerType.Default || !Nuke.Armed(_player) || _sirenStart >= 0f)
            {
                return;
            }
            LanroRex.Log.LogInfo($"Nuke: player {_player.playerID} started the siren");
            Nuke.SendSiren(_player, true);
        }

        internal void SetSiren(bool on)
        {
            // Clears any previous sound first, so repeated calls never stack sirens.
            StopSound();
            _sirenStart = on ? Time.time : -1f;
            if (on)
            {
                _sound = Sounds.Play(Sounds.Siren, transform.position, 1f);
            }
        }

        private void StopSound()
        {
            if (_sound != null)
            {
                Destroy(_sound.gameObject);
                _sound = null;
            }
        }

        private void Update()
        {
            if (_sirenStart >= 0f)
            {
                float left = Nuke.SirenTime - (Time.time - _sirenStart);
                // Every client stops its own siren locally when the nuker dies or leaves play,
                // with no RPC.
                if (_player.data.dead || !_player.data.isPlaying)
                {
                    SetSiren(false);
                    LanroRex.Log.LogInfo($"Nuke: player {_player.playerID}'s siren was stopped");
                }
                else if (left <= 0f && _player.data.view.IsMine)
                {
                    // Cleared before sending so the launch is sent once; the other clients' sirens
                    // are stopped by RPCA_Launch.
                    _sirenStart = -1f;
                    Nuke.SendLaunch(_player, LaunchTarget());
                }
            }
            UpdateLabel();
        }

        private static Vector2 LaunchTarget()
        {
            Camera cam = Camera.main;
            // Falls back to the origin without a main camera.
            return cam != null ? (Vector2)cam.transform.position : Vector2.zero;
        }

        private void UpdateLabel()
        {
            if (_label == null)
            {
                return;
            }
            int kills = Nuke.KillsOf(_player);
            string text;
            float pulse = 1f;
            if (_sirenStart >= 0f)
            {
                float left = Mathf.Max(0f, Nuke.SirenTime - (Time.time - _sirenStart));
                // Rounded up: 4.2 s left reads "NUKE 5".
                text = Loc.F("NUKE {0}", Mathf.CeilToInt(left));
                // The label pulses between 1.2 and 1.6 times its size while the siren runs.
                pulse = 1.4f + 0.2f * Mathf.Sin(Time.time * 20f);
            }
            else if (kills >= Nuke.KillsNeeded)
            {
                text = Loc.T("NUKE READY");
                pulse = 1.1f + 0.1f * Mathf.Sin(Time.time * 8f);
            }
            else
            {
                text = Loc.F("NUKE {0}/{1}", kills, Nuke.KillsNeeded);
            }
            float elapsed = Time.time - _pop;
            // Right after a Pop the bounce is 1.6, falling linearly to 1 at 0.4 s; at 0.2 s it is
            // 1.3.
            float bounce = elapsed < 0.4f ? 1f + 0.6f * (1f - elapsed / 0.4f) : 1f;
            _label.text = text;
            _label.characterSize = Size * pulse * bounce;
            _label.transform.position = _player.transform.position + Vector3.up * Height;
            // Hidden while the player is dead.
            _label.gameObject.SetActive(!_player.data.dead);
        }
    }

    /// <summary>Full-screen flash that fades in, then fades out and vanishes.</summary>
    public class NukeFlash : MonoBehaviour
    {
        /// <summary>
        /// Unscaled seconds. Outside the sandbox the overlay lasts up to Longest unless OnGameEnd
        /// shortens it.
        /// </summary>
        private const float FadeIn = 0.05f;
        private const float FadeOut = 0.25f;
        private const float SandboxTime = 4f;
        private const float Longest = 15f;
        private static NukeFlash _instance;
        private Image _image;
        private float _start;
        private float _until;

        public static void Show()
        {
            Sprite sprite = CardArt.Sprite("nuke_flash");
            if (sprite == null)
            {
                // Without the flash sprite, Whiteout is shown instead and no overlay is built.
                Whiteout.Show(1.4f);
                return;
            }
            if (_instance != null)
            {
                // Only one flash exists at a time; a new one replaces the old.
                Destroy(_instance.gameObject);
            }
            var canvasObject = new GameObject("LanroRex nuke flash");
            Canvas canvas = canvasObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A very high sorting order draws the overlay above other screen-space canvases.
            canvas.sortingOrder = 32000;
            var imageObject = new GameObject("Flash", typeof(RectTransform));
            imageObject.transform.SetParent(canvasObject.transform, false);
            Image image = imageObject.AddComponent<Image>();
            image.sprite = sprite;
            // The image does not catch UI clicks.
            image.raycastTarget = false;
            image.rectTransform.anchorMin = image.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            AspectRatioFitter fitter = imageObject.AddComponent<AspectRatioFitter>();
            // EnvelopeParent fills the whole screen at the sprite's aspect ratio and crops what
            // overflows.
            fitter.aspectMode = AspectRatioFitter.AspectMode.EnvelopeParent;
            fitter.aspectRatio = sprite.rect.width / sprite.rect.height;
            _instance = canvasObject.AddComponent<NukeFlash>();
            _instance._image = image;
            // Unscaled time keeps the fade going even if the time scale changes.
            _instance._start = Time.unscaledTime;
            _instance._until = Time.unscaledTime + (TestTools.InSandbox ? SandboxTime : Longest);
        }

        internal static IEnumerator OnGameEnd(UnboundLib.GameModes.IGameModeHandler gm)
        {
            if (_instance != null)
            {
                // Min only ever shortens the overlay, ending it with a FadeOut-long fade.
                _instance._until = Mathf.Min(_instance._until, Time.unscaledTime + FadeOut);
            }
            yield break;
        }

        private void Update()
        {
            float now = Time.unscaledTime;
            if (now >= _until)
            {
                Destroy(gameObject);
                return;
            }
            // The lower of the fade-in and fade-out ramps: 0.025 s after start alpha is 0.5, and
            // 0.1 s before the end it is 0.4.
            float alpha = Mathf.Min(Mathf.Clamp01((now - _start) / FadeIn), Mathf.Clamp01((_until - now) / FadeOut));
            _image.color = new Color(1f, 1f, 1f, alpha);
        }
    }

    [HarmonyPatch(typeof(HealthHandler), "DoDamage")]
    internal static class NukeUntouchablePatch
    {
        private static bool Prefix(CharacterData ___data)
        {
            // Returning false skips DoDamage for the nuker; a missing CharacterData lets the
            // damage through.
            return ___data == null || !Nuke.Untouchable(___data.player);
        }
    }

}
