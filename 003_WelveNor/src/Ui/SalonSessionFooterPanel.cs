/*
 * Paints the session footer: the table total on the right, and on the left a hint about which
 * payment keys apply. Bind caches the total, plus counts derived from the session detail and the
 * selected item ids, then invalidates. OnPaint draws only from those cached fields, so the display
 * changes only after Bind runs again.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Telrevio.Salon.Core.Models;

namespace WelveNor.Ui
{
    public sealed class SalonSessionFooterPanel : Panel
    {
        private decimal _total;
        private decimal _selectedSubtotal;
        private int _selectedCount;
        private int _unpaidCount;

        public SalonSessionFooterPanel()
        {
            Height = 44;
            Dock = DockStyle.Bottom;
            BackColor = TelrevioTheme.BrandAmberSoft;
            // Double buffering avoids flicker, since OnPaint clears and redraws the whole panel.
            DoubleBuffered = true;
            Padding = new Padding(0);
        }

        public void Bind(TableSessionDetail detail, System.Collections.Generic.IList<string> selectedIds)
        {
            // A null detail hides the footer and leaves the cached figures as they were.
            if (detail == null)
            {
                Visible = false;
                return;
            }
            Visible = true;
            _total = detail.Total;
            // A null list counts as nothing selected, and duplicate ids collapse into one entry in
            // the set.
            var selected = new System.Collections.Generic.HashSet<string>(selectedIds ?? new System.Collections.Generic.List<string>());
            // Only items that are neither paid nor cancelled count, so any selected id outside
            // this set is ignored.
            var unpaidItems = (detail.Items ?? new System.Collections.Generic.List<TableSessionItemInfo>())
                .Where(i => !i.IsPaid && !SalonSessionKitchenStatus.IsCancelled(i.KitchenStatus))
                .ToList();
            _selectedCount = unpaidItems.Count(i => selected.Contains(i.Id));
            // Example: three unpaid items with subtotals 10, 15 and 20, with the first two
            // selected, give a count of 2 and a subtotal of 25.
            _selectedSubtotal = unpaidItems.Where(i => selected.Contains(i.Id)).Sum(i => i.Subtotal);
            _unpaidCount = unpaidItems.Count;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            TelrevioTheme.PrepareGraphics(g);
            g.Clear(BackColor);
            using (var border = new Pen(TelrevioTheme.BorderInner))
            {
                g.DrawLine(border, 0, 0, Width, 0);
            }

            // The partial-payment lines appear only when the selection covers some but not all
            // unpaid items. Selecting all of them falls through to the plain hint.
            if (_selectedCount > 0 && _unpaidCount > 0 && _selectedCount < _unpaidCount)
            {
                var selTxt = _selectedCount + " sel. · " + MoneyFormat.Pesos(_selectedSubtotal);
                TextRenderer.DrawText(
                    g,
                    selTxt,
                    TelrevioTheme.UiFont(8f, FontStyle.Bold),
                    new Rectangle(8, 2, Width / 2, 18),
                    TelrevioTheme.TextSecondary,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
                TextRenderer.DrawText(
                    g,
                    "F1 parcial · F12 parcial",
                    TelrevioTheme.UiFont(7f),
                    new Rectangle(8, 20, Width / 2, 16),
                    TelrevioTheme.TextMuted,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            }
            else if (_unpaidCount > 0)
            {
                // Drawn lower than the partial lines, in the bottom band of the left half.
                TextRenderer.DrawText(
                    g,
                    "F1 ticket · F12 factura",
                    TelrevioTheme.UiFont(7f),
                    new Rectangle(8, 26, Width / 2, 14),
                    TelrevioTheme.TextMuted,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            }

            // The total comes from detail.Total, not from the unpaid sum, and it is drawn
            // right-aligned on every paint.
            var totalTxt = "TOTAL  " + MoneyFormat.Pesos(_total);
            TextRenderer.DrawText(
                g,
                totalTxt,
                TelrevioTheme.UiFont(11f, FontStyle.Bold),
                new Rectangle(12, 6, Width - 16, Height - 8),
                TelrevioTheme.AccentMoney,
                TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
    }
}
