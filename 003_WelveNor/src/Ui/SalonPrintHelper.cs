/*
 * Guards thermal printing from a WinForms screen. EnsureReady checks the print configuration and,
 * when it is incomplete, offers to open print settings. TrySend runs that check before handing the
 * bytes to PrintDispatcher, and turns the outcome into a bool plus a message for the user.
 */
using System;
using System.Windows.Forms;
using Telrevio.Salon.Core.Config;
using Telrevio.Salon.Print;

namespace WelveNor.Ui
{
    internal static class SalonPrintHelper
    {
        public static bool EnsureReady(IWin32Window owner, PrintConfig config, Action openSettings)
        {
            // Ready means enabled plus a host in tcp mode (the mode is compared
            // case-insensitively), or a printer name in any other mode.
            if (config != null && config.Enabled)
            {
                if (string.Equals(config.PrinterMode, "tcp", StringComparison.OrdinalIgnoreCase))
                {
                    if (!string.IsNullOrWhiteSpace(config.PrinterHost))
                        return true;
                }
                else if (!string.IsNullOrEmpty(config.PrinterName))
                    return true;
            }

            var result = MessageBox.Show(owner,
                "La impresión térmica no está configurada.\n\n¿Querés abrir Ajustes de impresión ahora?",
                "Impresión",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);

            // Returns false even when the user opens settings, so the caller must retry the print
            // afterwards.
            if (result == DialogResult.Yes && openSettings != null)
                openSettings();
            return false;
        }

        /// <summary>Devuelve true si se envió a la impresora.</summary>
        public static bool TrySend(IWin32Window owner, PrintConfig config, byte[] data, bool kitchen, Action openSettings, Action<string> onSuccess)
        {
            // A null or disabled config, or an empty payload, returns false with no dialog, unlike
            // an enabled but incomplete config.
            if (config == null || !config.Enabled || data == null || data.Length == 0)
                return false;
            if (!EnsureReady(owner, config, openSettings))
                return false;

            try
            {
                PrintDispatcher.Send(config, data, kitchen);
                if (onSuccess != null)
                    onSuccess(kitchen ? "Comanda enviada a la impresora" : "Ticket impreso");
                return true;
            }
            catch (Exception ex)
            {
                // A send failure is caught and shown as a warning with the exception text; the
                // caller only sees false.
                MessageBox.Show(owner,
                    (kitchen ? "No se pudo imprimir comanda:\n" : "No se pudo imprimir ticket:\n") + ex.Message,
                    "Impresión",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return false;
            }
        }
    }
}
