// Stand-in for the host game's bot player brain: sets a player's GeneralInput (aim, shoot, block, move, jump) each frame.
using System.Linq;
using UnityEngine;

/// <summary>
/// A plain bot: aims (with a little lift for bullet drop) at the nearest living enemy, taps the trigger
/// whenever the gun is ready and holds it while the gun reloads, blocks an enemy bullet about to hit it, keeps a fighting distance, wanders
/// and jumps now and then.
/// </summary>
public class PlayerAIBot : MonoBehaviour
{
    /// <summary>Distance the bot likes to keep from its target.</summary>
    public float range = 10f;
    private Player _player;
    private float _wander, _wanderFor, _nextJump;

    public void Start() => _player = GetComponent<Player>();

    public void Update()
    {
        if (_player == null || PlayerManager.instance == null) return;
        var data = _player.data;
        var input = data.input;
        bool tapped = input.shootIsPressed;
        input.shootIsPressed = input.jumpIsPressed = false;
        input.direction = Vector3.zero;
        if (data.dead || !data.isPlaying) return;
        Vector3 pos = transform.position;
        var target = PlayerManager.instance.players
            .Where(p => p != null && p.teamID != _player.teamID && !p.data.dead && p.gameObject.activeInHierarchy)
            .OrderBy(p => (p.transform.position - pos).sqrMagnitude).FirstOrDefault();
        if (target == null) return;
        Vector3 to = target.transform.position - pos;
        var gun = data.weaponHandler.gun;
        float flight = to.magnitude / (Gun.BaseSpeed * Mathf.Max(0.1f, gun.projectileSpeed));
        input.aimDirection = (to + Vector3.up * (10f * gun.gravity * flight * flight)).normalized;
        input.shootIsPressed = gun.isReloading || !tapped && gun.sinceAttack >= gun.usedCooldown;

        _wanderFor -= TimeHandler.deltaTime;
        if (_wanderFor <= 0f)
        {
            _wander = Random.Range(-1, 2);
            _wanderFor = Random.Range(0.5f, 1.5f);
        }
        float dx = Mathf.Abs(to.x) > range + 3f ? Mathf.Sign(to.x) : Mathf.Abs(to.x) < range - 3f ? -Mathf.Sign(to.x) : _wander;
        if (Mathf.Abs(pos.x) > GameSetup.HalfWidth - 4f) dx = -Mathf.Sign(pos.x);
        input.direction = new Vector3(dx, 0f, 0f);
        if (Time.time >= _nextJump && (to.y > 2f || Random.value < 0.02f))
        {
            input.jumpIsPressed = true;
            _nextJump = Time.time + Random.Range(0.6f, 2f);
        }

        if (data.block.IsOnCD() || input.shieldWasPressed) return;
        float reach = 0.5f * Mathf.Abs(transform.localScale.x) + 0.4f;
        foreach (var bullet in FindObjectsOfType<ProjectileHit>())
        {
            if (bullet.ownPlayer == null || bullet.ownPlayer.teamID == _player.teamID || bullet.move == null) continue;
            Vector2 rel = pos - bullet.transform.position, vel = bullet.move.velocity;
            if (vel.sqrMagnitude < 1f) continue;
            float t = Vector2.Dot(rel, vel) / vel.sqrMagnitude;
            if (t < 0f || t > 0.12f || (rel - vel * t).magnitude > reach) continue;
            input.shieldWasPressed = true;
            return;
        }
    }
}
