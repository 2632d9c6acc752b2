/*
 * Draws a small rounded label whose colours, font and padding depend on a variant. Setting Text or
 * Variant re-measures the text, resizes the control and repaints. OnPaint fills the parent colour
 * behind the corners, then paints a gradient or flat fill, an optional border and the centered
 * text. ForOperationMode maps a salon operation mode to a fixed text and variant.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace WelveNor.Ui
{
    /// <summary>
    /// Píldora tipográfica — sin emojis. Categorías fijas por variante.
    /// </summary>
    public sealed class TelrevioBadge : Control
    {
        private TelrevioBadgeVariant _variant = TelrevioBadgeVariant.Neutral;
        private string _text = string.Empty;

        public TelrevioBadge()
        {
            SetStyle(
                ControlStyles.UserPaint
                | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer,
                true);
            // ResolveFont returns this font for every variant except Section.
            Font = TelrevioTheme.UiFont(7.0f, FontStyle.Bold);
            Margin = new Padding(0, 0, 6, 0);
            AutoSize = true;
            MinimumSize = new Size(20, 22);
        }

        /// <summary>
        /// The parameterless constructor never measures, so only this constructor and the Text and
        /// Variant setters size the badge. Null text becomes empty.
        /// </summary>
        public TelrevioBadge(string text, TelrevioBadgeVariant variant) : this()
        {
            _text = text ?? string.Empty;
            _variant = variant;
            UpdateMetrics();
        }

        public TelrevioBadgeVariant Variant
        {
            get { return _variant; }
            set
            {
                if (_variant == value)
                    return;
                _variant = value;
                UpdateMetrics();
                Invalidate();
            }
        }

        public string Text
        {
            get { return _text; }
            set
            {
                // Unlike Variant, Text always re-measures and repaints, even when given the same
                // string.
                _text = value ?? string.Empty;
                UpdateMetrics();
                Invalidate();
            }
        }

        public static TelrevioBadge ForOperationMode(SalonOperationMode mode)
        {
            // Any mode other than Delivery and Counter, including values not named here, gets the
            // salon badge.
            switch (mode)
            {
                case SalonOperationMode.Delivery:
                    return new TelrevioBadge("DOM *", TelrevioBadgeVariant.ModeDelivery);
                case SalonOperationMode.Counter:
                    return new TelrevioBadge("MOST /", TelrevioBadgeVariant.ModeCounter);
                default:
                    return new TelrevioBadge("SALÓN −", TelrevioBadgeVariant.ModeSalon);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            TelrevioTheme.PrepareGraphics(g);
            // Fondo opaco del padre detrás de las esquinas redondeadas.
            if (Parent != null && Parent.BackColor.A == 255)
            {
                using (var parentBrush = new SolidBrush(Parent.BackColor))
                    g.FillRectangle(parentBrush, ClientRectangle);
            }

            Color fillTop;
            Color fillBottom;
            Color border;
            Color fore;
            ResolveColors(out fillTop, out fillBottom, out border, out fore);

            // One pixel comes off each side so the 1 px border pen stays inside the client area. A
            // badge of 1 px or less in either dimension returns here, after only the parent fill.
            var rect = new Rectangle(0, 0, Width - 1, Height - 1);
            if (rect.Width <= 0 || rect.Height <= 0)
                return;

            // Only these three variants use fillBottom as a vertical gradient. All others paint
            // fillTop flat, and Section's transparent fill leaves just the parent colour.
            if (_variant == TelrevioBadgeVariant.Neutral
                || _variant == TelrevioBadgeVariant.ModeDelivery
                || _variant == TelrevioBadgeVariant.ModeCounter)
            {
                TelrevioTheme.FillRoundedGradient(g, rect, TelrevioTheme.CornerRadiusSmall, fillTop, fillBottom);
            }
            else
            {
                using (var path = TelrevioTheme.RoundedRect(rect, TelrevioTheme.CornerRadiusSmall))
                using (var brush = new SolidBrush(fillTop))
                    g.FillPath(brush, path);
            }

            // Border stays transparent unless ResolveColors set one, so the mode variants and
            // Section get no outline.
            if (border.A > 0)
            {
                using (var path = TelrevioTheme.RoundedRect(rect, TelrevioTheme.CornerRadiusSmall))
                using (var pen = new Pen(border, 1f))
                    g.DrawPath(pen, path);
            }

            // EndEllipsis trims the text when the control is narrower than the measured width.
            TextRenderer.DrawText(
                g,
                _text,
                ResolveFont(),
                rect,
                fore,
                TextFormatFlags.HorizontalCenter
                | TextFormatFlags.VerticalCenter
                | TextFormatFlags.EndEllipsis);
        }

        private Font ResolveFont()
        {
            if (_variant == TelrevioBadgeVariant.Section)
                return TelrevioTheme.UiFont(7f, FontStyle.Bold);
            return Font;
        }

        private void ResolveColors(out Color fillTop, out Color fillBottom, out Color border, out Color fore)
        {
            // Preset to transparent because only Buffer, Search, Success, Warning and the default
            // branch assign a border, and the out parameter must be assigned on every path.
            border = Color.Transparent;
            switch (_variant)
            {
                case TelrevioBadgeVariant.ModeSalon:
                    fillTop = TelrevioTheme.BrandTealBright;
                    fillBottom = TelrevioTheme.ModeSalon;
                    fore = Color.White;
                    break;
                case TelrevioBadgeVariant.ModeDelivery:
                    fillTop = Color.FromArgb(167, 139, 250);
                    fillBottom = TelrevioTheme.ModeDelivery;
                    fore = Color.White;
                    break;
                case TelrevioBadgeVariant.ModeCounter:
                    fillTop = Color.FromArgb(251, 146, 60);
                    fillBottom = TelrevioTheme.ModeCounter;
                    fore = Color.White;
                    break;
                case TelrevioBadgeVariant.Buffer:
                    fillTop = TelrevioTheme.BgSurface;
                    fillBottom = TelrevioTheme.BrandAmberSoft;
                    fore = TelrevioTheme.AccentMoney;
                    border = TelrevioTheme.BorderStrong;
                    break;
                case TelrevioBadgeVariant.Search:
                    fillTop = Color.FromArgb(204, 251, 241);
                    fillBottom = Color.FromArgb(26, TelrevioTheme.BrandTeal);
                    fore = Color.FromArgb(19, 78, 74);
                    border = Color.FromArgb(77, TelrevioTheme.BrandTeal);
                    break;
                case TelrevioBadgeVariant.Success:
                    fillTop = Color.FromArgb(220, 252, 231);
                    fillBottom = Color.FromArgb(187, 247, 208);
                    fore = TelrevioTheme.Success;
                    border = Color.FromArgb(0x86, 0xef, 0xac);
                    break;
                case TelrevioBadgeVariant.Warning:
                    fillTop = TelrevioTheme.BrandAmberSoft;
                    fillBottom = Color.FromArgb(254, 240, 138);
                    fore = Color.FromArgb(146, 64, 14);
                    border = TelrevioTheme.CardBorder;
                    break;
                case TelrevioBadgeVariant.Section:
                    fillTop = Color.Transparent;
                    fillBottom = Color.Transparent;
                    fore = TelrevioTheme.TextMuted;
                    break;
                // Covers Neutral and any variant value without its own case.
                default:
                    fillTop = TelrevioTheme.BgSurface;
                    fillBottom = TelrevioTheme.BrandAmberSoft;
                    fore = TelrevioTheme.TextSecondary;
                    border = TelrevioTheme.BorderSubtle;
                    break;
            }
        }

        private void UpdateMetrics()
        {
            bool isSection = _variant == TelrevioBadgeVariant.Section;
            int padX = isSection ? 0 : 10;
            int padY = isSection ? 0 : 6;
            // Measurement uses a single line and a 320×32 proposed size, and then padding adds 10
            // px to the width and 6 px to the height, except for Section. For example, text of
            // 40×13 gives a 50×22 badge, because 13+6 is below the 22 minimum height.
            Size textSize = TextRenderer.MeasureText(_text, ResolveFont(), new Size(320, 32),
                TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
            Height = Math.Max(22, textSize.Height + padY);
            Width = textSize.Width + padX;
        }
    }
}
