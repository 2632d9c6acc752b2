/*
 * Builds text fingerprints of a table session's items and totals; equal strings mean no visible
 * change. ComputeItems and ComputeSummary each produce one part, and the refresh overload combines
 * them with i: and s: tags. The detail overload copies its summary fields, so both data shapes
 * give comparable strings.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Telrevio.Salon.Core.Models;

namespace Telrevio.Salon.Core.Floor
{
    /// <summary>
    /// Huella estable para detectar cambios en comandas sin re-enlazar el dock de pago
    /// (que resetea selección y anchor del resumen).
    /// </summary>
    public static class SalonSessionFingerprint
    {
        public static string ComputeItems(IList<TableSessionItemInfo> items)
        {
            if (items == null || items.Count == 0)
            {
                return string.Empty;
            }

            var sb = new StringBuilder(items.Count * 24);
            // Sorting by Id keeps the string independent of the order in which items arrive; items
            // with no Id are skipped.
            foreach (TableSessionItemInfo item in items.OrderBy(i => i.Id))
            {
                if (item == null || string.IsNullOrEmpty(item.Id))
                {
                    continue;
                }

                // Each item adds id:paid:pendingKitchen:status:quantity:subtotal;. For example,
                // paid item a with nothing pending, status SENT, quantity 2 and subtotal 1500.5
                // gives a:1:0:SENT:2:1500.5;.
                sb.Append(item.Id)
                    .Append(':')
                    .Append(item.IsPaid ? '1' : '0')
                    .Append(':')
                    .Append(item.IsPendingKitchen ? '1' : '0')
                    .Append(':')
                    .Append(item.KitchenStatus)
                    .Append(':')
                    .Append(item.Quantity)
                    .Append(':')
                    .Append(item.Subtotal.ToString("0.##"))
                    .Append(';');
            }

            return sb.ToString();
        }

        public static string ComputeSummary(TableSessionInfo summary)
        {
            if (summary == null)
            {
                return string.Empty;
            }

            // Amounts use "0.##", so they are rounded to two decimals and printed with the current
            // culture's separator; differences smaller than that rounding do not change the
            // fingerprint.
            return (summary.Id ?? string.Empty)
                + "|" + summary.Total.ToString("0.##")
                + "|" + summary.Subtotal.ToString("0.##")
                + "|" + summary.GuestCount
                + "|" + (summary.Status ?? string.Empty)
                + "|" + summary.ComandaRound
                + "|" + (summary.WaiterName ?? string.Empty);
        }

        public static string ComputeRefreshFingerprint(TableSessionInfo summary, IList<TableSessionItemInfo> items)
        {
            var itemsPart = ComputeItems(items);
            var summaryPart = ComputeSummary(summary);
            // Without items only the summary part counts, such as "s:x|10|10|2|OPEN|1|" for an
            // empty waiter name. Items that are present but all lack an Id still use the i: form
            // with an empty items part.
            if (items == null || items.Count == 0)
            {
                return "s:" + summaryPart;
            }

            return "i:" + itemsPart + "|s:" + summaryPart;
        }

        public static string ComputeRefreshFingerprint(TableSessionDetail detail)
        {
            if (detail == null)
            {
                return string.Empty;
            }

            var summary = new TableSessionInfo
            {
                Id = detail.Id,
                Total = detail.Total,
                Subtotal = detail.Subtotal,
                GuestCount = detail.GuestCount,
                Status = detail.Status,
                ComandaRound = detail.ComandaRound,
                WaiterName = detail.WaiterName
            };
            return ComputeRefreshFingerprint(summary, detail.Items);
        }
    }
}
