/*
 * Paints a centred placeholder on a filled surface: a bold title and, when set, a smaller muted
 * subtitle beneath it. Setting either text stores it, with null turned into an empty string, and
 * repaints.
 */
using System.Drawing;
using System.Windows.Forms;

namespace WelveNor.Ui
{
    /// <summary>Placeholder centrado con título y subtítulo.</summary>
    public sealed class SalonWidgetEmptyState : Panel
    {
        private string _title = string.Empty;
        private string _subtitle = string.Empty;

        public SalonWidgetEmptyState()
        {
            Dock = DockStyle.Fill;
            BackColor = TelrevioTheme.BgSurface;
            DoubleBuffered = true;
        }

        public string Title
        {
            get { return _title; }
            set
            {
                _title = value ?? string.Empty;
                Invalidate();
            }
        }

        public string Subtitle
        {
            get { return _subtitle; }
            set
            {
                _subtitle = value ?? string.Empty;
                Invalidate();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            TelrevioTheme.PrepareGraphics(g);
            g.Clear(BackColor);
            // The title band is 20 pixels tall, starts 24 pixels above the vertical middle and
            // keeps 12 pixels of side margin; for Height 200 it spans y 76–96 and the 36-pixel
            // subtitle band spans 100–136.
            int titleH = 20;
            Rectangle titleRect = new Rectangle(12, (Height / 2) - 24, Width - 24, titleH);
            TextRenderer.DrawText(g, _title, TelrevioTheme.UiFont(10f, FontStyle.Bold), titleRect,
                TelrevioTheme.TextSecondary,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
            if (_subtitle.Length > 0)
            {
                Rectangle subRect = new Rectangle(12, titleRect.Bottom + 4, Width - 24, 36);
                TextRenderer.DrawText(g, _subtitle, TelrevioTheme.UiFont(8.5f, FontStyle.Regular), subRect,
                    TelrevioTheme.TextMuted,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.WordBreak);
            }
        }
    }
}
