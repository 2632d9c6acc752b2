/*
 * Offers to open the PDF of a fiscal document. OfferOpenPdf returns silently when the document or
 * API is null, the document is not fiscal, or it has no Id. It shows an information box when the
 * status is PENDING_AFIP or CanDownloadPdf is false, and otherwise asks a Yes/No question headed
 * by BuildDocumentLabel's text. On Yes it downloads through FloorApi.DownloadFiscalPdf, writes the
 * bytes to the temp folder under a cleaned name, and opens the file through the shell. Any
 * exception from the download, write or launch is shown in an error box instead of propagating.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Telrevio.Salon.Core.Api;
using Telrevio.Salon.Core.Models;

namespace WelveNor.Ui
{
    internal static class SalonFiscalPdfHelper
    {
        public static void OfferOpenPdf(IWin32Window owner, FloorApi floor, FiscalDocumentSummary document)
        {
            if (document == null || floor == null)
            {
                return;
            }

            if (!document.IsFiscal)
            {
                return;
            }

            if (string.IsNullOrEmpty(document.Id))
            {
                return;
            }

            // The status is compared ignoring case and checked before CanDownloadPdf, so pending
            // documents get this specific message rather than the generic one.
            if (string.Equals(document.Status, "PENDING_AFIP", StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(
                    owner,
                    "El comprobante está pendiente de autorización ARCA.\n\nPodés descargarlo desde el panel web cuando figure como autorizado.",
                    "Factura fiscal",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            if (!document.CanDownloadPdf)
            {
                MessageBox.Show(
                    owner,
                    "No se puede generar el PDF todavía (estado: " + (document.Status ?? "—") + ").",
                    "Factura fiscal",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            string label = BuildDocumentLabel(document);
            if (MessageBox.Show(
                    owner,
                    label + "\n\n¿Abrir el PDF del comprobante?",
                    "Factura fiscal",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return;
            }

            try
            {
                var download = floor.DownloadFiscalPdf(document.Id);
                // A null result, null data or zero bytes all count as no PDF and stop before
                // anything is written.
                if (download == null || download.Data == null || download.Data.Length == 0)
                {
                    MessageBox.Show(owner, "El servidor no devolvió el PDF.", "Factura fiscal", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // The Id-based fallback name is used only when the server's suggested name is
                // empty after cleaning.
                string fileName = BuildPdfFileName(download.FileName, "telrevio-factura-" + document.Id + ".pdf");
                string path = Path.Combine(Path.GetTempPath(), fileName);
                // WriteAllBytes overwrites any earlier file with the same name in the temp folder,
                // so reopening the same document replaces the previous copy.
                File.WriteAllBytes(path, download.Data);
                // UseShellExecute set to true makes the system open the file with whatever
                // application is registered for its extension.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = path,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show(owner, ex.Message, "Factura fiscal", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Examples: null falls back to the Id name, "factura" becomes "factura.pdf", and "a/b.PDF"
        /// becomes "a_b.PDF", keeping its extension because the comparison ignores case.
        /// </summary>
        private static string BuildPdfFileName(string suggested, string fallback)
        {
            string name = CleanFileName(suggested);
            if (name.Length == 0)
            {
                name = CleanFileName(fallback);
            }

            if (!string.Equals(Path.GetExtension(name), ".pdf", StringComparison.OrdinalIgnoreCase))
            {
                name += ".pdf";
            }

            return name;
        }

        private static string CleanFileName(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            char[] invalid = Path.GetInvalidFileNameChars();
            char[] chars = value.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                if (Array.IndexOf(invalid, chars[i]) >= 0)
                {
                    chars[i] = '_';
                }
            }

            // Trims whitespace first and then dots, so a name made only of dots, such as "...",
            // becomes empty and triggers the fallback.
            return new string(chars).Trim().Trim('.');
        }

        /// <summary>
        /// Example: Type "Factura", PuntoVenta 3, Numero 123 gives "Factura 0003-00000123". Without
        /// both numbers it uses the Cae form, and a null Type becomes "Comprobante".
        /// </summary>
        private static string BuildDocumentLabel(FiscalDocumentSummary document)
        {
            string type = document.Type ?? "Comprobante";
            if (document.PuntoVenta.HasValue && document.Numero.HasValue)
            {
                return type + " " + document.PuntoVenta.Value.ToString("0000") + "-" + document.Numero.Value.ToString("00000000");
            }

            if (!string.IsNullOrEmpty(document.Cae))
            {
                return type + " · CAE " + document.Cae;
            }

            return type;
        }
    }
}
