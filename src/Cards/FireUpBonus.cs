using LanroRex.Effects;
using UnityEngine;

namespace LanroRex.Cards
{
    // Fire Up!'s stats: gun damage, attack speed, movement speed and max health.
    public class FireUpBonus : RoundBonus
    {
    }
}
