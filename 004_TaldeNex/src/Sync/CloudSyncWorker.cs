/*
 * Keeps the local store in step with the cloud API, on a timer and on request. Each sync entry
 * point needs a restaurant id and a token and builds an authenticated client, and all but
 * PullActiveSessionsNow check the health endpoint before handing work to InTurn, which runs it
 * under _gate and drops it once Dispose has run. A full cycle pulls tables, menu, restaurant
 * settings and terminals, pushes the outbox through OutboxPushService, then pulls open sessions.
 * Each pull catches its own errors, so a failing endpoint leaves that data as it was and the rest
 * still runs.
 */
using System;
using System.Collections.Generic;
using Telrevio.Salon.Core.Api;
using Telrevio.Salon.Core.Models;
using TaldeNex.Config;
using TaldeNex.Data;
using TaldeNex.Http;

namespace TaldeNex.Sync
{
    /// <summary>Lee menú/mesas y empuja cola offline a la nube.</summary>
    public sealed class CloudSyncWorker : IDisposable
    {
        private readonly LocalServerConfig _config;
        private readonly LocalFloorStore _store;
        private readonly CloudAuthProxy _auth;
        private readonly OutboxPushService _push;
        private System.Threading.Timer _timer;
        // One sync, push or pull at a time, and none after Dispose: the host closes the database
        // next.
        private readonly object _gate = new object();
        private bool _disposed;
        /// <summary>
        /// Set only by TrySync and PushPendingNow, and only when the push actually ran inside
        /// InTurn; null until the first push.
        /// </summary>
        public SyncPushResult LastPushResult { get; private set; }

        public CloudSyncWorker(LocalServerConfig config, LocalFloorStore store, CloudAuthProxy auth)
        {
            _config = config;
            _store = store;
            _auth = auth;
            // The push service works on the same store the pulls write to.
            _push = new OutboxPushService(store);
        }

        public void Start()
        {
            // The first run comes 5 s after start, then every 30 s. A callback that comes while a
            // sync still runs waits for it.
            _timer = new System.Threading.Timer(
                delegate { TrySync(); },
                null,
                5000,
                30000);
        }

        public void PushPendingNow()
        {
            if (string.IsNullOrEmpty(_config.RestaurantId) ||
                string.IsNullOrEmpty(_config.AccessToken))
                return;
            try
            {
                var client = _auth.CreateAuthedClient();
                // The health check runs before the gate is taken, so an unreachable cloud returns
                // here without waiting on a running sync.
                if (!client.PingHealth())
                    return;
                InTurn(() => LastPushResult = _push.PushPending(client, _config.RestaurantId));
            }
            catch { }
        }

        public void PushPrerequisitesForSession(string localSessionId)
        {
            if (string.IsNullOrEmpty(_config.RestaurantId) ||
                string.IsNullOrEmpty(_config.AccessToken) ||
                string.IsNullOrEmpty(localSessionId))
                return;
            try
            {
                var client = _auth.CreateAuthedClient();
                if (!client.PingHealth())
                    return;
                // Unlike PushPendingNow, this result is not kept in LastPushResult.
                InTurn(() => _push.PushPrerequisitesForSession(client, _config.RestaurantId, localSessionId));
            }
            catch { }
        }

        /// <summary>
        /// All errors are swallowed, so a failed cycle leaves local data as it was and the timer
        /// keeps running. Also run by the router right after a login or restaurant switch.
        /// </summary>
        public void TrySync()
        {
            if (string.IsNullOrEmpty(_config.RestaurantId) ||
                string.IsNullOrEmpty(_config.AccessToken))
                return;

            try
            {
                var client = _auth.CreateAuthedClient();
                if (!client.PingHealth())
                    return;

                // Static data first, then the push, then sessions, so open sessions are read from
                // the cloud after this cycle's outbox has gone up.
                InTurn(() =>
                {
                    PullStaticData(client);
                    LastPushResult = _push.PushPending(client, _config.RestaurantId);
                    PullActiveSessions(client);
                });
            }
            catch { }
        }

        private void PullStaticData(TelrevioApiClient client)
        {
            PullTables(client);
            PullMenu(client);
            PullRestaurantRules(client);
            PullTerminals(client);
        }

        public void PullTablesNow()
        {
            if (string.IsNullOrEmpty(_config.RestaurantId) ||
                string.IsNullOrEmpty(_config.AccessToken))
                return;
            try
            {
                var client = _auth.CreateAuthedClient();
                if (!client.PingHealth())
                    return;
                InTurn(() => PullTables(client));
            }
            catch { }
        }

        public void PullActiveSessionsNow(string bearerToken)
        {
            if (string.IsNullOrEmpty(_config.RestaurantId) || string.IsNullOrEmpty(bearerToken))
                return;
            try
            {
                var client = _auth.CreateAuthedClient();
                // The caller's bearer token replaces the configured one on this client, and the
                // configured AccessToken is not required.
                client.SetAccessToken(bearerToken);
                // No health check here; a failure inside the pull is caught by PullActiveSessions
                // itself.
                InTurn(() => PullActiveSessions(client));
            }
            catch { }
        }

        private void PullActiveSessions(TelrevioApiClient client)
        {
            var restaurantId = _config.RestaurantId;
            try
            {
                var json = client.Get("/api/restaurants/" + restaurantId + "/floor/sessions");
                var root = JsonHelper.ParseObject(json);
                var sessions = new List<Dictionary<string, object>>();
                foreach (var raw in JsonHelper.GetList(root, "sessions"))
                {
                    var item = raw as Dictionary<string, object>;
                    if (item != null)
                        sessions.Add(item);
                }
                // An empty list is passed on too, unlike tables and menu, whose pulls skip the
                // store on an empty result.
                _store.ReplaceOpenSessionsFromCloud(restaurantId, sessions);
            }
            catch { /* cola y mesas siguen locales */ }
        }

        private void PullTables(TelrevioApiClient client)
        {
            var restaurantId = _config.RestaurantId;
            try
            {
                var json = client.Get("/api/tables/restaurant/" + restaurantId);
                var root = JsonHelper.ParseObject(json);
                var areas = new List<Dictionary<string, object>>();
                foreach (var raw in JsonHelper.GetList(root, "areas"))
                {
                    var item = raw as Dictionary<string, object>;
                    if (item != null) areas.Add(item);
                }
                // An empty areas list leaves the local tables as they are; the menu pull does the
                // same for categories.
                if (areas.Count > 0)
                    _store.ReplaceTablesFromCloud(restaurantId, areas);
            }
            catch { /* conserva mesas locales */ }
        }

        private void PullMenu(TelrevioApiClient client)
        {
            var restaurantId = _config.RestaurantId;
            try
            {
                var json = client.Get("/api/restaurants/" + restaurantId + "/menu");
                var root = JsonHelper.ParseObject(json);
                var categories = new List<Dictionary<string, object>>();
                foreach (var raw in JsonHelper.GetList(root, "categories"))
                {
                    var item = raw as Dictionary<string, object>;
                    if (item != null) categories.Add(item);
                }
                if (categories.Count > 0)
                    _store.ReplaceMenuFromCloud(restaurantId, categories);
            }
            catch { /* conserva menú local */ }
        }

        private void PullRestaurantRules(TelrevioApiClient client)
        {
            var restaurantId = _config.RestaurantId;
            try
            {
                var json = client.Get("/api/restaurants/" + restaurantId);
                var root = JsonHelper.ParseObject(json);
                var restaurant = JsonHelper.GetObject(root, "restaurant");
                // Rules are read only from inside the restaurant object; without it neither the
                // settings nor the rules are saved.
                var rules = restaurant != null ? JsonHelper.GetObject(restaurant, "businessRules") : null;
                if (restaurant != null)
                {
                    // Name and logo for the desktop's loading screen and printed tickets.
                    _store.SaveSetting("restaurant_name:" + restaurantId, JsonHelper.GetString(restaurant, "name"));
                    _store.SaveSetting("restaurant_logo:" + restaurantId, JsonHelper.GetString(restaurant, "logoUrl"));
                }
                if (rules != null)
                {
                    var rulesJson = JsonHelper.Serialize(rules);
                    // A serializer result of the text null is not saved, so stored rules stay as
                    // they were.
                    if (!string.IsNullOrEmpty(rulesJson) && rulesJson != "null")
                        _store.SaveBusinessRules(restaurantId, rulesJson);
                }
            }
            catch { /* conserva reglas locales */ }
        }

        private void PullTerminals(TelrevioApiClient client)
        {
            var restaurantId = _config.RestaurantId;
            try
            {
                var floor = new FloorApi(client, restaurantId);
                var terminals = floor.ListTerminals();
                // A null or empty terminal list changes nothing; otherwise the list is handed to
                // MergeTerminalsFromCloud.
                if (terminals != null && terminals.Count > 0)
                    _store.MergeTerminalsFromCloud(restaurantId, terminals);
            }
            catch { /* conserva terminales locales */ }
        }

        /// <summary>
        /// Runs work on the caller's thread while holding _gate, so timer callbacks and
        /// request-driven calls run one at a time, and once _disposed is set the work is dropped
        /// silently.
        /// </summary>
        private void InTurn(Action work)
        {
            lock (_gate)
                if (!_disposed)
                    work();
        }

        public void Dispose()
        {
            lock (_gate)
            {
                // Set under the gate, so Dispose returns only after a running cycle ends and any
                // later InTurn call does nothing; a timer callback already under way still reaches
                // TrySync but stops at InTurn.
                _disposed = true;
                if (_timer != null)
                    _timer.Dispose();
            }
        }
    }
}
