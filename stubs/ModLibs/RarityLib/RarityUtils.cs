// Stand-in for RarityLib.Utils (with RarityBundle's rarities): named card rarities beyond the game's three.
using System.Collections.Generic;
using System.Linq;

namespace RarityLib.Utils
{
    /// <summary>A rarity: its name, its value and how common it is (Common 1, Uncommon 0.4, Rare 0.1).</summary>
    public class RarityData
    {
        public string name;
        public float relativeRarity;
        public CardInfo.Rarity value;

        public RarityData(string name, float relativeRarity, CardInfo.Rarity value)
        {
            this.name = name;
            this.relativeRarity = relativeRarity;
            this.value = value;
        }
    }

    /// <summary>The known rarities: the game's three, then RarityBundle's Epic and Legendary.</summary>
    public static class RarityUtils
    {
        private static readonly List<RarityData> Rarities = new List<RarityData>
        {
            new RarityData("Common", 1f, CardInfo.Rarity.Common),
            new RarityData("Uncommon", 0.4f, CardInfo.Rarity.Uncommon),
            new RarityData("Rare", 0.1f, CardInfo.Rarity.Rare),
        };

        static RarityUtils()
        {
            AddRarity("Epic", 0.04f);
            AddRarity("Legendary", 0.015f);
        }

        /// <summary>Adds a rarity (or returns the one of that name) as the next value after the last.</summary>
        public static CardInfo.Rarity AddRarity(string name, float relativeRarity)
        {
            RarityData known = Rarities.FirstOrDefault(r => r.name == name);
            if (known != null) return known.value;
            var value = (CardInfo.Rarity)Rarities.Count;
            Rarities.Add(new RarityData(name, relativeRarity, value));
            return value;
        }

        /// <summary>The rarity of that name; Common when no rarity has it.</summary>
        public static CardInfo.Rarity GetRarity(string rarity) =>
            Rarities.FirstOrDefault(r => r.name == rarity)?.value ?? CardInfo.Rarity.Common;

        /// <summary>The data of that rarity, or null when it is unknown.</summary>
        public static RarityData GetRarityData(CardInfo.Rarity rarity) => Rarities.FirstOrDefault(r => r.value == rarity);
    }
}
