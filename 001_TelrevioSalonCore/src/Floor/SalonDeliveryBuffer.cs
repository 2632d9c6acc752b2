/*
 * Provides per-character filters and light validation for delivery phone, address and name fields.
 * The validators return a Spanish error message, or null when the value is acceptable.
 */
using System;

namespace Telrevio.Salon.Core.Floor
{
    public static class SalonDeliveryBuffer
    {
        public static bool IsPhoneChar(char c)
        {
            // char.IsDigit accepts any Unicode decimal digit, not only ASCII 0-9.
            return char.IsDigit(c) || c == '+' || c == '(' || c == ')' || c == '-' || c == ' ';
        }

        public static bool IsAddressChar(char c)
        {
            return char.IsLetterOrDigit(c) || c == ' ' || c == '.' || c == ',' || c == '#' || c == '/' || c == '-';
        }

        public static bool IsNameChar(char c)
        {
            return char.IsLetterOrDigit(c) || c == ' ' || c == '.' || c == '-';
        }

        public static string NormalizePhone(string buffer)
        {
            return (buffer ?? string.Empty).Trim();
        }

        /// <summary>Validación mínima en cliente; el match estricto vive en el server.</summary>
        public static string ValidatePhone(string buffer)
        {
            // An empty phone passes. Otherwise at least six digits are required and other
            // characters are ignored, so "12-34-5" has five digits and fails.
            string normalized = (buffer ?? string.Empty).Trim();
            if (normalized.Length == 0)
            {
                return null;
            }

            int digits = 0;
            foreach (char c in normalized)
            {
                if (char.IsDigit(c))
                {
                    digits++;
                }
            }

            if (digits < 6)
            {
                return "Teléfono muy corto (mín. 6 dígitos)";
            }

            return null;
        }

        public static string ValidateAddress(string buffer)
        {
            // Fewer than three characters after trimming fail; for example, " a1 " becomes "a1"
            // and is rejected.
            return (buffer ?? string.Empty).Trim().Length < 3 ? "Ingresá la dirección de entrega" : null;
        }
    }
}
