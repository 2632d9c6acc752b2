/*
 * Data for table session items, a request to close a bill, the preview of that close and the
 * result of sending items to the kitchen.
 */
using System;
using System.Collections.Generic;

namespace Telrevio.Salon.Core.Models
{
    public sealed class TableSessionItemInfo
    {
        public string Id { get; set; }
        public string DishId { get; set; }
        public string Name { get; set; }
        public int Quantity { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal Subtotal { get; set; }
        public string KitchenStatus { get; set; }
        public string Notes { get; set; }
        /// <summary>
        /// An empty string counts as unpaid, the same as null.
        /// </summary>
        public string PaidInOrderId { get; set; }

        /// <summary>An item belongs to a payment once it carries the order id that paid it.</summary>
        public bool IsPaid => !string.IsNullOrEmpty(PaidInOrderId);

        /// <summary>
        /// A null status or any value other than "PENDING" in any case is not pending.
        /// </summary>
        public bool IsPendingKitchen => string.Equals(KitchenStatus, "PENDING", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Close of a bill. FiscalDocumentType: INTERNAL_TICKET, FACTURA_A, FACTURA_B or FACTURA_C.
    /// Empty ItemIds closes every unpaid item.
    /// </summary>
    public sealed class CloseSessionRequest
    {
        public string PaymentMethod { get; set; }
        public IList<string> ItemIds { get; set; }
        public string FiscalDocumentType { get; set; }
        public string CustomerName { get; set; }
        public string CustomerDocType { get; set; }
        public string CustomerDocNumber { get; set; }
        /// <summary>
        /// Nullable, so a request without a customer IVA condition leaves it out.
        /// </summary>
        public int? CustomerIvaCondition { get; set; }
    }

    public sealed class CloseSessionPreview
    {
        /// <summary>
        /// FloorPaymentDiscountHelper.Apply fills only the first five fields: 1234.50 at 10% gives
        /// a discount of 123.45 and a Total of 1111.05.
        /// </summary>
        public decimal Subtotal { get; set; }
        public decimal PaymentMethodDiscount { get; set; }
        public decimal DiscountPercent { get; set; }
        public decimal Total { get; set; }
        public string PaymentMethod { get; set; }
        public int ItemCount { get; set; }
        public int PendingKitchenCount { get; set; }
        /// <summary>
        /// Partial and the remaining counts stay at their defaults unless set by other code.
        /// </summary>
        public bool Partial { get; set; }
        public int RemainingItemCount { get; set; }
        public decimal RemainingSubtotal { get; set; }
    }

    public sealed class SendKitchenResult
    {
        public TableSessionDetail Session { get; set; }
        public string ComandaOrderId { get; set; }
        public string OrderNumber { get; set; }
    }
}
