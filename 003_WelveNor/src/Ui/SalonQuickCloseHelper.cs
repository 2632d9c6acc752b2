/*
 * Checks whether a quick table close may go ahead and names the fiscal document to be issued.
 */
using Telrevio.Salon.Core.Models;

namespace WelveNor.Ui
{
    internal static class SalonQuickCloseHelper
    {
        public const string InternalTicket = "INTERNAL_TICKET";
        public const int ConsumidorFinalIva = 5;

        public static string GetBlockReason(System.Collections.Generic.IList<TableSessionItemInfo> itemsToPay)
        {
            // Returns the message that blocks charging, or null when charging may go ahead. Any
            // item not yet sent to the kitchen blocks it.
            if (itemsToPay == null || itemsToPay.Count == 0)
                return "No hay ítems para cobrar.";
            if (System.Linq.Enumerable.Any(itemsToPay, i => i.IsPendingKitchen))
                return "Hay ítems sin enviar a cocina — enviá F4 antes de cobrar.";
            return null;
        }

        public static string ResolveFiscalLabel(string fiscalDocumentType)
        {
            if (string.IsNullOrEmpty(fiscalDocumentType))
                return "Ticket";
            if (fiscalDocumentType == InternalTicket)
                return "Ticket interno";
            if (fiscalDocumentType == "FACTURA_A")
                return "Factura A";
            if (fiscalDocumentType == "FACTURA_C")
                return "Factura C";
            // Any other non-empty type, including an unknown one, is labelled Factura B.
            return "Factura B";
        }
    }
}
