/*
 * Shared offline-mode values: queue format version, a pending-sync status message, and id prefixes
 * for offline sessions, cash entries and items.
 */
namespace Telrevio.Salon.Core.Offline
{
    public static class SalonOfflineConstants
    {
        public const int QueueVersion = 1;
        public const string DeferredSyncMessage = "Esperando sincronización de apertura de mesa";
        public const string OfflineSessionPrefix = "offline-session-";
        public const string OfflineCashPrefix = "offline-cash-";
        public const string OfflineItemPrefix = "offline-item-";
    }
}
