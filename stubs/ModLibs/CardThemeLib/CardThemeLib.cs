// Stand-in for CardThemeLib: card colour themes added by name.
using System.Collections.Generic;
using System.Linq;

namespace CardThemeLib
{
    /// <summary>Named themes beyond the game's; each gets the next free theme value.</summary>
    public class CardThemeLib
    {
        public static CardThemeLib instance = new CardThemeLib();

        private readonly Dictionary<string, (CardThemeColor.CardThemeColorType type, CardThemeColor color)> _themes =
            new Dictionary<string, (CardThemeColor.CardThemeColorType, CardThemeColor)>();

        /// <summary>The theme of that name, made (with those colours) on first use.</summary>
        public CardThemeColor.CardThemeColorType CreateOrGetType(string name, CardThemeColor themeColor = null)
        {
            if (_themes.TryGetValue(name, out var known)) return known.type;
            int first = System.Enum.GetValues(typeof(CardThemeColor.CardThemeColorType)).Cast<int>().Max() + 1;
            var type = (CardThemeColor.CardThemeColorType)(first + _themes.Count);
            themeColor ??= new CardThemeColor();
            themeColor.themeType = type;
            _themes[name] = (type, themeColor);
            return type;
        }
    }
}
