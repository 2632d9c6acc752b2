/*
 * Parses the JSON reply from closing a table session. Parse reads the root flags and passes the
 * nested "fiscalDocument" object to ParseFiscalDocument, whose summary decides whether the
 * document is fiscal and whether its PDF can be downloaded.
 */
using System;
using Telrevio.Salon.Core.Api;

namespace Telrevio.Salon.Core.Models
{
    public sealed class FiscalDocumentSummary
    {
        public string Id { get; set; }
        public string Type { get; set; }
        public string Status { get; set; }
        public string Cae { get; set; }
        public int? PuntoVenta { get; set; }
        public int? Numero { get; set; }
        public decimal Total { get; set; }

        /// <summary>
        /// The comparison ignores case. A null or empty Type counts as neither fiscal nor an
        /// internal ticket.
        /// </summary>
        public bool IsFiscal => !string.IsNullOrEmpty(Type) && !string.Equals(Type, "INTERNAL_TICKET", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// An Id is always required. Fiscal documents also need status AUTHORIZED, while internal
        /// tickets need nothing more, and an empty Type gives false. Example: Id set, Type
        /// "INTERNAL_TICKET" and Status "PENDING" gives true.
        /// </summary>
        public bool CanDownloadPdf => !string.IsNullOrEmpty(Id) &&
            (IsFiscal
                ? string.Equals(Status, "AUTHORIZED", StringComparison.OrdinalIgnoreCase)
                : string.Equals(Type, "INTERNAL_TICKET", StringComparison.OrdinalIgnoreCase));
    }

    public sealed class CloseSessionResult
    {
        public bool Ok { get; set; }
        public bool Partial { get; set; }
        public FiscalDocumentSummary FiscalDocument { get; set; }

        public static CloseSessionResult Parse(string json)
        {
            // An empty or blank body counts as success, with Partial false and no document.
            if (string.IsNullOrWhiteSpace(json)) return new CloseSessionResult { Ok = true };
            var root = JsonHelper.ParseObject(json);
            return new CloseSessionResult
            {
                Ok = JsonHelper.GetBool(root, "ok") != false,
                Partial = JsonHelper.GetBool(root, "partial") == true,
                FiscalDocument = ParseFiscalDocument(JsonHelper.GetObject(root, "fiscalDocument"))
            };
        }

        private static FiscalDocumentSummary ParseFiscalDocument(System.Collections.Generic.Dictionary<string, object> doc)
        {
            // If there is no "fiscalDocument" object, FiscalDocument stays null, so callers must
            // check for it.
            if (doc == null) return null;
            return new FiscalDocumentSummary
            {
                Id = JsonHelper.GetString(doc, "id"),
                Type = JsonHelper.GetString(doc, "type"),
                Status = JsonHelper.GetString(doc, "status"),
                Cae = JsonHelper.GetString(doc, "cae"),
                PuntoVenta = JsonHelper.GetInt(doc, "puntoVenta"),
                Numero = JsonHelper.GetInt(doc, "numero"),
                Total = JsonHelper.GetDecimal(doc, "total")
            };
        }
    }
}
