/*
 * Shows a ray gun beaming an enemy that shrinks and later springs back. The beam, the gun jitter
 * and the twinkles share the zap window from ZapStart to ZapEnd. The enemy's size comes from two
 * separate ramps: a shrink from 0.55 to 1.45 and a regrow from Regrow to 2.7, which ends just
 * before the 2.8 s loop restarts.
 */
namespace LanroRex.Art;

// Shrink Ray: a beam shrinks them, and later they spring back to full size.
public class ShrinkRayArt : CardArtAnimation
{
    private static readonly UnityEngine.Vector2 Gun = new(0.22f, 0.45f);
    private static readonly UnityEngine.Vector2 Enemy = new(0.76f, 0.45f);
    private const float GunSize = 0.34f;
    private const float EnemySize = 0.38f;
    /// <summary>
    /// Fraction of EnemySize the enemy keeps when fully shrunk.
    /// </summary>
    private const float Shrunk = 0.7f;
    private const float ZapStart = 0.4f;
    private const float ZapEnd = 1.3f;
    private const float Regrow = 2.2f;
    private UnityEngine.UI.Image _gun, _beam, _enemy;
    private UnityEngine.UI.Image[] _twinkles;

    protected override float Loop => 2.8f;

    protected override void Build()
    {
        _beam = Piece("beam");
        _enemy = Piece("player", EnemyColor);
        _gun = Piece("raygun");
        _twinkles = new[] { Piece("twinkle", new UnityEngine.Color(0.7f, 1f, 1f)), Piece("twinkle", new UnityEngine.Color(0.7f, 1f, 1f)) };
    }

    protected override void Animate(float t)
    {
        // While the gun fires it gets a fast sine jitter of 0.010 in x.
        var aim = t > ZapStart && t < ZapEnd ? 0.010f * UnityEngine.Mathf.Sin(t * 60f) : 0f;
        Place(_gun, Shift(Gun, new UnityEngine.Vector2(aim, 0f)), GunSize, 0f, 1f, 1f, 1f);

        var shrink = EaseInOut(Phase(t, 0.55f, 0.9f));
        var grow = Spring(Phase(t, Regrow, 0.5f));
        // Multiplying shrink by (1-grow) lets the regrow ramp undo the shrink. With shrink 1 and
        // grow 0 the enemy is drawn at 0.38*0.7, about 0.27.
        var size = UnityEngine.Mathf.Lerp(1f, Shrunk, shrink * (1f - grow));
        Place(_enemy, Enemy, EnemySize * size, 0f, 1f, 1f, 1f);

        var muzzle = Shift(Gun, new UnityEngine.Vector2(0.289f, 0.017f));
        if (t > ZapStart && t < ZapEnd)
        {
            // The beam is a box centred halfway between muzzle and enemy, with the x gap scaled by
            // Aspect as its width. Its height and its last argument are re-randomised every frame,
            // so the beam flickers.
            var reach = (Enemy.x - muzzle.x) * Aspect;
            var centre = new UnityEngine.Vector2((muzzle.x + Enemy.x) / 2f, muzzle.y);
            PlaceBox(_beam, centre, new UnityEngine.Vector2(reach, 0.12f * UnityEngine.Random.Range(0.8f, 1.15f)),
                0f, UnityEngine.Random.Range(0.75f, 1f));
        }
        else Hide(_beam);

        for (var i = 0; i < _twinkles.Length; i++)
        {
            if (t > ZapStart && t < ZapEnd)
            {
                // Each twinkle jumps to a new Hash-chosen spot around the enemy every quarter
                // second, the two offset by half a slot. Its size swells and shrinks along a sine
                // over each slot.
                var k = t * 4f + i * 0.5f;
                var ki = UnityEngine.Mathf.FloorToInt(k);
                var pos = Shift(Enemy, new UnityEngine.Vector2(Hash(ki * 3 + i) - 0.5f, Hash(ki * 5 + i) - 0.5f) * EnemySize * 1.2f);
                Place(_twinkles[i], pos, 0.12f * UnityEngine.Mathf.Sin((k - ki) * UnityEngine.Mathf.PI), 0f, 1f, 1f, 1f);
            }
            else Hide(_twinkles[i]);
        }
    }
}
