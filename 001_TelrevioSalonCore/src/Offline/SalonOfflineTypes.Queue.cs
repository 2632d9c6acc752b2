/*
 * Defines the data shapes for the offline queue: the stored entry, one payload class per mutation
 * Type that ApplyMutation decodes from PayloadJson, the dish data used to price lines offline, and
 * the counts returned by a Sync run.
 */
using System.Collections.Generic;

namespace Telrevio.Salon.Core.Offline
{
    /// <summary>Cola persistente de mutaciones salón.</summary>
    public sealed class SalonOfflineQueueEntry
    {
        public string Id { get; set; }
        public string RestaurantId { get; set; }
        public string CreatedAt { get; set; }
        /// <summary>
        /// One of "pending", "failed" or "completed". Only the first two are tried by Sync and kept
        /// by ClearCompletedQueue.
        /// </summary>
        public string Status { get; set; }
        public string Error { get; set; }
        /// <summary>
        /// Compared exactly against the case names in ApplyMutation, such as "ADD_ITEMS".
        /// </summary>
        public string Type { get; set; }
        public string PayloadJson { get; set; }
    }

    public sealed class SalonOfflineDishMeta
    {
        public string DishId { get; set; }
        public string Name { get; set; }
        public decimal UnitPrice { get; set; }
    }

    public sealed class SalonOfflineAddItemPayload
    {
        public string DishId { get; set; }
        public int Quantity { get; set; }
        public bool SendToKitchen { get; set; }
        public IList<Models.SessionItemModifierInfo> Modifiers { get; set; }
    }

    public sealed class SalonOfflineOpenSessionMutation
    {
        public string ClientSessionId { get; set; }
        public string TableId { get; set; }
        public string TableNumber { get; set; }
        public int GuestCount { get; set; }
        public string WaiterName { get; set; }
    }

    public sealed class SalonOfflineAddItemsMutation
    {
        public string SessionId { get; set; }
        /// <summary>
        /// Paired by index with Items. After sync, each maps to the server line at the same offset
        /// from the end of the returned account.
        /// </summary>
        public IList<string> ClientItemIds { get; set; }
        public IList<SalonOfflineAddItemPayload> Items { get; set; }
        /// <summary>
        /// Supplies the name and price for lines built offline. A dish missing from this list is
        /// priced 0.
        /// </summary>
        public IList<SalonOfflineDishMeta> Dishes { get; set; }
    }

    public sealed class SalonOfflineSendKitchenMutation
    {
        public string SessionId { get; set; }
        public IList<string> ItemIds { get; set; }
    }

    public sealed class SalonOfflineCloseSessionMutation
    {
        public string SessionId { get; set; }
        public Models.CloseSessionRequest Request { get; set; }
    }

    public sealed class SalonOfflineVoidSessionMutation
    {
        public string SessionId { get; set; }
        /// <summary>
        /// Used on its own when the session has no server id at sync time.
        /// </summary>
        public string TableId { get; set; }
        public string Reason { get; set; }
        public bool MarkTableCleaning { get; set; }
    }

    public sealed class SalonOfflineOpenCashMutation
    {
        public string ClientCashSessionId { get; set; }
        public int OpeningFloat { get; set; }
        public string TerminalId { get; set; }
        public string OpenedByName { get; set; }
        public string TerminalName { get; set; }
    }

    public sealed class SalonOfflineCloseCashMutation
    {
        /// <summary>
        /// Checked against the id map only when it is an offline cash id.
        /// </summary>
        public string ClientCashSessionId { get; set; }
        public int CountedCash { get; set; }
        public string Notes { get; set; }
    }

    /// <summary>
    /// Deferred is 0 or 1, because Sync stops at the first deferred entry.
    /// </summary>
    public sealed class SalonOfflineSyncResult
    {
        public int Processed { get; set; }
        public int Failed { get; set; }
        /// <summary>No se pudieron procesar por red; siguen en cola.</summary>
        public int Deferred { get; set; }
        public string LastError { get; set; }
    }
}
