/*
 * Runs table sessions, kitchen sends, payments and the cash register against the local store, and
 * hands every result back as a JSON string. Each mutating session or register operation follows
 * the same pattern. It reads rows through the store and checks them, writes the change, enqueues a
 * sync record carrying the original request body, then usually re-reads the store to build its
 * response. Those mutations go through HandleIdempotent, so a repeated clientMutationId returns
 * the saved response instead of running again. RecalcSession rebuilds totals from unpaid lines
 * after items are added or partially paid, and CloseSession uses ClosePreview to work out the cash
 * added to the open register.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Telrevio.Salon.Core;
using Telrevio.Salon.Core.Api;
using Telrevio.Salon.Core.Models;
using TaldeNex.Data;

namespace TaldeNex.Services
{
    /// <summary>Operaciones de piso y caja sobre SQLite + cola de sync.</summary>
    public sealed class LocalFloorService
    {
        /// <summary>
        /// The only state the service holds; every read, write and sync enqueue goes through it, so
        /// the service keeps no copies of rows between calls.
        /// </summary>
        private readonly LocalFloorStore _store;

        public LocalFloorService(LocalFloorStore store)
        {
            _store = store;
        }

        /// <summary>
        /// With a non-empty clientMutationId, the response stored for that restaurant and id is
        /// returned and execute is not called. Otherwise execute runs, and its response is stored
        /// under the id. A null or empty id disables caching, so the operation runs on every call.
        /// If execute throws, nothing is stored, and a retry with the same id runs again.
        /// </summary>
        public string HandleIdempotent(string restaurantId, string clientMutationId, Func<string> execute)
        {
            if (!String.IsNullOrEmpty(clientMutationId))
            {
                var cached = _store.GetIdempotentResponse(restaurantId, clientMutationId);
                // A stored empty string counts as no cached response, so execute runs again in
                // that case.
                if (!String.IsNullOrEmpty(cached))
                    return cached;
            }

            var response = execute();

            // Saving happens only after execute returned normally, so only successful responses
            // are replayed.
            if (!String.IsNullOrEmpty(clientMutationId))
                _store.SaveIdempotentResponse(restaurantId, clientMutationId, response);

            return response;
        }

        /// <summary>
        /// Wraps the store's active sessions as {sessions:[...]} without changing their shape.
        /// </summary>
        public string ListSessionsJson(string restaurantId)
        {
            var list = _store.ListActiveSessions(restaurantId);
            return JsonHelper.Serialize(new Dictionary<string, object> { { "sessions", list } });
        }

        public string GetSessionJson(string restaurantId, string sessionId)
        {
            // A session missing here answers {session:null}, so the router can fall back to the cloud.
            var session = _store.GetSessionDetail(restaurantId, sessionId);
            return JsonHelper.Serialize(new Dictionary<string, object> { { "session", session } });
        }

        /// <summary>
        /// Validates the table, inserts an OPEN session with zero totals, and marks the table
        /// OCCUPIED. It then queues OPEN_SESSION and returns {session:...} as read back from the
        /// store.
        /// </summary>
        public string OpenSession(string restaurantId, Dictionary<string, object> body)
        {
            var mutationId = JsonHelper.GetString(body, "clientMutationId");
            return HandleIdempotent(restaurantId, mutationId, () =>
            {
                var tableId = JsonHelper.GetString(body, "tableId");
                var table = _store.GetTable(restaurantId, tableId);
                if (table == null)
                    throw new InvalidOperationException("Mesa no encontrada");

                // A table row without a status is treated as AVAILABLE.
                var tableStatus = JsonHelper.GetString(table, "status") ?? "AVAILABLE";
                // AVAILABLE and CLEANING tables open directly. For any other status, a table that
                // already has an open session is rejected. OCCUPIED or BUSY with no open session
                // is reset to AVAILABLE and the opening continues. Any other status, for example
                // RESERVED, throws "Mesa no disponible".
                if (tableStatus != "AVAILABLE" && tableStatus != "CLEANING")
                {
                    if (_store.HasOpenSessionForTable(restaurantId, tableId))
                        throw new InvalidOperationException("Mesa no disponible");
                    if (tableStatus == "OCCUPIED" || tableStatus == "BUSY")
                        _store.SetTableStatus(restaurantId, tableId, "AVAILABLE");
                    else
                        throw new InvalidOperationException("Mesa no disponible");
                }

                // The GUID is the local session id. Its first 8 characters, uppercased, form the
                // visible number: an id starting "3f2a9c1e-" gives sessionNumber "L-3F2A9C1E".
                var localSessionId = Guid.NewGuid().ToString();
                var openedAt = DateTime.UtcNow.ToString("o");
                // guestCount defaults to 2 when the body omits it.
                var guestCount = JsonHelper.GetInt(body, "guestCount") ?? 2;
                var waiterName = JsonHelper.GetString(body, "waiterName");

                var sessionModel = new Dictionary<string, object>
                {
                    { "id", localSessionId },
                    { "tableId", tableId },
                    { "status", "OPEN" },
                    { "guestCount", guestCount },
                    { "waiterName", waiterName },
                    { "sessionNumber", "L-" + localSessionId.Substring(0, 8).ToUpperInvariant() },
                    { "subtotal", 0m },
                    { "discount", 0m },
                    { "total", 0m },
                    { "comandaRound", 0 },
                    { "openedAt", openedAt }
                };

                // The session row is inserted before the table becomes OCCUPIED. A failure in
                // InsertSession therefore leaves the table status untouched, except for an
                // OCCUPIED or BUSY reset already done above.
                _store.InsertSession(restaurantId, sessionModel);
                _store.SetTableStatus(restaurantId, tableId, "OCCUPIED");

                // The sync payload pairs the locally generated session id with the untouched
                // request body.
                _store.EnqueueSync("OPEN_SESSION", JsonHelper.Serialize(new Dictionary<string, object>
                {
                    { "localSessionId", localSessionId },
                    { "body", body }
                }));

                // Re-reading the detail returns the session in the store's shape, items list
                // included, rather than the dictionary built above.
                var detail = _store.GetSessionDetail(restaurantId, localSessionId);
                return JsonHelper.Serialize(new Dictionary<string, object> { { "session", detail } });
            });
        }

        /// <summary>
        /// Inserts one session line per dish in body.items, recalculates the session totals, queues
        /// ADD_ITEMS, and returns the refreshed session.
        /// </summary>
        public string AddItems(string restaurantId, string sessionId, Dictionary<string, object> body)
        {
            var mutationId = JsonHelper.GetString(body, "clientMutationId");
            return HandleIdempotent(restaurantId, mutationId, () =>
            {
                var session = _store.GetSessionDetail(restaurantId, sessionId);
                if (session == null)
                    throw new InvalidOperationException("Cuenta no encontrada");

                // Entries that are not JSON objects are skipped without error.
                var items = JsonHelper.GetList(body, "items");
                foreach (var raw in items)
                {
                    if (!(raw is Dictionary<string, object> line))
                        continue;
                    var dishId = JsonHelper.GetString(line, "dishId");
                    var dish = _store.GetDish(restaurantId, dishId);
                    // An unknown dish throws mid-loop. Lines from earlier entries in this call
                    // have already been passed to InsertSessionItem, while RecalcSession, the sync
                    // record and the cached response are all skipped.
                    if (dish == null)
                        throw new InvalidOperationException("Plato no encontrado: " + dishId);

                    // quantity defaults to 1.
                    var qty = JsonHelper.GetInt(line, "quantity") ?? 1;
                    // The unit price is the dish price plus every modifier's adjustment. Dish 120
                    // with modifiers +15 and -5 gives 130, and quantity 2 gives a line subtotal of
                    // 260.
                    var unitPrice = JsonHelper.GetDecimal(dish, "price");
                    var modifiers = ParseModifiers(line);
                    foreach (var mod in modifiers)
                        unitPrice += mod.PriceAdjustment;

                    // Only an explicit true sends the line straight to the kitchen; false or a
                    // missing flag leaves it PENDING for SendKitchen.
                    var sendNow = JsonHelper.GetBool(line, "sendToKitchen") == true;
                    var kitchenStatus = sendNow ? "SENT" : "PENDING";
                    string modifiersJson = null;
                    // modifiersJson stays null for a line without modifiers.
                    if (modifiers.Count > 0)
                    {
                        var modLines = new List<object>();
                        foreach (var mod in modifiers)
                        {
                            // The stored priceAdjustment is rounded to an int with the default
                            // banker's rounding (2.5 becomes 2, 3.5 becomes 4). The unit price
                            // above keeps the unrounded decimal.
                            modLines.Add(new Dictionary<string, object>
                            {
                                { "modifierId", mod.ModifierId },
                                { "name", mod.Name ?? String.Empty },
                                { "priceAdjustment", (int)Math.Round(mod.PriceAdjustment) }
                            });
                        }
                        modifiersJson = JsonHelper.Serialize(modLines);
                    }

                    _store.InsertSessionItem(sessionId, new Dictionary<string, object>
                    {
                        { "id", Guid.NewGuid().ToString() },
                        { "dishId", dishId },
                        { "name", JsonHelper.GetString(dish, "name") },
                        { "quantity", qty },
                        { "unitPrice", unitPrice },
                        { "subtotal", unitPrice * qty },
                        { "kitchenStatus", kitchenStatus },
                        { "modifiersJson", modifiersJson }
                    });
                }

                // Totals are recomputed once, after all lines are inserted, from every unpaid line
                // in the session.
                RecalcSession(sessionId);
                _store.EnqueueSync("ADD_ITEMS", JsonHelper.Serialize(new Dictionary<string, object>
                {
                    { "sessionId", sessionId },
                    { "body", body }
                }));

                var sess = _store.GetSessionDetail(restaurantId, sessionId);
                return JsonHelper.Serialize(new Dictionary<string, object> { { "session", sess } });
            });
        }

        /// <summary>
        /// Marks pending lines as SENT and advances the comanda round by one. It queues
        /// SEND_KITCHEN and returns the session plus its sessionNumber as orderNumber.
        /// </summary>
        public string SendKitchen(string restaurantId, string sessionId, Dictionary<string, object> body)
        {
            var mutationId = JsonHelper.GetString(body, "clientMutationId");
            return HandleIdempotent(restaurantId, mutationId, () =>
            {
                var session = _store.GetSessionDetail(restaurantId, sessionId);
                if (session == null)
                    throw new InvalidOperationException("Cuenta no encontrada");

                // Without itemIds the filter is null and every line is considered; with itemIds,
                // matching is case-insensitive.
                var filter = ParseItemIds(body);
                var items = JsonHelper.GetList(session, "items");
                // The round is the stored comandaRound plus one. It advances on every call, even
                // when no line changes status.
                var round = (JsonHelper.GetInt(session, "comandaRound") ?? 0) + 1;

                foreach (var it in items)
                {
                    if (!(it is Dictionary<string, object> line))
                        continue;
                    var itemId = JsonHelper.GetString(line, "id");
                    if (filter != null && !filter.Contains(itemId))
                        continue;
                    var status = JsonHelper.GetString(line, "kitchenStatus");
                    // Only lines still PENDING and not paid are sent; SENT, CANCELLED or paid
                    // lines are left as they are.
                    if (status != "PENDING" || !String.IsNullOrEmpty(JsonHelper.GetString(line, "paidInOrderId")))
                        continue;
                    _store.UpdateSessionItemKitchen(itemId, "SENT");
                }

                // The totals read before the loop are written back unchanged; this update exists
                // to store the new round.
                var subtotal = JsonHelper.GetDecimal(session, "subtotal");
                var discount = JsonHelper.GetDecimal(session, "discount");
                var total = JsonHelper.GetDecimal(session, "total");
                _store.UpdateSessionTotals(sessionId, subtotal, discount, total, round);

                _store.EnqueueSync("SEND_KITCHEN", JsonHelper.Serialize(new Dictionary<string, object>
                {
                    { "sessionId", sessionId },
                    { "body", body }
                }));

                var updated = _store.GetSessionDetail(restaurantId, sessionId);
                return JsonHelper.Serialize(new Dictionary<string, object>
                {
                    { "session", updated },
                    { "orderNumber", JsonHelper.GetString(updated, "sessionNumber") }
                });
            });
        }

        /// <summary>
        /// Charges the selected unpaid items, or the whole session without itemIds, under a fresh
        /// order id. It closes the session and frees the table once nothing unpaid remains.
        /// </summary>
        public string CloseSession(string restaurantId, string sessionId, Dictionary<string, object> body)
        {
            var mutationId = JsonHelper.GetString(body, "clientMutationId");
            return HandleIdempotent(restaurantId, mutationId, () =>
            {
                var session = _store.GetSessionDetail(restaurantId, sessionId);
                if (session == null)
                    throw new InvalidOperationException("Cuenta no encontrada");

                // Returns null when itemIds is missing or empty; the same value goes to
                // ClosePreview and MarkItemsPaid.
                var itemIds = ParseItemIdsFromBody(body);
                // A cash charge adds what is charged, after the payment-method discount, to the
                // open register's expected cash.
                var paymentMethod = JsonHelper.GetString(body, "paymentMethod");
                var cash = FloorPaymentDiscountHelper.NormalizePaymentMethod(paymentMethod) == "cash"
                    ? _store.GetOpenCashRegister(restaurantId) : null;
                if (cash != null)
                {
                    // The charged total comes from ClosePreview with the same item ids. It runs
                    // before MarkItemsPaid, so the selected lines still count as unpaid and are
                    // included.
                    var charged = JsonHelper.GetDecimal(JsonHelper.ParseObject(ClosePreview(restaurantId, sessionId, paymentMethod, itemIds)), "total");
                    // Expected cash is kept in whole units, rounding halves away from zero: a
                    // charge of 12.5 adds 13, and 12.4 adds 12.
                    _store.AddExpectedCash(JsonHelper.GetString(cash, "id"), (int)Math.Round(charged, MidpointRounding.AwayFromZero));
                }
                // The "N" format gives 32 hex digits without hyphens, used as the paidInOrderId
                // for every line paid in this call.
                var orderId = Guid.NewGuid().ToString("N");
                _store.MarkItemsPaid(sessionId, itemIds, orderId);

                // With unpaid lines left, the session stays open and its totals are rebuilt from
                // those lines. With none left, the session row is closed and the table becomes
                // AVAILABLE.
                var remaining = _store.CountUnpaidItems(sessionId);
                var tableId = JsonHelper.GetString(session, "tableId");
                if (remaining == 0)
                {
                    _store.CloseSessionRow(sessionId);
                    if (!String.IsNullOrEmpty(tableId))
                        _store.SetTableStatus(restaurantId, tableId, "AVAILABLE");
                }
                else
                {
                    RecalcSession(sessionId);
                }

                _store.EnqueueSync("CLOSE_SESSION", JsonHelper.Serialize(new Dictionary<string, object>
                {
                    { "sessionId", sessionId },
                    { "body", body }
                }));

                // partial tells the caller the session remains open with unpaid items.
                return JsonHelper.Serialize(new Dictionary<string, object>
                {
                    { "ok", true },
                    { "partial", remaining > 0 }
                });
            });
        }

        /// <summary>
        /// Read-only, not idempotency-wrapped. It splits the unpaid, non-cancelled lines into
        /// selected and remaining, applies the restaurant's payment-method discount to the selected
        /// subtotal only, and reports both sides.
        /// </summary>
        public string ClosePreview(
            string restaurantId,
            string sessionId,
            string paymentMethod,
            IList<string> itemIds)
        {
            var session = _store.GetSessionDetail(restaurantId, sessionId);
            if (session == null)
                throw new InvalidOperationException("Cuenta no encontrada");

            // A null or empty itemIds list selects every eligible line.
            var filter = itemIds != null && itemIds.Count > 0
                ? new HashSet<string>(itemIds, StringComparer.OrdinalIgnoreCase)
                : null;

            decimal previewSubtotal = 0;
            var previewItemCount = 0;
            var pendingKitchenCount = 0;
            decimal remainingSubtotal = 0;
            var remainingItemCount = 0;

            var items = JsonHelper.GetList(session, "items");
            foreach (var raw in items)
            {
                if (!(raw is Dictionary<string, object> item))
                    continue;
                // Paid and CANCELLED lines are counted on neither side.
                if (!String.IsNullOrEmpty(JsonHelper.GetString(item, "paidInOrderId")))
                    continue;
                if (String.Equals(
                        JsonHelper.GetString(item, "kitchenStatus"),
                        "CANCELLED",
                        StringComparison.OrdinalIgnoreCase))
                    continue;

                var itemId = JsonHelper.GetString(item, "id");
                var lineSubtotal = JsonHelper.GetDecimal(item, "subtotal");
                var selected = filter == null || filter.Contains(itemId);

                if (selected)
                {
                    previewSubtotal += lineSubtotal;
                    previewItemCount++;
                    // pendingKitchenCount counts selected lines never sent to the kitchen, matched
                    // case-insensitively.
                    if (String.Equals(
                            JsonHelper.GetString(item, "kitchenStatus"),
                            "PENDING",
                            StringComparison.OrdinalIgnoreCase))
                    {
                        pendingKitchenCount++;
                    }
                }
                else
                {
                    remainingSubtotal += lineSubtotal;
                    remainingItemCount++;
                }
            }

            // Business rules come from the store's JSON on each call, so a change in the rules
            // affects the next preview.
            var rules = FloorPaymentDiscountHelper.ParseBusinessRulesJson(
                _store.GetBusinessRulesJson(restaurantId));
            var payment = FloorPaymentDiscountHelper.Apply(
                previewSubtotal,
                rules,
                paymentMethod);

            return JsonHelper.Serialize(new Dictionary<string, object>
            {
                { "subtotal", payment.Subtotal },
                { "paymentMethodDiscount", payment.PaymentMethodDiscount },
                { "discountPercent", payment.DiscountPercent },
                { "total", payment.Total },
                { "paymentMethod", FloorPaymentDiscountHelper.NormalizePaymentMethod(paymentMethod ?? "cash") },
                { "itemCount", previewItemCount },
                { "pendingKitchenCount", pendingKitchenCount },
                { "partial", filter != null && remainingItemCount > 0 },
                { "remainingItemCount", remainingItemCount },
                { "remainingSubtotal", remainingSubtotal }
            });
        }

        /// <summary>
        /// Closes the session without marking items paid or touching the cash register, then frees
        /// the table. It queues VOID_SESSION and returns {ok:true}.
        /// </summary>
        public string VoidSession(string restaurantId, string sessionId, Dictionary<string, object> body)
        {
            var mutationId = JsonHelper.GetString(body, "clientMutationId");
            return HandleIdempotent(restaurantId, mutationId, () =>
            {
                var session = _store.GetSessionDetail(restaurantId, sessionId);
                if (session == null)
                    throw new InvalidOperationException("Cuenta no encontrada");

                var tableId = JsonHelper.GetString(session, "tableId");
                // markTableCleaning defaults to true, which leaves the table CLEANING; false makes
                // it AVAILABLE.
                var markCleaning = JsonHelper.GetBool(body, "markTableCleaning") ?? true;
                _store.CloseSessionRow(sessionId);
                if (!String.IsNullOrEmpty(tableId))
                    _store.SetTableStatus(restaurantId, tableId, markCleaning ? "CLEANING" : "AVAILABLE");

                _store.EnqueueSync("VOID_SESSION", JsonHelper.Serialize(new Dictionary<string, object>
                {
                    { "sessionId", sessionId },
                    { "body", body }
                }));

                return JsonHelper.Serialize(new Dictionary<string, object> { { "ok", true } });
            });
        }

        /// <summary>
        /// Returns {session:null} when no register is open.
        /// </summary>
        public string GetCashRegisterJson(string restaurantId)
        {
            var session = _store.GetOpenCashRegister(restaurantId);
            return JsonHelper.Serialize(new Dictionary<string, object> { { "session", session } });
        }

        /// <summary>
        /// Opens the restaurant's only open register; a second open attempt throws while one is
        /// open.
        /// </summary>
        public string OpenCashRegister(string restaurantId, Dictionary<string, object> body, string openedByName)
        {
            var mutationId = JsonHelper.GetString(body, "clientMutationId");
            return HandleIdempotent(restaurantId, mutationId, () =>
            {
                if (_store.GetOpenCashRegister(restaurantId) != null)
                    throw new InvalidOperationException("Ya hay una caja abierta");

                // openingFloat is an int defaulting to 0. expectedCash starts equal to it, and
                // CloseSession adds cash charges to it.
                var openingFloat = JsonHelper.GetInt(body, "openingFloat") ?? 0;
                var terminalId = JsonHelper.GetString(body, "terminalId");
                var localId = Guid.NewGuid().ToString();

                var row = new Dictionary<string, object>
                {
                    { "id", localId },
                    { "status", "OPEN" },
                    { "openedByName", openedByName ?? "Local" },
                    { "openingFloat", openingFloat },
                    { "expectedCash", openingFloat },
                    { "openedAt", DateTime.UtcNow.ToString("o") },
                    { "terminalId", terminalId },
                    { "terminalName", _store.GetTerminalName(terminalId) }
                };

                _store.InsertCashRegister(restaurantId, row);
                _store.EnqueueSync("OPEN_CASH_REGISTER", JsonHelper.Serialize(new Dictionary<string, object>
                {
                    { "localCashSessionId", localId },
                    { "body", body }
                }));

                var cash = _store.GetOpenCashRegister(restaurantId);
                return JsonHelper.Serialize(new Dictionary<string, object> { { "session", cash } });
            });
        }

        /// <summary>
        /// Closes the open register with the counted cash and returns the closed row plus an
        /// expected, counted and difference summary.
        /// </summary>
        public string CloseCashRegister(string restaurantId, Dictionary<string, object> body)
        {
            var mutationId = JsonHelper.GetString(body, "clientMutationId");
            return HandleIdempotent(restaurantId, mutationId, () =>
            {
                var open = _store.GetOpenCashRegister(restaurantId);
                if (open == null)
                    throw new InvalidOperationException("No hay caja abierta");

                // countedCash defaults to 0 when omitted.
                var countedCash = JsonHelper.GetInt(body, "countedCash") ?? 0;
                var expectedCash = JsonHelper.GetInt(open, "expectedCash") ?? 0;
                var notes = JsonHelper.GetString(body, "notes");
                var id = JsonHelper.GetString(open, "id");

                _store.CloseCashRegisterRow(id, countedCash, expectedCash, notes);
                // This sync payload carries only the request body, without the local register id.
                _store.EnqueueSync("CLOSE_CASH_REGISTER", JsonHelper.Serialize(new Dictionary<string, object>
                {
                    { "body", body }
                }));

                // difference is counted minus expected: expected 1500 and counted 1450 give -50.
                var difference = countedCash - expectedCash;
                // The row as just closed, not as it was read while still open.
                open["status"] = "CLOSED";
                open["countedCash"] = countedCash;
                open["difference"] = difference;
                open["notes"] = notes;
                return JsonHelper.Serialize(new Dictionary<string, object>
                {
                    { "session", open },
                    { "summary", new Dictionary<string, object>
                        {
                            { "expectedCash", expectedCash },
                            { "countedCash", countedCash },
                            { "difference", difference }
                        }
                    }
                });
            });
        }

        public string ListTerminalsJson(string restaurantId)
        {
            var list = _store.ListTerminals(restaurantId);
            return JsonHelper.Serialize(new Dictionary<string, object> { { "terminals", list } });
        }

        /// <summary>
        /// Not idempotency-wrapped and not queued for sync; every call makes a new GUID terminal.
        /// name defaults to "PC", and the response is built from these inputs rather than read
        /// back.
        /// </summary>
        public string CreateTerminal(string restaurantId, Dictionary<string, object> body)
        {
            var id = Guid.NewGuid().ToString();
            var name = JsonHelper.GetString(body, "name") ?? "PC";
            _store.UpsertTerminal(restaurantId, id, name);
            return JsonHelper.Serialize(new Dictionary<string, object>
            {
                {
                    "terminal", new Dictionary<string, object>
                    {
                        { "id", id },
                        { "name", name },
                        { "isActive", true }
                    }
                }
            });
        }

        /// <summary>
        /// The ping goes by terminal id alone. The response then searches only this restaurant's
        /// terminals, so an id not listed there returns {terminal:null}.
        /// </summary>
        public string PingTerminal(string restaurantId, string terminalId)
        {
            _store.PingTerminal(terminalId);
            var terminals = _store.ListTerminals(restaurantId);
            var found = terminals.FirstOrDefault(t => JsonHelper.GetString(t, "id") == terminalId);
            return JsonHelper.Serialize(new Dictionary<string, object> { { "terminal", found } });
        }

        public string ListTablesJson(string restaurantId)
        {
            // Areas come from the store with their tables; only this wrapper is added here.
            var areas = _store.ListAreasWithTables(restaurantId);
            return JsonHelper.Serialize(new Dictionary<string, object> { { "areas", areas } });
        }

        public string ListMenuJson(string restaurantId)
        {
            // Categories are wrapped as {categories:[...]}, the same shape reused inside the
            // bootstrap menu.
            var categories = _store.ListMenuCategories(restaurantId);
            return JsonHelper.Serialize(new Dictionary<string, object> { { "categories", categories } });
        }

        /// <summary>
        /// Primer sync / recuperación caja-kiosco: áreas y mesas, sesiones abiertas, caja y menú.
        /// </summary>
        public string GetDesktopBootstrapJson(string restaurantId, int ordersLimit)
        {
            var areas = _store.ListAreasWithTables(restaurantId);
            // Bootstrap sessions come from a separate store query from the one ListSessionsJson
            // uses.
            var sessions = _store.ListActiveSessionsForBootstrap(restaurantId);
            var cash = _store.GetOpenCashRegister(restaurantId);
            var categories = _store.ListMenuCategories(restaurantId);

            // cashRegister and menu are nested in the same shapes as GetCashRegisterJson and
            // ListMenuJson responses.
            return JsonHelper.Serialize(new Dictionary<string, object>
            {
                { "generatedAt", DateTime.UtcNow.ToString("o") },
                { "areas", areas },
                { "sessions", sessions },
                { "cashRegister", new Dictionary<string, object> { { "session", cash } } },
                { "menu", new Dictionary<string, object> { { "categories", categories } } },
                { "orders", new List<object>() }
            });
        }

        /// <summary>
        /// Looks the session up by id alone and does nothing if it is missing. The subtotal sums
        /// every line without a paidInOrderId, the total is that subtotal minus the stored
        /// discount, and the round is kept. Unpaid lines of 260 and 90 with discount 0 give
        /// subtotal and total 350.
        /// </summary>
        private void RecalcSession(string sessionId)
        {
            var detail = _store.GetSessionDetailById(sessionId);
            if (detail == null)
                return;
            var items = JsonHelper.GetList(detail, "items");
            decimal subtotal = 0;
            foreach (var it in items)
            {
                if (!(it is Dictionary<string, object> line))
                    continue;
                if (!String.IsNullOrEmpty(JsonHelper.GetString(line, "paidInOrderId")))
                    continue;
                subtotal += JsonHelper.GetDecimal(line, "subtotal");
            }
            var discount = JsonHelper.GetDecimal(detail, "discount");
            _store.UpdateSessionTotals(sessionId, subtotal, discount, subtotal - discount, JsonHelper.GetInt(detail, "comandaRound") ?? 0);
        }

        /// <summary>
        /// Returns null when itemIds is missing or empty, otherwise a case-insensitive set used for
        /// membership checks in SendKitchen.
        /// </summary>
        private static HashSet<String> ParseItemIds(Dictionary<string, object> body)
        {
            var raw = JsonHelper.GetList(body, "itemIds");
            if (raw.Count == 0)
                return null;
            return new HashSet<string>(raw.Select(i => Convert.ToString(i)), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Same ids as a plain ordered list, with no case folding or de-duplication, passed on to
        /// ClosePreview and MarkItemsPaid.
        /// </summary>
        private static IList<string> ParseItemIdsFromBody(Dictionary<string, object> body)
        {
            var raw = JsonHelper.GetList(body, "itemIds");
            if (raw.Count == 0)
                return null;
            return raw.Select(i => Convert.ToString(i)).ToList();
        }

        /// <summary>
        /// Collects each object entry of the line's modifiers; non-object entries are skipped.
        /// </summary>
        private static List<SessionItemModifierInfo> ParseModifiers(Dictionary<string, object> item)
        {
            var list = new List<SessionItemModifierInfo>();
            foreach (var raw in JsonHelper.GetList(item, "modifiers"))
            {
                if (!(raw is Dictionary<string, object> line))
                    continue;
                list.Add(new SessionItemModifierInfo
                {
                    ModifierId = JsonHelper.GetString(line, "modifierId"),
                    Name = JsonHelper.GetString(line, "name"),
                    PriceAdjustment = JsonHelper.GetDecimal(line, "priceAdjustment")
                });
            }
            return list;
        }

        /// <summary>
        /// Builds the restaurant block from settings keyed "restaurant_name:" and
        /// "restaurant_logo:" plus the restaurant id. businessRules is the parsed rules object, or
        /// null when the stored JSON is empty or fails to parse.
        /// </summary>
        public string GetRestaurantJson(string restaurantId)
        {
            object businessRules = null;
            var rulesJson = _store.GetBusinessRulesJson(restaurantId);
            if (!String.IsNullOrEmpty(rulesJson))
            {
                try
                {
                    businessRules = JsonHelper.ParseObject(rulesJson);
                }
                catch
                {
                    businessRules = null;
                }
            }

            return JsonHelper.Serialize(new Dictionary<string, object>
            {
                {
                    "restaurant",
                    new Dictionary<string, object>
                    {
                        { "id", restaurantId },
                        { "name", _store.GetSetting("restaurant_name:" + restaurantId) },
                        { "logoUrl", _store.GetSetting("restaurant_logo:" + restaurantId) },
                        { "businessRules", businessRules }
                    }
                }
            });
        }
    }
}
