/*
 * Plain data holders for the salon's tables, areas, sessions, menu and modifiers, plus two
 * helpers: peso formatting and a case-insensitive set of queue status names. Areas and categories
 * get their display text from ToString overrides, which tolerate a missing name or table list.
 */
using System;
using System.Collections.Generic;

namespace Telrevio.Salon.Core.Models
{
    public sealed class TableInfo
    {
        public string Id { get; set; }
        public string Number { get; set; }
        public int Capacity { get; set; }
        public string Status { get; set; }
        public string AreaId { get; set; }
        public string AreaName { get; set; }
        public double PositionX { get; set; }
        public double PositionY { get; set; }

        /// <summary>
        /// This is an exact, case-sensitive match, unlike the case-insensitive checks in
        /// FiscalDocumentSummary, so "available" gives false.
        /// </summary>
        public bool IsAvailable => Status == "AVAILABLE";

        public bool IsCleaning => Status == "CLEANING";
    }

    public sealed class TableSessionInfo
    {
        public string Id { get; set; }
        public string TableId { get; set; }
        public string TableNumber { get; set; }
        public string Status { get; set; }
        public int GuestCount { get; set; }
        public decimal Subtotal { get; set; }
        public decimal Total { get; set; }
        public int ComandaRound { get; set; }
        public string WaiterName { get; set; }
        public string RefreshFingerprint { get; set; }
    }

    public sealed class TableSessionDetail
    {
        public string Id { get; set; }
        public string TableId { get; set; }
        public string TableNumber { get; set; }
        public string Status { get; set; }
        public int GuestCount { get; set; }
        public decimal Subtotal { get; set; }
        public decimal Discount { get; set; }
        public decimal Total { get; set; }
        public string WaiterName { get; set; }
        public string SessionNumber { get; set; }
        public int ComandaRound { get; set; }
        public DateTime? OpenedAt { get; set; }
        public IList<TableSessionItemInfo> Items { get; set; }
    }

    public sealed class MenuCategoryInfo
    {
        public string Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// A null Name shows as an empty string rather than null.
        /// </summary>
        public override string ToString() => Name ?? string.Empty;
        public IList<MenuDishInfo> Dishes { get; set; }
    }

    public static class MoneyFormat
    {
        /// <summary>
        /// N0 rounds to whole units and uses the current culture's group separator. For example,
        /// 1234.6 gives "$ 1,235" under en-US.
        /// </summary>
        public static string Pesos(decimal amount) => "$ " + amount.ToString("N0");
    }

    public sealed class RestaurantTerminalInfo
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public bool IsActive { get; set; }
    }

    public sealed class ModifierOptionInfo
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public decimal PriceAdjustment { get; set; }
        public bool IsDefault { get; set; }
        public bool IsAvailable { get; set; }
    }

    public sealed class SessionItemModifierInfo
    {
        public string ModifierId { get; set; }
        public string Name { get; set; }
        public decimal PriceAdjustment { get; set; }
    }

    public static class SalonQueueConstants
    {
        public const string SessionPrefix = "session:";
        /// <summary>
        /// The set is built with OrdinalIgnoreCase, so Contains("paid") is true and names that
        /// differ only by case count as one entry.
        /// </summary>
        public static readonly HashSet<string> QueueStatuses = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "PENDING",
            "PAID",
            "CONFIRMED",
            "PREPARING",
            "READY"
        };
    }

    public sealed class TableAreaInfo
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public IList<TableInfo> Tables { get; set; }

        public override string ToString()
        {
            // A null Tables list counts as zero instead of throwing.
            var n = Tables?.Count ?? 0;
            // Example: Name "Patio" with 3 tables gives "Patio (3 mesas)". A null Name shows as an
            // em dash.
            return $"{Name ?? "—"} ({n} mesas)";
        }
    }

    public sealed class BulkCreateTablesResult
    {
        public int Created { get; set; }
        public int Skipped { get; set; }
        public IList<string> SkippedNumbers { get; set; }
    }

    public sealed class TablePositionUpdate
    {
        public string TableId { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
    }
}
