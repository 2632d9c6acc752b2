/*
 * Carries the counts and last error from one outbox push, as kept in
 * CloudSyncWorker.LastPushResult.
 */
namespace TaldeNex.Sync
{
    public sealed class SyncPushResult
    {
        public int Processed { get; set; }
        public int Failed { get; set; }
        public int Deferred { get; set; }
        public string LastError { get; set; }
    }
}
