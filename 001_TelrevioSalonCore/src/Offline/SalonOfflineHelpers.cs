/*
 * Provides small helpers for offline mode. They generate local ids, recognize ids and error
 * messages by the prefixes and text in SalonOfflineConstants, decide which closes need the server,
 * classify network failures and label queued mutation types for the user.
 */
using System;
using Telrevio.Salon.Core.Api;
using Telrevio.Salon.Core.Models;

namespace Telrevio.Salon.Core.Offline
{
    public static class SalonOfflineHelpers
    {
        public static string CreateOfflineId(string prefix)
        {
            // Builds prefix + hex UTC ticks + "-" + six GUID hex characters. The ticks give time
            // order, and the GUID fragment separates ids created in the same tick.
            return prefix + DateTime.UtcNow.Ticks.ToString("x") + "-" + Guid.NewGuid().ToString("N").Substring(0, 6);
        }

        public static bool IsOfflineSessionId(string id)
        {
            return !string.IsNullOrEmpty(id) && id.StartsWith(SalonOfflineConstants.OfflineSessionPrefix, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsOfflineCashSessionId(string id)
        {
            return !string.IsNullOrEmpty(id) && id.StartsWith(SalonOfflineConstants.OfflineCashPrefix, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsDeferredSyncError(string message)
        {
            return !string.IsNullOrEmpty(message) && message.IndexOf(SalonOfflineConstants.DeferredSyncMessage, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static bool IsOnlineOnlyClose(CloseSessionRequest request)
        {
            if (request == null)
            {
                return false;
            }

            // A close needs the server when it asks for any fiscal document other than
            // INTERNAL_TICKET, or when it uses the payment method checked below. A null or empty
            // document type alone does not require it.
            if (!string.IsNullOrEmpty(request.FiscalDocumentType) &&
                !string.Equals(request.FiscalDocumentType, "INTERNAL_TICKET", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (string.Equals(request.PaymentMethod, "mercadopago", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return false;
        }

        public static bool IsNetworkError(Exception ex)
        {
            if (ex == null)
            {
                return false;
            }

            // An ApiException with StatusCode 0 counts as a network failure, as does any
            // WebException.
            ApiException apiEx = ex as ApiException;
            if (apiEx != null && apiEx.StatusCode == 0)
            {
                return true;
            }

            if (ex is System.Net.WebException)
            {
                return true;
            }

            // Inner exceptions are followed recursively, so an exception wrapping a WebException
            // returns true.
            return ex.InnerException != null && IsNetworkError(ex.InnerException);
        }

        public static string DescribeMutation(string type)
        {
            // Unknown or null types fall through to the generic label.
            switch (type)
            {
                case "OPEN_SESSION":
                    return "Abrir mesa";
                case "ADD_ITEMS":
                    return "Agregar ítems";
                case "SEND_KITCHEN":
                    return "Enviar a cocina";
                case "CLOSE_SESSION":
                    return "Cobrar cuenta";
                case "VOID_SESSION":
                    return "Anular cuenta";
                case "OPEN_CASH_REGISTER":
                    return "Abrir caja parcial";
                case "CLOSE_CASH_REGISTER":
                    return "Cerrar caja parcial";
                default:
                    return "Operación";
            }
        }
    }
}
