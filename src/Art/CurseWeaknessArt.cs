namespace LanroRex.Art
{
    /// <summary>Weakness: the glyph is a glove.</summary>
    public class CurseWeaknessArt : CurseArt
    {
        protected override string Icon => "glove";
        /// <summary>
        /// Same reduced size as the stone glyph, 0.28 against the default 0.34.
        /// </summary>
        protected override float IconSize => 0.28f;
    }
}
