/*
 * Provides the building blocks of data-entry screens: split containers with a painted bar and
 * guarded distance setting, a four-step workflow bar, text and combo inputs inside rounded frames,
 * labels for sections, hints and status lines, an amount card, a dialog footer, and a panel that
 * stacks them. Colours, fonts and drawing helpers come from TelrevioTheme. TelrevioFormStack
 * assembles the pieces: its Add methods append a control (AddField skips null) and re-run
 * RelayoutChildren, which places children top to bottom using per-type heights.
 * SalonSplitHelper.DeferLayout postpones size-dependent setup until a host is at least 200 pixels
 * wide.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace WelveNor.Ui
{
    /// <summary>Layout helpers (splitters y defer de layout).</summary>
    internal static class SalonSplitHelper
    {
        /// <summary>
        /// Builds a fill-docked splitter whose panels have zero minimum size, so any distance
        /// inside the container's extent is accepted; the bar itself is painted by PaintSplitter.
        /// </summary>
        public static SplitContainer Create(Orientation orientation)
        {
            SplitContainer split = new SplitContainer
            {
                Dock = DockStyle.Fill,
                Orientation = orientation,
                SplitterWidth = 8,
                BackColor = TelrevioTheme.BgWarm,
                Panel1MinSize = 0,
                Panel2MinSize = 0,
                Margin = new Padding(0),
                Panel1 = { BackColor = TelrevioTheme.BgWarm },
                Panel2 = { BackColor = TelrevioTheme.BgWarm }
            };
            PaintSplitter(split);
            return split;
        }

        /// <summary>
        /// Hooks the container's Paint event so the splitter bar is filled with a fixed colour on
        /// every repaint, whatever the orientation.
        /// </summary>
        private static void PaintSplitter(SplitContainer split)
        {
            split.Paint += delegate(object sender, PaintEventArgs e)
            {
                SplitContainer sc = (SplitContainer)sender;
                Graphics g = e.Graphics;

                Rectangle splitterBar;
                // Vertical orientation puts the panels side by side, so the bar is a vertical
                // strip starting at x = SplitterDistance; distance 300, width 8 and height 600
                // give (300, 0, 8, 600). Horizontal orientation swaps the axes.
                if (sc.Orientation == Orientation.Vertical)
                {
                    splitterBar = new Rectangle(sc.SplitterDistance, 0, sc.SplitterWidth, sc.Height);
                }
                else
                {
                    splitterBar = new Rectangle(0, sc.SplitterDistance, sc.Width, sc.SplitterWidth);
                }
                using (SolidBrush sepBrush = new SolidBrush(Color.FromArgb(253, 230, 138)))
                {
                    g.FillRectangle(sepBrush, splitterBar);
                }
            };
        }

        /// <summary>
        /// A null or disposed container is ignored, and any exception from the setter (for example
        /// a distance that does not fit the current size) is discarded, leaving the previous
        /// distance in place.
        /// </summary>
        public static void SafeSetDistance(SplitContainer split, int distance)
        {
            if (split == null || split.IsDisposed)
            {
                return;
            }
            try
            {
                split.SplitterDistance = distance;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs apply at most once after it succeeds: the first Layout, Resize or HandleCreated
        /// event that finds host undisposed and at least 200 pixels wide in client area triggers
        /// it. Earlier events just return, and if the host never reaches that width apply never
        /// runs.
        /// </summary>
        public static void DeferLayout(Control host, Action apply)
        {
            bool applied = false;
            // The handler variables are declared before tryApply so the closure can unsubscribe
            // them; they are assigned right after it.
            LayoutEventHandler onLayout = null;
            EventHandler onResize = null;
            EventHandler onCreated = null;
            Action tryApply = delegate()
            {
                if (applied || host.IsDisposed || host.ClientSize.Width < 200)
                {
                    return;
                }
                apply();
                // Setting the flag and removing all three handlers turns any later event into a
                // no-op.
                applied = true;
                if (onLayout != null) { host.Layout -= onLayout; }
                if (onResize != null) { host.Resize -= onResize; }
                if (onCreated != null) { host.HandleCreated -= onCreated; }
            };
            onLayout = delegate { tryApply(); };
            onResize = delegate { tryApply(); };
            onCreated = delegate { tryApply(); };
            host.Layout += onLayout;
            host.Resize += onResize;
            host.HandleCreated += onCreated;
        }
    }

    /// <summary>Barra de flujo Mesa → Menú → Cocina → Cobro como pastillas redondeadas.</summary>
    public sealed class SalonWorkflowStrip : Panel
    {
        /// <summary>
        /// Zero-based index into the four steps: lower indices draw as done, the equal one as
        /// active, higher ones as pending. Out-of-range values are accepted; a negative value shows
        /// every step pending and 4 or more shows every step done.
        /// </summary>
        private int _activeStep;

        public SalonWorkflowStrip()
        {
            Height = 32;
            Dock = DockStyle.Top;
            BackColor = Color.FromArgb(255, 251, 235);
            DoubleBuffered = true;
            Padding = new Padding(12, 5, 12, 5);
        }

        public int ActiveStep
        {
            get { return _activeStep; }
            // Repaints only when the value actually changes.
            set
            {
                if (_activeStep == value)
                {
                    return;
                }
                _activeStep = value;
                Invalidate();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            TelrevioTheme.PrepareGraphics(g);
            using (Pen line = new Pen(TelrevioTheme.BorderSubtle))
            {
                g.DrawLine(line, 0, Height - 1, Width, Height - 1);
            }

            // Parallel arrays: a step's shortcut is appended, as in "Menú · +", only while that
            // step is active and its shortcut is non-empty, so the first step never shows one.
            string[] labels = { "Mesa", "Menú", "Cocina", "Cobro" };
            string[] accels = { string.Empty, "+", "F4", "F1" };
            // With Height 32 and 5-pixel vertical padding the pill is 32 - 10 - 2 = 20 pixels
            // tall; a 400-pixel-wide strip gives w = 376 and segments of 94. Integer division can
            // leave up to 3 pixels at the right inside the outline but outside every segment.
            int pillH = Height - Padding.Vertical - 2;
            int y = Padding.Top;
            int w = Width - Padding.Horizontal;
            Rectangle barRect = new Rectangle(Padding.Left, y, w, pillH);
            int segW = w / labels.Length;

            using (GraphicsPath outline = TelrevioTheme.RoundedRect(barRect, TelrevioTheme.CornerRadiusSmall))
            using (Pen outlinePen = new Pen(TelrevioTheme.BorderInner, 1f))
            {
                g.DrawPath(outlinePen, outline);
            }

            for (int i = 0; i < labels.Length; i++)
            {
                Rectangle cell = new Rectangle(barRect.X + (i * segW), barRect.Y, segW, barRect.Height);
                bool done = i < _activeStep;
                bool active = i == _activeStep;
                Rectangle fill = new Rectangle(cell.X + 1, cell.Y + 1, cell.Width - 2, cell.Height - 2);
                // End segments use the theme's small radius to match the outline, inner ones a
                // radius of 4; the first fill then loses one more pixel of width and the last one
                // shifts right by one, so both sit a pixel further inside their cells.
                int r = i == 0 || i == labels.Length - 1 ? TelrevioTheme.CornerRadiusSmall : 4;
                if (i == 0)
                {
                    fill.Width -= 1;
                }
                if (i == labels.Length - 1)
                {
                    fill.X += 1;
                    fill.Width -= 1;
                }

                Color textColor;
                if (active)
                {
                    // The active step gets the gradient plus a 2-pixel bar placed 4 pixels above
                    // the fill's bottom, inset 6 pixels on each side.
                    TelrevioTheme.PaintTealButtonGradient(g, fill, r, false);
                    Rectangle indicator = new Rectangle(fill.X + 6, fill.Bottom - 4, fill.Width - 12, 2);
                    using (SolidBrush amberBrush = new SolidBrush(TelrevioTheme.BrandAmber))
                    {
                        g.FillRectangle(amberBrush, indicator);
                    }
                    textColor = TelrevioTheme.TextOnTeal;
                }
                else if (done)
                {
                    TelrevioTheme.FillRoundedGradient(
                        g, fill, r,
                        Color.FromArgb(220, 204, 251, 241),
                        Color.FromArgb(180, 153, 246, 228));
                    textColor = TelrevioTheme.AccentMoney;
                }
                else
                {
                    TelrevioTheme.FillRoundedGradient(
                        g, fill, r,
                        Color.FromArgb(255, 255, 251, 235),
                        Color.FromArgb(250, 254, 243, 199));
                    textColor = TelrevioTheme.TextMuted;
                }

                // Every cell after the first gets a divider on its left edge, stopping 4 pixels
                // short of top and bottom.
                if (i > 0)
                {
                    using (Pen divider = new Pen(Color.FromArgb(120, TelrevioTheme.BorderInner)))
                    {
                        g.DrawLine(divider, cell.X, cell.Y + 4, cell.X, cell.Bottom - 4);
                    }
                }

                string caption = labels[i];
                if (active && !string.IsNullOrEmpty(accels[i]))
                {
                    caption = labels[i] + " · " + accels[i];
                }
                TextRenderer.DrawText(
                    g,
                    caption,
                    TelrevioTheme.UiFont(8f, FontStyle.Bold),
                    cell,
                    textColor,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
        }
    }

    /// <summary>Campo de formulario: etiqueta + entrada estilizada Telrevio.</summary>
    public sealed class TelrevioFormField : Panel
    {
        private readonly Label _label;
        private readonly TelrevioStyledInput _input;

        /// <summary>
        /// label must not be null because it is upper-cased directly; required appends " *" and
        /// hasError switches the label to the error colour. The input sits 26 pixels down, under
        /// the label.
        /// </summary>
        public TelrevioFormField(string label, bool password = false, bool required = false, bool hasError = false)
        {
            BackColor = TelrevioTheme.CardBg;
            Height = 76;
            MinimumSize = new Size(200, 76);

            _label = TelrevioTheme.CreateFieldLabel(label.ToUpperInvariant() + (required ? " *" : string.Empty));
            _label.Location = new Point(0, 0);
            _label.AutoSize = true;
            _label.BackColor = TelrevioTheme.CardBg;
            _label.ForeColor = hasError ? TelrevioTheme.Error : TelrevioTheme.TextSecondary;

            _input = new TelrevioStyledInput(password);
            _input.Location = new Point(0, 26);
            _input.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

            Controls.Add(_label);
            Controls.Add(_input);
            // The input width is applied once now and again on every resize.
            Resize += delegate { LayoutInputWidth(); };
            LayoutInputWidth();
        }

        private void LayoutInputWidth()
        {
            // The input is never narrower than 120: an 80-pixel client area still gives a
            // 120-pixel input.
            int w = Math.Max(120, ClientSize.Width);
            _input.Width = w;
        }

        /// <summary>
        /// Exposes the inner TextBox for events and focus, while Value reads and writes its text
        /// and turns null into an empty string.
        /// </summary>
        public TextBox Input
        {
            get { return _input.Inner; }
        }

        public string Value
        {
            get { return _input.Text; }
            set { _input.Text = value ?? string.Empty; }
        }
    }

    /// <summary>TextBox dentro de un marco redondeado teal (forms y monto).</summary>
    public sealed class TelrevioStyledInput : Panel
    {
        private readonly TextBox _inner;
        private bool _focused;

        /// <summary>
        /// The TextBox has no border and fills a padded inner panel, so the frame comes from this
        /// panel's OnPaint; Padding(1) leaves a one-pixel ring around that inner panel where this
        /// painting shows.
        /// </summary>
        public TelrevioStyledInput(bool password = false)
        {
            Height = 44;
            MinimumSize = new Size(120, 44);
            DoubleBuffered = true;
            BackColor = Color.Transparent;
            Padding = new Padding(1);

            _inner = new TextBox
            {
                BorderStyle = BorderStyle.None,
                BackColor = TelrevioTheme.BgSurface,
                ForeColor = TelrevioTheme.TextPrimary,
                Font = TelrevioTheme.UiFont(11.5f, FontStyle.Regular),
                Dock = DockStyle.Fill,
                UseSystemPasswordChar = password
            };
            // Focus changes on the TextBox flip the flag and repaint, switching the frame between
            // its idle and focused look.
            _inner.GotFocus += delegate { _focused = true; Invalidate(); };
            _inner.LostFocus += delegate { _focused = false; Invalidate(); };

            // TextBox dentro de un padding que respeta el radio del marco.
            Panel innerPad = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(12, 10, 12, 8),
                BackColor = TelrevioTheme.BgSurface
            };
            innerPad.Controls.Add(_inner);
            Controls.Add(innerPad);
        }

        public TextBox Inner
        {
            get { return _inner; }
        }

        public string Text
        {
            get { return _inner.Text; }
            set { _inner.Text = value ?? string.Empty; }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            TelrevioTheme.PrepareGraphics(g);
            // One pixel is taken off width and height so the outline's right and bottom edges fall
            // inside the client area.
            Rectangle rect = new Rectangle(0, 0, Width - 1, Height - 1);
            int radius = TelrevioTheme.CornerRadiusSmall;

            // Borde base; en foco, halo externo suave + borde principal.
            Color borderColor = _focused ? TelrevioTheme.BrandTealBright : TelrevioTheme.BorderInner;
            float borderW = _focused ? 2f : 1.2f;

            // The glow, inflated one pixel beyond the frame, is painted before the fill and
            // outline, which are drawn over it.
            if (_focused)
            {
                Rectangle focusGlow = Rectangle.Inflate(rect, 1, 1);
                TelrevioTheme.PaintAccentGlow(g, focusGlow, TelrevioTheme.BrandTealBright, 4);
            }

            TelrevioTheme.FillRoundedGradient(g, rect, radius, Color.White, TelrevioTheme.BgSurface);

            using (GraphicsPath outline = TelrevioTheme.RoundedRect(rect, radius))
            using (Pen outlinePen = new Pen(borderColor, borderW))
            {
                g.DrawPath(outlinePen, outline);
            }

            if (_focused)
            {
                TelrevioTheme.PaintCardInnerHighlight(g, rect, radius);
            }
        }
    }

    /// <summary>ComboBox dentro de marco redondeado teal (alineado a TelrevioStyledInput).</summary>
    public sealed class TelrevioStyledCombo : Panel
    {
        private readonly ComboBox _inner;
        private bool _focused;

        /// <summary>
        /// The frame counts as focused while the list is dropped down or the combo has focus;
        /// whichever of the four events fires last sets the flag.
        /// </summary>
        public TelrevioStyledCombo()
        {
            // Altura mínima del control envolvente (incluye padding); el ComboBox lleva IntegralHeight=false
            // para mostrar el texto con padding arriba/abajo dentro del marco redondeado.
            Height = 36;
            MinimumSize = new Size(120, 36);
            DoubleBuffered = true;
            BackColor = TelrevioTheme.BgSurface;
            Padding = new Padding(1);

            _inner = new ComboBox
            {
                FlatStyle = FlatStyle.Flat,
                BackColor = TelrevioTheme.BgSurface,
                ForeColor = TelrevioTheme.TextPrimary,
                Font = TelrevioTheme.UiFont(11f, FontStyle.Regular),
                Dock = DockStyle.Fill,
                IntegralHeight = false,
                DropDownHeight = 220
            };
            _inner.DropDown += delegate { _focused = true; Invalidate(); };
            _inner.DropDownClosed += delegate { _focused = false; Invalidate(); };
            _inner.GotFocus += delegate { _focused = true; Invalidate(); };
            _inner.LostFocus += delegate { _focused = false; Invalidate(); };

            Panel innerPad = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(8, 6, 8, 4),
                BackColor = TelrevioTheme.BgSurface
            };
            innerPad.Controls.Add(_inner);
            Controls.Add(innerPad);
        }

        public ComboBox Inner
        {
            get { return _inner; }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            TelrevioTheme.PrepareGraphics(g);
            Rectangle rect = new Rectangle(0, 0, Width - 1, Height - 1);
            int radius = TelrevioTheme.CornerRadiusSmall;
            Color borderColor = _focused ? TelrevioTheme.BrandTeal : TelrevioTheme.BorderInner;
            float borderW = _focused ? 2f : 1.2f;

            // A solid fill is always painted; when focused a gradient goes over it, and the
            // outline is drawn last so it stays on top.
            using (GraphicsPath outline = TelrevioTheme.RoundedRect(rect, radius))
            using (SolidBrush fillBrush = new SolidBrush(TelrevioTheme.BgSurface))
            {
                g.FillPath(fillBrush, outline);
            }

            if (_focused)
            {
                TelrevioTheme.FillRoundedGradient(g, rect, radius, Color.White, TelrevioTheme.BgSurface);
            }

            using (GraphicsPath outline = TelrevioTheme.RoundedRect(rect, radius))
            using (Pen outlinePen = new Pen(borderColor, borderW))
            {
                g.DrawPath(outlinePen, outline);
            }
        }
    }

    /// <summary>Encabezado de sección garantizado en mayúsculas.</summary>
    public sealed class TelrevioSectionLabel : Label
    {
        public TelrevioSectionLabel()
            : this(string.Empty)
        {
        }

        public TelrevioSectionLabel(string text)
        {
            // Null becomes an empty string before upper-casing.
            Text = (text ?? string.Empty).ToUpperInvariant();
            AutoSize = true;
            Font = TelrevioTheme.UiFont(9f, FontStyle.Bold);
            ForeColor = TelrevioTheme.SectionLabel;
            BackColor = TelrevioTheme.CardBg;
            Margin = new Padding(0, 0, 0, 6);
        }
    }

    /// <summary>Multi-línea informativa con color secundario y ancho máximo.</summary>
    public sealed class TelrevioHintLabel : Label
    {
        public TelrevioHintLabel()
            : this(string.Empty)
        {
        }

        public TelrevioHintLabel(string text)
        {
            Text = text ?? string.Empty;
            AutoSize = true;
            Font = TelrevioTheme.UiFont(8f, FontStyle.Regular);
            ForeColor = TelrevioTheme.TextMuted;
            BackColor = TelrevioTheme.CardBg;
            // A zero height in MaximumSize leaves height unbounded, so auto-sizing wraps text at
            // 420 pixels and grows downward.
            MaximumSize = new Size(420, 0);
        }
    }

    /// <summary>Línea de metainfo (mensaje borrador, último guardado) con tono semántico.</summary>
    public sealed class TelrevioMetaLine : Label
    {
        private TelrevioMetaTone _tone;

        public TelrevioMetaLine()
        {
            AutoSize = true;
            Font = TelrevioTheme.UiFont(8f, FontStyle.Regular);
            BackColor = TelrevioTheme.CardBg;
            Visible = false;
            // Called directly because the Tone setter skips unchanged values, so the starting tone
            // would otherwise never set a colour.
            ApplyTone();
            Margin = new Padding(0, 2, 0, 0);
        }

        public TelrevioMetaTone Tone
        {
            get { return _tone; }
            set
            {
                if (_tone == value)
                {
                    return;
                }
                _tone = value;
                ApplyTone();
            }
        }

        /// <summary>Actualiza texto y visibilidad de forma coherente (no hay label vacío sobrando).</summary>
        public void Set(string text, bool visible)
        {
            Text = text ?? string.Empty;
            // Visible only when requested and the text is non-empty. TelrevioFormStack still
            // measures and steps past hidden lines.
            Visible = visible && !string.IsNullOrEmpty(Text);
        }

        private void ApplyTone()
        {
            // Any tone value not listed below uses the muted text colour.
            switch (_tone)
            {
                case TelrevioMetaTone.Warning:
                    ForeColor = Color.FromArgb(146, 64, 14);
                    break;
                case TelrevioMetaTone.Error:
                    ForeColor = TelrevioTheme.Error;
                    break;
                case TelrevioMetaTone.Success:
                    ForeColor = TelrevioTheme.Success;
                    break;
                case TelrevioMetaTone.Secondary:
                    ForeColor = TelrevioTheme.TextSecondary;
                    break;
                default:
                    ForeColor = TelrevioTheme.TextMuted;
                    break;
            }
        }
    }

    /// <summary>Tarjeta visual de monto.</summary>
    public sealed class TelrevioHeroAmount : Panel
    {
        private readonly Label _valueLabel;
        /// <summary>
        /// Shown when no amount is set; the setter maps null or empty input back to this dash.
        /// </summary>
        private string _amountText = "—";

        public TelrevioHeroAmount()
        {
            Height = 52;
            MinimumSize = new Size(200, 52);
            DoubleBuffered = true;
            BackColor = TelrevioTheme.HeroAmountBg;
            Margin = new Padding(0, 0, 0, 8);

            _valueLabel = new Label
            {
                Text = _amountText,
                Font = TelrevioTheme.UiFont(24f, FontStyle.Bold),
                ForeColor = TelrevioTheme.AccentMoney,
                AutoSize = true,
                Location = new Point(14, 10),
                BackColor = Color.Transparent
            };
            Controls.Add(_valueLabel);
            // Repaints on resize so the rounded background and border follow the new size.
            Resize += delegate { Invalidate(); };
        }

        public string AmountText
        {
            get { return _amountText; }
            set
            {
                _amountText = string.IsNullOrEmpty(value) ? "—" : value;
                _valueLabel.Text = _amountText;
                Invalidate();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            TelrevioTheme.PrepareGraphics(g);
            Rectangle rect = new Rectangle(0, 0, Width - 1, Height - 1);
            // The card is filled with BackColor in the medium radius, then bordered with a
            // 1.5-pixel pen in the hero border colour.
            TelrevioTheme.FillRounded(g, rect, TelrevioTheme.CornerRadiusMedium, BackColor);
            TelrevioTheme.PaintCardBorder(g, rect, TelrevioTheme.CornerRadiusMedium, TelrevioTheme.HeroAmountBorder, 1.5f);
        }
    }

    /// <summary>Label + ComboBox.</summary>
    public sealed class TelrevioComboField : Panel
    {
        private readonly Label _label;
        private readonly TelrevioStyledCombo _combo;

        public TelrevioComboField(string label)
        {
            BackColor = TelrevioTheme.CardBg;
            // Crecer verticalmente cuando el label hace wrap (en vez de recortarse).
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            MinimumSize = new Size(200, 68);
            Margin = new Padding(0, 0, 0, 14);

            _label = TelrevioTheme.CreateFieldLabel((label ?? string.Empty).ToUpperInvariant());
            _label.AutoSize = true;
            _label.BackColor = TelrevioTheme.CardBg;
            _label.ForeColor = TelrevioTheme.TextSecondary;
            _label.Dock = DockStyle.Top;
            _label.Margin = new Padding(0, 0, 0, 4);

            _combo = new TelrevioStyledCombo();
            _combo.Dock = DockStyle.Top;
            _combo.Margin = new Padding(0);

            // Docking is applied from the last-added child back, so the label, added last, takes
            // the top edge and the combo sits directly beneath it. A null label becomes empty.
            Controls.Add(_combo);
            Controls.Add(_label);
        }

        public ComboBox Combo
        {
            get { return _combo.Inner; }
        }

        public TelrevioStyledCombo StyledCombo
        {
            get { return _combo; }
        }
    }

    /// <summary>
    /// Contenedor tipo stack: apila controles por orden de agregado con separación vertical.
    /// Sustituye FlowLayoutPanel cuando se necesita altura fija por control y separación vertical consistente.
    /// </summary>
    public sealed class TelrevioFormStack : Panel
    {
        public const int SectionGap = 14;
        /// <summary>
        /// Gap added below each child by RelayoutChildren; meta lines use 4 pixels instead.
        /// </summary>
        public const int FieldGap = 10;

        public TelrevioFormStack()
        {
            AutoScroll = true;
            BackColor = TelrevioTheme.CardBg;
            Padding = new Padding(0, 4, 0, 8);
        }

        /// <summary>
        /// Each Add method appends a control and lays out again, returning the control so the
        /// caller can fill or update it later.
        /// </summary>
        public TelrevioSectionLabel AddSectionTitle(string text)
        {
            TelrevioSectionLabel lbl = new TelrevioSectionLabel(text);
            Controls.Add(lbl);
            RelayoutChildren();
            return lbl;
        }

        public TelrevioHeroAmount AddHeroAmount(string initialAmount)
        {
            TelrevioHeroAmount hero = new TelrevioHeroAmount { AmountText = initialAmount };
            Controls.Add(hero);
            RelayoutChildren();
            return hero;
        }

        public Control AddField(Control field)
        {
            // A null field is not added and null is returned.
            if (field == null) { return null; }
            Controls.Add(field);
            RelayoutChildren();
            return field;
        }

        public TelrevioMetaLine AddMetaLine(TelrevioMetaTone tone)
        {
            TelrevioMetaLine meta = new TelrevioMetaLine { Tone = tone };
            Controls.Add(meta);
            RelayoutChildren();
            return meta;
        }

        public TelrevioBodyLabel AddBodyText(string text)
        {
            TelrevioBodyLabel body = new TelrevioBodyLabel(text);
            Controls.Add(body);
            RelayoutChildren();
            return body;
        }

        public TelrevioStyledCheckBox AddCheckBox(string text, bool checkedByDefault)
        {
            TelrevioStyledCheckBox cb = new TelrevioStyledCheckBox { Text = text ?? string.Empty, Checked = checkedByDefault };
            Controls.Add(cb);
            RelayoutChildren();
            return cb;
        }

        /// <summary>
        /// Contenedor horizontal con un campo + indicación a su derecha en el mismo renglón.
        /// </summary>
        public Panel AddInlineRow(Control leading, Control trailingHint)
        {
            // The hint sits 8 pixels right of the leading control at y = 6, and the row takes the
            // taller of the leading height and the hint height plus 8. A 200×44 field with a
            // 15-pixel hint gives hint x = 208 and row height 44; with no leading control the hint
            // starts at x = 0 and the row is 23 tall; with neither it stays 36.
            Panel row = new Panel();
            row.Height = 36;
            row.BackColor = TelrevioTheme.CardBg;
            if (leading != null)
            {
                leading.Location = new Point(0, 0);
                row.Controls.Add(leading);
            }
            if (trailingHint != null)
            {
                trailingHint.Location = new Point(leading != null ? leading.Right + 8 : 0, 6);
                row.Controls.Add(trailingHint);
                row.Height = Math.Max(leading != null ? leading.Height : 0, trailingHint.Height + 8);
            }
            else if (leading != null)
            {
                row.Height = leading.Height;
            }
            Controls.Add(row);
            RelayoutChildren();
            return row;
        }

        /// <summary>
        /// Adding any child, including through Controls.Add from outside this class, re-runs the
        /// stacking.
        /// </summary>
        protected override void OnControlAdded(ControlEventArgs e)
        {
            base.OnControlAdded(e);
            RelayoutChildren();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            RelayoutChildren();
        }

        /// <summary>
        /// Stacks children in collection order: each is placed at the display origin's x and the
        /// running y, sized from MeasureControlHeight, and y then advances by that height plus the
        /// gap. Unscrolled, with top padding 4, a 16-pixel section title lands at y = 4 and the
        /// next child at 4 + 16 + 10 = 30.
        /// </summary>
        public void RelayoutChildren()
        {
            if (Controls.Count == 0) { return; }
            // Content width excludes horizontal padding but never drops below 120.
            int innerW = Math.Max(120, ClientSize.Width - Padding.Horizontal);
            // Children are placed in view coordinates: DisplayRectangle starts at the padding
            // corner and moves up and left by the scroll offset, so a relayout while scrolled
            // keeps the content under the scroll bar.
            int x = DisplayRectangle.X;
            int y = DisplayRectangle.Y;
            // Suspending layout batches the bounds changes; ResumeLayout(true) then runs one
            // layout pass.
            SuspendLayout();
            foreach (Control child in Controls)
            {
                int prefH = MeasureControlHeight(child, innerW);
                // child is Panel matches any panel-derived child, so AddInlineRow rows and other
                // custom panels are stretched too.
                bool wantsFullWidth =
                    child is TelrevioBodyLabel
                    || child is TelrevioSectionLabel
                    || child is Panel
                    || child is TelrevioHeroAmount
                    || child is TelrevioFormField
                    || child is TelrevioComboField
                    || child is TelrevioStyledInput
                    || child is TelrevioStyledCombo
                    || child is TelrevioMoneyField
                    || child is TelrevioNumberStepper;
                // Full-width children get both width and measured height; the rest are only moved,
                // keep their own height, and are widened unless they are auto-sized labels.
                if (wantsFullWidth)
                {
                    child.SetBounds(x, y, innerW, prefH);
                }
                else
                {
                    child.Location = new Point(x, y);
                    if (!(child is Label) || !child.AutoSize) { child.Width = innerW; }
                }
                int gap = child is TelrevioMetaLine ? 4 : FieldGap;
                y += prefH + gap;
            }
            ResumeLayout(true);
        }

        /// <summary>
        /// Returns the height a child occupies in the stack. Checks run in order and the first
        /// match wins, so the named control types get fixed heights before the generic Label and
        /// Panel rules; a TelrevioHeroAmount, for instance, is given 72 pixels.
        /// </summary>
        private static int MeasureControlHeight(Control c, int width)
        {
            if (c is TelrevioNumberStepper) { return 48; }
            if (c is TelrevioStyledInput) { return 44; }
            if (c is TelrevioHeroAmount) { return 72; }
            if (c is TelrevioFormField) { return 76; }
            if (c is TelrevioComboField) { return 76; }
            if (c is TelrevioMoneyField) { return 76; }
            // Body text receives the target width first, then its current Height is used, or 40
            // when that is zero.
            if (c is TelrevioBodyLabel)
            {
                TelrevioBodyLabel body = (TelrevioBodyLabel)c;
                body.Width = width;
                return body.Height > 0 ? body.Height : 40;
            }
            // Auto-sized labels are measured with word wrapping at the stack width, with a
            // 16-pixel floor so even an empty label takes a line.
            if (c is Label && c.AutoSize)
            {
                Size sz = TextRenderer.MeasureText(c.Text ?? string.Empty, c.Font, new Size(width, int.MaxValue),
                    TextFormatFlags.WordBreak);
                return Math.Max(16, sz.Height);
            }
            // Other panels, including AddInlineRow rows, keep their own height (44 when zero);
            // anything else keeps its Height, or 32 when zero.
            Panel pnl = c as Panel;
            if (pnl != null)
            {
                return pnl.Height > 0 ? pnl.Height : 44;
            }
            return c.Height > 0 ? c.Height : 32;
        }
    }

    /// <summary>Footer de diálogo (Cancelar + acción primaria / riesgo).</summary>
    public sealed class TelrevioDialogFooter : Panel
    {
        public TelrevioButton CancelButton { get; private set; }
        public TelrevioButton PrimaryButton { get; private set; }

        /// <summary>
        /// The two-argument form uses the Primary variant.
        /// </summary>
        public TelrevioDialogFooter(string cancelText, string primaryText)
            : this(cancelText, primaryText, TelrevioButtonVariant.Primary)
        {
        }

        /// <summary>
        /// Null texts fall back to "Cancelar" and "Confirmar". Cancel fills the left 38% of the row
        /// and the primary action the right 62%, each with a 6-pixel margin on its inner side to
        /// separate them.
        /// </summary>
        public TelrevioDialogFooter(string cancelText, string primaryText, TelrevioButtonVariant primaryVariant)
        {
            Dock = DockStyle.Bottom;
            Height = 56;
            // Top padding of 8 keeps the buttons below the line OnPaintFooter draws along the top
            // edge.
            Padding = new Padding(0, 8, 0, 0);
            BackColor = TelrevioTheme.CardBg;
            Paint += OnPaintFooter;

            TableLayoutPanel grid = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                BackColor = TelrevioTheme.CardBg
            };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 38F));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 62F));

            CancelButton = new TelrevioButton(cancelText ?? "Cancelar", TelrevioButtonVariant.Ghost)
            {
                Dock = DockStyle.Fill,
                Height = 44,
                Margin = new Padding(0, 0, 6, 0)
            };
            PrimaryButton = new TelrevioButton(primaryText ?? "Confirmar", primaryVariant)
            {
                Dock = DockStyle.Fill,
                Height = 44,
                Margin = new Padding(6, 0, 0, 0)
            };

            grid.Controls.Add(CancelButton, 0, 0);
            grid.Controls.Add(PrimaryButton, 1, 0);
            Controls.Add(grid);
        }

        private void OnPaintFooter(object sender, PaintEventArgs e)
        {
            using (Pen pen = new Pen(TelrevioTheme.BorderInner))
            {
                e.Graphics.DrawLine(pen, 0, 0, Width, 0);
            }
        }
    }
}
