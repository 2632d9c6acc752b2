using System;
using System.Collections.Generic;
using Telrevio.Salon.Core.Api;
using Telrevio.Salon.Core.Models;

namespace Telrevio.Salon.Core.Session
{
    /// <summary>Everything the desktop loads at start in one call: floor, sessions, cash, menu, orders.</summary>
    public sealed class DesktopBootstrapData
    {
        public DateTime? GeneratedAt { get; set; }
        public IList<TableAreaInfo> Areas { get; set; }
        public IList<TableSessionInfo> Sessions { get; set; }
        /// <summary>Null when no cash register is open.</summary>
        public CashRegisterSessionInfo CashRegister { get; set; }
        public IList<MenuCategoryInfo> Menu { get; set; }
        public IList<SalonOrderInfo> Orders { get; set; }
    }

    /// <summary>
    /// Parses {generatedAt, areas, sessions, cashRegister:{session}, menu:{categories}, orders}
    /// with the same parsers as the single-purpose endpoints.
    /// </summary>
    internal static class DesktopBootstrapParser
    {
        internal static DesktopBootstrapData Parse(string json)
        {
            var root = JsonHelper.ParseObject(json);
            DateTime generated;
            var cash = JsonHelper.GetObject(JsonHelper.GetObject(root, "cashRegister"), "session");
            return new DesktopBootstrapData
            {
                GeneratedAt = DateTime.TryParse(JsonHelper.GetString(root, "generatedAt"), out generated) ? generated : (DateTime?)null,
                Areas = TablesApi.ParseAreas(JsonHelper.GetList(root, "areas"), null),
                Sessions = FloorApi.ParseSessionList(JsonHelper.GetList(root, "sessions")),
                CashRegister = cash != null ? FloorApi.ParseCashRegister(cash) : null,
                Menu = MenuApi.ParseCategories(JsonHelper.GetList(JsonHelper.GetObject(root, "menu"), "categories")),
                Orders = OrdersApi.ParseOrderList(JsonHelper.GetList(root, "orders"))
            };
        }
    }
}
