/*
 * Owner-drawn table tile for a floor map, painted in one of two layouts: a Grid cell with a fixed
 * 36px height and a width set by its panel, or a larger Plan tile whose size depends on the
 * table's state. Kind, Display and IsSelected drive size and repaint; the text properties are
 * plain storage read at paint time. OnPaint picks PaintCompact or PaintPlan, each of which layers
 * a gradient fill with border, a kind-colored accent bar, an optional selection ring and then
 * centered text through TextFitHelper. GetColors and ResolveKindAccent map the kind to colors
 * shared by both layouts.
 */
namespace WelveNor.Ui;

using System;
using System.Drawing;
using System.Windows.Forms;

/// <summary>Mesa del mapa (compact / plan).</summary>
public sealed class TableTileControl : Control
{
    /// <summary>
    /// Width of a plan tile's accent bar; a grid tile's bar is 3 wide.
    /// </summary>
    private const int AccentBarWidth = 4;
    /// <summary>
    /// True between mouse enter and leave; while set it lightens the fill and thickens the border.
    /// </summary>
    private bool _hover;
    private bool _selected;
    private TableTileKind _kind = TableTileKind.Free;

    public TableTileControl()
    {
        // _display already holds Grid from its initializer, so the first metrics give a tile 36px
        // high and at least 32 wide.
        ApplyMetrics();
        Cursor = Cursors.Hand;
        Font = TelrevioTheme.UiFont(10f, FontStyle.Regular);
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    }

    public bool Compact
    {
        // A boolean view of Display: true means Grid, false means Plan.
        get => Display == TableTileDisplay.Grid;
        set => Display = value ? TableTileDisplay.Grid : TableTileDisplay.Plan;
    }

    public TableTileDisplay Display
    {
        get => _display;
        set
        {
            // Unchanged values return early, so no resize or repaint happens.
            if (_display == value)
                return;

            _display = value;
            ApplyMetrics();
            Invalidate();
        }
    }

    private TableTileDisplay _display = TableTileDisplay.Grid;

    public bool IsSelected
    {
        get => _selected;
        set
        {
            if (_selected == value)
                return;
            _selected = value;
            Invalidate();
        }
    }

    /// <summary>
    /// These text setters neither resize nor repaint; changes show at the next paint, and
    /// AmountLine affects a Plan tile's size only when Kind or Display is set afterwards.
    /// </summary>
    public string? TableNumber { get; set; }

    public string? Subtitle { get; set; }

    public string? AmountLine { get; set; }

    public string? TooltipHint { get; set; }

    /// <summary>
    /// Unlike Display and IsSelected, this setter has no equality check, so assigning the same kind
    /// again still recomputes size and repaints, which resizes a Plan tile after AmountLine
    /// changes.
    /// </summary>
    public TableTileKind Kind
    {
        get => _kind;
        set
        {
            _kind = value;
            ApplyMetrics();
            Invalidate();
        }
    }

    /// <summary>Grid: 36px alto fijo; ancho según celda en panel.</summary>
    public void ApplyGridCellWidth(int cellInnerWidth)
    {
        // Plan tiles ignore the cell width; only Grid tiles follow the panel layout.
        if (_display != TableTileDisplay.Grid)
            return;

        // Width is floored at 32, matching ApplyMetrics; a 20px cell still yields a 32x36 tile.
        var w = Math.Max(32, cellInnerWidth);
        if (Width != w || Height != 36)
        {
            Size = new Size(w, 36);
            Invalidate();
        }
    }

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        // Pins Grid height to 36 whatever layout code assigns; the nested resize this triggers
        // sees 36 and stops.
        if (_display == TableTileDisplay.Grid && Height != 36)
            Height = 36;
    }

    private void ApplyMetrics()
    {
        if (_display == TableTileDisplay.Plan)
        {
            // A busy Plan tile with an amount grows from 76x62 to 88x74 to fit the money badge
            // under the number.
            var hasMoneyLine = Kind == TableTileKind.Busy && !string.IsNullOrEmpty(AmountLine);
            Size = hasMoneyLine ? new Size(88, 74) : new Size(76, 62);
            Margin = new Padding(4);
            return;
        }

        // Grid keeps its current width, floored at 32, since the width comes from
        // ApplyGridCellWidth.
        Size = new Size(Math.Max(Width, 32), 36);
        Margin = new Padding(1);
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

    protected override void OnPaint(PaintEventArgs e)
    {
        if (_display == TableTileDisplay.Plan)
        {
            PaintPlan(e);
            return;
        }

        PaintCompact(e);
    }

    private void PaintCompact(PaintEventArgs e)
    {
        var g = e.Graphics;
        TelrevioTheme.PrepareGraphics(g);
        GetColors(out var bg, out var border);
        // Grid hover skips lightening for unavailable and cleaning tiles; Plan hover skips it only
        // for unavailable ones.
        if (_hover && Kind != TableTileKind.Unavailable
                   && Kind != TableTileKind.Cleaning)
            bg = ControlPaint.Light(bg, 0.05f);

        // Width and Height minus 1 put the right and bottom edges on the last pixel column and
        // row.
        var rect = new Rectangle(0, 0, Width - 1, Height - 1);
        var radius = TelrevioTheme.CornerRadiusSmall;
        // Drawing order matters: fill first, then the accent bar over it, then the selection ring,
        // and text last so it stays on top.
        PaintTileFill(g, rect, radius, bg, border, strongBorder: _hover);
        PaintKindAccentBar(g, rect, width: 3);
        PaintSelectionRing(g, rect, radius);

        // Null or empty numbers show a dash, so the tile never paints without a label.
        var label = string.IsNullOrEmpty(TableNumber) ? "—" : TableNumber!;
        // For a 32x36 tile the rect is 31x35 and the content becomes x 5, y 2, width 22, height
        // 31.
        var content = InsetContentRect(rect, accentPad: 3);
        // A busy tile with an amount splits the height: the number in a 16px band and the amount
        // in a 14px band just below it.
        if (Kind == TableTileKind.Busy && !string.IsNullOrEmpty(AmountLine))
        {
            var numRect = new Rectangle(content.X, content.Y + 1, content.Width, 16);
            TextFitHelper.DrawCentered(
                g,
                label,
                numRect,
                11f,
                8f,
                FontStyle.Bold,
                TelrevioTheme.TextPrimary,
                ellipsis: true);
            var moneyRect = new Rectangle(content.X, content.Y + 17, content.Width, 14);
            TextFitHelper.DrawCentered(
                g,
                AmountLine!,
                moneyRect,
                8f,
                6.5f,
                FontStyle.Bold,
                TelrevioTheme.AccentMoney,
                ellipsis: true);
        }
        else
        {
            TextFitHelper.DrawCentered(
                g,
                label,
                content,
                11f,
                8f,
                FontStyle.Bold,
                Kind == TableTileKind.Unavailable ? TelrevioTheme.TextMuted : TelrevioTheme.TextPrimary,
                ellipsis: true);
        }
    }

    private void PaintPlan(PaintEventArgs e)
    {
        var g = e.Graphics;
        TelrevioTheme.PrepareGraphics(g);
        // A 2px inset plus width/height minus 5 leaves room for the selection ring, which inflates
        // the rect by 2px.
        var rect = new Rectangle(2, 2, Width - 5, Height - 5);
        var radius = TelrevioTheme.CornerRadiusMedium;
        // Unavailable and cleaning tiles get no shadow; hover raises the shadow argument from 5 to
        // 8.
        if (Kind != TableTileKind.Unavailable && Kind != TableTileKind.Cleaning)
            TelrevioTheme.PaintCardShadow(g, rect, radius, _hover ? 8 : 5);

        GetColors(out var bg, out var border);
        if (_hover && Kind != TableTileKind.Unavailable)
            bg = ControlPaint.Light(bg, 0.06f);

        // Free tiles always get the thicker 2px border, as do hovered tiles of any kind.
        PaintTileFill(g, rect, radius, bg, border, strongBorder: _hover || Kind == TableTileKind.Free);
        PaintKindAccentBar(g, rect, width: AccentBarWidth);
        PaintSelectionRing(g, rect, radius);

        var label = string.IsNullOrEmpty(TableNumber) ? "—" : TableNumber!;
        // For a 76x62 tile the rect is 2,2,71,57 and the content becomes x 10, y 4, width 59,
        // height 53.
        var content = InsetContentRect(rect, accentPad: 6);
        // Busy with an amount is tested first; a busy tile without one falls through to the last
        // branch and gets an OCUPADA pill instead of the money badge.
        if (Kind == TableTileKind.Busy && !string.IsNullOrEmpty(AmountLine))
        {
            var numRect = new Rectangle(content.X, content.Y + 4, content.Width, 24);
            TextFitHelper.DrawCentered(
                g,
                label,
                numRect,
                20f,
                12f,
                FontStyle.Bold,
                TelrevioTheme.TextPrimary,
                ellipsis: true);
            // In an 88x74 tile the badge is 22 high and ends 2px above the content bottom, at y 45
            // to 67, below the number's 24px band at y 8 to 32.
            PaintMoneyBadge(g, content, AmountLine!);
        }
        else if (Kind == TableTileKind.Cleaning)
        {
            var numRect = new Rectangle(content.X, content.Y + 6, content.Width, 22);
            TextFitHelper.DrawCentered(
                g,
                label,
                numRect,
                17f,
                11f,
                FontStyle.Bold,
                TelrevioTheme.TextMuted,
                ellipsis: true);
            PaintStatusPill(g, content, "LIMPIEZA", TelrevioTheme.TableCleaningBorder, TelrevioTheme.TextMuted);
        }
        else if (Kind == TableTileKind.Free)
        {
            var numRect = new Rectangle(content.X, content.Y + 6, content.Width, 22);
            TextFitHelper.DrawCentered(
                g,
                label,
                numRect,
                18f,
                11f,
                FontStyle.Bold,
                TelrevioTheme.TextPrimary,
                ellipsis: true);
            PaintStatusPill(
                g,
                content,
                "LIBRE",
                Color.FromArgb(134, 239, 172),
                Color.FromArgb(6, 95, 70));
        }
        else if (Kind == TableTileKind.Unavailable)
        {
            var numRect = new Rectangle(content.X, content.Y + 6, content.Width, 22);
            TextFitHelper.DrawCentered(
                g,
                label,
                numRect,
                16f,
                10f,
                FontStyle.Bold,
                TelrevioTheme.TextMuted,
                ellipsis: true);
            // The subtitle, upper-cased, replaces the default pill text for unavailable tables.
            var pillLabel = string.IsNullOrEmpty(Subtitle)
                ? "NO DISP."
                : Subtitle!.ToUpperInvariant();
            PaintStatusPill(
                g,
                content,
                pillLabel,
                Color.FromArgb(214, 211, 209),
                TelrevioTheme.TextMuted);
        }
        else if (Kind == TableTileKind.Busy)
        {
            var numRect = new Rectangle(content.X, content.Y + 6, content.Width, 22);
            TextFitHelper.DrawCentered(
                g,
                label,
                numRect,
                17f,
                11f,
                FontStyle.Bold,
                TelrevioTheme.TextPrimary,
                ellipsis: true);
            PaintStatusPill(
                g,
                content,
                "OCUPADA",
                Color.FromArgb(254, 215, 170),
                Color.FromArgb(154, 52, 18));
        }
    }

    private static Rectangle InsetContentRect(Rectangle rect, int accentPad)
    {
        // Skips the accent bar by accentPad plus 2 on the left and leaves 2px on the other sides;
        // the width never drops below 8.
        return new Rectangle(
            rect.X + accentPad + 2,
            rect.Y + 2,
            Math.Max(8, rect.Width - accentPad - 6),
            rect.Height - 4);
    }

    private void PaintKindAccentBar(Graphics g, Rectangle rect, int width)
    {
        var accent = ResolveKindAccent(Kind);
        // The bar is inset 2px from the left and 6px top and bottom; a 57px-high plan rect gives a
        // 45px bar, and rect heights under 20 clamp it to 8.
        var barRect = new Rectangle(rect.X + 2, rect.Y + 6, width, Math.Max(8, rect.Height - 12));
        using var barPath = TelrevioTheme.RoundedRect(barRect, 2);
        using var barBrush = new SolidBrush(accent);
        g.FillPath(barBrush, barPath);
    }

    /// <summary>
    /// Unmatched kinds, Free included, fall back to the free border color.
    /// </summary>
    private static Color ResolveKindAccent(TableTileKind kind) => kind switch
    {
        TableTileKind.Busy => TelrevioTheme.ModeCounter,
        TableTileKind.Cleaning => TelrevioTheme.TableCleaningBorder,
        TableTileKind.Unavailable => Color.FromArgb(168, 162, 158),
        _ => TelrevioTheme.TableFreeBorder,
    };

    private static void PaintStatusPill(
        Graphics g,
        Rectangle content,
        string label,
        Color border,
        Color fore)
    {
        var font = TelrevioTheme.UiFont(7f, FontStyle.Bold);
        var measured = TextRenderer.MeasureText(label ?? string.Empty, font).Width;
        // Pill width is the label width plus 14, at least 44, but never wider than the content: a
        // 20px label gives 44, and a 50px label asks for 64 but a 59px-wide content caps it at 59.
        var pillW = Math.Min(content.Width, Math.Max(44, measured + 14));
        const int pillH = 18;
        // Centered horizontally and anchored 2px above the content bottom, so it sits under the
        // number band.
        var pill = new Rectangle(
            content.X + (content.Width - pillW) / 2,
            content.Bottom - pillH - 2,
            pillW,
            pillH);
        using (var path = TelrevioTheme.RoundedRect(pill, 5))
        {
            // A near-opaque white fill keeps the pill readable over the tile gradient.
            using var brush = new SolidBrush(Color.FromArgb(245, Color.White));
            using var pen = new Pen(border, 1.2f);
            g.FillPath(brush, path);
            g.DrawPath(pen, path);
        }

        TextRenderer.DrawText(
            g,
            label ?? string.Empty,
            font,
            pill,
            fore,
            TextFormatFlags.EndEllipsis
            | TextFormatFlags.HorizontalCenter
            | TextFormatFlags.VerticalCenter
            | TextFormatFlags.NoPadding);
    }

    private static void PaintMoneyBadge(Graphics g, Rectangle content, string amount)
    {
        var font = TelrevioTheme.UiFont(9f, FontStyle.Bold);
        var measured = TextRenderer.MeasureText(amount, font).Width;
        // Same sizing rule as the status pill, but with a 52px floor and 16px of padding.
        var pillW = Math.Min(content.Width, Math.Max(52, measured + 16));
        const int pillH = 22;
        var pill = new Rectangle(
            content.X + (content.Width - pillW) / 2,
            content.Bottom - pillH - 2,
            pillW,
            pillH);

        var moneyBg = Color.FromArgb(255, 251, 235);
        var moneyBorder = Color.FromArgb(254, 243, 199);
        TelrevioTheme.FillRoundedGradient(g, pill, 6, moneyBg, moneyBorder);
        using (var path = TelrevioTheme.RoundedRect(pill, 6))
        using (var pen = new Pen(TelrevioTheme.ModeCounterRing, 1.4f))
            g.DrawPath(pen, path);

        TextRenderer.DrawText(
            g,
            amount,
            font,
            pill,
            TelrevioTheme.AccentMoney,
            TextFormatFlags.EndEllipsis
            | TextFormatFlags.HorizontalCenter
            | TextFormatFlags.VerticalCenter
            | TextFormatFlags.NoPadding);
    }

    private static void PaintTileFill(
        Graphics g,
        Rectangle rect,
        int radius,
        Color bg,
        Color border,
        bool strongBorder)
    {
        // The gradient runs from a lighter to a slightly darker shade of one color, so a single bg
        // value yields both stops.
        var fillLight = ControlPaint.Light(bg, 0.14f);
        var fillDark = ControlPaint.Dark(bg, 0.05f);
        TelrevioTheme.FillRoundedGradient(g, rect, radius, fillLight, fillDark);
        using var path = TelrevioTheme.RoundedRect(rect, radius);
        using var pen = new Pen(border, strongBorder ? 2f : 1.4f);
        g.DrawPath(pen, path);
    }

    private void PaintSelectionRing(Graphics g, Rectangle rect, int radius)
    {
        // Only selected tiles get rings.
        if (!_selected)
            return;

        // Two rings, 1px and 2px outside the tile rect with radii grown to match, so they wrap the
        // border without overlapping it.
        using var teal = TelrevioTheme.RoundedRect(Rectangle.Inflate(rect, 1, 1), radius + 1);
        using var tealPen = new Pen(Color.FromArgb(210, TelrevioTheme.BrandTeal), 2.2f);
        g.DrawPath(tealPen, teal);

        using var amber = TelrevioTheme.RoundedRect(Rectangle.Inflate(rect, 2, 2), radius + 2);
        using var amberPen = new Pen(Color.FromArgb(170, TelrevioTheme.BrandAmber), 1.5f);
        g.DrawPath(amberPen, amber);
    }

    private void GetColors(out Color bg, out Color border)
    {
        // Selection overrides the kind colors except for cleaning and unavailable tiles, which
        // keep their own look when selected.
        if (_selected && Kind != TableTileKind.Cleaning && Kind != TableTileKind.Unavailable)
        {
            bg = Color.FromArgb(236, 253, 245);
            border = TelrevioTheme.BrandTeal;
            return;
        }

        switch (Kind)
        {
            case TableTileKind.Busy:
                bg = Color.FromArgb(255, 247, 237);
                border = TelrevioTheme.TableBusyBorder;
                break;
            case TableTileKind.Cleaning:
                bg = TelrevioTheme.TableCleaning;
                border = TelrevioTheme.TableCleaningBorder;
                break;
            case TableTileKind.Unavailable:
                bg = TelrevioTheme.TableDisabled;
                border = Color.FromArgb(168, 162, 158);
                break;
            // Free and any other kind share this default.
            default:
                bg = Color.FromArgb(236, 253, 245);
                border = TelrevioTheme.TableFreeBorder;
                break;
        }
    }
}
