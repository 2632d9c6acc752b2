/*
 * Thin clickable strip at the top that names the terminal the salon runs on. SetTerminal builds
 * the text from the terminal's Name, or an unidentified text with a setup prompt when the terminal
 * or its name is null or empty, then repaints. A click anywhere raises ChangeRequested, and
 * OnPaint draws the panel head and the text.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Telrevio.Salon.Core.Models;

namespace WelveNor.Ui
{
    /// <summary>Barra delgada que muestra en qué PC/caja está trabajando el salón y permite cambiarla.</summary>
    public sealed class SalonTerminalStrip : Panel
    {
        /// <summary>
        /// Has no hint suffix until SetTerminal is first called.
        /// </summary>
        private string _text = "PC: sin identificar";

        public SalonTerminalStrip()
        {
            Dock = DockStyle.Top;
            Height = 28;
            BackColor = TelrevioTheme.BrandAmberSoft;
            Padding = new Padding(12, 0, 12, 0);
            Cursor = Cursors.Hand;
            DoubleBuffered = true;
            Click += delegate
            {
                if (ChangeRequested != null)
                {
                    ChangeRequested(this, EventArgs.Empty);
                }
            };
        }

        public event EventHandler ChangeRequested;

        public void SetTerminal(RestaurantTerminalInfo terminal)
        {
            _text = terminal != null && !string.IsNullOrEmpty(terminal.Name)
                ? "PC: " + terminal.Name + "  ·  Ctrl+Shift+T"
                : "PC: sin identificar" + "  ·  clic para configurar";
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            TelrevioTheme.PaintPanelHead(g, ClientRectangle);
            // Keeps the text inside the 12 px side padding, so it is Width - 24 wide and ends in
            // an ellipsis when it is longer.
            Rectangle rect = new Rectangle(Padding.Left, 0, Width - Padding.Horizontal, Height);
            TextRenderer.DrawText(g, _text, TelrevioTheme.UiFont(7.5f, FontStyle.Bold),
                rect, TelrevioTheme.AccentMoney, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
        }
    }
}
