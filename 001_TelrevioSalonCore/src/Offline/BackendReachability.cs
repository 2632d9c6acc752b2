/*
 * Caches whether the backend answered its health ping, starting out as reachable before any check,
 * and lets callers limit how often Recheck pings.
 */
using System;
using Telrevio.Salon.Core.Api;

namespace Telrevio.Salon.Core.Offline
{
    public sealed class BackendReachability
    {
        private readonly TelrevioApiClient _client;
        private bool _reachable = true;
        private DateTime _lastCheck = DateTime.MinValue;

        public BackendReachability(TelrevioApiClient client)
        {
            _client = client ?? throw new ArgumentNullException(nameof(client));
        }

        public bool IsReachable => _reachable;

        public bool Recheck()
        {
            // The time is stamped before the ping, so if the ping throws, the interval still
            // restarts and the old flag is kept.
            _lastCheck = DateTime.UtcNow;
            _reachable = _client.PingHealth();
            return _reachable;
        }

        public bool ShouldRecheck(int intervalSeconds)
            => _lastCheck == DateTime.MinValue || (DateTime.UtcNow - _lastCheck).TotalSeconds >= intervalSeconds;
    }
}
