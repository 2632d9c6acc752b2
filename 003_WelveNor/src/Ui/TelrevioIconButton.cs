/*
 * Makes a square 44 px ghost-style button whose text is a single glyph, with an optional tooltip
 * and click handler, and disposes its own ToolTip along with the button.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace WelveNor.Ui
{
    /// <summary>
    /// Botón mínimo (~44 px) con glifo único y tooltip obligatorio — FIT/WCAG.
    /// </summary>
    public sealed class TelrevioIconButton : TelrevioButton
    {
        private readonly ToolTip _tip;

        public TelrevioIconButton(string glyph, string tooltip, EventHandler onClick)
            : base(glyph, TelrevioButtonVariant.Ghost)
        {
            Width = 44;
            Height = 44;
            Font = TelrevioTheme.UiFont(12f, FontStyle.Regular);
            Margin = new Padding(0, 0, 2, 0);
            // The ToolTip is created even when no tooltip text is given, and Dispose releases it
            // either way.
            _tip = new ToolTip();
            if (!string.IsNullOrEmpty(tooltip))
                _tip.SetToolTip(this, tooltip);
            if (onClick != null)
                Click += onClick;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && _tip != null)
                _tip.Dispose();
            base.Dispose(disposing);
        }
    }
}
