/*
 * Builds the top strip of a menu view: a row holding a search box, a clear glyph, a quantity
 * spinner and a hidden count badge, with a one-line keyboard hint beneath it. The search box keeps
 * its own placeholder, and a muted foreground color is how the code marks the placeholder state.
 * The focus handlers, the tint handler and the SearchText property all test that color, so every
 * path must keep ForeColor and Text in step. Callers read the query through SearchText and
 * Quantity, and push results back through SetResultCount and SetKeyboardHint.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace WelveNor.Ui
{
    public sealed class SalonMenuToolbarPanel : Panel
    {
        public readonly TextBox Search;
        public readonly NumericUpDown Quantity;
        private readonly Label _resultBadge;
        private readonly Label _hintLabel;

        public SalonMenuToolbarPanel()
        {
            // Height 50, less the 4 + 2 vertical padding, leaves 44 pixels: room for the 26-pixel
            // input row and the 16-pixel hint.
            Height = 50;
            Dock = DockStyle.Top;
            BackColor = TelrevioTheme.BgSurface;
            Padding = new Padding(4, 4, 4, 2);

            var narrowRow = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 26,
                ColumnCount = 4,
                RowCount = 1,
                Margin = Padding.Empty
            };
            // The search column takes whatever width is left after the three fixed columns, which
            // use 20 + 48 + 30 = 98 pixels.
            narrowRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            narrowRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 20));
            narrowRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 48));
            narrowRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 30));
            narrowRow.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));

            // Starts in placeholder state, with muted color and placeholder text, which SearchText
            // reports as an empty query.
            Search = new TextBox
            {
                Dock = DockStyle.Fill,
                Font = TelrevioTheme.UiFont(8.5f),
                BorderStyle = BorderStyle.FixedSingle,
                ForeColor = TelrevioTheme.TextMuted,
                Text = "Buscar plato…",
                Margin = new Padding(0, 0, 4, 0),
                TabStop = false
            };
            // Must run after Search is assigned, because the handlers it attaches read that field.
            WireSearchPlaceholder();
            narrowRow.Controls.Add(Search, 0, 0);

            var clearBtn = new Label
            {
                Dock = DockStyle.Fill,
                Text = "×",
                Font = TelrevioTheme.UiFont(9f, FontStyle.Bold),
                ForeColor = TelrevioTheme.TextMuted,
                TextAlign = ContentAlignment.MiddleCenter,
                Margin = Padding.Empty
            };
            narrowRow.Controls.Add(clearBtn, 1, 0);

            // The range is 1 to 99 and the value starts at 1, so a caller never reads a zero
            // quantity.
            Quantity = new NumericUpDown
            {
                Dock = DockStyle.Fill,
                Minimum = 1,
                Maximum = 99,
                Value = 1,
                Font = TelrevioTheme.UiFont(8.5f, FontStyle.Bold),
                BorderStyle = BorderStyle.FixedSingle,
                Margin = new Padding(0, 0, 4, 0),
                TabStop = false
            };
            narrowRow.Controls.Add(Quantity, 2, 0);

            // Hidden until SetResultCount asks for it.
            _resultBadge = new Label
            {
                Dock = DockStyle.Fill,
                Visible = false,
                Font = TelrevioTheme.UiFont(7f, FontStyle.Bold),
                ForeColor = TelrevioTheme.TextOnTeal,
                BackColor = TelrevioTheme.BrandTeal,
                TextAlign = ContentAlignment.MiddleCenter,
                Margin = Padding.Empty
            };
            narrowRow.Controls.Add(_resultBadge, 3, 0);

            _hintLabel = new Label
            {
                Dock = DockStyle.Top,
                Height = 16,
                Font = TelrevioTheme.UiFont(7f),
                ForeColor = TelrevioTheme.TextMuted,
                Text = "↑↓ platos · [ ] cat · PgUp/Dn cant · + cuenta · Enter cocina",
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(2, 0, 0, 0)
            };

            // WinForms docks controls in reverse z-order. Adding the hint first and the row second
            // puts the row at the very top and the hint beneath it.
            Controls.Add(_hintLabel);
            Controls.Add(narrowRow);

            // Draws a one-pixel separator at Height - 1, so the line stays inside the client area.
            Paint += (s, e) =>
            {
                using (var pen = new Pen(TelrevioTheme.BorderInner))
                {
                    e.Graphics.DrawLine(pen, 0, Height - 1, Width, Height - 1);
                }
            };
        }

        /// <summary>
        /// The count is written on every call, whether or not the badge is shown.
        /// </summary>
        public void SetResultCount(int count, bool visible)
        {
            _resultBadge.Visible = visible;
            _resultBadge.Text = count.ToString();
        }

        public void SetKeyboardHint(string text)
        {
            // Null or empty text restores the default hint.
            _hintLabel.Text = string.IsNullOrEmpty(text) ? "↑↓ platos · [ ] cat · PgUp/Dn cant · + cuenta · Enter cocina" : text;
        }

        private void WireSearchPlaceholder()
        {
            // Text is cleared while the color is still muted, so TextChanged returns early and
            // leaves the background alone; only then does the color switch to primary.
            Search.GotFocus += delegate
            {
                if (Search.ForeColor == TelrevioTheme.TextMuted)
                {
                    Search.Text = string.Empty;
                    Search.ForeColor = TelrevioTheme.TextPrimary;
                }
            };
            // Whitespace-only input counts as empty here. The color is set before the text, so
            // TextChanged sees the muted state and does not tint the placeholder.
            Search.LostFocus += delegate
            {
                if (string.IsNullOrWhiteSpace(Search.Text))
                {
                    Search.ForeColor = TelrevioTheme.TextMuted;
                    Search.Text = "Buscar plato…";
                }
            };
            Search.TextChanged += delegate
            {
                // The placeholder text must never tint the box.
                if (Search.ForeColor == TelrevioTheme.TextMuted)
                {
                    return;
                }
                // A light tint marks a search with real text. Clearing the box to blank or
                // whitespace restores the surface color.
                Search.BackColor = string.IsNullOrWhiteSpace(Search.Text)
                    ? TelrevioTheme.BgSurface
                    : Color.FromArgb(240, 253, 250);
            };
        }

        public string SearchText
        {
            get
            {
                // The placeholder state reads as no query at all.
                if (Search.ForeColor == TelrevioTheme.TextMuted)
                {
                    return string.Empty;
                }
                // Typed text is trimmed, so "  pasta " returns "pasta".
                return (Search.Text ?? string.Empty).Trim();
            }
            set
            {
                // Null or empty restores the placeholder and drops the filled-search tint, which
                // TextChanged skips while muted. A whitespace-only value is taken as real text and
                // shown in the primary color.
                if (string.IsNullOrEmpty(value))
                {
                    Search.ForeColor = TelrevioTheme.TextMuted;
                    Search.BackColor = TelrevioTheme.BgSurface;
                    Search.Text = "Buscar plato…";
                }
                else
                {
                    Search.ForeColor = TelrevioTheme.TextPrimary;
                    Search.Text = value;
                }
            }
        }
    }
}
