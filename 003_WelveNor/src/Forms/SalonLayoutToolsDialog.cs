/*
 * A modal menu that only records which layout action the user chose, then closes. It does not
 * reset, export or import anything itself. Each of the three body buttons sends its action through
 * SelectAndClose, which sets DialogResult OK. The footer's cancel button, also triggered by
 * Escape, sets None and Cancel. The caller is expected to read SelectedAction after ShowDialog
 * returns.
 */
using System.Drawing;
using System.Windows.Forms;
using WelveNor.Ui;

namespace WelveNor.Forms
{
    /// <summary>Menú de disposición: reset y import/export del layout.</summary>
    public sealed class SalonLayoutToolsDialog : TelrevioMetroForm
    {
        /// <summary>
        /// Only SelectAndClose and the cancel handler assign this. The caller should read it only
        /// after the dialog has closed.
        /// </summary>
        public SalonLayoutToolAction SelectedAction { get; private set; }

        public SalonLayoutToolsDialog()
        {
            ConfigureAsDialog("Disposición del salón", new Size(440, 400));

            TelrevioDialogShell shell = TelrevioDialogShell.Create("DISPOSICIÓN", null, null, "Cerrar", null);
            shell.Stack.AddBodyText(
                "Si los widgets quedaron mal ubicados, restaurá la disposición recomendada para esta pantalla." +
                "\n\nTambién podés exportar o importar el layout entre PCs del local.");

            TelrevioButton resetBtn = new TelrevioButton("Restaurar disposición por defecto", TelrevioButtonVariant.Warn)
            {
                Height = 48,
                Margin = new Padding(0, 12, 0, 0)
            };
            // Each body button closes the dialog at once with its own action. There is no
            // confirmation step here.
            resetBtn.Click += delegate
            {
                SelectAndClose(SalonLayoutToolAction.Reset);
            };

            TelrevioHintLabel resetHint = new TelrevioHintLabel(
                "Mesas, Cuenta, Menú, colas y Operación vuelven a posiciones y tamaños iniciales.")
            {
                Font = TelrevioTheme.UiFont(8F, FontStyle.Regular),
                ForeColor = TelrevioTheme.TextMuted,
                Margin = new Padding(0, 6, 0, 14)
            };

            Label transferLabel = TelrevioTheme.CreateFieldLabel("RESPALDO ENTRE TERMINALES");
            transferLabel.Margin = new Padding(0, 0, 0, 8);

            TelrevioButton exportBtn = new TelrevioButton("Exportar layout…", TelrevioButtonVariant.Secondary)
            {
                Height = 40,
                Margin = new Padding(0, 0, 0, 0)
            };
            exportBtn.Click += delegate
            {
                SelectAndClose(SalonLayoutToolAction.Export);
            };

            TelrevioButton importBtn = new TelrevioButton("Importar layout…", TelrevioButtonVariant.Secondary)
            {
                Height = 40,
                Margin = new Padding(0, 8, 0, 0)
            };
            importBtn.Click += delegate
            {
                SelectAndClose(SalonLayoutToolAction.Import);
            };

            shell.Stack.AddField(resetBtn);
            shell.Stack.AddField(resetHint);
            shell.Stack.AddField(transferLabel);
            shell.Stack.AddField(exportBtn);
            shell.Stack.AddField(importBtn);

            // Setting None explicitly means a cancel never carries an action chosen earlier.
            shell.Footer.CancelButton.Click += delegate
            {
                SelectedAction = SalonLayoutToolAction.None;
                DialogResult = DialogResult.Cancel;
                Close();
            };

            shell.Mount(this);
            // This runs after Mount. It hides the footer's primary button so the only way to
            // choose an action is through the body buttons.
            shell.Footer.PrimaryButton.Visible = false;
            // Assigning the form's CancelButton makes Escape click this button, which runs the
            // same handler: None, then Cancel.
            CancelButton = shell.Footer.CancelButton;
        }

        /// <summary>
        /// DialogResult is set before Close so that ShowDialog returns OK together with the chosen
        /// action.
        /// </summary>
        private void SelectAndClose(SalonLayoutToolAction action)
        {
            SelectedAction = action;
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
