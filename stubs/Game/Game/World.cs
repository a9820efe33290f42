// Stand-in for the host game's world objects: map, camera, options, game managers, timing, game feel, follow, and the damaging map/card objects (Explosion, DamageBox, Saw, BeamAttack, LineRangeEffect, ShieldCharge, NetworkPhysicsObject).
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

/// <summary>The maps of the game and the one being played.</summary>
public class MapManager : MonoBehaviour
{
    public static MapManager instance;
    public MapWrapper currentMap;

    public void Awake() => instance = this;
}

/// <summary>A loaded map.</summary>
public class MapWrapper
{
    public Map Map;
}

/// <summary>A map's root object.</summary>
public class Map : MonoBehaviour
{
}

/// <summary>The main camera.</summary>
public class MainCam : MonoBehaviour
{
    public static MainCam instance;
    public Camera cam;

    public void Awake()
    {
        instance = this;
        if (cam == null) cam = GetComponent<Camera>() ?? gameObject.AddComponent<Camera>();
    }
}

/// <summary>The player's options (volumes).</summary>
public class Optionshandler : MonoBehaviour
{
    public static float vol_Master = 1f, vol_Sfx = 1f;
}

/// <summary>The sandbox (test map) game mode; present and active while the sandbox runs. A dead player is revived at its spawn after a while.</summary>
public class GM_Test : MonoBehaviour
{
    public static GM_Test instance;
    public float reviveDelay = 2f;
    private readonly System.Collections.Generic.Dictionary<Player, float> _deadFor = new System.Collections.Generic.Dictionary<Player, float>();

    public void Awake() => instance = this;

    public void Update()
    {
        if (PlayerManager.instance == null) return;
        foreach (var player in PlayerManager.instance.players.Where(p => p != null).ToList())
        {
            if (!player.data.dead) { _deadFor.Remove(player); continue; }
            _deadFor[player] = _deadFor.TryGetValue(player, out float t) ? t + TimeHandler.deltaTime : 0f;
            if (_deadFor[player] < reviveDelay) continue;
            _deadFor.Remove(player);
            player.data.healthHandler.Revive(true);
            player.transform.position = GameSetup.SpawnOf(player);
            player.data.playerVel.velocity = Vector2.zero;
        }
    }
}

/// <summary>Whether a battle is going on.</summary>
public class GameManager : MonoBehaviour
{
    public static GameManager instance;
    public bool battleOngoing;

    public void Awake() => instance = this;
}

/// <summary>The developer console; never typing here.</summary>
public class DevConsole : MonoBehaviour
{
    public static bool isTyping;
}

/// <summary>The game's frame time.</summary>
public class TimeHandler : MonoBehaviour
{
    public static float deltaTime => Time.deltaTime;
}

/// <summary>Screen shake; remembered, not shown.</summary>
public class GamefeelManager : MonoBehaviour
{
    public static Vector2 lastFeel;

    public static void GameFeel(Vector2 feelDirection) => lastFeel = feelDirection;
}

/// <summary>An int carried by an object.</summary>
public class PublicInt : MonoBehaviour
{
    public int theInt;
}

/// <summary>Keeps an object on its own player, or on the other player.</summary>
public class FollowPlayer : MonoBehaviour
{
    public enum Target { Player, OtherPlayer }
    public Target target;
    public Player ownPlayer;

    public void Start()
    {
        if (ownPlayer == null) ownPlayer = GetComponentInParent<Player>() ?? GetComponentInParent<SpawnedAttack>()?.spawner;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LateUpdate()
    {
        var follow = target == Target.Player ? ownPlayer : PlayerManager.instance.GetOtherPlayer(ownPlayer);
        transform.position = follow.transform.position;
    }
}

/// <summary>Damages and pushes the players within range when it starts.</summary>
public class Explosion : MonoBehaviour
{
    public float damage = 55f, force = 2000f, range = 2f;
    public bool ignoreTeam;

    public void Start() => DoExplosionEffects();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoExplosionEffects()
    {
        var spawner = GetComponentInParent<SpawnedAttack>()?.spawner;
        float radius = range * transform.lossyScale.x;
        foreach (var player in PlayerManager.Instance.players.ToList())
        {
            if (player == null || player.data.dead || (ignoreTeam && spawner != null && player.teamID == spawner.teamID)) continue;
            Vector2 to = player.transform.position - transform.position;
            if (to.magnitude > radius) continue;
            Vector2 dir = to.sqrMagnitude > 0f ? to.normalized : Vector2.up;
            player.data.healthHandler.CallTakeDamage(dir * damage, transform.position, gameObject, spawner, true);
            player.data.healthHandler.CallTakeForce(dir * force, ForceMode2D.Impulse, false, false, 0f);
        }
    }
}

/// <summary>Damages a player it collides with.</summary>
public class DamageBox : MonoBehaviour
{
    public float damage = 25f, force = 1000f, cd = 0.3f;
    private float _since = 10f;

    public void Update() => _since += TimeHandler.deltaTime;

    public void OnCollisionEnter2D(Collision2D collision) => Collide(collision);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Collide(Collision2D collision)
    {
        var player = collision.collider != null ? collision.collider.GetComponentInParent<Player>() : null;
        if (player == null || player.data.dead || _since < cd) return;
        _since = 0f;
        Vector2 dir = ((Vector2)(player.transform.position - transform.position)).normalized;
        player.data.healthHandler.CallTakeDamage(dir * damage, transform.position, gameObject, null, true);
        player.data.healthHandler.CallTakeForce(dir * force, ForceMode2D.Impulse, false, false, 0f);
    }
}

/// <summary>Players within range of something take damage each second (a base for saws and beams).</summary>
public class AreaDamage : MonoBehaviour
{
    public float damagePerSecond = 50f, range = 1f;

    protected void Hurt()
    {
        var spawner = GetComponentInParent<SpawnedAttack>()?.spawner;
        foreach (var player in PlayerManager.Instance.players.ToList())
        {
            if (player == null || player.data.dead || player == spawner) continue;
            Vector2 to = player.transform.position - transform.position;
            if (to.magnitude > range * transform.lossyScale.x) continue;
            player.data.healthHandler.CallTakeDamage((to.sqrMagnitude > 0f ? to.normalized : Vector2.up) * damagePerSecond * TimeHandler.deltaTime,
                transform.position, gameObject, spawner, true);
        }
    }
}

/// <summary>A saw: cuts the players it touches.</summary>
public class Saw : AreaDamage
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update() => Hurt();
}

/// <summary>A beam: hurts the players in it.</summary>
public class BeamAttack : AreaDamage
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update() => Hurt();
}

/// <summary>Tracks the players within range.</summary>
public class LineRangeEffect : MonoBehaviour
{
    public float range = 5f;
    public int playersInRange;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        playersInRange = PlayerManager.instance == null ? 0 : PlayerManager.instance.players.Count(p => p != null && !p.data.dead
            && Vector2.Distance(p.transform.position, transform.position) <= range);
    }
}

/// <summary>A charge behind a shield: hurts and pushes the player it runs into.</summary>
public class ShieldCharge : MonoBehaviour
{
    public float damage = 25f, knockback = 1500f;

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_Collide(Vector2 dir, int viewID)
    {
        var view = PhotonNetwork.GetPhotonView(viewID);
        var player = view != null ? view.GetComponent<Player>() : null;
        if (player == null || player.data.dead) return;
        player.data.healthHandler.CallTakeDamage(dir.normalized * damage, player.transform.position, gameObject, GetComponentInParent<Player>(), true);
        player.data.healthHandler.CallTakeForce(dir.normalized * knockback, ForceMode2D.Impulse, false, false, 0f);
    }
}

/// <summary>A physics box on the map: bullets and players push it.</summary>
public class NetworkPhysicsObject : MonoBehaviourPun
{
    public float bulletPushMultiplier = 1f, playerPush = 1f;

    public void BulletPush(Vector2 force, Vector2 localPoint, CharacterData asker)
    {
        var body = GetComponent<Rigidbody2D>();
        if (body != null) body.AddForce(force * bulletPushMultiplier, ForceMode2D.Impulse);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPlayerCollision(Vector2 collision, CharacterData player)
    {
        var body = GetComponent<Rigidbody2D>();
        if (body != null) body.AddForce(collision * playerPush, ForceMode2D.Impulse);
    }
}
