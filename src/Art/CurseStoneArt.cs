namespace LanroRex.Art
{
    /// <summary>Stone: the glyph is a rock.</summary>
    public class CurseStoneArt : CurseArt
    {
        protected override string Icon => "rock";
        /// <summary>
        /// Drawn a little smaller than the default glyph, 0.28 against 0.34.
        /// </summary>
        protected override float IconSize => 0.28f;
    }
}
