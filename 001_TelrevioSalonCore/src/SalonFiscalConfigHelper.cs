using System;
using System.Collections.Generic;
using Telrevio.Salon.Core.Api;

namespace Telrevio.Salon.Core
{
    /// <summary>
    /// Fiscal settings from businessRules
    /// ({"fiscal": {"enabled": true, "defaultDocumentType": "FACTURA_B", "puntoVenta": 3}}).
    /// </summary>
    public static class SalonFiscalConfigHelper
    {
        /// <summary>The fiscal object of the rules, or null when there is none.</summary>
        public static Dictionary<string, object> ParseFiscalFromBusinessRules(Dictionary<string, object> rules)
        {
            return JsonHelper.GetObject(rules, "fiscal");
        }

        /// <summary>
        /// The configured FACTURA_A/B/C, else FACTURA_B; INTERNAL_TICKET when there is no fiscal
        /// object or it is disabled.
        /// </summary>
        public static string ResolveDefaultFiscalDocumentType(Dictionary<string, object> fiscal)
        {
            if (fiscal == null || JsonHelper.GetBool(fiscal, "enabled") == false) return "INTERNAL_TICKET";
            var configured = (JsonHelper.GetString(fiscal, "defaultDocumentType") ?? string.Empty).Trim().ToUpperInvariant();
            return configured == "FACTURA_A" || configured == "FACTURA_B" || configured == "FACTURA_C"
                ? configured
                : "FACTURA_B";
        }

        /// <summary>Only Factura B and C can be issued without asking the customer's data.</summary>
        public static bool CanQuickFiscalClose(string docType)
        {
            return string.Equals(docType, "FACTURA_B", StringComparison.OrdinalIgnoreCase)
                || string.Equals(docType, "FACTURA_C", StringComparison.OrdinalIgnoreCase);
        }
    }
}
