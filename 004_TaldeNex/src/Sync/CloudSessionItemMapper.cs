/*
 * Translates local order item ids into the matching item ids of a cloud table session, all or
 * nothing. ResolveCloudItemIds fetches the cloud session, keeps its unpaid, non-cancelled items,
 * and first accepts the local ids as they are if each one already exists there. Otherwise it reads
 * the local session from the store and pairs each local item with a cloud item of the same dish,
 * quantity and subtotal, using each cloud item once. Any lookup failure or unmatched item yields
 * null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telrevio.Salon.Core.Api;
using Telrevio.Salon.Core.Models;
using TaldeNex.Data;

namespace TaldeNex.Sync
{
    /// <summary>Mapea ids de ítem locales a ids de ítem en la nube (misma sesión o match por huella).</summary>
    internal static class CloudSessionItemMapper
    {
        /// <summary>
        /// Returns the cloud ids in the same order as localItemIds, or null when any id cannot be
        /// mapped. A partial mapping is never returned. pendingKitchenFirst matches cloud items not yet
        /// sent to the kitchen before the others.
        /// </summary>
        public static IList<string> ResolveCloudItemIds(
            LocalFloorStore store,
            FloorApi floor,
            string restaurantId,
            string localSessionId,
            string cloudSessionId,
            IList<string> localItemIds,
            bool pendingKitchenFirst = false)
        {
            // Empty or null input also yields null, not an empty list.
            if (localItemIds == null || localItemIds.Count == 0)
                return null;

            if (string.IsNullOrEmpty(cloudSessionId))
                return null;

            TableSessionDetail cloudSession;
            try
            {
                // Any exception from the cloud call becomes null rather than reaching the caller.
                cloudSession = floor.GetSession(cloudSessionId);
            }
            catch
            {
                return null;
            }

            var cloudUnpaid = CollectUnpaidItems(cloudSession);
            // For a kitchen send the cloud's pending items are matched first, so an earlier round
            // of the same dish doesn't take a pending line's place.
            if (pendingKitchenFirst)
                cloudUnpaid = cloudUnpaid.OrderBy(i => i.IsPendingKitchen ? 0 : 1).ToList();
            // Checked after reordering; with no unpaid items there is nothing to map to.
            if (cloudUnpaid.Count == 0)
                return null;

            // Covers items whose local ids already are cloud ids; it needs no local session, so it
            // is tried before the store is read.
            var direct = TryDirectIds(localItemIds, cloudUnpaid);
            if (direct != null)
                return direct;

            if (string.IsNullOrEmpty(localSessionId) || store == null || string.IsNullOrEmpty(restaurantId))
                return null;

            Dictionary<string, object> localSession;
            try
            {
                localSession = store.GetSessionDetail(restaurantId, localSessionId);
            }
            catch
            {
                return null;
            }

            if (localSession == null)
                return null;

            return MatchByFingerprint(localItemIds, localSession, cloudUnpaid);
        }

        private static IList<string> TryDirectIds(
            IList<string> localItemIds,
            IList<TableSessionItemInfo> cloudUnpaid)
        {
            // Case-insensitive, and the local spelling of each id is what gets returned.
            var cloudIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in cloudUnpaid)
            {
                if (!string.IsNullOrEmpty(item.Id))
                    cloudIds.Add(item.Id);
            }

            var mapped = new List<string>();
            // No used-set here: a repeated local id maps to the same cloud id twice, e.g. [a, a]
            // against cloud {a} gives [a, a].
            foreach (var id in localItemIds)
            {
                if (string.IsNullOrEmpty(id))
                    return null;
                if (!cloudIds.Contains(id))
                    return null;
                mapped.Add(id);
            }

            return mapped;
        }

        private static IList<string> MatchByFingerprint(
            IList<string> localItemIds,
            Dictionary<string, object> localSession,
            IList<TableSessionItemInfo> cloudUnpaid)
        {
            // All local items are looked up first, so an id missing from the local session fails
            // before any cloud item is claimed.
            var fingerprints = new List<Dictionary<string, object>>();
            var localById = BuildLocalItemIndex(localSession);
            foreach (var id in localItemIds)
            {
                Dictionary<string, object> localItem;
                if (!localById.TryGetValue(id, out localItem))
                    return null;
                fingerprints.Add(localItem);
            }

            // Greedy, in request order: each local item takes the first unused cloud item that
            // fits. With two local lines of dish D, quantity 1, subtotal 5.00 and cloud items X
            // then Y alike, the first gets X and the second Y; a third such line makes the whole
            // call return null.
            var usedCloud = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var resolved = new List<string>();
            foreach (var fp in fingerprints)
            {
                var match = FindFingerprintMatch(fp, cloudUnpaid, usedCloud);
                if (match == null)
                    return null;
                usedCloud.Add(match.Id);
                resolved.Add(match.Id);
            }

            return resolved;
        }

        private static Dictionary<string, Dictionary<string, object>> BuildLocalItemIndex(Dictionary<string, object> localSession)
        {
            var index = new Dictionary<string, Dictionary<string, object>>(StringComparer.OrdinalIgnoreCase);
            foreach (var raw in JsonHelper.GetList(localSession, "items"))
            {
                var item = raw as Dictionary<string, object>;
                if (item == null)
                    continue;
                var id = JsonHelper.GetString(item, "id");
                // Items without an id are left out, and a later item with the same id replaces the
                // earlier one.
                if (!string.IsNullOrEmpty(id))
                    index[id] = item;
            }

            return index;
        }

        private static TableSessionItemInfo FindFingerprintMatch(
            Dictionary<string, object> localItem,
            IList<TableSessionItemInfo> cloudUnpaid,
            HashSet<string> usedCloud)
        {
            var dishId = JsonHelper.GetString(localItem, "dishId");
            // A missing quantity counts as 0, so it only matches cloud items whose Quantity is 0.
            var qty = JsonHelper.GetInt(localItem, "quantity") ?? 0;
            var subtotal = JsonHelper.GetDecimal(localItem, "subtotal");

            foreach (var item in cloudUnpaid)
            {
                if (item == null || string.IsNullOrEmpty(item.Id))
                    continue;
                if (usedCloud.Contains(item.Id))
                    continue;
                // A null dish id on both sides compares equal.
                if (!string.Equals(item.DishId, dishId, StringComparison.OrdinalIgnoreCase))
                    continue;
                if (item.Quantity != qty)
                    continue;
                if (!NearlyEqual(item.Subtotal, subtotal))
                    continue;
                return item;
            }

            return null;
        }

        private static IList<TableSessionItemInfo> CollectUnpaidItems(TableSessionDetail session)
        {
            var list = new List<TableSessionItemInfo>();
            if (session == null || session.Items == null)
                return list;
            foreach (var item in session.Items)
            {
                if (item == null || item.IsPaid)
                    continue;
                // Cancelled kitchen lines are excluded, so they can never be matched.
                if (string.Equals(item.KitchenStatus, "CANCELLED", StringComparison.OrdinalIgnoreCase))
                    continue;
                list.Add(item);
            }

            return list;
        }

        private static bool NearlyEqual(decimal a, decimal b)
        {
            // Strictly under one cent: 12.004 against 12.00 matches, 12.01 against 12.00 does not.
            return Math.Abs(a - b) < 0.01m;
        }
    }
}
