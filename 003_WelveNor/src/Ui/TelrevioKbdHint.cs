/*
 * Draws a keyboard shortcut hint: the key text in a small rounded, gradient-filled box, followed
 * by a muted label. Setting either text recomputes the control's size, using the same fonts and
 * padding that OnPaint uses, and then repaints.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace WelveNor.Ui
{
    /// <summary>
    /// Pista de atajo: insignia de tecla + etiqueta corta (sin bloque «Atajos»).
    /// </summary>
    public sealed class TelrevioKbdHint : Control
    {
        private string _keys = string.Empty;
        private string _label = string.Empty;

        public TelrevioKbdHint()
        {
            SetStyle(
                ControlStyles.UserPaint
                | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer,
                true);
            Margin = new Padding(0, 0, 6, 0);
            Height = 22;
            MinimumSize = new Size(24, 22);
            AutoSize = true;
        }

        /// <summary>
        /// This goes through the setters, so the size is measured at construction and null becomes
        /// empty.
        /// </summary>
        public TelrevioKbdHint(string keys, string label) : this()
        {
            KeysText = keys;
            LabelText = label;
        }

        public string KeysText
        {
            get { return _keys; }
            set
            {
                _keys = value ?? string.Empty;
                UpdateWidth();
                Invalidate();
            }
        }

        public string LabelText
        {
            get { return _label; }
            set
            {
                _label = value ?? string.Empty;
                UpdateWidth();
                Invalidate();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            TelrevioTheme.PrepareGraphics(g);

            // Fondo opaco del padre detrás del radio de la píldora.
            if (Parent != null && Parent.BackColor.A == 255)
            {
                using (var parentBrush = new SolidBrush(Parent.BackColor))
                    g.FillRectangle(parentBrush, ClientRectangle);
            }

            // UpdateWidth uses these same sizes; changing one without the other throws off the
            // measured width.
            Font keyFont = TelrevioTheme.UiFont(7f, FontStyle.Bold);
            Font labFont = TelrevioTheme.UiFont(7.5f, FontStyle.Regular);

            Size keySize = TextRenderer.MeasureText(_keys, keyFont);
            var keyPad = new Padding(5, 3, 5, 3);
            // The key box is the key text width plus 5 px padding on each side, at the full
            // control height, so it matches keyW in UpdateWidth.
            var keyRect = new Rectangle(0, 0, keySize.Width + keyPad.Horizontal, Height);

            using (var keyPath = TelrevioTheme.RoundedRect(keyRect, 4))
            {
                TelrevioTheme.FillPathVerticalGradient(
                    g,
                    keyPath,
                    keyRect,
                    Color.White,
                    TelrevioTheme.BrandAmberSoft);
                using (var pen = new Pen(TelrevioTheme.BorderSubtle, 1f))
                    g.DrawPath(pen, keyPath);
            }

            TextRenderer.DrawText(
                g,
                _keys,
                keyFont,
                keyRect,
                TelrevioTheme.TextSecondary,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);

            // The label starts 4 px after the key box and takes the rest of the width. EndEllipsis
            // trims it if the control ends up narrower than measured.
            var labRect = new Rectangle(keyRect.Right + 4, 0, Width - keyRect.Right - 4, Height);
            TextRenderer.DrawText(
                g,
                _label,
                labFont,
                labRect,
                TelrevioTheme.TextMuted,
                TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
        }

        private void UpdateWidth()
        {
            Font keyFont = TelrevioTheme.UiFont(7f, FontStyle.Bold);
            // The label is measured at the 7.5 pt that OnPaint draws it with, so it fits without
            // the ellipsis.
            Font labFont = TelrevioTheme.UiFont(7.5f, FontStyle.Regular);
            // The 10 matches keyPad.Horizontal in OnPaint, and the 4 matches the gap before the
            // label. A key text 30 px wide and a label 50 px wide give 40 + 4 + 50 = 94.
            int keyW = TextRenderer.MeasureText(_keys, keyFont).Width + 10;
            int labW = TextRenderer.MeasureText(_label, labFont).Width;
            Width = keyW + 4 + labW;
            int keyH = TextRenderer.MeasureText(_keys, keyFont).Height;
            int labH = TextRenderer.MeasureText(_label, labFont).Height;
            // Height is the taller text plus 6 px, and never below 22.
            Height = Math.Max(22, Math.Max(keyH, labH) + 6);
        }
    }
}
