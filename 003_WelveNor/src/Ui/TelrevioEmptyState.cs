/*
 * Paints a centered placeholder for an empty list: an optional round glyph badge, a bold title and
 * a muted subtitle, stacked downward. Each property setter repaints, and null text becomes empty.
 * OnPaint lays the items out from a starting height that depends on whether there is a subtitle.
 * ForQueue builds the preset for the delivery or counter queue.
 */
using System.Drawing;
using System.Windows.Forms;

namespace WelveNor.Ui
{
    /// <summary>
    /// Estado vacío con glifo tipográfico (sin emojis). Divulgación progresiva.
    /// </summary>
    public sealed class TelrevioEmptyState : Panel
    {
        private string _glyph = "○";
        private string _title = string.Empty;
        private string _subtitle = string.Empty;
        private bool _showGlyph = true;

        public TelrevioEmptyState()
        {
            Dock = DockStyle.Fill;
            BackColor = TelrevioTheme.BgSurface;
            DoubleBuffered = true;
        }

        public bool ShowGlyph
        {
            get { return _showGlyph; }
            set
            {
                _showGlyph = value;
                Invalidate();
            }
        }

        public string Glyph
        {
            get { return _glyph; }
            set
            {
                // An empty or null glyph falls back to the circle character, so whether the glyph
                // is drawn effectively depends on ShowGlyph.
                _glyph = string.IsNullOrEmpty(value) ? "○" : value;
                Invalidate();
            }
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

        public static TelrevioEmptyState ForQueue(bool isDelivery)
        {
            return new TelrevioEmptyState
            {
                ShowGlyph = true,
                Glyph = isDelivery ? "D" : "M",
                Title = "Sin pedidos pendientes",
                Subtitle = isDelivery
                    ? "Domicilios listos acá · F3 listo · F2 despachar"
                    : "Mostrador acá · F3 listo · F2 entregar"
            };
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            TelrevioTheme.PrepareGraphics(g);
            g.Clear(BackColor);

            // Starts higher when a subtitle follows, so the stack stays roughly centered. With
            // Height 300 and a subtitle, y is 114: the circle spans 114–150, the title 158–180 and
            // the subtitle begins at 182. Without a subtitle, y is 130.
            int y = Height / 2 - (_subtitle.Length > 0 ? 36 : 20);
            if (_showGlyph && _glyph.Length > 0)
            {
                // A 36 px square with corner radius 18 makes a full circle, centered horizontally.
                int circleSize = 36;
                int cx = (Width - circleSize) / 2;
                var circle = new Rectangle(cx, y, circleSize, circleSize);
                TelrevioTheme.PaintAccentGlow(g, circle, TelrevioTheme.BrandTealBright, 6);
                TelrevioTheme.FillRoundedGradient(
                    g,
                    circle,
                    18,
                    Color.FromArgb(240, 253, 250),
                    Color.FromArgb(0xcc, 0xfb, 0xf1));
                TelrevioTheme.PaintVibrantCardBorder(g, circle, 18);
                TextRenderer.DrawText(
                    g,
                    _glyph,
                    TelrevioTheme.UiFont(14f, FontStyle.Bold),
                    circle,
                    TelrevioTheme.BrandTeal,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                // Each drawn item moves y down, while skipped items leave it unchanged, so the
                // items below move up.
                y = circle.Bottom + 8;
            }

            if (_title.Length > 0)
            {
                // Horizontal insets of 16 px here, and 20 px for the subtitle, keep the text off
                // the side edges.
                var titleRect = new Rectangle(16, y, Width - 32, 22);
                TextRenderer.DrawText(
                    g,
                    _title,
                    TelrevioTheme.UiFont(10f, FontStyle.Bold),
                    titleRect,
                    TelrevioTheme.TextSecondary,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
                y = titleRect.Bottom + 2;
            }

            if (_subtitle.Length > 0)
            {
                var subRect = new Rectangle(20, y, Width - 40, 40);
                TextRenderer.DrawText(
                    g,
                    _subtitle,
                    TelrevioTheme.UiFont(8.5f, FontStyle.Regular),
                    subRect,
                    TelrevioTheme.TextMuted,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.WordBreak);
            }
        }
    }
}
