/*
 * Helpers for text typed on the counter numpad. IsCounterBufferChar accepts space, letters,
 * digits, '.' and '-'. LooksLikeName treats a buffer as a name once it has at least one letter
 * after trimming, and ParseCustomerName returns the trimmed text or null.
 */
using System;

namespace WelveNor.Ui
{
    /// <summary>
    /// Buffer de escritura para numpad Caja (letras, dígitos y nombre de cliente).
    /// </summary>
    internal static class SalonCounterBuffer
    {
        public static bool IsCounterBufferChar(char key)
        {
            if (key == ' ')
            {
                return true;
            }

            if (char.IsLetterOrDigit(key))
            {
                return true;
            }

            return key == '.' || key == '-';
        }

        /// <summary>
        /// Example: "12" gives false, "12A" gives true; letters are Unicode letters, so accented
        /// ones count.
        /// </summary>
        public static bool LooksLikeName(string buffer)
        {
            string raw = (buffer ?? string.Empty).Trim();
            if (raw.Length == 0)
            {
                return false;
            }

            foreach (char c in raw)
            {
                if (char.IsLetter(c))
                {
                    return true;
                }
            }

            return false;
        }

        public static string ParseCustomerName(string buffer)
        {
            if (!LooksLikeName(buffer))
            {
                return null;
            }

            return buffer.Trim().Replace("  ", " ");
        }
    }
}
