/*
 * Text-drawing helpers for owner-drawn tiles: DrawCentered shrinks a single line until it fits its
 * box, and DrawWrapped draws word-broken text at one size.
 */
namespace WelveNor.Ui;

using System.Drawing;
using System.Windows.Forms;

internal static class TextFitHelper
{
    public static void DrawCentered(
        Graphics g,
        string text,
        Rectangle bounds,
        float maxPt,
        float minPt,
        FontStyle style,
        Color color,
        bool ellipsis)
    {
        // Empty text or a box with no area draws nothing.
        if (string.IsNullOrEmpty(text) || bounds.Width <= 0 || bounds.Height <= 0)
            return;

        var flags = TextFormatFlags.HorizontalCenter
                    | TextFormatFlags.SingleLine
                    | TextFormatFlags.VerticalCenter
                    | TextFormatFlags.NoPadding;
        if (ellipsis)
            flags |= TextFormatFlags.EndEllipsis;

        // Tries sizes from maxPt down in 0.5pt steps and draws at the first that fits both width
        // and height; 11 down to 8 means up to seven tries (11, 10.5, and so on to 8).
        for (var pt = maxPt; pt >= minPt; pt -= 0.5f)
        {
            var font = TelrevioTheme.UiFont(pt, style);
            var size = TextRenderer.MeasureText(g, text, font, bounds.Size, flags);
            if (size.Width <= bounds.Width && size.Height <= bounds.Height)
            {
                TextRenderer.DrawText(g, text, font, bounds, color, flags);
                return;
            }
        }

        // Reached when no size fits, or when maxPt is below minPt and the loop never ran; draws at
        // minPt and relies on the ellipsis flag, if set, to cut the overflow.
        var fallback = TelrevioTheme.UiFont(minPt, style);
        TextRenderer.DrawText(g, text, fallback, bounds, color, flags);
    }

    public static void DrawWrapped(
        Graphics g,
        string text,
        Rectangle bounds,
        float pt,
        FontStyle style,
        Color color,
        int maxLines)
    {
        if (string.IsNullOrEmpty(text) || bounds.Width <= 0 || bounds.Height <= 0)
            return;

        var font = TelrevioTheme.UiFont(pt, style);
        // Word breaks wrap the text within the bounds, and the ellipsis marks text cut off at the
        // bottom.
        var flags = TextFormatFlags.EndEllipsis | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding;
        TextRenderer.DrawText(g, text, font, bounds, color, flags);
    }
}
