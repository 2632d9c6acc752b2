/*
 * Turns salon data into ESC/POS byte arrays for kitchen comandas and customer tickets, with
 * Spanish labels. FromSession and FromOrder map a table session or a counter or delivery order
 * into ComandaPrintData, which BuildComanda lays out by channel. BuildTicket lays out a
 * TicketPrintData with priced lines and totals. Both build methods stamp the local time and end
 * with feeds and a cut.
 */
using System;
using System.Collections.Generic;
using Telrevio.Salon.Core.Models;

namespace Telrevio.Salon.Print
{
    /// <summary>Layouts del piso.</summary>
    public static class FloorPrintTemplates
    {
        /// <summary>
        /// The default comparer is case-sensitive, so a key such as "Cash" misses and prints as
        /// given.
        /// </summary>
        private static readonly Dictionary<string, string> PaymentLabels =
            new Dictionary<string, string>
            {
                ["cash"] = "Efectivo",
                ["debit-card"] = "Debito",
                ["credit-card"] = "Credito",
                ["bank-transfer"] = "Transferencia",
                ["mercadopago"] = "Mercado Pago",
            };

        public static byte[] BuildComanda(ComandaPrintData data, int paperWidth)
        {
            var b = new EscPosBuilder(paperWidth).Init();
            var channel = (data.Channel ?? "salon").ToLowerInvariant();
            // A null channel becomes "salon", and any channel other than delivery or counter is
            // headed MESA; for example "Salon" lowercases to "salon" and takes the table branch
            // below.
            var channelLabel = channel == "delivery" ? "DOMICILIO" : channel == "counter" ? "MOSTRADOR" : "MESA";

            b.AlignCenter().Bold(true).DoubleHeight(true).Line("COMANDA").DoubleHeight(false).Bold(false);
            b.Bold(true).DoubleHeight(true).Line(channelLabel).DoubleHeight(false).Bold(false);
            // The '·' is 0xB7, not above 255, so it passes through as one byte;
            // the time is taken from the local clock at print time.
            b.Line((data.RestaurantName ?? "Telrevio") + " · " + DateTime.Now.ToString("HH:mm")).Feed(1).AlignLeft();
            b.Columns("Pedido", data.OrderNumber ?? "-");

            if (channel == "salon")
            {
                if (!string.IsNullOrEmpty(data.TableNumber))
                    b.Bold(true).Columns("Mesa", data.TableNumber).Bold(false);
                if (!string.IsNullOrEmpty(data.SessionNumber))
                    b.Columns("Cuenta", data.SessionNumber);
                // A round of zero or less is left off.
                if (data.RoundNumber > 0)
                    b.Columns("Ronda", data.RoundNumber.ToString());
                if (!string.IsNullOrEmpty(data.WaiterName))
                    b.Columns("Mozo", data.WaiterName);
            }
            else if (channel == "delivery")
            {
                if (!string.IsNullOrEmpty(data.CustomerName)) b.Columns("Cliente", data.CustomerName);
                if (!string.IsNullOrEmpty(data.CustomerPhone)) b.Columns("Tel", data.CustomerPhone);
                // The address goes through Line rather than Columns, so it is never shortened to
                // fit the width.
                if (!string.IsNullOrEmpty(data.DeliveryAddress)) b.Line("Dir: " + data.DeliveryAddress);
            }
            else
            {
                if (!string.IsNullOrEmpty(data.CustomerName)) b.Columns("Cliente", data.CustomerName);
            }

            b.Separator('-');

            var printed = false;
            if (data.Items != null)
            {
                for (var i = 0; i < data.Items.Count; i++)
                {
                    var item = data.Items[i];
                    // Cancelled items are skipped in any letter case; if every item is cancelled,
                    // or there are none, printed stays false and "Sin items" appears instead.
                    if (string.Equals(item.KitchenStatus, "CANCELLED", StringComparison.OrdinalIgnoreCase))
                        continue;
                    printed = true;
                    b.Bold(true).Line(item.Quantity + "x " + item.Name).Bold(false);
                    if (!string.IsNullOrEmpty(item.Notes))
                        b.Line("  * " + item.Notes);
                    b.Feed(1);
                }
            }

            if (!printed)
                b.AlignCenter().Line("Sin items").AlignLeft();

            b.Feed(2).Cut();
            return b.Build();
        }

        public static byte[] BuildTicket(TicketPrintData data, int paperWidth)
        {
            var b = new EscPosBuilder(paperWidth).Init();
            // A null method is looked up as an empty key, misses, and prints "-".
            var payment = PaymentLabels.TryGetValue(data.PaymentMethod ?? string.Empty, out var known) ? known : data.PaymentMethod ?? "-";

            b.AlignCenter().Bold(true).DoubleHeight(true).Line(data.RestaurantName ?? "Telrevio").DoubleHeight(false).Bold(false);
            // A non-empty FiscalLabel replaces the subtitle; otherwise Partial chooses between
            // "Pago parcial" and "Ticket".
            var subtitle = string.IsNullOrEmpty(data.FiscalLabel)
                ? (data.Partial ? "Pago parcial" : "Ticket")
                : data.FiscalLabel;
            // The "g" format uses the current culture's short date and time.
            b.Line(subtitle + " · " + DateTime.Now.ToString("g")).Feed(1).AlignLeft();
            b.Columns("Mesa", data.TableNumber ?? "-");
            b.Columns("Cuenta", data.SessionNumber ?? "-");
            b.Separator('-');

            if (data.Items != null)
            {
                for (var i = 0; i < data.Items.Count; i++)
                {
                    var item = data.Items[i];
                    var label = item.Quantity + "x " + item.Name;
                    // Columns keeps the price flush right by shortening long names: with an
                    // 8-character price such as "$ 12,500" on 48 columns, maxLeft is 39, so a
                    // longer label becomes its first 36 characters plus "...".
                    b.Columns(label, Money(item.Subtotal));
                }
            }

            b.Separator('-');
            b.Columns("Subtotal", Money(data.Subtotal));
            // The discount row appears only for a positive amount; the percent is shown without
            // decimals and the amount with a leading minus.
            if (data.PaymentMethodDiscount > 0)
                b.Columns("Desc. " + data.DiscountPercent.ToString("N0") + "%", "-" + Money(data.PaymentMethodDiscount));
            b.Bold(true).Columns("TOTAL", Money(data.Total)).Bold(false);
            b.Line(payment);
            b.Feed(1).AlignCenter().Line("Gracias por su visita").Feed(2).Cut();
            return b.Build();
        }

        /// <summary>
        /// Copies name, quantity, notes and kitchen status but no subtotal, and fixes the channel
        /// to salon; session is dereferenced, so it must not be null.
        /// </summary>
        public static ComandaPrintData FromSession(TableSessionDetail session, string restaurantName, string orderNumber, IList<TableSessionItemInfo> items)
        {
            var list = new List<ComandaPrintItem>();
            if (items != null)
            {
                for (var i = 0; i < items.Count; i++)
                {
                    var it = items[i];
                    list.Add(new ComandaPrintItem
                    {
                        Name = it.Name,
                        Quantity = it.Quantity,
                        Notes = it.Notes,
                        KitchenStatus = it.KitchenStatus,
                    });
                }
            }

            return new ComandaPrintData
            {
                RestaurantName = restaurantName,
                OrderNumber = orderNumber,
                Channel = "salon",
                SessionNumber = session.SessionNumber,
                TableNumber = session.TableNumber,
                RoundNumber = session.ComandaRound,
                WaiterName = session.WaiterName,
                Items = list,
            };
        }

        public static ComandaPrintData FromOrder(SalonOrderInfo order, string restaurantName)
        {
            // An order counts as delivery if DeliveryType is "delivery" or SourceType is
            // "DELIVERY", both case-insensitive; for example DeliveryType "pickup" with SourceType
            // "Delivery" still becomes delivery, and everything else is counter.
            var channel = "counter";
            if ((order.DeliveryType ?? string.Empty).ToLowerInvariant() == "delivery"
                || (order.SourceType ?? string.Empty).ToUpperInvariant() == "DELIVERY")
                channel = "delivery";

            var list = new List<ComandaPrintItem>();
            if (order.Items != null)
            {
                for (var i = 0; i < order.Items.Count; i++)
                {
                    var it = order.Items[i];
                    list.Add(new ComandaPrintItem
                    {
                        Name = it.Name,
                        Quantity = it.Quantity,
                        Subtotal = it.UnitPrice * it.Quantity,
                        Notes = it.Notes,
                    });
                }
            }

            return new ComandaPrintData
            {
                RestaurantName = restaurantName,
                OrderNumber = order.OrderNumber,
                Channel = channel,
                CustomerName = order.CustomerName,
                CustomerPhone = order.CustomerPhone,
                DeliveryAddress = order.DeliveryAddress,
                Items = list,
            };
        }

        private static string Money(decimal amount)
        {
            // N0 prints no decimals and uses the current culture's group separator, so 12500
            // prints as "$ 12,500" under en-US.
            return "$ " + amount.ToString("N0");
        }
    }
}
