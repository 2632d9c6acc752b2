/*
 * Builds plain-text fingerprints of the floor, the menu, a session's items and the visible dish
 * list. Each fingerprint is a string of ids and the tracked fields, joined with fixed separators,
 * and null entries are skipped. Tables, sessions and the dishes within a category are sorted
 * before they are appended, so their order in the source does not change the string. Areas,
 * categories and the visible dishes keep the order they are given in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Telrevio.Salon.Core.Floor;
using Telrevio.Salon.Core.Models;

namespace WelveNor.Ui
{
    internal static class SalonViewFingerprint
    {
        public static string ComputeFloor(IList<TableAreaInfo> areas, IDictionary<string, TableSessionInfo> sessions)
        {
            var sb = new StringBuilder(256);
            if (areas != null)
            {
                foreach (var area in areas)
                {
                    if (area == null) continue;
                    sb.Append(area.Id).Append(':').Append(area.Name).Append('|');
                    // Tables are sorted by Id so that a reordered table list gives the same
                    // string; only Id, Status and Number are tracked.
                    foreach (var t in (area.Tables ?? new List<TableInfo>()).OrderBy(t => t?.Id))
                    {
                        if (t == null) continue;
                        sb.Append(t.Id).Append(':').Append(t.Status).Append(':').Append(t.Number).Append(';');
                    }
                    sb.Append('#');
                }
            }
            if (sessions != null)
            {
                // Session keys are ordered case-insensitively, and each session adds only its
                // total and guest count.
                foreach (var kv in sessions.OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase))
                {
                    var s = kv.Value;
                    if (s == null) continue;
                    sb.Append(kv.Key).Append('=')
                        .Append(s.Total.ToString("0.##")).Append('|')
                        .Append(s.GuestCount).Append(';');
                }
            }
            return sb.ToString();
        }

        public static string ComputeMenu(IList<MenuCategoryInfo> categories)
        {
            // A null or empty menu gives the empty string, and so does a menu that holds only null
            // categories.
            if (categories == null || categories.Count == 0) return string.Empty;
            var sb = new StringBuilder(128);
            foreach (var cat in categories)
            {
                if (cat == null) continue;
                sb.Append(cat.Id).Append(':').Append(cat.Name).Append('#');
                foreach (var d in (cat.Dishes ?? new List<MenuDishInfo>()).OrderBy(d => d?.Id))
                {
                    if (d == null) continue;
                    // Only each dish's Id and price are tracked; a change to a dish's name alone
                    // leaves the string the same.
                    sb.Append(d.Id).Append('@').Append(d.UnitPrice.ToString("0.##")).Append(';');
                }
            }
            return sb.ToString();
        }

        public static string ComputeSessionItems(IList<TableSessionItemInfo> items)
        {
            return SalonSessionFingerprint.ComputeItems(items);
        }

        public static string ComputeVisibleDishes(IList<MenuDishInfo> dishes, string filter)
        {
            var sb = new StringBuilder(64);
            // The filter comes first, so the same dishes under another filter give a different
            // string. Dish order counts here.
            sb.Append(filter ?? string.Empty).Append('|');
            if (dishes != null)
            {
                foreach (var d in dishes)
                {
                    if (d == null) continue;
                    sb.Append(d.Id).Append(';');
                }
            }
            return sb.ToString();
        }
    }
}
