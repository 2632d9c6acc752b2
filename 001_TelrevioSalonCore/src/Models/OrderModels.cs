/*
 * Data for salon orders, their items and delivery drivers; a row can be a real order or a queue
 * entry that stands for an open table session.
 */
using System;
using System.Collections.Generic;

namespace Telrevio.Salon.Core.Models
{
    public sealed class SalonOrderInfo
    {
        /// <summary>
        /// A null Id gives IsVirtualSession false; the prefix check is ordinal, so case must match
        /// exactly.
        /// </summary>
        public string Id { get; set; }
        public string OrderNumber { get; set; }
        public string Status { get; set; }
        public string PaymentStatus { get; set; }
        public string PaymentId { get; set; }
        /// <summary>
        /// Total, Subtotal and DeliveryFee are stored as received; nothing here recomputes one from
        /// the others.
        /// </summary>
        public decimal Total { get; set; }
        public decimal Subtotal { get; set; }
        public decimal DeliveryFee { get; set; }
        public DateTime CreatedAt { get; set; }
        public string CustomerName { get; set; }
        public string CustomerPhone { get; set; }
        public string DeliveryAddress { get; set; }
        public string DeliveryType { get; set; }
        public string SourceType { get; set; }
        public string OrderSource { get; set; }
        public string TableId { get; set; }
        public string TableNumber { get; set; }
        public string TableSessionId { get; set; }
        public IList<SalonOrderItemInfo> Items { get; set; }

        /// <summary>Queue rows built from an open table session carry a "session:" id.</summary>
        public bool IsVirtualSession =>
            Id != null && Id.StartsWith(SalonQueueConstants.SessionPrefix, StringComparison.Ordinal);
    }

    public sealed class SalonOrderItemInfo
    {
        public string Id { get; set; }
        public string DishId { get; set; }
        public string Name { get; set; }
        public int Quantity { get; set; }
        /// <summary>
        /// The line amount is not stored; it comes from Quantity times UnitPrice.
        /// </summary>
        public decimal UnitPrice { get; set; }
        public string Notes { get; set; }
    }

    public sealed class DeliveryDriverInfo
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public bool IsAvailable { get; set; }
    }
}
