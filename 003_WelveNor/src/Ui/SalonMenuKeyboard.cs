/*
 * Key classifiers and an accent- and case-insensitive text match. MatchesDish runs both the query
 * and the dish and category names through Normalize, then requires every space-separated query
 * term to appear in the folded names.
 */
using System;
using System.Globalization;
using System.Text;

namespace WelveNor.Ui
{
    internal static class SalonMenuKeyboard
    {
        public static bool IsTypingKey(char key)
        {
            if (key == (char)8 || key == (char)13 || key == (char)10) return false;
            // Only printable ASCII, codes 32 to 126, counts as a typing key.
            return key >= 32 && key < 127 && !char.IsControl(key);
        }

        public static bool IsStarterKey(char key)
        {
            return char.IsLetter(key);
        }

        public static bool IsSearchChar(char key)
        {
            return char.IsLetterOrDigit(key) || key == ' ' || key == '.' || key == '-' || key == '\'';
        }

        public static string Normalize(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            // FormD splits an accented letter into its base letter and a combining mark; dropping
            // the NonSpacingMark characters leaves the base, so "Café" becomes "cafe".
            var normalized = value.Normalize(NormalizationForm.FormD);
            var chars = normalized.ToCharArray();
            var sb = new StringBuilder(chars.Length);
            foreach (var ch in chars)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark)
                    sb.Append(ch);
            }
            return sb.ToString().ToLowerInvariant().Trim();
        }

        public static bool MatchesDish(string dishName, string categoryName, string query)
        {
            var q = Normalize(query);
            // Normalize trims, so a query of only spaces also matches every dish.
            if (q.Length == 0) return true;
            var hay = Normalize((dishName ?? string.Empty) + " " + (categoryName ?? string.Empty));
            // Terms match as ordinal substrings in any order: "pollo ar" matches "Arroz con
            // pollo".
            var terms = q.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var term in terms)
            {
                if (hay.IndexOf(term, StringComparison.Ordinal) < 0) return false;
            }
            return true;
        }
    }
}
