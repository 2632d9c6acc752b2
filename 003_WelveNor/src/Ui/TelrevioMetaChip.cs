using System.Drawing;
using System.Windows.Forms;

namespace WelveNor.Ui
{
    /// <summary>
    /// Chip liviano de metadatos: un <see cref="Control"/> de ancho explícito en lugar de un <see cref="Label"/>.
    /// Texto sin glifo propio, con el color de estado de primer plano; pinta copiando el fondo opaco del padre.
    /// </summary>
    public sealed class TelrevioMetaChip : Control
    {
        public TelrevioMetaChip()
        {
            // User painting with double buffering keeps the chip flicker-free.
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
                     | ControlStyles.OptimizedDoubleBuffer, true);
            Font = TelrevioTheme.UiFont(7.5f, FontStyle.Bold);
            ForeColor = TelrevioTheme.TextSecondary;
            Height = 18;
            Margin = new Padding(0, 0, 10, 0);
            AutoSize = true;
        }

        /// <summary>Fija texto y color de una vez; Width queda en el ancho medido.</summary>
        public TelrevioMetaChip(string text, Color color) : this()
        {
            Text = text;
            ForeColor = color;
        }

        /// <summary>
        /// Hides Control.Text so every assignment re-measures and resets Width; a null value is
        /// stored as an empty string.
        /// </summary>
        public new string Text
        {
            get => base.Text;
            set
            {
                base.Text = value ?? string.Empty;
                // Measured with the current Font to set the width
                var measured = TextRenderer.MeasureText(base.Text, Font);
                // The 8-pixel pad leaves room beyond the measured glyphs; a text measuring 40
                // pixels gives a chip 48 wide.
                Width = measured.Width + 8;
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            TelrevioTheme.PrepareText(g);
            // The parent color is copied only when fully opaque, so a translucent parent color is
            // never painted over the chip's client area.
            if (Parent != null && Parent.BackColor.A == 255)
                using (var bg = new SolidBrush(Parent.BackColor))
                    g.FillRectangle(bg, ClientRectangle);
            var rect = new Rectangle(0, 0, Width, Height);
            TextRenderer.DrawText(g, Text, Font, rect, ForeColor,
                TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
    }
}
