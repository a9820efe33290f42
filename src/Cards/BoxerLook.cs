/*
 * Glove gun skin that fills in GunSkin's sprite name, length, forward offset and ammo-display
 * setting.
 */
using UnityEngine;

namespace LanroRex.Cards
{
    public class BoxerLook : GunSkin
    {
        protected override string SpriteName => "glove";
        protected override float Length => 0.9f;
        protected override float Forward => 0.35f;
        protected override bool HideAmmoDisplay => true;
    }
}
