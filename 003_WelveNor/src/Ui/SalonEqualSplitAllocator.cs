/*
 * Chooses which unpaid table items one diner should pay so that their subtotal lands as close as
 * possible to a target share. SelectItemsForShare settles the trivial cases directly. Otherwise it
 * scores a few candidate sets, two greedy fills and then each single item, through TryCandidate.
 * TryCandidate keeps whichever set's subtotal is nearest the target, counting overshoot and
 * shortfall alike.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telrevio.Salon.Core.Models;

namespace WelveNor.Ui
{
    /// <summary>
    /// Asigna ítems impagos a compartir en la mesa hasta acercarse a un objetivo de subtotal
    /// (división igual asistida, solo POS).
    /// </summary>
    internal static class SalonEqualSplitAllocator
    {
        /// <summary>
        /// Devuelve los ids de ítems que suman (o más cerca) de <paramref name="targetSubtotal"/>.
        /// <paramref name="takeRemainder"/> devuelve todos los ítems restantes.
        /// </summary>
        public static IList<string> SelectItemsForShare(
            IList<TableSessionItemInfo> unpaidItems,
            decimal targetSubtotal,
            bool takeRemainder)
        {
            if (unpaidItems == null || unpaidItems.Count == 0)
                return new List<string>();

            if (takeRemainder || unpaidItems.Count == 1)
                return unpaidItems.Select(i => i.Id).ToList();

            // A zero or negative target still assigns something: the first item in the given
            // order.
            if (targetSubtotal <= 0)
                return new List<string> { unpaidItems[0].Id };

            var best = new List<string>();
            var bestSum = 0m;
            var bestDiff = decimal.MaxValue;

            // TryCandidate replaces the best set only on a strictly smaller distance, so on a tie
            // the earlier candidate wins: largest-first, then smallest-first, then single items in
            // list order. Example with items 50, 30 and 20 and a target of 60: largest-first sums
            // to 80 (off by 20), smallest-first to 100 (off by 40), and the single 50 is off by
            // 10, so it is returned.
            TryCandidate(unpaidItems, GreedyLargestFirst(unpaidItems, targetSubtotal), targetSubtotal, ref best, ref bestSum, ref bestDiff);
            TryCandidate(unpaidItems, GreedySmallestFirst(unpaidItems, targetSubtotal), targetSubtotal, ref best, ref bestSum, ref bestDiff);

            foreach (var item in unpaidItems)
                TryCandidate(unpaidItems, new List<string> { item.Id }, targetSubtotal, ref best, ref bestSum, ref bestDiff);

            return best.Count > 0 ? best : new List<string> { unpaidItems[0].Id };
        }

        private static void TryCandidate(
            IList<TableSessionItemInfo> unpaidItems,
            IList<string> candidateIds,
            decimal targetSubtotal,
            ref List<string> bestIds,
            ref decimal bestSum,
            ref decimal bestDiff)
        {
            if (candidateIds == null || candidateIds.Count == 0)
                return;

            var sum = SumSubtotals(unpaidItems, candidateIds);
            var diff = Abs(sum - targetSubtotal);
            if (diff >= bestDiff)
                return;

            bestDiff = diff;
            bestSum = sum;
            bestIds = candidateIds.ToList();
        }

        private static List<string> GreedyLargestFirst(IList<TableSessionItemInfo> unpaidItems, decimal targetSubtotal)
        {
            var picked = new List<string>();
            var sum = 0m;
            // The loop stops only after the running sum reaches the target, so a fill may
            // overshoot by up to the last item added. OrderByDescending is stable, so items with
            // equal subtotals keep their input order.
            foreach (var item in unpaidItems.OrderByDescending(i => i.Subtotal))
            {
                if (sum >= targetSubtotal)
                    break;
                picked.Add(item.Id);
                sum += item.Subtotal;
            }

            return picked;
        }

        private static List<string> GreedySmallestFirst(IList<TableSessionItemInfo> unpaidItems, decimal targetSubtotal)
        {
            var picked = new List<string>();
            var sum = 0m;
            foreach (var item in unpaidItems.OrderBy(i => i.Subtotal))
            {
                if (sum >= targetSubtotal)
                    break;
                picked.Add(item.Id);
                sum += item.Subtotal;
            }

            return picked;
        }

        private static decimal SumSubtotals(IList<TableSessionItemInfo> unpaidItems, IList<string> ids)
        {
            // Ids match case-insensitively, and every unpaid item whose id is in the set counts,
            // so repeated ids in the unpaid list add each matching subtotal.
            var set = new HashSet<string>(ids, StringComparer.OrdinalIgnoreCase);
            return unpaidItems.Where(i => set.Contains(i.Id)).Sum(i => i.Subtotal);
        }

        private static decimal Abs(decimal value)
        {
            return value < 0 ? -value : value;
        }
    }
}
