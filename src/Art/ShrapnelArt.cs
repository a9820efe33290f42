/*
 * Animates a shot that splits in three. The player recoils, one bullet flies to SplitAt, a burst
 * plays there, and three fragments fan out to the enemy, which then jolts under a spark. The
 * stages are time windows chained end to start: the bullet runs 0.30 to 0.65, the burst and
 * fragments start at 0.65, and the fragments arrive at 1.10, when the enemy jolt begins. Moving
 * one boundary therefore means moving the next window too.
 */
namespace LanroRex.Art;

// Shrapnel Rounds: your bullet flies out, bursts partway, and splits into fragments that fly on to the enemy.
public class ShrapnelArt : CardArtAnimation
{
    private static readonly UnityEngine.Vector2 Me = new(0.14f, 0.45f);
    private static readonly UnityEngine.Vector2 Enemy = new(0.86f, 0.45f);
    private static readonly UnityEngine.Vector2 SplitAt = new(0.42f, 0.45f);
    private static readonly UnityEngine.Color Metal = new(1f, 0.75f, 0.35f);
    /// <summary>
    /// Fan angles in degrees, one per fragment; index 1 is the straight fragment, which is handled
    /// specially below.
    /// </summary>
    private static readonly float[] Angles = { 14f, 0f, -14f };

    private UnityEngine.UI.Image _player, _enemy, _bullet, _burst, _hitSpark;

    private readonly UnityEngine.UI.Image[] _fragments = new UnityEngine.UI.Image[3];

    protected override float Loop => 2.1f;

    protected override void Build()
    {
        _player = Piece("player", PlayerColor);
        _enemy = Piece("player", EnemyColor);
        _bullet = Piece("bullet", Metal);
        for (var i = 0; i < _fragments.Length; i++) _fragments[i] = Piece("bullet", Metal);
        _burst = Piece("spark", UnityEngine.Color.white);
        _hitSpark = Piece("spark", UnityEngine.Color.white);
    }

    protected override void Animate(float t)
    {
        // The recoil pushes the player left by up to 0.025, peaking at 0.4 s and back at rest by
        // 0.5 s.
        var kick = UnityEngine.Mathf.Sin(Phase(t, 0.3f, 0.2f) * UnityEngine.Mathf.PI) * 0.025f;
        Place(_player, Me - new UnityEngine.Vector2(kick, 0f), 0.2f, 0f, 1f, 1f, 1f);

        var meetK = Phase(t, 0.30f, 0.35f);
        if (meetK > 0f && meetK < 1f)
            Place(_bullet, UnityEngine.Vector2.Lerp(Me + new UnityEngine.Vector2(0.07f, 0f), SplitAt, meetK),
                0.06f, 0f, 1f, 2f, 1f);
        else Hide(_bullet);

        // the burst where it splits
        var burstK = Phase(t, 0.65f, 0.25f);
        if (burstK > 0f && burstK < 1f)
        {
            Place(_burst, SplitAt, 0.1f + 0.1f * burstK, burstK * 120f, 1f - burstK, 1f, 1f);
            Shake(0.008f * (1f - burstK));
        }
        else Hide(_burst);

        var fragK = Phase(t, 0.65f, 0.45f);
        var fragFade = 1f - Phase(t, 1.10f, 0.15f);
        var reach = Enemy.x - SplitAt.x;
        for (var i = 0; i < _fragments.Length; i++)
        {
            if (fragK > 0f && fragFade > 0f)
            {
                var angle = Angles[i];
                // Dividing by cos here and multiplying x by cos again makes every fragment's x
                // equal SplitAt.x + reach*fragK. So all three fragments reach Enemy.x at fragK 1
                // whatever their angle, and only y spreads, by tan(angle)*reach*fragK*Aspect. With
                // reach 0.44 and 14 degrees that spread is about 0.11*Aspect on arrival.
                // 0.0174532925 converts degrees to radians.
                var dist = reach * fragK / UnityEngine.Mathf.Cos(angle * 0.0174532925f);
                var dir = new UnityEngine.Vector2(UnityEngine.Mathf.Cos(angle * 0.0174532925f) / Aspect,
                    UnityEngine.Mathf.Sin(angle * 0.0174532925f));
                var pos = SplitAt + dir * dist * Aspect;
                // The middle fragment vanishes on arrival at 1.10, while the two angled fragments
                // fade out through fragFade over the next 0.15 s.
                if (i == 1 && fragK >= 1f) Hide(_fragments[i]);
                else Place(_fragments[i], pos, 0.04f, angle, i == 1 ? 1f : fragFade, 2f, 1f);
            }
            else Hide(_fragments[i]);
        }

        // The jolt starts at 1.10, as the fragments land, and nudges the enemy right by up to 0.03
        // along a half sine.
        var enemyJolt = Phase(t, 1.10f, 0.3f);
        Place(_enemy, Enemy + new UnityEngine.Vector2(0.03f * UnityEngine.Mathf.Sin(enemyJolt * UnityEngine.Mathf.PI), 0f),
            0.2f, 0f, 1f, 1f, 1f);
        if (enemyJolt > 0f && enemyJolt < 1f)
            Place(_hitSpark, Enemy, 0.1f * (1f + enemyJolt), enemyJolt * 90f, 1f - enemyJolt, 1f, 1f);
        else Hide(_hitSpark);
    }
}
