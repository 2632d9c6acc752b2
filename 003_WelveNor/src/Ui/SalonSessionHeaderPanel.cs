/*
 * Paints the session header as a row of text chips: table, guests, waiter, elapsed time and unpaid
 * count. In delivery mode it paints a single label instead. A right-aligned select-all button
 * raises SelectAllClicked. Bind and BindDeliveryOrder switch modes by setting or clearing the
 * cached detail, and OnPaint chooses its layout from that. A 30-second timer repaints so the
 * elapsed chip advances; it runs only while a bound detail has an opening time, and Dispose
 * releases it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Telrevio.Salon.Core.Models;
using Telrevio.Salon.Core.Staff;

namespace WelveNor.Ui
{
    public sealed class SalonSessionHeaderPanel : Panel
    {
        public event EventHandler SelectAllClicked;

        /// <summary>
        /// The timer only invalidates; each paint recomputes the elapsed text from the clock.
        /// </summary>
        private readonly Timer _elapsedTimer;
        private readonly TelrevioButton _selectAllBtn;
        private TableSessionDetail _detail;
        /// <summary>
        /// Supplied by the caller in Bind rather than counted from the detail.
        /// </summary>
        private int _unpaidCount;
        /// <summary>
        /// Set only in delivery mode; Bind clears it, so a session header never shows the delivery
        /// label.
        /// </summary>
        private string _deliveryLabel;

        public SalonSessionHeaderPanel()
        {
            Height = 32;
            Dock = DockStyle.Top;
            BackColor = Color.FromArgb(255, 253, 248);
            DoubleBuffered = true;
            Padding = new Padding(8, 2, 8, 2);

            _selectAllBtn = new TelrevioButton("Todo", TelrevioButtonVariant.Ghost)
            {
                AutoSize = true,
                Height = 22,
                Font = TelrevioTheme.UiFont(7.5f, FontStyle.Bold),
                ForeColorOverride = TelrevioTheme.AccentMoney,
                BorderColorOverride = Color.Transparent,
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            _selectAllBtn.Click += delegate
            {
                if (SelectAllClicked != null)
                {
                    SelectAllClicked(this, EventArgs.Empty);
                }
            };
            Controls.Add(_selectAllBtn);

            // Fires twice a minute, often enough for text that changes once per minute.
            _elapsedTimer = new Timer { Interval = 30000 };
            _elapsedTimer.Tick += delegate { Invalidate(); };
            // Keeps the select-all button pinned to the right edge as the panel width changes.
            Resize += delegate { LayoutSelectAll(); };
        }

        public void Bind(TableSessionDetail detail, int unpaidCount)
        {
            _detail = detail;
            _deliveryLabel = null;
            _unpaidCount = unpaidCount;
            Visible = detail != null;
            // Select all appears only with more than one unpaid item.
            _selectAllBtn.Visible = detail != null && unpaidCount > 1;
            // Repositions the button on every bind as well as on each resize.
            LayoutSelectAll();
            // The timer runs only when there is an opening time to measure elapsed time from.
            if (detail != null && detail.OpenedAt.HasValue)
            {
                _elapsedTimer.Start();
            }
            else
            {
                _elapsedTimer.Stop();
            }
            Invalidate();
        }

        public void BindDeliveryOrder(string label)
        {
            _detail = null;
            // A null label falls back to the default delivery text.
            _deliveryLabel = label ?? "Domicilio salón";
            _unpaidCount = 0;
            Visible = true;
            _selectAllBtn.Visible = false;
            _elapsedTimer.Stop();
            Invalidate();
        }

        private void LayoutSelectAll()
        {
            // Example: a 300-pixel header and a 40-pixel button put the button at x 252, leaving
            // an 8-pixel right margin.
            _selectAllBtn.Location = new Point(Width - _selectAllBtn.Width - 8, 2);
        }

        protected override void Dispose(bool disposing)
        {
            // The timer is stopped before it is disposed, so no further ticks invalidate a
            // disposed control.
            if (disposing && _elapsedTimer != null)
            {
                _elapsedTimer.Stop();
                _elapsedTimer.Dispose();
            }
            base.Dispose(disposing);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            TelrevioTheme.PrepareGraphics(g);
            g.Clear(BackColor);

            // No detail means either delivery mode, which draws the label, or an unbound header,
            // which draws only the border.
            if (_detail == null)
            {
                if (!string.IsNullOrEmpty(_deliveryLabel))
                {
                    var delHdr = TelrevioTheme.UiFont(8f, FontStyle.Bold);
                    TextRenderer.DrawText(
                        g,
                        _deliveryLabel,
                        delHdr,
                        new Rectangle(0, 2, Width - 8, 20),
                        Color.FromArgb(109, 40, 217),
                        TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
                }
                using (var border = new Pen(TelrevioTheme.BorderInner))
                {
                    g.DrawLine(border, 0, Height - 1, Width, Height - 1);
                }
                return;
            }

            // x is the left edge of the next chip, and each DrawMetaChip call advances it.
            var x = 0;
            const int y = 4;

            // A null table number shows as a question mark.
            DrawMetaChip(g, ref x, y, "Mesa " + (_detail.TableNumber ?? "?"), TelrevioTheme.TextPrimary);
            DrawMetaChip(g, ref x, y, _detail.GuestCount.ToString() + " pax", TelrevioTheme.TextSecondary);
            if (!string.IsNullOrEmpty(_detail.WaiterName))
            {
                DrawMetaChip(g, ref x, y, SalonStaffHelper.ShortName(_detail.WaiterName), TelrevioTheme.TextSecondary);
            }
            if (_detail.OpenedAt.HasValue)
            {
                DrawMetaChip(g, ref x, y, SalonSessionTimeHelper.FormatElapsed(_detail.OpenedAt.Value), TelrevioTheme.AccentMoney);
            }
            if (_unpaidCount > 0)
            {
                DrawMetaChip(g, ref x, y, _unpaidCount.ToString() + " impagos", Color.FromArgb(146, 64, 14));
            }

            using (var border = new Pen(TelrevioTheme.BorderInner))
            {
                g.DrawLine(border, 0, Height - 1, Width, Height - 1);
            }
        }

        /// <summary>
        /// Empty text draws nothing and leaves x unchanged, so a skipped chip leaves no gap.
        /// </summary>
        private static void DrawMetaChip(Graphics g, ref int x, int y, string text, Color color)
        {
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            var font = TelrevioTheme.UiFont(7.5f, FontStyle.Bold);
            // A chip is the measured text width plus 8 pixels wide. The next chip starts 10 pixels
            // after it, with no check against the panel width.
            var w = TextRenderer.MeasureText(text, font).Width + 8;
            var rect = new Rectangle(x, y, w, 18);
            TextRenderer.DrawText(
                g,
                text,
                font,
                rect,
                color,
                TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            x = rect.Right + 10;
        }
    }

    public static class SalonSessionTimeHelper
    {
        /// <summary>
        /// Uses local DateTime.Now, truncates to whole minutes and clamps at zero, so an opening
        /// time in the future reads as 0 min.
        /// </summary>
        public static int GetElapsedMinutes(DateTime openedAt)
        {
            return Math.Max(0, (int)(DateTime.Now - openedAt).TotalMinutes);
        }

        public static string FormatElapsed(DateTime openedAt)
        {
            var total = GetElapsedMinutes(openedAt);
            // Example: 45 minutes gives "45 min", 135 gives "2h 15m" and 120 gives "2h".
            if (total < 60)
            {
                return total + " min";
            }
            var h = total / 60;
            var m = total % 60;
            return m > 0 ? (h + "h " + m + "m") : (h + "h");
        }
    }
}
