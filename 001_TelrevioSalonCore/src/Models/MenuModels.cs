/*
 * Plain data for a menu dish and a modifier group with its selection limits and options.
 */
using System.Collections.Generic;

namespace Telrevio.Salon.Core.Models
{
    public sealed class MenuDishInfo
    {
        public string Id { get; set; }
        public string Name { get; set; }
        /// <summary>Salon price when the dish has one, else its list price.</summary>
        public decimal UnitPrice { get; set; }
        public string Image { get; set; }
        public bool IsAvailableInSalon { get; set; }
    }

    public sealed class ModifierGroupInfo
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public bool Required { get; set; }
        /// <summary>
        /// Nothing here checks that MinSelect is at most MaxSelect or matches Required; callers
        /// read these values as given.
        /// </summary>
        public int MinSelect { get; set; }
        public int MaxSelect { get; set; }
        public IList<ModifierOptionInfo> Options { get; set; }
    }
}
