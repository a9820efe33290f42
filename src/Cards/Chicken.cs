/*
 * Turns enemies near a blocking player into chickens for a few seconds and plays the wave, sparkle
 * and feather effects that go with it. On the client where `view.IsMine` holds, ChickenMono hears
 * each block and enforces the 8s cooldown. It then calls Cluck, which picks targets and sends
 * their ids by RPC. RPCA_Cluck plays the wave, records each id in the shared Chickens set and
 * schedules TurnLater to fire when the front reaches that target. TurnLater then runs BeChicken,
 * which hides the body, adds ChickenEffect and draws the chicken sprite. The Harmony patches read
 * the same set through IsChicken. OnPointStart bumps _point and clears the set, so coroutines
 * started in an earlier point see a mismatch and stop.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using LanroRex.Art;
using LanroRex.Effects;
using ModdingUtils.MonoBehaviours;
using UnboundLib;
using UnboundLib.GameModes;
using UnboundLib.Networking;
using UnityEngine;

namespace LanroRex.Cards;

/// <summary>
/// Block: enemies within 12 polymorph into chickens for 3s (silence + 80% size + +30% speed).
/// Chickens can't shoot or block and take double damage. Block cdMultiplier 0.75, own cooldown 8s.
/// </summary>
public class Chicken : ChaosCard
{
    /// <summary>
    /// OnRemoveCard compares against this to count how many copies a player holds.
    /// </summary>
    public static CardInfo Card = null!;

    /// <summary>
    /// World distance used for picking targets, and also as the wave's full reach.
    /// </summary>
    public const float Radius = 12f;
    /// <summary>
    /// Seconds of silence and of the BeChicken loop.
    /// </summary>
    public const float Duration = 3f;
    /// <summary>
    /// Seconds between triggers, enforced in ChickenMono on top of the block's own cooldown.
    /// </summary>
    public const float Cooldown = 8f;
    /// <summary>
    /// Used by ChickenEffect for body size and again as the size of the closing smoke puff.
    /// </summary>
    public const float SizeMultiplier = 0.8f;
    public const float SpeedMultiplier = 1.3f;
    public const float DamageTaken = 2f;

    public static readonly Color Feather = new(1f, 0.97f, 0.9f);
    public static readonly Color Magic = new(1f, 0.45f, 0.85f);

    /// <summary>
    /// Holds playerIDs, not players. An id is added as soon as the RPC arrives, before the wave
    /// reaches it, so the damage, shoot and block patches already apply during that delay.
    /// </summary>
    private static readonly HashSet<int> Chickens = new();
    /// <summary>
    /// Point counter that coroutines capture at start; any later mismatch makes them end early.
    /// </summary>
    private static int _point;

    protected override string GetTitle() => "Chicken!";
    protected override string GetDescription() =>
        "Block: enemies near you become chickens for 3s. Chickens can't shoot or block and take double damage.";
    protected override GameObject GetCardArt() => CardArt.Template<ChickenArt>("Chicken art");
    protected override CardInfo.Rarity GetRarity() => ModdedRarity("Epic", CardInfo.Rarity.Rare);
    protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.PoisonGreen;
    /// <summary>
    /// The displayed numbers mirror SetupCard: 1.75 shows as +75%, 1.5 as +50%, and 0.75 as -25%.
    /// </summary>
    protected override CardInfoStat[] CardStats() => new[]
    {
        Stat("Chickens", "3s"),
        Stat("Speed", "+75%"),
        Stat("HP", "+50%"),
        Stat("Block CD", "-25%"),
        Stat("Cooldown", "8s", false),
    };

    public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats,
        CharacterStatModifiers statModifiers, Block block)
    {
        statModifiers.movementSpeed = 1.75f;
        statModifiers.health = 1.5f;
        // 0.75 shortens this player's block cooldown by a quarter.
        block.cdMultiplier = 0.75f;
    }

    public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data,
        HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
    {
        // GetOrAdd means every copy of the card shares one ChickenMono, so there is one block
        // subscription and one cooldown.
        player.gameObject.GetOrAddComponent<ChickenMono>();
    }

    public override void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data,
        HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
    {
        // The component is removed only when the player holds at most one copy at this point, so
        // remaining copies keep the shared listener.
        if (Count(player, Card) <= 1)
        {
            Destroy(player.GetComponent<ChickenMono>());
        }
    }

    /// <summary>
    /// Null-safe, because the patches may pass a missing player.
    /// </summary>
    internal static bool IsChicken(Player player) => player != null && Chickens.Contains(player.playerID);

    /// <summary>
    /// Empty coroutine for the game-mode hook. The increment invalidates every TurnLater and
    /// BeChicken still running from the previous point.
    /// </summary>
    internal static IEnumerator OnPointStart(IGameModeHandler gm)
    {
        _point++;
        Chickens.Clear();
        yield break;
    }

    /// <summary>On block: picks the living enemies in range with no wall between and sends them to everyone.</summary>
    internal static void Cluck(Player owner)
    {
        // The centre is taken once and sent in the RPC, so every client draws the wave from the
        // same spot.
        var at = (Vector2) owner.transform.position;
        // Keeps only other-team players who are alive, not immune, within Radius, and have no wall
        // on the line from the caster. Only their ids are sent.
        var targets = PlayerManager.instance.players
            .Where(p => p != null && p.teamID != owner.teamID && !p.data.dead
                        && !ChainCC.Immune(p)
                        && Vector2.Distance(p.transform.position, at) <= Radius
                        && !AchooMono.BehindWall(at, p.transform.position))
            .Select(p => p.playerID).ToArray();
        // Receivers trust this list and do not repeat the range or wall tests, only the death
        // check.
        NetworkingManager.RPC(typeof(Chicken), nameof(RPCA_Cluck), owner.playerID, at, targets);
    }

    [UnboundRPC]
    private static void RPCA_Cluck(int ownerId, Vector2 at, int[] targets)
    {
        Sounds.Play(Sounds.ChickenBurst, at, 1f, 1f);
        // The wave plays even when targets is empty.
        LanroRex.Instance.StartCoroutine(PolymorphWave(at));
        foreach (var id in targets)
        {
            var target = PlayerManager.instance.players.FirstOrDefault(p => p != null && p.playerID == id);
            if (target == null || target.data.dead) continue;
            // Add returns false for someone already a chicken, so a second hit neither stacks nor
            // restarts the timer.
            if (!Chickens.Add(id)) continue;

            LanroRex.Log.LogInfo($"Chicken!: player {ownerId} turns player {id} into a chicken for {Duration}s");
            // Converts normalised distance into the moment the front arrives. A target 6 of 12
            // away gives d = 0.5, and 1 - 0.5^0.4 ≈ 0.242, so the delay is 0.242 × 0.4 ≈ 0.097s,
            // when WaveFront(0.242) ≈ 0.5.
            var delay = WaveTime * WaveDistance(Vector2.Distance(at, target.transform.position) / Radius);
            // Passes the current point so a point change during the delay cancels the turn.
            LanroRex.Instance.StartCoroutine(TurnLater(target, delay, _point));
        }
    }

    private static IEnumerator TurnLater(Player target, float delay, int point)
    {
        if (delay > 0f) yield return new WaitForSeconds(delay);
        // The target is dropped from the set on abort, so the patches stop treating them as a
        // chicken.
        if (target == null || point != _point || target.data.dead)
        {
            if (target != null) Chickens.Remove(target.playerID);
            yield break;
        }

        // Runs on every client that got the RPC, with silence lasting the same Duration as the
        // chicken loop.
        target.data.silenceHandler.RPCA_AddSilence(Duration);
        Sounds.Play(Sounds.Chicken, target.transform.position, Random.Range(0.9f, 1.1f));
        Sparkles(target.transform.position, 8, 2.2f);
        yield return BeChicken(target, point);
    }

    /// <summary>
    /// Seconds for the front to go from the caster to Radius; WaveFront and WaveDistance both scale
    /// by it.
    /// </summary>
    private const float WaveTime = 0.4f;

    /// <summary>
    /// Eased 0-1 over the wave's flight: fast off the caster, then slowing down toward
    /// the full radius.
    /// </summary>
    private static float WaveFront(float k) => 1f - Mathf.Pow(1f - Mathf.Clamp01(k), 2.5f);

    /// <summary>Inverse of <see cref="WaveFront"/>: the distance at which the front arrives, given 0-1.</summary>
    private static float WaveDistance(float d) => 1f - Mathf.Pow(1f - Mathf.Clamp01(d), 0.4f);

    /// <summary>
    /// Created lazily in Fan and then shared by every wave mesh.
    /// </summary>
    private static Material _material = null!;

    private static IEnumerator PolymorphWave(Vector2 center)
    {
        // Must equal rays in Fan, because ShapeWave writes n+1 and 2n vertices into meshes built
        // with that many.
        const int n = 120;
        var reach = new float[n];
        for (var i = 0; i < n; i++)
            reach[i] = AchooMono.WallDistance(center, AchooMono.RayDirection(i), Radius);

        // Two flat meshes: a filled field inside the front, and a ring whose outer edge
        // is the live front. Both stop where the rays hit walls.
        var fill = Fan("Chicken wave fill", center, 54);
        // The band's sorting order of 56 draws it above the fill at 54.
        var band = Fan("Chicken wave front", center, 56, ring: true);

        Sparkles(center, 10, 3.5f);
        Feathers(center);

        var sparks = new List<(SpriteRenderer Sprite, float At)>();
        for (var i = 0; i < n; i += 4)
        {
            // Only every fourth ray that stops short of the full radius gets a spark, so there are
            // at most 30.
            if (reach[i] >= Radius - 0.05f) continue;
            var spark = Sprites.Create("Chicken wall spark", CardArt.Sprite("twinkle"),
                center + AchooMono.RayDirection(i) * reach[i], 0.1f, Color.clear, 58);
            // At is the k value at which the front reaches that wall.
            sparks.Add((spark, WaveDistance(reach[i] / Radius)));
        }

        // Feathers ride along random rays with the front, stopping at walls.
        var feathers = new List<(SpriteRenderer Sprite, int Ray, float Speed, float Spin)>();
        var feather = CardArt.Sprite("feather");
        const int plumes = 14;
        // Each of the 14 feathers gets a random ray, a speed factor of 0.6 to 1 that makes it lag
        // the front, and a spin rate.
        for (var i = 0; i < plumes; i++)
            feathers.Add((Sprites.Create("Chicken wave feather", feather, center, 0.5f, Feather, 57),
                Random.Range(0, n), Random.Range(0.6f, 1f), Random.Range(-540f, 540f)));

        // Runs for 0.85s in total: the front expands for WaveTime, then everything fades over
        // 0.45s.
        for (var t = 0f; t < WaveTime + 0.45f; t += Time.deltaTime)
        {
            // k passes 1 after WaveTime, and WaveFront clamps it, so the front then holds at
            // Radius.
            var k = t / WaveTime;
            var front = Radius * WaveFront(k);
            // Stays 0 until WaveTime, then climbs to 1 by the end of the loop.
            var fade = Mathf.Clamp01((t - WaveTime) / 0.45f);
            var alpha = 1f - fade;

            ShapeWave(fill.mesh, band.mesh, reach, front, alpha);

            // Sparks flare when the front reaches their wall, then fade out.
            foreach (var s in sparks)
            {
                // Each spark lives for 0.5 of k, which is 0.2s after the front reaches its wall.
                var phase = (k - s.At) / 0.5f;
                if (phase is <= 0f or >= 1f)
                {
                    s.Sprite.color = Color.clear;
                    continue;
                }
                s.Sprite.transform.localScale = Vector3.one * (0.9f * Mathf.Sin(phase * Mathf.PI));
                s.Sprite.transform.rotation = Quaternion.Euler(0, 0, 180f * phase);
                s.Sprite.color = Color.Lerp(Color.white, Magic, phase);
            }

            // Feathers that reach a wall sink down as the effect fades; their alpha follows it out.
            const float rise = 1.5f; // metres
            foreach (var f in feathers)
            {
                // Each feather stops 0.2 short of its wall. A wall closer than 0.2 gives a
                // negative value, which the Max below clamps to the centre.
                var at = Mathf.Min(reach[f.Ray] - 0.2f, Radius * WaveFront(k * f.Speed));
                var dir = AchooMono.RayDirection(f.Ray);
                // The 0.21 margin is a little wider than the 0.2 offset, so a feather sitting at
                // its cap reliably counts as hit.
                var hit = at >= reach[f.Ray] - 0.21f;
                // Feathers that hit a wall drop by up to 1.5 as fade goes from 0 to 1.
                f.Sprite.transform.position = center + dir * Mathf.Max(0f, at) + Vector2.down * (hit ? rise * fade : 0f);
                f.Sprite.transform.rotation = Quaternion.Euler(0, 0, f.Spin * t);
                f.Sprite.color = new Color(Feather.r, Feather.g, Feather.b, alpha);
            }
            yield return null;
        }

        // Cleanup runs after the loop, so every object made above lasts exactly 0.85s.
        Destroy(fill.gameObject);
        Destroy(band.gameObject);
        foreach (var s in sparks) Destroy(s.Sprite.gameObject);
        foreach (var f in feathers) Destroy(f.Sprite.gameObject);
    }

    /// <summary>Lays the field and the front ring out along the terrain's rays, faded by age.</summary>
    private static void ShapeWave(Mesh fill, Mesh band, float[] reach, float front, float alpha)
    {
        // Thickness of the band behind a front that has reached a wall; open rays use 0.5.
        const float ridge = 0.35f; // metres of front
        var n = reach.Length;
        // The fill has a centre vertex plus one per ray; the band has an inner and an outer vertex
        // per ray, matching the layouts in Fan.
        var fieldV = new Vector3[n + 1];
        var fieldC = new Color[n + 1];
        var bandV = new Vector3[n * 2];
        var bandC = new Color[n * 2];

        // Vertices are local to the mesh object, which Fan placed at the wave centre.
        fieldV[0] = Vector3.zero;
        fieldC[0] = new Color(Magic.r, Magic.g, Magic.b, 0.05f * alpha);
        for (var i = 0; i < n; i++)
        {
            var dir = AchooMono.RayDirection(i);
            var hit = reach[i] < front;
            // The front stops at walls, so each ray's edge is the nearer of the wall and the
            // front.
            var unseen = Mathf.Min(reach[i], front);

            fieldV[i + 1] = dir * unseen;
            fieldC[i + 1] = new Color(Magic.r, Magic.g, Magic.b, 0.3f * alpha);

            // The inner edge is clamped at 0 so it never crosses the centre early in the wave.
            bandV[i * 2] = dir * Mathf.Max(0f, unseen - (hit ? ridge : 0.5f));
            bandV[i * 2 + 1] = dir * unseen;

            // Where the front has hit a wall it goes near white; elsewhere it stays pink.
            var tip = hit ? Color.Lerp(Magic, Color.white, 0.75f) : Magic;
            // Rays that hit a wall glow up to full alpha at 1.6 times alpha; open rays peak at
            // 0.9.
            var glow = hit ? Mathf.Min(1f, alpha * 1.6f) : 0.9f * alpha;
            bandC[i * 2] = new Color(tip.r, tip.g, tip.b, glow * 0.35f);
            bandC[i * 2 + 1] = new Color(tip.r, tip.g, tip.b, glow);
        }
        fill.vertices = fieldV;
        fill.colors = fieldC;
        // Bounds are recomputed after the vertices move, so culling uses the new extent.
        fill.RecalculateBounds();
        band.vertices = bandV;
        band.colors = bandC;
        band.RecalculateBounds();
    }

    /// <summary>
    /// A fan (or ring) of flat triangles around <paramref name="center"/>, one slice per ray,
    /// tinted by vertex colour.
    /// </summary>
    private static MeshFilter Fan(string name, Vector2 center, int sortingOrder, bool ring = false)
    {
        // Must equal the length of the reach array passed to ShapeWave.
        const int rays = 120;
        var go = new GameObject(name);
        go.transform.position = center;
        var mesh = new Mesh();
        int[] tris;
        if (ring)
        {
            // These are zeroed placeholders that ShapeWave fills each frame. They are assigned
            // before the triangles so the indices refer to existing vertices.
            mesh.vertices = new Vector3[rays * 2];
            mesh.colors = new Color[rays * 2];
            tris = new int[rays * 6];
            for (var i = 0; i < rays; i++)
            {
                var a = i * 2;
                // The modulo joins the last slice back to the first.
                var b = (i + 1) % rays * 2;
                // Two triangles per slice cover the quad of inner a, outer a, outer b and inner b.
                tris[i * 6] = a;
                tris[i * 6 + 1] = a + 1;
                tris[i * 6 + 2] = b + 1;
                tris[i * 6 + 3] = a;
                tris[i * 6 + 4] = b + 1;
                tris[i * 6 + 5] = b;
            }
        }
        else
        {
            mesh.vertices = new Vector3[rays + 1];
            mesh.colors = new Color[rays + 1];
            tris = new int[rays * 3];
            for (var i = 0; i < rays; i++)
            {
                // Every triangle shares centre vertex 0, and the last slice wraps to vertex 1.
                tris[i * 3] = 0;
                tris[i * 3 + 1] = i + 1;
                tris[i * 3 + 2] = (i + 1) % rays + 1;
            }
        }
        mesh.triangles = tris;
        var fill = go.AddComponent<MeshFilter>();
        fill.mesh = mesh;
        var renderer = go.AddComponent<MeshRenderer>();
        // Sprites/Default uses vertex colours, so the mesh colours set in ShapeWave give the tint.
        renderer.material = _material ??= new Material(Shader.Find("Sprites/Default"));
        renderer.sortingOrder = sortingOrder;
        return fill;
    }

    /// <summary>Tiny pink sparkles that burst outward and wink out.</summary>
    private static void Sparkles(Vector2 at, int count, float reach)
    {
        LanroRex.Instance.StartCoroutine(SparklesFly(at, count, reach));
    }

    private static IEnumerator SparklesFly(Vector2 at, int count, float reach)
    {
        var sparks = new List<(SpriteRenderer Sprite, Vector2 Dir, float Size)>();
        for (var i = 0; i < count; i++)
        {
            // Angles are evenly spaced, with up to 0.3 of a slice of jitter each way.
            var angle = (i + Random.Range(-0.3f, 0.3f)) * Mathf.PI * 2f / count;
            sparks.Add((Sprites.Create("Chicken sparkle", CardArt.Sprite("twinkle"), at, 0.1f, Magic, 64),
                new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * reach * Random.Range(0.6f, 1f),
                Random.Range(0.4f, 0.8f)));
        }

        for (var t = 0f; t < 0.6f; t += Time.deltaTime)
        {
            var f = t / 0.6f;
            for (var i = 0; i < sparks.Count; i++)
            {
                var (spark, dir, size) = sparks[i];
                spark.transform.position = at + dir * (1f - (1f - f) * (1f - f)); // fly out, ease to a stop
                // The scale peaks at f ≈ 0.38 and reaches 0 at f ≈ 0.77, because the argument is
                // capped at π, so the sparks vanish before the loop ends.
                spark.transform.localScale = Vector3.one * size * Mathf.Sin(Mathf.Min(1f, f * 1.3f) * Mathf.PI);
                // Sparks alternate spin direction; every third one starts white.
                spark.transform.rotation = Quaternion.Euler(0, 0, 270f * f * (i % 2 == 0 ? 1f : -1f));
                spark.color = Color.Lerp(i % 3 == 0 ? Color.white : Magic, Magic, f);
            }
            yield return null;
        }

        foreach (var (spark, _, _) in sparks) Destroy(spark.gameObject);
    }

    /// <summary>
    /// 3 seconds as a chicken: the body is hidden and a chicken sprite follows it, facing
    /// and hopping with its movement, with a "BAWK!" above it. Ends early if the point does.
    /// </summary>
    private static IEnumerator BeChicken(Player player, int point)
    {
        // Removed at the end via effect.Destroy, which reverts the size and speed changes.
        var effect = player.gameObject.AddComponent<ChickenEffect>();
        // The hidden body is reapplied every frame below and restored after the loop, even on an
        // early exit.
        var hidden = new DenialOfDeath.HideBody(player, true);

        var at = player.transform.position;
        Smoke.Puff(at, 1f);
        Feathers(at);
        var word = WorldText.Create("Chicken BAWK", Loc.T("BAWK!"), at + Vector3.up,
            Feather, 0.14f, 101, TextAnchor.MiddleCenter);

        var icon = CardArt.Sprite("chicken");
        var chicken = Sprites.Create("Chicken", icon, at, 1f, Color.white, 62);
        // The sprite's own height at scale 1, so it can be sized to the body.
        var spriteHeight = icon != null ? icon.bounds.size.y : 1f;
        var facing = 1f;
        var last = at;

        for (var t = 0f; t < Duration; t += Time.deltaTime)
        {
            // Immunity gained mid-effect, death, or a new point ends the chicken early; the
            // cleanup below still runs.
            if (player == null || point != _point || player.data.dead || ChainCC.Immune(player)) break;
            hidden.Apply();

            // Track them and face the way they're headed.
            var position = player.transform.position;
            var dx = position.x - last.x;
            // Facing changes only above a small threshold, so a standing chicken keeps its last
            // direction.
            if (Mathf.Abs(dx) > 0.002f) facing = Mathf.Sign(dx);
            var moving = Mathf.Abs(dx) > 0.002f;
            last = position;

            // Hop and rock while moving; standing still is still.
            var bodyScale = player.transform.localScale.x;
            const float step = 18f;
            var hop = moving ? Mathf.Abs(Mathf.Sin(t * step)) * 0.15f * bodyScale : 0f;
            // Makes the chicken 1.5 × bodyScale tall. For example, bodyScale 1 and spriteHeight
            // 0.5 give a scale of 3.
            var size = bodyScale * 1.5f / spriteHeight;
            chicken.transform.position = position + new Vector3(0f, hop, 0f);
            // A negative x scale mirrors the sprite to face left.
            chicken.transform.localScale = new Vector3(size * facing, size, 1f);
            chicken.transform.rotation = Quaternion.Euler(0, 0, moving ? -facing * Mathf.Sin(t * step) * 8f : 0f);

            // The word grows in fast with a short wobble, then fades.
            var grow = Mathf.Clamp01(t / 0.15f);
            word.transform.position = position + Vector3.up * (1.2f * bodyScale + 0.6f);
            // The wobble decays with exp(-8t), so it is nearly gone after half a second.
            word.transform.localScale = Vector3.one * (grow * (1f + 0.3f * Mathf.Exp(-8f * t) * Mathf.Sin(30f * t)));
            // The word stays fully opaque for the first 0.25s and is gone by 0.75s.
            word.color = new Color(Feather.r, Feather.g, Feather.b, Mathf.Clamp01(1.5f - t * 2f));
            yield return null;
        }

        if (chicken != null)
        {
            Feathers(chicken.transform.position);
            // The closing puff is smaller than the opening puff of size 1.
            Smoke.Puff(chicken.transform.position, SizeMultiplier);
            Destroy(chicken.gameObject);
        }
        if (word != null) Destroy(word.gameObject);

        hidden.Restore();
        if (effect != null) effect.Destroy();
        // Clearing the id ends the double damage and the shoot and block bans.
        if (player != null) Chickens.Remove(player.playerID);
    }

    /// <summary>Feathers everywhere - they scatter off whoever turns, fall, and tumble to a stop.</summary>
    private static void Feathers(Vector3 at) => LanroRex.Instance.StartCoroutine(FeathersFly(at));

    private static IEnumerator FeathersFly(Vector3 at)
    {
        var feathers = new List<(SpriteRenderer Sprite, Vector2 Vel, float Spin)>();
        var icon = CardArt.Sprite("feather");
        // The vertical speed is always upward, at least 0.3 times the random speed, so the
        // feathers first burst up.
        for (var i = 0; i < 6; i++)
        {
            // Up and out first, then settling.
            var angle = Random.Range(0f, Mathf.PI * 2f);
            feathers.Add((Sprites.Create("Chicken feather", icon, at, 0.45f, Feather, 63),
                new Vector2(Mathf.Cos(angle), Mathf.Abs(Mathf.Sin(angle)) + 0.3f) * Random.Range(3f, 6f),
                Random.Range(-360f, 360f)));
        }

        const float life = 0.9f;
        for (var t = 0f; t < life; t += Time.deltaTime)
        {
            for (var i = 0; i < feathers.Count; i++)
            {
                var (feather, vel, spin) = feathers[i];
                if (feather == null) continue;

                // Slow down and settle, then fade.
                vel = new Vector2(vel.x * (1f - 3f * Time.deltaTime), Mathf.Max(-1.5f, vel.y - 12f * Time.deltaTime));
                // The tuple is a copy, so the new velocity must be written back for the next
                // frame.
                feathers[i] = (feather, vel, spin);
                feather.transform.position += (Vector3) vel * Time.deltaTime;
                feather.transform.rotation = Quaternion.Euler(0, 0, spin * t + 20f * Mathf.Sin(t * 8f + i));
                // Each feather fades out over the last 0.3s of its 0.9s life.
                feather.color = new Color(Feather.r, Feather.g, Feather.b, 1f - Mathf.Clamp01((t - (life - 0.3f)) / 0.3f));
            }
            yield return null;
        }

        foreach (var (feather, _, _) in feathers)
        {
            if (feather != null) Destroy(feather.gameObject);
        }
    }
}

/// <summary>+30% speed and 80% size, reversible.</summary>
public class ChickenEffect : ReversibleEffect
{
    public override void OnAwake()
    {
        // ReversibleEffect applies these multipliers and undoes them when the effect is destroyed.
        characterStatModifiersModifier.sizeMultiplier_mult = Chicken.SizeMultiplier;
        characterStatModifiersModifier.movementSpeed_mult = Chicken.SpeedMultiplier;
    }
}

/// <summary>
/// On Block, polymorph everyone in range. Only the owning client sends the RPC, at most
/// once per cooldown.
/// </summary>
public class ChickenMono : MonoBehaviour
{
    private Player _player = null!;
    /// <summary>
    /// The time from which the next block may trigger; 0 at start, so the first block fires.
    /// </summary>
    private float _readyAt;

    private void Start()
    {
        _player = GetComponent<Player>();
        // Subscribes once here; OnDestroy removes the handler so a removed card stops reacting.
        _player.data.block.BlockAction += OnBlock;
    }

    private void OnDestroy()
    {
        if (_player != null) _player.data.block.BlockAction -= OnBlock;
    }

    private void OnBlock(BlockTrigger.BlockTriggerType trigger)
    {
        // Only the client whose view is mine picks targets and sends the RPC, so one block makes
        // one wave.
        if (!_player.data.view.IsMine || _player.data.dead) return;
        if (Time.time < _readyAt) return;

        // The cooldown is set before Cluck. A block during the cooldown still works as a normal
        // block but makes no wave.
        _readyAt = Time.time + Chicken.Cooldown;
        Chicken.Cluck(_player);
    }
}

/// <summary>A chicken takes double damage.</summary>
[HarmonyPatch(typeof(HealthHandler), "DoDamage")]
internal static class ChickenDamagePatch
{
    [HarmonyPriority(Priority.High)]
    private static void Prefix(ref Vector2 damage, CharacterData ___data)
    {
        // Doubles the damage vector before the original method uses it.
        if (___data != null && Chicken.IsChicken(___data.player)) damage *= Chicken.DamageTaken;
    }
}

/// <summary>A chicken can't shoot...</summary>
[HarmonyPatch(typeof(Gun), "Attack")]
internal static class ChickenNoShootPatch
{
    [HarmonyPriority(Priority.First)]
    private static bool Prefix(Gun __instance, ref bool __result)
    {
        // Returning false skips the original Attack and reports that no shot was fired.
        if (!Chicken.IsChicken(__instance.player)) return true;
        __result = false; // didn't shoot
        return false;
    }
}

/// <summary>... and can't block.</summary>
[HarmonyPatch(typeof(Block), "TryBlock")]
internal static class ChickenNoBlockPatch
{
    /// <summary>
    /// Returning false skips TryBlock for a chicken; missing data lets the block go through.
    /// </summary>
    private static bool Prefix(CharacterData ___data) => ___data == null || !Chicken.IsChicken(___data.player);
}
