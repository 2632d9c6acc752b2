using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace WelveNor.Ui;

/// <summary>
/// Botón dibujado según la variante (Primary teal, Warn ámbar, Secondary, Ghost). Los overrides
/// de color se leen al pintar, así valen también cuando se asignan en un inicializador.
/// </summary>
public class TelrevioButton : Button
{
    private readonly TelrevioButtonVariant _variant;
    private bool _active;
    private bool _hover;
    private bool _pressed;

    public TelrevioButton(string text, TelrevioButtonVariant variant)
    {
        _variant = variant;
        Text = text ?? string.Empty;
        Font = TelrevioTheme.UiFont(10f, FontStyle.Bold);
        Size = new Size(120, 40);
        Cursor = Cursors.Hand;
        // OnPaint draws everything, including the background. Double buffering keeps hover and
        // press repaints from flickering.
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                 ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
    }

    public Color? BackColorOverride { get; set; }
    public Color? ForeColorOverride { get; set; }
    public Color? BorderColorOverride { get; set; }
    public float? BorderWidthOverride { get; set; }

    /// <summary>Aspecto "encendido" (p. ej. el botón de edición mientras se edita).</summary>
    public bool Active
    {
        get => _active;
        set
        {
            // Skips the repaint when the value doesn't change.
            if (_active == value) return;
            _active = value;
            Invalidate();
        }
    }

    /// <summary>
    /// The color overrides are plain properties that don't invalidate, so call this after changing
    /// them on a visible button.
    /// </summary>
    public void RefreshAppearance() => Invalidate();

    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    /// <summary>
    /// Leaving also clears _pressed, so dragging out with the button held doesn't leave it drawn
    /// pressed.
    /// </summary>
    protected override void OnMouseLeave(EventArgs e) { _hover = false; _pressed = false; Invalidate(); base.OnMouseLeave(e); }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        // Only the left button draws the pressed state. Releasing any button clears it.
        if (e.Button == MouseButtons.Left) { _pressed = true; Invalidate(); }
        base.OnMouseDown(e);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        _pressed = false;
        Invalidate();
        base.OnMouseUp(e);
    }

    protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }
    protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
    protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        TelrevioTheme.PrepareGraphics(g);
        // Clearing with the parent's color lets the corners outside the rounded face match what is
        // behind the button.
        g.Clear(TelrevioTheme.OpaqueParentColor(this));
        // Width - 1 and Height - 1 keep the right and bottom border strokes inside the client
        // area.
        var rect = new Rectangle(0, 0, Width - 1, Height - 1);
        int radius = TelrevioTheme.CornerRadiusSmall;
        Color fore = PaintFace(g, rect, radius);

        // Hover adds a translucent white layer (alpha 28) over the face, but not while pressed.
        if (_hover && Enabled && !_pressed)
            TelrevioTheme.FillRounded(g, rect, radius, Color.FromArgb(28, Color.White));
        // The focus ring is inset 2 px with the radius reduced by 2, so it stays concentric with
        // the face.
        if (Focused && Enabled && ShowFocusCues)
            TelrevioTheme.PaintCardBorder(g, Rectangle.Inflate(rect, -2, -2), radius - 2, Color.FromArgb(150, TelrevioTheme.BrandTealBright), 1.5f);

        TextRenderer.DrawText(g, Text, Font, Rectangle.Inflate(rect, -4, 0), fore,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine |
            TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
    }

    /// <summary>Pinta fondo y borde; devuelve el color de texto.</summary>
    private Color PaintFace(Graphics g, Rectangle rect, int radius)
    {
        // Disabled ignores Active and all four overrides, including ForeColorOverride, because it
        // returns early.
        if (!Enabled)
        {
            TelrevioTheme.FillRounded(g, rect, radius, Color.FromArgb(245, 245, 244));
            TelrevioTheme.PaintCardBorder(g, rect, radius, TelrevioTheme.BorderInner, 1f);
            return TelrevioTheme.TextMuted;
        }

        Color fore;
        // Precedence is BackColorOverride, then Active, then the variant. Pressed darkens the
        // override color by 5%.
        if (BackColorOverride.HasValue)
        {
            var back = _pressed ? ControlPaint.Dark(BackColorOverride.Value, 0.05f) : BackColorOverride.Value;
            TelrevioTheme.FillRounded(g, rect, radius, back);
            fore = TelrevioTheme.TextPrimary;
        }
        else if (_active)
        {
            TelrevioTheme.FillRoundedGradient(g, rect, radius, Color.FromArgb(204, 251, 241), Color.FromArgb(153, 246, 228));
            TelrevioTheme.PaintCardBorder(g, rect, radius, TelrevioTheme.BrandTeal, 1.2f);
            fore = TelrevioTheme.AccentMoney;
        }
        else
        {
            switch (_variant)
            {
                case TelrevioButtonVariant.Primary:
                    TelrevioTheme.PaintTealButtonGradient(g, rect, radius, _pressed);
                    fore = TelrevioTheme.TextOnTeal;
                    break;
                case TelrevioButtonVariant.Warn:
                    TelrevioTheme.PaintAmberButtonGradient(g, rect, radius, _pressed);
                    fore = Color.FromArgb(120, 53, 15);
                    break;
                case TelrevioButtonVariant.Secondary:
                    TelrevioTheme.FillRoundedGradient(g, rect, radius, Color.White, _pressed ? TelrevioTheme.BrandAmberSoft : TelrevioTheme.BgSurface);
                    TelrevioTheme.PaintCardBorder(g, rect, radius, TelrevioTheme.BorderInner, 1.2f);
                    fore = TelrevioTheme.TextPrimary;
                    break;
                // Ghost and any unlisted variant are drawn here.
                default:
                    TelrevioTheme.FillRounded(g, rect, radius, _pressed || _hover ? TelrevioTheme.BrandAmberSoft : TelrevioTheme.CardBg);
                    TelrevioTheme.PaintCardBorder(g, rect, radius, TelrevioTheme.BorderSubtle, 1f);
                    fore = TelrevioTheme.TextSecondary;
                    break;
            }
        }

        // A fully transparent border override is ignored. The width defaults to 1.2 when no width
        // override is set.
        if (BorderColorOverride.HasValue && BorderColorOverride.Value.A > 0)
            TelrevioTheme.PaintCardBorder(g, rect, radius, BorderColorOverride.Value, BorderWidthOverride ?? 1.2f);
        // ForeColorOverride wins over every enabled state.
        return ForeColorOverride ?? fore;
    }
}

/// <summary>Botón de la barra de título dibujada: fondo del degradé de la barra y glifo por tipo.</summary>
public sealed class TelrevioWindowButton : Control
{
    private TelrevioWindowButtonKind _kind;
    private bool _hover;

    public TelrevioWindowButton(TelrevioWindowButtonKind kind)
    {
        _kind = kind;
        Size = new Size(44, TelrevioTitleBar.DefaultHeight);
        TabStop = false;
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                 ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
    }

    public TelrevioWindowButtonKind Kind
    {
        get => _kind;
        set
        {
            if (_kind == value) return;
            _kind = value;
            Invalidate();
        }
    }

    public void SetBarMetrics(int barHeight, int buttonWidth)
    {
        Size = new Size(buttonWidth, barHeight);
    }

    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        var r = ClientRectangle;
        // A zero-width rectangle would make the LinearGradientBrush constructor throw.
        if (r.Width <= 0 || r.Height <= 0) return;
        // The brush runs 1 px beyond the top and bottom so the edge rows don't pick up the
        // gradient's wrapped color.
        using (var bg = new LinearGradientBrush(new Rectangle(0, -1, r.Width, r.Height + 2), TelrevioTheme.NavBgMid, TelrevioTheme.NavBgDeep, 90f))
            g.FillRectangle(bg, r);
        if (_hover)
        {
            // Close hovers red; the other kinds get a translucent white overlay.
            using var hover = new SolidBrush(_kind == TelrevioWindowButtonKind.Close ? Color.FromArgb(220, 38, 38) : Color.FromArgb(36, Color.White));
            g.FillRectangle(hover, r);
        }

        g.SmoothingMode = SmoothingMode.AntiAlias;
        int s = 10;
        // The 10 px glyph is centered: on a 44 x 32 button it starts at (17, 11).
        var glyph = new Rectangle((r.Width - s) / 2, (r.Height - s) / 2, s, s);
        using var pen = new Pen(TelrevioTheme.NavText, 1.2f);
        switch (_kind)
        {
            case TelrevioWindowButtonKind.Minimize:
                g.DrawLine(pen, glyph.Left, glyph.Top + s / 2, glyph.Right, glyph.Top + s / 2);
                break;
            case TelrevioWindowButtonKind.Maximize:
                g.DrawRectangle(pen, glyph);
                break;
            case TelrevioWindowButtonKind.Restore:
                // The front square is shifted down 2 px, and the polyline draws the visible edges
                // of the back square.
                g.DrawRectangle(pen, glyph.X, glyph.Y + 2, s - 2, s - 2);
                g.DrawLines(pen, new[] { new Point(glyph.X + 2, glyph.Y + 2), new Point(glyph.X + 2, glyph.Y), new Point(glyph.Right, glyph.Y), new Point(glyph.Right, glyph.Bottom - 2), new Point(glyph.Right - 2, glyph.Bottom - 2) });
                break;
            // Close and any unlisted kind draw an X.
            default:
                g.DrawLine(pen, glyph.Left, glyph.Top, glyph.Right, glyph.Bottom);
                g.DrawLine(pen, glyph.Left, glyph.Bottom, glyph.Right, glyph.Top);
                break;
        }
    }
}
