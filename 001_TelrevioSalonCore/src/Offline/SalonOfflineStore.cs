/*
 * Keeps the salon's offline data as JSON files in a folder per restaurant under the desktop config
 * directory: a snapshot, a queue of mutations, a map from offline ids to server ids, and a copy of
 * the business rules JSON. Each call reads or writes a whole file. Changes to the queue and the id
 * map load the file, change it in memory and write it back. They load with forSave, so a file that
 * cannot be read raises an error instead of being replaced by an empty one. Queue entries take the
 * statuses "pending", "failed" and "completed".
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using Telrevio.Salon.Core.Config;

namespace Telrevio.Salon.Core.Offline
{
    public sealed class SalonOfflineStore
    {
        private readonly string _restaurantId;
        /// <summary>
        /// MaxJsonLength is raised to int.MaxValue so the serializer's default length limit does
        /// not reject large snapshots or queues.
        /// </summary>
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        public SalonOfflineStore(string restaurantId)
        {
            // Every file path is built under this id, so it is required up front.
            if (string.IsNullOrEmpty(restaurantId))
                throw new ArgumentException("restaurantId required");
            _restaurantId = restaurantId;
        }

        private string OfflineDirectory
        {
            get
            {
                // The folder is created on every access, so the first save for a restaurant needs
                // no setup. CreateDirectory does nothing when the folder already exists.
                var dir = Path.Combine(DesktopConfig.ConfigDirectory, "offline", _restaurantId);
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        private string SnapshotPath
        {
            get { return Path.Combine(OfflineDirectory, "snapshot.json"); }
        }

        private string QueuePath
        {
            get { return Path.Combine(OfflineDirectory, "queue.json"); }
        }

        private string IdMapPath
        {
            get { return Path.Combine(OfflineDirectory, "idmap.json"); }
        }

        public void SaveSnapshot(SalonOfflineSnapshot snapshot)
        {
            if (snapshot == null)
                return;
            // The snapshot passed in is stamped in place before it is written: format version 1,
            // the UTC save time in round-trip ("o") form, and this store's restaurant id.
            snapshot.Version = 1;
            snapshot.SavedAt = DateTime.UtcNow.ToString("o");
            snapshot.RestaurantId = _restaurantId;
            var path = SnapshotPath;
            var json = _json.Serialize(snapshot);
            File.WriteAllText(path, json, Encoding.UTF8);
        }

        public SalonOfflineSnapshot LoadSnapshot()
        {
            var path = SnapshotPath;
            // A missing file, or one that cannot be read or parsed, gives null.
            if (!File.Exists(path))
                return null;
            try
            {
                var text = File.ReadAllText(path, Encoding.UTF8);
                return _json.Deserialize<SalonOfflineSnapshot>(text);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A file that cannot be read or parsed reads as an empty queue, except when the queue is
        /// loaded to be saved back (forSave): the error is then raised, so its entries are not
        /// overwritten.
        /// </summary>
        public IList<SalonOfflineQueueEntry> LoadQueue(bool forSave = false)
        {
            var path = QueuePath;
            if (!File.Exists(path))
                return new List<SalonOfflineQueueEntry>();
            try
            {
                var text = File.ReadAllText(path, Encoding.UTF8);
                return _json.Deserialize<List<SalonOfflineQueueEntry>>(text) ?? new List<SalonOfflineQueueEntry>();
            }
            catch when (!forSave)
            {
                return new List<SalonOfflineQueueEntry>();
            }
        }

        /// <summary>
        /// Overwrites the whole file. A null queue is written as an empty list.
        /// </summary>
        public void SaveQueue(IList<SalonOfflineQueueEntry> queue)
        {
            var path = QueuePath;
            var json = _json.Serialize(queue ?? new List<SalonOfflineQueueEntry>());
            File.WriteAllText(path, json, Encoding.UTF8);
        }

        /// <summary>
        /// Appends at the end, so the queue keeps the order in which Enqueue was called, and Sync
        /// replays entries in that order.
        /// </summary>
        public void Enqueue(SalonOfflineQueueEntry entry)
        {
            var q = LoadQueue(true);
            q.Add(entry);
            SaveQueue(q);
        }

        /// <summary>
        /// Changes the first entry whose id matches, ignoring case. The file is rewritten even when
        /// no entry matches.
        /// </summary>
        public void UpdateQueueEntry(string entryId, string status, string error)
        {
            var q = LoadQueue(true);
            foreach (var e in q)
            {
                if (string.Equals(e.Id, entryId, StringComparison.OrdinalIgnoreCase))
                {
                    e.Status = status;
                    e.Error = error;
                    break;
                }
            }
            SaveQueue(q);
        }

        /// <summary>Quita completados y conserva pending/failed (lo que falta sincronizar).</summary>
        public void ClearCompletedQueue()
        {
            var q = LoadQueue(true);
            var kept = new List<SalonOfflineQueueEntry>();
            foreach (var e in q)
            {
                if (e.Status == "pending" || e.Status == "failed")
                    kept.Add(e);
            }
            SaveQueue(kept);
        }

        /// <summary>
        /// Counts failed entries as well as pending ones, since Sync picks up both. It loads
        /// without forSave, so an unreadable queue counts as 0.
        /// </summary>
        public int CountPending()
        {
            var q = LoadQueue();
            var n = 0;
            foreach (var e in q)
            {
                if (e.Status == "pending" || e.Status == "failed")
                    n++;
            }
            return n;
        }

        /// <summary>
        /// Like LoadQueue: an unreadable map reads as empty, but not when it is loaded to be saved
        /// back (forSave).
        /// </summary>
        public IDictionary<string, string> LoadIdMap(bool forSave = false)
        {
            var path = IdMapPath;
            if (!File.Exists(path))
                return new Dictionary<string, string>();
            try
            {
                var text = File.ReadAllText(path, Encoding.UTF8);
                return _json.Deserialize<Dictionary<string, string>>(text) ?? new Dictionary<string, string>();
            }
            catch when (!forSave)
            {
                return new Dictionary<string, string>();
            }
        }

        public void SaveIdMap(IDictionary<string, string> map)
        {
            var path = IdMapPath;
            var json = _json.Serialize(map ?? new Dictionary<string, string>());
            File.WriteAllText(path, json, Encoding.UTF8);
        }

        /// <summary>
        /// Empty ids are ignored. A second mapping for the same offline id replaces the first.
        /// </summary>
        public void MapOfflineId(string offlineId, string serverId)
        {
            if (string.IsNullOrEmpty(offlineId) || string.IsNullOrEmpty(serverId))
                return;
            var map = LoadIdMap(true);
            map[offlineId] = serverId;
            SaveIdMap(map);
        }

        /// <summary>
        /// Returns the mapped server id, or the id itself when the map is null or has no entry for
        /// it.
        /// </summary>
        public string ResolveId(string id, IDictionary<string, string> map)
        {
            if (string.IsNullOrEmpty(id))
                return id;
            if (map != null && map.ContainsKey(id))
                return map[id];
            return id;
        }

        private string BusinessRulesPath
        {
            get { return Path.Combine(OfflineDirectory, "business-rules.json"); }
        }

        /// <summary>
        /// Empty text or the literal "null" is not written, so an earlier saved copy stays in
        /// place.
        /// </summary>
        public void SaveBusinessRulesJson(string json)
        {
            if (string.IsNullOrEmpty(json) || json == "null")
                return;
            var path = BusinessRulesPath;
            File.WriteAllText(path, json, Encoding.UTF8);
        }

        /// <summary>
        /// Returns the raw file text without parsing it. Gives null when the file is missing or
        /// unreadable.
        /// </summary>
        public string GetBusinessRulesJson()
        {
            var path = BusinessRulesPath;
            if (!File.Exists(path))
                return null;
            try
            {
                return File.ReadAllText(path, Encoding.UTF8);
            }
            catch
            {
                return null;
            }
        }
    }
}
