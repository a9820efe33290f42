// Stand-in for the host game's player motion: PlayerVelocity (integration against the map), PlayerMovement, PlayerJump, Gravity.
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>The player's gravity.</summary>
public class Gravity : MonoBehaviour
{
    /// <summary>The base downward acceleration (units/s²).</summary>
    public const float BaseForce = 40f;
    public float gravityForce = BaseForce, exponent = 1f;
}

/// <summary>The player's own physics: velocity, mass, gravity, drag and collision with the map.</summary>
public class PlayerVelocity : MonoBehaviour
{
    public Vector2 velocity;
    public float mass = 100f;
    public bool simulated = true;
    public CharacterData data;

    public void Awake() => data = GetComponent<CharacterData>();

    /// <summary>One physics step: gravity (scaled by the stat), drag, then a move that stops at walls and grounds on floors.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate()
    {
        if (!simulated || data == null || data.dead) return;
        float dt = Time.fixedDeltaTime;
        var g = GetComponent<Gravity>();
        if (g != null && g.enabled) velocity.y -= g.gravityForce * data.stats.gravity * dt;
        var move = data.movement;
        float drag = move != null ? move.extraDrag : 0f;
        velocity.x *= Mathf.Clamp01(1f - drag * dt);
        data.isGrounded = false;
        PushOut();
        Vector2 step = velocity * dt;
        for (int pass = 0; pass < 2 && step.sqrMagnitude > 1e-10f; pass++)
        {
            var hit = Cast(step);
            if (hit.collider == null) { transform.position += (Vector3)step; break; }
            float go = Mathf.Max(0f, hit.distance - 0.01f);
            Vector2 dir = step.normalized;
            transform.position += (Vector3)(dir * go);
            step -= dir * go;
            step -= hit.normal * Vector2.Dot(step, hit.normal);
            float into = Vector2.Dot(velocity, hit.normal);
            if (into < 0f) velocity -= hit.normal * into;
            if (hit.normal.y > 0.5f) Ground();
        }
    }

    /// <summary>Moves the player out of the walls it overlaps (after growing, or being placed in one).</summary>
    private void PushOut()
    {
        float radius = 0.5f * Mathf.Abs(transform.localScale.x);
        foreach (var h in Physics2D.CircleCastAll(transform.position, radius, Vector2.down, 0f, ProjectileHit.SolidMask))
        {
            if (h.collider == null || h.collider.isTrigger || h.collider.transform.IsChildOf(transform) || h.collider.GetComponentInParent<Player>() != null) continue;
            Vector2 pos = transform.position, away = pos - h.point;
            Vector2 normal = h.collider.OverlapPoint(pos) || away.sqrMagnitude < 1e-8f ? Vector2.up : away.normalized;
            float depth = h.collider.OverlapPoint(pos) ? radius + away.magnitude : radius - away.magnitude;
            if (depth <= 0f) continue;
            transform.position += (Vector3)(normal * (depth + 0.005f));
            float into = Vector2.Dot(velocity, normal);
            if (into < 0f) velocity -= normal * into;
            if (normal.y > 0.5f) Ground();
        }
    }

    private void Ground()
    {
        data.isGrounded = true;
        data.sinceGrounded = 0f;
        data.currentJumps = data.jumps;
    }

    private RaycastHit2D Cast(Vector2 step)
    {
        float radius = 0.5f * Mathf.Abs(transform.localScale.x);
        RaycastHit2D best = default;
        foreach (var h in Physics2D.CircleCastAll(transform.position, radius, step.normalized, step.magnitude, ProjectileHit.SolidMask))
        {
            if (h.collider == null || h.collider.isTrigger || h.distance <= 0f || h.collider.transform.IsChildOf(transform)) continue;
            if (h.collider.GetComponentInParent<Player>() != null) continue;
            if (best.collider == null || h.distance < best.distance) best = h;
        }
        return best;
    }
}

/// <summary>Runs the player: each frame it moves toward the input direction.</summary>
public class PlayerMovement : MonoBehaviour
{
    /// <summary>The steady run speed is 0.2 * force / extraDrag * movementSpeed.</summary>
    public float force = 500f, extraDrag = 10f;
    public CharacterData data;

    public void Awake() => data = GetComponent<CharacterData>();

    public void Update()
    {
        if (data != null && data.input != null && !data.dead && data.isPlaying) Move(data.input.direction);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Move(Vector2 direction)
    {
        if (data.isStunned || data.dead || data.playerVel == null) return;
        data.playerVel.velocity.x += direction.x * 0.2f * force * data.stats.movementSpeed * TimeHandler.deltaTime;
    }
}

/// <summary>The player's jumps: current jumps refill on the ground.</summary>
public class PlayerJump : MonoBehaviour
{
    /// <summary>The jump speed is 0.018 * upForce * the jump stat.</summary>
    public float upForce = 1000f;
    public CharacterData data;

    public void Awake() => data = GetComponent<CharacterData>();

    public void Update()
    {
        if (data == null || data.input == null || !data.input.jumpWasPressed) return;
        data.input.jumpWasPressed = false;
        if (!data.dead && data.isPlaying) Jump();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Jump(bool forceJump = false, float multiplier = 1f)
    {
        if (!forceJump && (data.isStunned || data.dead || data.currentJumps <= 0)) return;
        if (!forceJump) data.currentJumps--;
        data.playerVel.velocity.y = 0.018f * upForce * data.stats.jump * multiplier;
        data.sinceJump = 0f;
        data.isGrounded = false;
    }
}
