/*
 * A clickable strip docked to the top shows whether the cash register session is open. When it is
 * open, it also shows a pill with the expected cash amount. SetSession stores the status text,
 * color and amount in fields and invalidates; OnPaint draws only from those fields, so changes
 * appear only through SetSession. Hover state is tracked here and swaps the background and
 * bottom-line colors. Every click raises ActionRequested with no payload, so the subscriber
 * decides whether to open or close the register.
 */
using Telrevio.Salon.Core.Models;
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace WelveNor.Ui
{
    public sealed class SalonCashRegisterStrip : Panel
    {
        public event EventHandler ActionRequested;

        /// <summary>
        /// Starts with the same text as the closed branch of SetSession, so the strip reads
        /// correctly before the first SetSession call.
        /// </summary>
        private string _statusText = "Caja cerrada · click o F10 abrir";
        private string _amountText = string.Empty;
        private Color _statusColor = TelrevioTheme.TextMuted;
        private bool _hover;

        public SalonCashRegisterStrip()
        {
            Dock = DockStyle.Top;
            Height = 28;
            // Same color as the non-hover background that OnPaint clears to.
            BackColor = Color.FromArgb(255, 254, 252, 232);
            Padding = new Padding(10, 0, 10, 0);
            Cursor = Cursors.Hand;
            DoubleBuffered = true;
            MouseEnter += delegate { SetHover(true); };
            MouseLeave += delegate { SetHover(false); };
            Click += delegate { RaiseAction(); };
        }

        public void SetSession(CashRegisterSessionInfo session)
        {
            // A null session is treated exactly like a closed one: muted text and no amount pill.
            if (session != null && session.IsOpen)
            {
                _statusText = "Caja abierta · click o F9 cerrar";
                _statusColor = TelrevioTheme.AccentMoney;
                _amountText = MoneyFormat.Pesos(session.ExpectedCash);
            }
            else
            {
                _statusText = "Caja cerrada · click o F10 abrir";
                _statusColor = TelrevioTheme.TextMuted;
                _amountText = string.Empty;
            }
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            TelrevioTheme.PrepareGraphics(g);
            var bg = _hover
                ? Color.FromArgb(255, 254, 243, 199)
                : Color.FromArgb(255, 254, 252, 232);
            g.Clear(bg);

            int centerY = Height / 2;
            // Reserves 120 px on the right for the amount pill; EndEllipsis trims status text that
            // would not fit in the rest.
            var statusRect = new Rectangle(Padding.Left, 0, Width - Padding.Horizontal - 120, Height);
            TextRenderer.DrawText(g, _statusText, TelrevioTheme.UiFont(7.5f, FontStyle.Bold),
                statusRect, _statusColor, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);

            if (!string.IsNullOrEmpty(_amountText))
            {
                var amountLabel = "Esperado " + _amountText;
                var font = TelrevioTheme.UiFont(7.5f, FontStyle.Bold);
                var size = TextRenderer.MeasureText(amountLabel, font);
                const int padX = 7;
                const int pillH = 20;
                // The pill width follows the measured label: a 90 px label gives 90 + 14 = 104 px.
                // The pill's right edge sits at the right padding, and with Height 28 its top is
                // 14 - 10 = 4.
                int pillW = size.Width + padX * 2;
                var pillRect = new Rectangle(
                    Width - Padding.Right - pillW,
                    centerY - pillH / 2,
                    pillW,
                    pillH);
                using (var path = TelrevioTheme.RoundedRect(pillRect, 5))
                using (var fill = new SolidBrush(Color.FromArgb(240, 236, 253, 245)))
                using (var border = new Pen(TelrevioTheme.TableFreeBorder))
                {
                    g.FillPath(fill, path);
                    g.DrawPath(border, path);
                }
                TextRenderer.DrawText(g, amountLabel, font, pillRect,
                    TelrevioTheme.AccentMoney,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }

            using (var pen = new Pen(_hover ? TelrevioTheme.BorderStrong : TelrevioTheme.BorderInner))
                g.DrawLine(pen, 0, Height - 1, Width, Height - 1);
        }

        private void SetHover(bool hover)
        {
            // MouseEnter and MouseLeave can repeat the same state; returning early avoids a
            // needless repaint.
            if (_hover == hover) return;
            _hover = hover;
            Invalidate();
        }

        private void RaiseAction()
        {
            // Copying the delegate to a local means the null check and the call use the same
            // delegate, even if a handler unsubscribes in between.
            var handler = ActionRequested;
            if (handler != null) handler(this, EventArgs.Empty);
        }
    }
}
