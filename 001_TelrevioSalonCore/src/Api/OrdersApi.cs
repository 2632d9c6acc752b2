/*
 * Reads and changes restaurant orders over the shared API client: listing recent orders, setting
 * status, recording payment and dispatching a salon order for delivery. Each method builds a path
 * under the restaurant id given at construction. The ones that return orders funnel the JSON
 * through ParseOrder, which is internal along with ParseOrderList so other code in the assembly
 * can map order payloads the same way. ParseOrder accepts both nested customer, delivery, table
 * and dish objects and flat fields, filling defaults where values are missing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Telrevio.Salon.Core.Models;
using Telrevio.Salon.Core.Staff;

namespace Telrevio.Salon.Core.Api
{
    public sealed class OrdersApi
    {
        private readonly TelrevioApiClient _client;
        private readonly string _restaurantId;

        /// <summary>
        /// Same guard as the other API wrappers: a null client or an empty restaurantId throws
        /// before any request can be built.
        /// </summary>
        public OrdersApi(TelrevioApiClient client, string restaurantId)
        {
            if (client == null) throw new ArgumentNullException("client");
            if (String.IsNullOrEmpty(restaurantId)) throw new ArgumentException("restaurantId required");
            _client = client;
            _restaurantId = restaurantId;
        }

        public IList<SalonOrderInfo> ListOrders(int limit)
        {
            // limit is appended as-is, so 50 produces orders?limit=50; no range check is made
            // here.
            string json = _client.Get("/api/restaurants/" + _restaurantId + "/orders?limit=" + limit);
            Dictionary<string, object> root = JsonHelper.ParseObject(json);
            return ParseOrderList(JsonHelper.GetList(root, "orders"));
        }

        internal static IList<SalonOrderInfo> ParseOrderList(IList source)
        {
            List<SalonOrderInfo> orders = new List<SalonOrderInfo>();
            // A null source yields an empty list, and entries that are not JSON objects are
            // dropped, so the result can be shorter than the input.
            foreach (object item in source ?? new List<object>())
            {
                Dictionary<string, object> o = item as Dictionary<string, object>;
                if (o != null) orders.Add(ParseOrder(o));
            }
            return orders;
        }

        public SalonOrderInfo UpdateStatus(string orderId, string status)
        {
            // status is sent verbatim; the updated order echoed back in the response is parsed and
            // returned.
            string body = JsonHelper.Serialize(new Dictionary<string, object>
            {
                { "status", status },
            });
            string json = _client.PatchJson(
                "/api/restaurants/" + _restaurantId + "/orders/" + orderId + "/status",
                body,
                true);
            Dictionary<string, object> root = JsonHelper.ParseObject(json);
            Dictionary<string, object> order = JsonHelper.GetObject(root, "order");
            // A response lacking an order object throws instead of returning a partial result.
            if (order == null) throw new InvalidOperationException("Respuesta inválida al actualizar pedido");
            return ParseOrder(order);
        }

        public void MarkPaymentReceived(string orderId, string paymentMethod)
        {
            // A null paymentMethod defaults to "cash"; the response is not read.
            string body = JsonHelper.Serialize(new Dictionary<string, object>
            {
                { "paymentMethod", paymentMethod ?? "cash" },
            });
            _client.PatchJson(
                "/api/restaurants/" + _restaurantId + "/orders/" + orderId + "/payment",
                body,
                true);
        }

        public SalonOrderInfo DispatchDeliveryFromSalon(string orderId, string driverId, string paymentMethod)
        {
            Dictionary<string, object> body = new Dictionary<string, object>
            {
                { "driverId", driverId },
            };
            // paymentMethod is included only when non-empty, so null and "" both leave the key out
            // rather than sending an empty value.
            if (!String.IsNullOrEmpty(paymentMethod)) body["paymentMethod"] = paymentMethod;

            string json = JsonHelper.Serialize(body);
            Dictionary<string, object> root = JsonHelper.ParseObject(
                _client.PostJson(
                    "/api/restaurants/" + _restaurantId + "/orders/" + orderId + "/salon-dispatch",
                    json,
                    true));
            Dictionary<string, object> order = JsonHelper.GetObject(root, "order");
            if (order == null) throw new InvalidOperationException("Respuesta inválida al despachar pedido");
            return ParseOrder(order);
        }

        /// <summary>
        /// Each field prefers the nested object (customer, delivery, table, dish) when present and
        /// otherwise falls back to a flat key on the order, so both response shapes map to the same
        /// SalonOrderInfo.
        /// </summary>
        internal static SalonOrderInfo ParseOrder(Dictionary<string, object> o)
        {
            Dictionary<string, object> customer = JsonHelper.GetObject(o, "customer");
            Dictionary<string, object> delivery = JsonHelper.GetObject(o, "delivery");
            Dictionary<string, object> table = JsonHelper.GetObject(o, "table");
            List<SalonOrderItemInfo> items = new List<SalonOrderItemInfo>();
            foreach (object rawItem in JsonHelper.GetList(o, "items"))
            {
                Dictionary<string, object> i = rawItem as Dictionary<string, object>;
                if (i == null) continue;
                Dictionary<string, object> dish = JsonHelper.GetObject(i, "dish");
                // A missing quantity becomes 1; the item name comes from the nested dish when
                // there is one, otherwise from the item's own name key.
                items.Add(new SalonOrderItemInfo
                {
                    Id = JsonHelper.GetString(i, "id"),
                    DishId = JsonHelper.GetString(i, "dishId"),
                    Name = dish != null ? JsonHelper.GetString(dish, "name") : JsonHelper.GetString(i, "name"),
                    Quantity = JsonHelper.GetInt(i, "quantity") ?? 1,
                    UnitPrice = JsonHelper.GetDecimal(i, "unitPrice"),
                    Notes = JsonHelper.GetString(i, "notes"),
                });
            }

            DateTime created;
            // An absent or unparseable createdAt falls back to the local time at parsing, so such
            // orders appear as just created.
            if (!DateTime.TryParse(JsonHelper.GetString(o, "createdAt"), out created))
                created = DateTime.Now;

            // Status defaults to PENDING when missing. DeliveryType from a nested delivery object
            // is taken verbatim, while the flat order type goes through NormalizeDeliveryType.
            return new SalonOrderInfo
            {
                Id = JsonHelper.GetString(o, "id"),
                OrderNumber = JsonHelper.GetString(o, "orderNumber"),
                Status = JsonHelper.GetString(o, "status") ?? "PENDING",
                PaymentStatus = JsonHelper.GetString(o, "paymentStatus"),
                PaymentId = JsonHelper.GetString(o, "paymentId"),
                Total = JsonHelper.GetDecimal(o, "total"),
                Subtotal = JsonHelper.GetDecimal(o, "subtotal"),
                DeliveryFee = JsonHelper.GetDecimal(o, "deliveryFee"),
                CreatedAt = created,
                CustomerName = customer != null ? JsonHelper.GetString(customer, "name") : JsonHelper.GetString(o, "customerName"),
                CustomerPhone = customer != null ? JsonHelper.GetString(customer, "phone") : JsonHelper.GetString(o, "customerPhone"),
                DeliveryAddress = delivery != null ? JsonHelper.GetString(delivery, "address") : JsonHelper.GetString(o, "deliveryAddress"),
                DeliveryType = delivery != null
                    ? JsonHelper.GetString(delivery, "type")
                    : NormalizeDeliveryType(JsonHelper.GetString(o, "type")),
                SourceType = JsonHelper.GetString(o, "sourceType"),
                OrderSource = JsonHelper.GetString(o, "orderSource"),
                TableId = table != null ? JsonHelper.GetString(table, "id") : JsonHelper.GetString(o, "tableId"),
                TableNumber = table != null ? JsonHelper.GetString(table, "number") : JsonHelper.GetString(o, "tableNumber"),
                TableSessionId = JsonHelper.GetString(o, "tableSessionId"),
                Items = items,
            };
        }

        /// <summary>
        /// Matching is case-insensitive: DELIVERY or Delivery gives delivery, PICKUP gives pickup,
        /// and DINE_IN gives dine-in with a hyphen. Any other value is only lowercased, for example
        /// TAKEAWAY gives takeaway. Null or empty returns null.
        /// </summary>
        private static string NormalizeDeliveryType(string orderType)
        {
            if (String.IsNullOrEmpty(orderType)) return null;
            if (String.Equals(orderType, "DELIVERY", StringComparison.OrdinalIgnoreCase)) return "delivery";
            if (String.Equals(orderType, "PICKUP", StringComparison.OrdinalIgnoreCase)) return "pickup";
            if (String.Equals(orderType, "DINE_IN", StringComparison.OrdinalIgnoreCase)) return "dine-in";
            return orderType.ToLowerInvariant();
        }
    }
}
