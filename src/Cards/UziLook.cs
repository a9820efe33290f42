namespace LanroRex.Cards
{
    /// <summary>
    /// your own little gun in front of you. short, since it is a small gun
    /// </summary>
    public class UziLook : GunSkin
    {
        protected override string SpriteName => "uzi";
        /// <summary>
        /// The length is kept short to match the small gun this skin draws.
        /// </summary>
        protected override float Length => 1.5f;
        protected override float Forward => .2f;

        // each of these is a bigger prop that would swallow a small gun,
        // so it just does not show
        protected override bool Yields => GetComponent<ShotgunLook>() != null
            || GetComponent<BoxerLook>() != null
            || FlamethrowerLook.Active(this);
    }
}
