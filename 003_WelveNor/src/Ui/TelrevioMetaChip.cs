using System.Drawing;
using System.Windows.Forms;

namespace WelveNor.Ui
{
    /// <summary>
    /// 경량 메타 칩 — <see cref="Label"/> 대신 명시 폭을 지닌 <see cref="Control"/>.
    /// 자체 글리프 없는 텍스트 + 상태 틴트 전경. 불투명한 부모 배경을 복제해 그림.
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

        /// <summary>텍스트·색을 한 번에 지정하되 Width를 측정 폭으로 확정한다.</summary>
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
                // 현재 Font로 측정해 폭을 확정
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
