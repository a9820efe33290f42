/*
 * Turns a block into a delayed teleport toward the player's aim. Only the owning client picks the
 * target and moves the player. Every client plays the wind-up effects through RPCA_Begin and the
 * arrival effects through RPCA_Arrive. After the wind-up, Teleport calls FirstWall to cut the path
 * at the first wall it faces, then FreeSpot to step back from there to a spot with no solid,
 * non-player collider. The per-instance state is just the next-ready time; the static effect
 * coroutines run on the plugin instance, so they do not depend on this component.
 */
using HarmonyLib;
using LanroRex.Effects;
using UnboundLib;
using UnboundLib.Networking;
using UnityEngine;

namespace LanroRex.Cards
{
    /// <summary>
    /// Blocking teleports the player to their aim (clamped to 14 units), stopping at walls.
    /// A swirl of cards winds up first; departure and arrival get clouds and a sound,
    /// and sparkles burst at the destination.
    /// </summary>
    public class MagicTrickMono : MonoBehaviour
    {
        /// <summary>
        /// Field accessor for PlayerVelocity's private "velocity" field; Teleport uses it to zero
        /// the player's momentum after moving them.
        /// </summary>
        private static readonly AccessTools.FieldRef<PlayerVelocity, Vector2> Velocity =
            AccessTools.FieldRefAccess<PlayerVelocity, Vector2>("velocity");

        private Player _player;
        /// <summary>
        /// Time.time at which the next block may teleport; it starts at 0, so the first block
        /// always passes the cooldown check.
        /// </summary>
        private float _readyAt;

        private void Start()
        {
            _player = GetComponent<Player>();
            // Start needs a Player on the same GameObject; OnDestroy removes this handler again.
            _player.data.block.BlockAction += OnBlock;
        }

        private void OnDestroy()
        {
            // _player is null if the component is destroyed before Start ran, so nothing was
            // subscribed.
            if (_player != null)
            {
                _player.data.block.BlockAction -= OnBlock;
            }
        }

        private void OnBlock(BlockTrigger.BlockTriggerType trigger)
        {
            // The block trigger type is ignored, so every kind of block counts; non-owners return
            // here and only see the RPC effects.
            if (!_player.data.view.IsMine || Time.time < _readyAt || _player.data.dead)
            {
                return;
            }
            // The cooldown starts before the wind-up, so a second block during the swirl cannot
            // start another teleport.
            _readyAt = Time.time + MagicTrick.CooldownFor(_player);

            Vector2 from = transform.position;
            // With no playerActions or no Device, the point comes from BatSwarmMono.CursorOnPlane;
            // otherwise it is the aim direction at full Range, or straight right when the aim's
            // squared length is 0.01 or less.
            Vector2 aim = _player.data.playerActions == null || _player.data.playerActions.Device == null
                ? BatSwarmMono.CursorOnPlane()
                : from + (_player.data.aimDirection.sqrMagnitude > 0.01f ? (Vector2)_player.data.aimDirection.normalized : Vector2.right) * MagicTrick.Range;
            // The offset is clamped, not the point: from (0,0) with Range 14, aim (20,0) becomes
            // (14,0) while aim (3,4) stays (3,4).
            Vector2 target = from + Vector2.ClampMagnitude(aim - from, MagicTrick.Range);

            // Launch FX on every client; the teleport itself runs on the caster only.
            NetworkingManager.RPC(typeof(MagicTrickMono), nameof(RPCA_Begin), _player.playerID, target);
            // Runs on this component, so destroying it stops a pending teleport.
            StartCoroutine(Teleport(target));
        }

        private System.Collections.IEnumerator Teleport(Vector2 target)
        {
            yield return new WaitForSeconds(MagicTrick.Windup);   // the swirl winding up
            // Dying during the wind-up cancels the jump; the cooldown is already spent.
            if (_player.data.dead)
            {
                yield break;
            }
            // The position is re-read because the player may have moved during the wind-up; the
            // target stays fixed, so the path now starts from the new spot.
            Vector2 from = transform.position;
            float radius = Thrown.BodyRadius(_player);
            int mask = Thrown.WallMask(_player);

            // The cast uses a slightly smaller circle (0.9) so grazing contact does not stop the
            // path; the free-spot check uses a larger one (1.05) to leave room around the body.
            Vector2 path = FirstWall(from, target, radius * 0.9f, mask);
            Vector2 destination = FreeSpot(from, path, radius * 1.05f, mask);
            LanroRex.Log.LogInfo($"Magic Trick: player {_player.playerID} teleports {Vector2.Distance(from, destination):F1} units");

            _player.transform.position = new Vector3(destination.x, destination.y, 0f);
            // Without this the player would keep the speed they had before the jump.
            Velocity(_player.data.playerVel) = Vector2.zero;

            // Sends the position after the wind-up, not the one at block time, so the departure
            // puff appears where the player actually left.
            NetworkingManager.RPC(typeof(MagicTrickMono), nameof(RPCA_Arrive), _player.playerID, from, destination);
        }

        /// <summary>
        /// Returns the centre of the cast circle at the nearest wall hit that faces the path, or
        /// the target itself when nothing qualifies or the distance is under 0.01.
        /// </summary>
        private static Vector2 FirstWall(Vector2 from, Vector2 target, float radius, int mask)
        {
            Vector2 delta = target - from;
            float magnitude = delta.magnitude;
            if (magnitude < 0.01f)
            {
                return target;
            }
            Vector2 direction = delta / magnitude;
            float nearest = float.MaxValue;
            Vector2 stop = target;
            foreach (RaycastHit2D hit in Physics2D.CircleCastAll(from, radius, direction, magnitude, mask))
            {
                // Skips hits that start already overlapping (distance 0), triggers, any collider
                // under a Player, and surfaces not facing against the motion. Moving right (1,0),
                // a wall with normal (-1,0) gives a dot of -1 and stops the path; a floor with
                // normal (0,1) gives 0 and is ignored.
                if (!hit || hit.distance <= 0f || hit.distance >= nearest || hit.collider.isTrigger
                    || hit.transform.root.GetComponent<Player>() != null || Vector2.Dot(hit.normal, direction) > -0.1f)
                {
                    continue;
                }
                nearest = hit.distance;
                stop = hit.centroid;
            }
            return stop;
        }

        /// <summary>
        /// Walks from target back toward from in 0.25 steps and returns the first unblocked point.
        /// For a length of 1.0 it checks 1.0, 0.75, 0.5 and 0.25. from itself is returned unchecked
        /// if all of them are blocked.
        /// </summary>
        private static Vector2 FreeSpot(Vector2 from, Vector2 target, float radius, int mask)
        {
            Vector2 delta = target - from;
            float magnitude = delta.magnitude;
            // A near-zero distance gives a zero direction, so every checked point is from itself.
            Vector2 direction = magnitude > 0.001f ? delta / magnitude : Vector2.zero;
            for (float back = magnitude; back > 0f; back -= 0.25f)
            {
                Vector2 point = from + direction * back;
                if (!Blocked(point, radius, mask))
                {
                    return point;
                }
            }
            return from;
        }

        /// <summary>
        /// Any overlapping solid collider counts, except triggers and colliders whose root holds a
        /// Player, so other players never block a landing spot.
        /// </summary>
        private static bool Blocked(Vector2 p, float radius, int mask)
        {
            foreach (Collider2D c in Physics2D.OverlapCircleAll(p, radius, mask))
            {
                if (c != null && !c.isTrigger && c.transform.root.GetComponent<Player>() == null)
                {
                    return true;
                }
            }
            return false;
        }

        // Launch on every client: three cards orbit the caster, closing in,
        // while a ring shrinks over the target.
        [UnboundRPC]
        private static void RPCA_Begin(int playerId, Vector2 target)
        {
            // Effects are skipped when the player ID is not found on this client.
            Player player = PlayerManager.instance.players.Find(p => p.playerID == playerId);
            if (player == null)
            {
                return;
            }
            Sounds.Play(Sounds.Bubble, player.transform.position, 1.6f, 0.6f);
            // The method is static, so the swirl runs on the plugin instance.
            LanroRex.Instance.StartCoroutine(Swirl(player, target));
        }

        private static System.Collections.IEnumerator Swirl(Player player, Vector2 target)
        {
            Sprite cardSprite = CardArt.Sprite("card");
            var cards = new System.Collections.Generic.List<SpriteRenderer>();
            for (int i = 0; i < 3; i++)
            {
                cards.Add(Sprites.Create("Magic Trick card", cardSprite, player.transform.position, 1f, Color.white, 95));
            }
            SpriteRenderer ring = Sprites.Create("Magic Trick target", Sprites.Ring, target, 1f, MagicTrick.Purple, 90);
            float cardSize = cardSprite != null ? cardSprite.bounds.size.y : 1f;
            // Runs for MagicTrick.Windup seconds, the same wait as Teleport, and ends early if the
            // player is gone or dead; either way the sprites are destroyed below.
            for (float t = 0f; t < MagicTrick.Windup && player != null && !player.data.dead; t += Time.deltaTime)
            {
                float progress = t / MagicTrick.Windup;
                float auraSize = PlayerOverlay.Diameter(player);
                for (int i = 0; i < cards.Count; i++)
                {
                    // The cards spin at 14 rad/s and are spaced 2π/3 apart; their orbit shrinks
                    // from 1.1 to 0.6 aura diameters.
                    float angle = (t * 14f) + i * (Mathf.PI * 2f / cards.Count);
                    float radius = auraSize * (1.1f - 0.5f * progress);
                    cards[i].transform.position = player.transform.position + new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f) * radius;
                    cards[i].transform.rotation = Quaternion.Euler(0f, 0f, angle * Mathf.Rad2Deg);
                    // Divides by the sprite's height so each card ends up 0.45 aura diameters tall
                    // whatever the art size; without a sprite the height is taken as 1.
                    cards[i].transform.localScale = Vector3.one * auraSize * 0.45f / cardSize;
                }
                // The ring closes from 3 to 1.2 aura diameters as its alpha rises from 0.3 to 0.9.
                ring.transform.localScale = Vector3.one * Mathf.Lerp(3f, 1.2f, progress) * auraSize;
                ring.color = new Color(MagicTrick.Purple.r, MagicTrick.Purple.g, MagicTrick.Purple.b, 0.3f + 0.6f * progress);
                yield return null;
            }
            foreach (SpriteRenderer card in cards)
            {
                Object.Destroy(card.gameObject);
            }
            Object.Destroy(ring.gameObject);
        }

        [UnboundRPC]
        private static void RPCA_Arrive(int playerId, Vector2 from, Vector2 to)
        {
            // playerId is not used; both puffs and the sound are placed by position alone.
            Smoke.Puff(from, 0.9f);
            Smoke.Puff(to, 0.9f);
            Sounds.Play(Sounds.Flashbang, to, 2f, 0.3f);
            LanroRex.Instance.StartCoroutine(Sparkles(to));
        }

        // The burst on arrival: six twinkles flying out and fading at the destination.
        private static System.Collections.IEnumerator Sparkles(Vector2 at)
        {
            Sprite sprite = CardArt.Sprite("twinkle");
            var sparks = new System.Collections.Generic.List<(SpriteRenderer r, Vector2 dir)>();
            for (int i = 0; i < 6; i++)
            {
                // Six directions 60° apart, each turned by up to ±0.3 rad at random.
                float angle = i * (Mathf.PI / 3f) + UnityEngine.Random.Range(-0.3f, 0.3f);
                sparks.Add((Sprites.Create("Magic Trick sparkle", sprite, at, 0.5f, MagicTrick.Purple, 96),
                    new Vector2(Mathf.Cos(angle), Mathf.Sin(angle))));
            }
            for (float t = 0f; t < 0.45f; t += Time.deltaTime)
            {
                float progress = t / 0.45f;
                foreach ((SpriteRenderer r, Vector2 dir) in sparks)
                {
                    // The square root makes sparks fast at first: at progress 0.25 they are
                    // already 0.9 units out, half of the final 1.8.
                    r.transform.position = at + dir * 1.8f * Mathf.Sqrt(progress);
                    r.transform.rotation = Quaternion.Euler(0f, 0f, t * 400f);
                    // This colour replaces the purple given at creation and fades alpha from 1 to
                    // 0 over 0.45 s.
                    r.color = new Color(1f, 0.9f, 1f, 1f - progress);
                }
                yield return null;
            }
            foreach ((SpriteRenderer r, _) in sparks)
            {
                Object.Destroy(r.gameObject);
            }
        }
    }
}
