// Stand-in for CardChoiceSpawnUniqueCardPatch.CustomCategories: named card categories.
using System.Collections.Generic;
using UnityEngine;

namespace CardChoiceSpawnUniqueCardPatch.CustomCategories
{
    public class CustomCardCategories
    {
        public static CustomCardCategories instance = new CustomCardCategories();

        private readonly Dictionary<string, CardCategory> _categories = new Dictionary<string, CardCategory>();

        /// <summary>The category of that name (names are lower-cased), made on first use.</summary>
        public CardCategory CardCategory(string categoryName)
        {
            string key = categoryName.ToLowerInvariant();
            if (_categories.TryGetValue(key, out CardCategory known) && known != null) return known;
            CardCategory category = ScriptableObject.CreateInstance<CardCategory>();
            category.name = key;
            _categories[key] = category;
            return category;
        }
    }
}
