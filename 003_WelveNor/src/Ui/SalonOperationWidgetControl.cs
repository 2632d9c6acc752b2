/*
 * A WinForms user control that stacks a value display, a three-segment mode selector and a 3x4
 * numeric keypad in one single-column table. Key presses only raise events (digit, backspace,
 * clear, enter). The control never edits its own buffer: the host writes the result back through
 * Buffer, which repaints the display and relabels the backspace key. Mode changes from the strip
 * and from the host both pass through SetModeInternal. It re-syncs the strip, recolors the display
 * and the enter key, and raises ModeChanged only for a real change that did not come from
 * SetModeFromHost.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

namespace WelveNor.Ui
{
    /// <summary>
    /// Widget operativo: 3 modos, display, teclado numérico. No abre popups.
    /// </summary>
    public sealed class SalonOperationWidgetControl : UserControl
    {
        /// <summary>
        /// Salon is the default, which matches the strip's initial selectedIndex of 1 and the
        /// display panel's initial accent and minus-sign text.
        /// </summary>
        private SalonOperationMode _mode = SalonOperationMode.Salon;
        /// <summary>
        /// This field is never null, because the Buffer setter maps null to empty. When it is
        /// empty, the display shows a per-mode placeholder and the backspace key reads "Esc".
        /// </summary>
        private string _buffer = string.Empty;
        private readonly OperationDisplayPanel _display;
        private readonly ToolTip _displayTip;
        private readonly TelrevioSegmentStrip _modeStrip;
        private readonly TableLayoutPanel _numpad;
        /// <summary>
        /// These fields are assigned inside BuildNumpadGrid and stay null until then. That is why
        /// ApplyModeVisuals and RefreshDisplayAndKeys check them before use.
        /// </summary>
        private TelrevioButton _backspaceBtn;
        private TelrevioButton _enterBtn;

        public const int DisplayH = 38;
        public const int ModesH = 24;
        public const int KeyGap = 2;
        public const int NumpadRows = 4;
        public const int MinKeyH = 24;
        private const int Pad = 4;
        private const int SectionGap = 3;

        /// <summary>Alto del contenido sin el contenedor (teclas de 24 px).</summary>
        public static int PreferredContentHeight =>
            Pad + Pad + DisplayH + SectionGap + ModesH + SectionGap + NumpadHeight(MinKeyH);

        /// <summary>
        /// With keyH 24 this gives 4*24 + 3*2 = 102. PreferredContentHeight is then
        /// 4+4+38+3+24+3+102 = 178.
        /// </summary>
        public static int NumpadHeight(int keyH) => NumpadRows * keyH + (NumpadRows - 1) * KeyGap;

        public event EventHandler ModeChanged;
        public event Action<string> DigitPressed;
        public event EventHandler ClearRequested;
        public event EventHandler BackspaceRequested;
        public event EventHandler EnterRequested;

        public SalonOperationWidgetControl()
        {
            Dock = DockStyle.Fill;
            BackColor = TelrevioTheme.CardBg;
            Padding = new Padding(Pad);
            // The height comes from PreferredContentHeight, so the widget never shrinks below the
            // minimum keypad plus the display and mode rows.
            MinimumSize = new Size(176, PreferredContentHeight);

            _display = new OperationDisplayPanel { Dock = DockStyle.Fill };
            _displayTip = new ToolTip
            {
                AutoPopDelay = 10000,
                InitialDelay = 400,
                ShowAlways = true
            };
            // The display is registered with empty tooltip text, so no tooltip shows until
            // RefreshDisplayAndKeys supplies long text.
            _displayTip.SetToolTip(_display, string.Empty);
            _modeStrip = new TelrevioSegmentStrip
            {
                Dock = DockStyle.Fill,
                Height = ModesH,
                MinimumSize = new Size(80, ModesH),
                MaximumSize = new Size(4096, ModesH)
            };
            // Segment order is Delivery, Salon, Counter. The index mappings in the handler below
            // and in ApplyModeVisuals depend on this order.
            _modeStrip.Configure(
                new[] { "Domic.", "Salon", "Most." },
                new[] { TelrevioTheme.ModeDelivery, TelrevioTheme.ModeSalon, TelrevioTheme.ModeCounter },
                selectedIndex: 1);
            _modeStrip.SelectionChanged += (_, __) =>
            {
                int i = _modeStrip.SelectedIndex;
                // Any index other than 0 or 2 falls back to Salon. Assigning Mode goes through the
                // raising path, so a user click fires ModeChanged.
                Mode = i == 2 ? SalonOperationMode.Counter
                    : i == 0 ? SalonOperationMode.Delivery
                    : SalonOperationMode.Salon;
            };

            _numpad = BuildNumpadGrid();
            _numpad.Dock = DockStyle.Fill;
            // The minimum size keeps the keypad at least 102 px tall, the height of four
            // minimum-height keys plus gaps.
            _numpad.MinimumSize = new Size(0, NumpadHeight(MinKeyH));

            TableLayoutPanel inner = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                BackColor = BackColor,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            inner.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            inner.RowStyles.Add(new RowStyle(SizeType.Absolute, DisplayH));
            inner.RowStyles.Add(new RowStyle(SizeType.Absolute, ModesH));
            // The display and mode rows are fixed. The keypad row takes all remaining height,
            // which LayoutNumpadRows then splits among the keys.
            inner.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            Panel displayHost = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = BackColor,
                Padding = new Padding(0, 0, 0, SectionGap)
            };
            displayHost.Controls.Add(_display);
            Panel modesHost = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = BackColor,
                Padding = new Padding(0, 0, 0, SectionGap)
            };
            modesHost.Controls.Add(_modeStrip);
            inner.Controls.Add(displayHost, 0, 0);
            inner.Controls.Add(modesHost, 0, 1);
            inner.Controls.Add(_numpad, 0, 2);

            Controls.Add(inner);

            // This recomputes key heights whenever the keypad itself is resized, in addition to
            // the control's own OnResize and OnLayout.
            _numpad.Resize += (_, __) => LayoutNumpadRows(_numpad.Height);
            // This runs after the keypad is built, so the enter key gets the mode accent and the
            // backspace key gets its "Esc" label from the start.
            ApplyModeVisuals();
        }

        public SalonOperationMode Mode
        {
            get => _mode;
            set => SetModeInternal(value, raiseEvent: true);
        }

        /// <summary>Alineación desde el host; no dispara ModeChanged.</summary>
        public void SetModeFromHost(SalonOperationMode mode) => SetModeInternal(mode, raiseEvent: false);

        public string Buffer
        {
            get => _buffer;
            set
            {
                // Null is stored as empty, so ResolveDisplayText and the backspace label logic can
                // rely on a non-null string.
                _buffer = value ?? string.Empty;
                RefreshDisplayAndKeys();
            }
        }

        private void SetModeInternal(SalonOperationMode mode, bool raiseEvent)
        {
            // Changed is computed before assigning. Visuals are always reapplied even for the same
            // mode, but ModeChanged fires only on an actual change.
            bool changed = _mode != mode;
            _mode = mode;
            ApplyModeVisuals();
            if (raiseEvent && changed && ModeChanged != null)
            {
                ModeChanged(this, EventArgs.Empty);
            }
        }

        private void ApplyModeVisuals()
        {
            RefreshDisplayAndKeys();

            // This is the inverse of the constructor's index mapping: Delivery to 0, Counter to 2,
            // everything else to 1.
            int segIndex = _mode == SalonOperationMode.Delivery ? 0
                : _mode == SalonOperationMode.Counter ? 2
                : 1;
            _modeStrip.SetSelectedIndexSilent(segIndex);

            Color accent = ResolveModeAccent(_mode);
            _display.AccentColor = accent;
            _display.Invalidate();

            if (_enterBtn != null)
            {
                _enterBtn.BackColorOverride = accent;
                _enterBtn.ForeColorOverride = Color.White;
                // The enter key's border is the accent darkened by 0.12, and its text is forced to
                // white over the accent fill.
                _enterBtn.BorderColorOverride = ControlPaint.Dark(accent, 0.12f);
                _enterBtn.BorderWidthOverride = 1f;
                _enterBtn.RefreshAppearance();
            }
        }

        /// <summary>
        /// Salon and any other mode value not listed get the salon accent.
        /// </summary>
        private static Color ResolveModeAccent(SalonOperationMode mode)
        {
            switch (mode)
            {
                case SalonOperationMode.Delivery:
                    return TelrevioTheme.ModeDelivery;
                case SalonOperationMode.Counter:
                    return TelrevioTheme.ModeCounter;
                default:
                    return TelrevioTheme.ModeSalon;
            }
        }

        private void RefreshDisplayAndKeys()
        {
            string text = ResolveDisplayText();
            _display.Text = text;
            if (_displayTip != null)
            {
                // The tooltip carries the full text only beyond 10 characters. For example, a
                // 12-digit buffer gets a tooltip and "1234" does not. This covers text that the
                // display may shrink or trim with an ellipsis.
                _displayTip.SetToolTip(_display, text.Length > 10 ? text : string.Empty);
            }

            if (_backspaceBtn != null)
            {
                // The label mirrors what a click will do: "Esc" requests a clear on an empty
                // buffer, and the backspace glyph requests a single-character delete.
                _backspaceBtn.Text = string.IsNullOrEmpty(_buffer) ? "Esc" : "\u232B";
            }
        }

        /// <summary>
        /// A non-empty buffer always wins. Otherwise the placeholder is "*" for Delivery, "/" for
        /// Counter and a minus sign for Salon.
        /// </summary>
        private string ResolveDisplayText()
        {
            if (!string.IsNullOrEmpty(_buffer))
            {
                return _buffer;
            }

            if (_mode == SalonOperationMode.Delivery)
            {
                return "*";
            }

            if (_mode == SalonOperationMode.Counter)
            {
                return "/";
            }

            return "\u2212";
        }

        /// <summary>
        /// The display ToolTip belongs to no container, so it is disposed here with the widget.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _displayTip.Dispose();
            base.Dispose(disposing);
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // The null check in LayoutNumpadIfReady matters here. Setting Dock and MinimumSize in
            // the constructor can trigger a resize before _numpad is assigned.
            LayoutNumpadIfReady();
        }

        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);
            LayoutNumpadIfReady();
        }

        private void LayoutNumpadIfReady()
        {
            // This skips work when the keypad is not created yet or has no height. A zero height
            // would only fall back to MinKeyH anyway.
            if (_numpad == null || _numpad.Height <= 0)
            {
                return;
            }

            LayoutNumpadRows(_numpad.Height);
        }

        private void LayoutNumpadRows(int totalH)
        {
            // Key height is the space left after the three 2 px gaps, divided by four and floored
            // at MinKeyH. For 150 px: (150-6)/4 = 36. For 80 px: (80-6)/4 = 18, which is raised to
            // 24. Integer division drops the remainder, so 151 px also gives 36.
            int keyH = Math.Max(MinKeyH, (totalH - (NumpadRows - 1) * KeyGap) / NumpadRows);
            for (int r = 0; r < NumpadRows; r++)
            {
                // This replaces existing styles by index, so it relies on BuildNumpadGrid having
                // added exactly NumpadRows row styles.
                _numpad.RowStyles[r] = new RowStyle(SizeType.Absolute, keyH);
            }
        }

        private TableLayoutPanel BuildNumpadGrid()
        {
            TableLayoutPanel grid = new TableLayoutPanel
            {
                ColumnCount = 3,
                RowCount = NumpadRows,
                BackColor = BackColor,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            for (int c = 0; c < 3; c++)
            {
                // Three equal percentage columns split the width evenly among the keys.
                grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33f));
            }

            for (int r = 0; r < NumpadRows; r++)
            {
                grid.RowStyles.Add(new RowStyle(SizeType.Absolute, MinKeyH));
            }

            // Labels are in row-major order. Row is i/3 and column is i%3, so backspace (index 9)
            // lands at row 3, column 0 and enter (index 11) at row 3, column 2.
            string[] labels = { "7", "8", "9", "4", "5", "6", "1", "2", "3", "\u232B", "0", "\u21B5" };
            for (int i = 0; i < labels.Length; i++)
            {
                string label = labels[i];
                int row = i / 3;
                int col = i % 3;

                TelrevioButtonVariant variant = TelrevioButtonVariant.Secondary;
                if (label == "\u21B5")
                {
                    variant = TelrevioButtonVariant.Primary;
                }
                else if (label == "\u232B")
                {
                    variant = TelrevioButtonVariant.Ghost;
                }

                // Digit keys get a 13 pt bold font. Backspace and enter get 9 pt, and backspace is
                // reduced to 8 pt below.
                TelrevioButton key = new TelrevioButton(label, variant)
                {
                    Dock = DockStyle.Fill,
                    Margin = new Padding(1),
                    Font = label.Length == 1 && label != "\u232B" && label != "\u21B5"
                        ? TelrevioTheme.UiFont(13f, FontStyle.Bold)
                        : TelrevioTheme.UiFont(9f, FontStyle.Bold),
                    TabStop = false
                };
                if (label == "\u232B")
                {
                    _backspaceBtn = key;
                    // The key starts as "Esc" because the buffer starts empty. Its text is swapped
                    // later, but dispatch in the click handler uses the captured label, not
                    // key.Text.
                    key.Text = "Esc";
                    key.Font = TelrevioTheme.UiFont(8f, FontStyle.Bold);
                }

                if (label == "\u21B5")
                {
                    _enterBtn = key;
                }

                // Digit keys override the Secondary variant's colors with surface fill, primary
                // text and a 1 px inner border.
                if (label.Length == 1 && label != "\u232B" && label != "\u21B5")
                {
                    key.BackColorOverride = TelrevioTheme.BgSurface;
                    key.ForeColorOverride = TelrevioTheme.TextPrimary;
                    key.BorderColorOverride = TelrevioTheme.BorderInner;
                    key.BorderWidthOverride = 1f;
                    key.RefreshAppearance();
                }

                // The handler closes over this iteration's label, so each key dispatches on its
                // original label. Digits forward their label ("0" to "9") through DigitPressed.
                // The buffer is left for the host to update via Buffer.
                key.Click += (_, __) =>
                {
                    if (label == "\u21B5")
                    {
                        if (EnterRequested != null)
                        {
                            EnterRequested(this, EventArgs.Empty);
                        }
                        return;
                    }

                    if (label == "\u232B")
                    {
                        // This checks the buffer at click time, so the choice between clear and
                        // backspace follows whatever the host last assigned.
                        if (string.IsNullOrEmpty(_buffer))
                        {
                            if (ClearRequested != null)
                            {
                                ClearRequested(this, EventArgs.Empty);
                            }
                        }
                        else if (BackspaceRequested != null)
                        {
                            BackspaceRequested(this, EventArgs.Empty);
                        }
                        return;
                    }

                    if (DigitPressed != null)
                    {
                        DigitPressed(label);
                    }
                };
                grid.Controls.Add(key, col, row);
            }

            return grid;
        }

        private sealed class OperationDisplayPanel : Panel
        {
            /// <summary>
            /// The initial minus sign matches the Salon placeholder from ResolveDisplayText.
            /// </summary>
            private string _text = "\u2212";

            public OperationDisplayPanel()
            {
                DoubleBuffered = true;
                BackColor = TelrevioTheme.CardBg;
                AccentColor = TelrevioTheme.ModeSalon;
            }

            public Color AccentColor { get; set; }

            public string Text
            {
                get => _text;
                set
                {
                    // Null becomes empty, and every assignment invalidates the panel so OnPaint
                    // redraws the new text.
                    _text = value ?? string.Empty;
                    Invalidate();
                }
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                TelrevioTheme.PrepareGraphics(g);
                // The rectangle is shrunk by one pixel so the border stays inside the client area.
                // Painting is skipped for very small sizes, since the accent bar height
                // rect.Height - 8 would be zero or negative.
                Rectangle rect = new Rectangle(0, 0, Width - 1, Height - 1);
                if (rect.Width <= 4 || rect.Height <= 8)
                {
                    return;
                }

                using (GraphicsPath path = TelrevioTheme.RoundedRect(rect, TelrevioTheme.CornerRadiusSmall))
                {
                    Color top = Color.FromArgb(255, 255, 253, 248);
                    TelrevioTheme.FillPathVerticalGradient(g, path, rect, top, TelrevioTheme.BgSurface);
                    // The border uses the current accent at alpha 220 and 2 px width, so a mode
                    // change shows after the Invalidate in ApplyModeVisuals.
                    using (Pen border = new Pen(Color.FromArgb(220, AccentColor), 2f))
                    {
                        g.DrawPath(border, path);
                    }
                }

                // This draws a 3 px accent bar along the left edge, inset 4 px from the top and
                // bottom.
                Rectangle barRect = new Rectangle(rect.X + 1, rect.Y + 4, 3, rect.Height - 8);
                using (SolidBrush barBrush = new SolidBrush(AccentColor))
                {
                    g.FillRectangle(barBrush, barRect);
                }

                // Text longer than 8 characters drops from 15 pt to 11 pt. For example,
                // "123456789" is drawn at 11 pt.
                Font font = TelrevioTheme.UiFont((_text ?? string.Empty).Length > 8 ? 11f : 15f, FontStyle.Bold);
                // The text area starts 12 px in to clear the accent bar. Text is right-aligned,
                // vertically centered, kept to one line and trimmed with an ellipsis.
                RectangleF textRect = new RectangleF(12f, 2f, rect.Width - 16f, rect.Height - 4f);
                using (StringFormat fmt = new StringFormat(StringFormatFlags.NoWrap | StringFormatFlags.LineLimit))
                using (SolidBrush brush = new SolidBrush(TelrevioTheme.AccentMoney))
                {
                    fmt.Alignment = StringAlignment.Far;
                    fmt.LineAlignment = StringAlignment.Center;
                    fmt.Trimming = StringTrimming.EllipsisCharacter;
                    g.DrawString(_text ?? string.Empty, font, brush, textRect, fmt);
                }
            }
        }
    }
}
