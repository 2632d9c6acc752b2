/*
 * A custom-painted sidebar navigation button that draws its own highlight pill, icon tile, title,
 * optional subtitle and optional shortcut badge. ApplyHeight picks the item height from the
 * subtitle and shortcut, once in the constructor and again whenever Subtitle changes. The Active
 * setter, the Subtitle setter and mouse enter and leave all call Invalidate, so OnPaint redraws
 * from _active and _hover. OnPaint lays out the shortcut badge before the title so the title knows
 * where to stop. Enter or Space raise Click, so a focused item acts like a mouse press.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace WelveNor.Ui
{
    /// <summary>Botón de navegación de la barra lateral (oscura).</summary>
    internal sealed class SalonNavItem : Control
    {
        private const int IconSize = 22;
        private const int ItemPadLeft = 10;
        private const int ItemPadRight = 10;
        /// <summary>
        /// Title text starts at 40 px, which leaves room for the 10 px left padding, the 22 px icon
        /// and an 8 px gap.
        /// </summary>
        private const int TextLeft = 40;
        private const int SingleLineHeight = 48;
        private const int TwoLineHeight = 56;

        /// <summary>
        /// _active marks the selected item and _hover marks the pointer; either one draws the pill
        /// and the bright icon.
        /// </summary>
        private bool _active;
        private bool _hover;
        private readonly SalonNavIcon _icon;
        private readonly string _shortcut;
        private string _subtitle = string.Empty;

        public SalonNavItem(string title, SalonNavIcon icon, string shortcut = null)
        {
            _icon = icon;
            _shortcut = shortcut;
            Text = title;
            Margin = new Padding(0, 0, 0, 3);
            Dock = DockStyle.Top;
            Cursor = Cursors.Hand;
            TabStop = true;
            BackColor = TelrevioTheme.NavBgDeep;
            DoubleBuffered = true;
            // ResizeRedraw is needed because every layout rectangle in OnPaint is derived from
            // Width and Height.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // Called here so a long shortcut already gives the taller height before any subtitle
            // is set.
            ApplyHeight();
        }

        public bool Active
        {
            get { return _active; }
            set
            {
                // Setting the same value returns early and skips a repaint.
                if (_active == value) return;
                _active = value;
                Invalidate();
            }
        }

        /// <summary>
        /// An unset Color has alpha 0, so until this is assigned OnPaint falls back to
        /// NavAccentBar.
        /// </summary>
        public Color AccentColor { get; set; }

        /// <summary>Texto auxiliar de la segunda línea (p. ej.: mostrador · KDS).</summary>
        public string Subtitle
        {
            get { return _subtitle; }
            set
            {
                // Null becomes empty, so the height and paint checks treat it as having no
                // subtitle.
                _subtitle = value ?? string.Empty;
                ApplyHeight();
                Invalidate();
            }
        }

        private void ApplyHeight()
        {
            // Example: shortcut "F1" with no subtitle gives 48 px, and "Ctrl+K" (6 chars) gives 56
            // px. A shortcut longer than 4 characters gets no badge in OnPaint, so it only changes
            // the height.
            bool two = !string.IsNullOrEmpty(_subtitle)
                || (!string.IsNullOrEmpty(_shortcut) && _shortcut.Length > 4);
            Height = two ? TwoLineHeight : SingleLineHeight;
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            _hover = true;
            Invalidate();
            base.OnMouseEnter(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            _hover = false;
            Invalidate();
            base.OnMouseLeave(e);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // SuppressKeyPress also stops the KeyPress that would otherwise follow the Enter or
            // Space press.
            if ((e.KeyCode == Keys.Return || e.KeyCode == Keys.Space) && Enabled)
            {
                OnClick(EventArgs.Empty);
                e.Handled = true;
                e.SuppressKeyPress = true;
                return;
            }
            base.OnKeyDown(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            TelrevioTheme.PrepareGraphics(g);
            Rectangle r = ClientRectangle;

            if (_active || _hover)
            {
                // The pill is inset 8 px on each side and 4 px top and bottom. Math.Max keeps the
                // width from going negative on items narrower than 16 px.
                Rectangle pill = new Rectangle(8, 4, Math.Max(0, r.Width - 16), r.Height - 8);
                Color bar = AccentColor.A > 0 ? AccentColor : TelrevioTheme.NavAccentBar;
                TelrevioTheme.PaintNavPillGradient(g, pill, 10, bar, _active);
            }
            else
            {
                // The idle state repaints the whole client area in the same colour the constructor
                // sets as BackColor.
                using (var fill = new SolidBrush(TelrevioTheme.NavBgDeep))
                    g.FillRectangle(fill, r);
            }

            // The icon is centred vertically. Example: height 48 gives top (48-22)/2 = 13.
            Rectangle iconRect = new Rectangle(ItemPadLeft, (Height - IconSize) / 2, IconSize, IconSize);
            DrawIcon(g, iconRect, _active || _hover);

            // Two-line text depends only on the subtitle. A long shortcut with no subtitle still
            // gives a 56 px item with one centred title line.
            bool two = !string.IsNullOrEmpty(_subtitle);
            bool showShortcut = !string.IsNullOrEmpty(_shortcut) && _shortcut.Length <= 4;
            Rectangle keyRect = Rectangle.Empty;
            if (showShortcut)
            {
                Font keyFont = TelrevioTheme.UiFont(7.0f, FontStyle.Bold);
                // The badge is the measured text width plus 10 px. It is right-aligned 10 px from
                // the edge.
                int keyW = TextRenderer.MeasureText(_shortcut, keyFont).Width + 10;
                // With a subtitle the 18 px badge sits at y=11, level with the title row.
                // Otherwise it is centred, for example (48-18)/2 = 15.
                int keyTop = two ? 11 : (Height - 18) / 2;
                keyRect = new Rectangle(Width - ItemPadRight - keyW, keyTop, keyW, 18);
                PaintShortcutPill(g, keyRect, _shortcut);
            }

            // The title stops 6 px before the badge. The Math.Max(20, …) below still keeps at
            // least 20 px of title width if the badge crowds it.
            int textRight = keyRect.Width > 0 ? keyRect.Left - 6 : Width - ItemPadRight;
            Color textColor = _active ? Color.White : TelrevioTheme.NavText;

            if (two)
            {
                Rectangle titleRect = new Rectangle(TextLeft, 10, Math.Max(20, textRight - TextLeft), 17);
                TextRenderer.DrawText(g, Text, TelrevioTheme.UiFont(9.5f, FontStyle.Bold), titleRect,
                    textColor, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

                // The subtitle runs the full width because the badge ends at y=29, above the
                // subtitle's y=30.
                Rectangle subRect = new Rectangle(TextLeft, 30, Width - TextLeft - ItemPadRight, 14);
                TextRenderer.DrawText(g, _subtitle, TelrevioTheme.UiFont(7.0f, FontStyle.Regular), subRect,
                    TelrevioTheme.NavTextMuted, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
            else
            {
                Rectangle rect = new Rectangle(TextLeft, (Height - 18) / 2, Math.Max(20, textRight - TextLeft), 18);
                TextRenderer.DrawText(g, Text, TelrevioTheme.UiFont(9.5f, FontStyle.Bold), rect, textColor,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
        }

        private void PaintShortcutPill(Graphics g, Rectangle keyRect, string shortcut)
        {
            // The badge fill is slightly more opaque (55 vs 35) on the active item. The border
            // alpha is the same in both states.
            using (GraphicsPath pill = TelrevioTheme.RoundedRect(keyRect, 4))
            using (var fill = new SolidBrush(Color.FromArgb(_active ? 55 : 35, 255, 255, 255)))
            using (var border = new Pen(Color.FromArgb(80, 255, 255, 255)))
            {
                g.FillPath(fill, pill);
                g.DrawPath(border, pill);
            }
            TextRenderer.DrawText(g, shortcut, TelrevioTheme.UiFont(7.0f, FontStyle.Bold), keyRect,
                _active ? Color.White : TelrevioTheme.NavTextMuted,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }

        private void DrawIcon(Graphics g, Rectangle rect, bool bright)
        {
            using (var tile = new SolidBrush(bright ? Color.FromArgb(50, 255, 255, 255) : Color.FromArgb(28, 255, 255, 255)))
            using (GraphicsPath path = TelrevioTheme.RoundedRect(rect, 6))
                g.FillPath(tile, path);

            Color stroke = bright ? Color.White : TelrevioTheme.NavText;
            using (var pen = new Pen(stroke, 1.6f))
            using (var pen2 = new Pen(Color.FromArgb(180, stroke), 1.2f))
            {
                // Centre of the 22 px tile. Example: rect.X=10 gives cx=21.
                int cx = rect.X + rect.Width / 2;
                int cy = rect.Y + rect.Height / 2;
                // An icon value with no case below gets only the rounded tile.
                switch (_icon)
                {
                    case SalonNavIcon.Salon:
                        for (int dy = 0; dy < 2; dy++)
                            for (int dx = 0; dx < 2; dx++)
                            {
                                // A 2×2 grid of 6 px squares at offsets 5 and 12 inside the 22 px
                                // tile.
                                Rectangle cell = new Rectangle(rect.X + 5 + dx * 7, rect.Y + 5 + dy * 7, 6, 6);
                                g.DrawRectangle(pen2, cell);
                            }
                        break;
                    case SalonNavIcon.Delivery:
                        g.DrawLine(pen, cx - 7, cy + 2, cx + 5, cy + 2);
                        g.DrawLine(pen, cx + 2, cy - 5, cx + 5, cy + 2);
                        g.DrawLine(pen, cx + 2, cy - 5, cx - 2, cy - 5);
                        g.DrawEllipse(pen2, cx - 8, cy + 3, 4, 4);
                        g.DrawEllipse(pen2, cx + 3, cy + 3, 4, 4);
                        break;
                    case SalonNavIcon.Counter:
                        g.DrawRectangle(pen2, cx - 7, cy - 6, 14, 12);
                        for (int i = 0; i < 3; i++)
                            g.DrawLine(pen, cx - 4, cy - 2 + i * 3, cx + 4, cy - 2 + i * 3);
                        break;
                    case SalonNavIcon.Tables:
                        g.DrawLine(pen, cx - 7, cy + 3, cx + 7, cy + 3);
                        g.DrawLine(pen2, cx - 5, cy + 3, cx - 5, cy - 4);
                        g.DrawLine(pen2, cx + 5, cy + 3, cx + 5, cy - 4);
                        break;
                    case SalonNavIcon.Layout:
                        g.DrawRectangle(pen2, rect.X + 5, rect.Y + 5, 5, 5);
                        g.DrawRectangle(pen2, rect.X + 12, rect.Y + 5, 5, 5);
                        g.DrawRectangle(pen2, rect.X + 5, rect.Y + 12, 5, 5);
                        g.DrawRectangle(pen2, rect.X + 12, rect.Y + 12, 5, 5);
                        break;
                    case SalonNavIcon.Refresh:
                        // The arc starts at 45° and spans 270°, which leaves the gap where the two
                        // arrowhead lines meet.
                        g.DrawArc(pen, cx - 6, cy - 6, 12, 12, 45, 270);
                        g.DrawLine(pen, cx + 4, cy - 7, cx + 7, cy - 3);
                        g.DrawLine(pen, cx + 4, cy - 7, cx + 1, cy - 5);
                        break;
                    case SalonNavIcon.Kiosk:
                        g.DrawRectangle(pen2, rect.X + 4, rect.Y + 6, 14, 10);
                        g.DrawLine(pen, rect.X + 7, rect.Y + 4, rect.X + 7, rect.Y + 6);
                        g.DrawLine(pen, rect.X + 15, rect.Y + 4, rect.X + 15, rect.Y + 6);
                        g.DrawLine(pen, rect.X + 7, rect.Y + 4, rect.X + 15, rect.Y + 4);
                        break;
                }
            }
        }
    }
}
