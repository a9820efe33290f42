// Stand-in for the host game's bullets: ProjectileHit, HitInfo, MoveTransform, RayCastTrail, RayHitReflect, RayHitDrill, SpawnedAttack, ProjectileHitSurface, SpawnObjects, DynamicParticles.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

/// <summary>What a bullet ran into.</summary>
public class HitInfo
{
    public Vector2 point, normal;
    public Transform transform;
    public Collider2D collider;
    public Rigidbody2D rigidbody;
}

/// <summary>A bullet's hit: damage, force, stun and effects on what it hits.</summary>
public class ProjectileHit : MonoBehaviour
{
    /// <summary>The name of the shared bullet prefab in <see cref="PhotonNetwork.PrefabPool"/>.</summary>
    public const string BulletName = "Bullet_Base";
    private static GameObject _bullet;
    /// <summary>Colliders hit by bullets, indexed by the colliderID of <see cref="RPCA_DoHit"/>.</summary>
    public static readonly List<Collider2D> Colliders = new List<Collider2D>();
    /// <summary>What bullets and players collide with: every layer but BackgroundObject, Ignore Raycast and Projectile.</summary>
    public static int SolidMask => ~((1 << LayerMask.NameToLayer("BackgroundObject")) | (1 << 2) | (1 << LayerMask.NameToLayer("Projectile")));

    public Player ownPlayer;
    public float damage = Gun.BaseDamage, force = 500f, percentageDamage, dealDamageMultiplierr = 1f, stun, movementSlow, shake, dmgMOnBounce = 1f;
    public bool canPushBox = true, bulletCanDealDeamage = true, unblockable, isAllowedToSpawnObjects = true;
    public ObjectsToSpawn[] objectsToSpawn = new ObjectsToSpawn[0];
    public PhotonView view;
    public List<HealthHandler> playersHit = new List<HealthHandler>();
    public MoveTransform move;

    /// <summary>The shared bullet prefab (inactive, registered by name); rebuilt after an engine reset.</summary>
    public static GameObject BulletPrefab()
    {
        if (_bullet == null)
        {
            _bullet = new GameObject(BulletName);
            _bullet.SetActive(false);
            _bullet.layer = LayerMask.NameToLayer("Projectile");
            _bullet.AddComponent<PhotonView>();
            _bullet.AddComponent<ProjectileInit>();
            _bullet.AddComponent<MoveTransform>().localForce = Vector3.forward * Gun.BaseSpeed;
            _bullet.AddComponent<ProjectileHit>();
            var trail = _bullet.AddComponent<RayCastTrail>();
            trail.mask = SolidMask;
            trail.playerMask = 1 << LayerMask.NameToLayer("Player");
            _bullet.AddComponent<RayHitReflect>();
            _bullet.AddComponent<SpawnedAttack>();
            _bullet.AddComponent<SpriteRenderer>();
            Resources.Register(BulletName, _bullet);
        }
        PhotonNetwork.PrefabPool.ResourceCache[BulletName] = _bullet;
        return _bullet;
    }

    public void Awake()
    {
        view = GetComponent<PhotonView>();
        move = GetComponent<MoveTransform>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        if (view == null) view = GetComponent<PhotonView>();
        // A bigger bullet hits harder: damage grows with its size, force with its size squared.
        float s = transform.localScale.x;
        damage *= s;
        force *= s * s;
    }

    /// <summary>
    /// The trail found something: walls bounce the bullet while it has reflects; anything else
    /// goes to <see cref="RPCA_DoHit"/>, blocked when the player hit is blocking.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hit(HitInfo hit, bool forceCall = false)
    {
        var health = hit.transform != null ? hit.transform.GetComponentInParent<HealthHandler>() : null;
        if (health != null && playersHit.Contains(health)) return;
        Vector2 vel = move != null ? (Vector2)move.velocity : (Vector2)transform.forward;
        if (health == null)
        {
            var reflect = GetComponent<RayHitReflect>();
            var surface = hit.collider != null ? hit.collider.GetComponent<ProjectileHitSurface>() : null;
            if (surface != null && surface.HitSurface(hit, gameObject) == ProjectileHitSurface.HasToStop.DoesNotHaveToStop) return;
            if (reflect != null && reflect.reflects > 0 && reflect.Reflect(hit)) return;
        }
        int viewID = -1, colliderID = -1;
        bool wasBlocked = false;
        if (health != null)
        {
            var target = health.GetComponent<PhotonView>();
            viewID = target != null ? target.ViewID : -1;
            wasBlocked = !unblockable && health.data.block != null && health.data.block.IsBlocking();
        }
        else if (hit.collider != null)
        {
            colliderID = Colliders.IndexOf(hit.collider);
            if (colliderID < 0) { Colliders.Add(hit.collider); colliderID = Colliders.Count - 1; }
        }
        RPCA_DoHit(hit.point, hit.normal, vel, viewID, colliderID, wasBlocked);
    }

    /// <summary>
    /// The hit on every client: a blocked bullet goes to the block; else the player hit takes the damage
    /// (plus percentage damage), the force and the stun; map objects take damage and pushes; the hit
    /// effects spawn; the bullet is destroyed.
    /// </summary>
    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_DoHit(Vector2 hitPoint, Vector2 hitNormal, Vector2 vel, int viewID = -1, int colliderID = -1, bool wasBlocked = false)
    {
        var info = new HitInfo { point = hitPoint, normal = hitNormal };
        Vector2 dir = vel.sqrMagnitude > 0f ? vel.normalized : -hitNormal;
        var target = viewID != -1 ? PhotonNetwork.GetPhotonView(viewID) : null;
        var collider = colliderID >= 0 && colliderID < Colliders.Count ? Colliders[colliderID] : null;
        if (target != null) info.transform = target.transform;
        else if (collider != null) { info.transform = collider.transform; info.collider = collider; info.rigidbody = collider.attachedRigidbody; }
        var health = target != null ? target.GetComponent<HealthHandler>() : null;
        if (health != null)
        {
            if (wasBlocked)
            {
                health.data.block.blocked(gameObject, dir, hitPoint);
            }
            else
            {
                playersHit.Add(health);
                if (bulletCanDealDeamage)
                    health.CallTakeDamage(dir * (damage * dealDamageMultiplierr + percentageDamage * health.data.maxHealth), hitPoint, gameObject, ownPlayer, true);
                if (force != 0f) health.CallTakeForce(dir * force, ForceMode2D.Impulse, false, false, 0f);
                if (stun > 0f && health.data.stunHandler != null) health.data.stunHandler.AddStun(stun);
            }
        }
        else if (info.transform != null)
        {
            var damagable = info.transform.GetComponentInParent<DamagableEvent>();
            if (damagable != null && bulletCanDealDeamage) damagable.TakeDamage(dir * damage * dealDamageMultiplierr, hitPoint, gameObject, ownPlayer, true, false);
            var physics = info.transform.GetComponentInParent<NetworkPhysicsObject>();
            if (physics != null && canPushBox) physics.BulletPush(dir * force, info.transform.InverseTransformPoint(hitPoint), ownPlayer != null ? ownPlayer.data : null);
        }
        if (isAllowedToSpawnObjects && !wasBlocked)
        {
            foreach (var spawn in objectsToSpawn ?? new ObjectsToSpawn[0])
            {
                if (spawn?.effect == null) continue;
                var effect = Instantiate(spawn.effect, hitPoint, Quaternion.LookRotation(hitNormal, Vector3.forward));
                effect.SetActive(true);
                var attack = effect.GetComponent<SpawnedAttack>();
                if (attack != null) attack.spawner = ownPlayer;
            }
        }
        if (DynamicParticles.instance != null) DynamicParticles.instance.PlayBulletHit(damage, transform, info, Color.white);
        Destroy(gameObject);
    }
}

/// <summary>Moves a bullet: velocity from its local force and spread at start, gravity, simulation speed.</summary>
public class MoveTransform : MonoBehaviour
{
    public Vector3 velocity, localForce;
    public float multiplier = 1f, distanceTravelled, selectedSpread, gravity = 20f, simulationSpeed = 1f, speedMOnBounce = 1f, lifeTime = 10f;
    /// <summary>Gravity applies while this is 0.</summary>
    public int simulateGravity;
    private float _age;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        Vector3 push = transform.rotation * localForce;
        if (selectedSpread != 0f) push = Quaternion.Euler(0f, 0f, selectedSpread * 90f) * push;
        velocity += push;
    }

    public void Update()
    {
        float dt = TimeHandler.deltaTime * simulationSpeed;
        if (simulateGravity == 0) velocity += Vector3.down * gravity * dt;
        Vector3 step = velocity * multiplier * dt;
        transform.position += step;
        distanceTravelled += step.magnitude;
        if (velocity.sqrMagnitude > 1e-6f) transform.rotation = Quaternion.LookRotation(velocity, Vector3.forward);
        _age += TimeHandler.deltaTime;
        if (_age > lifeTime || transform.position.sqrMagnitude > 1e6f) Destroy(gameObject);
    }
}

/// <summary>Sweeps a bullet's path since the last frame against the colliders and reports the first hit.</summary>
public class RayCastTrail : MonoBehaviour
{
    public LayerMask mask, playerMask;
    public float size = 0.1f, extraSize;
    /// <summary>The player id the bullet ignores until it bounced (its shooter).</summary>
    public int teamID = -1;
    public bool ignoreWalls;
    public Vector3 lastPos;
    /// <summary>Metres drilled through walls so far.</summary>
    public float drilled;

    public void Start() => MoveRay();

    /// <summary>Starts the next sweep from where the bullet is now.</summary>
    public void MoveRay() => lastPos = transform.position;

    public void Update()
    {
        Vector2 from = lastPos, delta = (Vector2)(transform.position - lastPos);
        MoveRay();
        if (delta.sqrMagnitude < 1e-10f) return;
        var reflect = GetComponent<RayHitReflect>();
        bool bounced = reflect != null && reflect.timeOfBounce > 0f;
        var drill = GetComponentInChildren<RayHitDrill>();
        bool drilling = drill != null && drilled < drill.metersOfDrilling, inWall = false;
        RaycastHit2D best = default;
        foreach (var h in Physics2D.CircleCastAll(from, Mathf.Max(0.01f, size + extraSize), delta.normalized, delta.magnitude, (int)mask))
        {
            if (h.collider == null || h.collider.isTrigger || h.collider.transform.IsChildOf(transform)) continue;
            var player = h.collider.GetComponentInParent<Player>();
            if (player != null && ((player.playerID == teamID && !bounced) || player.data.dead)) continue;
            if (player == null && (ignoreWalls || drilling)) { inWall = true; continue; }
            if (best.collider == null || h.distance < best.distance) best = h;
        }
        if (drilling && inWall) drilled += delta.magnitude;
        if (best.collider == null) return;
        transform.position = best.point;
        MoveRay();
        GetComponent<ProjectileHit>().Hit(new HitInfo { point = best.point, normal = best.normal, transform = best.collider.transform, collider = best.collider, rigidbody = best.rigidbody });
    }
}

/// <summary>Bounces a bullet off walls while it has reflects left.</summary>
public class RayHitReflect : MonoBehaviour
{
    public int reflects;
    public float timeOfBounce;

    /// <summary>Mirrors the bullet's velocity on the surface; false when this bullet has no reflects left.</summary>
    public bool Reflect(HitInfo hit)
    {
        if (reflects <= 0) return false;
        reflects--;
        timeOfBounce = Time.time;
        var move = GetComponent<MoveTransform>();
        if (move != null)
        {
            Vector3 n = hit.normal;
            move.velocity = (move.velocity - 2f * Vector3.Dot(move.velocity, n) * n) * move.speedMOnBounce;
            transform.rotation = Quaternion.LookRotation(move.velocity, Vector3.forward);
        }
        var projectile = GetComponent<ProjectileHit>();
        if (projectile != null) projectile.damage *= projectile.dmgMOnBounce;
        var trail = GetComponent<RayCastTrail>();
        transform.position = hit.point + hit.normal * (0.05f + (trail != null ? trail.size + trail.extraSize : 0f));
        trail?.MoveRay();
        return true;
    }
}

/// <summary>Lets a bullet drill through walls.</summary>
public class RayHitDrill : MonoBehaviour
{
    public float metersOfDrilling;
}

/// <summary>Something a player spawned (a bullet, an explosion), with its colour.</summary>
public class SpawnedAttack : MonoBehaviour
{
    public Player spawner;
    public Color color = Color.white;

    public void SetColor(Color color)
    {
        this.color = color;
        foreach (var r in GetComponentsInChildren<SpriteRenderer>(true)) r.color = color;
    }
}

/// <summary>A surface with its own reaction to bullets.</summary>
public class ProjectileHitSurface : MonoBehaviour
{
    public enum HasToStop { HasToStop, DoesNotHaveToStop }
    public bool letBulletsThrough;

    public HasToStop HitSurface(HitInfo hit, GameObject projectile) => letBulletsThrough ? HasToStop.DoesNotHaveToStop : HasToStop.HasToStop;
}

/// <summary>Spawns its objects when it starts.</summary>
public class SpawnObjects : MonoBehaviour
{
    public GameObject[] objectToSpawn = new GameObject[0];

    public void Start()
    {
        foreach (var o in objectToSpawn)
        {
            if (o == null) continue;
            Instantiate(o, transform.position, transform.rotation).SetActive(true);
        }
    }
}

/// <summary>The bullet-hit particles; they draw nothing here but count the hits.</summary>
public class DynamicParticles : MonoBehaviour
{
    public static DynamicParticles instance;
    public int played;

    public void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayBulletHit(float damage, Transform spawnerTransform, HitInfo hit, Color projectielColor)
    {
        played++;
    }
}
