// Stand-in for the host game's player objects: Player, CharacterData, PlayerManager (with the player factory), PlayerAssigner, input and face.
using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using UnityEngine.UI;

/// <summary>A player in the game: its ids and its <see cref="CharacterData"/>.</summary>
public class Player : MonoBehaviour
{
    public CharacterData data;
    public int playerID;
    public int teamID;

    /// <summary>Puts the player back to base stats and no cards; it revives no one.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void FullReset()
    {
        data.stats.ResetStats();
        data.currentCards.Clear();
    }
}

/// <summary>The hub of a player: links to every component, health and state flags.</summary>
public class CharacterData : MonoBehaviour
{
    public Player player;
    public Block block;
    public HealthHandler healthHandler;
    public WeaponHandler weaponHandler;
    public CharacterStatModifiers stats;
    public PlayerVelocity playerVel;
    public SilenceHandler silenceHandler;
    public StunHandler stunHandler;
    public GeneralInput input;
    public PhotonView view;
    public PlayerJump jump;
    public PlayerMovement movement;
    public Player lastSourceOfDamage;
    public PlayerActions playerActions;
    public Vector3 aimDirection = Vector3.right;
    public List<CardInfo> currentCards = new List<CardInfo>();
    public float health = 100f, maxHealth = 100f, sinceGrounded, sinceJump, silenceTime, stunTime;
    public bool dead, isPlaying = true, isGrounded, isSilenced, isStunned;
    public int jumps = 1, currentJumps = 1;

    public void Update()
    {
        sinceGrounded += TimeHandler.deltaTime;
        sinceJump += TimeHandler.deltaTime;
        if (input == null) return;
        if (input.aimDirection != Vector3.zero) aimDirection = input.aimDirection.normalized;
        if (playerActions != null) playerActions.Jump.IsPressed = input.jumpIsPressed;
    }
}

/// <summary>A player's wanted actions, set by a person's keys or by a bot; the player's components act on them.</summary>
public class GeneralInput : MonoBehaviour
{
    public Vector3 direction, aimDirection = Vector3.right;
    public bool controlledElseWhere, jumpIsPressed, jumpWasPressed, shieldWasPressed, shootIsPressed, shootWasPressed;
    private bool _lastShoot, _lastJump;

    public void Update()
    {
        shootWasPressed = shootIsPressed && !_lastShoot;
        jumpWasPressed |= jumpIsPressed && !_lastJump;
        _lastShoot = shootIsPressed;
        _lastJump = jumpIsPressed;
    }
}

/// <summary>The device bindings of a person's player; bots have none.</summary>
public class PlayerActions : InControl.PlayerActionSet
{
    public InControl.PlayerAction Jump;

    public PlayerActions() => Jump = CreatePlayerAction("Jump");
}

/// <summary>The player's body collision against the map.</summary>
public class PlayerCollision : MonoBehaviour
{
    public LayerMask mask;
}

/// <summary>The face a player chose.</summary>
public class PlayerFace
{
    public int eyeID, mouthID, detailID, detail2ID;
    public Vector2 eyeOffset, mouthOffset, detailOffset, detail2Offset;
}

/// <summary>The per-player character choices.</summary>
public class CharacterCreatorHandler : MonoBehaviour
{
    public static CharacterCreatorHandler instance;
    public PlayerFace[] selectedPlayerFaces = Enumerable.Range(0, 32).Select(_ => new PlayerFace()).ToArray();

    public void Awake() => instance = this;
}

/// <summary>Lets a bot act on its player.</summary>
public class PlayerAPI : MonoBehaviour
{
    public Player player;

    public void Awake() => player = GetComponentInParent<Player>();

    public void Block() => player.data.block.TryBlock();
}

/// <summary>The name tag over a player.</summary>
public class PlayerName : MonoBehaviour { }

/// <summary>The particle skin of a player's body.</summary>
public class PlayerSkinParticle : MonoBehaviour { }

/// <summary>Every player in the game, and the player factory.</summary>
public class PlayerManager : MonoBehaviour
{
    public static PlayerManager instance;
    public List<Player> players = new List<Player>();
    /// <summary>Called with each player created.</summary>
    public Action<Player> PlayerJoinedAction;
    /// <summary>Called with each player that dies, and the players still alive.</summary>
    public Action<Player, int> PlayerDiedAction;

    public void Awake() => instance = this;

    /// <summary>The live manager, created on first use (and after an engine reset).</summary>
    public static PlayerManager Instance
    {
        get
        {
            if (instance == null) instance = new GameObject("PlayerManager").AddComponent<PlayerManager>();
            return instance;
        }
    }

    public Player GetOtherPlayer(Player asker) => players.FirstOrDefault(p => p != null && p.teamID != asker.teamID && !p.data.dead)
        ?? players.FirstOrDefault(p => p != null && p.teamID != asker.teamID);

    public Player[] GetPlayersInTeam(int teamID) => players.Where(p => p != null && p.teamID == teamID).ToArray();

    public Player GetPlayerWithID(int playerID) => players.Find(p => p != null && p.playerID == playerID);

    public int AlivePlayers() => players.Count(p => p != null && !p.data.dead);

    /// <summary>
    /// Builds a full player (every game component, gun, health bar, view, collider) at a position,
    /// registers it under the next free player id and calls <see cref="PlayerJoinedAction"/>.
    /// </summary>
    public static Player CreatePlayer(int teamID, Vector3 position)
    {
        var manager = Instance;
        int id = manager.players.Where(p => p != null).Select(p => p.playerID + 1).DefaultIfEmpty(0).Max();
        var go = new GameObject("Player_" + id);
        go.SetActive(false);
        go.transform.position = position;
        var player = go.AddComponent<Player>();
        var data = go.AddComponent<CharacterData>();
        player.playerID = id;
        player.teamID = teamID;
        player.data = data;
        data.player = player;
        data.view = go.AddComponent<PhotonView>();
        data.input = go.AddComponent<GeneralInput>();
        data.playerActions = new PlayerActions();
        data.stats = go.AddComponent<CharacterStatModifiers>();
        data.healthHandler = go.AddComponent<HealthHandler>();
        data.block = go.AddComponent<Block>();
        data.playerVel = go.AddComponent<PlayerVelocity>();
        go.AddComponent<Gravity>();
        data.movement = go.AddComponent<PlayerMovement>();
        data.jump = go.AddComponent<PlayerJump>();
        data.stunHandler = go.AddComponent<StunHandler>();
        data.silenceHandler = go.AddComponent<SilenceHandler>();
        go.layer = LayerMask.NameToLayer("Player");
        go.AddComponent<PlayerCollision>().mask = ProjectileHit.SolidMask;
        go.AddComponent<CircleCollider2D>().radius = 0.5f;
        data.weaponHandler = go.AddComponent<WeaponHandler>();

        var gunObject = new GameObject("Gun");
        gunObject.transform.SetParent(go.transform, false);
        var gun = gunObject.AddComponent<Gun>();
        gun.player = player;
        gun.projectiles = new[] { new ProjectilesToSpawn { objectToSpawn = ProjectileHit.BulletPrefab() } };
        gun.shootPosition = new GameObject("ShootPosition").transform;
        gun.shootPosition.SetParent(gunObject.transform, false);
        gun.shootPosition.localPosition = new Vector3(1f, 0f, 0f);
        gun.shootPosition.rotation = Quaternion.LookRotation(Vector3.right, Vector3.forward);
        var ammoObject = new GameObject("Ammo");
        ammoObject.transform.SetParent(gunObject.transform, false);
        var ammo = ammoObject.AddComponent<GunAmmo>();
        ammo.gun = gun;
        data.weaponHandler.gun = gun;

        var bar = new GameObject("HealthBar");
        bar.transform.SetParent(go.transform, false);
        bar.transform.localPosition = new Vector3(0f, 0.9f, 0f);
        var healthBar = bar.AddComponent<HealthBar>();
        healthBar.hp = new GameObject("Health", typeof(RectTransform)).AddComponent<Image>();
        healthBar.hp.transform.SetParent(bar.transform, false);
        healthBar.white = new GameObject("White", typeof(RectTransform)).AddComponent<Image>();
        healthBar.white.transform.SetParent(bar.transform, false);

        var face = new GameObject("Face");
        face.transform.SetParent(go.transform, false);
        face.AddComponent<SpriteRenderer>();
        var name = new GameObject("PlayerName");
        name.transform.SetParent(go.transform, false);
        name.AddComponent<PlayerName>();

        manager.players.Add(player);
        go.SetActive(true);
        data.stats.ResetStats();
        manager.PlayerJoinedAction?.Invoke(player);
        return player;
    }

    /// <summary>Removes a player from the game (and destroys it).</summary>
    public void RemovePlayer(Player player)
    {
        players.Remove(player);
        if (player != null) Destroy(player.gameObject);
    }
}

/// <summary>The players as their controllers joined.</summary>
public class PlayerAssigner : MonoBehaviour
{
    public static PlayerAssigner instance;
    public List<CharacterData> players = new List<CharacterData>();

    public void Awake() => instance = this;

    /// <summary>Creates a player through <see cref="PlayerManager.CreatePlayer"/> and remembers its data.</summary>
    public Player CreatePlayer(int teamID, Vector3 position)
    {
        var player = PlayerManager.CreatePlayer(teamID, position);
        players.Add(player.data);
        return player;
    }
}
