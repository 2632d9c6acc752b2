/*
 * Owner-drawn legend entry: a small rounded colored square followed by a muted label, sized at
 * construction from the label text. All paint data travels in the control's Tag as a private
 * ChipColors object, which OnPaint reads back on every paint.
 */
namespace WelveNor.Ui;

using System;
using System.Drawing;
using System.Windows.Forms;

/// <summary>Chip de leyenda.</summary>
public sealed class LegendChip : Control
{
    public LegendChip(string label, Color color, Color border, bool compact = false)
    {
        Height = compact ? 22 : 28;
        var textW = TextRenderer.MeasureText(label, TelrevioTheme.UiFont(compact ? 7f : 9f, FontStyle.Regular)).Width;
        // Compact chips grow with the label measured at 7pt, with a 52px floor, so a 40px label
        // gives 64px; full chips stay 118px wide and rely on the end ellipsis when painting.
        Width = compact ? Math.Max(52, textW + 24) : 118;
        Margin = new Padding(0, 0, compact ? 8 : 16, 0);
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        Tag = new ChipColors { Fill = color, Border = border, Label = label, Compact = compact };
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // Nothing is drawn if Tag has been replaced with another object.
        if (Tag is not ChipColors chip)
            return;

        var g = e.Graphics;
        TelrevioTheme.PrepareGraphics(g);
        var dot = chip.Compact ? 10 : 14;
        // Centers the dot vertically; a compact chip 22 high with a 10px dot puts it at y 6.
        var iconY = (Height - dot) / 2;
        var dotRect = new Rectangle(0, iconY, dot, dot);
        using (var dotPath = TelrevioTheme.RoundedRect(dotRect, chip.Compact ? 3 : 4))
        using (var fill = new SolidBrush(chip.Fill))
        using (var pen = new Pen(chip.Border, chip.Compact ? 1.2f : 1.5f))
        {
            g.FillPath(fill, dotPath);
            g.DrawPath(pen, dotPath);
        }

        var textX = dotRect.Right + (chip.Compact ? 5 : 6);
        // Text starts just right of the dot and keeps 2px clear of the right edge.
        var textRect = new Rectangle(textX, 0, Width - textX - 2, Height);
        TextRenderer.DrawText(
            g,
            chip.Label,
            TelrevioTheme.UiFont(chip.Compact ? 7f : 9f, FontStyle.Regular),
            textRect,
            TelrevioTheme.TextMuted,
            TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
    }

    private sealed class ChipColors
    {
        public Color Fill { get; set; }

        public Color Border { get; set; }

        public string Label { get; set; } = "";

        public bool Compact { get; set; }
    }
}
