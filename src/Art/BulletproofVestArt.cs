/*
 * Animates three enemy shots at one vest. The loop is cut into slots Gap seconds long, and index
 * together with the local time lt picks which shot is in the air. The count of landed shots
 * chooses between the whole and cracked sprites. The second shot starts the vest falling away, and
 * the third lands on the player with a red flash.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
    /// <summary>Bulletproof Vest: a vest absorbs up to 2 bullets, cracking on the
    /// first hit and breaking off on the second.</summary>
    public class BulletproofVestArt : CardArtAnimation
    {
        private const float Size = 0.30f;

        private const float Gap = 0.75f, Flight = 0.35f, Lead = 0.15f;
        protected override float Loop => 3.3f;

        private static readonly Vector2 Me = new Vector2(0.30f, 0.34f);
        private static readonly Vector2 Enemy = new Vector2(0.80f, 0.34f);

        private Image _me, _enemy, _vest, _bullet, _spark, _flash;
        private Sprite _whole, _cracked;

        protected override void Build()
        {
            _flash = Piece("orb", new Color(1f, 0.30f, 0.30f));
            _me = Piece("player", PlayerColor);
            _vest = Piece("vest_on");
            _enemy = Piece("player", EnemyColor);
            _bullet = Piece("bullet", EnemyColor);
            _spark = Piece("spark", new Color(1f, 0.9f, 0.5f));
            _whole = CardArt.Sprite("vest_on");
            _cracked = CardArt.Sprite("vest_cracked");
        }

        protected override void Animate(float t)
        {
            Place(_enemy, Enemy, Size, 0f, 1f, 1f, 1f);

            // index is capped at 2, so the third slot covers everything from 1.5 to the loop's end
            // at 3.3.
            int index = Mathf.Min(2, Mathf.FloorToInt(t / Gap));
            float lt = t - index * Gap;
            float fly = Phase(lt, Lead, Flight);
            // hit is a 0.15-long window right after a bullet arrives, with lt from 0.50 to 0.65.
            // absorb stays true for the rest of the slot.
            bool hit = fly >= 1f && lt < Lead + 0.5f;
            bool absorb = fly >= 1f;
            if (fly > 0f && fly < 1f)
                Place(_bullet, Vector2.Lerp(Shift(Enemy, new Vector2(-0.14f, 0f)), Shift(Me, new Vector2(0.12f, -0.05f)), fly),
                    0.060f, 180f, 1f, 1f, 1f);
            else Hide(_bullet);

            // Cracks with the first hit, breaks off with the second.
            int hits = index + (absorb ? 1 : 0);
            // In the second slot the vest starts falling 0.5 in, as that shot lands; in the third
            // slot it is fully gone.
            float crumble = index == 1 && absorb ? Phase(lt, 0.5f, 0.5f)
                : index >= 2 ? 1f : 0f;
            // The cracked sprite is used from the first bullet's arrival at t = 0.50 onward.
            _vest.sprite = hits >= 1 ? _cracked : _whole;
            float dent = hit && index < 2 ? 1.06f : 1f;
            // The offset arcs: x drifts right by 0.12·crumble while y rises slightly and then
            // drops, ending 0.32 lower at crumble 1. Meanwhile the vest turns to -60 degrees and
            // fades.
            var vestPos = Shift(Me, new Vector2(0.12f * crumble, 0.08f * crumble - 0.40f * crumble * crumble));
            Place(_vest, vestPos, 0.230f * 1.2f * dent, -60f * crumble, 1f - crumble, 1f, 1f);

            // Absorb spark where the bullet is stopped.
            if (hit && index < 2)
                Place(_spark, Shift(Me, new Vector2(0.12f, -0.05f)), 0.12f, t * 400f, 1f, 1f, 1f);
            else Hide(_spark);

            // The shot that gets through once the vest is gone.
            bool broke = index == 2 && hit;
            Place(_me, Shift(Me, new Vector2(broke ? -0.02f : 0f, 0f)), Size, 0f, 1f, 1f, 1f);
            if (broke) Place(_flash, Me, 0.45f, 0f, 0.6f, 1f, 1f);
            else Hide(_flash);
        }
    }
}
