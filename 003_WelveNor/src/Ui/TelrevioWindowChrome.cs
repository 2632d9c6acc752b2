/*
 * Builds borderless window chrome: the native frame is removed and replaced by a painted title bar
 * above a body panel, with edge resizing and maximize bounds restored through window-procedure
 * hooks. TelrevioFormChrome.Apply takes a TelrevioChromeOptions preset, lays out a two-row table
 * of title bar and body, and returns both in a TelrevioChromeHost for callers to fill. Its resize
 * hook and TelrevioWindowBounds each subclass the form's handle once it exists, answering hit
 * tests on a padded edge band and clamping the maximized size to the monitor's working area.
 * SalonViewportConstraints holds the shared pixel sizes those presets and the salon layout use.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace WelveNor.Ui
{
    /// <summary>
    /// Pixel sizes for the salon layout; several chrome strips are 0 and so add nothing to any sum
    /// that uses them.
    /// </summary>
    public static class SalonViewportConstraints
    {
        public const int ChromeTitleBar = 0;
        public const int ChromeBodyTopPadding = 0;
        public const int ChromeSalonCaption = 0;
        public const int ChromeSidebarNav = 192;
        public const int ChromeCashStrip = 0;
        public const int ChromeContextBar = 94;
        public const int ChromeWorkflowStrip = 32;
        public const int ChromeWorkspaceHeader = 56;
        public const int ChromeTerminalStrip = 28;
        public const int ChromeHintsBar = 38;
        public const int PanelHeadHeight = 28;
        public const int PanelHeadHeightWithSubtitle = 40;

        public static readonly Size TargetDesign = new Size(1366, 768);
        public static readonly Size MinCanvas = new Size(880, 360);
        /// <summary>
        /// Evaluates to 1024 by 552 (160 + 360 + 32); MinCanvas is declared above, and static
        /// fields initialise in text order, so moving it below this line would make its height read
        /// as 0 here.
        /// </summary>
        public static readonly Size MinSalonClient = new Size(1024, 160 + MinCanvas.Height + 32);
        public static readonly Size MinLoginClient = new Size(680, 480);
        public static readonly Size MaxDialogClient = new Size(420, 380);

        public static readonly Size MinWidgetDelivery = new Size(220, 116);
        public static readonly Size MinWidgetCounter = new Size(220, 116);
        public static readonly Size MaxWidgetOperation = new Size(220, 272);
        public static readonly Size MinWidgetTables = new Size(240, 140);
        public static readonly Size MinWidgetSession = new Size(220, 160);
        public static readonly Size MinWidgetMenu = new Size(220, 140);

        /// <summary>
        /// Both properties recompute on every read and return the same size.
        /// </summary>
        public static Size DefaultWidgetOperation { get { return OperationWidgetSize(); } }
        public static Size MinWidgetOperation { get { return OperationWidgetSize(); } }

        public static Size OperationWidgetSize()
        {
            // The height is the workflow strip (32) plus the widget's preferred content height,
            // and the width is fixed at 196.
            int h = ChromeWorkflowStrip + SalonOperationWidgetControl.PreferredContentHeight;
            return new Size(196, h);
        }
    }

    /// <summary>
    /// Settings read by TelrevioFormChrome.Apply. A ResizeBorder of 0, or Resizable false, gives no
    /// edge resizing.
    /// </summary>
    public sealed class TelrevioChromeOptions
    {
        public string Title { get; set; }
        public string Subtitle { get; set; }
        public bool ShowMinimize { get; set; }
        public bool ShowMaximize { get; set; }
        public bool Resizable { get; set; }
        public bool IsDialog { get; set; }
        /// <summary>
        /// Width in pixels of the edge band that answers as a resize border.
        /// </summary>
        public int ResizeBorder { get; set; }
        /// <summary>
        /// Left empty, Apply does not touch the form's MinimumSize.
        /// </summary>
        public Size MinimumClientSize { get; set; }

        /// <summary>
        /// Also the preset Apply falls back to when it is given null options.
        /// </summary>
        public static TelrevioChromeOptions MainWindow(string title, string subtitle)
        {
            return new TelrevioChromeOptions
            {
                Title = title,
                Subtitle = subtitle,
                ShowMinimize = true,
                ShowMaximize = true,
                Resizable = true,
                ResizeBorder = 8,
                MinimumClientSize = SalonViewportConstraints.MinSalonClient
            };
        }

        public static TelrevioChromeOptions SalonWindow(string title)
        {
            string subtitle = string.Empty;
            // Uses the same " · " split as TelrevioMetroForm.ConfigureAsSalonWindow, so a combined
            // title shows as title and subtitle.
            string[] split = (title ?? string.Empty).Split(new[] { " · " }, StringSplitOptions.None);
            // "Salon · Mesa 4" yields title "Salon" and subtitle "Mesa 4"; without the separator
            // the whole text stays the title.
            if (split.Length >= 2)
            {
                title = split[0];
                subtitle = split[1];
            }

            return new TelrevioChromeOptions
            {
                Title = title,
                Subtitle = subtitle,
                ShowMinimize = true,
                ShowMaximize = true,
                Resizable = true,
                ResizeBorder = 8,
                MinimumClientSize = SalonViewportConstraints.MinSalonClient
            };
        }

        /// <summary>
        /// No minimum size and no resize band; the dialog body also differs in Apply.
        /// </summary>
        public static TelrevioChromeOptions Dialog(string title)
        {
            return new TelrevioChromeOptions
            {
                Title = title,
                ShowMinimize = false,
                ShowMaximize = false,
                Resizable = false,
                IsDialog = true,
                ResizeBorder = 0
            };
        }

        /// <summary>
        /// Resizable by its edges but not maximizable, with a fixed subtitle.
        /// </summary>
        public static TelrevioChromeOptions Login(string title)
        {
            return new TelrevioChromeOptions
            {
                Title = title,
                Subtitle = "Iniciar sesión",
                ShowMinimize = true,
                ShowMaximize = false,
                Resizable = true,
                ResizeBorder = 8,
                MinimumClientSize = SalonViewportConstraints.MinLoginClient
            };
        }
    }

    /// <summary>
    /// Returned by Apply; callers add their content to Body, and the setters are internal so only
    /// this assembly fills them.
    /// </summary>
    public sealed class TelrevioChromeHost
    {
        public Control Root { get; internal set; }
        public TelrevioTitleBar TitleBar { get; internal set; }
        public Panel Body { get; internal set; }
    }

    public static class TelrevioFormChrome
    {
        /// <summary>
        /// Win32 WM_NCHITTEST message and the hit-test codes its handler may return.
        /// </summary>
        const int WmNcHitTest = 0x0084;
        const int HtClient = 1;
        const int HtLeft = 10;
        const int HtRight = 11;
        const int HtTop = 12;
        const int HtTopLeft = 13;
        const int HtTopRight = 14;
        const int HtBottom = 15;
        const int HtBottomLeft = 16;
        const int HtBottomRight = 17;

        public static TelrevioChromeHost Apply(Form form, TelrevioChromeOptions options)
        {
            if (form == null) throw new ArgumentNullException("form");
            // Null options fall back to the main-window preset titled "Telrevio Salon".
            if (options == null) options = TelrevioChromeOptions.MainWindow("Telrevio Salon", null);

            // Removing the frame also removes native resizing and maximize sizing, which the hooks
            // attached below restore.
            form.FormBorderStyle = FormBorderStyle.None;
            form.ControlBox = false;
            form.ShowIcon = true;
            form.Padding = Padding.Empty;
            form.BackColor = TelrevioTheme.NavBgDeep;
            // Without a native frame the client area is the whole form, so the minimum client
            // size is the form's minimum size. Dialog leaves it empty.
            if (!options.MinimumClientSize.IsEmpty)
                form.MinimumSize = options.MinimumClientSize;

            Panel body;
            // Non-dialog windows get the salon background panel, and dialogs get a plain panel in
            // the warm background colour.
            if (!options.IsDialog)
            {
                body = new SalonBackgroundPanel { Dock = DockStyle.Fill, Padding = Padding.Empty };
            }
            else
            {
                body = new Panel { Dock = DockStyle.Fill, BackColor = TelrevioTheme.BgWarm, Padding = Padding.Empty };
            }

            TelrevioTitleBar titleBar = new TelrevioTitleBar(
                form,
                string.IsNullOrEmpty(options.Title) ? form.Text : options.Title,
                options.Subtitle,
                options.ShowMinimize,
                options.ShowMaximize);
            // The constructor docks the bar to the top, but inside a table cell Fill makes it take
            // the whole row.
            titleBar.Dock = DockStyle.Fill;

            TableLayoutPanel root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Margin = Padding.Empty,
                Padding = Padding.Empty,
                CellBorderStyle = TableLayoutPanelCellBorderStyle.None,
                BackColor = TelrevioTheme.NavBgDeep
            };
            // The title row height is scaled once here, and the body row takes all remaining
            // height.
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, TelrevioTitleBar.ResolvedHeight(form)));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            root.Controls.Add(titleBar, 0, 0);
            root.Controls.Add(body, 0, 1);
            form.Controls.Add(root);

            // Only resizable presets with a positive band get the hook, which leaves Dialog
            // without one.
            if (options.Resizable && options.ResizeBorder > 0)
                AttachResizeHook(form, options.ResizeBorder);

            TelrevioWindowBehavior.Attach(form, options.Resizable, options.ShowMaximize);
            // The bounds hook is attached for every preset, dialogs included.
            TelrevioWindowBounds.Attach(form);

            return new TelrevioChromeHost { Root = root, TitleBar = titleBar, Body = body };
        }

        private static void AttachResizeHook(Form form, int border)
        {
            // Windows sends WM_NCHITTEST to the child under the pointer, and the root table fills
            // the client area, so in the normal state the form keeps a border-wide margin of its
            // own for the hook to answer.
            EventHandler margin = delegate
            {
                // A border of 8 leaves an 8 px strip around the table while the window is normal,
                // and maximized or minimized windows drop the padding so the table fills the form.
                form.Padding = form.WindowState == FormWindowState.Normal ? new Padding(border) : Padding.Empty;
            };
            form.Resize += margin;
            // Run once now so the starting state is padded before any resize happens.
            margin(null, EventArgs.Empty);

            ResizeHook hook = null;
            EventHandler attach = null;
            attach = delegate
            {
                // The captured hook variable makes this run at most once per form, whether it is
                // called directly or from HandleCreated.
                if (!form.IsHandleCreated || hook != null) return;
                hook = new ResizeHook(form, border);
                // Releases the subclass when the form is disposed.
                form.Disposed += delegate
                {
                    if (hook != null)
                    {
                        hook.Dispose();
                        hook = null;
                    }
                };
            };
            if (form.IsHandleCreated)
                attach(null, EventArgs.Empty);
            else
                form.HandleCreated += attach;
        }

        private sealed class ResizeHook : NativeWindow, IDisposable
        {
            private readonly Form _form;
            private readonly int _border;

            public ResizeHook(Form form, int border)
            {
                _form = form;
                _border = border;
                // Subclassing needs an existing handle, which is why attaching waits for
                // HandleCreated.
                AssignHandle(form.Handle);
            }

            public void Dispose()
            {
                ReleaseHandle();
            }

            protected override void WndProc(ref Message m)
            {
                // Edges are resizable only in the normal state, and every other message passes
                // through untouched.
                if (m.Msg == WmNcHitTest && _form.WindowState == FormWindowState.Normal)
                {
                    int hit = HitTestResizeBorder(m);
                    // Points inside the band get an edge code, and points outside fall through to
                    // the default handling.
                    if (hit != HtClient)
                    {
                        m.Result = (IntPtr)hit;
                        return;
                    }
                }

                base.WndProc(ref m);
            }

            private int HitTestResizeBorder(Message m)
            {
                // LParam packs screen coordinates as signed 16-bit words, low word x and high word
                // y, so a low word of 0xFFFB reads as x = -5 on a monitor left of the primary one.
                int lp = unchecked((int)m.LParam.ToInt64());
                short sx = (short)(lp & 0xFFFF);
                short sy = (short)((lp >> 16) & 0xFFFF);
                Point client = _form.PointToClient(new Point(sx, sy));
                int w = _form.ClientSize.Width;
                int h = _form.ClientSize.Height;
                int b = _border;

                // Corners are tested before edges so they win where bands overlap; with w = 1040
                // and b = 8, the point (1035, 3) returns top-right.
                if (client.X <= b && client.Y <= b) return HtTopLeft;
                if (client.X >= w - b && client.Y <= b) return HtTopRight;
                if (client.X <= b && client.Y >= h - b) return HtBottomLeft;
                if (client.X >= w - b && client.Y >= h - b) return HtBottomRight;
                if (client.X <= b) return HtLeft;
                if (client.X >= w - b) return HtRight;
                if (client.Y <= b) return HtTop;
                if (client.Y >= h - b) return HtBottom;

                return HtClient;
            }
        }
    }

    /// <summary>
    /// Custom-painted caption: logo, a single title line and the window buttons, with dragging and
    /// double-click maximize.
    /// </summary>
    public sealed class TelrevioTitleBar : Panel
    {
        /// <summary>
        /// Unscaled height; ResolvedHeight scales it through TelrevioDpi for the given control.
        /// </summary>
        public const int DefaultHeight = 42;

        public static int ResolvedHeight(Control context)
        {
            return TelrevioDpi.Scale(context, DefaultHeight);
        }

        private readonly Form _form;
        private readonly TelrevioWindowButton _minBtn;
        private readonly TelrevioWindowButton _maxBtn;
        private readonly TelrevioWindowButton _closeBtn;
        private readonly bool _showMinimize;
        private readonly bool _showMaximize;
        private string _titleText;
        private string _subtitleText;
        /// <summary>
        /// Starting metrics that ApplyDpiMetrics replaces with scaled values.
        /// </summary>
        private int _barHeight = DefaultHeight;
        private int _logoSize = 30;
        private float _titleFontSize = 10f;
        private Rectangle _logoRect;
        /// <summary>
        /// Filled by DoLayout and read by OnPaint.
        /// </summary>
        private Rectangle _textRect;

        public TelrevioTitleBar(Form form, string title, string subtitle, bool showMinimize, bool showMaximize)
        {
            _form = form;
            _titleText = title ?? string.Empty;
            _subtitleText = subtitle ?? string.Empty;
            _showMinimize = showMinimize;
            _showMaximize = showMaximize;
            Dock = DockStyle.Top;
            BackColor = TelrevioTheme.NavBgDeep;
            DoubleBuffered = true;
            // Opaque together with the empty OnPaintBackground means no background erase, because
            // OnPaint fills the whole client area itself.
            SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            UpdateStyles();

            // All three buttons are created, but only close is always added, while maximize and
            // minimize depend on the flags.
            _closeBtn = new TelrevioWindowButton(TelrevioWindowButtonKind.Close);
            _closeBtn.Click += delegate { _form.Close(); };

            _maxBtn = new TelrevioWindowButton(TelrevioWindowButtonKind.Maximize);
            _maxBtn.Click += delegate { ToggleMaximize(); };

            _minBtn = new TelrevioWindowButton(TelrevioWindowButtonKind.Minimize);
            _minBtn.Click += delegate { _form.WindowState = FormWindowState.Minimized; };

            Controls.Add(_closeBtn);
            if (_showMaximize) Controls.Add(_maxBtn);
            if (_showMinimize) Controls.Add(_minBtn);

            // Also follows state changes made outside the bar, so the glyph and button positions
            // stay in step with the form.
            _form.Resize += delegate
            {
                UpdateMaximizeGlyph();
                DoLayout();
            };
            // Metrics are recomputed when either handle appears, since scaling is asked of the
            // form.
            _form.HandleCreated += delegate { ApplyDpiMetrics(); };
            this.HandleCreated += delegate { ApplyDpiMetrics(); };
            // Run now as well so the height and button metrics are set before any handle exists.
            ApplyDpiMetrics();
            UpdateMaximizeGlyph();
        }

        public void SetTitle(string title, string subtitle)
        {
            _titleText = title ?? string.Empty;
            _subtitleText = subtitle ?? string.Empty;
            DoLayout();
            Invalidate();
        }

        private void ApplyDpiMetrics()
        {
            _barHeight = ResolvedHeight(_form);
            Height = _barHeight;
            _logoSize = TelrevioDpi.Scale(_form, 30);
            _titleFontSize = TelrevioDpi.Scale(_form, 10f);
            int btnW = TelrevioDpi.Scale(_form, 44);
            _closeBtn.SetBarMetrics(_barHeight, btnW);
            if (_maxBtn != null) _maxBtn.SetBarMetrics(_barHeight, btnW);
            if (_minBtn != null) _minBtn.SetBarMetrics(_barHeight, btnW);
            DoLayout();
            Invalidate();
        }

        private void ToggleMaximize()
        {
            TelrevioWindowBehavior.ToggleMaximize(_form);
            UpdateMaximizeGlyph();
        }

        private void UpdateMaximizeGlyph()
        {
            // Without a maximize button there is no glyph to keep in sync.
            if (!_showMaximize || _maxBtn == null) return;
            _maxBtn.Kind = _form.WindowState == FormWindowState.Maximized
                ? TelrevioWindowButtonKind.Restore
                : TelrevioWindowButtonKind.Maximize;
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            DoLayout();
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // Chrome: el paint real esta en OnPaint (UserPaint + Invalidate desde DoLayout/SetTitle).
        }

        private void DoLayout()
        {
            // Guards calls that arrive before the buttons exist, such as resizes raised while the
            // constructor is still setting properties.
            if (_closeBtn == null) return;

            int w = ClientSize.Width;
            // Buttons are centred vertically and packed right to left from the close button,
            // skipping hidden ones.
            int btnY = (_barHeight - _closeBtn.Height) / 2;
            _closeBtn.Location = new Point(w - _closeBtn.Width, btnY);
            int right = _closeBtn.Left;

            if (_showMaximize && _maxBtn != null)
            {
                _maxBtn.Location = new Point(right - _maxBtn.Width, btnY);
                right = _maxBtn.Left;
            }

            if (_showMinimize && _minBtn != null)
            {
                _minBtn.Location = new Point(right - _minBtn.Width, btnY);
                right = _minBtn.Left;
            }

            // Logo sits a scaled 14 px from the left, centred vertically.
            _logoRect = new Rectangle(
                TelrevioDpi.Scale(_form, 14),
                (_barHeight - _logoSize) / 2,
                _logoSize,
                _logoSize);

            int textLeft = _logoRect.Right + TelrevioDpi.Scale(_form, 10);
            int textRight = right - TelrevioDpi.Scale(_form, 16);
            // Text always gets at least 40 px even if that runs under the buttons: with textLeft
            // 54 and the buttons leaving textRight at 44, the rectangle becomes 54 to 94.
            textRight = Math.Max(textLeft + 40, textRight);
            int textW = Math.Max(20, textRight - textLeft);
            _textRect = new Rectangle(textLeft, 0, textW, _barHeight);
        }

        private string DisplayLine()
        {
            if (string.IsNullOrEmpty(_subtitleText))
                return _titleText;
            // Upper-cases the subtitle behind a spaced dot: "Salon" and "Mesa 4" show as "Salon  ·
            // MESA 4".
            return _titleText + "  ·  " + _subtitleText.ToUpperInvariant();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            TelrevioTheme.PrepareGraphics(g);
            Rectangle bounds = ClientRectangle;

            // At 90 degrees the gradient runs from NavBgMid at the top to NavBgDeep at the bottom.
            using (LinearGradientBrush bg = new LinearGradientBrush(
                       bounds,
                       TelrevioTheme.NavBgMid,
                       TelrevioTheme.NavBgDeep,
                       90f))
            {
                g.FillRectangle(bg, bounds);
            }

            TelrevioBranding.DrawLogo(g, _logoRect, true);

            string line = DisplayLine();
            if (!string.IsNullOrEmpty(line) && _textRect.Width > 0 && _textRect.Height > 0)
            {
                // One line only, cut with an ellipsis when it is wider than the text rectangle.
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                Font f = TelrevioTheme.UiFont(_titleFontSize, FontStyle.Bold);
                using (SolidBrush textBrush = new SolidBrush(TelrevioTheme.NavText))
                using (StringFormat sf = new StringFormat
                       {
                           Alignment = StringAlignment.Near,
                           LineAlignment = StringAlignment.Center,
                           Trimming = StringTrimming.EllipsisCharacter,
                           FormatFlags = StringFormatFlags.NoWrap
                       })
                {
                    g.DrawString(line, f, textBrush, _textRect, sf);
                }
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left)
                return;
            // A double-click maximizes only when maximize is shown; otherwise the second click
            // starts another drag.
            if (e.Clicks == 2 && _showMaximize)
            {
                ToggleMaximize();
                return;
            }

            BeginDrag();
        }

        private void BeginDrag()
        {
            // The drag starts from the cursor's current screen position.
            TelrevioWindowBehavior.BeginCaptionDrag(_form, Control.MousePosition);
        }
    }

    /// <summary>
    /// Keeps a maximized window inside its monitor's working area, which a borderless form does not
    /// do on its own.
    /// </summary>
    internal static class TelrevioWindowBounds
    {
        const int WmGetMinMaxInfo = 0x0024;

        public static void Attach(Form form)
        {
            if (form == null) return;
            BoundsHook hook = null;
            EventHandler attach = null;
            attach = delegate
            {
                // One hook per form, released when the form closes.
                if (!form.IsHandleCreated || hook != null) return;
                hook = new BoundsHook(form);
                form.FormClosed += delegate { hook.Dispose(); };
            };

            if (form.IsHandleCreated)
                attach(null, EventArgs.Empty);
            else
                form.HandleCreated += attach;
        }

        private sealed class BoundsHook : NativeWindow, IDisposable
        {
            private readonly Form _form;

            public BoundsHook(Form form)
            {
                _form = form;
                AssignHandle(form.Handle);
            }

            public void Dispose()
            {
                ReleaseHandle();
            }

            protected override void WndProc(ref Message m)
            {
                // On WM_GETMINMAXINFO, LParam points to a MINMAXINFO that is rewritten before base
                // runs, so the form's own handling, such as its minimum size, still applies.
                if (m.Msg == WmGetMinMaxInfo)
                {
                    Screen screen = _form.IsHandleCreated
                        ? Screen.FromHandle(_form.Handle)
                        : Screen.PrimaryScreen;
                    if (screen != null)
                    {
                        Rectangle work = screen.WorkingArea;
                        MinMaxInfo mmi = (MinMaxInfo)Marshal.PtrToStructure(m.LParam, typeof(MinMaxInfo));
                        // The maximized position is relative to the monitor's origin, so the
                        // work area is offset by the monitor bounds.
                        mmi.ptMaxPosition = new PointApi { X = work.X - screen.Bounds.X, Y = work.Y - screen.Bounds.Y };
                        mmi.ptMaxSize = new PointApi { X = work.Width, Y = work.Height };
                        Marshal.StructureToPtr(mmi, m.LParam, true);
                    }
                }

                base.WndProc(ref m);
            }
        }

        /// <summary>
        /// Mirrors the Win32 MINMAXINFO layout field for field, and sequential layout keeps the
        /// marshalled order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct MinMaxInfo
        {
            public PointApi ptReserved;
            public PointApi ptMaxSize;
            public PointApi ptMaxPosition;
            public PointApi ptMinTrackSize;
            public PointApi ptMaxTrackSize;
        }

        /// <summary>
        /// Mirrors the Win32 POINT: two 32-bit integers.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct PointApi
        {
            public int X;
            public int Y;
        }
    }
}
