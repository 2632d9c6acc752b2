using System.Collections.Generic;

namespace Telrevio.Salon.Print
{
    /// <summary>
    /// Values for a kitchen slip (comanda). Channel is "salon", "delivery" or "counter" and picks
    /// which header fields are printed.
    /// </summary>
    public sealed class ComandaPrintData
    {
        public string RestaurantName { get; set; }
        public string OrderNumber { get; set; }
        public string Channel { get; set; }
        public string SessionNumber { get; set; }
        public string TableNumber { get; set; }
        public int RoundNumber { get; set; }
        public string WaiterName { get; set; }
        public string CustomerName { get; set; }
        public string CustomerPhone { get; set; }
        public string DeliveryAddress { get; set; }
        public IList<ComandaPrintItem> Items { get; set; }
    }

    /// <summary>One printed line; shared by comandas and receipts.</summary>
    public sealed class ComandaPrintItem
    {
        public string Name { get; set; }
        public int Quantity { get; set; }
        public decimal Subtotal { get; set; }
        public string Notes { get; set; }
        public string KitchenStatus { get; set; }
    }
}
