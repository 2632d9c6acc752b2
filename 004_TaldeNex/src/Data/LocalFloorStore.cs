/*
 * Keeps a point-of-sale terminal's floor state in a local SQLite database: table areas and tables,
 * open table sessions and their items, cash register shifts, terminals, menu and settings, plus an
 * outbox of changes waiting to reach the cloud and a map from local ids to cloud ids. Local edits
 * are written straight to the tables and queued with EnqueueSync. The sync side moves each outbox
 * row through pending, syncing, completed or failed and records id mappings with MapSyncId. Cloud
 * snapshots come back through the Replace… and Merge… methods, which consult the outbox and the id
 * map so that work not yet uploaded is not overwritten. All queries share the one connection
 * exposed by the database wrapper.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using Telrevio.Salon.Core.Api;
using Telrevio.Salon.Core.Models;

namespace TaldeNex.Data
{
    /// <summary>
    /// Operaciones básicas locales (mesas, sesiones, cola de sync).
    /// </summary>
    public sealed class LocalFloorStore
    {
        /// <summary>
        /// Wrapper that owns the connection; every query and the transactions in this class go
        /// through it.
        /// </summary>
        private readonly LocalDatabase _db;

        public LocalFloorStore(LocalDatabase db)
        {
            _db = db;
        }

        /// <summary>
        /// Looks up the stored response for a mutation already handled for this restaurant, so a
        /// retried request can be answered without applying it twice. An empty or null mutation id
        /// means "not idempotent" and yields null. Anything the scalar query returns that is not a
        /// string, including no result, also comes back as null through the as cast.
        /// </summary>
        public string GetIdempotentResponse(string restaurantId, string clientMutationId)
        {
            if (string.IsNullOrEmpty(clientMutationId)) return null;
            return _db.Scalar(
                "SELECT response_json FROM idempotency WHERE restaurant_id = @r AND client_mutation_id = @m",
                new SQLiteParameter("@r", restaurantId),
                new SQLiteParameter("@m", clientMutationId)) as string;
        }

        /// <summary>
        /// Records the response for a mutation id; INSERT OR REPLACE means a second save with the
        /// same restaurant and mutation id overwrites the first. A null response is stored as "{}".
        /// Without a mutation id nothing is stored, matching the lookup, which then never finds
        /// one.
        /// </summary>
        public void SaveIdempotentResponse(string restaurantId, string clientMutationId, string responseJson)
        {
            if (string.IsNullOrEmpty(clientMutationId)) return;
            _db.Execute(
                @"INSERT OR REPLACE INTO idempotency (restaurant_id, client_mutation_id, response_json, created_at)
                  VALUES (@r,@m,@j,@c)",
                new SQLiteParameter("@r", restaurantId),
                new SQLiteParameter("@m", clientMutationId),
                new SQLiteParameter("@j", responseJson ?? "{}"),
                new SQLiteParameter("@c", DateTime.UtcNow.ToString("o")));
        }

        /// <summary>
        /// Appends a change to the outbox in status 'pending'. The id is a fresh GUID in "N" form
        /// (32 hex digits, no hyphens). created_at uses the round-trip "o" format in UTC, whose
        /// fixed width makes text ordering match time ordering, which the ORDER BY in
        /// ListPendingOutbox relies on.
        /// </summary>
        public void EnqueueSync(string entityType, string payloadJson)
        {
            _db.Execute(
                @"INSERT INTO sync_outbox (id, entity_type, payload_json, status, created_at)
                  VALUES (@id,@t,@p,'pending',@c)",
                new SQLiteParameter("@id", Guid.NewGuid().ToString("N")),
                new SQLiteParameter("@t", entityType),
                new SQLiteParameter("@p", payloadJson ?? "{}"),
                new SQLiteParameter("@c", DateTime.UtcNow.ToString("o")));
        }

        /// <summary>Órdenes pendientes incluyendo fallidas y en curso (tras crash queda 'syncing').</summary>
        public IList<OutboxEntry> ListPendingOutbox()
        {
            // Rows come back oldest first, so the sync loop replays changes in the order they were
            // made, for example an open session before the items added to it.
            var list = new List<OutboxEntry>();
            using (var cmd = _db.Connection.CreateCommand())
            {
                cmd.CommandText = @"SELECT id, entity_type, payload_json, status, error FROM sync_outbox
                  WHERE status IN ('pending', 'failed', 'syncing') ORDER BY created_at ASC";
                using (var r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        // Column ordinals match the SELECT list above; only error may be NULL,
                        // since a cleared or never-set error is read back as null.
                        list.Add(new OutboxEntry
                        {
                            Id = r.GetString(0),
                            EntityType = r.GetString(1),
                            PayloadJson = r.GetString(2),
                            Status = r.GetString(3),
                            Error = r.IsDBNull(4) ? null : r.GetString(4)
                        });
                    }
                }
            }
            return list;
        }

        /// <summary>Cuenta órdenes activas (no completadas).</summary>
        public int CountPendingOutbox()
        {
            // Counts the same three statuses as ListPendingOutbox, so the count matches that
            // list's length. Completed rows are excluded.
            return Convert.ToInt32(_db.Scalar(
                "SELECT COUNT(*) FROM sync_outbox WHERE status IN ('pending', 'failed', 'syncing')")
                ?? 0);
        }

        /// <summary>Rescata órdenes que quedaron atascadas en 'syncing' por un crash o cierre inesperado.</summary>
        public void ResetStaleSyncingOutbox()
        {
            // Meant to run before a sync pass: any row left in 'syncing' by an interrupted run
            // goes back to 'pending' so it is picked up again. Run during a pass, it would also
            // reset rows that are being uploaded right now.
            _db.Execute("UPDATE sync_outbox SET status='pending' WHERE status='syncing'");
        }

        public void MarkOutboxSyncing(string id)
        {
            // This moves the entry to 'syncing' and clears the last error.
            // ResetStaleSyncingOutbox returns such entries to 'pending' after a crash.
            _db.Execute("UPDATE sync_outbox SET status='syncing', error=NULL WHERE id=@id",
                Param("@id", id));
        }

        /// <summary>Devuelve una orden fallida al estado pending para reintentar (p.ej. datos relacionados ya en la nube).</summary>
        public void ResetOutboxToPending(string id)
        {
            // Only the status changes; the error text written by MarkOutboxFailed stays until
            // MarkOutboxSyncing or MarkOutboxCompleted clears it.
            _db.Execute("UPDATE sync_outbox SET status='pending' WHERE id=@id", Param("@id", id));
        }

        /// <summary>
        /// Completed rows stay in the table, excluded from every active-status query, until
        /// PurgeCompletedOutbox deletes them.
        /// </summary>
        public void MarkOutboxCompleted(string id)
        {
            _db.Execute("UPDATE sync_outbox SET status='completed', error=NULL WHERE id=@id",
                Param("@id", id));
        }

        /// <summary>
        /// Keeps the row active: 'failed' is one of the statuses ListPendingOutbox returns, so it
        /// will be retried. The text is what RepairSessionNotOpenOutboxFailures later searches.
        /// </summary>
        public void MarkOutboxFailed(string id, string error)
        {
            _db.Execute("UPDATE sync_outbox SET status='failed', error=@e WHERE id=@id",
                Param("@e", error), Param("@id", id));
        }

        /// <summary>Comprueba si una orden sigue en cola (podría haber sido completada por datos relacionados ya en la nube).</summary>
        public bool IsOutboxEntryActive(string id)
        {
            // A null or empty id, an unknown id and a completed row all count as inactive. The
            // status is compared case-insensitively against the three active values.
            if (string.IsNullOrEmpty(id)) return false;
            var status = _db.Scalar("SELECT status FROM sync_outbox WHERE id=@id", Param("@id", id)) as string;
            return string.Equals(status, "pending", StringComparison.OrdinalIgnoreCase)
                || string.Equals(status, "failed", StringComparison.OrdinalIgnoreCase)
                || string.Equals(status, "syncing", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Elimina órdenes ya sincronizadas para no repetirlas.</summary>
        public void PurgeCompletedOutbox()
        {
            // Called after batches of completions, for example from CompletePendingSessionOutbox,
            // so the outbox does not grow without bound.
            _db.Execute("DELETE FROM sync_outbox WHERE status='completed'");
        }

        /// <summary>
        /// Links an id created on this terminal to the id the cloud assigned. INSERT OR REPLACE
        /// keyed on the local id means a later mapping for the same local id replaces the earlier
        /// one. Calls with either id missing are ignored.
        /// </summary>
        public void MapSyncId(string localId, string cloudId, string entityType)
        {
            if (string.IsNullOrEmpty(localId) || string.IsNullOrEmpty(cloudId)) return;
            _db.Execute(
                @"INSERT OR REPLACE INTO sync_id_map (local_id, cloud_id, entity_type)
              VALUES (@l,@c,@t)",
                Param("@l", localId), Param("@c", cloudId), Param("@t", entityType));
        }

        /// <summary>
        /// Local-to-cloud direction of the map; ResolveLocalIdFromCloudId is the reverse lookup on
        /// the same table.
        /// </summary>
        public string ResolveSyncId(string localId)
        {
            if (string.IsNullOrEmpty(localId)) return null;
            return _db.Scalar(
                "SELECT cloud_id FROM sync_id_map WHERE local_id=@l",
                Param("@l", localId)) as string;
        }

        /// <summary>
        /// Resuelve el id de sesión en la nube.
        /// Devuelve null si la sesión aún no se sincronizó.
        /// </summary>
        public string TryResolveCloudSessionId(string sessionId)
        {
            // The checks run in order, and the first match decides. Example: a session opened
            // offline as "L1" whose OPEN_SESSION row is still queued has no mapping, so the
            // pending check returns null and callers wait. Once synced and mapped to "C7", the
            // first check returns "C7".
            if (string.IsNullOrEmpty(sessionId)) return null;

            var mapped = ResolveSyncId(sessionId);
            if (!string.IsNullOrEmpty(mapped)) return mapped;

            // A session whose open is still queued has no cloud id yet, even if its row exists
            // locally, so this check must come before SessionExists.
            if (HasPendingOpenSessionForLocalId(sessionId)) return null;

            // A row found under this id with no mapping and no queued open is returned unchanged,
            // as is an id that the map already holds as a cloud id.
            if (SessionExists(sessionId)) return sessionId;

            if (!string.IsNullOrEmpty(ResolveLocalIdFromCloudId(sessionId))) return sessionId;

            return null;
        }

        public bool HasPendingOpenSessionForLocalId(string localSessionId)
        {
            // The outbox stores payloads as JSON text, so every active OPEN_SESSION row is parsed
            // and its localSessionId compared case-insensitively. The cost grows with the number
            // of queued opens.
            if (string.IsNullOrEmpty(localSessionId)) return false;
            using (var cmd = _db.Connection.CreateCommand())
            {
                cmd.CommandText = @"SELECT payload_json FROM sync_outbox
                  WHERE entity_type='OPEN_SESSION' AND status IN ('pending', 'failed', 'syncing')";
                using (var r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        var payload = JsonHelper.ParseObject(r.GetString(0));
                        var lid = JsonHelper.GetString(payload, "localSessionId");
                        if (string.Equals(lid, localSessionId, StringComparison.OrdinalIgnoreCase))
                            return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// True si la sesión en este equipo ya está cerrada.
        /// No usar cuando solo falta table_sessions: al refrescar mesas suele faltar antes de la primera sync.
        /// </summary>
        public bool IsSessionClosedLocally(string sessionId)
        {
            // A session may be known under its local id, its cloud id, or both. Each form is tried
            // and the row under it checked for CLOSED. A missing row gives a null status, which
            // does not count as closed.
            if (string.IsNullOrEmpty(sessionId)) return false;

            if (IsClosedSessionStatus(GetSessionStatus(sessionId))) return true;

            var cloudId = ResolveSyncId(sessionId);
            if (!string.IsNullOrEmpty(cloudId) && IsClosedSessionStatus(GetSessionStatus(cloudId)))
                return true;

            var localId = ResolveLocalIdFromCloudId(sessionId);
            if (!string.IsNullOrEmpty(localId) && IsClosedSessionStatus(GetSessionStatus(localId)))
                return true;

            return false;
        }

        public bool IsSessionAbsentLocally(string sessionId)
        {
            // The inverse view of existence: null or empty counts as absent. The id is tried
            // directly, through the map in both directions, and finally a queued open with that
            // local id keeps it from counting as absent.
            if (string.IsNullOrEmpty(sessionId)) return true;
            if (SessionExists(sessionId)) return false;

            var cloudId = ResolveSyncId(sessionId);
            if (!string.IsNullOrEmpty(cloudId) && SessionExists(cloudId)) return false;

            var localId = ResolveLocalIdFromCloudId(sessionId);
            if (!string.IsNullOrEmpty(localId) && SessionExists(localId)) return false;

            // Reached only when no row exists under any form of the id; a still-queued open means
            // the session will exist once it syncs.
            return !HasPendingOpenSessionForLocalId(sessionId);
        }

        /// <summary>Marca como completadas órdenes pendientes de una sesión cerrada en nube (error 404).</summary>
        public int CompletePendingSessionOutbox(string sessionId, params string[] entityTypes)
        {
            // Collects every form of the id, so payloads that refer to the session by local or
            // cloud id both match. Example: "C7" mapped from "L1" gives the set {"C7", "L1"}.
            if (string.IsNullOrEmpty(sessionId)) return 0;

            var matchIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { sessionId };
            var cloudId = ResolveSyncId(sessionId);
            if (!string.IsNullOrEmpty(cloudId)) matchIds.Add(cloudId);
            var localId = ResolveLocalIdFromCloudId(sessionId);
            if (!string.IsNullOrEmpty(localId)) matchIds.Add(localId);

            // No types given means every active entry that references the session is completed,
            // not just some kinds.
            HashSet<string> typeSet = null;
            if (entityTypes != null && entityTypes.Length > 0)
            {
                typeSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var t in entityTypes) typeSet.Add(t);
            }

            int count = 0;
            // Each matching entry is marked completed one by one and counted. The purge runs only
            // when something changed, and it also removes completed rows left by earlier calls.
            foreach (var entry in ListPendingOutbox())
            {
                if (typeSet != null && !typeSet.Contains(entry.EntityType)) continue;
                var payload = JsonHelper.ParseObject(entry.PayloadJson);
                if (!OutboxReferencesSession(payload, matchIds)) continue;
                MarkOutboxCompleted(entry.Id);
                count++;
            }

            if (count > 0) PurgeCompletedOutbox();
            return count;
        }

        /// <summary>Repara fallos guardados tras respuestas inválidas de la nube en items/descuentos/cierres.</summary>
        public int RepairSessionNotOpenOutboxFailures()
        {
            // Two passes. First, entries whose stored error contains the "account not open"
            // message are collected by session id. Entries that carry neither id are completed on
            // the spot. Then CompletePendingSessionOutbox clears every active entry for each
            // collected session, of any type, with or without an error. The return value adds both
            // counts.
            int fixedCount = 0;
            var sessionIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var entry in ListPendingOutbox())
            {
                if (!IsStoredSessionNotOpenError(entry.Error)) continue;
                var payload = JsonHelper.ParseObject(entry.PayloadJson);
                var sid = JsonHelper.GetString(payload, "sessionId");
                var localSid = JsonHelper.GetString(payload, "localSessionId");
                // sessionId wins over localSessionId when a payload carries both, so only one id
                // per entry is collected. CompletePendingSessionOutbox then expands it through the
                // id map.
                if (!string.IsNullOrEmpty(sid)) sessionIds.Add(sid);
                else if (!string.IsNullOrEmpty(localSid)) sessionIds.Add(localSid);
                else
                {
                    MarkOutboxCompleted(entry.Id);
                    fixedCount++;
                }
            }

            foreach (var sid in sessionIds)
                fixedCount += CompletePendingSessionOutbox(sid);

            return fixedCount;
        }

        private static bool IsStoredSessionNotOpenError(string error)
        {
            // Match is a case-insensitive substring search on the stored error text, so the
            // message may appear anywhere inside a longer error.
            return !string.IsNullOrEmpty(error)
                && error.IndexOf("La cuenta no está abierta", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool OutboxReferencesSession(Dictionary<string, object> payload,
            HashSet<string> matchIds)
        {
            // An unparsable payload (null) or an empty match set never matches. Both the sessionId
            // and localSessionId fields are checked, so either one is enough.
            if (payload == null || matchIds == null || matchIds.Count == 0) return false;
            var sid = JsonHelper.GetString(payload, "sessionId");
            if (!string.IsNullOrEmpty(sid) && matchIds.Contains(sid)) return true;
            var localSid = JsonHelper.GetString(payload, "localSessionId");
            return !string.IsNullOrEmpty(localSid) && matchIds.Contains(localSid);
        }

        private static bool IsClosedSessionStatus(string status)
        {
            // CLOSED is the only status treated as closed; null, OPEN or any other value returns
            // false.
            return string.Equals(status, "CLOSED", StringComparison.OrdinalIgnoreCase);
        }

        public string ResolveLocalIdFromCloudId(string cloudId)
        {
            // Reverse of ResolveSyncId. If several local ids were mapped to the same cloud id,
            // which one the query returns is not fixed by the SQL.
            if (string.IsNullOrEmpty(cloudId)) return null;
            return _db.Scalar(
                "SELECT local_id FROM sync_id_map WHERE cloud_id=@c",
                Param("@c", cloudId)) as string;
        }

        public HashSet<string> CollectSessionIdsReferencedByPendingOutbox()
        {
            // Every active outbox entry adds both of its session ids when present, compared
            // case-insensitively. Refresh methods treat any id in this set as having unsent local
            // work.
            var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in ListPendingOutbox())
            {
                var payload = JsonHelper.ParseObject(entry.PayloadJson);
                var sid = JsonHelper.GetString(payload, "sessionId");
                if (!string.IsNullOrEmpty(sid)) ids.Add(sid);
                var localSid = JsonHelper.GetString(payload, "localSessionId");
                if (!string.IsNullOrEmpty(localSid)) ids.Add(localSid);
            }
            return ids;
        }

        public IList<Dictionary<string, object>> ListAreasWithTables(
            string restaurantId)
        {
            // Areas are ordered by sort_order and then name. Each area's tables are read with a
            // second command while this reader is still open on the same connection.
            var areas = new List<Dictionary<string, object>>();
            using (var cmd = _db.Connection.CreateCommand())
            {
                cmd.CommandText = "SELECT id, name FROM table_areas WHERE restaurant_id = @r ORDER BY sort_order, name";
                cmd.Parameters.AddWithValue("@r", restaurantId);
                using (var r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        var areaId = r.GetString(0);
                        areas.Add(new Dictionary<string, object>
                        {
                            { "id", areaId },
                            { "name", r.GetString(1) },
                            { "tables", ListTablesForArea(restaurantId, areaId) }
                        });
                    }
                }
            }
            return areas;
        }

        private IList<object> ListTablesForArea(string restaurantId, string areaId)
        {
            var tables = new List<object>();
            using (var cmd = _db.Connection.CreateCommand())
            {
                // Positions are stored as REAL and returned as whole numbers. Math.Round uses
                // banker's rounding by default, so 12.5 becomes 12 and 13.5 becomes 14.
                cmd.CommandText = @"SELECT id, number, capacity, status, pos_x, pos_y FROM tables
                  WHERE restaurant_id = @r AND area_id = @a ORDER BY number";
                cmd.Parameters.AddWithValue("@r", restaurantId);
                cmd.Parameters.AddWithValue("@a", areaId);
                using (var r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        tables.Add(new Dictionary<string, object>
                        {
                            { "id", r.GetString(0) },
                            { "number", r.GetString(1) },
                            { "capacity", r.GetInt32(2) },
                            { "status", r.GetString(3) },
                            { "position", new Dictionary<string, object>
                                {
                                    { "x", (int)Math.Round(r.GetDouble(4)) },
                                    { "y", (int)Math.Round(r.GetDouble(5)) }
                                }
                            }
                        });
                    }
                }
            }
            return tables;
        }

        public void UpdateTablePositions(string restaurantId,
            IList<object> positions)
        {
            // Updates only position columns and only rows matching both restaurant and table id;
            // unknown table ids update nothing without error.
            if (positions == null || positions.Count == 0) return;

            foreach (var entry in positions)
            {
                var item = entry as Dictionary<string, object>;
                if (item == null) continue;
                var tableId = JsonHelper.GetString(item, "tableId");
                var pos = JsonHelper.GetObject(item, "position");
                // Entries that are not objects, or lack a tableId or position object, are skipped.
                // A missing x or y becomes 0, so {"x": 40} places the table at (40, 0).
                if (string.IsNullOrEmpty(tableId) || pos == null) continue;
                var x = JsonHelper.GetInt(pos, "x") ?? 0;
                var y = JsonHelper.GetInt(pos, "y") ?? 0;
                _db.Execute(
                    "UPDATE tables SET pos_x = @x, pos_y = @y WHERE restaurant_id = @r AND id = @t",
                    Param("@x", (double)x),
                    Param("@y", (double)y),
                    Param("@r", restaurantId),
                    Param("@t", tableId));
            }
        }

        public IList<Dictionary<string, object>> ListActiveSessions(
            string restaurantId)
        {
            // List used for the floor view; no items, just session headers with the table number.
            return ListActiveSessionsInternal(restaurantId, includeItems: false);
        }

        public IList<Dictionary<string, object>>
            ListActiveSessionsForBootstrap(string restaurantId)
        {
            // Same query with each session's items attached, one extra query per session.
            return ListActiveSessionsInternal(restaurantId, includeItems: true);
        }

        private IList<Dictionary<string, object>>
            ListActiveSessionsInternal(string restaurantId, bool includeItems)
        {
            var list = new List<Dictionary<string, object>>();
            using (var cmd = _db.Connection.CreateCommand())
            {
                // Only OPEN sessions, oldest first. The LEFT JOIN keeps sessions whose table row
                // is missing; their table number comes back as null. The ordinals used below
                // depend on this column order.
                cmd.CommandText = @"SELECT s.id, s.table_id, s.status, s.guest_count, s.subtotal, s.discount, s.total,
                  s.waiter_name, s.comanda_round, t.number
                  FROM table_sessions s
                  LEFT JOIN tables t ON t.id = s.table_id
                  WHERE s.restaurant_id = @r AND s.status = 'OPEN'
                  ORDER BY s.opened_at";
                cmd.Parameters.AddWithValue("@r", restaurantId);
                using (var r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        var sessionId = r.GetString(0);
                        var item = new Dictionary<string, object>
                        {
                            { "id", sessionId },
                            { "tableId", r.GetString(1) },
                            { "status", r.GetString(2) },
                            { "guestCount", r.GetInt32(3) },
                            { "subtotal", r.GetDecimal(4) },
                            { "total", r.GetDecimal(6) },
                            { "waiterName", r.IsDBNull(7) ? null : r.GetString(7) },
                            { "comandaRound", r.GetInt32(8) },
                            { "table", new Dictionary<string, object>
                                {
                                    { "number", r.IsDBNull(9) ? null : r.GetString(9) }
                                }
                            }
                        };
                        // Items are read with another command while this reader is open, as in
                        // ListAreasWithTables.
                        if (includeItems) item["items"] = ListSessionItems(sessionId);
                        list.Add(item);
                    }
                }
            }
            return list;
        }

        public void ReplaceOpenSessionsFromCloud(string restaurantId,
            IList<Dictionary<string, object>> sessions)
        {
            // Reads the ids with queued local work once, before any change, so sessions with
            // unsent changes are neither deleted nor overwritten by the snapshot. A null sessions
            // list acts as an empty snapshot. That removes every open local session that is not
            // protected by queued work.
            var pending = CollectSessionIdsReferencedByPendingOutbox();
            var cloudList = new List<Dictionary<string, object>>();
            var cloudOpenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Only OPEN sessions from the snapshot are used, compared case-insensitively; closed
            // or unknown statuses are ignored rather than applied.
            foreach (var session in sessions ?? new List<Dictionary<string, object>>())
            {
                if (session == null) continue;
                if (!string.Equals(JsonHelper.GetString(session, "status"), "OPEN", StringComparison.OrdinalIgnoreCase))
                    continue;
                cloudList.Add(session);
                var cid = JsonHelper.GetString(session, "id");
                if (!string.IsNullOrEmpty(cid)) cloudOpenIds.Add(cid);
            }

            // Quitar sesiones OPEN que ya no están en la nube (otro equipo las cerró). No borrar trabajo offline pendiente.
            foreach (var localSessionId in ListOpenSessionIds(restaurantId))
            {
                // Sessions referenced by pending, failed or syncing outbox entries are skipped
                // whatever the cloud says.
                if (pending.Contains(localSessionId)) continue;

                var cloudId = ResolveSyncId(localSessionId);
                // With no cloud mapping, a session opened here waits for its queued open (asked
                // again now: it may have been opened since the pending set was read) and is kept.
                // Otherwise the row was received from the cloud and is stored under its cloud id.
                if (string.IsNullOrEmpty(cloudId))
                {
                    if (HasPendingOpenSessionForLocalId(localSessionId)) continue;
                    cloudId = localSessionId;
                }

                // The session is no longer open in the cloud, so another terminal
                // closed it. The local row and its items are removed.
                if (!cloudOpenIds.Contains(cloudId))
                {
                    DeleteSessionAndItems(localSessionId);
                }
                else
                {
                    // The header is refreshed from the cloud copy, but items are not replaced
                    // here; the second loop handles items only for rows stored under the cloud id.
                    var cloudSession = FindCloudSession(cloudList, cloudId);
                    if (cloudSession != null)
                        UpdateSessionMetadataFromCloud(restaurantId, localSessionId, cloudSession);
                }
            }

            foreach (var session in cloudList)
            {
                // Second pass: cloud sessions are inserted or refreshed under their cloud id.
                // Entries without an id are dropped.
                var id = JsonHelper.GetString(session, "id");
                if (string.IsNullOrEmpty(id)) continue;
                // A cloud id that maps to a local id belongs to a session created here; its row
                // lives under the local id and was refreshed in the first loop, so no second copy
                // is made.
                if (!string.IsNullOrEmpty(ResolveLocalIdFromCloudId(id))) continue;
                if (SessionExists(id))
                {
                    // A row already closed on this terminal keeps its state. A late snapshot must
                    // not reopen it. One with queued changes is left untouched, as above.
                    if (!string.Equals(GetSessionStatus(id), "CLOSED", StringComparison.OrdinalIgnoreCase) &&
                        !pending.Contains(id))
                    {
                        UpdateSessionMetadataFromCloud(restaurantId, id, session);
                        ReplaceSessionItemsFromCloud(id, session);
                    }
                }
                else
                {
                    // New sessions get their header first and then their items, which are inserted
                    // with this id as session_id.
                    InsertSessionHeaderFromCloud(restaurantId, session);
                    ReplaceSessionItemsFromCloud(id, session);
                }
            }
        }

        public string GetSessionStatus(string sessionId)
        {
            // Returns null for a null or empty id and for an unknown id; callers compare the
            // result with CLOSED or OPEN.
            if (string.IsNullOrEmpty(sessionId)) return null;
            return _db.Scalar(
                "SELECT status FROM table_sessions WHERE id = @id",
                Param("@id", sessionId)) as string;
        }

        private IList<string> ListOpenSessionIds(string restaurantId)
        {
            var list = new List<string>();
            using (var cmd = _db.Connection.CreateCommand())
            {
                // Unlike ListActiveSessionsInternal, only ids are read, with no join and no
                // ordering.
                cmd.CommandText = "SELECT id FROM table_sessions WHERE restaurant_id = @r AND status = 'OPEN'";
                cmd.Parameters.AddWithValue("@r", restaurantId);
                using (var r = cmd.ExecuteReader())
                {
                    while (r.Read()) list.Add(r.GetString(0));
                }
            }
            return list;
        }

        private static Dictionary<string, object> FindCloudSession(
            IList<Dictionary<string, object>> sessions,
            string cloudId)
        {
            // Linear scan with case-insensitive id comparison; null entries are skipped, and the
            // first match wins if the snapshot repeats an id.
            foreach (var s in sessions)
            {
                if (s == null) continue;
                if (string.Equals(JsonHelper.GetString(s, "id"), cloudId, StringComparison.OrdinalIgnoreCase))
                    return s;
            }
            return null;
        }

        public bool SessionExists(string sessionId)
        {
            // A null id becomes a NULL parameter, and "id = NULL" matches no row in SQL, so the
            // result is false.
            return Convert.ToInt32(_db.Scalar(
                "SELECT COUNT(*) FROM table_sessions WHERE id = @id",
                Param("@id", sessionId)) ?? 0) > 0;
        }

        private void DeleteSessionAndItems(string sessionId)
        {
            // Items go first, then the header, so no items are left pointing at a removed session
            // even if the second statement fails.
            _db.Execute("DELETE FROM session_items WHERE session_id = @id", Param("@id", sessionId));
            _db.Execute("DELETE FROM table_sessions WHERE id = @id", Param("@id", sessionId));
        }

        private void UpdateSessionMetadataFromCloud(string restaurantId, string sessionId,
            Dictionary<string, object> cloudSession)
        {
            // A row already closed on this terminal is left as it is, so a snapshot taken before
            // the close cannot reopen it.
            if (string.Equals(GetSessionStatus(sessionId), "CLOSED", StringComparison.OrdinalIgnoreCase))
                return;

            // The table id comes from tableId and otherwise from the nested table object's id. An
            // openedAt that does not parse falls back to the current time, so the stored value
            // always has the "o" format.
            var table = JsonHelper.GetObject(cloudSession, "table");
            var tableId = JsonHelper.GetString(cloudSession, "tableId");
            if (string.IsNullOrEmpty(tableId) && table != null)
                tableId = JsonHelper.GetString(table, "id");

            DateTime opened;
            if (!DateTime.TryParse(JsonHelper.GetString(cloudSession, "openedAt"), out opened))
                opened = DateTime.UtcNow;

            // The status is copied from the cloud, defaulting to OPEN. A missing guest count or
            // comanda round becomes 0. The WHERE also filters by restaurant, so an id from another
            // restaurant updates nothing.
            _db.Execute(
                @"UPDATE table_sessions SET
                table_id = @t,
                status = @st,
                guest_count = @g,
                waiter_name = @w,
                session_number = @sn,
                subtotal = @sub,
                discount = @dis,
                total = @tot,
                comanda_round = @cr,
                opened_at = @o
              WHERE restaurant_id = @r AND id = @id",
                Param("@t", tableId),
                Param("@st", JsonHelper.GetString(cloudSession, "status") ?? "OPEN"),
                Param("@g", JsonHelper.GetInt(cloudSession, "guestCount") ?? 0),
                Param("@w", JsonHelper.GetString(cloudSession, "waiterName")),
                Param("@sn", JsonHelper.GetString(cloudSession, "sessionNumber")),
                Param("@sub", JsonHelper.GetDecimal(cloudSession, "subtotal")),
                Param("@dis", JsonHelper.GetDecimal(cloudSession, "discount")),
                Param("@tot", JsonHelper.GetDecimal(cloudSession, "total")),
                Param("@cr", JsonHelper.GetInt(cloudSession, "comandaRound") ?? 0),
                Param("@o", opened.ToString("o")),
                Param("@r", restaurantId),
                Param("@id", sessionId));
        }

        /// <summary>
        /// The cloud session's items under their cloud ids, so closes map them directly. One
        /// transaction, so a read or close on another thread never finds the account empty.
        /// </summary>
        private void ReplaceSessionItemsFromCloud(string sessionId,
            Dictionary<string, object> cloudSession)
        {
            // Delete and reinserts run inside one transaction. If any insert throws, the
            // transaction is disposed without Commit and rolled back, leaving the previous items
            // in place.
            using (var transaction = _db.Connection.BeginTransaction())
            {
                _db.Execute("DELETE FROM session_items WHERE session_id = @id", Param("@id", sessionId));
                foreach (var raw in JsonHelper.GetList(cloudSession, "items"))
                {
                    var item = raw as Dictionary<string, object>;
                    if (item == null) continue;
                    var modifiers = JsonHelper.GetList(item, "modifiers");
                    // The modifiers list is serialized into a modifiersJson key added to the item
                    // dictionary itself, because InsertSessionItem reads modifiers only under that
                    // key. An empty list is stored as NULL.
                    item["modifiersJson"] = modifiers.Count > 0 ? JsonHelper.Serialize(modifiers) : null;
                    // InsertSessionItem reads id, dishId, name, quantity, unitPrice, subtotal and
                    // kitchenStatus with the indexer, so a cloud item missing any of them throws
                    // and aborts the whole replacement.
                    InsertSessionItem(sessionId, item);
                }
                transaction.Commit();
            }
        }

        private void InsertSessionHeaderFromCloud(string restaurantId,
            Dictionary<string, object> session)
        {
            // Same field fallbacks as UpdateSessionMetadataFromCloud, but INSERT OR REPLACE writes
            // the full row, including restaurant_id, so it also works when no row exists yet.
            var table = JsonHelper.GetObject(session, "table");
            var tableId = JsonHelper.GetString(session, "tableId");
            if (string.IsNullOrEmpty(tableId) && table != null)
                tableId = JsonHelper.GetString(table, "id");
            DateTime opened;
            if (!DateTime.TryParse(JsonHelper.GetString(session, "openedAt"), out opened))
                opened = DateTime.UtcNow;

            _db.Execute(
                @"INSERT OR REPLACE INTO table_sessions
                  (id, restaurant_id, table_id, status, guest_count, waiter_name, session_number, subtotal, discount, total, comanda_round, opened_at)
                  VALUES (@id,@r,@t,@st,@g,@w,@sn,@sub,@dis,@tot,@cr,@o)",
                Param("@id", JsonHelper.GetString(session, "id")),
                Param("@r", restaurantId),
                Param("@t", tableId),
                Param("@st", JsonHelper.GetString(session, "status") ?? "OPEN"),
                Param("@g", JsonHelper.GetInt(session, "guestCount") ?? 0),
                Param("@w", JsonHelper.GetString(session, "waiterName")),
                Param("@sn", JsonHelper.GetString(session, "sessionNumber")),
                Param("@sub", JsonHelper.GetDecimal(session, "subtotal")),
                Param("@dis", JsonHelper.GetDecimal(session, "discount")),
                Param("@tot", JsonHelper.GetDecimal(session, "total")),
                Param("@cr", JsonHelper.GetInt(session, "comandaRound") ?? 0),
                Param("@o", opened.ToString("o")));
        }

        /// <summary>
        /// Returns null when no session with this id belongs to the restaurant. Items are read
        /// while the header reader is still open.
        /// </summary>
        public Dictionary<string, object> GetSessionDetail(string restaurantId, string sessionId)
        {
            using (var cmd = _db.Connection.CreateCommand())
            {
                cmd.CommandText = @"SELECT s.id, s.table_id, s.status, s.guest_count, s.subtotal, s.discount, s.total,
                  s.waiter_name, s.session_number, s.comanda_round, t.number
                  FROM table_sessions s LEFT JOIN tables t ON t.id = s.table_id
                  WHERE s.restaurant_id = @r AND s.id = @id";
                cmd.Parameters.AddWithValue("@r", restaurantId);
                cmd.Parameters.AddWithValue("@id", sessionId);
                using (var r = cmd.ExecuteReader())
                {
                    if (!r.Read()) return null;
                    return BuildSessionDict(r, ListSessionItems(sessionId));
                }
            }
        }

        /// <summary>
        /// Same as GetSessionDetail without the restaurant filter, for callers that know only the
        /// session id.
        /// </summary>
        public Dictionary<string, object> GetSessionDetailById(string sessionId)
        {
            using (var cmd = _db.Connection.CreateCommand())
            {
                cmd.CommandText = @"SELECT s.id, s.table_id, s.status, s.guest_count, s.subtotal, s.discount, s.total,
                  s.waiter_name, s.session_number, s.comanda_round, t.number
                  FROM table_sessions s LEFT JOIN tables t ON t.id = s.table_id
                  WHERE s.id = @id";
                cmd.Parameters.AddWithValue("@id", sessionId);
                using (var r = cmd.ExecuteReader())
                {
                    if (!r.Read()) return null;
                    return BuildSessionDict(r, ListSessionItems(sessionId));
                }
            }
        }

        /// <summary>
        /// Ordinals 0 to 10 follow the shared SELECT of the two detail queries. Any change to those
        /// column lists must be made here too.
        /// </summary>
        private Dictionary<string, object> BuildSessionDict(
            SQLiteDataReader reader, IList<object> items)
        {
            return new Dictionary<string, object>
                {
                    { "id", reader.GetString(0) },
                    { "tableId", reader.GetString(1) },
                    { "status", reader.GetString(2) },
                    { "guestCount", reader.GetInt32(3) },
                    { "subtotal", reader.GetDecimal(4) },
                    { "discount", reader.GetDecimal(5) },
                    { "total", reader.GetDecimal(6) },
                    { "waiterName", reader.IsDBNull(7) ? null : reader.GetString(7) },
                    { "sessionNumber", reader.IsDBNull(8) ? null : reader.GetString(8) },
                    { "comandaRound", reader.GetInt32(9) },
                    { "table", new Dictionary<string, object>
                        {
                            { "number", reader.IsDBNull(10) ? null : reader.GetString(10) }
                        }
                    },
                    { "items", items }
                };
        }

        private IList<object> ListSessionItems(string sessionId)
        {
            var items = new List<object>();
            using (var cmd = _db.Connection.CreateCommand())
            {
                // rowid order is insertion order, so items appear in the order they were added or
                // in the order of the cloud's items list after a replacement.
                cmd.CommandText = @"SELECT id, dish_id, name, quantity, unit_price, subtotal, kitchen_status, notes, paid_in_order_id, modifiers_json
                  FROM session_items WHERE session_id = @s ORDER BY rowid";
                cmd.Parameters.AddWithValue("@s", sessionId);
                using (var r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        var item = new Dictionary<string, object>
                        {
                            { "id", r.GetString(0) },
                            { "dishId", r.IsDBNull(1) ? null : r.GetString(1) },
                            { "name", r.GetString(2) },
                            { "quantity", r.GetInt32(3) },
                            { "unitPrice", r.GetDecimal(4) },
                            { "subtotal", r.GetDecimal(5) },
                            { "kitchenStatus", r.GetString(6) },
                            { "notes", r.IsDBNull(7) ? null : r.GetString(7) },
                            { "paidInOrderId", r.IsDBNull(8) ? null : r.GetString(8) }
                        };
                        // Modifiers appear in the output only when stored; NULL or empty text
                        // leaves the key out rather than giving an empty list.
                        if (!r.IsDBNull(9))
                        {
                            var modifiersJson = r.GetString(9);
                            if (!string.IsNullOrEmpty(modifiersJson))
                                item["modifiers"] = JsonHelper.ParseArray(modifiersJson);
                        }
                        items.Add(item);
                    }
                }
            }
            return items;
        }

        public void SetTableStatus(string restaurantId, string tableId, string status)
        {
            // Writes the status as given, without checking it against open sessions;
            // HasOpenSessionForTable answers that separately.
            _db.Execute(
                "UPDATE tables SET status = @s WHERE restaurant_id = @r AND id = @t",
                new SQLiteParameter("@s", status),
                new SQLiteParameter("@r", restaurantId),
                new SQLiteParameter("@t", tableId));
        }

        public bool HasOpenSessionForTable(string restaurantId, string tableId)
        {
            // Counts only OPEN sessions for the table, so a table whose sessions are all closed
            // reports false.
            return Convert.ToInt32(_db.Scalar(
                "SELECT COUNT(*) FROM table_sessions WHERE restaurant_id = @r AND table_id = @t AND status = 'OPEN'",
                new SQLiteParameter("@r", restaurantId),
                new SQLiteParameter("@t", tableId))) > 0;
        }

        public Dictionary<string, object> GetTable(string restaurantId, string tableId)
        {
            using (var cmd = _db.Connection.CreateCommand())
            {
                // Plain lookup without area or position; null when the table is not in this
                // restaurant.
                cmd.CommandText = "SELECT id, number, capacity, status FROM tables WHERE restaurant_id = @r AND id = @t";
                cmd.Parameters.AddWithValue("@r", restaurantId);
                cmd.Parameters.AddWithValue("@t", tableId);
                using (var r = cmd.ExecuteReader())
                {
                    if (!r.Read()) return null;
                    return new Dictionary<string, object>
                    {
                        { "id", r.GetString(0) },
                        { "number", r.GetString(1) },
                        { "capacity", r.GetInt32(2) },
                        { "status", r.GetString(3) }
                    };
                }
            }
        }

        public Dictionary<string, object> GetDish(string restaurantId, string dishId)
        {
            using (var cmd = _db.Connection.CreateCommand())
            {
                // price prefers the dish's salon price. For example, price 10.00 with salon_price
                // 12.00 returns 12.00, and with salon_price NULL returns 10.00.
                cmd.CommandText = "SELECT id, name, price, salon_price FROM menu_dishes WHERE restaurant_id = @r AND id = @d";
                cmd.Parameters.AddWithValue("@r", restaurantId);
                cmd.Parameters.AddWithValue("@d", dishId);
                using (var r = cmd.ExecuteReader())
                {
                    if (!r.Read()) return null;
                    decimal? salon = r.IsDBNull(3) ? (decimal?)null : r.GetDecimal(3);
                    return new Dictionary<string, object>
                    {
                        { "id", r.GetString(0) },
                        { "name", r.GetString(1) },
                        { "price", salon ?? r.GetDecimal(2) }
                    };
                }
            }
        }

        public void InsertSession(string restaurantId, Dictionary<string, object> session)
        {
            // Every listed key must be present in the dictionary, since the indexer throws on a
            // missing key. Null values become SQL NULL through Param.
            _db.Execute(
                @"INSERT INTO table_sessions
              (id, restaurant_id, table_id, status, guest_count, waiter_name, session_number, subtotal, discount, total, comanda_round, opened_at)
              VALUES (@id,@r,@t,@st,@g,@w,@sn,@sub,@dis,@tot,@cr,@o)",
                Param("@id", session["id"]), Param("@r", restaurantId), Param("@t", session["tableId"]),
                Param("@st", session["status"]), Param("@g", session["guestCount"]), Param("@w", session["waiterName"]),
                Param("@sn", session["sessionNumber"]), Param("@sub", session["subtotal"]),
                Param("@dis", session["discount"]), Param("@tot", session["total"]),
                Param("@cr", session["comandaRound"]), Param("@o", session["openedAt"]));
        }

        public void UpdateSessionTotals(string sessionId, decimal subtotal, decimal discount, decimal total, int comandaRound)
        {
            // Overwrites the totals and comanda round with the values passed in; nothing here
            // recomputes them from the items.
            _db.Execute(
                "UPDATE table_sessions SET subtotal=@s, discount=@d, total=@t, comanda_round=@c WHERE id=@id",
                Param("@s", subtotal), Param("@d", discount), Param("@t", total), Param("@c", comandaRound),
                Param("@id", sessionId));
        }

        public void CloseSessionRow(string sessionId)
        {
            // Closing also zeroes subtotal and total. The row is kept, and its CLOSED status is
            // what stops later cloud snapshots from reopening it.
            _db.Execute(
                "UPDATE table_sessions SET status='CLOSED', total=0, subtotal=0 WHERE id=@id",
                Param("@id", sessionId));
        }

        public void InsertSessionItem(string sessionId, Dictionary<string, object> item)
        {
            // notes, paidInOrderId and modifiersJson are optional keys and default to NULL; the
            // other fields are required.
            _db.Execute(
                @"INSERT INTO session_items
              (id, session_id, dish_id, name, quantity, unit_price, subtotal, kitchen_status, notes, paid_in_order_id, modifiers_json)
              VALUES (@id,@s,@d,@n,@q,@u,@sub,@k,@no,@p,@m)",
                Param("@id", item["id"]), Param("@s", sessionId),
                Param("@d", item["dishId"]), Param("@n", item["name"]),
                Param("@q", item["quantity"]), Param("@u", item["unitPrice"]), Param("@sub", item["subtotal"]),
                Param("@k", item["kitchenStatus"]),
                Param("@no", item.ContainsKey("notes") ? item["notes"] : null),
                Param("@p", item.ContainsKey("paidInOrderId") ? item["paidInOrderId"] : null),
                Param("@m", item.ContainsKey("modifiersJson") ? item["modifiersJson"] : null));
        }

        public void UpdateSessionItemKitchen(string itemId, string kitchenStatus)
        {
            // Updates by item id alone, without a session check.
            _db.Execute(
                "UPDATE session_items SET kitchen_status=@k WHERE id=@id",
                Param("@k", kitchenStatus), Param("@id", itemId));
        }

        public void MarkItemsPaid(string sessionId, IList<string> itemIds, string paidTag)
        {
            // No item ids means "pay the rest": every unpaid item of the session gets the tag and
            // is marked SERVED. Items already tagged keep their earlier tag.
            if (itemIds == null || itemIds.Count == 0)
            {
                _db.Execute(
                    "UPDATE session_items SET paid_in_order_id=@p, kitchen_status='SERVED' WHERE session_id=@s AND paid_in_order_id IS NULL",
                    Param("@p", paidTag), Param("@s", sessionId));
                return;
            }
            // With explicit ids, each item is updated on its own, and the session_id condition
            // ignores ids from other sessions. This branch has no unpaid filter, so listed items
            // get the new tag whatever they had before.
            foreach (var itemId in itemIds)
            {
                _db.Execute(
                    "UPDATE session_items SET paid_in_order_id=@p, kitchen_status='SERVED' WHERE id=@id AND session_id=@s",
                    Param("@p", paidTag), Param("@id", itemId), Param("@s", sessionId));
            }
        }

        public int CountUnpaidItems(string sessionId)
        {
            // Items with a payment tag and CANCELLED items are excluded, so 0 means nothing more
            // is left to pay.
            return Convert.ToInt32(_db.Scalar(
                "SELECT COUNT(*) FROM session_items WHERE session_id=@s AND paid_in_order_id IS NULL AND kitchen_status <> 'CANCELLED'",
                Param("@s", sessionId)) ?? 0);
        }

        public Dictionary<string, object> GetOpenCashRegister(string restaurantId)
        {
            using (var cmd = _db.Connection.CreateCommand())
            {
                // If more than one shift is OPEN, only the one opened most recently is returned.
                // Money columns are read as integers.
                cmd.CommandText = @"SELECT id, status, opened_by_name, opening_float, expected_cash, counted_cash, difference, opened_at, notes, terminal_name
                  FROM cash_register_sessions WHERE restaurant_id = @r AND status = 'OPEN' ORDER BY opened_at DESC LIMIT 1";
                cmd.Parameters.AddWithValue("@r", restaurantId);
                using (var r = cmd.ExecuteReader())
                {
                    if (!r.Read()) return null;
                    // countedCash and difference are null until the shift is closed. The terminal
                    // object is present only when a terminal name was stored.
                    return new Dictionary<string, object>
                    {
                        { "id", r.GetString(0) },
                        { "status", r.GetString(1) },
                        { "openedByName", r.IsDBNull(2) ? null : r.GetString(2) },
                        { "openingFloat", r.GetInt32(3) },
                        { "expectedCash", r.GetInt32(4) },
                        { "countedCash", r.IsDBNull(5) ? (int?)null : r.GetInt32(5) },
                        { "difference", r.IsDBNull(6) ? (int?)null : r.GetInt32(6) },
                        { "openedAt", r.GetString(7) },
                        { "notes", r.IsDBNull(8) ? null : r.GetString(8) },
                        { "terminal", r.IsDBNull(9) ? null : new Dictionary<string, object>
                            { { "name", r.GetString(9) } } }
                    };
                }
            }
        }

        public void InsertCashRegister(string restaurantId, Dictionary<string, object> session)
        {
            // The status is always written as OPEN; openedByName, openingFloat, expectedCash and
            // openedAt are required keys, the rest optional.
            _db.Execute(
                @"INSERT INTO cash_register_sessions
              (id, restaurant_id, status, opened_by_name, opening_float, expected_cash, opened_at, notes, terminal_id, terminal_name)
              VALUES (@id,@r,@st,@o,@f,@e,@at,@n,@ti,@tn)",
                Param("@id", session["id"]), Param("@r", restaurantId),
                Param("@st", "OPEN"), Param("@o", session["openedByName"]),
                Param("@f", session["openingFloat"]), Param("@e", session["expectedCash"]),
                Param("@at", session["openedAt"]), Param("@n", session.ContainsKey("notes") ? session["notes"] : null),
                Param("@ti", session.ContainsKey("terminalId") ? session["terminalId"] : null),
                Param("@tn", session.ContainsKey("terminalName") ? session["terminalName"] : null));
        }

        public void CloseCashRegisterRow(string sessionId, int countedCash, int expected, string notes)
        {
            // The difference is counted minus expected. For example, counted 950 against expected
            // 1000 stores -50, a shortfall; counted 1020 stores +20.
            var diff = countedCash - expected;
            _db.Execute(
                "UPDATE cash_register_sessions SET status='CLOSED', counted_cash=@c, difference=@d, notes=@n WHERE id=@id",
                Param("@c", countedCash), Param("@d", diff), Param("@n", notes), Param("@id", sessionId));
        }

        public void AddExpectedCash(string cashSessionId, int amount)
        {
            // The increment happens inside SQL, so it adds to the current stored value. With
            // expected_cash 1000, amount 250 gives 1250, and a negative amount lowers it.
            _db.Execute(
                "UPDATE cash_register_sessions SET expected_cash = expected_cash + @a WHERE id = @id",
                Param("@a", amount), Param("@id", cashSessionId));
        }

        public IList<Dictionary<string, object>> ListTerminals(string restaurantId)
        {
            var list = new List<Dictionary<string, object>>();
            using (var cmd = _db.Connection.CreateCommand())
            {
                // is_active is stored as an integer and exposed as a boolean; only the value 1
                // counts as active.
                cmd.CommandText = "SELECT id, name, is_active FROM restaurant_terminals WHERE restaurant_id = @r ORDER BY name";
                cmd.Parameters.AddWithValue("@r", restaurantId);
                using (var r = cmd.ExecuteReader())
                {
                    while (r.Read())
                        list.Add(new Dictionary<string, object>
                        {
                            { "id", r.GetString(0) }, { "name", r.GetString(1) }, { "isActive", r.GetInt32(2) == 1 }
                        });
                }
            }
            return list;
        }

        public void UpsertTerminal(string restaurantId, string id, string name)
        {
            // INSERT OR REPLACE rewrites the whole row, so each upsert sets is_active back to 1
            // and stamps last_ping_at with the current UTC time.
            _db.Execute(
                @"INSERT OR REPLACE INTO restaurant_terminals (id, restaurant_id, name, is_active, last_ping_at)
              VALUES (@id,@r,@n,1,@p)",
                Param("@id", id), Param("@r", restaurantId), Param("@n", name),
                Param("@p", DateTime.UtcNow.ToString("o")));
        }

        public string GetTerminalName(string terminalId)
        {
            if (string.IsNullOrEmpty(terminalId)) return null;
            return _db.Scalar(
                "SELECT name FROM restaurant_terminals WHERE id=@id",
                Param("@id", terminalId)) as string;
        }

        public bool TerminalExists(string terminalId)
        {
            // A null or empty id is reported as missing without querying.
            if (string.IsNullOrEmpty(terminalId)) return false;
            return Convert.ToInt32(_db.Scalar(
                "SELECT COUNT(*) FROM restaurant_terminals WHERE id=@id",
                Param("@id", terminalId)) ?? 0) > 0;
        }

        public void MergeTerminalsFromCloud(string restaurantId,
            IList<RestaurantTerminalInfo> terminals)
        {
            // Nothing happens without a restaurant id or a list. Terminals without an id are
            // skipped, and a missing name falls back to the id.
            if (string.IsNullOrEmpty(restaurantId) || terminals == null) return;

            foreach (var terminal in terminals)
            {
                if (terminal == null || string.IsNullOrEmpty(terminal.Id)) continue;
                var name = string.IsNullOrEmpty(terminal.Name) ? terminal.Id : terminal.Name;
                UpsertTerminal(restaurantId, terminal.Id, name);

                // The local list is re-read after each upsert. Any other local terminal whose name
                // matches this cloud terminal's name, case-insensitively, is mapped to the cloud
                // id. For example, local "t-1" named "Caja 1" and cloud "c-9" named "Caja 1" give
                // MapSyncId("t-1", "c-9", "terminal").
                var localRows = ListTerminals(restaurantId);
                foreach (var localRow in localRows)
                {
                    var localId = JsonHelper.GetString(localRow, "id");
                    var localName = JsonHelper.GetString(localRow, "name");
                    if (string.IsNullOrEmpty(localId) || string.IsNullOrEmpty(localName)) continue;
                    if (string.Equals(localId, terminal.Id, StringComparison.OrdinalIgnoreCase)) continue;
                    if (!string.Equals(localName, name, StringComparison.OrdinalIgnoreCase)) continue;
                    MapSyncId(localId, terminal.Id, "terminal");
                }
            }
        }

        public void PingTerminal(string terminalId)
        {
            // Touches only the ping time; an unknown id updates nothing.
            _db.Execute(
                "UPDATE restaurant_terminals SET last_ping_at=@p WHERE id=@id",
                Param("@p", DateTime.UtcNow.ToString("o")),
                Param("@id", terminalId));
        }

        public IList<Dictionary<string, object>> ListMenuCategories(string restaurantId)
        {
            var categories = new List<Dictionary<string, object>>();
            using (var cmd = _db.Connection.CreateCommand())
            {
                // Categories are ordered by sort_order and then name, which keeps the order of the
                // last cloud refresh since ReplaceMenuFromCloud numbers them from 0.
                cmd.CommandText = "SELECT id, name FROM menu_categories WHERE restaurant_id = @r ORDER BY sort_order, name";
                cmd.Parameters.AddWithValue("@r", restaurantId);
                using (var r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        var catId = r.GetString(0);
                        categories.Add(new Dictionary<string, object>
                        {
                            { "id", catId },
                            { "name", r.GetString(1) },
                            { "dishes", ListDishesForCategory(restaurantId, catId) }
                        });
                    }
                }
            }
            return categories;
        }

        private IList<object> ListDishesForCategory(string restaurantId, string categoryId)
        {
            var dishes = new List<object>();
            using (var cmd = _db.Connection.CreateCommand())
            {
                cmd.CommandText = @"SELECT id, name, price, salon_price, is_available_in_salon, image FROM menu_dishes
                  WHERE restaurant_id = @r AND category_id = @c ORDER BY name";
                cmd.Parameters.AddWithValue("@r", restaurantId);
                cmd.Parameters.AddWithValue("@c", categoryId);
                using (var r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        // Dishes flagged unavailable in the salon are skipped, so every dish
                        // returned reports isAvailableInSalon as true.
                        if (r.GetInt32(4) == 0) continue;
                        decimal? salon = r.IsDBNull(3) ? (decimal?)null : r.GetDecimal(3);
                        dishes.Add(new Dictionary<string, object>
                        {
                            { "id", r.GetString(0) },
                            { "name", r.GetString(1) },
                            { "price", r.GetDecimal(2) },
                            { "salonPrice", salon },
                            { "isAvailableInSalon", true },
                            { "image", r.IsDBNull(5) ? null : r.GetString(5) }
                        });
                    }
                }
            }
            return dishes;
        }

        public void ReplaceTablesFromCloud(string restaurantId,
            IList<Dictionary<string, object>> areas)
        {
            // Tables are deleted before their areas, and each area is inserted before its tables.
            // The table rows reference area ids. One transaction, so a read on another thread
            // never finds the floor empty.
            using var transaction = _db.Connection.BeginTransaction();
            // A table whose account still has queued changes keeps its local status: the cloud
            // has not seen the open, close or void yet.
            var localStatus = new Dictionary<string, object>();
            // Only sessions with queued work count. A session id that has no local row, or whose
            // table_id is not text, fails the string pattern and adds nothing. Each table's
            // current status is captured before the delete below wipes it.
            foreach (var sessionId in CollectSessionIdsReferencedByPendingOutbox())
                if (_db.Scalar("SELECT table_id FROM table_sessions WHERE id = @s", Param("@s", sessionId)) is string tableId)
                    localStatus[tableId] = _db.Scalar("SELECT status FROM tables WHERE id = @t", Param("@t", tableId));
            _db.Execute("DELETE FROM tables WHERE restaurant_id = @r", Param("@r", restaurantId));
            _db.Execute("DELETE FROM table_areas WHERE restaurant_id = @r", Param("@r", restaurantId));

            var sortOrder = 0;
            foreach (var area in areas)
            {
                // Areas and tables without an id get a fresh GUID. That id changes on every
                // refresh, so positions saved locally for such tables do not survive the next one.
                var areaId = JsonHelper.GetString(area, "id") ?? Guid.NewGuid().ToString();
                _db.Execute(
                    @"INSERT INTO table_areas (id, restaurant_id, name, sort_order) VALUES (@id,@r,@n,@o)",
                    Param("@id", areaId), Param("@r", restaurantId),
                    Param("@n", JsonHelper.GetString(area, "name") ?? "Salón"),
                    Param("@o", sortOrder++));

                var tables = JsonHelper.GetList(area, "tables");
                foreach (var tEntry in tables)
                {
                    var t = tEntry as Dictionary<string, object>;
                    if (t == null) continue;
                    var pos = JsonHelper.GetObject(t, "position");
                    // The position comes from a nested position object when present, otherwise
                    // from flat positionX/positionY fields. Either missing coordinate becomes 0.
                    var px = pos != null ? JsonHelper.GetInt(pos, "x") ?? 0 : JsonHelper.GetInt(t, "positionX") ?? 0;
                    var py = pos != null ? JsonHelper.GetInt(pos, "y") ?? 0 : JsonHelper.GetInt(t, "positionY") ?? 0;
                    var tableId = JsonHelper.GetString(t, "id") ?? Guid.NewGuid().ToString();
                    // Status precedence: a captured local status wins if it is not null, then the
                    // cloud status, then AVAILABLE. Missing number and capacity default to "?" and
                    // 4.
                    _db.Execute(
                        @"INSERT INTO tables (id, restaurant_id, area_id, number, capacity, status, pos_x, pos_y)
                      VALUES (@id,@r,@a,@n,@c,@s,@x,@y)",
                        Param("@id", tableId),
                        Param("@r", restaurantId), Param("@a", areaId),
                        Param("@n", JsonHelper.GetString(t, "number") ?? "?"),
                        Param("@c", JsonHelper.GetInt(t, "capacity") ?? 4),
                        Param("@s", (localStatus.TryGetValue(tableId, out var kept) ? kept : null)
                            ?? JsonHelper.GetString(t, "status") ?? "AVAILABLE"),
                        Param("@x", (double)px), Param("@y", (double)py));
                }
            }
            transaction.Commit();
        }

        public void ReplaceMenuFromCloud(string restaurantId,
            IList<Dictionary<string, object>> categories)
        {
            // Dishes are deleted before categories, and each category is inserted before its
            // dishes, mirroring the table refresh, in one transaction as well.
            using var transaction = _db.Connection.BeginTransaction();
            // Replaces the whole menu of this restaurant; categories and dishes not in the
            // snapshot disappear.
            _db.Execute("DELETE FROM menu_dishes WHERE restaurant_id = @r", Param("@r", restaurantId));
            _db.Execute("DELETE FROM menu_categories WHERE restaurant_id = @r", Param("@r", restaurantId));

            var sort = 0;
            foreach (var cat in categories)
            {
                // Categories are numbered 0, 1, 2… in snapshot order, so ListMenuCategories
                // returns them in the cloud's order.
                var catId = JsonHelper.GetString(cat, "id") ?? Guid.NewGuid().ToString();
                _db.Execute(
                    "INSERT INTO menu_categories (id, restaurant_id, name, sort_order) VALUES (@id,@r,@n,@o)",
                    Param("@id", catId), Param("@r", restaurantId),
                    Param("@n", JsonHelper.GetString(cat, "name") ?? "Menú"), Param("@o", sort++));

                var dishes = JsonHelper.GetList(cat, "dishes");

                foreach (var dEntry in dishes)
                {
                    var d = dEntry as Dictionary<string, object>;
                    if (d == null) continue;
                    // A missing flag counts as available. Dishes marked unavailable are not stored
                    // at all, so every stored row gets is_available_in_salon = 1.
                    var available = JsonHelper.GetBool(d, "isAvailableInSalon") ?? true;
                    if (!available) continue;

                    // A missing salon price is stored as NULL, so GetDish falls back to the
                    // regular price.
                    var salonPrice = JsonHelper.GetDecimalNullable(d, "salonPrice");
                    _db.Execute(
                        @"INSERT INTO menu_dishes (id, restaurant_id, category_id, name, price, salon_price, is_available_in_salon, image)
                      VALUES (@id,@r,@c,@n,@p,@sp,@a,@img)",
                        Param("@id", JsonHelper.GetString(d, "id") ?? Guid.NewGuid().ToString()),
                        Param("@r", restaurantId), Param("@c", catId),
                        Param("@n", JsonHelper.GetString(d, "name") ?? "Plato"),
                        Param("@p", JsonHelper.GetDecimal(d, "price")),
                        Param("@sp", salonPrice.HasValue ? (object)salonPrice.Value : null),
                        Param("@a", 1),
                        Param("@img", JsonHelper.GetString(d, "image")));
                }
            }
            transaction.Commit();
        }

        public void SaveSetting(string key, string value)
        {
            // Keys must be non-empty. A null value is stored as an empty string, so GetSetting
            // then returns "" rather than null.
            if (string.IsNullOrEmpty(key)) return;
            _db.Execute(
                "INSERT OR REPLACE INTO local_settings (key, value) VALUES (@k,@v)",
                Param("@k", key), Param("@v", value ?? string.Empty));
        }

        public string GetSetting(string key)
        {
            // Returns null for an empty key or an unknown key.
            if (string.IsNullOrEmpty(key)) return null;
            return _db.Scalar(
                "SELECT value FROM local_settings WHERE key = @k",
                Param("@k", key)) as string;
        }

        public void SaveBusinessRules(string restaurantId, string businessRulesJson)
        {
            if (string.IsNullOrEmpty(restaurantId)) return;
            // Rules are namespaced by restaurant inside local_settings. For example, restaurant
            // "r1" uses the key "business_rules:r1".
            SaveSetting("business_rules:" + restaurantId, businessRulesJson);
        }

        public string GetBusinessRulesJson(string restaurantId)
        {
            if (string.IsNullOrEmpty(restaurantId)) return null;
            return GetSetting("business_rules:" + restaurantId);
        }

        private static SQLiteParameter Param(string name, object value)
        {
            // Maps C# null to DBNull.Value so nullable columns receive SQL NULL; every query in
            // this class that uses Param depends on this.
            return new SQLiteParameter(name, value ?? DBNull.Value);
        }
    }
}
