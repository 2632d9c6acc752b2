/*
 * Classifies local orders as table (salon), delivery or counter orders, and builds the rows of the
 * local queue views, including virtual rows made from open table sessions. FilterDeliveryOrders
 * and MergeCounterOrders select orders through the classification predicates and sort them oldest
 * first. SessionToCounterOrder turns a session and its optional detail into an order-shaped row
 * whose status comes from DeriveSessionQueueStatus. The label, urgency, elapsed-time and
 * short-number helpers format one row, and the fingerprint methods reduce a row or a list to a
 * string that changes when a shown field or the row order changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telrevio.Salon.Core.Models;
using Telrevio.Salon.Core.Staff;

namespace WelveNor.Ui
{
    /// <summary>Helpers UI para la cola de órdenes del local.</summary>
    internal static class SalonQueueHelper
    {
        public static bool HasActiveQueueStatus(SalonOrderInfo order)
        {
            if (order == null)
                return false;
            // A null status is looked up as an empty string; whether that matches depends on
            // SalonQueueConstants.QueueStatuses.
            return SalonQueueConstants.QueueStatuses.Contains(order.Status ?? string.Empty);
        }

        public static bool IsSalonOrder(SalonOrderInfo order)
        {
            if (order == null)
                return false;
            // Any one signal marks a table order: a floor source (an exact, case-sensitive match),
            // a table session id, a source normalized to DINE_IN, or the delivery type dine-in.
            if (order.OrderSource == "FLOOR_COMANDA"
                || order.OrderSource == "FLOOR_FINAL")
                return true;
            if (!string.IsNullOrEmpty(order.TableSessionId))
                return true;
            if (string.Equals(NormalizeSource(order), "DINE_IN", StringComparison.OrdinalIgnoreCase))
                return true;
            if (string.Equals(order.DeliveryType, "dine-in", StringComparison.OrdinalIgnoreCase))
                return true;
            return false;
        }

        public static bool IsDeliveryOrder(SalonOrderInfo order)
        {
            if (order == null)
                return false;
            // This checks the same two fields as the dine-in test, and an order with a session id
            // can pass both tests, which is why the merge and filter methods test delivery
            // separately.
            return string.Equals(NormalizeSource(order), "DELIVERY", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(order.DeliveryType, "delivery", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Cocina/delivery y otras órdenes no-salón aún activas en cola del local.</summary>
        public static bool IsSalonQueueOrder(SalonOrderInfo order)
        {
            return order != null
                   && !IsSalonOrder(order)
                   && HasActiveQueueStatus(order);
        }

        /// <summary>Cola web + salón teléfono (un listado local).</summary>
        public static IList<SalonOrderInfo> FilterDeliveryOrders(IEnumerable<SalonOrderInfo> orders)
        {
            // The orders argument is enumerated directly, so it must not be null here, unlike in
            // MergeCounterOrders.
            return SortQueue(orders.Where(o => IsSalonQueueOrder(o) && IsDeliveryOrder(o)));
        }

        public static IList<SalonOrderInfo> MergeCounterOrders(
            IEnumerable<SalonOrderInfo> orders,
            IEnumerable<TableSessionInfo> sessions,
            IEnumerable<TableSessionDetail> sessionDetails)
        {
            // Only OPEN sessions count, and only one per table: sessions are grouped by TableId,
            // or by their own Id when the table is missing, and the first in input order is kept.
            var openSessions = (sessions ?? new List<TableSessionInfo>())
                .Where(s => string.Equals(s.Status, "OPEN", StringComparison.OrdinalIgnoreCase))
                .GroupBy(s => string.IsNullOrEmpty(s.TableId) ? s.Id : s.TableId)
                .Select(g => g.First())
                .ToList();

            // These are the ids of the kept sessions. Real table orders linked to them are dropped
            // below because the session's virtual row already stands for the table. A second open
            // session on the same table is not in this set, so its orders are not dropped.
            var openSessionIds = new HashSet<string>(
                openSessions.Select(s => s.Id ?? string.Empty),
                StringComparer.OrdinalIgnoreCase);

            // ToDictionary throws on duplicate or null detail ids, so each detail must appear
            // once.
            var detailById = (sessionDetails ?? new List<TableSessionDetail>())
                .ToDictionary(s => s.Id, s => s);

            // Counter rows are the active non-salon orders that are not delivery.
            var counterFromOrders = (orders ?? new List<SalonOrderInfo>())
                .Where(o => IsSalonQueueOrder(o) && !IsDeliveryOrder(o) && !IsSalonOrder(o));

            // These are table orders still shown as their own row: active, not delivery, and
            // either without a session id or tied to a session outside the kept open ones.
            var salonFromOrders = (orders ?? new List<SalonOrderInfo>())
                .Where(o => IsSalonOrder(o)
                            && !IsDeliveryOrder(o)
                            && HasActiveQueueStatus(o)
                            && !(!string.IsNullOrEmpty(o.TableSessionId) && openSessionIds.Contains(o.TableSessionId)));

            var virtualComandas = openSessions
                .Select(s =>
                {
                    // A session without a detail gets null here, which SessionToCounterOrder
                    // handles with fallbacks.
                    TableSessionDetail detail;
                    detailById.TryGetValue(s.Id, out detail);
                    return SessionToCounterOrder(s, detail);
                });

            var merged = virtualComandas
                .Concat(counterFromOrders)
                .Concat(salonFromOrders);

            // Rows are ordered by creation time only, and OrderBy is stable, so on equal times
            // virtual rows come before counter rows, which come before table orders.
            return SortQueue(merged);
        }

        public static SalonOrderInfo SessionToCounterOrder(TableSessionInfo session, TableSessionDetail detail)
        {
            // A null table number shows as "?". The label becomes, for example, "Mesa 7 · " plus
            // the waiter's short name, or just "Mesa 7".
            var tableNum = session.TableNumber ?? "?";
            var label = !string.IsNullOrEmpty(session.WaiterName)
                ? "Mesa " + tableNum + " · " + SalonStaffHelper.ShortName(session.WaiterName)
                : "Mesa " + tableNum;

            var items = detail != null ? detail.Items : null;
            var queueStatus = DeriveSessionQueueStatus(detail);

            // The prefixed id keeps virtual rows apart from real order ids. Without a detail,
            // Subtotal falls back to the session total and CreatedAt to the current time, so such
            // a row reads as just created on every rebuild.
            return new SalonOrderInfo
            {
                Id = SalonQueueConstants.SessionPrefix + session.Id,
                OrderNumber = !string.IsNullOrEmpty(session.TableNumber)
                    ? session.TableNumber
                    : tableNum,
                Status = queueStatus,
                PaymentStatus = "PENDING",
                Total = session.Total,
                Subtotal = detail != null ? detail.Subtotal : session.Total,
                CreatedAt = detail != null && detail.OpenedAt.HasValue
                    ? detail.OpenedAt.Value
                    : DateTime.Now,
                CustomerName = label,
                DeliveryType = "dine-in",
                TableId = session.TableId,
                TableNumber = tableNum,
                TableSessionId = session.Id,
                OrderSource = "FLOOR_COMANDA",
                Items = MapItems(items)
            };
        }

        public static string DeriveSessionQueueStatus(TableSessionDetail session)
        {
            // No detail, or no items, reads as a freshly opened table.
            if (session == null || session.Items == null || session.Items.Count == 0)
                return "CONFIRMED";

            var active = session.Items
                .Where(i => !i.IsPaid && !IsCancelled(i))
                .ToList();
            // When every item is paid or cancelled, the table only remains to be closed, and it
            // shows as READY.
            if (active.Count == 0)
                return "READY";

            // Only unpaid, non-cancelled items feed these flags. Example: one paid item plus one
            // READY item gives READY. Active items with no kitchen status and nothing pending fall
            // through to CONFIRMED.
            var anyReady = active.Any(i => string.Equals(i.KitchenStatus, "READY", StringComparison.OrdinalIgnoreCase));
            var anyCooking = active.Any(i =>
                string.Equals(i.KitchenStatus, "SENT", StringComparison.OrdinalIgnoreCase)
                || string.Equals(i.KitchenStatus, "PREPARING", StringComparison.OrdinalIgnoreCase));
            var anyPending = active.Any(i => i.IsPendingKitchen);

            // Cooking wins over ready, so a table with one ready and one sent item shows
            // PREPARING; an item not yet sent keeps a ready table at CONFIRMED.
            if (anyReady && !anyPending && !anyCooking)
                return "READY";
            if (anyCooking)
                return "PREPARING";
            if (anyReady && !anyPending)
                return "READY";
            return "CONFIRMED";
        }

        public static string GetStatusLabel(SalonOrderInfo order, bool delivery)
        {
            if (order == null)
                return "—";
            var st = (order.Status ?? string.Empty).ToUpperInvariant();

            // Table rows outside the delivery view get table wording: READY gives Cobrar,
            // PREPARING gives Cocina, CONFIRMED gives Comandar with items or Abierta without, and
            // any other status gives Mesa.
            if ((order.IsVirtualSession || string.Equals(order.DeliveryType, "dine-in", StringComparison.OrdinalIgnoreCase))
                && !delivery)
            {
                if (st == "READY")
                    return "Cobrar";
                if (st == "PREPARING")
                    return "Cocina";
                if (st == "CONFIRMED")
                    return order.Items != null && order.Items.Count > 0 ? "Comandar" : "Abierta";
                return "Mesa";
            }

            // For other orders, READY splits on payment: an unpaid order asks to charge (and to
            // dispatch, for delivery), and a paid one asks to dispatch or hand over.
            if (st == "READY")
            {
                if (!IsOrderPaid(order))
                    return delivery ? "Cobrar y despachar" : "Cobrar";
                return delivery ? "Despachar" : "Entregar";
            }

            if (st == "PENDING")
                return IsOrderPaid(order) ? "Nuevo" : "Pago pend.";
            if (st == "PREPARING")
                return "Cocina";
            // A phone order from the salon, shown in the delivery view with items, gets Comandar;
            // other confirmed or paid orders read Confirmado.
            if (st == "CONFIRMED" || st == "PAID")
            {
                if (string.Equals(order.OrderSource, "SALON_PHONE", StringComparison.OrdinalIgnoreCase)
                    && delivery
                    && order.Items != null && order.Items.Count > 0)
                    return "Comandar";
                return "Confirmado";
            }
            // Unknown statuses show their first six upper-case letters, for example CANCELLED
            // becomes CANCEL.
            return st.Length > 6 ? st.Substring(0, 6) : st;
        }

        public static int GetElapsedMinutes(SalonOrderInfo order)
        {
            // The result is in whole minutes, truncated, and a CreatedAt in the future gives 0.
            // The order must not be null.
            return Math.Max(0, (int)(DateTime.Now - order.CreatedAt).TotalMinutes);
        }

        public static string FormatElapsedMinutes(int minutes)
        {
            // Examples: 0 gives <1m, 45 gives 45m, 125 gives 2h 5m and 120 gives 2h.
            if (minutes <= 0)
                return "<1m";
            if (minutes < 60)
                return minutes + "m";
            var hours = minutes / 60;
            var mins = minutes % 60;
            return mins > 0 ? hours + "h " + mins + "m" : hours + "h";
        }

        public static SalonQueueUrgency GetUrgency(SalonOrderInfo order, bool delivery)
        {
            if (order == null)
                return SalonQueueUrgency.Normal;

            var elapsed = GetElapsedMinutes(order);
            // Delivery gets looser limits: delayed at 22 minutes and critical at 40, against 15
            // and 28 otherwise.
            var delayedLimit = delivery ? 22 : 15;
            var criticalLimit = delivery ? 40 : 28;
            var st = (order.Status ?? string.Empty).ToUpperInvariant();

            // A READY order is never New; under the delayed limit it is AwaitingPickup. Example: a
            // non-delivery READY order at 20 minutes is Delayed, while a PREPARING one at 3
            // minutes is New.
            if (st == "READY")
            {
                if (elapsed >= criticalLimit)
                    return SalonQueueUrgency.Critical;
                if (elapsed >= delayedLimit)
                    return SalonQueueUrgency.Delayed;
                return SalonQueueUrgency.AwaitingPickup;
            }

            if (elapsed >= criticalLimit)
                return SalonQueueUrgency.Critical;
            if (elapsed >= delayedLimit)
                return SalonQueueUrgency.Delayed;
            if (elapsed <= 4)
                return SalonQueueUrgency.New;
            return SalonQueueUrgency.Normal;
        }

        public static string ShortOrderNumber(string orderNumber)
        {
            if (string.IsNullOrEmpty(orderNumber))
                return "—";
            // Keeps the text after the last dash unless the dash is the final character: A-12-0034
            // gives 0034, while 123- stays 123-.
            var dash = orderNumber.LastIndexOf('-');
            return dash >= 0 && dash < orderNumber.Length - 1
                ? orderNumber.Substring(dash + 1)
                : orderNumber;
        }

        public static bool IsOrderPaid(SalonOrderInfo order)
        {
            // Any one of three signals counts as paid. The order must not be null.
            if ((order.PaymentStatus ?? string.Empty).ToUpperInvariant() == "PAID")
                return true;
            if (!string.IsNullOrEmpty(order.PaymentId))
                return true;
            if ((order.Status ?? string.Empty).ToUpperInvariant() == "PAID")
                return true;
            return false;
        }

        /// <summary>Etiqueta corta OrderSource (badges delivery).</summary>
        public static string GetDeliveryChannelBadge(SalonOrderInfo order)
        {
            if (order == null || !IsDeliveryOrder(order))
                return null;
            // Among delivery orders, only SALON_PHONE (case-insensitive) is tagged Salón; every
            // other source, including none, is tagged Web.
            if (!string.Equals(order.OrderSource, "SALON_PHONE", StringComparison.OrdinalIgnoreCase))
                return "Web";
            return "Salón";
        }

        private static bool IsCancelled(TableSessionItemInfo item)
        {
            return string.Equals(item.KitchenStatus, "CANCELLED", StringComparison.OrdinalIgnoreCase);
        }

        private static string NormalizeSource(SalonOrderInfo order)
        {
            var raw = order.SourceType;
            if (string.IsNullOrEmpty(raw))
                raw = order.DeliveryType;
            return (raw ?? string.Empty).Trim().ToUpperInvariant().Replace("-", "_");
        }

        private static IList<SalonOrderItemInfo> MapItems(IList<TableSessionItemInfo> items)
        {
            if (items == null)
                return new List<SalonOrderItemInfo>();
            // Cancelled items are left out of the row's item list.
            return items.Where(i => !IsCancelled(i))
                .Select(i => new SalonOrderItemInfo
                {
                    Id = i.Id,
                    DishId = i.DishId,
                    Name = i.Name,
                    Quantity = i.Quantity,
                    UnitPrice = i.UnitPrice,
                    Notes = i.Notes
                })
                .ToList();
        }

        public static string ComputeOrderRowFingerprint(SalonOrderInfo order)
        {
            if (order == null)
                return string.Empty;
            // Total is formatted with "0.##" in the current culture, so 12.50 becomes 12.5, and
            // differences below a cent do not change the fingerprint.
            return (order.Id ?? string.Empty) + ":"
                   + (order.Status ?? string.Empty) + ":"
                   + (order.PaymentStatus ?? string.Empty) + ":"
                   + order.Total.ToString("0.##") + ":"
                   + (order.TableNumber ?? string.Empty) + ":"
                   + (order.OrderNumber ?? string.Empty) + ":"
                   + (order.CustomerName ?? string.Empty) + ":"
                   + (order.DeliveryAddress ?? string.Empty);
        }

        public static string ComputeQueueFingerprint(IList<SalonOrderInfo> orders)
        {
            if (orders == null || orders.Count == 0)
                return string.Empty;
            // Rows are joined in list order, so a reorder changes the result just as a changed row
            // does. A null or empty list gives an empty string.
            var parts = new string[orders.Count];
            for (var i = 0; i < orders.Count; i++)
                parts[i] = ComputeOrderRowFingerprint(orders[i]);
            return string.Join("|", parts);
        }

        private static IList<SalonOrderInfo> SortQueue(IEnumerable<SalonOrderInfo> orders)
        {
            // Oldest first; OrderBy is stable, so equal times keep their input order.
            return orders.OrderBy(o => o.CreatedAt).ToList();
        }
    }
}
