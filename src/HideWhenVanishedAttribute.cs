using System;

namespace LanroRex
{
    // Marks a field that stays hidden while its card is vanished.
    [AttributeUsage(AttributeTargets.Field)]
    public class HideWhenVanishedAttribute : Attribute
    {
        /// <summary>
        /// Carries no data; being present on a field is the whole mark.
        /// </summary>
        public HideWhenVanishedAttribute()
        {
        }
    }
}
