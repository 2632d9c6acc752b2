using System.Drawing;
using System.Windows.Forms;

namespace WelveNor.Ui;

/// <summary>
/// Columna angosta de categorías del menú: texto corto en negrita que se parte en dos líneas y
/// píldora teal para la seleccionada. El teclado ([ y ]) lo maneja el workspace.
/// </summary>
public sealed class TelrevioCategoryList : ListBox
{
    public TelrevioCategoryList()
    {
        DrawMode = DrawMode.OwnerDrawFixed;
        ItemHeight = 40;
        IntegralHeight = false;
        BorderStyle = BorderStyle.None;
        BackColor = TelrevioTheme.BgSurface;
        ForeColor = TelrevioTheme.TextPrimary;
        Font = TelrevioTheme.UiFont(7.5f, FontStyle.Bold);
        TabStop = false;
    }

    protected override void OnDrawItem(DrawItemEventArgs e)
    {
        if (e.Index < 0 || e.Index >= Items.Count) return;
        var g = e.Graphics;
        TelrevioTheme.PrepareGraphics(g);
        using (var back = new SolidBrush(BackColor))
            g.FillRectangle(back, e.Bounds);

        bool selected = (e.State & DrawItemState.Selected) != 0;
        var pill = Rectangle.Inflate(e.Bounds, -3, -2);
        Color fore = TelrevioTheme.TextSecondary;
        if (selected)
        {
            TelrevioTheme.PaintTealButtonGradient(g, pill, TelrevioTheme.CornerRadiusSmall, false);
            fore = TelrevioTheme.TextOnTeal;
        }

        TextRenderer.DrawText(g, GetItemText(Items[e.Index]), Font, Rectangle.Inflate(pill, -3, -1), fore,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak |
            TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
    }

    protected override void OnSelectedIndexChanged(System.EventArgs e)
    {
        // The previous pill is not redrawn by every platform, so the whole list is.
        Invalidate();
        base.OnSelectedIndexChanged(e);
    }
}
