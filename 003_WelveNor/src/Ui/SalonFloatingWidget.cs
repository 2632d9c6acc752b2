/*
 * Hosts a card inside its parent that the user can drag and resize: a header on top, a Body panel
 * for caller content, a bottom-right grip, four thin edge strips and a size readout shown only
 * while resizing. A press on the header or a resize handle captures the mouse and snapshots the
 * start point, location and size. Each move recomputes bounds from that snapshot, clamps them to
 * the size limits and to an 8-pixel margin inside the parent, and repaints the parent around the
 * old and new rectangles. On release, LayoutChanged follows a real move or any resize, and
 * HeaderClicked follows a header tap.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace WelveNor.Ui {
    public sealed class SalonFloatingWidget : Panel {
        /// <summary>
        /// Thickness in pixels of each edge strip built by AddResizeEdge.
        /// </summary>
        private const int EdgeHit = 8;
        /// <summary>
        /// How far the card shadow reaches beyond the bounds. Parent invalidation is inflated by
        /// this much, so shadow pixels outside the widget also get repainted.
        /// </summary>
        private const int ShadowBleed = 10;

        private readonly SalonPanelHead _head;
        private readonly Panel _resizeGrip;
        private readonly TelrevioCardPanel _card;
        private readonly Label _sizeOverlay;
        /// <summary>
        /// _moving and _sizing are set only from MouseDown to MouseUp of a gesture. While either is
        /// set, OnPaint skips the shadow and IsUserAdjusting reports true.
        /// </summary>
        private bool _moving;
        private bool _sizing;
        /// <summary>
        /// Set once a header drag passes the 4-pixel threshold. On release it decides between a
        /// move and a tap.
        /// </summary>
        private bool _headDragMoved;
        private bool _resizeGripConfiguredVisible = true;
        /// <summary>
        /// A flags value holding the sides the current resize drags, so the grip can combine Right
        /// and Bottom.
        /// </summary>
        private WidgetResizeEdge _resizeEdge;
        /// <summary>
        /// Gesture snapshots. Deltas are taken from _dragScreenStart or _sizeScreenStart in screen
        /// coordinates, and new bounds start from _locStart and _sizeStart, so small errors never
        /// accumulate across many MouseMove events.
        /// </summary>
        private Point _dragScreenStart;
        private Point _locStart;
        private Size _sizeStart;
        private Point _sizeScreenStart;

        public SalonFloatingWidget(string key, string title, string subtitle) {
            Key = key;
            // The 240×160 starting size lies inside these default limits. ConfigureResizeLimits
            // can replace the limits later.
            MinimumSize = new Size(108, 80);
            MaximumSize = new Size(4096, 4096);
            Size = new Size(240, 160);
            BackColor = TelrevioTheme.BgWarm;
            // The 2-pixel padding insets the docked card, leaving the ring where OnPaint draws the
            // shadow rectangle (2, 2, Width-4, Height-4).
            Padding = new Padding(2);
            DoubleBuffered = true;
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);

            _card = new TelrevioCardPanel {
                Dock = DockStyle.Fill,
                ShowBorder = true,
                CornerRadius = TelrevioTheme.CornerRadiusMedium,
                Padding = new Padding(0), };
            _head = new SalonPanelHead(title, subtitle) {
                Cursor = Cursors.SizeAll, };
            Body = new Panel {
                BackColor = TelrevioTheme.CardBg,
                Padding = new Padding(4), };
            // Anchored top-right so it follows the right edge as the card grows or shrinks.
            // PositionChrome places it just below the header.
            _sizeOverlay = new Label {
                AutoSize = true,
                Visible = false,
                BackColor = Color.FromArgb(220, 28, 25, 23),
                ForeColor = Color.White,
                Font = TelrevioTheme.UiFont(7f, FontStyle.Bold),
                Padding = new Padding(5, 2, 5, 2),
                Anchor = AnchorStyles.Top | AnchorStyles.Right, };
            // The 22×22 size matches the fixed line coordinates drawn by PaintResizeGrip.
            _resizeGrip = new Panel {
                Size = new Size(22, 22),
                Cursor = Cursors.SizeNWSE,
                BackColor = Color.FromArgb(180, 255, 251, 235),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right, };
            _resizeGrip.Paint += PaintResizeGrip;

            // Body, head, overlay and grip all live in the card. LayoutCardInterior and
            // PositionChrome place them by hand instead of docking them.
            _card.Controls.Add(Body);
            _card.Controls.Add(_head);
            _card.Controls.Add(_sizeOverlay);
            _card.Controls.Add(_resizeGrip);
            Controls.Add(_card);

            // The edge strips go on the widget itself, not on the card, and each is brought to the
            // front so it stays above the card along the borders.
            AddResizeEdge(this, WidgetResizeEdge.Top);
            AddResizeEdge(this, WidgetResizeEdge.Bottom);
            AddResizeEdge(this, WidgetResizeEdge.Left);
            AddResizeEdge(this, WidgetResizeEdge.Right);

            // On each card resize the header and body are re-laid, and then the grip and overlay
            // are pinned to the new corners.
            _card.Resize += (_, __) => {
                LayoutCardInterior();
                PositionChrome();
            };
            LayoutCardInterior();

            PositionChrome();
            WireHead(_head);
            WireResize(_resizeGrip, WidgetResizeEdge.Right | WidgetResizeEdge.Bottom);
            // A press on the frame or the body lifts this widget above its siblings.
            MouseDown += (_, __) => BringToFront();
            Body.MouseDown += (_, __) => BringToFront();
        }

        public bool IsUserAdjusting {
            get { return _moving || _sizing; }
        }

        public SalonPanelHead Header {
            get { return _head; }
        }

        public Panel Body { get; private set; }
        public string Key { get; private set; }
        public event EventHandler HeaderClicked;
        public event EventHandler LayoutChanged;

        /// <summary>
        /// Applies grip visibility and body padding, then re-lays the card so both take effect at
        /// once.
        /// </summary>
        public void ConfigureChrome(bool showResizeGrip, Padding bodyPadding) {
            _resizeGripConfiguredVisible = showResizeGrip;
            _resizeGrip.Visible = showResizeGrip;
            Body.Padding = bodyPadding;
            LayoutCardInterior();
            PositionChrome();
        }

        /// <summary>
        /// Installs new limits and moves the current size into them. The position and the parent
        /// margin are not rechecked here.
        /// </summary>
        public void ConfigureResizeLimits(Size minimum, Size maximum) {
            MinimumSize = minimum;
            MaximumSize = maximum;
            ClampSizeToLimits();
        }

        /// <summary>
        /// During a drag the shadow is skipped, which keeps continuous repaints cheap. It comes
        /// back when MouseUp invalidates the widget.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            TelrevioTheme.PrepareGraphics(g);
            if (_moving || _sizing)
                return;
            Rectangle card = new Rectangle(2, 2, Width - 4, Height - 4);
            TelrevioTheme.PaintCardShadow(g, card, TelrevioTheme.CornerRadiusMedium, ShadowBleed);
        }

        /// <summary>
        /// Repaints a rectangle grown by ShadowBleed on every side; for example, bounds (50, 50,
        /// 240, 160) become (40, 40, 260, 180). Skipped when there is no parent or the rectangle is
        /// empty.
        /// </summary>
        private void InvalidateParentAround(Rectangle bounds) {
            Control parent = Parent;
            if (parent == null || bounds.Width <= 0 || bounds.Height <= 0)
                return;
            Rectangle invalidate = bounds;
            invalidate.Inflate(ShadowBleed, ShadowBleed);
            parent.Invalidate(invalidate);
        }

        /// <summary>
        /// Both the old and the new areas are invalidated, but only if SetBounds actually changed
        /// the bounds. A move clamped back onto the same rectangle therefore causes no repaint.
        /// </summary>
        private void ApplyBoundsWithRepaint(int x, int y, int width, int height) {
            Rectangle previous = Bounds;
            SetBounds(x, y, width, height);
            if (previous != Bounds) {
                InvalidateParentAround(previous);
                InvalidateParentAround(Bounds);
            }
        }

        /// <summary>
        /// The header keeps its own height at the top, and the body takes the remaining height,
        /// never negative. Skipped until the card has a client area.
        /// </summary>
        private void LayoutCardInterior() {
            int w = _card.ClientSize.Width;
            int h = _card.ClientSize.Height;
            if (w <= 0 || h <= 0)
                return;
            int headH = _head.Height;
            _head.SetBounds(0, 0, w, headH);
            Body.SetBounds(0, headH, w, Math.Max(0, h - headH));
            _head.BringToFront();
        }

        /// <summary>
        /// The grip sits 2 pixels in from the card's bottom-right corner. The overlay sits 6 pixels
        /// in from the right, under the header, but never left of x = 4. Both are brought forward
        /// so they draw above Body.
        /// </summary>
        private void PositionChrome() {
            _resizeGrip.Location = new Point(_card.ClientSize.Width - _resizeGrip.Width - 2, _card.ClientSize.Height - _resizeGrip.Height - 2);
            _resizeGrip.BringToFront();
            _sizeOverlay.Location = new Point(Math.Max(4, _card.ClientSize.Width - _sizeOverlay.Width - 6), _head.Bottom + 2);
            _sizeOverlay.BringToFront();
        }

        /// <summary>
        /// Builds a transparent strip EdgeHit pixels thick, docks it to one side of parent, and
        /// routes its mouse events to the resize handlers for that edge.
        /// </summary>
        private void AddResizeEdge(Control parent, WidgetResizeEdge edge) {
            Panel handle = new Panel {
                BackColor = Color.Transparent,
                Cursor = CursorForEdge(edge), };
            if (edge == WidgetResizeEdge.Top) {
                handle.Dock = DockStyle.Top;
                handle.Height = EdgeHit;
            } else if (edge == WidgetResizeEdge.Bottom) {
                handle.Dock = DockStyle.Bottom;
                handle.Height = EdgeHit;
            } else if (edge == WidgetResizeEdge.Left) {
                handle.Dock = DockStyle.Left;
                handle.Width = EdgeHit;
            } else if (edge == WidgetResizeEdge.Right) {
                handle.Dock = DockStyle.Right;
                handle.Width = EdgeHit;
            }

            WireResize(handle, edge);
            parent.Controls.Add(handle);
            handle.BringToFront();
        }

        /// <summary>
        /// Corners get diagonal cursors, with top-left and bottom-right sharing one. Single sides
        /// get horizontal or vertical arrows, and None falls back to the default cursor.
        /// </summary>
        private static Cursor CursorForEdge(WidgetResizeEdge edge) {
            bool left = (edge & WidgetResizeEdge.Left) != 0;
            bool right = (edge & WidgetResizeEdge.Right) != 0;
            bool top = (edge & WidgetResizeEdge.Top) != 0;
            bool bottom = (edge & WidgetResizeEdge.Bottom) != 0;
            if (top && left)
                return Cursors.SizeNWSE;
            if (top && right)
                return Cursors.SizeNESW;
            if (bottom && left)
                return Cursors.SizeNESW;
            if (bottom && right)
                return Cursors.SizeNWSE;
            if (left || right)
                return Cursors.SizeWE;
            if (top || bottom)
                return Cursors.SizeNS;
            return Cursors.Default;
        }

        private void WireHead(SalonPanelHead head) {
            WireMoveOnControl(head, true);
        }

        private void WireMove(Control handle) {
            WireMoveOnControl(handle);
            foreach (Control c in handle.Controls)
                WireMove(c);
        }

        /// <summary>
        /// The handle captures the mouse on press, so move and release events keep arriving even
        /// after the pointer leaves it.
        /// </summary>
        private void WireMoveOnControl(Control handle, bool isHead) {
            handle.MouseDown += (s, e) => {
                if (e.Button != MouseButtons.Left)
                    return;
                _moving = true;
                _headDragMoved = false;
                _dragScreenStart = Control.MousePosition;
                _locStart = Location;
                handle.Capture = true;
                BringToFront();
            };
            handle.MouseMove += (s, e) => {
                if (!_moving)
                    return;
                // Screen coordinates are used because the handle moves with the widget, and its
                // client coordinates would shift under the pointer.
                Point now = Control.MousePosition;
                // More than 4 pixels on either axis counts as a drag. Anything smaller ends as a
                // header tap, which leaves the widget in place and raises HeaderClicked instead of
                // LayoutChanged.
                if (isHead && (Math.Abs(now.X - _dragScreenStart.X) > 4 || Math.Abs(now.Y - _dragScreenStart.Y) > 4))
                    _headDragMoved = true;
                if (isHead && !_headDragMoved)
                    return;
                // Example: pressed at screen (500, 300) with the widget at (40, 60); the pointer
                // at (530, 290) places it at (70, 50) before ClampToParent checks the margins.
                var delta = new Point(now.X - _dragScreenStart.X, now.Y - _dragScreenStart.Y);
                ApplyBoundsWithRepaint(_locStart.X + delta.X, _locStart.Y + delta.Y, Width, Height);
                ClampToParent();
            };
            handle.MouseUp += (s, e) => {
                if (!_moving)
                    return;
                // Read before the state is reset, because the reset does not clear _headDragMoved
                // but the tap test also needs isHead.
                bool wasHeaderTap = isHead && !_headDragMoved;
                {
                    _moving = false;
                    handle.Capture = false;
                    // Invalidates now that _moving is false, so OnPaint draws the shadow again.
                    InvalidateParentAround(Bounds);
                    Invalidate();
                    if (_headDragMoved)
                        NotifyLayoutChanged();
                    if (wasHeaderTap)
                        RaiseHeaderClicked();
                }
            };
        }

        private void WireMoveOnControl(Control handle) {
            WireMoveOnControl(handle, false);
        }

        private void RaiseHeaderClicked() {
            EventHandler handler = HeaderClicked;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        /// <summary>
        /// A press records the edge and the start snapshot, captures the mouse and shows the size
        /// readout. Moves resize continuously, and release hides the readout and reports the
        /// change.
        /// </summary>
        private void WireResize(Control handle, WidgetResizeEdge edge) {
            handle.MouseDown += (s, e) => {
                if (e.Button != MouseButtons.Left)
                    return;
                _sizing = true;
                _resizeEdge = edge;
                _sizeScreenStart = Control.MousePosition;
                _sizeStart = Size;
                _locStart = Location;
                handle.Capture = true;
                BringToFront();
                ShowSizeOverlay(true);
                // Applying once at press, with a zero delta, already clamps the size to its limits
                // and to the parent before the pointer moves.
                ApplyResizeFromScreen(Control.MousePosition);
            };
            handle.MouseMove += (s, e) => {
                if (!_sizing)
                    return;
                ApplyResizeFromScreen(Control.MousePosition);
            };
            handle.MouseUp += (s, e) => {
                if (!_sizing)
                    return;
                {
                    _sizing = false;
                    _resizeEdge = WidgetResizeEdge.None;
                    handle.Capture = false;
                    ShowSizeOverlay(false);
                    InvalidateParentAround(Bounds);
                    Invalidate();
                    // Each completed resize raises LayoutChanged, even if the size ended where it
                    // started.
                    NotifyLayoutChanged();
                }
            };
        }

        /// <summary>
        /// Right and bottom add the pointer delta to the size. Left and top subtract it and move
        /// the origin by the same amount. After the size is clamped, the origin is recomputed from
        /// the clamped size so the opposite edge stays put. Example: left edge, start x 100, width
        /// 240, minimum 108. Dragging 150 pixels right gives width 90, clamped to 108, so x = 100 +
        /// (240 - 108) = 232 and the right edge stays at 340.
        /// </summary>
        private void ApplyResizeFromScreen(Point screenPos) {
            int deltaX = screenPos.X - _sizeScreenStart.X;
            int deltaY = screenPos.Y - _sizeScreenStart.Y;
            int newLeft = _locStart.X;
            int newTop = _locStart.Y;
            int newWidth = _sizeStart.Width;
            int newHeight = _sizeStart.Height;

            if ((_resizeEdge & WidgetResizeEdge.Right) != 0)
                newWidth = _sizeStart.Width + deltaX;
            if ((_resizeEdge & WidgetResizeEdge.Bottom) != 0)
                newHeight = _sizeStart.Height + deltaY;
            if ((_resizeEdge & WidgetResizeEdge.Left) != 0) {
                newWidth = _sizeStart.Width - deltaX;
                newLeft = _locStart.X + deltaX;
            }
            if ((_resizeEdge & WidgetResizeEdge.Top) != 0) {
                newHeight = _sizeStart.Height - deltaY;
                newTop = _locStart.Y + deltaY;
            }

            newWidth = Math.Max(MinimumSize.Width, Math.Min(MaximumSize.Width, newWidth));
            newHeight = Math.Max(MinimumSize.Height, Math.Min(MaximumSize.Height, newHeight));
            if ((_resizeEdge & WidgetResizeEdge.Left) != 0)
                newLeft = _locStart.X + (_sizeStart.Width - newWidth);
            if ((_resizeEdge & WidgetResizeEdge.Top) != 0)
                newTop = _locStart.Y + (_sizeStart.Height - newHeight);

            ApplyBoundsWithRepaint(newLeft, newTop, newWidth, newHeight);
            ClampToParent();
            UpdateSizeOverlay();
        }

        /// <summary>
        /// Fits the current size into MinimumSize..MaximumSize and assigns Size only when it
        /// differs.
        /// </summary>
        private void ClampSizeToLimits() {
            int w = Math.Max(MinimumSize.Width, Math.Min(MaximumSize.Width, Width));
            int h = Math.Max(MinimumSize.Height, Math.Min(MaximumSize.Height, Height));
            if (w != Width || h != Height)
                Size = new Size(w, h);
        }

        /// <summary>
        /// Keeps the widget 8 pixels inside the parent's client area. The size first shrinks to fit
        /// the available space, then the origin is pushed in from the left and top and pulled back
        /// from the right and bottom.
        /// </summary>
        private void ClampToParent() {
            Control parent = Parent;
            if (parent == null)
                return;
            const int margin = 8;
            int maxW = Math.Min(MaximumSize.Width, parent.ClientSize.Width - margin * 2);
            int maxH = Math.Min(MaximumSize.Height, parent.ClientSize.Height - margin * 2);
            int x = Left;
            int y = Top;
            int w = Width;
            int h = Height;
            if (w > maxW)
                w = maxW;
            if (h > maxH)
                h = maxH;
            // A left or top edge resize keeps the opposite edge where it is.
            if (x < margin) {
                // Example: Left -20 and Width 300 give a right edge of 280. Width becomes min(300,
                // 272) = 272 and x becomes 8, so the right edge stays at 280.
                if (_sizing && (_resizeEdge & WidgetResizeEdge.Left) != 0)
                    w = Math.Min(w, Left + Width - margin);
                x = margin;
            }
            if (y < margin) {
                if (_sizing && (_resizeEdge & WidgetResizeEdge.Top) != 0)
                    h = Math.Min(h, Top + Height - margin);
                y = margin;
            }
            // A widget past the right or bottom margin is shifted back, but never to the left of
            // or above the margin.
            if (x + w > parent.ClientSize.Width - margin)
                x = Math.Max(margin, parent.ClientSize.Width - w - margin);
            if (y + h > parent.ClientSize.Height - margin)
                y = Math.Max(margin, parent.ClientSize.Height - h - margin);
            if (x != Left || y != Top || w != Width || h != Height)
                ApplyBoundsWithRepaint(x, y, w, h);
        }

        /// <summary>
        /// The text is refreshed before positioning because the auto-sized label's width depends on
        /// it.
        /// </summary>
        private void ShowSizeOverlay(bool visible) {
            _sizeOverlay.Visible = visible;
            if (visible)
                UpdateSizeOverlay();
            PositionChrome();
        }

        /// <summary>
        /// Shows the live size with both limits, for example "240×160  mín 108×80  máx 4096×4096".
        /// It repositions afterwards because the label resizes itself to its text.
        /// </summary>
        private void UpdateSizeOverlay() {
            _sizeOverlay.Text = string.Format(
                "{0}×{1}  mín {2}×{3}  máx {4}×{5}",
                Width,
                Height,
                MinimumSize.Width,
                MinimumSize.Height,
                MaximumSize.Width,
                MaximumSize.Height);
            PositionChrome();
        }

        private void NotifyLayoutChanged() {
            EventHandler handler = LayoutChanged;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        /// <summary>
        /// A static handler whose sender must be the grip panel. It fills and outlines a rounded
        /// tile, then draws three diagonal strokes of growing length toward the bottom-right
        /// corner.
        /// </summary>
        private static void PaintResizeGrip(object sender, PaintEventArgs e) {
            Panel grip = (Panel)sender;
            Graphics g = e.Graphics;
            TelrevioTheme.PrepareGraphics(g);
            using (GraphicsPath path = TelrevioTheme.RoundedRect(new Rectangle(0, 0, grip.Width - 1, grip.Height - 1), 4))
            using (var fill = new SolidBrush(Color.FromArgb(240, 255, 251, 235)))
            using (var stroke = new Pen(TelrevioTheme.BorderStrong, 1f)) {
                g.FillPath(fill, path);
                g.DrawPath(stroke, path);
            }
            using (var gripPen = new Pen(TelrevioTheme.BorderStrong, 1.3f)) {
                g.DrawLine(gripPen, 5, 16, 16, 5);
                g.DrawLine(gripPen, 9, 16, 16, 9);
                g.DrawLine(gripPen, 13, 16, 16, 13);
            }
        }
    }
}
