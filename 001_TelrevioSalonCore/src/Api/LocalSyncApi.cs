/*
 * Reads and triggers the local server's push of queued work to the cloud, turning either reply
 * into a LocalSyncStatusInfo through one shared parser. Both Try methods catch every exception
 * from the call or the parsing and return false with a null status. HasBlockingError then judges
 * the parsed counters.
 */
using System;

namespace Telrevio.Salon.Core.Api
{
    /// <summary>State of the local server's push of queued work to the cloud.</summary>
    public sealed class LocalSyncStatusInfo
    {
        public int PendingOutbox { get; set; }
        public int LastProcessed { get; set; }
        public int LastFailed { get; set; }
        public int LastDeferred { get; set; }
        public string LastError { get; set; }

        /// <summary>An entry failed, or the push stopped on an error without deferring work.</summary>
        public bool HasBlockingError()
        {
            // Error text alongside deferred work is not blocking: failed 0, deferred 2 and a
            // lastError give false, while failed 1 gives true whatever else is set.
            return LastFailed > 0 || (!string.IsNullOrEmpty(LastError) && LastDeferred == 0);
        }
    }

    /// <summary>Local server sync endpoints; every failure reads as false.</summary>
    public static class LocalSyncApi
    {
        public static bool TryFetch(TelrevioApiClient client, out LocalSyncStatusInfo status)
        {
            return TryRead(() => client.Get("/api/local/sync/status"), out status);
        }

        public static bool TryPushNow(TelrevioApiClient client, out LocalSyncStatusInfo status)
        {
            return TryRead(() => client.PostJson("/api/local/sync/push", "{}", true), out status);
        }

        private static bool TryRead(Func<string> call, out LocalSyncStatusInfo status)
        {
            status = null;
            try
            {
                var root = JsonHelper.ParseObject(call());
                // A missing lastPush object gives null here; the Get* readers return null for a
                // null dictionary, so every last-push field falls back to 0 or null.
                var last = JsonHelper.GetObject(root, "lastPush");
                status = new LocalSyncStatusInfo
                {
                    PendingOutbox = JsonHelper.GetInt(root, "pendingOutbox") ?? 0,
                    LastProcessed = JsonHelper.GetInt(last, "processed") ?? 0,
                    LastFailed = JsonHelper.GetInt(last, "failed") ?? 0,
                    LastDeferred = JsonHelper.GetInt(last, "deferred") ?? 0,
                    LastError = JsonHelper.GetString(last, "lastError")
                };
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
