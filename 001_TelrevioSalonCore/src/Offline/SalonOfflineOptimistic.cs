/*
 * Builds the local result of salon actions (opening a table session, adding lines, sending them to
 * the kitchen, closing it, changing a table's status, opening a cash register) without the server.
 * None of them changes the session it is given: AddItems, SendToKitchen and CloseSession copy the
 * lines, change the copies, and pass them to RecalcSession, which rebuilds the session header with
 * a fresh subtotal and total. Offline ids come from the caller or from
 * SalonOfflineHelpers.CreateOfflineId, and SalonOfflineSyncEngine later maps them to server ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telrevio.Salon.Core.Models;

namespace Telrevio.Salon.Core.Offline
{
    public static class SalonOfflineOptimistic
    {
        /// <summary>
        /// The session id is the client-made id. SessionNumber puts "OFF-" before its last six
        /// characters in upper case, so "abc123def" becomes "OFF-123DEF", and an id of four
        /// characters is used whole. Totals start at zero and ComandaRound at 0, the value
        /// SendToKitchen raises.
        /// </summary>
        public static TableSessionDetail OpenSession(TableInfo table, int guestCount, string waiterName, string clientSessionId)
        {
            return new TableSessionDetail
            {
                Id = clientSessionId,
                TableId = table.Id,
                TableNumber = table.Number,
                Status = "OPEN",
                GuestCount = guestCount,
                WaiterName = waiterName,
                SessionNumber = "OFF-" + clientSessionId.Substring(Math.Max(0, clientSessionId.Length - 6)).ToUpperInvariant(),
                ComandaRound = 0,
                OpenedAt = DateTime.Now,
                Subtotal = 0,
                Discount = 0,
                Total = 0,
                Items = new List<TableSessionItemInfo>()
            };
        }

        /// <summary>
        /// Appends one line per non-null payload after the session's existing lines and returns a
        /// recalculated copy. A null session gives null.
        /// </summary>
        public static TableSessionDetail AddItems(TableSessionDetail session, IList<SalonOfflineAddItemPayload> items, IList<SalonOfflineDishMeta> dishes, IList<string> clientItemIds)
        {
            if (session == null)
                return null;

            // Dishes are looked up by DishId ignoring case. If two dishes share an id, the later
            // one replaces the earlier.
            var dishMap = new Dictionary<string, SalonOfflineDishMeta>(StringComparer.OrdinalIgnoreCase);
            if (dishes != null)
            {
                foreach (var d in dishes)
                {
                    if (d != null && !string.IsNullOrEmpty(d.DishId))
                        dishMap[d.DishId] = d;
                }
            }

            var merged = session.Items != null ? new List<TableSessionItemInfo>(session.Items) : new List<TableSessionItemInfo>();
            for (var i = 0; i < items.Count; i++)
            {
                var line = items[i];
                if (line == null) continue;
                SalonOfflineDishMeta meta;
                dishMap.TryGetValue(line.DishId, out meta);
                // A dish missing from the map gives a line priced 0 and named "Ítem". Otherwise
                // UnitPrice 2.50 and Quantity 3 give a Subtotal of 7.50.
                var unit = meta != null ? meta.UnitPrice : 0m;
                var id = clientItemIds != null && i < clientItemIds.Count
                    ? clientItemIds[i]
                    : SalonOfflineHelpers.CreateOfflineId(SalonOfflineConstants.OfflineItemPrefix);
                // Lines flagged SendToKitchen start as SENT. The others stay PENDING until
                // SendToKitchen marks them.
                merged.Add(new TableSessionItemInfo
                {
                    Id = id,
                    DishId = line.DishId,
                    Name = meta != null ? meta.Name : "Ítem",
                    Quantity = line.Quantity,
                    UnitPrice = unit,
                    Subtotal = unit * line.Quantity,
                    KitchenStatus = line.SendToKitchen ? "SENT" : "PENDING"
                });
            }

            return RecalcSession(session, merged);
        }

        /// <summary>
        /// Marks PENDING lines as SENT: all of them when itemIds is null or empty, otherwise only
        /// those whose id is listed, ignoring case. Lines in any other state are copied unchanged.
        /// </summary>
        public static TableSessionDetail SendToKitchen(TableSessionDetail session, IList<string> itemIds)
        {
            if (session == null)
                return null;

            var filter = itemIds != null && itemIds.Count > 0
                ? new HashSet<string>(itemIds, StringComparer.OrdinalIgnoreCase)
                : null;
            // RecalcSession copies the old round, so the new one is set afterwards and the result
            // carries ComandaRound + 1, for example 2 becomes 3.
            var nextRound = session.ComandaRound + 1;
            var items = new List<TableSessionItemInfo>();
            foreach (var source in session.Items ?? new List<TableSessionItemInfo>())
            {
                // Null lines are left out of the returned session.
                if (source == null) continue;
                var item = CloneItem(source);
                if (string.Equals(item.KitchenStatus, "PENDING", StringComparison.OrdinalIgnoreCase)
                    && (filter == null || filter.Contains(item.Id)))
                {
                    item.KitchenStatus = "SENT";
                }
                items.Add(item);
            }

            var updated = RecalcSession(session, items);
            updated.ComandaRound = nextRound;
            return updated;
        }

        /// <summary>
        /// Gives payable lines one shared paid-order id. Returns true with remaining set to null
        /// when the session is null or no unpaid, uncancelled line is left. Otherwise returns
        /// false, with remaining holding the recalculated session.
        /// </summary>
        public static bool CloseSession(TableSessionDetail session, IList<string> itemIds, out TableSessionDetail remaining)
        {
            remaining = null;
            if (session == null)
                return true;

            // A line is active when it is non-null, not paid and not CANCELLED. With no itemIds,
            // every active line is payable.
            var activeItems = (session.Items ?? new List<TableSessionItemInfo>())
                .Where(i => i != null && !i.IsPaid && !SalonSessionKitchenStatusHelper.IsCancelled(i.KitchenStatus))
                .ToList();

            var allPayable = itemIds == null || itemIds.Count == 0;
            // With lines A, B and C active and itemIds ["b"], only B gets the paid-order id,
            // because the set matches "b" to "B" ignoring case.
            var payableIds = new HashSet<string>(
                allPayable ? activeItems.Select(i => i.Id) : itemIds,
                StringComparer.OrdinalIgnoreCase);

            // One id is made per call, so every line settled by this call shares it.
            var paidInOrderId = SalonOfflineHelpers.CreateOfflineId("paid");
            var mutated = new List<TableSessionItemInfo>();
            foreach (var source in session.Items ?? new List<TableSessionItemInfo>())
            {
                var item = CloneItem(source);
                // Items paid earlier or cancelled keep their state even when their id is listed.
                if (payableIds.Contains(item.Id) && !item.IsPaid && !SalonSessionKitchenStatusHelper.IsCancelled(item.KitchenStatus))
                    item.PaidInOrderId = paidInOrderId;
                mutated.Add(item);
            }

            // This count runs on the changed copies, not on activeItems, so it sees the
            // PaidInOrderId values set just above.
            if (mutated.Count(i => i != null && !i.IsPaid && !SalonSessionKitchenStatusHelper.IsCancelled(i.KitchenStatus)) == 0)
            {
                remaining = null;
                return true;
            }

            remaining = RecalcSession(session, mutated);
            return false;
        }

        /// <summary>
        /// Copies only the header fields. Items, subtotal and discount are left out.
        /// </summary>
        public static TableSessionInfo ToSummary(TableSessionDetail detail)
        {
            if (detail == null)
                return null;
            return new TableSessionInfo
            {
                Id = detail.Id,
                TableId = detail.TableId,
                TableNumber = detail.TableNumber,
                Status = detail.Status,
                GuestCount = detail.GuestCount,
                Total = detail.Total,
                WaiterName = detail.WaiterName
            };
        }

        public static IList<TableAreaInfo> MarkTableOccupied(IList<TableAreaInfo> areas, string tableId)
        {
            return UpdateTableStatus(areas, tableId, "OCCUPIED");
        }

        /// <summary>
        /// Returns new area and table lists in which the table matching tableId (ignoring case) is
        /// replaced by a copy carrying the new status. Other tables are the same instances. Null
        /// areas and tables are dropped, and a null areas list gives an empty list.
        /// </summary>
        public static IList<TableAreaInfo> UpdateTableStatus(IList<TableAreaInfo> areas, string tableId, string status)
        {
            if (areas == null)
                return new List<TableAreaInfo>();

            var result = new List<TableAreaInfo>();
            foreach (var area in areas)
            {
                if (area == null) continue;
                var tables = new List<TableInfo>();
                foreach (var table in area.Tables ?? new List<TableInfo>())
                {
                    if (table == null) continue;
                    var copy = table;
                    if (string.Equals(table.Id, tableId, StringComparison.OrdinalIgnoreCase))
                    {
                        copy = new TableInfo
                        {
                            Id = table.Id,
                            Number = table.Number,
                            Capacity = table.Capacity,
                            Status = status,
                            AreaId = table.AreaId,
                            AreaName = table.AreaName,
                            PositionX = table.PositionX,
                            PositionY = table.PositionY
                        };
                    }
                    tables.Add(copy);
                }
                result.Add(new TableAreaInfo { Id = area.Id, Name = area.Name, Tables = tables });
            }
            return result;
        }

        /// <summary>
        /// ExpectedCash starts equal to the opening float, so opening with 50000 gives 50000
        /// expected.
        /// </summary>
        public static CashRegisterSessionInfo OpenCashRegister(string clientId, int openingFloat, string openedByName, string terminalName)
        {
            return new CashRegisterSessionInfo
            {
                Id = clientId,
                Status = "OPEN",
                OpeningFloat = openingFloat,
                ExpectedCash = openingFloat,
                OpenedByName = openedByName,
                TerminalName = terminalName,
                OpenedAt = DateTime.Now
            };
        }

        /// <summary>
        /// Rebuilds the session header around the given lines. Subtotal sums the Subtotal of each
        /// non-null unpaid line, and Total subtracts the session's Discount. For example, unpaid
        /// lines of 7.50 and 4.00 with a Discount of 1.00 give Subtotal 11.50 and Total 10.50. Paid
        /// lines stay in Items but add nothing.
        /// </summary>
        private static TableSessionDetail RecalcSession(TableSessionDetail session, IList<TableSessionItemInfo> items)
        {
            decimal subtotal = 0;
            foreach (var item in items)
            {
                if (item != null && !item.IsPaid)
                    subtotal += item.Subtotal;
            }

            return new TableSessionDetail
            {
                Id = session.Id,
                TableId = session.TableId,
                TableNumber = session.TableNumber,
                Status = session.Status,
                GuestCount = session.GuestCount,
                WaiterName = session.WaiterName,
                SessionNumber = session.SessionNumber,
                ComandaRound = session.ComandaRound,
                OpenedAt = session.OpenedAt,
                Discount = session.Discount,
                Subtotal = subtotal,
                Total = subtotal - session.Discount,
                Items = items
            };
        }

        /// <summary>
        /// Copies a line field by field, so changes to status or payment do not touch the caller's
        /// items.
        /// </summary>
        private static TableSessionItemInfo CloneItem(TableSessionItemInfo item)
        {
            return new TableSessionItemInfo
            {
                Id = item.Id,
                DishId = item.DishId,
                Name = item.Name,
                Quantity = item.Quantity,
                UnitPrice = item.UnitPrice,
                Subtotal = item.Subtotal,
                KitchenStatus = item.KitchenStatus,
                Notes = item.Notes,
                PaidInOrderId = item.PaidInOrderId
            };
        }
    }

    /// <summary>
    /// The comparison ignores case, so "cancelled" counts as CANCELLED.
    /// </summary>
    internal static class SalonSessionKitchenStatusHelper
    {
        public static bool IsCancelled(string status)
        {
            return string.Equals(status, "CANCELLED", StringComparison.OrdinalIgnoreCase);
        }
    }
}
