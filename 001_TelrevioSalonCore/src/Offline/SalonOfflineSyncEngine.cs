/*
 * Replays the offline queue against the server in queue order, one entry at a time. Sync picks out
 * the pending and failed entries and resets each to pending before trying it. ApplyMutation then
 * decodes the entry's PayloadJson by Type and calls FloorApi or TablesApi, and Sync records the
 * entry as completed or failed. Server ids returned for sessions, cash registers and item lines
 * are written to the store's id map. The map is reloaded after each success, so later entries that
 * name offline ids resolve to server ids. An entry whose session or cash register has no server id
 * yet is deferred rather than failed.
 */
using System;
using System.Collections.Generic;
using Telrevio.Salon.Core.Api;

namespace Telrevio.Salon.Core.Offline
{
    public sealed class SalonOfflineSyncEngine
    {
        private readonly string _restaurantId;
        private readonly FloorApi _floor;
        private readonly TablesApi _tables;
        private readonly SalonOfflineStore _store;
        private readonly System.Web.Script.Serialization.JavaScriptSerializer _json = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        public SalonOfflineSyncEngine(string restaurantId, FloorApi floor, TablesApi tables, SalonOfflineStore store)
        {
            _restaurantId = restaurantId;
            _floor = floor;
            _tables = tables;
            _store = store;
        }

        public SalonOfflineSyncResult Sync()
        {
            // Loaded without forSave, so an unreadable queue file gives an empty result instead of
            // an error.
            var all = _store.LoadQueue();
            var pending = new List<SalonOfflineQueueEntry>();
            foreach (var e in all)
            {
                if (e.Status == "pending" || e.Status == "failed")
                    pending.Add(e);
            }
            // With nothing to do, the result has every count at zero.
            if (pending.Count == 0)
            {
                return new SalonOfflineSyncResult();
            }

            var idMap = _store.LoadIdMap();
            var processed = 0;
            var failed = 0;
            var deferred = 0;
            string lastError = null;
            var refreshSessions = false;
            var refreshCash = false;

            foreach (var entry in pending)
            {
                // Resetting to pending first clears the error from an earlier failed attempt. It
                // also keeps the entry queued if the run stops on it.
                _store.UpdateQueueEntry(entry.Id, "pending", null);
                try
                {
                    ApplyMutation(entry, idMap, ref refreshSessions, ref refreshCash);
                    // ApplyMutation writes new mappings through the store, not into this
                    // dictionary, so the map is reloaded before the next entry. This way an
                    // ADD_ITEMS queued after its OPEN_SESSION finds the new session id.
                    idMap = _store.LoadIdMap();
                    _store.UpdateQueueEntry(entry.Id, "completed", null);
                    processed++;
                }
                catch (Exception ex)
                {
                    var msg = ex.Message ?? "Error de sincronización";
                    // A deferred error or a network error stops the run; that entry and everything
                    // after it stay queued in their original order. Other errors mark only this
                    // entry as failed and move on.
                    if (SalonOfflineHelpers.IsDeferredSyncError(msg) || SalonOfflineHelpers.IsNetworkError(ex))
                    {
                        deferred++;
                        lastError = msg;
                        break;
                    }

                    _store.UpdateQueueEntry(entry.Id, "failed", msg);
                    failed++;
                    lastError = msg;
                }
            }

            // Removes completed entries. Deferred, untried and failed ones stay for the next run.
            _store.ClearCompletedQueue();

            return new SalonOfflineSyncResult
            {
                Processed = processed,
                Failed = failed,
                Deferred = deferred,
                LastError = lastError
            };
        }

        /// <summary>
        /// Each branch resolves offline ids through idMap, calls the API with the queue entry's id
        /// as the last argument, and raises a refresh flag. A Type not listed here makes no call,
        /// and Sync then marks the entry completed.
        /// </summary>
        private void ApplyMutation(SalonOfflineQueueEntry entry, IDictionary<string, string> idMap, ref bool refreshSessions, ref bool refreshCash)
        {
            switch (entry.Type)
            {
                case "OPEN_SESSION":
                {
                    var payload = Deserialize<SalonOfflineOpenSessionMutation>(entry.PayloadJson);
                    var opened = _floor.OpenSession(payload.TableId, payload.GuestCount, payload.WaiterName, entry.Id);
                    _store.MapOfflineId(payload.ClientSessionId, opened.Id);
                    refreshSessions = true;
                    break;
                }
                case "ADD_ITEMS":
                {
                    var payload = Deserialize<SalonOfflineAddItemsMutation>(entry.PayloadJson);
                    // serverId is null when the session id still looks offline and has no mapping,
                    // that is, when its OPEN_SESSION has not synced yet. The exception then
                    // carries DeferredSyncMessage as its message.
                    var serverId = ResolveSessionId(payload.SessionId, idMap);
                    if (serverId == null)
                        throw new InvalidOperationException(SalonOfflineConstants.DeferredSyncMessage);
                    var added = _floor.AddItemsBatch(serverId, payload.Items, entry.Id);
                    // The batch's lines are the last ones of the returned account, in order, so
                    // later kitchen sends and partial closes can name them by their offline ids.
                    var lines = added != null && added.Items != null ? added.Items : new List<Models.TableSessionItemInfo>();
                    var clientIds = payload.ClientItemIds ?? new List<string>();
                    for (var i = 0; i < clientIds.Count && lines.Count >= clientIds.Count; i++)
                        _store.MapOfflineId(clientIds[i], lines[lines.Count - clientIds.Count + i].Id);
                    refreshSessions = true;
                    break;
                }
                case "SEND_KITCHEN":
                {
                    var payload = Deserialize<SalonOfflineSendKitchenMutation>(entry.PayloadJson);
                    var serverId = ResolveSessionId(payload.SessionId, idMap);
                    if (serverId == null)
                        throw new InvalidOperationException(SalonOfflineConstants.DeferredSyncMessage);
                    // Item ids with no mapping, such as ids already from the server, are passed on
                    // unchanged.
                    _floor.SendToKitchen(serverId, ResolveIds(payload.ItemIds, idMap), entry.Id);
                    refreshSessions = true;
                    break;
                }
                case "CLOSE_SESSION":
                {
                    var payload = Deserialize<SalonOfflineCloseSessionMutation>(entry.PayloadJson);
                    var serverId = ResolveSessionId(payload.SessionId, idMap);
                    if (serverId == null)
                        throw new InvalidOperationException(SalonOfflineConstants.DeferredSyncMessage);
                    if (payload.Request != null)
                        payload.Request.ItemIds = ResolveIds(payload.Request.ItemIds, idMap);
                    _floor.CloseSession(serverId, payload.Request, entry.Id);
                    refreshSessions = true;
                    break;
                }
                case "VOID_SESSION":
                {
                    var payload = Deserialize<SalonOfflineVoidSessionMutation>(entry.PayloadJson);
                    var serverId = ResolveSessionId(payload.SessionId, idMap);
                    if (serverId == null)
                    {
                        _tables.SetTableStatus(payload.TableId, payload.MarkTableCleaning ? "CLEANING" : "AVAILABLE");
                        break;
                    }
                    _floor.VoidSession(serverId, payload.Reason, payload.MarkTableCleaning, entry.Id);
                    refreshSessions = true;
                    break;
                }
                case "OPEN_CASH_REGISTER":
                {
                    var payload = Deserialize<SalonOfflineOpenCashMutation>(entry.PayloadJson);
                    var opened = _floor.OpenCashRegister(payload.OpeningFloat, payload.TerminalId, null, entry.Id);
                    // Mapping the client cash id lets a later CLOSE_CASH_REGISTER see that this
                    // opening has synced.
                    _store.MapOfflineId(payload.ClientCashSessionId, opened.Id);
                    refreshCash = true;
                    break;
                }
                case "CLOSE_CASH_REGISTER":
                {
                    var payload = Deserialize<SalonOfflineCloseCashMutation>(entry.PayloadJson);
                    // The close is deferred only when the cash session id is an offline id that is
                    // not yet mapped. The close call itself takes no session id.
                    if (SalonOfflineHelpers.IsOfflineCashSessionId(payload.ClientCashSessionId) &&
                        !idMap.ContainsKey(payload.ClientCashSessionId))
                    {
                        throw new InvalidOperationException(SalonOfflineConstants.DeferredSyncMessage);
                    }
                    _floor.CloseCashRegister(payload.CountedCash, payload.Notes, entry.Id);
                    refreshCash = true;
                    break;
                }
            }
        }

        /// <summary>
        /// Returns null when the id, after lookup, still passes IsOfflineSessionId and has no
        /// mapping. A server id with no mapping comes back unchanged.
        /// </summary>
        private string ResolveSessionId(string sessionId, IDictionary<string, string> idMap)
        {
            var resolved = _store.ResolveId(sessionId, idMap);
            if (SalonOfflineHelpers.IsOfflineSessionId(resolved) && !idMap.ContainsKey(sessionId))
                return null;
            return resolved;
        }

        /// <summary>Item ids created offline become the server's once their ADD_ITEMS is synced.</summary>
        private IList<string> ResolveIds(IList<string> ids, IDictionary<string, string> idMap)
        {
            // A null list stays null. Otherwise the order and count of ids are kept.
            if (ids == null)
                return null;
            var resolved = new List<string>();
            foreach (var id in ids)
                resolved.Add(_store.ResolveId(id, idMap));
            return resolved;
        }

        private T Deserialize<T>(string json)
        {
            // An empty payload gives default(T), which is null for these payload classes.
            if (string.IsNullOrEmpty(json))
                return default(T);
            return _json.Deserialize<T>(json);
        }
    }
}
