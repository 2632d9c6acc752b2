/*
 * Keeps a restaurant's salon floor (areas, menu, table sessions, cash register) usable when the
 * server may be unreachable, by pairing live API calls with a locally persisted snapshot and a
 * queue of mutations. Each mutating operation first tries the server when reachability says it is
 * up and the target id is not locally generated. On success it folds the server's answer into the
 * snapshot and saves it. When an exception passes the IsNetworkError filter, it falls through to a
 * matching Queue* method, which edits the snapshot optimistically, enqueues a typed mutation as
 * JSON, sets the cache flag and saves. SyncNow hands the queue to the sync engine, and
 * StateChanged tells listeners that reachability, the queue or the snapshot moved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telrevio.Salon.Core.Api;
using Telrevio.Salon.Core.Models;

namespace Telrevio.Salon.Core.Offline
{
    public sealed class SalonOfflineCoordinator
    {
        /// <summary>
        /// Stamped on every queue entry and on each empty snapshot. The constructor rejects null or
        /// empty values.
        /// </summary>
        private readonly string _restaurantId;
        private readonly FloorApi _floor;
        private readonly TablesApi _tables;
        private readonly MenuApi _menu;
        private readonly SalonOfflineStore _store;
        private readonly SalonOfflineSyncEngine _sync;
        private readonly BackendReachability _reachability;
        /// <summary>
        /// In-memory floor state that all reads and optimistic edits go through. The constructor
        /// sets it, and it is only ever replaced with a non-null snapshot, so private helpers
        /// dereference it without checks.
        /// </summary>
        private SalonOfflineSnapshot _snapshot;
        /// <summary>
        /// True once the data being shown comes from disk or from a queued local change. Only
        /// ReplaceSnapshotFromLive sets it back to false.
        /// </summary>
        private bool _usingCache;
        /// <summary>
        /// Updated only when SyncNow actually runs the engine. The offline early return leaves the
        /// previous value.
        /// </summary>
        private string _lastSyncError;

        /// <summary>
        /// Serializes queue payloads. MaxJsonLength is raised so that large mutations such as close
        /// requests do not hit the serializer's default length limit.
        /// </summary>
        private readonly System.Web.Script.Serialization.JavaScriptSerializer _json =
            new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = Int32.MaxValue };

        public event EventHandler StateChanged;

        /// <summary>
        /// The store and sync engine are both scoped to the restaurant id and share one store
        /// instance, so the queue written here is the one the engine drains. The client is used
        /// only for reachability probes.
        /// </summary>
        public SalonOfflineCoordinator(string restaurantId, TelrevioApiClient client, FloorApi floor, TablesApi tables, MenuApi menu)
        {
            if (String.IsNullOrEmpty(restaurantId))
            {
                throw new ArgumentException("restaurantId required");
            }

            _restaurantId = restaurantId;
            _floor = floor;
            _tables = tables;
            _menu = menu;
            _store = new SalonOfflineStore(restaurantId);
            _sync = new SalonOfflineSyncEngine(restaurantId, floor, tables, _store);
            _reachability = new BackendReachability(client);
            // A snapshot found on disk is loaded, but the cache flag stays false. Only
            // TryRestoreFromDisk marks the data as cached.
            _snapshot = _store.LoadSnapshot() ?? NewEmptySnapshot();
        }

        public bool EffectiveOnline
        {
            // Reports the reachability object's current state. RecheckConnectivity is the member
            // here that asks it to check again.
            get { return _reachability.IsReachable; }
        }

        public bool UsingCache
        {
            get { return _usingCache; }
        }

        public int PendingCount
        {
            // Asks the store on every read, so the count includes entries the sync engine has
            // changed since the last event.
            get { return _store.CountPending(); }
        }

        public string LastSyncError
        {
            get { return _lastSyncError; }
        }

        public string CacheSavedAt
        {
            get { return _snapshot == null ? null : _snapshot.SavedAt; }
        }

        public bool RecheckConnectivity()
        {
            // StateChanged is raised whether the probe succeeded or not, so indicators refresh
            // either way.
            bool ok = _reachability.Recheck();
            RaiseStateChanged();
            return ok;
        }

        public bool ShouldRecheckConnectivity(int intervalSeconds)
        {
            // Lets a timer-driven caller throttle probes to one per intervalSeconds, according to
            // the reachability object's own bookkeeping.
            return _reachability.ShouldRecheck(intervalSeconds);
        }

        public SalonOfflineSyncResult SyncNow()
        {
            if (!EffectiveOnline)
            {
                // When offline, the engine is not called, _lastSyncError is not changed and no
                // event fires.
                return new SalonOfflineSyncResult { LastError = "Sin conexión al servidor" };
            }

            SalonOfflineSyncResult result = _sync.Sync();
            _lastSyncError = result.LastError;
            RaiseStateChanged();
            return result;
        }

        public void ReplaceSnapshotFromLive(
            IList<TableAreaInfo> areas,
            IList<MenuCategoryInfo> menu,
            IList<TableSessionInfo> sessions,
            CashRegisterSessionInfo cashRegister)
        {
            // The incoming lists are copied, so later changes to the caller's lists do not leak
            // into the cache. Session details are cleared and are refetched one at a time through
            // GetSessionDetail. The snapshot is saved immediately and the cache flag cleared.
            _snapshot = NewEmptySnapshot();
            _snapshot.Areas = areas != null ? new List<TableAreaInfo>(areas) : new List<TableAreaInfo>();
            _snapshot.Menu = menu != null ? new List<MenuCategoryInfo>(menu) : new List<MenuCategoryInfo>();
            _snapshot.Sessions = sessions != null ? new List<TableSessionInfo>(sessions) : new List<TableSessionInfo>();
            _snapshot.SessionDetails = new List<TableSessionDetail>();
            _snapshot.CashRegister = cashRegister;
            _store.SaveSnapshot(_snapshot);
            _usingCache = false;
            RaiseStateChanged();
        }

        public bool TryRestoreFromDisk()
        {
            SalonOfflineSnapshot snap = _store.LoadSnapshot();
            // A snapshot with no areas is treated as unusable. The current in-memory snapshot is
            // then kept and false is returned.
            if (snap == null || snap.Areas == null || snap.Areas.Count == 0)
            {
                return false;
            }

            _snapshot = snap;
            _usingCache = true;
            RaiseStateChanged();
            return true;
        }

        public IList<TableAreaInfo> GetAreas()
        {
            if (_snapshot == null || _snapshot.Areas == null)
            {
                return new List<TableAreaInfo>();
            }

            // The snapshot's own list is returned, not a copy, so callers that modify it change
            // the cache. The empty fallback lists are never stored.
            return _snapshot.Areas;
        }

        public IList<MenuCategoryInfo> GetMenu()
        {
            if (_snapshot == null || _snapshot.Menu == null)
            {
                return new List<MenuCategoryInfo>();
            }

            return _snapshot.Menu;
        }

        public IList<TableSessionInfo> GetSessions()
        {
            if (_snapshot == null || _snapshot.Sessions == null)
            {
                return new List<TableSessionInfo>();
            }

            return _snapshot.Sessions;
        }

        public CashRegisterSessionInfo GetCashRegister()
        {
            return _snapshot == null ? null : _snapshot.CashRegister;
        }

        /// <summary>
        /// Looks the session up in this order: the server (when online and the id is a server id),
        /// then the cached detail, then a detail rebuilt from the session summary. It returns null
        /// when none of these has it.
        /// </summary>
        public TableSessionDetail GetSessionDetail(string sessionId)
        {
            if (String.IsNullOrEmpty(sessionId))
            {
                return null;
            }

            // Locally generated session ids exist only in the snapshot until a sync maps them, so
            // they are never sent to the server.
            if (EffectiveOnline && !SalonOfflineHelpers.IsOfflineSessionId(sessionId))
            {
                try
                {
                    TableSessionDetail live = _floor.GetSession(sessionId);
                    UpsertSessionDetail(live);
                    // Every successful live fetch is saved to disk, so the detail is still
                    // available if the connection drops later.
                    PersistSnapshot();
                    return live;
                }
                catch (ApiException ex) when (SalonOfflineHelpers.IsNetworkError(ex))
                {
                    // On a network failure the cached detail is served instead, and the flag tells
                    // the UI it is looking at local data. Other errors from the server propagate to
                    // the caller.
                    _usingCache = true;
                }
            }

            TableSessionDetail cached = FindSessionDetail(sessionId);
            if (cached != null)
            {
                return cached;
            }

            // For example, a session that came in through ReplaceSnapshotFromLive but was never
            // opened in detail yields a detail with its summary totals and no items.
            return BuildDetailFromSessionSummary(sessionId);
        }

        public IList<MenuCategoryInfo> LoadMenuLiveOrCache()
        {
            if (EffectiveOnline)
            {
                try
                {
                    IList<MenuCategoryInfo> live = _menu.ListCategories();
                    if (_snapshot != null)
                    {
                        // The live menu replaces the in-memory copy but is not written to disk
                        // here. It reaches the store with the next PersistSnapshot call.
                        _snapshot.Menu = live;
                    }

                    return live;
                }
                catch (ApiException ex) when (SalonOfflineHelpers.IsNetworkError(ex))
                {
                    _usingCache = true;
                }
            }

            return GetMenu();
        }

        /// <summary>
        /// No offline-id check is needed, because opening targets a table rather than an existing
        /// session. Exceptions that fail the network filter propagate without queuing.
        /// </summary>
        public TableSessionDetail OpenSession(TableInfo table, int guestCount, string waiterName)
        {
            if (EffectiveOnline)
            {
                try
                {
                    TableSessionDetail created = _floor.OpenSession(table.Id, guestCount, waiterName);
                    UpsertSessionDetail(created);
                    PersistSnapshot();
                    return created;
                }
                catch (Exception ex) when (SalonOfflineHelpers.IsNetworkError(ex))
                {
                }
            }

            // Reached when offline or after a network error. The returned detail carries a locally
            // generated session id.
            return QueueOpenSession(table, guestCount, waiterName);
        }

        public TableSessionDetail AddItems(string sessionId, MenuDishInfo dish, int quantity, bool sendToKitchen,
            IList<SessionItemModifierInfo> modifiers)
        {
            // Items for a session opened offline are always queued, so they sync after that
            // session's queued open.
            if (EffectiveOnline && !SalonOfflineHelpers.IsOfflineSessionId(sessionId))
            {
                try
                {
                    TableSessionDetail updated = _floor.AddItems(sessionId, dish.Id, quantity, sendToKitchen, modifiers);
                    UpsertSessionDetail(updated);
                    PersistSnapshot();
                    return updated;
                }
                catch (Exception ex) when (SalonOfflineHelpers.IsNetworkError(ex))
                {
                }
            }

            return QueueAddItems(sessionId, dish, quantity, sendToKitchen, modifiers);
        }

        public SendKitchenResult SendToKitchen(string sessionId, IList<string> itemIds)
        {
            if (EffectiveOnline && !SalonOfflineHelpers.IsOfflineSessionId(sessionId))
            {
                try
                {
                    SendKitchenResult result = _floor.SendToKitchen(sessionId, itemIds);
                    // The server's updated session comes back inside the result and replaces the
                    // cached detail.
                    UpsertSessionDetail(result.Session);
                    PersistSnapshot();
                    return result;
                }
                catch (Exception ex) when (SalonOfflineHelpers.IsNetworkError(ex))
                {
                }
            }

            // The optimistic result reuses the cached detail. It throws when the session is not in
            // the cache.
            return QueueSendKitchen(sessionId, itemIds);
        }

        public CloseSessionResult CloseSession(string sessionId, CloseSessionRequest request)
        {
            if (EffectiveOnline && !SalonOfflineHelpers.IsOfflineSessionId(sessionId))
            {
                try
                {
                    CloseSessionResult result = _floor.CloseSession(sessionId, request);
                    // The request's item ids are passed along so that a failed refetch can still
                    // apply a partial close locally.
                    RemoveOrUpdateAfterClose(sessionId, request.ItemIds);
                    PersistSnapshot();
                    return result;
                }
                catch (Exception ex) when (SalonOfflineHelpers.IsNetworkError(ex))
                {
                }
            }

            // Fiscal and Mercado Pago closes can only be settled on the server, so they are never
            // queued.
            if (SalonOfflineHelpers.IsOnlineOnlyClose(request))
            {
                throw new InvalidOperationException(
                    "Este tipo de cobro requiere conexión al servidor.");
            }

            // A queued close reports Ok even though the server has not yet processed it. The local
            // snapshot already reflects the close.
            QueueCloseSession(sessionId, request);
            return new CloseSessionResult { Ok = true };
        }

        public void VoidSession(string sessionId, string tableId, string reason, bool markTableCleaning)
        {
            if (EffectiveOnline && !SalonOfflineHelpers.IsOfflineSessionId(sessionId))
            {
                try
                {
                    _floor.VoidSession(sessionId, reason, markTableCleaning);
                    // After a live void, the session is dropped locally and the table status is
                    // set the same way the queued path sets it.
                    RemoveSession(sessionId);
                    if (!String.IsNullOrEmpty(tableId))
                    {
                        // Cleaning when the caller asks for it, otherwise available.
                        _snapshot.Areas = SalonOfflineOptimistic.UpdateTableStatus(
                            _snapshot.Areas, tableId,
                            markTableCleaning ? "CLEANING" : "AVAILABLE");
                    }

                    PersistSnapshot();
                    return;
                }
                catch (Exception ex) when (SalonOfflineHelpers.IsNetworkError(ex))
                {
                }
            }

            QueueVoidSession(sessionId, tableId, reason, markTableCleaning);
        }

        public CashRegisterSessionInfo OpenCashRegister(int openingFloat, string terminalId, string openedByName, string terminalName)
        {
            if (EffectiveOnline)
            {
                try
                {
                    // openedByName and terminalName feed only the queued path, where they label
                    // the optimistic register and the mutation.
                    CashRegisterSessionInfo opened = _floor.OpenCashRegister(openingFloat, terminalId, null);
                    _snapshot.CashRegister = opened;
                    PersistSnapshot();
                    return opened;
                }
                catch (Exception ex) when (SalonOfflineHelpers.IsNetworkError(ex))
                {
                }
            }

            return QueueOpenCash(openingFloat, terminalId, openedByName, terminalName);
        }

        public void CloseCashRegister(int countedCash, string notes)
        {
            // The server is tried when no register is cached or the cached one has a server id. A
            // register opened offline is always closed through the queue, so that its close
            // follows its queued open.
            if (EffectiveOnline && (_snapshot.CashRegister == null
                                    || !SalonOfflineHelpers.IsOfflineCashSessionId(_snapshot.CashRegister.Id)))
            {
                try
                {
                    _floor.CloseCashRegister(countedCash, notes);
                    // Clearing the cached register after a successful close lets the UI show that
                    // no register is open.
                    _snapshot.CashRegister = null;
                    PersistSnapshot();
                    return;
                }
                catch (Exception ex) when (SalonOfflineHelpers.IsNetworkError(ex))
                {
                }
            }

            QueueCloseCash(countedCash, notes);
        }

        public string RemapSessionId(string sessionId)
        {
            if (String.IsNullOrEmpty(sessionId))
            {
                return sessionId;
            }

            // The id map is read fresh from the store on every call, so ids mapped by a sync that
            // just finished are picked up. Null and empty ids are returned unchanged.
            IDictionary<String, String> map = _store.LoadIdMap();
            return _store.ResolveId(sessionId, map);
        }

        public IList<SalonOfflineQueueEntry> ListPendingQueue()
        {
            List<SalonOfflineQueueEntry> result = new List<SalonOfflineQueueEntry>();
            foreach (SalonOfflineQueueEntry entry in _store.LoadQueue())
            {
                // Failed entries are listed alongside pending ones. Entries with any other status
                // are left out.
                if (entry.Status == "pending" || entry.Status == "failed")
                {
                    result.Add(entry);
                }
            }

            return result;
        }

        private TableSessionDetail QueueOpenSession(TableInfo table, int guestCount, string waiterName)
        {
            // The offline prefix is what IsOfflineSessionId later recognizes, routing follow-up
            // calls for this session to the queue.
            string offlineId = SalonOfflineHelpers.CreateOfflineId(SalonOfflineConstants.OfflineSessionPrefix);
            TableSessionDetail optimistic = SalonOfflineOptimistic.OpenSession(table, guestCount, waiterName, offlineId);
            // The table is marked occupied before the session is stored, so the floor view and the
            // session list agree.
            _snapshot.Areas = SalonOfflineOptimistic.MarkTableOccupied(_snapshot.Areas, table.Id);
            UpsertSessionDetail(optimistic);
            Enqueue("OPEN_SESSION", new SalonOfflineOpenSessionMutation
            {
                ClientSessionId = offlineId,
                TableId = table.Id,
                TableNumber = table.Number,
                GuestCount = guestCount,
                WaiterName = waiterName
            });
            // All Queue* methods enqueue before saving the snapshot, so the queue entry exists on
            // disk even if the snapshot save then fails.
            _usingCache = true;
            PersistSnapshot();
            return optimistic;
        }

        private TableSessionDetail QueueAddItems(string sessionId, MenuDishInfo dish, int quantity, bool sendToKitchen,
            IList<SessionItemModifierInfo> modifiers)
        {
            // Adding items offline needs the cached detail to build the optimistic lines. A
            // session that is unknown locally throws instead of being queued.
            TableSessionDetail existing = FindSessionDetail(sessionId);
            if (existing == null)
            {
                throw new InvalidOperationException("Cuenta no encontrada en cache local.");
            }

            // The same generated item id goes both to the optimistic line and into the mutation,
            // which ties the local line to its queued request.
            string clientItemId = SalonOfflineHelpers.CreateOfflineId(SalonOfflineConstants.OfflineItemPrefix);
            SalonOfflineAddItemPayload line = new SalonOfflineAddItemPayload
            {
                DishId = dish.Id,
                Quantity = quantity,
                SendToKitchen = sendToKitchen,
                Modifiers = modifiers
            };

            // Each call queues exactly one dish, wrapped in one-element lists. The dish name and
            // unit price travel with it so the optimistic line can be shown and priced without the
            // menu.
            SalonOfflineAddItemsMutation mutation = new SalonOfflineAddItemsMutation
            {
                SessionId = sessionId,
                ClientItemIds = new List<string> { clientItemId },
                Items = new List<SalonOfflineAddItemPayload> { line },
                Dishes = new List<SalonOfflineDishMeta>
                {
                    new SalonOfflineDishMeta { DishId = dish.Id, Name = dish.Name, UnitPrice = dish.UnitPrice }
                }
            };

            existing = SalonOfflineOptimistic.AddItems(
                existing, mutation.Items, mutation.Dishes, mutation.ClientItemIds);
            UpsertSessionDetail(existing);
            Enqueue("ADD_ITEMS", mutation);
            _usingCache = true;
            PersistSnapshot();
            return existing;
        }

        private SendKitchenResult QueueSendKitchen(string sessionId, IList<string> itemIds)
        {
            TableSessionDetail existing = FindSessionDetail(sessionId);
            if (existing == null)
            {
                throw new InvalidOperationException("Cuenta no encontrada en cache local.");
            }

            // Marks the given items as sent in the cached detail, so the screen shows them as sent
            // before the sync runs.
            existing = SalonOfflineOptimistic.SendToKitchen(existing, itemIds);
            UpsertSessionDetail(existing);
            Enqueue("SEND_KITCHEN", new SalonOfflineSendKitchenMutation
            {
                SessionId = sessionId,
                ItemIds = itemIds != null ? new List<string>(itemIds) : null
            });
            _usingCache = true;
            PersistSnapshot();
            // The order number falls back to the table number when the session has no number yet,
            // which is the usual case for sessions opened offline.
            return new SendKitchenResult { Session = existing, OrderNumber = existing.SessionNumber ?? existing.TableNumber };
        }

        private void QueueCloseSession(string sessionId, CloseSessionRequest request)
        {
            TableSessionDetail existing = FindSessionDetail(sessionId);
            if (existing == null)
            {
                throw new InvalidOperationException("Cuenta no encontrada en cache local.");
            }

            TableSessionDetail updated;
            // Returns true when the close settles the whole session. Otherwise updated holds the
            // session with the closed items applied.
            bool fullClose = SalonOfflineOptimistic.CloseSession(existing, request.ItemIds, out updated);
            if (fullClose)
            {
                // A full close removes the session locally and frees its table, matching what
                // RemoveOrUpdateAfterClose does on the live path.
                RemoveSession(sessionId);
                if (!String.IsNullOrEmpty(existing.TableId))
                {
                    _snapshot.Areas = SalonOfflineOptimistic.UpdateTableStatus(
                        _snapshot.Areas, existing.TableId, "AVAILABLE");
                }
            }
            else
            {
                UpsertSessionDetail(updated);
            }

            // The original request is queued whether the close was full or partial. The sync
            // engine replays it as given.
            Enqueue("CLOSE_SESSION", new SalonOfflineCloseSessionMutation
            {
                SessionId = sessionId,
                Request = request
            });
            _usingCache = true;
            PersistSnapshot();
        }

        private void QueueVoidSession(string sessionId, string tableId, string reason, bool markTableCleaning)
        {
            // Unlike the other Queue* methods, voiding does not require the session to be cached,
            // so a void is queued even when it is missing locally.
            RemoveSession(sessionId);
            if (!String.IsNullOrEmpty(tableId))
            {
                _snapshot.Areas = SalonOfflineOptimistic.UpdateTableStatus(
                    _snapshot.Areas, tableId, markTableCleaning ? "CLEANING" : "AVAILABLE");
            }

            Enqueue("VOID_SESSION", new SalonOfflineVoidSessionMutation
            {
                SessionId = sessionId,
                TableId = tableId,
                Reason = reason,
                MarkTableCleaning = markTableCleaning
            });
            _usingCache = true;
            PersistSnapshot();
        }

        private CashRegisterSessionInfo QueueOpenCash(int openingFloat, string terminalId, string openedByName, string terminalName)
        {
            // The offline cash prefix is what makes CloseCashRegister route the matching close
            // through the queue.
            string offlineId = SalonOfflineHelpers.CreateOfflineId(SalonOfflineConstants.OfflineCashPrefix);
            CashRegisterSessionInfo session = SalonOfflineOptimistic.OpenCashRegister(
                offlineId, openingFloat, openedByName, terminalName);
            _snapshot.CashRegister = session;
            Enqueue("OPEN_CASH_REGISTER", new SalonOfflineOpenCashMutation
            {
                ClientCashSessionId = offlineId,
                OpeningFloat = openingFloat,
                TerminalId = terminalId,
                OpenedByName = openedByName,
                TerminalName = terminalName
            });
            _usingCache = true;
            PersistSnapshot();
            return session;
        }

        private void QueueCloseCash(int countedCash, string notes)
        {
            // The cached register's id is captured before it is cleared, so the queued close can
            // refer to a register that was opened offline. It is null when no register is cached.
            string clientId = _snapshot.CashRegister != null ? _snapshot.CashRegister.Id : null;
            _snapshot.CashRegister = null;
            Enqueue("CLOSE_CASH_REGISTER", new SalonOfflineCloseCashMutation
            {
                ClientCashSessionId = clientId,
                CountedCash = countedCash,
                Notes = notes
            });
            _usingCache = true;
            PersistSnapshot();
        }

        private void Enqueue(string type, object payload)
        {
            // Each entry gets a new GUID, an ISO 8601 UTC timestamp ("o" format) and the status
            // "pending". The type string names the mutation kind for the sync engine.
            SalonOfflineQueueEntry entry = new SalonOfflineQueueEntry
            {
                Id = Guid.NewGuid().ToString("N"),
                RestaurantId = _restaurantId,
                CreatedAt = DateTime.UtcNow.ToString("o"),
                Status = "pending",
                Type = type,
                PayloadJson = _json.Serialize(payload)
            };
            _store.Enqueue(entry);
            // Raised as soon as the entry is stored, so listeners reading PendingCount see the new
            // entry.
            RaiseStateChanged();
        }

        /// <summary>
        /// Keeps SessionDetails and Sessions in step. Ids are matched case-insensitively, the first
        /// match is replaced, and an unmatched id is appended. A null detail is ignored.
        /// </summary>
        private void UpsertSessionDetail(TableSessionDetail detail)
        {
            if (detail == null)
            {
                return;
            }

            if (_snapshot.SessionDetails == null)
            {
                _snapshot.SessionDetails = new List<TableSessionDetail>();
            }

            bool replaced = false;
            for (int i = 0; i < _snapshot.SessionDetails.Count; i++)
            {
                if (String.Equals(_snapshot.SessionDetails[i].Id, detail.Id, StringComparison.OrdinalIgnoreCase))
                {
                    _snapshot.SessionDetails[i] = detail;
                    replaced = true;
                    break;
                }
            }

            if (!replaced)
            {
                _snapshot.SessionDetails.Add(detail);
            }

            // The summary list is rebuilt from the detail, so totals and status shown on the floor
            // match the detail just stored.
            TableSessionInfo summary = SalonOfflineOptimistic.ToSummary(detail);
            if (_snapshot.Sessions == null)
            {
                _snapshot.Sessions = new List<TableSessionInfo>();
            }

            bool replacedSummary = false;
            for (int i = 0; i < _snapshot.Sessions.Count; i++)
            {
                if (String.Equals(_snapshot.Sessions[i].Id, detail.Id, StringComparison.OrdinalIgnoreCase))
                {
                    _snapshot.Sessions[i] = summary;
                    replacedSummary = true;
                    break;
                }
            }

            if (!replacedSummary)
            {
                _snapshot.Sessions.Add(summary);
            }
        }

        /// <summary>
        /// Rebuilds both lists without the given id. Every case-insensitive match is removed, not
        /// just the first.
        /// </summary>
        private void RemoveSession(string sessionId)
        {
            if (_snapshot.SessionDetails != null)
            {
                _snapshot.SessionDetails = _snapshot.SessionDetails
                    .Where(s => !String.Equals(s.Id, sessionId, StringComparison.OrdinalIgnoreCase))
                    .ToList();
            }

            if (_snapshot.Sessions != null)
            {
                _snapshot.Sessions = _snapshot.Sessions
                    .Where(s => !String.Equals(s.Id, sessionId, StringComparison.OrdinalIgnoreCase))
                    .ToList();
            }
        }

        /// <summary>
        /// After a successful live close, the session is refetched to decide whether it is gone or
        /// only partly paid.
        /// </summary>
        private void RemoveOrUpdateAfterClose(string sessionId, IList<string> itemIds)
        {
            try
            {
                TableSessionDetail live = _floor.GetSession(sessionId);
                // A null result from the refetch also counts as closed, because
                // ShouldRemoveSessionAfterClose returns true for null.
                if (ShouldRemoveSessionAfterClose(live))
                {
                    RemoveSession(sessionId);
                    if (live != null && !String.IsNullOrEmpty(live.TableId))
                    {
                        _snapshot.Areas = SalonOfflineOptimistic.UpdateTableStatus(
                            _snapshot.Areas, live.TableId, "AVAILABLE");
                    }
                }
                else if (live != null)
                {
                    UpsertSessionDetail(live);
                }
            }
            catch
            {
                // Any exception during the refetch falls back to the same optimistic close the
                // queued path uses. If the session is not cached, nothing changes locally.
                TableSessionDetail existing = FindSessionDetail(sessionId);
                if (existing != null)
                {
                    TableSessionDetail updated;
                    if (SalonOfflineOptimistic.CloseSession(existing, itemIds, out updated))
                    {
                        RemoveSession(sessionId);
                        if (!String.IsNullOrEmpty(existing.TableId))
                        {
                            _snapshot.Areas = SalonOfflineOptimistic.UpdateTableStatus(
                                _snapshot.Areas, existing.TableId, "AVAILABLE");
                        }
                    }
                    else
                    {
                        UpsertSessionDetail(updated);
                    }
                }
            }
        }

        /// <summary>
        /// A session is removed when it is missing, its status is CLOSED, or it has no unpaid item
        /// that is still active.
        /// </summary>
        private static bool ShouldRemoveSessionAfterClose(TableSessionDetail detail)
        {
            if (detail == null)
            {
                return true;
            }

            if (String.Equals(detail.Status, "CLOSED", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            IEnumerable<TableSessionItemInfo> items = detail.Items ?? new List<TableSessionItemInfo>();
            // For example, items [paid, unpaid but cancelled] count 0 and the session is removed,
            // while one unpaid active item counts 1 and the session stays.
            return items.Count(i => i != null && !i.IsPaid
                                    && !SalonSessionKitchenStatusHelper.IsCancelled(i.KitchenStatus)) == 0;
        }

        private TableSessionDetail FindSessionDetail(string sessionId)
        {
            if (_snapshot == null || _snapshot.SessionDetails == null)
            {
                return null;
            }

            // Uses the same case-insensitive match as UpsertSessionDetail and RemoveSession, so
            // ids differing only in case refer to the same session.
            return _snapshot.SessionDetails.FirstOrDefault(s => String.Equals(s.Id, sessionId, StringComparison.OrdinalIgnoreCase));
        }

        private TableSessionDetail BuildDetailFromSessionSummary(string sessionId)
        {
            if (_snapshot == null || _snapshot.Sessions == null)
            {
                return null;
            }

            TableSessionInfo summary = null;
            // Null summaries are skipped, and the first case-insensitive id match is used.
            foreach (TableSessionInfo candidate in _snapshot.Sessions)
            {
                if (candidate != null && String.Equals(candidate.Id, sessionId, StringComparison.OrdinalIgnoreCase))
                {
                    summary = candidate;
                    break;
                }
            }

            if (summary == null)
            {
                return null;
            }

            return new TableSessionDetail
            {
                Id = summary.Id,
                TableId = summary.TableId,
                TableNumber = summary.TableNumber,
                Status = String.IsNullOrEmpty(summary.Status) ? "OPEN" : summary.Status,
                GuestCount = summary.GuestCount,
                Total = summary.Total,
                WaiterName = summary.WaiterName,
                Items = new List<TableSessionItemInfo>()
            };
        }

        private SalonOfflineSnapshot NewEmptySnapshot()
        {
            // Version 1. CashRegister and SavedAt are left unset.
            return new SalonOfflineSnapshot
            {
                Version = 1,
                RestaurantId = _restaurantId,
                Areas = new List<TableAreaInfo>(),
                Menu = new List<MenuCategoryInfo>(),
                Sessions = new List<TableSessionInfo>(),
                SessionDetails = new List<TableSessionDetail>()
            };
        }

        private void PersistSnapshot()
        {
            // The whole snapshot is written on every call, not just the part that changed.
            _store.SaveSnapshot(_snapshot);
        }

        /// <summary>Refreshes the restaurant's business rules from the server and stores them locally.</summary>
        public void RefreshRestaurantBusinessRules(TelrevioApiClient client)
        {
            if (client == null)
            {
                return;
            }

            // Any failure while fetching the profile is swallowed, leaving the previously stored
            // rules in place. Rules are overwritten only when the profile carries them.
            try
            {
                RestaurantsApi api = new RestaurantsApi(client, _restaurantId);
                RestaurantProfile profile = api.GetRestaurant();
                if (profile.BusinessRules != null)
                {
                    string json = JsonHelper.Serialize(profile.BusinessRules);
                    _store.SaveBusinessRulesJson(json);
                }
            }
            catch
            {
            }
        }

        public Dictionary<string, object> GetFiscalConfig()
        {
            // Reads the rules stored by RefreshRestaurantBusinessRules, so it needs no connection.
            return SalonFiscalConfigHelper.ParseFiscalFromBusinessRules(
                FloorPaymentDiscountHelper.ParseBusinessRulesJson(_store.GetBusinessRulesJson()));
        }

        private void RaiseStateChanged()
        {
            // Handlers run synchronously on the calling thread, before the operation that raised
            // the event returns.
            if (StateChanged != null)
            {
                StateChanged(this, EventArgs.Empty);
            }
        }
    }
}
