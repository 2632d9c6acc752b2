/*
 * Builds the bottom action bar for a table session and turns its button clicks into plain events
 * for the owner. A three-row table stacks a top row, the pay button and the release button. The
 * top row holds a stretched kitchen button beside an icon strip with refresh and print. Bind
 * shows, labels and enables buttons from the session counts, while BindDeliveryMode hides all of
 * them except refresh. Each click raises its matching event with this panel as sender, and does
 * nothing when no handler is attached.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace WelveNor.Ui
{
    public sealed class SalonSessionActionBarPanel : Panel
    {
        private readonly TelrevioButton _kitchenBtn;
        private readonly TelrevioButton _refreshBtn;
        private readonly TelrevioButton _printBtn;
        private readonly TelrevioButton _payBtn;
        private readonly TelrevioButton _voidBtn;

        public event EventHandler SendKitchenClicked;
        public event EventHandler RefreshClicked;
        public event EventHandler PrintComandaClicked;
        public event EventHandler PayClicked;
        public event EventHandler VoidClicked;

        public SalonSessionActionBarPanel()
        {
            // Rows 36 + 44 + 24 plus the 4 + 6 vertical padding: the release row fits.
            Height = 114;
            Dock = DockStyle.Bottom;
            BackColor = Color.FromArgb(255, 251, 235);
            Padding = new Padding(6, 4, 6, 6);

            var table = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                Margin = Padding.Empty
            };
            // Each row height matches the button placed in it: 36 for the kitchen button, 44 for
            // the CreateBtn height and 24 for the release button.
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));

            var topRow = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Margin = Padding.Empty
            };
            // The kitchen button takes the remaining width, and the icon strip column sizes itself
            // to its buttons.
            topRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            topRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

            _kitchenBtn = CreateKitchenBtn();
            _kitchenBtn.Dock = DockStyle.Fill;
            _kitchenBtn.Margin = new Padding(0, 0, 4, 0);
            // Starts hidden; Bind shows it only while kitchen items are pending.
            _kitchenBtn.Visible = false;

            // Auto-sizes without wrapping, so both icon buttons stay on one line and set the width
            // of the auto-size column.
            var flow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoSize = true,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };

            // Each handler checks for subscribers before raising, so a click with no listener is a
            // no-op.
            _refreshBtn = new TelrevioIconButton("↻", "Actualizar (F6)", delegate
            {
                if (RefreshClicked != null)
                {
                    RefreshClicked(this, EventArgs.Empty);
                }
            });

            _printBtn = new TelrevioIconButton("⎙", "Comanda (F7)", delegate
            {
                if (PrintComandaClicked != null)
                {
                    PrintComandaClicked(this, EventArgs.Empty);
                }
            });

            flow.Controls.Add(_refreshBtn);
            flow.Controls.Add(_printBtn);

            topRow.Controls.Add(_kitchenBtn, 0, 0);
            topRow.Controls.Add(flow, 1, 0);

            // Built through CreateBtn for the 44-pixel height; Dock Fill then stretches it across
            // the middle row.
            _payBtn = CreateBtn("Ticket F1 · Factura F12", TelrevioButtonVariant.Primary);
            _payBtn.Dock = DockStyle.Fill;
            _payBtn.Margin = new Padding(0, 2, 0, 2);
            _payBtn.Font = TelrevioTheme.UiFont(10f, FontStyle.Bold);
            _payBtn.Click += delegate
            {
                if (PayClicked != null)
                {
                    PayClicked(this, EventArgs.Empty);
                }
            };

            _voidBtn = new TelrevioButton("Liberar mesa sin cobrar", TelrevioButtonVariant.Ghost)
            {
                Dock = DockStyle.Fill,
                Height = 24,
                Margin = Padding.Empty,
                Font = TelrevioTheme.UiFont(7.5f, FontStyle.Bold),
                ForeColorOverride = Color.FromArgb(153, 27, 27),
                BorderColorOverride = Color.FromArgb(254, 202, 202)
            };
            _voidBtn.Click += delegate
            {
                if (VoidClicked != null)
                {
                    VoidClicked(this, EventArgs.Empty);
                }
            };

            table.Controls.Add(topRow, 0, 0);
            table.Controls.Add(_payBtn, 0, 1);
            table.Controls.Add(_voidBtn, 0, 2);
            Controls.Add(table);

            // Draws a one-pixel separator along the top edge.
            Paint += (s, e) =>
            {
                using (var pen = new Pen(TelrevioTheme.BorderInner))
                {
                    e.Graphics.DrawLine(pen, 0, 0, Width, 0);
                }
            };
        }

        /// <summary>
        /// Each argument drives one piece of button state, and visible shows or hides the whole
        /// bar.
        /// </summary>
        public void Bind(
            int pendingKitchenCount,
            int unpaidCount,
            int selectedCount,
            decimal selectedSubtotal,
            bool canPrintComanda,
            bool visible)
        {
            Visible = visible;
            // Example: a pendingKitchenCount of 3 shows the button labelled with " · 3"; a count
            // of zero hides it and resets the label.
            _kitchenBtn.Visible = pendingKitchenCount > 0;
            _kitchenBtn.Text = pendingKitchenCount > 0
                ? "Cocina F4 · " + pendingKitchenCount
                : "Cocina F4";
            _printBtn.Visible = canPrintComanda;

            // The selected subtotal is appended only when some items are selected and some remain
            // unpaid. With nothing selected, the label stays generic.
            if (selectedCount > 0 && unpaidCount > 0)
            {
                _payBtn.Text = "Ticket F1 · Factura F12 · " + Telrevio.Salon.Core.Models.MoneyFormat.Pesos(selectedSubtotal);
            }
            else
            {
                _payBtn.Text = "Ticket F1 · Factura F12";
            }

            // Paying is enabled whenever anything is unpaid, even with no items selected.
            _payBtn.Enabled = unpaidCount > 0;
        }

        /// <summary>
        /// Leaves the refresh button as the only visible control, because it is the one button this
        /// method does not hide.
        /// </summary>
        public void BindDeliveryMode()
        {
            Visible = true;
            _kitchenBtn.Visible = false;
            _printBtn.Visible = false;
            _payBtn.Visible = false;
            _voidBtn.Visible = false;
        }

        /// <summary>
        /// An instance method, because its click handler raises this panel's SendKitchenClicked.
        /// </summary>
        private TelrevioButton CreateKitchenBtn()
        {
            var btn = new TelrevioButton("Cocina F4", TelrevioButtonVariant.Warn)
            {
                Height = 36,
                Font = TelrevioTheme.UiFont(9f, FontStyle.Bold)
            };
            btn.Click += delegate
            {
                if (SendKitchenClicked != null)
                {
                    SendKitchenClicked(this, EventArgs.Empty);
                }
            };
            return btn;
        }

        /// <summary>
        /// A static helper used only for the pay button; its height matches the 44-pixel middle
        /// row.
        /// </summary>
        private static TelrevioButton CreateBtn(string text, TelrevioButtonVariant variant)
        {
            return new TelrevioButton(text, variant)
            {
                Height = 44
            };
        }
    }
}
