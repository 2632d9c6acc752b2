/*
 * Wraps the restaurant's delivery endpoints: listing and creating drivers, assigning a driver to
 * an order, and quoting a delivery fee for an address. Each call builds a path under the
 * restaurant id fixed at construction and sends it through the shared TelrevioApiClient. The
 * parsed JSON dictionaries are then mapped into DeliveryDriverInfo or DeliveryQuoteResult objects.
 * Entries in response arrays that are not JSON objects are skipped rather than failing the call.
 */
using System;
using System.Collections.Generic;
using Telrevio.Salon.Core.Models;

namespace Telrevio.Salon.Core.Api
{
    public sealed class DeliveryApi
    {
        private readonly TelrevioApiClient _client;
        private readonly string _restaurantId;

        /// <summary>
        /// Both arguments are checked up front so every later request has a client and a non-empty
        /// restaurant segment in its path; a null or empty restaurantId throws ArgumentException.
        /// </summary>
        public DeliveryApi(TelrevioApiClient client, string restaurantId)
        {
            if (client == null) throw new ArgumentNullException("client");
            if (String.IsNullOrEmpty(restaurantId)) throw new ArgumentException("restaurantId required");
            _client = client;
            _restaurantId = restaurantId;
        }

        public IList<DeliveryDriverInfo> ListDrivers(bool activeOnly)
        {
            string path = "/api/restaurants/" + _restaurantId + "/delivery/drivers";
            // The filter is sent only when activeOnly is true; with false no isActive parameter is
            // sent at all, rather than isActive=false.
            if (activeOnly) path += "?isActive=true";
            Dictionary<string, object> root = JsonHelper.ParseObject(_client.Get(path));
            List<DeliveryDriverInfo> list = new List<DeliveryDriverInfo>();
            foreach (object item in JsonHelper.GetList(root, "drivers"))
            {
                Dictionary<string, object> d = item as Dictionary<string, object>;
                // IsAvailable compares with true, so anything other than true, including a null
                // result for a missing key, yields false here.
                if (d != null) list.Add(new DeliveryDriverInfo
                {
                    Id = JsonHelper.GetString(d, "id"),
                    Name = JsonHelper.GetString(d, "name"),
                    IsAvailable = JsonHelper.GetBool(d, "isAvailable") == true,
                });
            }
            return list;
        }

        public DeliveryDriverInfo CreateDriver(string name, string phone)
        {
            // A null phone is sent as an empty string rather than omitted or sent as null.
            string body = JsonHelper.Serialize(new Dictionary<string, object>
            {
                { "name", name },
                { "phone", phone ?? String.Empty },
            });
            Dictionary<string, object> root = JsonHelper.ParseObject(
                _client.PostJson("/api/restaurants/" + _restaurantId + "/delivery/drivers", body, true));
            Dictionary<string, object> d = JsonHelper.GetObject(root, "driver");
            // A response without a driver object is treated as a failure even though the request
            // itself returned.
            if (d == null) throw new InvalidOperationException("Respuesta inválida al crear repartidor");
            // Unlike ListDrivers, availability here compares with false, so a newly created driver
            // counts as available unless the response explicitly says isAvailable is false.
            return new DeliveryDriverInfo
            {
                Id = JsonHelper.GetString(d, "id"),
                Name = JsonHelper.GetString(d, "name"),
                IsAvailable = JsonHelper.GetBool(d, "isAvailable") != false,
            };
        }

        public void AssignDriver(string orderId, string driverId)
        {
            string body = JsonHelper.Serialize(new Dictionary<string, object>
            {
                { "driverId", driverId },
            });
            // The response body is not read; the method returns nothing about the assignment.
            _client.PostJson(
                "/api/restaurants/" + _restaurantId + "/delivery/orders/" + orderId + "/assign",
                body,
                true);
        }

        public DeliveryQuoteResult QuoteDelivery(string address, string zoneId)
        {
            // Subtotal is always sent as 0, and a null address becomes an empty string.
            Dictionary<string, object> payload = new Dictionary<string, object>
            {
                { "type", "delivery" },
                { "address", address ?? String.Empty },
                { "subtotal", 0 },
            };
            // zoneId is added only when it has non-whitespace text, and it is trimmed first; for
            // example " z1 " is sent as "z1", while "  " leaves the key out.
            if (!String.IsNullOrWhiteSpace(zoneId)) payload["zoneId"] = zoneId.Trim();

            Dictionary<string, object> root = JsonHelper.ParseObject(
                _client.PostJson(
                    "/api/restaurants/" + _restaurantId + "/delivery/quote",
                    JsonHelper.Serialize(payload),
                    true));

            List<DeliveryZoneOption> zones = new List<DeliveryZoneOption>();
            // Every zone object in the response becomes an option with its own fee; non-object
            // entries are skipped.
            foreach (object item in JsonHelper.GetList(root, "zones"))
            {
                Dictionary<string, object> z = item as Dictionary<string, object>;
                if (z == null) continue;
                zones.Add(new DeliveryZoneOption
                {
                    Id = JsonHelper.GetString(z, "id"),
                    Name = JsonHelper.GetString(z, "name"),
                    DeliveryFee = JsonHelper.GetDecimal(z, "deliveryFee"),
                });
            }

            // The chosen zone object is optional in the response; when it is absent ZoneId and
            // ZoneName stay null, while DeliveryFee, Message and the flags are still read from the
            // root.
            Dictionary<string, object> zone = JsonHelper.GetObject(root, "zone");
            return new DeliveryQuoteResult
            {
                Available = JsonHelper.GetBool(root, "available") == true,
                RequiresZoneSelection = JsonHelper.GetBool(root, "requiresZoneSelection") == true,
                Message = JsonHelper.GetString(root, "message"),
                DeliveryFee = JsonHelper.GetDecimal(root, "deliveryFee"),
                ZoneId = zone != null ? JsonHelper.GetString(zone, "id") : null,
                ZoneName = zone != null ? JsonHelper.GetString(zone, "name") : null,
                Zones = zones,
            };
        }
    }

    /// <summary>
    /// One selectable zone from a quote response, carrying its own delivery fee.
    /// </summary>
    public sealed class DeliveryZoneOption
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public decimal DeliveryFee { get; set; }
    }

    /// <summary>
    /// Flattened quote response; Available and RequiresZoneSelection are true only when the
    /// response holds true for them.
    /// </summary>
    public sealed class DeliveryQuoteResult
    {
        public bool Available { get; set; }
        public bool RequiresZoneSelection { get; set; }
        public string Message { get; set; }
        public decimal DeliveryFee { get; set; }
        public string ZoneId { get; set; }
        public string ZoneName { get; set; }
        public IList<DeliveryZoneOption> Zones { get; set; }
    }
}
