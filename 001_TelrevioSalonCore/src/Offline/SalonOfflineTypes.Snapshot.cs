/*
 * Holds the floor areas, menu, session summaries and details, and cash register session kept for
 * offline work. SaveSnapshot stamps it with a version, the UTC save time and the restaurant id.
 */
using System.Collections.Generic;
using Telrevio.Salon.Core.Models;

namespace Telrevio.Salon.Core.Offline
{
    /// <summary>Snapshot local para operar sin red.</summary>
    public sealed class SalonOfflineSnapshot
    {
        public int Version { get; set; }
        public string SavedAt { get; set; }
        public string RestaurantId { get; set; }
        public IList<TableAreaInfo> Areas { get; set; }
        public IList<MenuCategoryInfo> Menu { get; set; }
        public IList<TableSessionInfo> Sessions { get; set; }
        public IList<TableSessionDetail> SessionDetails { get; set; }
        public CashRegisterSessionInfo CashRegister { get; set; }
    }
}
