// Stand-in for the host game's versus game mode (GM_ArmsRace: picks, rounds, points, scores) and the scene set-up that the example and the tests call (GameSetup).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// The versus game mode: game start, a pick for every player, then rounds of points until a team has won
/// <see cref="roundsToWinGame"/> rounds; the losers of a round pick before the next. Every step triggers its
/// hooks through <see cref="HookRunner"/> and waits for them.
/// </summary>
public class GM_ArmsRace : MonoBehaviour
{
    public static GM_ArmsRace instance;
    /// <summary>Runs the hooks of a name (a coroutine, awaited); set by the mod loader (UnboundLib).</summary>
    public static Func<string, IEnumerator> HookRunner;
    public int pointsToWinRound = 2, roundsToWinGame = 3;
    /// <summary>Game seconds a point lasts at most; then the living team with the most health wins it.</summary>
    public float pointTimeLimit = 30f;
    public int[] pointWinners = new int[0], roundWinners = new int[0];
    public bool battleOngoing, gameOver;
    private readonly Dictionary<int, int> _points = new Dictionary<int, int>(), _rounds = new Dictionary<int, int>();

    public void Awake() => instance = this;

    public (int points, int rounds) GetScore(int teamID) => (_points.TryGetValue(teamID, out int p) ? p : 0, _rounds.TryGetValue(teamID, out int r) ? r : 0);

    public void SetScore(int teamID, int points, int rounds)
    {
        _points[teamID] = points;
        _rounds[teamID] = rounds;
    }

    /// <summary>Starts (or restarts) the game.</summary>
    public void StartGame()
    {
        StopAllCoroutines();
        StartCoroutine(DoGame());
    }

    private static IEnumerator Hook(string key)
    {
        if (HookRunner != null) yield return HookRunner(key);
    }

    private static List<Player> Players() => PlayerManager.instance == null ? new List<Player>()
        : PlayerManager.instance.players.Where(p => p != null).OrderBy(p => p.playerID).ToList();

    private IEnumerator DoGame()
    {
        gameOver = GameSetup.GameOver = false;
        _points.Clear();
        _rounds.Clear();
        pointWinners = roundWinners = new int[0];
        SetBattle(false);
        yield return Hook("GameStart");
        yield return PickPhase(Players());
        while (true)
        {
            yield return Hook("RoundStart");
            roundWinners = new int[0];
            while (roundWinners.Length == 0)
            {
                yield return DoPoint();
                roundWinners = pointWinners.Where(t => GetScore(t).points >= pointsToWinRound).ToArray();
                yield return Hook("PointEnd");
                GameSetup.RaisePointEnded();
            }
            foreach (int team in roundWinners) _rounds[team] = GetScore(team).rounds + 1;
            yield return Hook("RoundEnd");
            foreach (int team in _points.Keys.ToList()) _points[team] = 0;
            GameSetup.RaiseRoundEnded();
            if (roundWinners.Any(t => GetScore(t).rounds >= roundsToWinGame)) break;
            yield return PickPhase(Players().Where(p => !roundWinners.Contains(p.teamID)).ToList());
        }
        yield return Hook("GameEnd");
        gameOver = GameSetup.GameOver = true;
    }

    /// <summary>Picks: PickStart, then for each player PlayerPickStart, one pick and PlayerPickEnd, then PickEnd.</summary>
    private IEnumerator PickPhase(List<Player> pickers)
    {
        yield return Hook("PickStart");
        foreach (var player in pickers)
        {
            if (player == null) continue;
            yield return Hook("PlayerPickStart");
            if (CardChoiceVisuals.instance != null) CardChoiceVisuals.instance.Show(player.playerID, true);
            if (CardChoice.instance != null) yield return CardChoice.instance.DoPick(1, player.playerID, PickerType.Player);
            if (CardChoiceVisuals.instance != null) CardChoiceVisuals.instance.Hide();
            yield return Hook("PlayerPickEnd");
        }
        yield return Hook("PickEnd");
    }

    /// <summary>
    /// A point: everyone revived at their spawn, PointStart, BattleStart, the fight until at most one team
    /// stands (or the time limit: the living team with the most health wins); the winners score.
    /// </summary>
    private IEnumerator DoPoint()
    {
        foreach (var bullet in FindObjectsOfType<ProjectileHit>()) Destroy(bullet.gameObject);
        foreach (var player in Players())
        {
            player.data.healthHandler.Revive(true);
            player.transform.position = GameSetup.SpawnOf(player);
            player.data.playerVel.velocity = Vector2.zero;
        }
        yield return null; // the revived players stand a frame before the fight
        yield return Hook("PointStart");
        yield return Hook("BattleStart");
        SetBattle(true);
        for (float t = 0f; TeamsAlive().Count > 1 && t < pointTimeLimit; t += TimeHandler.deltaTime) yield return null;
        var alive = TeamsAlive();
        pointWinners = alive.Count <= 1 ? alive.ToArray() : new[] { alive.OrderByDescending(team => Players()
            .Where(p => p.teamID == team && !p.data.dead).Sum(p => p.data.health)).First() };
        SetBattle(false);
        foreach (var bullet in FindObjectsOfType<ProjectileHit>()) Destroy(bullet.gameObject);
        foreach (int team in pointWinners) _points[team] = GetScore(team).points + 1;
        for (float t = 0f; t < 0.5f; t += TimeHandler.deltaTime) yield return null;
    }

    private static List<int> TeamsAlive() => Players().Where(p => !p.data.dead).Select(p => p.teamID).Distinct().OrderBy(t => t).ToList();

    private void SetBattle(bool on)
    {
        battleOngoing = on;
        if (GameManager.instance != null) GameManager.instance.battleOngoing = on;
        foreach (var player in Players()) player.data.isPlaying = on;
    }
}

/// <summary>
/// Sets a game up on the stand-ins: the scene, bot players, cards through the game's pick path, the versus
/// game, and what can be watched of it.
/// </summary>
public static class GameSetup
{
    /// <summary>
    /// The arena: side walls at ±HalfWidth and the floor at -HalfHeight; the roof stands above the top of the map
    /// (20 units up), so the sky is open and bullets can leave the map's bounds before they meet a wall.
    /// </summary>
    public const float HalfWidth = 40f, HalfHeight = 15f, Roof = 28f;
    /// <summary>Raised after each point's PointEnd hooks ran; and after each round's RoundEnd hooks.</summary>
    public static event Action PointEnded, RoundEnded;
    /// <summary>True once the game's GameEnd hooks ran.</summary>
    public static bool GameOver;
    /// <summary>Cards (by title, object or class name) each player id picks, in turn, at its next picks; others pick at random.</summary>
    public static Dictionary<int, Queue<string>> Wanted = new Dictionary<int, Queue<string>>();

    internal static void RaisePointEnded() => PointEnded?.Invoke();

    internal static void RaiseRoundEnded() => RoundEnded?.Invoke();

    /// <summary>
    /// A fresh scene (after <see cref="EngineLoop.Reset"/>; clears <see cref="Wanted"/> and <see cref="GameOver"/>): camera (with the game's FollowPlayer),
    /// managers, card choice and bar, the map, and the sandbox (GM_Test) or the versus mode (GM_ArmsRace).
    /// </summary>
    public static void Scene(bool sandbox)
    {
        EngineLoop.Reset();
        GameOver = false;
        Wanted.Clear();
        var cam = new GameObject("MainCamera") { tag = "MainCamera" };
        cam.transform.position = new Vector3(0f, 0f, -100f);
        cam.AddComponent<Camera>();
        cam.AddComponent<MainCam>();
        cam.AddComponent<FollowPlayer>();
        new GameObject("GameManager").AddComponent<GameManager>();
        PlayerManager.Instance.players.Clear();
        new GameObject("CharacterCreatorHandler").AddComponent<CharacterCreatorHandler>();
        new GameObject("PlayerAssigner").AddComponent<PlayerAssigner>();
        var choice = new GameObject("CardChoice");
        choice.transform.position = new Vector3(0f, 500f, 0f);
        choice.AddComponent<CardChoice>();
        new GameObject("CardChoiceVisuals").AddComponent<CardChoiceVisuals>();
        new GameObject("CardBarHandler").AddComponent<CardBarHandler>();
        var map = new GameObject("Map").AddComponent<Map>();
        Wall(map, 0f, -HalfHeight, HalfWidth * 2f + 2f, 2f);
        Wall(map, 0f, Roof, HalfWidth * 2f + 2f, 2f);
        Wall(map, -HalfWidth, (Roof - HalfHeight) / 2f, 2f, Roof + HalfHeight);
        Wall(map, HalfWidth, (Roof - HalfHeight) / 2f, 2f, Roof + HalfHeight);
        Wall(map, -12f, -6f, 8f, 1f);
        Wall(map, 12f, -6f, 8f, 1f);
        new GameObject("MapManager").AddComponent<MapManager>().currentMap = new MapWrapper { Map = map };
        if (sandbox) new GameObject("GM_Test").AddComponent<GM_Test>();
        else new GameObject("GM_ArmsRace").AddComponent<GM_ArmsRace>();
        if (CardChoice.Chooser == null) CardChoice.Chooser = Choose;
    }

    private static void Wall(Map map, float x, float y, float width, float height)
    {
        var wall = new GameObject("Wall");
        wall.transform.SetParent(map.transform, false);
        wall.transform.position = new Vector3(x, y, 0f);
        wall.AddComponent<BoxCollider2D>().size = new Vector2(width, height);
    }

    /// <summary>Where a player starts a point: even teams on the left, odd on the right, team mates side by side.</summary>
    public static Vector3 SpawnOf(Player player)
    {
        int mate = PlayerManager.instance.players.Where(p => p != null && p.teamID == player.teamID).ToList().IndexOf(player);
        float side = player.teamID % 2 == 0 ? -1f : 1f;
        return new Vector3(side * (15f + 3f * (player.teamID / 2) + 2f * Mathf.Max(0, mate)), -HalfHeight + 2f, 0f);
    }

    /// <summary>A player on that team driven by a bot (<see cref="PlayerAIBot"/>), at its spawn.</summary>
    public static Player AddBot(int teamID)
    {
        var player = PlayerAssigner.instance != null ? PlayerAssigner.instance.CreatePlayer(teamID, Vector3.zero) : PlayerManager.CreatePlayer(teamID, Vector3.zero);
        player.transform.position = SpawnOf(player);
        player.data.playerActions.Device = new InControl.InputDevice { Name = "Bot" };
        player.gameObject.AddComponent<PlayerAPI>();
        player.gameObject.AddComponent<PlayerAIBot>();
        if (GM_ArmsRace.instance != null) player.data.isPlaying = GM_ArmsRace.instance.battleOngoing;
        return player;
    }

    /// <summary>Gives the card as a pick does: a copy of it is spawned and picked for the player (stats, OnAddCard, card bar).</summary>
    public static void Give(Player player, CardInfo card)
    {
        var choice = CardChoice.instance != null ? CardChoice.instance : new GameObject("CardChoice").AddComponent<CardChoice>();
        var copy = choice.Spawn(card.gameObject, new Vector3(0f, 500f, 0f), Quaternion.identity);
        copy.GetComponent<ApplyCardStats>().OFFLINE_Pick(new[] { player });
        UnityEngine.Object.Destroy(copy);
    }

    /// <summary>Starts the versus game (needs <see cref="Scene"/>(false)).</summary>
    public static void StartGame()
    {
        if (GM_ArmsRace.instance == null) throw new InvalidOperationException("No versus mode in the scene: call GameSetup.Scene(false) first.");
        GM_ArmsRace.instance.StartGame();
    }

    /// <summary>A registered card by title (any case), object name or class name of one of its components; null if none.</summary>
    public static CardInfo FindCard(string name)
    {
        var all = Photon.Pun.PhotonNetwork.PrefabPool.ResourceCache.Values.Where(o => o != null).Select(o => o.GetComponent<CardInfo>()).Where(c => c != null)
            .Concat(CardChoice.instance != null ? CardChoice.instance.cards : new CardInfo[0]).Where(c => c != null).Distinct().ToList();
        return all.FirstOrDefault(c => string.Equals(c.cardName, name, StringComparison.OrdinalIgnoreCase) || c.name == name)
            ?? all.FirstOrDefault(c => c.GetComponents<MonoBehaviour>().Any(m => m.GetType().Name == name));
    }

    /// <summary>The default <see cref="CardChoice.Chooser"/>: the picker's next wanted card (put into the hand when it was not dealt), else a random card of the hand.</summary>
    public static int Choose(CardChoice choice, List<GameObject> hand)
    {
        if (Wanted.TryGetValue(choice.pickrID, out var queue) && queue.Count > 0 && hand.Count > 0)
        {
            var card = FindCard(queue.Dequeue());
            if (card != null)
            {
                int at = hand.FindIndex(c => c != null && c.GetComponent<CardInfo>()?.sourceCard == card);
                if (at >= 0) return at;
                var old = hand[0] != null ? hand[0].transform : choice.transform;
                hand[0] = choice.Spawn(card.gameObject, old.position, old.rotation);
                if (old != choice.transform) UnityEngine.Object.Destroy(old.gameObject);
                return 0;
            }
        }
        return UnityEngine.Random.Range(0, hand.Count);
    }
}
