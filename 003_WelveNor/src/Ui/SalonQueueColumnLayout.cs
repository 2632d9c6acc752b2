/*
 * Computes pixel x positions and widths for the five columns of the order queue (number, customer,
 * money, elapsed, status) from the viewport width and the orders to show. Compute first measures,
 * per column, the widest rendered text across all orders. It then takes the larger of that and a
 * fixed share of the usable width. Finally it shrinks or grows the widths to fit and lays the
 * columns out left to right with fixed gaps. The result is a holder of public fields plus divider
 * positions derived from them, valid only for the width and orders it was computed from.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Telrevio.Salon.Core.Models;

namespace WelveNor.Ui
{
    /// <summary>
    /// Layout responsivo de la cola de comanda. Todas las posiciones y anchos en pixeles
    /// derivan del ancho real del viewport menos márgenes; nunca coordenadas absolutas
    /// asumiendo una ventana mínima fija. Ante moneda larga ($19.836,40) u horas largas
    /// (18:47 NOCHE) el número crece y los vecinos se comprimen: no se invaden columnas.
    /// </summary>
    internal sealed class SalonQueueColumnLayout
    {
        public const int PadLeft = 10;
        public const int PadRight = 8;
        public const int AccentWidth = 3;
        public const int ColGap = 6;
        public const int CellPadH = 5;

        public int TableWidth;
        public int NumberX;
        public int NumberW;
        public int CustomerX;
        public int CustomerW;
        public int MoneyX;
        public int MoneyW;
        public int ElapsedX;
        public int ElapsedW;
        public int StatusX;
        public int StatusW;

        public static SalonQueueColumnLayout Compute(
            int viewportWidth,
            IList<SalonOrderInfo> orders,
            bool isDelivery)
        {
            // Any width below 220, including zero or negative, is treated as 220.
            var vw = Math.Max(220, viewportWidth);
            var lay = new SalonQueueColumnLayout { TableWidth = vw };

            var left = AccentWidth + PadLeft;
            // Usable width excludes the 3 px accent bar, the left padding (13 px in total) and the
            // right padding. For width 600: usable = 600 - 13 - 8 = 579, and four 6 px gaps take
            // 24.
            var usable = vw - left - PadRight;
            const int gaps = ColGap * 4;

            var m = MeasureContentMinimums(orders, isDelivery);
            // For 579 px with short content, the shares give 46, 173, 115, 69 and 127; with the
            // gaps this sums to 554.
            var numW = Math.Max(m.Number, (int)(usable * 0.08));
            var custW = Math.Max(m.Customer, (int)(usable * 0.3));
            var moneyW = Math.Max(m.Money, (int)(usable * 0.2));
            var elapsedW = Math.Max(m.Elapsed, (int)(usable * 0.12));
            var statusW = Math.Max(m.Status, (int)(usable * 0.22));

            var sum = numW + custW + moneyW + elapsedW + statusW + gaps;
            if (sum > usable)
            {
                // k scales the five widths into what is left after the gaps. The per-column floors
                // win over k, and status takes the remainder with its own floor of 52, so on very
                // narrow views the total can stay above usable.
                var k = (double)(usable - gaps) / (numW + custW + moneyW + elapsedW + statusW);
                numW = Math.Max(26, (int)(numW * k));
                custW = Math.Max(48, (int)(custW * k));
                moneyW = Math.Max(56, (int)(moneyW * k));
                elapsedW = Math.Max(36, (int)(elapsedW * k));
                statusW = Math.Max(52, usable - gaps - numW - custW - moneyW - elapsedW);
            }
            else if (sum < usable)
            {
                // In the 600 px example spare is 25: customer +8, money +8, and status takes 25 -
                // 16 = 9, so leftover pixels from the division always land in status.
                var spare = usable - sum;
                custW += spare / 3;
                moneyW += spare / 3;
                statusW += spare - (spare / 3) * 2;
            }

            // Caps customer at 34 % of usable; in the example 0.34 * 579 = 196 is above 181, so
            // nothing moves. A wider customer column hands its excess half to money and half to
            // status, with the odd pixel going to status.
            var maxCustomer = (int)(usable * 0.34);
            if (custW > maxCustomer)
            {
                var spare = custW - maxCustomer;
                custW = maxCustomer;
                moneyW += spare / 2;
                statusW += spare - spare / 2;
            }

            // Positions chain left to right as previous X + width + gap: in the example 13, 65,
            // 252, 381 and 456.
            lay.NumberX = left;
            lay.NumberW = numW;
            lay.CustomerX = left + numW + ColGap;
            lay.CustomerW = custW;
            lay.MoneyX = lay.CustomerX + custW + ColGap;
            lay.MoneyW = moneyW;
            lay.ElapsedX = lay.MoneyX + moneyW + ColGap;
            lay.ElapsedW = elapsedW;
            lay.StatusX = lay.ElapsedX + elapsedW + ColGap;
            // Status is stretched to reach the right padding rather than using statusW, so
            // rounding differences end up here: 600 - 8 - 456 = 136 in the example.
            lay.StatusW = Math.Max(52, vw - PadRight - lay.StatusX);

            return lay;
        }

        private static ContentMinimums MeasureContentMinimums(
            IList<SalonOrderInfo> orders,
            bool isDelivery)
        {
            var d = new ContentMinimums { Number = 30, Customer = 52, Money = 60, Elapsed = 36, Status = 56 };
            // With a null or empty list, the defaults are returned as they are and the marker
            // measurement below is skipped.
            if (orders == null || orders.Count == 0) return d;

            foreach (var o in orders)
            {
                d.Number = Math.Max(d.Number, Measure(o, isDelivery, ColumnKind.Number));
                d.Customer = Math.Max(d.Customer, Measure(o, isDelivery, ColumnKind.Customer));
                d.Money = Math.Max(d.Money, Measure(o, isDelivery, ColumnKind.Money));
                d.Elapsed = Math.Max(d.Elapsed, Measure(o, isDelivery, ColumnKind.Elapsed));
                d.Status = Math.Max(d.Status, Measure(o, isDelivery, ColumnKind.Status));
            }

            // The number column must also fit a marker plus four digits, plus PadLeft, whatever
            // the actual order numbers are.
            d.Number = Math.Max(d.Number, TextRenderer.MeasureText("▸ 9999", TelrevioTheme.UiFont(8.5f, FontStyle.Bold)).Width + PadLeft);
            return d;
        }

        private static int Measure(SalonOrderInfo order, bool isDelivery, ColumnKind kind)
        {
            // Each cell gets 5 + 5 px of horizontal padding plus 6 px (16 in total). Status adds 8
            // more, and customer adds the width of its badges.
            var pad = CellPadH * 2 + 6;
            string text;
            Font font;

            switch (kind)
            {
                case ColumnKind.Number:
                    text = SalonQueueHelper.ShortOrderNumber(order.OrderNumber);
                    font = TelrevioTheme.UiFont(8.5f, FontStyle.Bold);
                    break;
                case ColumnKind.Customer:
                    text = order.CustomerName ?? "—";
                    font = TelrevioTheme.UiFont(8.5f, FontStyle.Bold);
                    pad += MeasureCustomerBadgesWidth(order, isDelivery);
                    break;
                case ColumnKind.Money:
                    text = MoneyFormat.Pesos(order.Total);
                    font = TelrevioTheme.UiFont(8.5f, FontStyle.Bold);
                    break;
                case ColumnKind.Elapsed:
                    text = SalonQueueHelper.FormatElapsedMinutes(SalonQueueHelper.GetElapsedMinutes(order));
                    font = TelrevioTheme.UiFont(8f, FontStyle.Regular);
                    break;
                default:
                    text = SalonQueueHelper.GetStatusLabel(order, isDelivery).ToUpperInvariant();
                    font = TelrevioTheme.UiFont(7f, FontStyle.Bold);
                    pad += 8;
                    break;
            }

            return TextRenderer.MeasureText(text, font).Width + pad;
        }

        private static int MeasureCustomerBadgesWidth(SalonOrderInfo order, bool isDelivery)
        {
            // Badges count only in delivery mode. Each one costs its text width + 8, plus a 3 px
            // gap.
            if (!isDelivery || order == null) return 0;
            var extra = 0;
            var channel = SalonQueueHelper.GetDeliveryChannelBadge(order);
            if (channel != null) extra += MeasureMiniBadgeWidth(channel) + 3;
            if (SalonQueueHelper.IsOrderPaid(order)) extra += MeasureMiniBadgeWidth("Pagado") + 3;
            return extra;
        }

        private static int MeasureMiniBadgeWidth(string label)
        {
            return TextRenderer.MeasureText(label, TelrevioTheme.UiFont(6.5f, FontStyle.Bold)).Width + 8;
        }

        /// <summary>
        /// Each divider sits in the middle of the gap after a column: NumberX + NumberW + 3, e.g.
        /// 13 + 46 + 3 = 62.
        /// </summary>
        public int DividerAfterNumber { get { return NumberX + NumberW + ColGap / 2; } }
        public int DividerAfterCustomer { get { return CustomerX + CustomerW + ColGap / 2; } }
        public int DividerAfterMoney { get { return MoneyX + MoneyW + ColGap / 2; } }
        public int DividerAfterElapsed { get { return ElapsedX + ElapsedW + ColGap / 2; } }

        private sealed class ContentMinimums
        {
            public int Number, Customer, Money, Elapsed, Status;
        }

        private enum ColumnKind { Number, Customer, Money, Elapsed, Status }
    }
}
