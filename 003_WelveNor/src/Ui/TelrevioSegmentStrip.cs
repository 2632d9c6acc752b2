/*
 * Draws a row of equal-width labeled segments with one selected, and lets a left click pick
 * another. Configure supplies the labels, optional per-segment accent colours and the start index.
 * Mouse movement tracks a hover segment, and a click that changes the selection repaints and
 * raises SelectionChanged. The selected index is always clamped into the label range; with no
 * labels, nothing is painted and clicks are ignored.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace WelveNor.Ui
{
    /// <summary>
    /// Pastillas horizontales: una opción seleccionada (alto contraste).
    /// </summary>
    public sealed class TelrevioSegmentStrip : Panel
    {
        /// <summary>
        /// Stays within 0 to labels-1 once labels exist, and is 0 while there are none.
        /// </summary>
        private int _selectedIndex;
        private string[] _labels = new string[0];
        private Color[] _accentColors = new Color[0];
        /// <summary>
        /// -1 means no segment is hovered. OnMouseMove sets it, and mouse leave resets it.
        /// </summary>
        private int _hoverIndex = -1;

        public TelrevioSegmentStrip()
        {
            Height = 28;
            MinimumSize = new Size(80, 24);
            DoubleBuffered = true;
            Cursor = Cursors.Hand;
            Padding = new Padding(0);
            BackColor = TelrevioTheme.CardBg;
            SetStyle(
                ControlStyles.UserPaint
                | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer,
                true);
        }

        /// <summary>Cambia el índice seleccionado y repinta sin disparar SelectionChanged.</summary>
        public void SetSelectedIndexSilent(int index)
        {
            if (_labels.Length == 0) return;
            // Clamped like SelectedIndex: with 3 labels, 7 becomes 2 and -1 becomes 0.
            _selectedIndex = Math.Max(0, Math.Min(_labels.Length - 1, index));
            Invalidate();
        }

        public event EventHandler SelectionChanged;

        public int SelectedIndex
        {
            get { return _selectedIndex; }
            set
            {
                // Neither this setter nor SetSelectedIndexSilent raises SelectionChanged; only
                // OnMouseDown does.
                if (_labels.Length == 0)
                    return;
                int v = Math.Max(0, Math.Min(_labels.Length - 1, value));
                if (_selectedIndex == v)
                    return;
                _selectedIndex = v;
                Invalidate();
            }
        }

        public void Configure(string[] labels, Color[] accentColors, int selectedIndex)
        {
            // Null arrays become empty. The accent array may be shorter than the labels, and
            // ResolveAccent covers the missing entries.
            _labels = labels ?? new string[0];
            _accentColors = accentColors ?? new Color[0];
            _selectedIndex = _labels.Length == 0
                ? 0
                : Math.Max(0, Math.Min(_labels.Length - 1, selectedIndex));
            Invalidate();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            // HitTest clamps x to the nearest segment, so with labels and a positive width any
            // movement yields a valid index.
            int idx = HitTest(e.X);
            if (_hoverIndex != idx)
            {
                _hoverIndex = idx;
                Invalidate();
            }
            base.OnMouseMove(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            _hoverIndex = -1;
            Invalidate();
            base.OnMouseLeave(e);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Non-left buttons, and clicks when there are no labels, return before
            // base.OnMouseDown, so MouseDown subscribers do not see them.
            if (e.Button != MouseButtons.Left)
                return;
            int idx = HitTest(e.X);
            if (idx < 0 || idx >= _labels.Length)
                return;
            if (_selectedIndex != idx)
            {
                _selectedIndex = idx;
                Invalidate();
                if (SelectionChanged != null)
                    SelectionChanged(this, EventArgs.Empty);
            }
            base.OnMouseDown(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            if (_labels.Length == 0)
                return;

            Graphics g = e.Graphics;
            TelrevioTheme.PrepareGraphics(g);

            var full = new Rectangle(0, 0, Width - 1, Height - 1);
            // Integer division leaves any remainder unpainted at the right: a width of 301, minus
            // 1, over 3 labels gives 100 px segments.
            int segW = Math.Max(1, full.Width / _labels.Length);

            using (var basePath = TelrevioTheme.RoundedRect(full, TelrevioTheme.CornerRadiusSmall))
            using (var basePen = new Pen(TelrevioTheme.BorderInner, 1f))
                g.DrawPath(basePen, basePath);

            for (int i = 0; i < _labels.Length; i++)
            {
                var seg = new Rectangle(full.X + i * segW, full.Y, segW, full.Height);
                // The default height of 28 gives a 27 px rectangle, so the full radius and the 7.5
                // pt font apply. At the 24 px minimum height the rectangle is 23 px, and the
                // compact values apply.
                bool compactStrip = full.Height <= 24;
                int inset = 1;
                var inner = new Rectangle(seg.X + inset, seg.Y + inset, seg.Width - inset * 2, seg.Height - inset * 2);
                int radius = compactStrip ? 5 : TelrevioTheme.CornerRadiusSmall;
                // The outer segments lose 1 px on their outer edge and keep the larger radius;
                // middle segments use a smaller radius.
                if (i == 0 || i == _labels.Length - 1)
                {
                    if (i == 0) inner.Width -= 1;
                    if (i == _labels.Length - 1) { inner.X += 1; inner.Width -= 1; }
                }
                else
                    radius = compactStrip ? 3 : 4;

                bool selected = i == _selectedIndex;
                bool hover = i == _hoverIndex && !selected;
                Color fillTop;
                Color fillBottom;
                Color fore;

                if (selected)
                {
                    Color accent = ResolveAccent(i);
                    fillTop = ControlPaint.Light(accent, 0.18f);
                    fillBottom = ControlPaint.Dark(accent, 0.08f);
                    fore = Color.White;
                    TelrevioTheme.FillRoundedGradient(g, inner, radius, fillTop, fillBottom);
                    // A 2 px amber bar sits 3 px above the inner bottom, inset 4 px on each side.
                    var bar = new Rectangle(inner.X + 4, inner.Bottom - 3, inner.Width - 8, 2);
                    using (var barBrush = new SolidBrush(TelrevioTheme.BrandAmber))
                        g.FillRectangle(barBrush, bar);
                }
                else if (hover)
                {
                    fillTop = Color.FromArgb(0xff, 0xfb, 0xeb);
                    fillBottom = Color.FromArgb(0xfe, 0xf3, 0xc7);
                    fore = TelrevioTheme.TextPrimary;
                    TelrevioTheme.FillRoundedGradient(g, inner, radius, fillTop, fillBottom);
                }
                else
                {
                    fillTop = Color.FromArgb(0xff, 0xff, 0xfb, 0xeb);
                    fillBottom = Color.FromArgb(0xfa, 0xfe, 0xf3, 0xc7);
                    fore = TelrevioTheme.TextMuted;
                    TelrevioTheme.FillRoundedGradient(g, inner, radius, fillTop, fillBottom);
                }

                // Divisor suave, no borde por segmento.
                if (i > 0)
                {
                    using (var div = new Pen(Color.FromArgb(100, TelrevioTheme.BorderInner)))
                        g.DrawLine(div, seg.X, seg.Y + 3, seg.X, seg.Bottom - 3);
                }

                TextRenderer.DrawText(
                    g,
                    _labels[i],
                    TelrevioTheme.UiFont(compactStrip ? 7f : 7.5f, FontStyle.Bold),
                    seg,
                    fore,
                    TextFormatFlags.HorizontalCenter
                    | TextFormatFlags.VerticalCenter
                    | TextFormatFlags.EndEllipsis
                    | TextFormatFlags.NoPadding);
            }
        }

        /// <summary>
        /// Falls back to the theme teal when no colour exists for the index, or when its alpha is
        /// 0, as with Color.Empty.
        /// </summary>
        private Color ResolveAccent(int index)
        {
            if (_accentColors != null && index >= 0 && index < _accentColors.Length
                && _accentColors[index].A > 0)
                return _accentColors[index];
            return TelrevioTheme.BrandTeal;
        }

        private int HitTest(int x)
        {
            if (_labels.Length == 0 || Width <= 0)
                return -1;
            // This divides the full Width, while OnPaint divides Width - 1. With Width 301 and 3
            // labels, both give 100 px, and x = 250 maps to index 2. An x past the last segment
            // clamps to the last index, and a negative x clamps to 0.
            int segW = Width / _labels.Length;
            if (segW <= 0)
                return -1;
            int idx = x / segW;
            if (idx < 0) return 0;
            if (idx >= _labels.Length) return _labels.Length - 1;
            return idx;
        }
    }
}
