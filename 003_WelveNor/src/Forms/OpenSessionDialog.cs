/*
 * Modal dialog that asks how many guests will sit at a table before its session opens. The guest
 * stepper is bounded by the table's capacity, and each footer button sets DialogResult before
 * closing, so the caller can check OK and then read GuestCount.
 */
using System;
using System.Drawing;
using Telrevio.Salon.Core.Models;
using WelveNor.Ui;

namespace WelveNor.Forms
{
    /// <summary>
    /// Diálogo para abrir una nueva sesión de mesa: comensales.
    /// </summary>
    public sealed class OpenSessionDialog : TelrevioMetroForm
    {
        private readonly TelrevioNumberStepper _guests;

        /// <summary>
        /// Read directly from the stepper, so it holds whatever value was last chosen.
        /// </summary>
        public int GuestCount { get { return _guests.Value; } }

        public OpenSessionDialog(TableInfo table)
        {
            ConfigureAsDialog("Abrir mesa " + table.Number, new Size(420, 360));

            // A capacity of zero or less falls back to 20, so Capacity 0 allows 1 to 20 guests.
            int maxCap = table.Capacity > 0 ? table.Capacity : 20;

            TelrevioDialogShell shell = TelrevioDialogShell.Create(
                null,
                "Mesa " + table.Number,
                maxCap + " cubiertos  ·  " + (table.AreaName ?? "Salón"),
                "Cancelar", "Siguiente ↵");

            shell.Stack.AddField(TelrevioTheme.CreateFieldLabel("COMENSALES"));
            // The default of 2 is clipped to the capacity, so a one-seat table starts at 1.
            _guests = new TelrevioNumberStepper
            {
                Minimum = 1,
                Maximum = maxCap,
                Value = Math.Min(2, maxCap)
            };
            shell.Stack.AddField(_guests);

            shell.Footer.CancelButton.Click += delegate { DialogResult = System.Windows.Forms.DialogResult.Cancel; Close(); };
            shell.Footer.PrimaryButton.Click += delegate { DialogResult = System.Windows.Forms.DialogResult.OK; Close(); };
            shell.Mount(this);

            // Enter acts like Siguiente and Escape like Cancelar.
            AcceptButton = shell.Footer.PrimaryButton;
            CancelButton = shell.Footer.CancelButton;
        }
    }
}
