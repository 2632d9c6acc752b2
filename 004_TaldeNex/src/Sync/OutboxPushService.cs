/*
 * Replays queued offline floor and cash-register operations against the cloud floor API, one
 * outbox entry at a time. PushPending walks the pending list once, and PushPrerequisitesForSession
 * repeatedly picks the next non-close entry tied to one local session. Both mark an entry syncing,
 * parse its JSON payload, dispatch it through ApplyEntry, and then record it in LocalFloorStore as
 * completed, failed or back to pending. Local session, cash-register and terminal ids are
 * translated to cloud ids through the store's sync-id mapping. A session with no cloud id yet
 * raises DeferredSyncException, which stops the pass, and certain server error texts make a failed
 * entry count as completed.
 */
using System;
using System.Collections.Generic;
using Telrevio.Salon.Core.Api;
using Telrevio.Salon.Core.Models;
using Telrevio.Salon.Core.Offline;
using TaldeNex.Data;

namespace TaldeNex.Sync
{
    /// <summary>
    /// Aplica operaciones pendientes del outbox contra Telrevio cloud usando floor API (session-centric).
    /// </summary>
    public sealed class OutboxPushService
    {
        /// <summary>Motivo devuelto a la caja cuando la mesa aún no está abierta en la nube.</summary>
        public const string DeferredMessage = "Esperando sincronización de apertura de mesa";

        /// <summary>
        /// Shared by both push paths: every state change of an outbox entry and every
        /// local-to-cloud id lookup or mapping goes through this store.
        /// </summary>
        private readonly LocalFloorStore _store;

        public OutboxPushService(LocalFloorStore store)
        {
            _store = store;
        }

        /// <summary>Intenta subir cambios pendientes. Retorna conteo procesado correctamente.</summary>
        public SyncPushResult PushPending(TelrevioApiClient client, string restaurantId)
        {
            // Processed adds up repaired entries, entries skipped as stale, entries applied, and
            // every entry completed by a session-wide completion in the catch block below.
            var result = new SyncPushResult();
            // The stale-syncing reset runs before the pending list is read, so its effect is
            // visible in that list.
            _store.ResetStaleSyncingOutbox();
            // Whatever the repair step reports is counted as processed before any entry is sent.
            result.Processed += _store.RepairSessionNotOpenOutboxFailures();

            // The list is read once, but entries in it can change during the loop, because a
            // session-wide completion may finish later entries of the same session.
            var entries = _store.ListPendingOutbox();
            foreach (var entry in entries)
            {
                // An entry in the list may already have been completed earlier in this same loop,
                // so it is checked again before it is marked or sent.
                if (!_store.IsOutboxEntryActive(entry.Id))
                    continue;

                _store.MarkOutboxSyncing(entry.Id);
                var payload = JsonHelper.ParseObject(entry.PayloadJson);
                // The session reference is read outside the try so both catch blocks can use it;
                // "sessionId" is preferred and "localSessionId" is the fallback.
                string payloadSessionId = GetPayloadSessionId(payload);
                try
                {
                    // ADD_ITEMS or SEND_KITCHEN aimed at a session that is closed or absent
                    // locally is completed without calling the cloud and still counts as
                    // processed.
                    if (ShouldSkipStaleSessionMutation(entry.EntityType, payloadSessionId))
                    {
                        _store.MarkOutboxCompleted(entry.Id);
                        result.Processed++;
                        continue;
                    }

                    ApplyEntry(client, restaurantId, entry, payload);
                    _store.MarkOutboxCompleted(entry.Id);
                    result.Processed++;
                }
                catch (DeferredSyncException)
                {
                    // A deferred entry goes back to pending and the loop stops, so no later entry
                    // in the list is applied ahead of it during this pass.
                    _store.ResetOutboxToPending(entry.Id);
                    result.Deferred++;
                    result.LastError = DeferredMessage;
                    break;
                }
                catch (Exception ex)
                {
                    // When the server says the account is not open, every pending entry of that
                    // session is completed at once; if that finishes none (no session id, or a
                    // count of 0), only this entry is completed. For example, a session-wide
                    // completion of 3 entries adds 3 to Processed, not 4.
                    if (ShouldCompleteDespiteSessionNotOpen(entry.EntityType, payloadSessionId, ex))
                    {
                        int purged = 0;
                        if (!string.IsNullOrEmpty(payloadSessionId))
                            purged = _store.CompletePendingSessionOutbox(payloadSessionId);

                        if (purged <= 0)
                            _store.MarkOutboxCompleted(entry.Id);

                        result.Processed += purged > 0 ? purged : 1;
                        continue;
                    }

                    // Some cash-register errors mean the cloud is already in the state the entry
                    // asked for, so the entry is completed instead of failed.
                    if (ShouldCompleteDespiteCashSyncError(entry.EntityType, restaurantId, ex))
                    {
                        _store.MarkOutboxCompleted(entry.Id);
                        result.Processed++;
                        continue;
                    }

                    // Any other error marks the entry failed with the extracted message, and the
                    // loop moves on to the next entry instead of stopping.
                    string detail = ExtractSyncErrorMessage(ex);
                    _store.MarkOutboxFailed(entry.Id, detail);
                    result.Failed++;
                    result.LastError = detail;
                }
            }

            // Completed entries, including those finished in the catch blocks, are purged once
            // after the whole loop.
            _store.PurgeCompletedOutbox();
            return result;
        }

        /// <summary>
        /// Pushes pending outbox entries that reference this session, except CLOSE_SESSION.
        /// </summary>
        public void PushPrerequisitesForSession(TelrevioApiClient client, string restaurantId, string localSessionId)
        {
            // A missing client, restaurant id or session id makes the call do nothing, not even
            // the stale reset.
            if (client == null || string.IsNullOrEmpty(restaurantId) || string.IsNullOrEmpty(localSessionId))
                return;

            _store.ResetStaleSyncingOutbox();

            // The pending list is read again on each turn, because each applied or completed entry
            // changes which entries remain; the loop ends when no entry matches, on a deferral, or
            // on the first hard failure.
            while (true)
            {
                var entry = FindNextPrerequisiteEntry(localSessionId);
                if (entry == null)
                    break;

                if (!_store.IsOutboxEntryActive(entry.Id))
                    continue;

                _store.MarkOutboxSyncing(entry.Id);
                var payload = JsonHelper.ParseObject(entry.PayloadJson);
                string payloadSessionId = GetPayloadSessionId(payload);
                try
                {
                    // The same stale-session skip as in PushPending applies here, but no counters
                    // are kept on this path.
                    if (ShouldSkipStaleSessionMutation(entry.EntityType, payloadSessionId))
                    {
                        _store.MarkOutboxCompleted(entry.Id);
                        continue;
                    }

                    ApplyEntry(client, restaurantId, entry, payload);
                    _store.MarkOutboxCompleted(entry.Id);
                }
                catch (DeferredSyncException)
                {
                    _store.ResetOutboxToPending(entry.Id);
                    // A deferral stops the whole prerequisite push, leaving the remaining entries
                    // pending.
                    break;
                }
                catch (Exception ex)
                {
                    // The session-not-open completion works as in PushPending, completing the
                    // entries of the whole session when it can.
                    if (ShouldCompleteDespiteSessionNotOpen(entry.EntityType, payloadSessionId, ex))
                    {
                        int purged = 0;
                        if (!string.IsNullOrEmpty(payloadSessionId))
                            purged = _store.CompletePendingSessionOutbox(payloadSessionId);

                        if (purged <= 0)
                            _store.MarkOutboxCompleted(entry.Id);
                        continue;
                    }

                    // Unlike PushPending, the first hard failure ends the loop, and the caller
                    // gets no result or error back.
                    _store.MarkOutboxFailed(entry.Id, ExtractSyncErrorMessage(ex));
                    break;
                }
            }

            _store.PurgeCompletedOutbox();
        }

        /// <summary>
        /// Returns the first pending entry, in the store's list order, whose payload refers to the
        /// given session, or null when none does. CLOSE_SESSION entries are never returned,
        /// whatever their session, and every payload is parsed again on each call.
        /// </summary>
        private OutboxEntry FindNextPrerequisiteEntry(string localSessionId)
        {
            foreach (var entry in _store.ListPendingOutbox())
            {
                if (string.Equals(entry.EntityType, "CLOSE_SESSION", StringComparison.OrdinalIgnoreCase))
                    continue;

                var payload = JsonHelper.ParseObject(entry.PayloadJson);
                string sessionRef = GetPayloadSessionId(payload);
                if (ReferencesLocalSession(sessionRef, localSessionId))
                    return entry;
            }

            return null;
        }

        /// <summary>
        /// A payload reference matches when it equals the local session id, or the cloud id mapped
        /// to it, ignoring case. For example, if local "L1" is mapped to cloud "C9", both "L1" and
        /// "C9" match, but "C8" does not.
        /// </summary>
        private bool ReferencesLocalSession(string sessionRef, string localSessionId)
        {
            if (string.IsNullOrEmpty(sessionRef) || string.IsNullOrEmpty(localSessionId))
                return false;
            if (string.Equals(sessionRef, localSessionId, StringComparison.OrdinalIgnoreCase))
                return true;

            string syncId = _store.ResolveSyncId(localSessionId);
            return !string.IsNullOrEmpty(syncId) &&
                   string.Equals(sessionRef, syncId, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Dispatches on the entry's type. A type that matches no case does nothing here, so the
        /// caller then marks that entry completed.
        /// </summary>
        private void ApplyEntry(TelrevioApiClient client, string restaurantId, OutboxEntry entry, Dictionary<string, object> payload)
        {
            // A new FloorApi is built for each entry, bound to the given client and restaurant.
            var floor = new FloorApi(client, restaurantId);

            switch (entry.EntityType)
            {
                case "OPEN_SESSION":
                    var body = GetBody(payload);
                    string localSessionId = JsonHelper.GetString(payload, "localSessionId");
                    // If the local session already has a cloud id, the open is skipped, so
                    // replaying the entry does not open a second cloud session.
                    if (!string.IsNullOrEmpty(localSessionId) &&
                        !string.IsNullOrEmpty(_store.ResolveSyncId(localSessionId)))
                        break;

                    // guestCount defaults to 2 when the body lacks it.
                    var session = floor.OpenSession(
                        JsonHelper.GetString(body, "tableId"),
                        JsonHelper.GetInt(body, "guestCount") ?? 2,
                        JsonHelper.GetString(body, "waiterName"),
                        JsonHelper.GetString(body, "clientMutationId"));

                    // Recording the mapping lets later ADD_ITEMS, SEND_KITCHEN, CLOSE_SESSION and
                    // VOID_SESSION entries resolve this session and stop deferring.
                    if (!string.IsNullOrEmpty(localSessionId) && session != null)
                        _store.MapSyncId(localSessionId, session.Id, "session");
                    break;

                case "ADD_ITEMS":
                    string addSessionId = ResolveSessionId(JsonHelper.GetString(payload, "sessionId"));
                    // No cloud id yet means the session's OPEN_SESSION has not been applied, so
                    // the entry is deferred instead of failed.
                    if (addSessionId == null)
                        throw new DeferredSyncException();

                    PushAddItems(floor, addSessionId, GetBody(payload));
                    break;

                case "SEND_KITCHEN":
                    string kitchenRef = JsonHelper.GetString(payload, "sessionId");
                    string kitchenSessionId = ResolveSessionId(kitchenRef);
                    if (kitchenSessionId == null)
                        throw new DeferredSyncException();

                    var kitchenBody = GetBody(payload);
                    // Local item ids are translated to the cloud's, as for a partial close.
                    IList<string> localKitchenIds = ParseItemIdList(kitchenBody);
                    // ParseItemIdList returns null when the body lists no ids; in that case the
                    // check below lets a null list go through.
                    IList<string> kitchenItemIds = CloudSessionItemMapper.ResolveCloudItemIds(
                        _store, floor, restaurantId, kitchenRef, kitchenSessionId, localKitchenIds, true);
                    // If specific local ids were given but none could be mapped, the entry fails,
                    // so the request is not sent with a null list in place of those ids.
                    if (localKitchenIds != null && kitchenItemIds == null)
                        throw new InvalidOperationException("No se pudieron asociar los ítems enviados a cocina con la nube");
                    floor.SendToKitchen(kitchenSessionId, kitchenItemIds, JsonHelper.GetString(kitchenBody, "clientMutationId"));
                    break;

                case "CLOSE_SESSION":
                    string closeRef = JsonHelper.GetString(payload, "sessionId");
                    string closeSessionId = ResolveSessionId(closeRef);
                    if (closeSessionId == null)
                        throw new DeferredSyncException();

                    var closeBody = GetBody(payload);
                    // Payment method and fiscal document type fall back to "cash" and
                    // "INTERNAL_TICKET" when absent.
                    var closeReq = BuildCloseRequest(closeBody);
                    // Local item ids in the close request are translated to the cloud's item ids
                    // for the session before the close is sent. A partial close whose ids cannot
                    // all be mapped fails instead of going out as a full close (null ItemIds).
                    var cloudItemIds = CloudSessionItemMapper.ResolveCloudItemIds(
                        _store, floor, restaurantId, closeRef, closeSessionId, closeReq.ItemIds);
                    // For example, 3 local ids that map to only 2 cloud ids fail the entry instead
                    // of sending a partial close with fewer items.
                    if (closeReq.ItemIds != null && (cloudItemIds == null || cloudItemIds.Count != closeReq.ItemIds.Count))
                        throw new InvalidOperationException("No se pudieron asociar los ítems del cierre parcial con la nube");
                    closeReq.ItemIds = cloudItemIds;
                    floor.CloseSessionForCloudSync(closeSessionId, closeReq,
                        JsonHelper.GetString(closeBody, "clientMutationId"));
                    break;

                case "VOID_SESSION":
                    string voidSessionId = ResolveSessionId(JsonHelper.GetString(payload, "sessionId"));
                    if (voidSessionId == null)
                        throw new DeferredSyncException();

                    var voidBody = GetBody(payload);
                    // markTableCleaning defaults to true when the body does not say.
                    floor.VoidSession(
                        voidSessionId,
                        JsonHelper.GetString(voidBody, "reason"),
                        JsonHelper.GetBool(voidBody, "markTableCleaning") ?? true,
                        JsonHelper.GetString(voidBody, "clientMutationId"));
                    break;

                case "OPEN_CASH_REGISTER":
                    var cashBody = GetBody(payload);
                    string localCashId = JsonHelper.GetString(payload, "localCashSessionId");
                    // As with OPEN_SESSION, a local cash session that already has a cloud id is
                    // not opened a second time.
                    if (!string.IsNullOrEmpty(localCashId) &&
                        !string.IsNullOrEmpty(_store.ResolveSyncId(localCashId)))
                        break;

                    // The terminal is translated to a cloud id, which may be null when it cannot
                    // be found or created.
                    string cloudTerminalId = ResolveCloudTerminalId(
                        floor,
                        JsonHelper.GetString(cashBody, "terminalId"));
                    // openingFloat defaults to 0 when absent.
                    var cash = floor.OpenCashRegister(
                        JsonHelper.GetInt(cashBody, "openingFloat") ?? 0,
                        cloudTerminalId,
                        JsonHelper.GetString(cashBody, "notes"),
                        JsonHelper.GetString(cashBody, "clientMutationId"));

                    // The mapping is stored under the "cash_register" kind so the local cash
                    // session resolves on later replays.
                    if (!string.IsNullOrEmpty(localCashId) && cash != null)
                        _store.MapSyncId(localCashId, cash.Id, "cash_register");
                    break;

                case "CLOSE_CASH_REGISTER":
                    var closeCashBody = GetBody(payload);
                    // The close carries no session or cash-register id; countedCash defaults to 0
                    // when absent.
                    floor.CloseCashRegister(
                        JsonHelper.GetInt(closeCashBody, "countedCash") ?? 0,
                        JsonHelper.GetString(closeCashBody, "notes"),
                        JsonHelper.GetString(closeCashBody, "clientMutationId"));
                    break;
            }
        }

        /// <summary>
        /// Builds the batch from the body's "items" list and skips any element that is not a JSON
        /// object. Quantity defaults to 1 and sendToKitchen to false. An empty batch sends nothing,
        /// and the caller still marks the entry completed.
        /// </summary>
        private void PushAddItems(FloorApi floor, string sessionId, Dictionary<string, object> body)
        {
            var items = new List<SalonOfflineAddItemPayload>();
            var rawItems = JsonHelper.GetList(body, "items");
            foreach (var raw in rawItems)
            {
                if (!(raw is Dictionary<string, object>))
                    continue;

                var item = (Dictionary<string, object>)raw;
                items.Add(new SalonOfflineAddItemPayload
                {
                    DishId = JsonHelper.GetString(item, "dishId"),
                    Quantity = JsonHelper.GetInt(item, "quantity") ?? 1,
                    SendToKitchen = JsonHelper.GetBool(item, "sendToKitchen") ?? false,
                    Modifiers = ParseModifiers(item)
                });
            }

            if (items.Count == 0)
                return;

            floor.AddItemsBatch(
                sessionId,
                items,
                JsonHelper.GetString(body, "clientMutationId"));
        }

        /// <summary>
        /// Collects only the elements that are objects and returns null rather than an empty list
        /// when there are none.
        /// </summary>
        private static IList<SessionItemModifierInfo> ParseModifiers(Dictionary<string, object> item)
        {
            var modifiers = new List<SessionItemModifierInfo>();
            var list = JsonHelper.GetList(item, "modifiers");
            foreach (var mod in list)
            {
                if (mod is Dictionary<string, object> m)
                {
                    modifiers.Add(new SessionItemModifierInfo
                    {
                        ModifierId = JsonHelper.GetString(m, "modifierId"),
                        Name = JsonHelper.GetString(m, "name"),
                        PriceAdjustment = JsonHelper.GetDecimal(m, "priceAdjustment")
                    });
                }
            }

            return modifiers.Count > 0 ? modifiers : null;
        }

        /// <summary>
        /// A null result means the session has no cloud id yet, which every caller turns into a
        /// deferral.
        /// </summary>
        private string ResolveSessionId(string localSessionId)
        {
            return _store.TryResolveCloudSessionId(localSessionId);
        }

        /// <summary>
        /// Tries, in order: an existing mapping, a cloud terminal with the same id as a locally
        /// known terminal, a cloud terminal with the same name, and finally a newly created
        /// terminal. Each match is stored as a "terminal" mapping, so the next call returns at the
        /// first step. Null comes back when there is no local id, no local name, or no match.
        /// </summary>
        private string ResolveCloudTerminalId(FloorApi floor, string localTerminalId)
        {
            if (string.IsNullOrEmpty(localTerminalId))
                return null;

            string syncId = _store.ResolveSyncId(localTerminalId);
            if (!string.IsNullOrEmpty(syncId))
                return syncId;

            // A local terminal whose id is also a cloud terminal id is mapped to itself.
            if (_store.TerminalExists(localTerminalId))
            {
                foreach (var terminal in floor.ListTerminals())
                {
                    if (terminal != null &&
                        string.Equals(terminal.Id, localTerminalId, StringComparison.OrdinalIgnoreCase))
                    {
                        _store.MapSyncId(localTerminalId, terminal.Id, "terminal");
                        return terminal.Id;
                    }
                }
            }

            // Name matching ignores case, so a local "Caja 1" matches a cloud "caja 1".
            string terminalName = _store.GetTerminalName(localTerminalId);
            if (string.IsNullOrEmpty(terminalName))
                return null;

            foreach (var terminal in floor.ListTerminals())
            {
                if (terminal != null &&
                    string.Equals(terminal.Name, terminalName, StringComparison.OrdinalIgnoreCase))
                {
                    _store.MapSyncId(localTerminalId, terminal.Id, "terminal");
                    return terminal.Id;
                }
            }

            try
            {
                var created = floor.CreateTerminal(terminalName);
                // A created terminal without an id is not mapped, and the method then returns
                // null.
                if (created != null && !string.IsNullOrEmpty(created.Id))
                {
                    _store.MapSyncId(localTerminalId, created.Id, "terminal");
                    return created.Id;
                }
            }
            catch (Exception ex)
            {
                // Only the duplicate-name error is absorbed; in that case a terminal with this
                // name exists by now, so the list is searched again by name.
                if (!IsDuplicateTerminalNameError(ex))
                    throw;

                foreach (var terminal in floor.ListTerminals())
                {
                    if (terminal != null &&
                        string.Equals(terminal.Name, terminalName, StringComparison.OrdinalIgnoreCase))
                    {
                        _store.MapSyncId(localTerminalId, terminal.Id, "terminal");
                        return terminal.Id;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// CLOSE_CASH_REGISTER is completed when the server reports no open partial cash register.
        /// OPEN_CASH_REGISTER is completed when the server reports one already open, but only if
        /// the store also has no open cash register for this restaurant.
        /// </summary>
        private bool ShouldCompleteDespiteCashSyncError(string entityType, string restaurantId, Exception ex)
        {
            if (string.Equals(entityType, "CLOSE_CASH_REGISTER", StringComparison.OrdinalIgnoreCase) &&
                IsNoOpenCashRegisterError(ex))
                return true;

            if (string.Equals(entityType, "OPEN_CASH_REGISTER", StringComparison.OrdinalIgnoreCase) &&
                IsCashAlreadyOpenError(ex) &&
                _store.GetOpenCashRegister(restaurantId) == null)
                return true;

            return false;
        }

        private static bool IsNoOpenCashRegisterError(Exception ex)
        {
            return ContainsErrorText(ex, "No hay caja parcial abierta");
        }

        private static bool IsCashAlreadyOpenError(Exception ex)
        {
            return ContainsErrorText(ex, "Ya hay una caja parcial abierta");
        }

        private static bool IsDuplicateTerminalNameError(Exception ex)
        {
            return ContainsErrorText(ex, "Ya existe una terminal con ese nombre");
        }

        /// <summary>
        /// Walks the exception and each inner exception, and checks the message and, for an
        /// ApiException, the response body for the fragment, ignoring case.
        /// </summary>
        private static bool ContainsErrorText(Exception ex, string fragment)
        {
            while (ex != null)
            {
                string message = ex.Message;
                if (!string.IsNullOrEmpty(message) &&
                    message.IndexOf(fragment, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;

                var api = ex as ApiException;
                if (api != null && !string.IsNullOrEmpty(api.ResponseBody) &&
                    api.ResponseBody.IndexOf(fragment, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;

                ex = ex.InnerException;
            }

            return false;
        }

        /// <summary>
        /// Only ADD_ITEMS and SEND_KITCHEN with a non-empty session reference can be skipped; every
        /// other type is always sent.
        /// </summary>
        private bool ShouldSkipStaleSessionMutation(string entityType, string sessionId)
        {
            if (string.IsNullOrEmpty(sessionId))
                return false;

            if (!string.Equals(entityType, "ADD_ITEMS", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(entityType, "SEND_KITCHEN", StringComparison.OrdinalIgnoreCase))
                return false;

            return _store.IsSessionClosedLocally(sessionId) || _store.IsSessionAbsentLocally(sessionId);
        }

        /// <summary>
        /// On a session-not-open error, every type except OPEN_SESSION, OPEN_CASH_REGISTER and
        /// CLOSE_CASH_REGISTER is completed, including CLOSE_SESSION, VOID_SESSION and types that
        /// ApplyEntry does not list.
        /// </summary>
        private bool ShouldCompleteDespiteSessionNotOpen(string entityType, string sessionId, Exception ex)
        {
            if (!IsSessionNotOpenError(ex))
                return false;

            if (string.Equals(entityType, "OPEN_SESSION", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(entityType, "OPEN_CASH_REGISTER", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(entityType, "CLOSE_CASH_REGISTER", StringComparison.OrdinalIgnoreCase))
                return false;

            return true;
        }

        /// <summary>
        /// Prefers a non-blank ApiException message and otherwise uses the exception's own message,
        /// falling back to a fixed text.
        /// </summary>
        private static string ExtractSyncErrorMessage(Exception ex)
        {
            if (ex == null)
                return "Error de sync";

            var apiEx = ex as ApiException;
            if (apiEx != null && !string.IsNullOrWhiteSpace(apiEx.Message))
                return apiEx.Message;

            return ex.Message ?? "Error de sync";
        }

        /// <summary>
        /// Uses the same message and response-body walk as ContainsErrorText, with a fixed
        /// fragment.
        /// </summary>
        private static bool IsSessionNotOpenError(Exception ex)
        {
            while (ex != null)
            {
                string message = ex.Message;
                if (!string.IsNullOrEmpty(message) &&
                    message.IndexOf("La cuenta no está abierta", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;

                var apiEx = ex as ApiException;
                if (apiEx != null && !string.IsNullOrEmpty(apiEx.ResponseBody) &&
                    apiEx.ResponseBody.IndexOf("La cuenta no está abierta", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;

                ex = ex.InnerException;
            }

            return false;
        }

        /// <summary>
        /// OPEN_SESSION payloads carry "localSessionId", as ApplyEntry reads it, so the fallback
        /// lets those entries be tied to their session too.
        /// </summary>
        private static string GetPayloadSessionId(Dictionary<string, object> payload)
        {
            if (payload == null)
                return null;

            string id = JsonHelper.GetString(payload, "sessionId");
            if (!string.IsNullOrEmpty(id))
                return id;

            return JsonHelper.GetString(payload, "localSessionId");
        }

        /// <summary>
        /// Falls back to the payload itself when it has no "body" object, so flat payloads are read
        /// the same way.
        /// </summary>
        private static Dictionary<string, object> GetBody(Dictionary<string, object> payload)
        {
            return JsonHelper.GetObject(payload, "body") ?? payload;
        }

        /// <summary>
        /// A missing or empty "itemIds" list gives null, not an empty list; Convert.ToString turns
        /// numeric ids into strings, so 42 becomes "42".
        /// </summary>
        private static IList<string> ParseItemIdList(Dictionary<string, object> body)
        {
            var list = JsonHelper.GetList(body, "itemIds");
            if (list.Count == 0)
                return null;

            var ids = new List<string>();
            foreach (var id in list)
                ids.Add(Convert.ToString(id));
            return ids;
        }

        private static CloseSessionRequest BuildCloseRequest(Dictionary<string, object> body)
        {
            return new CloseSessionRequest
            {
                PaymentMethod = JsonHelper.GetString(body, "paymentMethod") ?? "cash",
                ItemIds = ParseItemIdList(body),
                FiscalDocumentType = JsonHelper.GetString(body, "fiscalDocumentType") ?? "INTERNAL_TICKET",
                CustomerName = JsonHelper.GetString(body, "customerName"),
                CustomerDocType = JsonHelper.GetString(body, "customerDocType"),
                CustomerDocNumber = JsonHelper.GetString(body, "customerDocNumber"),
                CustomerIvaCondition = JsonHelper.GetInt(body, "customerIvaCondition")
            };
        }

        /// <summary>
        /// Private marker thrown only by ApplyEntry when a session has no cloud id; both push loops
        /// catch it and return the entry to pending, and its message is DeferredMessage.
        /// </summary>
        private sealed class DeferredSyncException : Exception
        {
            public DeferredSyncException()
                : base(DeferredMessage)
            {
            }
        }
    }
}
