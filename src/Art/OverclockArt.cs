/*
 * Loops a gun that overheats. Twelve shots fire faster and faster while the player turns red,
 * glows, shakes and gives off smoke, and then everything cools. Build works out the shot times
 * into _fired, and Animate compares t against them to move the bullets and to set the muzzle flash
 * and enemy flinch flags.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art;

public class OverclockArt : CardArtAnimation
{
    private static readonly Vector2 Me = new Vector2(0.2f, 0.4f);
    private static readonly Vector2 Enemy = new Vector2(0.82f, 0.4f);
    private static readonly Color Hot = new Color(1f, 0.15f, 0.05f);
    private const int Bullets = 12;
    private const int Puffs = 6;
    private const float Heat = 2.0f;
    private const float Cool = 0.6f;
    private const float Travel = 0.14f;

    private Image _enemy, _player, _glow, _flash;
    private readonly Image[] _bullets = new Image[Bullets];
    private readonly Image[] _puffs = new Image[Puffs];
    /// <summary>
    /// Fire time of each bullet in seconds, filled once by Build.
    /// </summary>
    private readonly float[] _fired = new float[Bullets];

    protected override float Loop => Heat + Cool;

    protected override void Build()
    {
        for (int i = 0; i < Puffs; i++) _puffs[i] = Piece("smoke", new Color(0.85f, 0.85f, 0.85f));
        _enemy = Piece("player", EnemyColor);
        _glow = Piece("orb", Hot);
        _player = Piece("player", PlayerColor);
        _flash = Piece("spark", new Color(1f, 0.8f, 0.3f));
        for (int i = 0; i < Bullets; i++) _bullets[i] = Piece("bullet", new Color(1f, 0.7f, 0.3f));

        // Each shot comes sooner than the last, so the fire rate climbs over the heat
        float at = 0.1f, gap = 0.3f;
        for (int i = 0; i < Bullets; i++)
        {
            _fired[i] = at;
            at += gap;
            // Gaps shrink by 22% down to a floor of 0.07 s. The shots fire at 0.1, 0.4, 0.634,
            // 0.817, 0.959, 1.07 s and so on, the last near 1.51 s.
            gap = Mathf.Max(0.07f, gap * 0.78f);
        }
    }

    protected override void Animate(float t)
    {
        // Takes the smaller of the rise over the 2 s heat and the fall over the 0.6 s cooldown,
        // giving a ramp up and then down.
        float heat = Mathf.Min(Phase(t, 0f, Heat), 1f - Phase(t, Heat, Cool));
        Place(_glow, Me, 0.3f, alpha: 0.55f * heat * (0.85f + 0.15f * Mathf.Sin(t * 40f)));
        Tint(_player, Color.Lerp(PlayerColor, Hot, heat));
        Place(_player, Me, 0.2f);
        // Shake happens only in the top 40% of heat and grows to 0.004. At heat 0.8 it is 0.002.
        if (heat > 0.6f) Shake(0.004f * (heat - 0.6f) / 0.4f);

        for (int i = 0; i < Puffs; i++)
        {
            // Each puff cycles once every 1/1.2 s, offset per puff by Hash(i). The alpha follows
            // sin(p·π), so each puff fades in and then out.
            float p = (t * 1.2f + Hash(i)) % 1f;
            Vector2 p0 = Shift(Me, new Vector2((Hash(i + 7) - 0.5f) * 0.12f + 0.03f * Mathf.Sin(p * 6f + i), 0.08f + 0.3f * p));
            Place(_puffs[i], p0, 0.05f + 0.07f * p, p * 90f, heat * 0.5f * Mathf.Sin(p * Mathf.PI));
        }

        Vector2 gun = Me + new Vector2(0.1f, 0.01f);
        bool muzzle = false;
        bool flinch = false;
        for (int i = 0; i < Bullets; i++)
        {
            float age = t - _fired[i];
            // u runs from 0 to 1 over the 0.14 s flight.
            float u = age / Travel;
            muzzle |= age >= 0f && age < 0.035f;
            // The flash lasts 0.035 s after each shot, and the flinch 0.042 s after each landing.
            // When shots overlap, the flags simply stay set.
            flinch |= u >= 1f && u < 1.3f;
            if (age < 0f || u >= 1f || _fired[i] > Heat) Hide(_bullets[i]);
            else Place(_bullets[i], Vector2.Lerp(gun, Enemy - new Vector2(0.07f, 0f), u), 0.025f, stretchX: 2.6f);
        }

        if (muzzle) Place(_flash, gun + new Vector2(0.015f, 0f), 0.06f, t * 900f);
        else Hide(_flash);
        Place(_enemy, Enemy + new Vector2(flinch ? 0.008f : 0f, 0f), 0.2f, flinch ? -4f : 0f);
    }
}
