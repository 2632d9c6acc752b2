/*
 * A header panel that paints itself. It draws a bold muted title in the top 14 pixels and, when a
 * subtitle is set, the subtitle in the 16 pixels below. A one-pixel rule runs along the bottom
 * edge. The title is fixed at construction, while setting Subtitle repaints the panel.
 */
using System.Drawing;
using System.Windows.Forms;

namespace WelveNor.Ui
{
    /// <summary>
    /// Encabezado de columna para modales: título (rótulo) + subtítulo (valor).
    /// </summary>
    public sealed class SalonModalColumnHeader : Panel
    {
        private string _title = string.Empty;
        private string _subtitle = string.Empty;

        public SalonModalColumnHeader(string title)
        {
            _title = title ?? string.Empty;
            // 32 pixels hold the 14-pixel title row, the 16-pixel subtitle row, and the rule on
            // the last pixel row.
            Height = 32;
            Dock = DockStyle.Top;
            BackColor = TelrevioTheme.BgSurface;
            // OnPaint clears and redraws the whole surface, so double buffering keeps that from
            // flickering.
            DoubleBuffered = true;
            Padding = new Padding(6, 2, 6, 2);
        }

        public string Subtitle
        {
            get { return _subtitle; }
            set
            {
                _subtitle = value ?? string.Empty;
                // Text is drawn only in OnPaint, so without Invalidate the old subtitle would stay
                // until some other repaint.
                Invalidate();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            TelrevioTheme.PrepareGraphics(g);
            g.Clear(BackColor);

            // The text rectangles ignore Padding and span the full width; EndEllipsis cuts any
            // text wider than the panel.
            var titleRect = new Rectangle(0, 0, Width, 14);
            TextRenderer.DrawText(g, _title, TelrevioTheme.UiFont(7.5f, FontStyle.Bold),
                titleRect, TelrevioTheme.TextMuted,
                TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);

            if (!string.IsNullOrEmpty(_subtitle))
            {
                var subRect = new Rectangle(0, 14, Width, 16);
                TextRenderer.DrawText(g, _subtitle, TelrevioTheme.UiFont(8f, FontStyle.Regular),
                    subRect, TelrevioTheme.TextSecondary,
                    TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
            }

            using (var pen = new Pen(TelrevioTheme.BorderInner))
                g.DrawLine(pen, 0, Height - 1, Width, Height - 1);
        }
    }
}
