/*
 * Two WinForms panels that draw their own surfaces through shared TelrevioTheme helpers: a login
 * card sized 400x560 with shadow, gradient, border and highlight, and a backdrop that fills its
 * parent. Both turn on double buffering to cut flicker on repaint.
 */
using System.Drawing;
using System.Windows.Forms;

namespace WelveNor.Ui
{
    /// <summary>Login: tarjeta liviana con degradado.</summary>
    public sealed class LoginCardPanel : Panel
    {
        public LoginCardPanel()
        {
            BackColor = TelrevioTheme.CardBg;
            DoubleBuffered = true;
            AutoScroll = false;
            Size = new Size(400, 560);
            MinimumSize = new Size(380, 520);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            TelrevioTheme.PrepareGraphics(g);
            // Subtracting one keeps the right and bottom border strokes inside the client area; a
            // 400x560 panel gets a 399x559 rectangle.
            Rectangle r = new Rectangle(0, 0, Width - 1, Height - 1);
            int rad = TelrevioTheme.CornerRadiusLarge;
            // The order matters because each call paints over the last: shadow first, then the
            // fill, then border and inner highlight on top.
            TelrevioTheme.PaintCardShadow(g, r, rad, 14);
            TelrevioTheme.FillRoundedGradient(g, r, rad, Color.White, TelrevioTheme.CardBg);
            TelrevioTheme.PaintVibrantCardBorder(g, r, rad);
            TelrevioTheme.PaintCardInnerHighlight(g, r, rad);
        }
    }

    public sealed class SalonBackgroundPanel : Panel
    {
        public SalonBackgroundPanel()
        {
            Dock = DockStyle.Fill;
            BackColor = TelrevioTheme.BgWarm;
            DoubleBuffered = true;
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // The theme helper paints the whole client rectangle here instead of the default
            // BackColor fill.
            TelrevioTheme.PaintShellBackground(e.Graphics, ClientRectangle);
        }
    }
}
