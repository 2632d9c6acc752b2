using System;
using System.Drawing;
using System.Windows.Forms;

namespace WelveNor.Ui;

/// <summary>Tarjeta redondeada (como LoginCardPanel) con sombra y borde opcionales.</summary>
public sealed class TelrevioCardPanel : Panel
{
    private bool _showBorder;
    private bool _showShadow;
    private int _cornerRadius = TelrevioTheme.CornerRadiusLarge;

    public TelrevioCardPanel()
    {
        BackColor = TelrevioTheme.CardBg;
        DoubleBuffered = true;
        // Redraw on resize because the gradient, corners and shadow all depend on the size.
        ResizeRedraw = true;
    }

    public bool ShowBorder
    {
        get => _showBorder;
        // These setters always invalidate, even when the value doesn't change.
        set { _showBorder = value; Invalidate(); }
    }

    public bool ShowShadow
    {
        get => _showShadow;
        set { _showShadow = value; Invalidate(); }
    }

    public int CornerRadius
    {
        get => _cornerRadius;
        set { _cornerRadius = value; Invalidate(); }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        TelrevioTheme.PrepareGraphics(g);
        // Corners outside the rounded card show the parent's colour.
        g.Clear(TelrevioTheme.OpaqueParentColor(this));
        var r = new Rectangle(0, 0, Width - 1, Height - 1);
        if (_showShadow)
            TelrevioTheme.PaintCardShadow(g, r, _cornerRadius, 14);
        TelrevioTheme.FillRoundedGradient(g, r, _cornerRadius, Color.White, TelrevioTheme.CardBg);
        if (_showBorder)
            TelrevioTheme.PaintCardBorder(g, r, _cornerRadius, TelrevioTheme.BorderInner, 1f);
        // The highlight goes last, on top of the face and border.
        TelrevioTheme.PaintCardInnerHighlight(g, r, _cornerRadius);
    }
}

/// <summary>Barra superior con el degradé de toolbar (como SalonContextBar) y línea inferior.</summary>
public sealed class TelrevioToolbarPanel : Panel
{
    public TelrevioToolbarPanel()
    {
        BackColor = TelrevioTheme.ToolbarMid;
        DoubleBuffered = true;
        ResizeRedraw = true;
    }

    protected override void OnControlAdded(ControlEventArgs e)
    {
        base.OnControlAdded(e);
        // Labels let the gradient show through.
        if (e.Control is Label)
            e.Control.BackColor = Color.Transparent;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // The gradient fills the whole client area, so base painting isn't needed.
        TelrevioTheme.PaintToolbarGradient(e.Graphics, ClientRectangle);
        using var pen = new Pen(TelrevioTheme.BorderInner);
        e.Graphics.DrawLine(pen, 0, Height - 1, Width, Height - 1);
    }
}

/// <summary>
/// Encabezado de widget flotante (título + subtítulo pintados, sin hijos: el widget lo usa como
/// asa de arrastre). Alto fijo con lugar para el subtítulo, porque éste cambia en ejecución.
/// </summary>
public sealed class SalonPanelHead : Panel
{
    private readonly string _title;
    private string _subtitle;

    public SalonPanelHead(string title, string subtitle)
    {
        _title = title ?? string.Empty;
        _subtitle = subtitle ?? string.Empty;
        // Height stays at the with-subtitle size even without a subtitle, so the layout doesn't
        // jump when the subtitle changes.
        Height = SalonViewportConstraints.PanelHeadHeightWithSubtitle;
        BackColor = TelrevioTheme.BgSurface;
        DoubleBuffered = true;
        ResizeRedraw = true;
    }

    public string Subtitle
    {
        get => _subtitle;
        set
        {
            // Null is stored as empty, so switching between null and "" causes no repaint.
            value ??= string.Empty;
            if (_subtitle == value) return;
            _subtitle = value;
            Invalidate();
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        TelrevioTheme.PaintPanelHead(g, ClientRectangle);
        bool hasSubtitle = !string.IsNullOrEmpty(_subtitle);
        using (var accent = new SolidBrush(TelrevioTheme.BrandTeal))
            g.FillRectangle(accent, 8, hasSubtitle ? 9 : (Height - 12) / 2, 3, 12);
        var flags = TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;
        // Clamped so a very narrow head doesn't give the text a negative width.
        int w = Math.Max(0, Width - 24);
        // With a subtitle, the title takes y 5..25 above the subtitle's 22..36; without one, it is
        // centered over the full height.
        var titleRect = hasSubtitle ? new Rectangle(16, 5, w, 20) : new Rectangle(16, 0, w, Height);
        TextRenderer.DrawText(g, _title, TelrevioTheme.UiFont(9f, FontStyle.Bold), titleRect, TelrevioTheme.TextPrimary, flags);
        if (hasSubtitle)
            TextRenderer.DrawText(g, _subtitle, TelrevioTheme.UiFont(7.5f), new Rectangle(16, 22, w, 14), TelrevioTheme.TextSecondary, flags);
    }
}
