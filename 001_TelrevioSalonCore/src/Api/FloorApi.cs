/*
 * Wraps the restaurant floor HTTP endpoints for one restaurant: tables, table sessions, kitchen
 * sends, the cash register, terminals, fiscal lookups and salon delivery orders. Each public
 * method builds a path under the restaurant id and, where needed, serializes a dictionary body
 * with JsonHelper. It calls TelrevioApiClient Get, PostJson, PatchJson or GetBytes, then maps the
 * JSON reply to model objects through the static Parse helpers at the end of the class. Session,
 * kitchen, cash-register and void calls carry a clientMutationId, and their shorter overloads pass
 * null down to the longest one, which then generates a GUID. The instance holds only the client
 * and restaurant id, both fixed in the constructor.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Telrevio.Salon.Core.Floor;
using Telrevio.Salon.Core.Models;
using Telrevio.Salon.Core.Offline;
using Telrevio.Salon.Core.Session;

namespace Telrevio.Salon.Core.Api
{
    public sealed class FloorApi
    {
        private readonly TelrevioApiClient _client;
        /// <summary>
        /// Concatenated into every request path; the constructor guarantees it is neither null nor
        /// empty.
        /// </summary>
        private readonly string _restaurantId;

        /// <summary>
        /// Validation happens here so every later call can build its path without rechecking; a
        /// null client or an empty id fails at construction rather than on the first request.
        /// </summary>
        public FloorApi(TelrevioApiClient client, string restaurantId)
        {
            if (client == null) throw new ArgumentNullException("client");
            if (string.IsNullOrEmpty(restaurantId)) throw new ArgumentException("restaurantId required");
            _client = client;
            _restaurantId = restaurantId;
        }

        /// <summary>
        /// Flattens the areas → tables tree of the reply into one list in reply order, copying each
        /// area's name onto its tables; for example, areas holding 3 and 2 tables give 5 entries,
        /// the first 3 tagged with the first area's name.
        /// </summary>
        public IList<TableInfo> ListTables()
        {
            var root = JsonHelper.ParseObject(_client.Get("/api/tables/restaurant/" + _restaurantId));
            var areas = JsonHelper.GetList(root, "areas");
            var result = new List<TableInfo>();
            foreach (var areaObj in areas)
            {
                var area = areaObj as Dictionary<string, object>;
                // Entries that are not JSON objects are skipped silently instead of failing the
                // whole list.
                if (area == null) continue;
                var areaName = JsonHelper.GetString(area, "name");
                foreach (var tObj in JsonHelper.GetList(area, "tables"))
                {
                    var t = tObj as Dictionary<string, object>;
                    if (t == null) continue;
                    // A missing capacity becomes 0 and a missing status becomes "AVAILABLE", so
                    // callers never see a null status.
                    result.Add(new TableInfo
                    {
                        Id = JsonHelper.GetString(t, "id"),
                        Number = JsonHelper.GetString(t, "number"),
                        Capacity = JsonHelper.GetInt(t, "capacity") ?? 0,
                        Status = JsonHelper.GetString(t, "status") ?? "AVAILABLE",
                        AreaName = areaName
                    });
                }
            }
            return result;
        }

        /// <summary>
        /// Same mapping as ParseSessionList, applied to the "sessions" array of a fresh GET.
        /// </summary>
        public IList<TableSessionInfo> ListActiveSessions()
        {
            var root = JsonHelper.ParseObject(_client.Get("/api/restaurants/" + _restaurantId + "/floor/sessions"));
            var list = new List<TableSessionInfo>();
            foreach (var sObj in JsonHelper.GetList(root, "sessions"))
            {
                var s = sObj as Dictionary<string, object>;
                if (s == null) continue;
                list.Add(ParseSessionSummary(s));
            }
            return list;
        }

        /// <summary>
        /// Unlike GetCashRegister, a reply without a "session" object is treated as an error and
        /// throws rather than returning null.
        /// </summary>
        public TableSessionDetail GetSession(string sessionId)
        {
            var root = JsonHelper.ParseObject(_client.Get("/api/restaurants/" + _restaurantId + "/floor/sessions/" + sessionId));
            var session = JsonHelper.GetObject(root, "session");
            if (session == null) throw new InvalidOperationException("Cuenta no encontrada");
            return ParseSessionDetail(session);
        }

        public TableSessionDetail OpenSession(string tableId, int guestCount, string waiterName)
        {
            return OpenSession(tableId, guestCount, waiterName, null);
        }

        /// <summary>
        /// A null waiter name is sent as an empty string, so the key is always present in the body.
        /// </summary>
        public TableSessionDetail OpenSession(string tableId, int guestCount, string waiterName, string clientMutationId)
        {
            // A caller-supplied id is sent unchanged, so a retry with the same id sends the same
            // value; a null or empty id gets a new GUID on every call, so two such calls never
            // share an id.
            var body = JsonHelper.Serialize(new Dictionary<string, object>
            {
                { "tableId", tableId },
                { "guestCount", guestCount },
                { "waiterName", waiterName ?? string.Empty },
                { "clientMutationId", string.IsNullOrEmpty(clientMutationId) ? Guid.NewGuid().ToString() : clientMutationId }
            });
            var root = JsonHelper.ParseObject(
                _client.PostJson("/api/restaurants/" + _restaurantId + "/floor/sessions", body, true));
            var session = JsonHelper.GetObject(root, "session");
            if (session == null) throw new InvalidOperationException("Respuesta inválida al abrir mesa");
            return ParseSessionDetail(session);
        }

        public TableSessionDetail AddItems(string sessionId, string dishId, int quantity, bool sendToKitchen)
        {
            return AddItems(sessionId, dishId, quantity, sendToKitchen, null);
        }

        public TableSessionDetail AddItems(
            string sessionId,
            string dishId,
            int quantity,
            bool sendToKitchen,
            IList<SessionItemModifierInfo> modifiers)
        {
            return AddItems(sessionId, dishId, quantity, sendToKitchen, modifiers, null);
        }

        /// <summary>
        /// Sends a single item through the same items endpoint and body shape that AddItemsBatch
        /// uses, wrapped in a one-element array.
        /// </summary>
        public TableSessionDetail AddItems(
            string sessionId,
            string dishId,
            int quantity,
            bool sendToKitchen,
            IList<SessionItemModifierInfo> modifiers,
            string clientMutationId)
        {
            var item = new Dictionary<string, object>
            {
                { "dishId", dishId },
                { "quantity", quantity },
                { "sendToKitchen", sendToKitchen }
            };
            // The "modifiers" key is left out entirely when the list is null or empty, rather than
            // sent as an empty array.
            if (modifiers != null && modifiers.Count > 0)
            {
                var list = new List<object>();
                foreach (var m in modifiers)
                {
                    // Math.Round without a mode rounds midpoints to even, so a price adjustment of
                    // 2.5 is sent as 2 and 3.5 as 4 before the int cast.
                    list.Add(new Dictionary<string, object>
                    {
                        { "modifierId", m.ModifierId },
                        { "name", m.Name ?? string.Empty },
                        { "priceAdjustment", (int)Math.Round(m.PriceAdjustment) }
                    });
                }

                item["modifiers"] = list;
            }

            var body = JsonHelper.Serialize(new Dictionary<string, object>
            {
                { "items", new object[] { item } },
                { "clientMutationId", string.IsNullOrEmpty(clientMutationId) ? Guid.NewGuid().ToString() : clientMutationId }
            });
            var root = JsonHelper.ParseObject(
                _client.PostJson("/api/restaurants/" + _restaurantId + "/floor/sessions/" + sessionId + "/items", body, true));
            var session = JsonHelper.GetObject(root, "session");
            if (session == null) throw new InvalidOperationException("Respuesta inválida al agregar ítems");
            return ParseSessionDetail(session);
        }

        /// <summary>Agrega varios renglones en una sola llamada al backend.</summary>
        public TableSessionDetail AddItemsBatch(
            string sessionId,
            IList<SalonOfflineAddItemPayload> items,
            string clientMutationId)
        {
            // Only a null or empty list throws here, before any request is made; a list holding
            // only null entries passes this check and posts an empty items array, because of the
            // skip below.
            if (items == null || items.Count == 0) throw new ArgumentException("items required");
            var itemsList = new List<object>();
            foreach (var p in items)
            {
                if (p == null) continue;
                var item = new Dictionary<string, object>
                {
                    { "dishId", p.DishId },
                    { "quantity", p.Quantity },
                    { "sendToKitchen", p.SendToKitchen }
                };
                // Modifiers are serialized the same way as in AddItems, including the
                // round-to-even int conversion of each price adjustment.
                if (p.Modifiers != null && p.Modifiers.Count > 0)
                {
                    var modList = new List<object>();
                    foreach (var m in p.Modifiers)
                    {
                        modList.Add(new Dictionary<string, object>
                        {
                            { "modifierId", m.ModifierId },
                            { "name", m.Name ?? string.Empty },
                            { "priceAdjustment", (int)Math.Round(m.PriceAdjustment) }
                        });
                    }

                    item["modifiers"] = modList;
                }

                itemsList.Add(item);
            }

            // One clientMutationId covers the whole batch, not each row.
            var body = JsonHelper.Serialize(new Dictionary<string, object>
            {
                { "items", itemsList.ToArray() },
                { "clientMutationId", string.IsNullOrEmpty(clientMutationId) ? Guid.NewGuid().ToString() : clientMutationId }
            });
            var root = JsonHelper.ParseObject(
                _client.PostJson("/api/restaurants/" + _restaurantId + "/floor/sessions/" + sessionId + "/items", body, true));
            var session = JsonHelper.GetObject(root, "session");
            if (session == null) throw new InvalidOperationException("Respuesta inválida al agregar ítems");
            return ParseSessionDetail(session);
        }

        public SendKitchenResult SendToKitchen(string sessionId, IList<string> itemIds)
        {
            return SendToKitchen(sessionId, itemIds, null);
        }

        /// <summary>
        /// The returned SendKitchenResult combines the parsed session with comandaOrderId and
        /// orderNumber, which are read from the top level of the reply, not from inside "session".
        /// </summary>
        public SendKitchenResult SendToKitchen(string sessionId, IList<string> itemIds, string clientMutationId)
        {
            var body = new Dictionary<string, object>
            {
                { "clientMutationId", string.IsNullOrEmpty(clientMutationId) ? Guid.NewGuid().ToString() : clientMutationId }
            };
            // When itemIds is null or empty the key is omitted and the body carries only the
            // mutation id; CloseSessionForCloudSync relies on this form by passing null.
            if (itemIds != null && itemIds.Count > 0) body["itemIds"] = itemIds;
            var root = JsonHelper.ParseObject(
                _client.PostJson("/api/restaurants/" + _restaurantId + "/floor/sessions/" + sessionId + "/send-kitchen",
                    JsonHelper.Serialize(body), true));
            var session = JsonHelper.GetObject(root, "session");
            if (session == null) throw new InvalidOperationException("Respuesta inválida al enviar cocina");
            return new SendKitchenResult
            {
                Session = ParseSessionDetail(session),
                ComandaOrderId = JsonHelper.GetString(root, "comandaOrderId"),
                OrderNumber = JsonHelper.GetString(root, "orderNumber")
            };
        }

        /// <summary>
        /// Returns null, not an exception, when the reply has no "session" object, so callers must
        /// null-check the result.
        /// </summary>
        public CashRegisterSessionInfo GetCashRegister()
        {
            var root = JsonHelper.ParseObject(_client.Get("/api/restaurants/" + _restaurantId + "/floor/cash-register/current"));
            var session = JsonHelper.GetObject(root, "session");
            if (session == null) return null;
            return ParseCashRegister(session);
        }

        /// <summary>GET desktop-bootstrap: caja + pedidos + sync activo.</summary>
        public DesktopBootstrapData FetchDesktopBootstrap(int ordersLimit = 120)
        {
            // Clamps the limit into 1..200: 0 or a negative value becomes 120, 500 becomes 200,
            // and 50 stays 50.
            var lim = ordersLimit < 1 ? 120 : ordersLimit;
            if (lim > 200) lim = 200;
            var json = _client.Get(
                "/api/restaurants/" + _restaurantId + "/floor/desktop-bootstrap?ordersLimit=" + lim);
            // The raw JSON string is handed to DesktopBootstrapParser instead of being parsed
            // here.
            return DesktopBootstrapParser.Parse(json);
        }

        /// <summary>
        /// For callers that already hold a parsed "sessions" array; a null source is treated as
        /// empty and non-object entries are skipped.
        /// </summary>
        internal static IList<TableSessionInfo> ParseSessionList(IList source)
        {
            var list = new List<TableSessionInfo>();
            foreach (var sObj in source ?? new List<object>())
            {
                var s = sObj as Dictionary<string, object>;
                if (s == null) continue;
                list.Add(ParseSessionSummary(s));
            }

            return list;
        }

        /// <summary>
        /// Non-object entries in "terminals" are skipped; each of the others goes through
        /// ParseTerminal.
        /// </summary>
        public IList<RestaurantTerminalInfo> ListTerminals()
        {
            var root = JsonHelper.ParseObject(_client.Get("/api/restaurants/" + _restaurantId + "/floor/terminals"));
            var list = new List<RestaurantTerminalInfo>();
            foreach (var tObj in JsonHelper.GetList(root, "terminals"))
            {
                var t = tObj as Dictionary<string, object>;
                if (t == null) continue;
                list.Add(ParseTerminal(t));
            }
            return list;
        }

        /// <summary>
        /// A null name is sent as an empty string; a reply without a "terminal" object throws.
        /// </summary>
        public RestaurantTerminalInfo CreateTerminal(string name)
        {
            var body = JsonHelper.Serialize(new Dictionary<string, object> { { "name", name ?? string.Empty } });
            var root = JsonHelper.ParseObject(
                _client.PostJson("/api/restaurants/" + _restaurantId + "/floor/terminals", body, true));
            var terminal = JsonHelper.GetObject(root, "terminal");
            if (terminal == null) throw new InvalidOperationException("Respuesta inválida al registrar PC");
            return ParseTerminal(terminal);
        }

        public RestaurantTerminalInfo PingTerminal(string terminalId)
        {
            return PingTerminal(terminalId, null);
        }

        public RestaurantTerminalInfo PingTerminal(string terminalId, IDictionary<string, object> metadata)
        {
            // With no metadata the body is the literal "{}", so the POST always carries a JSON
            // object.
            string body = metadata != null && metadata.Count > 0 ? JsonHelper.Serialize(metadata) : "{}";
            var root = JsonHelper.ParseObject(
                _client.PostJson(
                    "/api/restaurants/" + _restaurantId + "/floor/terminals/" + terminalId + "/ping",
                    body, true));
            var terminal = JsonHelper.GetObject(root, "terminal");
            if (terminal == null) throw new InvalidOperationException("Terminal no encontrada");
            return ParseTerminal(terminal);
        }

        public CashRegisterSessionInfo OpenCashRegister(int openingFloat, string terminalId, string notes)
        {
            return OpenCashRegister(openingFloat, terminalId, notes, null);
        }

        /// <summary>
        /// terminalId and notes are added to the payload only when non-empty, so empty strings
        /// never reach the server for them.
        /// </summary>
        public CashRegisterSessionInfo OpenCashRegister(
            int openingFloat,
            string terminalId,
            string notes,
            string clientMutationId)
        {
            var payload = new Dictionary<string, object>
            {
                { "openingFloat", openingFloat },
                { "clientMutationId", string.IsNullOrEmpty(clientMutationId) ? Guid.NewGuid().ToString() : clientMutationId }
            };
            if (!string.IsNullOrEmpty(terminalId)) payload["terminalId"] = terminalId;
            if (!string.IsNullOrEmpty(notes)) payload["notes"] = notes;
            var root = JsonHelper.ParseObject(
                _client.PostJson("/api/restaurants/" + _restaurantId + "/floor/cash-register/open", JsonHelper.Serialize(payload), true));
            var session = JsonHelper.GetObject(root, "session");
            if (session == null) throw new InvalidOperationException("Respuesta inválida al abrir caja");
            return ParseCashRegister(session);
        }

        public CashRegisterCloseResult CloseCashRegister(int countedCash, string notes)
        {
            return CloseCashRegister(countedCash, notes, null);
        }

        /// <summary>
        /// A missing "session" in the reply gives a null Session without throwing, and a missing
        /// "summary" leaves ExpectedCash, CountedCash and Difference at 0; the CountedCash returned
        /// is the server's value, not the argument.
        /// </summary>
        public CashRegisterCloseResult CloseCashRegister(int countedCash, string notes, string clientMutationId)
        {
            var payload = new Dictionary<string, object>
            {
                { "countedCash", countedCash },
                { "clientMutationId", string.IsNullOrEmpty(clientMutationId) ? Guid.NewGuid().ToString() : clientMutationId }
            };
            if (!string.IsNullOrEmpty(notes)) payload["notes"] = notes;
            var root = JsonHelper.ParseObject(
                _client.PostJson("/api/restaurants/" + _restaurantId + "/floor/cash-register/close", JsonHelper.Serialize(payload), true));
            var session = JsonHelper.GetObject(root, "session");
            var summary = JsonHelper.GetObject(root, "summary");
            return new CashRegisterCloseResult
            {
                Session = session != null ? ParseCashRegister(session) : null,
                ExpectedCash = summary != null ? (JsonHelper.GetInt(summary, "expectedCash") ?? 0) : 0,
                CountedCash = summary != null ? (JsonHelper.GetInt(summary, "countedCash") ?? 0) : 0,
                Difference = summary != null ? (JsonHelper.GetInt(summary, "difference") ?? 0) : 0
            };
        }

        /// <summary>
        /// A GET with query parameters; paymentMethod defaults to "cash". itemIds are comma-joined
        /// and escaped as one value, so ["a","b"] becomes itemIds=a%2Cb.
        /// </summary>
        public CloseSessionPreview PreviewClose(string sessionId, string paymentMethod, IList<string> itemIds)
        {
            var path = "/api/restaurants/" + _restaurantId + "/floor/sessions/" + sessionId +
                "/close-preview?paymentMethod=" + Uri.EscapeDataString(paymentMethod ?? "cash");
            if (itemIds != null && itemIds.Count > 0)
                path += "&itemIds=" + Uri.EscapeDataString(string.Join(",", itemIds));
            var root = JsonHelper.ParseObject(_client.Get(path));
            return ParseClosePreview(root);
        }

        public AfipPadronResult LookupAfipPadron(string cuit)
        {
            // Removes spaces and hyphens before the CUIT goes into the path, so "30-111 2" is sent
            // as "301112"; null becomes an empty segment.
            var clean = (cuit ?? string.Empty).Replace(" ", string.Empty).Replace("-", string.Empty);
            var path = "/api/restaurants/" + _restaurantId + "/floor/fiscal/padron/" +
                Uri.EscapeDataString(clean);
            var root = JsonHelper.ParseObject(_client.Get(path));
            // Ok defaults to false when the key is missing, while CondicionIvaId stays nullable so
            // an absent value remains distinguishable from 0.
            return new AfipPadronResult
            {
                Ok = JsonHelper.GetBool(root, "ok") ?? false,
                Cuit = JsonHelper.GetString(root, "cuit"),
                RazonSocial = JsonHelper.GetString(root, "razonSocial"),
                CondicionIvaId = JsonHelper.GetInt(root, "condicionIvaId"),
                Message = JsonHelper.GetString(root, "message")
            };
        }

        /// <summary>
        /// Fixes the fiscal document type to "INTERNAL_TICKET" and discards the parsed result.
        /// </summary>
        public void CloseSession(string sessionId, string paymentMethod, IList<string> itemIds)
        {
            CloseSession(sessionId, new CloseSessionRequest
            {
                PaymentMethod = paymentMethod,
                ItemIds = itemIds,
                FiscalDocumentType = "INTERNAL_TICKET"
            });
        }

        public CloseSessionResult CloseSession(string sessionId, CloseSessionRequest request)
        {
            return CloseSession(sessionId, request, null);
        }

        /// <summary>
        /// Only PaymentMethod (default "cash") and the mutation id are always sent; each other
        /// request field is added only when non-empty, or, for CustomerIvaCondition, when it has a
        /// value.
        /// </summary>
        public CloseSessionResult CloseSession(string sessionId, CloseSessionRequest request, string clientMutationId)
        {
            if (request == null) throw new ArgumentNullException("request");
            var body = new Dictionary<string, object>
            {
                { "paymentMethod", request.PaymentMethod ?? "cash" },
                { "clientMutationId", string.IsNullOrEmpty(clientMutationId) ? Guid.NewGuid().ToString() : clientMutationId }
            };
            if (request.ItemIds != null && request.ItemIds.Count > 0) body["itemIds"] = request.ItemIds;
            if (!string.IsNullOrEmpty(request.FiscalDocumentType)) body["fiscalDocumentType"] = request.FiscalDocumentType;
            if (!string.IsNullOrEmpty(request.CustomerName)) body["customerName"] = request.CustomerName;
            if (!string.IsNullOrEmpty(request.CustomerDocType)) body["customerDocType"] = request.CustomerDocType;
            if (!string.IsNullOrEmpty(request.CustomerDocNumber)) body["customerDocNumber"] = request.CustomerDocNumber;
            if (request.CustomerIvaCondition.HasValue)
                body["customerIvaCondition"] = request.CustomerIvaCondition.Value;
            var responseJson = _client.PostJson(
                "/api/restaurants/" + _restaurantId + "/floor/sessions/" + sessionId + "/close",
                JsonHelper.Serialize(body), true);
            // The raw response string goes to CloseSessionResult.Parse, unlike the other session
            // calls, which extract "session" here.
            return CloseSessionResult.Parse(responseJson);
        }

        /// <summary>
        /// Cierre de cuenta desde sync cloud: envía comanda pendiente a cocina antes de cerrar en el backend.
        /// </summary>
        public CloseSessionResult CloseSessionForCloudSync(string sessionId, CloseSessionRequest request, string clientMutationId)
        {
            // The kitchen send must run first: it sends every pending item (itemIds null), and if
            // it throws for any reason other than the two recognized messages the close is never
            // attempted.
            TrySendPendingKitchenBeforeClose(sessionId, clientMutationId);
            return CloseSession(sessionId, request, clientMutationId);
        }

        private void TrySendPendingKitchenBeforeClose(string sessionId, string clientMutationId)
        {
            // Derives a distinct id for the kitchen step so it never equals the close's id; "abc"
            // becomes "abc:pre-close-kitchen". With no id, a GUID in "N" format (32 hex digits, no
            // hyphens) is used.
            var prepMut = string.IsNullOrEmpty(clientMutationId) ? Guid.NewGuid().ToString("N") : clientMutationId + ":pre-close-kitchen";
            try
            {
                SendToKitchen(sessionId, null, prepMut);
            }
            catch (Exception ex)
            {
                // Recognized errors end the step quietly; any other error is rethrown with
                // "throw;", which keeps the original stack trace.
                if (IsBenignKitchenPrepError(ex)) return;
                throw;
            }
        }

        /// <summary>
        /// Walks the exception and each of its inner exceptions, testing the message and, for
        /// ApiException, the response body for either of two Spanish phrases with a
        /// case-insensitive match; it returns false only if no level matches, so the outcome
        /// depends on those exact substrings.
        /// </summary>
        private static bool IsBenignKitchenPrepError(Exception ex)
        {
            for (var e = ex; e != null; e = e.InnerException)
            {
                var m = e.Message;
                if (!string.IsNullOrEmpty(m) && m.IndexOf("No hay ítems pendientes", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
                if (!string.IsNullOrEmpty(m) && m.IndexOf("La cuenta no está abierta", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
                var api = e as ApiException;
                if (api != null && !string.IsNullOrEmpty(api.ResponseBody))
                {
                    if (api.ResponseBody.IndexOf("No hay ítems pendientes", StringComparison.OrdinalIgnoreCase) >= 0)
                        return true;
                    if (api.ResponseBody.IndexOf("La cuenta no está abierta", StringComparison.OrdinalIgnoreCase) >= 0)
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the raw bytes from GetBytes with no JSON parsing; an empty id throws before any
        /// request.
        /// </summary>
        public BinaryDownload DownloadFiscalPdf(string documentId)
        {
            if (string.IsNullOrEmpty(documentId)) throw new ArgumentException("documentId required", "documentId");
            var path = "/api/restaurants/" + _restaurantId + "/floor/fiscal/documents/" + documentId + "/pdf";
            return _client.GetBytes(path);
        }

        public void VoidSession(string sessionId, string reason)
        {
            // The two-argument form always asks for the table to be marked for cleaning.
            VoidSession(sessionId, reason, true);
        }

        public void VoidSession(string sessionId, string reason, bool markTableCleaning)
        {
            VoidSession(sessionId, reason, markTableCleaning, null);
        }

        /// <summary>
        /// A null reason is replaced by a fixed default text; the reply is discarded, so success is
        /// known only from the client not throwing.
        /// </summary>
        public void VoidSession(string sessionId, string reason, bool markTableCleaning, string clientMutationId)
        {
            var body = JsonHelper.Serialize(new Dictionary<string, object>
            {
                { "reason", reason ?? "Liberación desde desktop" },
                { "markTableCleaning", markTableCleaning },
                { "clientMutationId", string.IsNullOrEmpty(clientMutationId) ? Guid.NewGuid().ToString() : clientMutationId }
            });
            _client.PostJson(
                "/api/restaurants/" + _restaurantId + "/floor/sessions/" + sessionId + "/void",
                body, true);
        }

        // --- Delivery por salón (comanda sin mesa) ---

        public string CreateSalonDeliveryOrder(
            string phone,
            string address,
            string customerName,
            string paymentMethod,
            string deliveryZoneId)
        {
            // Returns the server's raw JSON string unparsed; a blank payment method becomes
            // "cash", and the other values are trimmed before sending.
            var body = new Dictionary<string, object>
            {
                { "deliveryAddress", address ?? string.Empty },
                { "paymentMethod", string.IsNullOrWhiteSpace(paymentMethod) ? "cash" : paymentMethod.Trim() }
            };
            // Phone, customer name and zone are added only when non-blank, so whitespace-only
            // input leaves them out of the body.
            if (!string.IsNullOrWhiteSpace(phone)) body["customerPhone"] = phone.Trim();
            if (!string.IsNullOrWhiteSpace(customerName)) body["customerName"] = customerName.Trim();
            if (!string.IsNullOrWhiteSpace(deliveryZoneId)) body["deliveryZoneId"] = deliveryZoneId.Trim();
            return _client.PostJson(
                "/api/restaurants/" + _restaurantId + "/floor/salon-delivery-orders",
                JsonHelper.Serialize(body), true);
        }

        public string UpdateSalonDeliveryOrder(
            string orderId,
            string phone,
            string address,
            string customerName,
            string deliveryZoneId)
        {
            // The address is always sent, with null becoming an empty string, so an update without
            // an address sends an empty one.
            var body = new Dictionary<string, object>
            {
                { "deliveryAddress", address ?? string.Empty }
            };
            // Unlike the create call, phone is sent whenever it is not null, even empty and
            // untrimmed: "" sends an empty phone, while null leaves the key out.
            if (phone != null) body["customerPhone"] = phone;
            if (!string.IsNullOrWhiteSpace(customerName)) body["customerName"] = customerName.Trim();
            if (!string.IsNullOrWhiteSpace(deliveryZoneId)) body["deliveryZoneId"] = deliveryZoneId.Trim();
            return _client.PatchJson(
                "/api/restaurants/" + _restaurantId + "/floor/salon-delivery-orders/" + orderId,
                JsonHelper.Serialize(body), true);
        }

        /// <summary>
        /// Posts an empty JSON object and returns the raw response string.
        /// </summary>
        public string CancelSalonDeliveryOrder(string orderId)
        {
            return _client.PostJson(
                "/api/restaurants/" + _restaurantId + "/floor/salon-delivery-orders/" + orderId + "/cancel",
                "{}", true);
        }

        /// <summary>
        /// Sends exactly one item, with no modifiers and no clientMutationId, and returns the raw
        /// response string.
        /// </summary>
        public string AddSalonDeliveryItems(string orderId, string dishId, int quantity, bool sendToKitchen)
        {
            var items = new List<Dictionary<string, object>>
            {
                new Dictionary<string, object>
                {
                    { "dishId", dishId },
                    { "quantity", quantity },
                    { "sendToKitchen", sendToKitchen }
                }
            };
            var body = new Dictionary<string, object>
            {
                { "items", items }
            };
            return _client.PostJson(
                "/api/restaurants/" + _restaurantId + "/floor/salon-delivery-orders/" + orderId + "/items",
                JsonHelper.Serialize(body), true);
        }

        /// <summary>
        /// Integer fields default to 0 and Partial to false when absent; the decimal fields take
        /// whatever JsonHelper.GetDecimal gives for a missing key.
        /// </summary>
        private static CloseSessionPreview ParseClosePreview(Dictionary<string, object> root)
        {
            return new CloseSessionPreview
            {
                Subtotal = JsonHelper.GetDecimal(root, "subtotal"),
                PaymentMethodDiscount = JsonHelper.GetDecimal(root, "paymentMethodDiscount"),
                DiscountPercent = JsonHelper.GetDecimal(root, "discountPercent"),
                Total = JsonHelper.GetDecimal(root, "total"),
                PaymentMethod = JsonHelper.GetString(root, "paymentMethod"),
                ItemCount = JsonHelper.GetInt(root, "itemCount") ?? 0,
                PendingKitchenCount = JsonHelper.GetInt(root, "pendingKitchenCount") ?? 0,
                Partial = JsonHelper.GetBool(root, "partial") ?? false,
                RemainingItemCount = JsonHelper.GetInt(root, "remainingItemCount") ?? 0,
                RemainingSubtotal = JsonHelper.GetDecimal(root, "remainingSubtotal")
            };
        }

        /// <summary>
        /// Produces the list-row form of a session, which is used both by ListActiveSessions and by
        /// ParseSessionList.
        /// </summary>
        internal static TableSessionInfo ParseSessionSummary(Dictionary<string, object> s)
        {
            var table = JsonHelper.GetObject(s, "table");
            var tableId = JsonHelper.GetString(s, "tableId");
            // tableId falls back to the nested table.id when the top-level key is missing or
            // empty.
            if (string.IsNullOrEmpty(tableId) && table != null) tableId = JsonHelper.GetString(table, "id");
            var tableNumber = table != null ? JsonHelper.GetString(table, "number") : null;
            // Items are parsed only to feed the fingerprint; they are not stored on the summary
            // row.
            var items = ParseSessionItems(JsonHelper.GetList(s, "items"));
            var sessionRow = new TableSessionInfo
            {
                Id = JsonHelper.GetString(s, "id"),
                TableId = tableId,
                TableNumber = tableNumber,
                Status = JsonHelper.GetString(s, "status"),
                GuestCount = JsonHelper.GetInt(s, "guestCount") ?? 0,
                Subtotal = JsonHelper.GetDecimal(s, "subtotal"),
                Total = JsonHelper.GetDecimal(s, "total"),
                ComandaRound = JsonHelper.GetInt(s, "comandaRound") ?? 0,
                WaiterName = JsonHelper.GetString(s, "waiterName")
            };
            // Computed after every other field is set, since the fingerprint is derived from the
            // finished row together with the items.
            sessionRow.RefreshFingerprint = SalonSessionFingerprint.ComputeRefreshFingerprint(sessionRow, items);
            return sessionRow;
        }

        /// <summary>
        /// A null list is treated as empty and non-object entries are skipped.
        /// </summary>
        private static List<TableSessionItemInfo> ParseSessionItems(IList itemObjects)
        {
            var items = new List<TableSessionItemInfo>();
            foreach (var iObj in itemObjects ?? new List<object>())
            {
                var i = iObj as Dictionary<string, object>;
                if (i == null) continue;
                // A missing quantity defaults to 1 here, unlike the 0 defaults used for the other
                // integer fields in this class.
                items.Add(new TableSessionItemInfo
                {
                    Id = JsonHelper.GetString(i, "id"),
                    DishId = JsonHelper.GetString(i, "dishId"),
                    Name = JsonHelper.GetString(i, "name"),
                    Quantity = JsonHelper.GetInt(i, "quantity") ?? 1,
                    UnitPrice = JsonHelper.GetDecimal(i, "unitPrice"),
                    Subtotal = JsonHelper.GetDecimal(i, "subtotal"),
                    KitchenStatus = JsonHelper.GetString(i, "kitchenStatus"),
                    Notes = JsonHelper.GetString(i, "notes"),
                    PaidInOrderId = JsonHelper.GetString(i, "paidInOrderId")
                });
            }

            return items;
        }

        /// <summary>
        /// Full session form returned by the get, open, add-items and send-kitchen calls.
        /// </summary>
        private static TableSessionDetail ParseSessionDetail(Dictionary<string, object> s)
        {
            var table = JsonHelper.GetObject(s, "table");
            var items = ParseSessionItems(JsonHelper.GetList(s, "items"));
            var opened = JsonHelper.GetString(s, "openedAt");
            DateTime? openedAt = null;
            DateTime dt;
            // openedAt stays null when the field is missing or unparseable; DateTime.TryParse uses
            // the current culture.
            if (!string.IsNullOrEmpty(opened) && DateTime.TryParse(opened, out dt)) openedAt = dt;
            // TableId is read only from the top level, without the nested-table fallback that
            // ParseSessionSummary applies.
            return new TableSessionDetail
            {
                Id = JsonHelper.GetString(s, "id"),
                TableId = JsonHelper.GetString(s, "tableId"),
                TableNumber = table != null ? JsonHelper.GetString(table, "number") : null,
                Status = JsonHelper.GetString(s, "status"),
                GuestCount = JsonHelper.GetInt(s, "guestCount") ?? 0,
                Subtotal = JsonHelper.GetDecimal(s, "subtotal"),
                Discount = JsonHelper.GetDecimal(s, "discount"),
                Total = JsonHelper.GetDecimal(s, "total"),
                WaiterName = JsonHelper.GetString(s, "waiterName"),
                SessionNumber = JsonHelper.GetString(s, "sessionNumber"),
                ComandaRound = JsonHelper.GetInt(s, "comandaRound") ?? 0,
                OpenedAt = openedAt,
                Items = items
            };
        }

        /// <summary>
        /// IsActive defaults to true when the key is absent.
        /// </summary>
        private static RestaurantTerminalInfo ParseTerminal(Dictionary<string, object> t)
        {
            return new RestaurantTerminalInfo
            {
                Id = JsonHelper.GetString(t, "id"),
                Name = JsonHelper.GetString(t, "name"),
                IsActive = JsonHelper.GetBool(t, "isActive") ?? true
            };
        }

        internal static CashRegisterSessionInfo ParseCashRegister(Dictionary<string, object> s)
        {
            var term = JsonHelper.GetObject(s, "terminal");
            DateTime opened;
            // A missing or unparseable openedAt falls back to the local current time, so OpenedAt
            // is never empty, unlike the nullable OpenedAt of session details.
            if (!DateTime.TryParse(JsonHelper.GetString(s, "openedAt"), out opened)) opened = DateTime.Now;
            // OpeningFloat and ExpectedCash default to 0, while CountedCash and Difference stay
            // nullable; the terminal name comes from the nested "terminal" object when present.
            return new CashRegisterSessionInfo
            {
                Id = JsonHelper.GetString(s, "id"),
                Status = JsonHelper.GetString(s, "status"),
                OpenedByName = JsonHelper.GetString(s, "openedByName"),
                OpeningFloat = JsonHelper.GetInt(s, "openingFloat") ?? 0,
                ExpectedCash = JsonHelper.GetInt(s, "expectedCash") ?? 0,
                CountedCash = JsonHelper.GetInt(s, "countedCash"),
                Difference = JsonHelper.GetInt(s, "difference"),
                OpenedAt = opened,
                Notes = JsonHelper.GetString(s, "notes"),
                TerminalName = term != null ? JsonHelper.GetString(term, "name") : null
            };
        }
    }
}
