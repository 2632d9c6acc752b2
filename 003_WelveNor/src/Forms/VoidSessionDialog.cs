/*
 * Asks for confirmation before freeing a table, warning that the bill and pending orders are
 * voided without recording a charge. The dialog closes with OK or Cancel, and the caller then
 * reads MarkTableCleaning.
 */
using System.Drawing;
using System.Windows.Forms;
using WelveNor.Ui;

namespace WelveNor.Forms
{
    public sealed class VoidSessionDialog : TelrevioMetroForm
    {
        private readonly TelrevioStyledCheckBox _markCleaning;

        /// <summary>
        /// Reads the checkbox live; the box starts checked.
        /// </summary>
        public bool MarkTableCleaning { get { return _markCleaning.Checked; } }

        public VoidSessionDialog(string tableNumber)
        {
            ConfigureAsDialog("Liberar mesa", new Size(440, 280));

            // A null table number shows as "?" in the title.
            TelrevioDialogShell shell = TelrevioDialogShell.Create(
                "LIBERAR MESA " + (tableNumber ?? "?"), null, null,
                "Cancelar", "Liberar mesa");

            shell.Stack.AddBodyText("Se anulará la cuenta y las comandas pendientes.\nNo se registrará cobro.");
            _markCleaning = shell.Stack.AddCheckBox("Marcar mesa en limpieza al liberar", true);

            shell.Footer.CancelButton.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            shell.Footer.PrimaryButton.Click += (s, e) => { DialogResult = DialogResult.OK; Close(); };

            shell.Mount(this);
            // Escape maps to the Cancel button.
            CancelButton = shell.Footer.CancelButton;
        }
    }
}
