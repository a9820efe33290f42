namespace LanroRex.Art
{
    /// <summary>Famine: the glyph is a piece of candy.</summary>
    public class CurseFamineArt : CurseArt
    {
        /// <summary>
        /// Sprite name handed to Piece for the glyph when the scene is built.
        /// </summary>
        protected override string Icon => "candy";
    }
}
