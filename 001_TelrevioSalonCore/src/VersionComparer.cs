/*
 * Decides whether one version string is newer than another by comparing the dotted numbers from
 * left to right.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Telrevio.Salon.Core
{
    public static class VersionComparer
    {
        /// <summary>
        /// True only when candidate is strictly newer. A leading "v" and any suffix after the
        /// dotted numbers ("-beta") are ignored; missing parts count as 0.
        /// </summary>
        public static bool IsNewer(string candidate, string current)
        {
            var a = Parse(candidate);
            // An unreadable candidate is never newer; an unreadable current counts as empty, so
            // any candidate with a nonzero part wins.
            if (a == null) return false;
            var b = Parse(current) ?? new List<int>();
            for (var i = 0; i < Math.Max(a.Count, b.Count); i++)
            {
                var x = i < a.Count ? a[i] : 0;
                var y = i < b.Count ? b[i] : 0;
                // The first differing part decides: "v1.10.0" against "1.9.3" gives 10 > 9, true;
                // "1.2" against "1.2.0" never differs and gives false.
                if (x != y) return x > y;
            }

            return false;
        }

        private static List<int> Parse(string version)
        {
            if (string.IsNullOrWhiteSpace(version)) return null;
            var text = version.Trim().TrimStart('v', 'V');
            var end = 0;
            while (end < text.Length && (char.IsDigit(text[end]) || text[end] == '.')) end++;
            var parts = new List<int>();
            // Empty pieces are dropped, so "1..2" gives 1 and 2.
            foreach (var part in text.Substring(0, end).Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int n;
                // NumberStyles.None rejects signs; a part too large for int stops parsing but
                // keeps the earlier parts.
                if (!int.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out n)) break;
                parts.Add(n);
            }

            return parts.Count > 0 ? parts : null;
        }
    }
}
