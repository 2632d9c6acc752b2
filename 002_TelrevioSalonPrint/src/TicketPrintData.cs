/*
 * Carries the values BuildTicket prints on a customer ticket; amounts arrive already computed and
 * are printed as given, never recalculated from the items.
 */
using System.Collections.Generic;

namespace Telrevio.Salon.Print
{
    public sealed class TicketPrintData
    {
        public string RestaurantName { get; set; }
        public string SessionNumber { get; set; }
        public string TableNumber { get; set; }
        public IList<ComandaPrintItem> Items { get; set; }
        public decimal Subtotal { get; set; }
        /// <summary>
        /// The discount amount; a discount row prints only when this is above zero, and
        /// DiscountPercent serves just as its label.
        /// </summary>
        public decimal PaymentMethodDiscount { get; set; }
        public decimal DiscountPercent { get; set; }
        public decimal Total { get; set; }
        public string PaymentMethod { get; set; }
        public bool Partial { get; set; }
        public string FiscalLabel { get; set; }
    }
}
