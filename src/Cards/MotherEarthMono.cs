/*
 * Runs the boulder mechanic for one player. The owner reads the fire button through a three-state
 * machine of Idle, Pulling and Carrying, and broadcasts each change with RPCA_Step so that every
 * machine draws the same boulder in ShowBoulder. Throw measures DPS and sends RPCA_Throw, which
 * creates a FlashbangProjectile on every machine and stores it in the static Flying table under
 * "playerId:throwId". The projectile's callback sends RPCA_Smash, which removes it, plays the
 * Smash effect and lets each machine damage only the players it owns. Patches read Rooted and Busy
 * to freeze movement and stop the gun.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using LanroRex.Effects;
using Photon.Pun;
using UnityEngine;
using UnboundLib;
using UnboundLib.Networking;

namespace LanroRex.Cards;

public class MotherEarthMono : MonoBehaviour
{
    private enum State
    {
        Idle,
        Pulling,
        Carrying,
    }

    /// <summary>
    /// One piece of debris from a smash, with a velocity in units per second and a spin in degrees
    /// per second.
    /// </summary>
    private class Chunk
    {
        public SpriteRenderer sr;

        public Vector2 vel;

        public float spin;
    }

    private Player _player;

    private State _state;

    /// <summary>
    /// Time.time of the last SetState; the pull's progress and its one-second limit are measured
    /// from it.
    /// </summary>
    private float _since;

    /// <summary>
    /// World size of the boulder's largest side, replicated through RPCA_Step so all machines draw
    /// it alike.
    /// </summary>
    private float _size;

    /// <summary>
    /// Largest native side of the boulder sprite; _size divided by it gives the transform scale. It
    /// is 1 when the sprite is missing.
    /// </summary>
    private float _spriteSize = 1f;

    [HideWhenVanished] private SpriteRenderer _boulder;

    [HideWhenVanished] private SpriteRenderer _crack;

    /// <summary>
    /// Next time a dust puff may appear while pulling; it is reset to 0 on entering Pulling so the
    /// first frame puffs.
    /// </summary>
    private float _nextDust;

    /// <summary>
    /// Time.time when the current hold began, or -1 while fire is released.
    /// </summary>
    private float _pressedAt = -1f;

    /// <summary>
    /// Set once a hold has started a pull or been refused, so the same hold never starts another;
    /// cleared only on release.
    /// </summary>
    private bool _holdSpent;

    /// <summary>
    /// Time.time when the cooldown ends; set on throw and checked only on the owner.
    /// </summary>
    private float _readyAt;

    /// <summary>
    /// Per-player throw counter; with the player id it makes each Flying key unique.
    /// </summary>
    private int _throws;

    /// <summary>
    /// Shared by all players on this machine, so a smash RPC can find the projectile by key alone.
    /// </summary>
    private static readonly Dictionary<string, FlashbangProjectile> Flying
        = new Dictionary<string, FlashbangProjectile>();

    private static readonly AccessTools.FieldRef<PlayerVelocity, Vector2> Velocity
        = AccessTools.FieldRefAccess<PlayerVelocity, Vector2>("velocity");

    /// <summary>
    /// True only while pulling; the movement patch and FixedUpdate hold the player in place then.
    /// </summary>
    public bool Rooted => _state == State.Pulling;

    /// <summary>
    /// True while pulling or carrying; the trigger patch stops the gun then.
    /// </summary>
    public bool Busy => _state != State.Idle;

    /// <summary>
    /// Update and FixedUpdate do nothing until this has cached the player.
    /// </summary>
    private void Start()
    {
        _player = GetComponent<Player>();
    }

    /// <summary>
    /// Destroying the component, as removing the last card copy does, takes the boulder and crack
    /// sprites with it.
    /// </summary>
    private void OnDestroy()
    {
        HideBoulder();
    }

    /// <summary>
    /// Setting _readyAt to 0 also clears any running cooldown.
    /// </summary>
    internal void ResetAll()
    {
        SetState(State.Idle);
        _readyAt = 0f;
        _pressedAt = -1f;
        _holdSpent = false;
    }

    internal static void ClearFlying()
    {
        foreach (FlashbangProjectile p in Flying.Values)
        {
            if (p != null)
            {
                Object.Destroy(p.gameObject);
            }
        }
        Flying.Clear();
    }

    // ===== local ======================================================

    private void Update()
    {
        // Covers the frames before Start has run.
        if (_player == null)
        {
            return;
        }
        // Input lives on the owner; the boulder is drawn everywhere, driven
        // by its replicated state.
        if (_player.data.view.IsMine)
        {
            HandleInput();
        }
        ShowBoulder();
    }

    private void FixedUpdate()
    {
        if (!Rooted || _player == null || !_player.data.view.IsMine)
        {
            return;
        }
        // Held still on the ground; falling through the hole you are digging
        // keeps its speed.
        Vector2 v = Velocity(_player.data.playerVel);
        // Example: velocity (3, 2) becomes (0, 0), while (3, -5) becomes (0, -5).
        Velocity(_player.data.playerVel) = new Vector2(0f, Mathf.Min(v.y, 0f));
    }

    private void HandleInput()
    {
        CharacterData data = _player.data;
        bool held = data.input.shootIsPressed;
        // Dead, stunned or silenced players can neither start a pull nor throw.
        bool active = !data.dead && !data.isStunned && !data.isSilenced;

        switch (_state)
        {
            case State.Idle:
            {
                // Releasing fire resets hold tracking, the only way to clear _holdSpent.
                if (!held)
                {
                    _pressedAt = -1f;
                    _holdSpent = false;
                    break;
                }
                // Records the hold's start once, on its first frame.
                if (_pressedAt < 0f)
                {
                    _pressedAt = Time.time;
                }
                // Any blocker spends the hold, including an unfinished cooldown, so the player
                // must release and press again. Keeping fire held through the end of the cooldown
                // does not start a pull.
                if (_holdSpent || !active || !data.isGrounded
                    || Time.time < _readyAt
                    || MotherEarth.Of(_player) == null)
                {
                    _holdSpent = true;
                    break;
                }
                // During these first 0.2 s the state is still Idle, not Busy, so the gun fires as
                // usual.
                if (Time.time - _pressedAt >= MotherEarth.HoldBeforePull)
                {
                    // Sized by DPS at this moment.
                    _holdSpent = true;
                    // The size is worked out once, on the owner, and sent with the step so every
                    // machine grows the same boulder.
                    NetworkingManager.RPC(typeof(MotherEarthMono), nameof(RPCA_Step),
                        _player.playerID, (int)State.Pulling,
                        MotherEarth.SizeFor(PlayerDps.Estimate(_player)));
                }
                break;
            }
            case State.Pulling:
            {
                // Releasing early, or being stunned, silenced or killed, cancels the pull. A size
                // of 0 leaves _size unchanged.
                if (!active || !held)
                {
                    NetworkingManager.RPC(typeof(MotherEarthMono), nameof(RPCA_Step),
                        _player.playerID, (int)State.Idle, 0f);
                    break;
                }
                // _since was set when this machine applied the Pulling step, so the full second
                // counts from that point.
                if (Time.time - _since >= MotherEarth.PullTime)
                {
                    NetworkingManager.RPC(typeof(MotherEarthMono), nameof(RPCA_Step),
                        _player.playerID, (int)State.Carrying, _size);
                }
                break;
            }
            case State.Carrying:
            {
                // Dying while carrying drops the boulder; SetState puffs smoke where it was.
                if (data.dead)
                {
                    NetworkingManager.RPC(typeof(MotherEarthMono), nameof(RPCA_Step),
                        _player.playerID, (int)State.Idle, 0f);
                    break;
                }
                // The throw happens on release. A carrier who is stunned or silenced keeps holding
                // the boulder until they are active again.
                if (!held && active && Time.time >= _readyAt)
                {
                    Throw();
                }
                break;
            }
        }
    }

    private void Throw()
    {
        Gun g = _player.data.weaponHandler.gun;
        Vector2 aim = _player.data.aimDirection;
        // A near-zero aim falls back to throwing right.
        Vector2 dir = aim.sqrMagnitude > 0.01f ? aim.normalized : Vector2.right;
        // The gun's bullet speed times the throw's, capped by MaxBulletSpeed
        // when that is set.
        FlashbangMono.BaseBullet(g, out float baseMult, out float gravity);
        // Example: projectileSpeed 1.25 gives baseMult * 1.25 * 1.25 = 1.5625 * baseMult. The 0.1
        // floor stops a zero or negative gun speed from freezing the boulder.
        float speed = baseMult * Mathf.Max(0.1f, g.projectileSpeed) * MotherEarth.ThrowSpeed;
        if (Guardrails.MaxBulletSpeed > 0f)
        {
            // Example: with MaxBulletSpeed 1.5 the speed above is cut to 1.5 * baseMult.
            speed = Mathf.Min(speed, baseMult * Guardrails.MaxBulletSpeed);
        }
        // A boulder that would start across a wall starts at the player.
        Vector2 start = CarryPosition();
        if (AchooMono.BehindWall(_player.transform.position, start))
        {
            start = _player.transform.position;
        }
        // This gun's DPS is measured now and carried in the throw: the boulder
        // flies for seconds, and at smash time the gun may be another. The
        // radius and the damage are levelled from it on every machine.
        float dps = PlayerDps.Estimate(_player);
        // The cooldown is counted from the throw, not from the pull.
        _readyAt = Time.time + MotherEarth.Cooldown;
        // Post-increment makes the first throw id 0 and the next ones 1, 2 and so on.
        NetworkingManager.RPC(typeof(MotherEarthMono), nameof(RPCA_Throw),
            _player.playerID, _throws++, start, dir * speed, gravity, _size, dps);
    }

    private Vector2 CarryPosition()
    {
        // Example: localScale.y 1 and _size 1.4 put the boulder's centre 0.6 + 0.7 = 1.3 units
        // above the player's centre, its lower edge 0.6 above.
        float haloY = _player.transform.localScale.y;
        return (Vector2)_player.transform.position
            + Vector2.up * (haloY * 0.6f + _size * 0.5f);
    }

    private static MotherEarthMono Find(int playerId)
    {
        // Returns null for an unknown id or a player without the component; the RPC handlers then
        // ignore the message.
        Player p = PlayerManager.instance.players.Find(q => q.playerID == playerId);
        return p == null ? null : p.GetComponent<MotherEarthMono>();
    }

    [UnboundRPC]
    private static void RPCA_Step(int playerId, int state, float size)
    {
        // Runs on every machine, so remote copies follow the owner's state changes.
        MotherEarthMono c = Find(playerId);
        if (c == null)
        {
            return;
        }
        // Transitions to Idle send 0, which keeps the last size.
        if (size > 0f)
        {
            c._size = size;
        }
        c.SetState((State)state);
    }

    /// <summary>
    /// Central state change that also resets _since and adds the sound, dust and sprite clean-up
    /// for each transition.
    /// </summary>
    private void SetState(State state)
    {
        // A boulder carried to its death bursts before it vanishes.
        if (_state == State.Carrying && state == State.Idle && _boulder != null)
        {
            Smoke.Puff(_boulder.transform.position, _size * 0.6f);
        }
        _state = state;
        _since = Time.time;
        // Idle removes both sprites and needs none of the set-up below.
        if (state == State.Idle)
        {
            HideBoulder();
            return;
        }
        if (state == State.Pulling)
        {
            Sounds.Play(Sounds.Boulder, transform.position, 1f, 1f);
            _nextDust = 0f;
        }
        if (state == State.Carrying)
        {
            // The boulder has left the ground, so the crack goes and dust marks the spot.
            Smoke.Puff(FeetPosition(), 0.8f);
            if (_crack != null)
            {
                Object.Destroy(_crack.gameObject);
                _crack = null;
            }
        }
    }

    private Vector2 FeetPosition()
        => (Vector2)_player.transform.position
            + Vector2.down * _player.transform.localScale.y * 0.5f;

    /// <summary>
    /// Runs every frame on every machine, drawing from the replicated state and _size only.
    /// </summary>
    private void ShowBoulder()
    {
        if (_state == State.Idle)
        {
            return;
        }
        // A dead player's sprites are removed even if no Idle step has arrived yet.
        if (_player.data.dead)
        {
            HideBoulder();
            return;
        }
        // The boulder sprite is made on first use; order 62 draws it above the crack at 61.
        if (_boulder == null)
        {
            Sprite s = CardArt.Sprite("boulder");
            _spriteSize = s != null ? Mathf.Max(s.bounds.size.x, s.bounds.size.y) : 1f;
            _boulder = Sprites.Create("Mother Earth boulder", s, transform.position,
                1f, Color.white, 62);
        }
        Vector2 feet = FeetPosition();
        if (_state == State.Pulling)
        {
            // Progress of the pull from 0 to 1; for example 0.5 s in gives 0.5.
            float t = Mathf.Clamp01((Time.time - _since) / MotherEarth.PullTime);
            if (_crack == null)
            {
                // Dirt coloured, just below the boulder.
                _crack = Sprites.Create("Mother Earth crack", CardArt.Sprite("crack"),
                    feet, 1f, MotherEarth.Dirt, 61);
            }
            Sprite cs = _crack.sprite;
            // The 0.01 floor avoids dividing by a zero-width sprite.
            float cSize = cs != null ? Mathf.Max(cs.bounds.size.x, 0.01f) : 1f;
            _crack.transform.position = feet;
            // Widens as the boulder leaves it.
            _crack.transform.localScale = Vector3.one
                * (_size * 1.6f * Mathf.Lerp(0.4f, 1f, t) / cSize);
            float rise = Mathf.SmoothStep(0f, 1f, t);
            // The boulder eases from the feet to the carry point, with a jitter that shrinks to
            // nothing as the pull finishes.
            Vector2 pos = Vector2.Lerp(feet, CarryPosition(), rise)
                + Random.insideUnitCircle * 0.08f * (1f - t);
            _boulder.transform.position = pos;
            // It grows from half to full size during the pull.
            _boulder.transform.localScale = Vector3.one
                * (_size * Mathf.Lerp(0.5f, 1f, t) / _spriteSize);
            // A wobble of up to 6 degrees that fades out by the end of the pull.
            _boulder.transform.rotation = Quaternion.Euler(0f, 0f,
                Mathf.Sin(Time.time * 50f) * 6f * (1f - t));
            if (Time.time >= _nextDust)
            {
                // At most four dust puffs per second.
                _nextDust = Time.time + 0.25f;
                Smoke.Puff(feet, 0.5f);
            }
            return;
        }
        // Carrying bobs the boulder 0.05 units up and down, unrotated.
        _boulder.transform.position = CarryPosition()
            + Vector2.up * Mathf.Sin(Time.time * 6f) * 0.05f;
        _boulder.transform.localScale = Vector3.one * (_size / _spriteSize);
        _boulder.transform.rotation = Quaternion.identity;
    }

    private void HideBoulder()
    {
        if (_boulder != null)
        {
            Object.Destroy(_boulder.gameObject);
            _boulder = null;
        }
        if (_crack != null)
        {
            Object.Destroy(_crack.gameObject);
            _crack = null;
        }
    }

    // ===== the throw ==================================================

    [UnboundRPC]
    private static void RPCA_Throw(int playerId, int throwId, Vector2 start, Vector2 velocity,
        float gravity, float size, float dps)
    {
        // Runs on every machine, so each one flies its own copy of the boulder from the same
        // start, velocity and gravity.
        MotherEarthMono c = Find(playerId);
        if (c == null)
        {
            return;
        }
        // State is set directly, not through SetState, so no burst of smoke plays and _since is
        // left as it was.
        c._state = State.Idle;
        c.HideBoulder();
        Sounds.Play(Sounds.Punch, start, 0.6f, 0.8f);

        Sprite s = CardArt.Sprite("boulder");
        float spriteSize = s != null ? Mathf.Max(s.bounds.size.x, s.bounds.size.y) : 1f;
        SpriteRenderer draw = Sprites.Create("Mother Earth thrown boulder", s, start,
            1f, Color.white, 62);
        draw.transform.localScale = Vector3.one * (size / spriteSize);
        GameObject go = new GameObject("Mother Earth boulder");
        go.transform.position = start;
        // The sprite becomes a child that keeps its world position, so it moves with the
        // projectile object.
        draw.transform.SetParent(go.transform, true);

        FlashbangProjectile fb = go.AddComponent<FlashbangProjectile>();
        string key = playerId + ":" + throwId;
        // The callback captures the DPS and size measured at the throw, so the smash uses the
        // thrower's numbers even if the gun has changed since.
        fb.Init(c._player, draw.transform, velocity, gravity, key, throwId,
            (FlashbangProjectile p, Vector2 at) => NetworkingManager.RPC(
                typeof(MotherEarthMono), nameof(RPCA_Smash), playerId, key, at, dps, size),
            size * 0.5f, MotherEarth.MaxFlight);
        // Stored so that the smash or ClearFlying can destroy it; a repeated key replaces the
        // older entry.
        Flying[key] = fb;
    }

    // ===== the smash ==================================================

    [UnboundRPC]
    private static void RPCA_Smash(int playerId, string key, Vector2 at, float dps, float size)
    {
        // The projectile is removed and destroyed if this machine still has it; damage below is
        // applied either way.
        if (Flying.TryGetValue(key, out FlashbangProjectile fb))
        {
            Flying.Remove(key);
            if (fb != null)
            {
                Object.Destroy(fb.gameObject);
            }
        }
        Player thrower = PlayerManager.instance.players
            .FirstOrDefault(p => p != null && p.playerID == playerId);
        // With the thrower gone there is no effect and no damage.
        if (thrower == null)
        {
            return;
        }
        // Measured on the thrower's machine with his weapon card: the radius
        // and the damage are the same everywhere.
        float radius = MotherEarth.RadiusFor(dps);
        float damage = MotherEarth.DamageFor(dps);
        LanroRex.Log.LogInfo(
            $"Mother Earth: player {playerId}'s boulder smashes (DPS {dps:F0}, {damage:F0} damage, radius {radius:F1})");
        // Runs on the plugin instance, so the effect finishes even if the thrower's component is
        // destroyed.
        LanroRex.Instance.StartCoroutine(Smash(at, radius, size));
        // Everyone, at their own position.
        foreach (Player target in PlayerManager.instance.players
                     .Where(p => p != null)
                     .ToList())
        {
            // The thrower, teammates and dead players are skipped.
            if (target == thrower || target.teamID == thrower.teamID || target.data.dead)
            {
                continue;
            }
            // Line of sight from the hit point: a boulder does not crush
            // anyone on a wall's other side.
            if (!target.data.view.IsMine
                || Vector2.Distance(target.transform.position, at) > radius
                || AchooMono.BehindWall(at, target.transform.position))
            {
                continue;
            }
            Vector2 push = (Vector2)target.transform.position - at;
            // A target exactly at the hit point is pushed straight up.
            push = push.sqrMagnitude > 0.0001f ? push.normalized : Vector2.up;
            // The damage vector is direction times damage; for example 300 damage to a target due
            // right is (300, 0).
            target.data.view.RPC("RPCA_SendTakeDamage", RpcTarget.All,
                push * damage, (Vector2)target.transform.position, true, thrower.playerID);
        }
    }

    // Dust ring and flying rock chunks, 0.45s.
    private static IEnumerator Smash(Vector2 center, float radius, float size)
    {
        // Shake grows with radius: radius 4 gives 5, 6 gives 8.5 and 8 gives 12.
        Sounds.Play(Sounds.BoulderExplode, center, 1f, 1f);
        GamefeelManager.GameFeel(Vector2.up * Mathf.Lerp(5f, 12f, (radius - MotherEarth.MinRadius) / (MotherEarth.MaxRadius - MotherEarth.MinRadius)));
        // The smoke puff is never smaller than 1.
        Smoke.Puff(center, Mathf.Max(1f, radius / 3f));
        SpriteRenderer ring = Sprites.Create("Mother Earth ring", Sprites.Ring, center,
            0.1f, MotherEarth.Dirt, 55);
        Sprite boulder = CardArt.Sprite("boulder");
        float spriteSize = boulder != null ? Mathf.Max(boulder.bounds.size.x, boulder.bounds.size.y) : 1f;
        List<Chunk> chunks = new List<Chunk>();
        for (int i = 0; i < 6; i++)
        {
            SpriteRenderer sr = Sprites.Create("Mother Earth chunk", boulder, center,
                1f, Color.white, 56);
            sr.transform.localScale = Vector3.one
                * (size * UnityEngine.Random.Range(0.2f, 0.35f) / spriteSize);
            // Six chunks are spread evenly round the circle, each nudged by up to 0.05 of a turn.
            float a = (i / 6f + UnityEngine.Random.Range(-0.05f, 0.05f)) * Mathf.PI * 2f;
            chunks.Add(new Chunk
            {
                sr = sr,
                vel = new Vector2(Mathf.Cos(a), Mathf.Sin(a) * 0.6f + 0.6f)
                      * UnityEngine.Random.Range(10f, 18f),
                spin = UnityEngine.Random.Range(-600f, 600f),
            });
        }
        const float time = 0.45f;
        // Stepped by frame time until 0.45 s have passed, one frame per yield.
        for (float t = 0f; t < time; t += Time.deltaTime)
        {
            float f = t / time;
            // The ring grows from scale 1 to twice the radius, fast at first, and fades out
            // linearly.
            ring.transform.localScale = Vector3.one
                * Mathf.Lerp(1f, radius * 2f, Mathf.Sqrt(f));
            ring.color = new Color(MotherEarth.Dirt.r, MotherEarth.Dirt.g, MotherEarth.Dirt.b, 1f - f);
            foreach (Chunk c in chunks)
            {
                // Chunks fall under a gravity of 40 units per second squared and fade
                // quadratically, so they stay visible longer than the ring.
                c.vel += Vector2.down * 40f * Time.deltaTime;
                c.sr.transform.position += (Vector3)(c.vel * Time.deltaTime);
                c.sr.transform.Rotate(0f, 0f, c.spin * Time.deltaTime);
                c.sr.color = new Color(1f, 1f, 1f, 1f - f * f);
            }
            yield return null;
        }
        Object.Destroy(ring.gameObject);
        foreach (Chunk c in chunks)
        {
            Object.Destroy(c.sr.gameObject);
        }
    }
}
