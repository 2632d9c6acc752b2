/*
 * Wires the embedded server together and controls its lifetime. The constructor builds each part
 * from the ones before it: the config gets a LAN URL, the database backs the store, and the router
 * gets config, floor service, auth proxy, store and sync worker before HTTP and UDP discovery are
 * created. Start resets stale outbox state and publishes the URL, then starts HTTP, discovery and
 * the sync timer; Dispose stops them in the opposite order.
 */
using System;
using TaldeNex.Config;
using TaldeNex.Data;
using TaldeNex.Discovery;
using TaldeNex.Http;
using TaldeNex.Services;
using TaldeNex.Sync;

namespace TaldeNex
{
    /// <summary>Servidor embebido: SQLite + HTTP /api + UDP discovery.</summary>
    public sealed class LocalServerHost : IDisposable
    {
        private readonly LocalServerConfig _config;
        private readonly LocalDatabase _database;
        private readonly LocalFloorStore _store;
        private readonly LocalFloorService _floor;
        private readonly CloudAuthProxy _auth;
        private readonly ApiRouter _router;
        private readonly LocalHttpServer _http;
        private readonly UdpDiscoveryService _discovery;
        private readonly CloudSyncWorker _sync;

        public LocalServerHost()
        {
            _config = LocalServerConfig.Load();
            // Any AdvertisedUrl that Load returned is replaced here with one built from the
            // current LAN address and the configured port.
            _config.AdvertisedUrl = LocalNetworkHelper.BuildAdvertisedUrl(_config.HttpPort);
            _database = new LocalDatabase();
            _store = new LocalFloorStore(_database);
            _floor = new LocalFloorService(_store);
            _auth = new CloudAuthProxy(_config);
            _sync = new CloudSyncWorker(_config, _store, _auth);
            _router = new ApiRouter(_config, _floor, _auth, _store, _sync);
            _http = new LocalHttpServer(_config.HttpPort, _router);
            _discovery = new UdpDiscoveryService(_config.AdvertisedUrl);
        }

        public int Port { get { return _config.HttpPort; } }
        public string AdvertisedUrl { get { return _config.AdvertisedUrl; } }

        public void Start()
        {
            // Runs before HTTP and the sync timer start, so neither can touch the outbox yet.
            _store.ResetStaleSyncingOutbox();
            _config.WriteServerUrlFile(_config.AdvertisedUrl);
            _http.Start();
            _discovery.Start();
            _sync.Start();
        }

        public void Dispose()
        {
            _sync.Dispose();
            _discovery.Dispose();
            _http.Dispose();
            // The database goes last because disposing the sync worker waits on its gate for a
            // running cycle, after which no cycle uses the store.
            _database.Dispose();
        }
    }
}
