/*
 * Shows a list of salon or delivery orders as a scrollable, owner-drawn grid, with a column
 * header, an empty-state placeholder and an optional highlight ring. The outer control holds the
 * caller's order list and a layout callback. The header and the rows panel both pass their width
 * to that callback, so their columns line up. SetOrders pushes data into the rows panel, which
 * patches rows in place when the ids are unchanged, and then restores the previous selection by
 * id. Selection changes travel from the rows panel's SelectionChanged through
 * SyncSelectionFromRows into SelectedOrder and the outer SelectionChanged event. A timer repaints
 * the rows at an interval so the elapsed minutes stay current.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Telrevio.Salon.Core.Models;

namespace WelveNor.Ui
{
    public sealed class SalonOrdersQueuePanelControl : UserControl
    {
        private const int HeaderHeight = 28;
        /// <summary>
        /// Row i occupies content pixels i*36 to i*36+36. Painting, hit testing, scroll extents,
        /// partial invalidation and scroll-into-view all depend on this fixed height.
        /// </summary>
        private const int RowHeight = 36;

        private readonly bool _isDelivery;
        private readonly QueueColumnHeader _columns;
        private readonly QueueRowsPanel _rows;
        private readonly TelrevioEmptyState _empty;
        private readonly Timer _clockTimer;

        /// <summary>
        /// Drives both the padding that makes room for the ring and whether OnPaint draws the ring
        /// at all.
        /// </summary>
        private bool _active;
        private int _count;
        /// <summary>
        /// Last order taken from the rows panel, or set directly by SelectOrderById. SetOrders
        /// reads its Id to find the same order again in a new list.
        /// </summary>
        private SalonOrderInfo _selected;
        /// <summary>
        /// Holds the caller's list reference as given. The rows panel keeps its own copy.
        /// ResolveLayout sizes the columns from this list.
        /// </summary>
        private IList<SalonOrderInfo> _orders = new List<SalonOrderInfo>();

        public SalonOrdersQueuePanelControl(bool isDelivery)
        {
            _isDelivery = isDelivery;
            Dock = DockStyle.Fill;
            BackColor = TelrevioTheme.CardBg;
            DoubleBuffered = true;

            // Header and rows get the same callback, so each computes columns from its own width
            // and the same order list. Both span the full control width, so the columns match.
            _columns = new QueueColumnHeader(ResolveLayout)
            {
                Dock = DockStyle.Top,
                Height = HeaderHeight
            };

            _rows = new QueueRowsPanel(isDelivery, ResolveLayout)
            {
                Dock = DockStyle.Fill,
                BackColor = TelrevioTheme.BgSurface
            };
            // The rows panel owns the selected index. This handler copies its result into
            // _selected and re-raises the event to outside listeners.
            _rows.SelectionChanged += delegate
            {
                SyncSelectionFromRows();
            };

            _empty = TelrevioEmptyState.ForQueue(isDelivery);

            Panel rowHost = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = TelrevioTheme.BgSurface
            };
            // Rows and placeholder both fill the same host. The Count setter makes exactly one of
            // them visible.
            rowHost.Controls.Add(_rows);
            rowHost.Controls.Add(_empty);

            // Adding the fill host before the top-docked header lets the header take its strip
            // first during docking, so the host fills only what remains below it.
            Controls.Add(rowHost);
            Controls.Add(_columns);

            _clockTimer = new Timer { Interval = SalonPerformanceSettings.QueueClockIntervalMs };
            // Only invalidates. The elapsed text is recomputed from the order on every row paint,
            // so a repaint is enough to refresh it.
            _clockTimer.Tick += delegate { _rows.Invalidate(); };
            _clockTimer.Start();

            // Running the setter here shows the empty state and hides the header and rows before
            // any data arrives.
            Count = 0;
        }

        public event EventHandler CountChanged;
        public event EventHandler SelectionChanged;

        public SalonOrderInfo SelectedOrder
        {
            get { return _selected; }
        }

        public int Count
        {
            get { return _count; }
            private set
            {
                _count = value;
                // With zero orders only the placeholder shows. With any orders the header and rows
                // show and the placeholder hides.
                _empty.Visible = value == 0;
                _rows.Visible = value > 0;
                _columns.Visible = value > 0;
                if (CountChanged != null)
                {
                    CountChanged(this, EventArgs.Empty);
                }
            }
        }

        public bool Active
        {
            get { return _active; }
            set
            {
                _active = value;
                // The children fill the control, so the ring gets a 3-pixel margin to show in.
                Padding = value ? new Padding(3) : Padding.Empty;
                // Passing true repaints the children as well, since the padding change moves them
                // inward or back out.
                Invalidate(true);
            }
        }

        /// <summary>
        /// Left at its default empty colour, OnPaint falls back to the theme's salon ring colour.
        /// </summary>
        public Color ActiveRingColor { get; set; }

        public void SetOrders(IList<SalonOrderInfo> orders)
        {
            _orders = orders ?? new List<SalonOrderInfo>();
            // Captured before the rows panel takes the new list, so the same order can be found
            // again by id afterwards.
            string prevId = _selected != null ? _selected.Id : null;
            // This may patch rows in place or replace the rows panel's list. The panel's selected
            // index is left untouched either way, and is set below.
            _rows.SetOrders(_orders);

            int restoreIndex = -1;
            // Restores by exact, case-sensitive id. Example: the previous selection "A7" now sits
            // at position 3, so restoreIndex becomes 3 even if the rows moved.
            if (!string.IsNullOrEmpty(prevId))
            {
                for (int i = 0; i < _orders.Count; i++)
                {
                    if (_orders[i].Id == prevId) { restoreIndex = i; break; }
                }
            }
            // The first row is auto-selected only when nothing was selected before. If the
            // selected order has dropped out of the list, restoreIndex stays -1 and the selection
            // clears.
            if (restoreIndex < 0 && _orders.Count > 0 && _selected == null)
            {
                restoreIndex = 0;
            }
            // The setter raises SelectionChanged only when the index actually differs, which calls
            // SyncSelectionFromRows.
            _rows.SelectedIndex = restoreIndex;
            Count = _orders.Count;
            Relayout();
            // Called even when the index did not change, because a different order may now sit at
            // the same index. As a result, listeners can get SelectionChanged twice in one call
            // when the index did change.
            SyncSelectionFromRows();
        }

        public void SelectNext()
        {
            _rows.SelectNext();
        }

        public void SelectPrevious()
        {
            _rows.SelectPrevious();
        }

        /// <summary>
        /// Returns false and keeps the current selection when the number is empty or matches no
        /// row.
        /// </summary>
        public bool SelectByNumber(string number)
        {
            return _rows.SelectByNumber(number);
        }

        /// <summary>
        /// Matches ids case-insensitively and stops at the first match. An empty or unknown id
        /// leaves the selection as it is.
        /// </summary>
        public void SelectOrderById(string orderId)
        {
            if (string.IsNullOrEmpty(orderId))
            {
                return;
            }
            for (int i = 0; i < _orders.Count; i++)
            {
                if (string.Equals(_orders[i].Id, orderId, StringComparison.OrdinalIgnoreCase))
                {
                    // If the index changes, the rows panel's event already syncs _selected and
                    // raises SelectionChanged.
                    _rows.SelectedIndex = i;
                    // Assigned directly as well, to cover the case where the index was already i
                    // and no event fired.
                    _selected = _orders[i];
                    return;
                }
            }
        }

        /// <summary>
        /// Setting -1 raises the rows panel's event unless nothing was selected. That event
        /// re-syncs _selected to null and notifies listeners.
        /// </summary>
        public void ClearSelection()
        {
            _selected = null;
            _rows.SelectedIndex = -1;
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // Columns are computed at paint time from the current width, so invalidating the
            // header and rows is all that a resize needs.
            Relayout();
        }

        protected override void Dispose(bool disposing)
        {
            // The timer would otherwise keep ticking and invalidating rows after the control is
            // gone.
            if (disposing && _clockTimer != null)
            {
                _clockTimer.Stop();
                _clockTimer.Dispose();
            }
            base.Dispose(disposing);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // When active, the children are inset by 3 pixels, so the ring drawn here shows only
            // in that margin.
            if (!_active)
            {
                return;
            }

            Graphics g = e.Graphics;
            TelrevioTheme.PrepareGraphics(g);
            Color ring = ActiveRingColor.IsEmpty ? TelrevioTheme.ModeSalonRing : ActiveRingColor;
            // The inset keeps the 2-pixel pen inside the bounds. Example: a 200x100 control gives
            // the rectangle (1,1,197,97), whose right edge is at x=198.
            Rectangle r = new Rectangle(1, 1, Width - 3, Height - 3);
            using (GraphicsPath path = TelrevioTheme.RoundedRect(r, TelrevioTheme.CornerRadiusSmall))
            using (Pen pen = new Pen(ring, 2f))
            {
                g.DrawPath(pen, path);
            }
        }

        private SalonQueueColumnLayout ResolveLayout(int width)
        {
            // Layout depends on the width, the current orders and the mode, so column widths can
            // follow the data.
            return SalonQueueColumnLayout.Compute(width, _orders, _isDelivery);
        }

        private void Relayout()
        {
            _columns.Invalidate();
            _rows.Invalidate();
        }

        /// <summary>
        /// SelectedOrder of the rows panel is null when its index is -1 or out of range, so
        /// _selected becomes null in those cases.
        /// </summary>
        private void SyncSelectionFromRows()
        {
            _selected = _rows.SelectedOrder;
            if (SelectionChanged != null)
            {
                SelectionChanged(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Draws the column titles and dividers in the header strip, using the layout for its own
        /// width so they line up with the row cells.
        /// </summary>
        private sealed class QueueColumnHeader : Panel
        {
            private readonly Func<int, SalonQueueColumnLayout> _layoutFor;

            public QueueColumnHeader(Func<int, SalonQueueColumnLayout> layoutFor)
            {
                _layoutFor = layoutFor;
                BackColor = Color.FromArgb(230, TelrevioTheme.BrandAmberSoft);
                DoubleBuffered = true;
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                TelrevioTheme.PrepareGraphics(g);
                // Order matters: the background is painted first, then the dividers, then the
                // titles, and finally the bottom border line.
                TelrevioTheme.PaintPanelHead(g, ClientRectangle);
                SalonQueueColumnLayout layout = _layoutFor(Width);
                PaintDividers(g, layout, 0, Height);
                DrawHeaderCell(g, "#", layout.NumberX, layout.NumberW, TextFormatFlags.Default);
                DrawHeaderCell(g, "CLIENTE", layout.CustomerX, layout.CustomerW, TextFormatFlags.Default);
                DrawHeaderCell(g, "TOTAL", layout.MoneyX, layout.MoneyW, TextFormatFlags.Right);
                DrawHeaderCell(g, "MIN", layout.ElapsedX, layout.ElapsedW, TextFormatFlags.Right);
                DrawHeaderCell(g, "ESTADO", layout.StatusX, layout.StatusW, TextFormatFlags.Default);
                using (Pen pen = new Pen(Color.FromArgb(200, TelrevioTheme.BorderStrong), 1f))
                {
                    g.DrawLine(pen, 0, Height - 1, Width, Height - 1);
                }
            }

            private static void DrawHeaderCell(Graphics g, string text, int x, int width, TextFormatFlags align)
            {
                int pad = SalonQueueColumnLayout.CellPadH;
                // The horizontal padding is applied on both sides. Math.Max keeps the width at
                // zero when a column is narrower than twice the padding.
                Rectangle r = new Rectangle(x + pad, 0, Math.Max(0, width - pad * 2), HeaderHeight);
                TextRenderer.DrawText(g, text, TelrevioTheme.UiFont(7.5f, FontStyle.Bold), r,
                    Color.FromArgb(170, 69, 26, 3),
                    align | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
            }

            private static void PaintDividers(Graphics g, SalonQueueColumnLayout layout, int top, int height)
            {
                using (Pen pen = new Pen(Color.FromArgb(140, TelrevioTheme.BorderInner)))
                {
                    // Each divider is inset 2 pixels at the top and 3 at the bottom, so the lines
                    // stop short of the header edges.
                    g.DrawLine(pen, layout.DividerAfterNumber, top + 2, layout.DividerAfterNumber, top + height - 3);
                    g.DrawLine(pen, layout.DividerAfterCustomer, top + 2, layout.DividerAfterCustomer, top + height - 3);
                    g.DrawLine(pen, layout.DividerAfterMoney, top + 2, layout.DividerAfterMoney, top + height - 3);
                    g.DrawLine(pen, layout.DividerAfterElapsed, top + 2, layout.DividerAfterElapsed, top + height - 3);
                }
            }
        }

        /// <summary>
        /// Owns a private copy of the orders along with the selected and hover indices. It paints
        /// every row by hand, offset by the scroll position, and scrolls through AutoScroll with a
        /// computed minimum size instead of hosting child controls.
        /// </summary>
        private sealed class QueueRowsPanel : Panel
        {
            private readonly bool _isDelivery;
            private readonly Func<int, SalonQueueColumnLayout> _layoutFor;
            private readonly ToolTip _toolTip;

            private IList<SalonOrderInfo> _orders = new List<SalonOrderInfo>();
            /// <summary>
            /// -1 means no row is selected. The same convention holds for _hoverIndex.
            /// </summary>
            private int _selectedIndex = -1;
            private int _hoverIndex = -1;

            public event EventHandler SelectionChanged;

            public QueueRowsPanel(bool isDelivery, Func<int, SalonQueueColumnLayout> layoutFor)
            {
                _isDelivery = isDelivery;
                _layoutFor = layoutFor;
                AutoScroll = true;
                DoubleBuffered = true;
                _toolTip = new ToolTip { AutoPopDelay = 8000, InitialDelay = 400, ReshowDelay = 200 };
                // ResizeRedraw repaints the whole panel on resize, because the column positions
                // depend on the width.
                SetStyle(ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                // Rows are drawn from AutoScrollPosition, so scrolling has to trigger a full
                // repaint.
                Scroll += delegate
                {
                    Invalidate();
                };
            }

            public SalonOrderInfo SelectedOrder
            {
                get
                {
                    // Out-of-range indices, such as after the list shrinks, yield null instead of
                    // throwing.
                    if (_selectedIndex < 0 || _selectedIndex >= _orders.Count)
                    {
                        return null;
                    }
                    return _orders[_selectedIndex];
                }
            }

            public int SelectedIndex
            {
                get { return _selectedIndex; }
                // No range check is made here. An index past the end simply makes SelectedOrder
                // null. Assigning the current value does nothing and raises no event.
                set
                {
                    if (_selectedIndex == value)
                    {
                        return;
                    }
                    _selectedIndex = value;
                    // Scrolls first, so the repaint and the listeners see the final scroll
                    // position.
                    EnsureSelectedVisible();
                    Invalidate();
                    RaiseSelectionChanged();
                }
            }

            public void SetOrders(IList<SalonOrderInfo> orders)
            {
                orders = orders ?? new List<SalonOrderInfo>();
                // When the ids match row for row, only the changed rows are replaced and
                // repainted.
                if (TryPatchOrdersInPlace(orders))
                {
                    return;
                }

                // Copies the incoming list, so later changes to the caller's list do not alter
                // what is painted. The selected index is not adjusted; the caller sets it.
                _orders = new List<SalonOrderInfo>(orders);
                UpdateScrollExtents();
                Invalidate();
            }

            /// <summary>
            /// Succeeds only when the count and the ids, in order and ignoring case, are identical.
            /// Row fingerprints then decide which entries to swap and repaint. Because the count is
            /// unchanged, the scroll extents need no update.
            /// </summary>
            private bool TryPatchOrdersInPlace(IList<SalonOrderInfo> incoming)
            {
                if (_orders == null || _orders.Count != incoming.Count)
                {
                    return false;
                }

                bool sameIds = true;
                for (int i = 0; i < incoming.Count; i++)
                {
                    if (!string.Equals(_orders[i].Id, incoming[i].Id, StringComparison.OrdinalIgnoreCase))
                    {
                        sameIds = false;
                        break;
                    }
                }

                if (!sameIds)
                {
                    return false;
                }

                // AutoScrollPosition.Y is zero or negative, so adding it turns content coordinates
                // into client coordinates.
                int scrollY = AutoScrollPosition.Y;
                int width = Width;
                bool anyRowChanged = false;

                for (int i = 0; i < incoming.Count; i++)
                {
                    string beforeFingerprint = SalonQueueHelper.ComputeOrderRowFingerprint(_orders[i]);
                    string afterFingerprint = SalonQueueHelper.ComputeOrderRowFingerprint(incoming[i]);
                    if (!string.Equals(beforeFingerprint, afterFingerprint, StringComparison.Ordinal))
                    {
                        _orders[i] = incoming[i];
                        anyRowChanged = true;
                        // Example: row 4 with scrollY -50 gives rowTop 94, so only the strip
                        // (0,94,width,36) is repainted.
                        int rowTop = i * RowHeight + scrollY;
                        Invalidate(new Rectangle(0, rowTop, width, RowHeight));
                    }
                }

                if (!anyRowChanged)
                {
                    // With no visible change, the new objects are still adopted, without any
                    // repaint. When some rows did change, the unchanged rows keep their old
                    // objects.
                    _orders = new List<SalonOrderInfo>(incoming);
                }

                return true;
            }

            public void SelectNext()
            {
                if (_orders.Count == 0)
                {
                    return;
                }
                // From no selection it moves to row 0, and it stops at the last row. Example: with
                // 5 orders and index 4, the result stays 4, so no event fires.
                SelectedIndex = Math.Min(_orders.Count - 1, _selectedIndex < 0 ? 0 : _selectedIndex + 1);
            }

            public void SelectPrevious()
            {
                if (_orders.Count == 0)
                {
                    return;
                }
                // From no selection it also goes to row 0, and it stops at row 0.
                SelectedIndex = Math.Max(0, _selectedIndex < 0 ? 0 : _selectedIndex - 1);
            }

            public bool SelectByNumber(string number)
            {
                if (string.IsNullOrEmpty(number))
                {
                    return false;
                }

                for (int i = 0; i < _orders.Count; i++)
                {
                    SalonOrderInfo order = _orders[i];
                    // Accepts either the short or the full order number, ignoring case. The first
                    // matching row wins.
                    if (string.Equals(SalonQueueHelper.ShortOrderNumber(order.OrderNumber), number, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(order.OrderNumber, number, StringComparison.OrdinalIgnoreCase))
                    {
                        SelectedIndex = i;
                        return true;
                    }
                }

                return false;
            }

            protected override void OnResize(EventArgs e)
            {
                base.OnResize(e);
                // The extents include the panel height, so they have to be recomputed when the
                // height changes.
                UpdateScrollExtents();
            }

            protected override void Dispose(bool disposing)
            {
                // The tooltip has no container, so the panel releases it itself.
                if (disposing)
                {
                    _toolTip.Dispose();
                }
                base.Dispose(disposing);
            }

            protected override void OnMouseMove(MouseEventArgs e)
            {
                int index = HitTestRow(e.Y);
                // The whole panel is repainted only when the hovered row changes, not on every
                // move.
                if (_hoverIndex != index)
                {
                    _hoverIndex = index;
                    Invalidate();
                }
                if (index >= 0 && index < _orders.Count)
                {
                    // The tooltip text is replaced on each move, so it always describes the row
                    // under the pointer. Off-row positions get an empty tooltip.
                    _toolTip.SetToolTip(this, BuildTooltip(_orders[index]));
                }
                else
                {
                    _toolTip.SetToolTip(this, string.Empty);
                }
                base.OnMouseMove(e);
            }

            protected override void OnMouseLeave(EventArgs e)
            {
                _hoverIndex = -1;
                _toolTip.SetToolTip(this, string.Empty);
                Invalidate();
                base.OnMouseLeave(e);
            }

            protected override void OnMouseDown(MouseEventArgs e)
            {
                // Only the left button selects. A click below the last row hits -1 and keeps the
                // current selection.
                if (e.Button != MouseButtons.Left)
                {
                    return;
                }
                int index = HitTestRow(e.Y);
                if (index >= 0)
                {
                    SelectedIndex = index;
                }
                base.OnMouseDown(e);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                TelrevioTheme.PrepareGraphics(g);
                g.Clear(BackColor);

                SalonQueueColumnLayout layout = _layoutFor(Width);
                int scrollY = AutoScrollPosition.Y;
                int width = Width;

                // Rows lying entirely outside the client area are skipped. Example: with Height
                // 180 and scrollY -72, row 1 ends at 0 and row 7 starts at 180, so only rows 2 to
                // 6 are painted.
                for (int i = 0; i < _orders.Count; i++)
                {
                    int top = i * RowHeight + scrollY;
                    Rectangle rowRect = new Rectangle(0, top, width, RowHeight);
                    if (rowRect.Bottom <= 0 || rowRect.Top >= Height)
                    {
                        continue;
                    }
                    PaintRow(g, layout, _orders[i], rowRect, i == _selectedIndex, i == _hoverIndex);
                }
            }

            private void PaintRow(Graphics g, SalonQueueColumnLayout layout, SalonOrderInfo order, Rectangle rowRect, bool selected, bool hover)
            {
                // The graphics state is saved and then restored in finally, so the clip set for
                // this row does not leak into the next row.
                var state = g.Save();
                try
                {
                    g.SetClip(new Rectangle(0, 0, Width, Height));
                    // Urgency sets the background and accent bar unless the row is selected or
                    // hovered. The status badge uses it too.
                    SalonQueueUrgency urgency = SalonQueueHelper.GetUrgency(order, _isDelivery);
                    Color bgSolid;
                    if (selected)
                    {
                        bgSolid = Color.FromArgb(240, 253, 250);
                    }
                    else if (hover)
                    {
                        bgSolid = Color.FromArgb(255, 247, 220);
                    }
                    else
                    {
                        bgSolid = SalonQueueUrgencyTheme.RowBackground(urgency);
                    }

                    // Selected and hovered rows get a vertical gradient from bgSolid to a deeper
                    // tint of the same hue. Other rows get a flat fill.
                    if (selected || hover)
                    {
                        Color from = bgSolid;
                        Color to = selected ? Color.FromArgb(204, 251, 241) : Color.FromArgb(254, 243, 199);
                        using (LinearGradientBrush br = new LinearGradientBrush(rowRect, from, to, LinearGradientMode.Vertical))
                        {
                            g.FillRectangle(br, rowRect);
                        }
                    }
                    else
                    {
                        using (SolidBrush br = new SolidBrush(bgSolid))
                        {
                            g.FillRectangle(br, rowRect);
                        }
                    }

                    // Selection overrides the urgency colour of the 3-pixel bar along the left
                    // edge.
                    Color accent = selected
                        ? TelrevioTheme.BrandTeal
                        : SalonQueueUrgencyTheme.AccentBar(urgency);
                    using (SolidBrush bar = new SolidBrush(accent))
                    {
                        g.FillRectangle(bar, rowRect.X, rowRect.Y, 3, rowRect.Height);
                    }

                    // Outlines the top, bottom and right sides. The left side is already covered
                    // by the accent bar.
                    if (selected)
                    {
                        using (Pen ring = new Pen(Color.FromArgb(180, TelrevioTheme.BrandTeal), 1f))
                        {
                            int leftInset = rowRect.Left + 3;
                            g.DrawLine(ring, leftInset, rowRect.Top, rowRect.Right - 1, rowRect.Top);
                            g.DrawLine(ring, leftInset, rowRect.Bottom - 1, rowRect.Right - 1, rowRect.Bottom - 1);
                            g.DrawLine(ring, rowRect.Right - 1, rowRect.Top, rowRect.Right - 1, rowRect.Bottom - 1);
                        }
                    }

                    // A table number, when present, takes the place of the short order number.
                    string numberText = !string.IsNullOrEmpty(order.TableNumber)
                        ? order.TableNumber
                        : SalonQueueHelper.ShortOrderNumber(order.OrderNumber);
                    if (selected)
                    {
                        numberText = "▸ " + numberText;
                    }

                    int cellPad = SalonQueueColumnLayout.CellPadH;
                    DrawCell(g, numberText, layout.NumberX + cellPad, layout.NumberW - cellPad * 2, rowRect.Y,
                        TelrevioTheme.UiFont(8.5f, FontStyle.Bold), TelrevioTheme.TextPrimary, TextFormatFlags.Default);

                    PaintCustomerCell(g, order, layout.CustomerX, layout.CustomerW, rowRect.Y);
                    DrawCell(g, MoneyFormat.Pesos(order.Total), layout.MoneyX + cellPad, layout.MoneyW - cellPad * 2, rowRect.Y,
                        TelrevioTheme.UiFont(8.5f, FontStyle.Bold), TelrevioTheme.AccentMoney, TextFormatFlags.Right);
                    string elapsedText = SalonQueueHelper.FormatElapsedMinutes(SalonQueueHelper.GetElapsedMinutes(order));
                    DrawCell(g, elapsedText, layout.ElapsedX + cellPad, layout.ElapsedW - cellPad * 2, rowRect.Y,
                        TelrevioTheme.UiFont(8f, FontStyle.Regular), TelrevioTheme.TextMuted, TextFormatFlags.Right);
                    string statusLabel = SalonQueueHelper.GetStatusLabel(order, _isDelivery);
                    // The badge is the measured uppercase label plus 14, at least 52 and at most
                    // StatusW-4. Example: a 40-pixel label gives 54, but with StatusW 50 it
                    // becomes 46.
                    int badgeW = Math.Min(layout.StatusW - 4,
                        Math.Max(52, TextRenderer.MeasureText(statusLabel.ToUpperInvariant(), TelrevioTheme.UiFont(7f, FontStyle.Bold)).Width + 14));
                    // Centred vertically in the row: (36-18)/2 puts the badge 9 pixels below the
                    // row top.
                    Rectangle badgeRect = new Rectangle(layout.StatusX + 2, rowRect.Y + (RowHeight - 18) / 2, badgeW, 18);
                    PaintStatusBadge(g, order, _isDelivery, statusLabel, urgency, badgeRect);

                    PaintRowDividers(g, layout, rowRect);

                    using (Pen sep = new Pen(Color.FromArgb(100, TelrevioTheme.BorderInner)))
                    {
                        // The separator starts after the 3-pixel accent bar, so the bar stays
                        // unbroken between rows.
                        g.DrawLine(sep, rowRect.Left + 3, rowRect.Bottom - 1, rowRect.Right, rowRect.Bottom - 1);
                    }
                }
                finally
                {
                    g.Restore(state);
                }
            }

            private static void PaintRowDividers(Graphics g, SalonQueueColumnLayout layout, Rectangle rowRect)
            {
                using (Pen pen = new Pen(Color.FromArgb(80, TelrevioTheme.BorderInner)))
                {
                    int top = rowRect.Y + 2;
                    int h = rowRect.Height - 5;
                    g.DrawLine(pen, layout.DividerAfterNumber, top, layout.DividerAfterNumber, top + h);
                    g.DrawLine(pen, layout.DividerAfterCustomer, top, layout.DividerAfterCustomer, top + h);
                    g.DrawLine(pen, layout.DividerAfterMoney, top, layout.DividerAfterMoney, top + h);
                    g.DrawLine(pen, layout.DividerAfterElapsed, top, layout.DividerAfterElapsed, top + h);
                }
            }

            private static void DrawCell(Graphics g, string text, int x, int width, int rowY, Font font, Color color, TextFormatFlags align)
            {
                // Columns that are too narrow for their padding produce zero or negative widths
                // and are skipped.
                if (width <= 0)
                {
                    return;
                }
                Rectangle r = new Rectangle(x, rowY, width, RowHeight);
                TextRenderer.DrawText(g, text, font, r, color,
                    align | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
            }

            /// <summary>
            /// In delivery mode, a channel badge and a paid badge may be drawn before the name.
            /// Each badge moves the text start to its right edge plus 3, so the name gets whatever
            /// width is left.
            /// </summary>
            private void PaintCustomerCell(Graphics g, SalonOrderInfo order, int colX, int colW, int rowY)
            {
                int cellPad = SalonQueueColumnLayout.CellPadH;
                int textX = colX + cellPad;
                int textRight = colX + colW - cellPad;

                if (_isDelivery)
                {
                    string badgeLabel = SalonQueueHelper.GetDeliveryChannelBadge(order);
                    if (badgeLabel != null)
                    {
                        // Only the exact label "Salón" gets the salon colour set. Any other
                        // channel label uses the default badge colours.
                        bool isSalon = string.Equals(badgeLabel, "Salón", StringComparison.Ordinal);
                        textX = PaintMiniBadge(g, badgeLabel, textX, rowY, isSalon, false) + 3;
                    }

                    if (SalonQueueHelper.IsOrderPaid(order))
                    {
                        textX = PaintMiniBadge(g, "Pagado", textX, rowY, false, true) + 3;
                    }
                }

                // When the badges fill the column, the width clamps to 0 and DrawCell draws no
                // name.
                int textW = Math.Max(0, textRight - textX);
                DrawCell(g, order.CustomerName ?? "—", textX, textW, rowY,
                    TelrevioTheme.UiFont(8.5f, FontStyle.Bold), TelrevioTheme.TextPrimary, TextFormatFlags.Default);
            }

            /// <summary>
            /// Draws a small rounded badge sized to its text and returns its right edge, so callers
            /// can place the next item after it. The paid style takes precedence over the channel
            /// style.
            /// </summary>
            private static int PaintMiniBadge(Graphics g, string label, int x, int rowY, bool isSalonChannel, bool isPaid)
            {
                Font badgeFont = TelrevioTheme.UiFont(6.5f, FontStyle.Bold);
                int badgeW = TextRenderer.MeasureText(label, badgeFont).Width + 8;
                int badgeH = 14;
                // The 14-pixel badge is centred in the row: (36-14)/2 puts it 11 pixels below the
                // row top.
                Rectangle badgeRect = new Rectangle(x, rowY + (RowHeight - badgeH) / 2, badgeW, badgeH);
                Color fill;
                Color fore;
                Color border;
                if (isPaid)
                {
                    fill = Color.FromArgb(230, 209, 250, 229);
                    fore = Color.FromArgb(6, 95, 70);
                    border = Color.FromArgb(180, 167, 243, 208);
                }
                else if (isSalonChannel)
                {
                    fill = Color.FromArgb(245, 237, 233, 254);
                    fore = Color.FromArgb(91, 33, 182);
                    border = Color.FromArgb(200, 221, 214, 254);
                }
                else
                {
                    fill = Color.FromArgb(245, 224, 242, 254);
                    fore = Color.FromArgb(7, 89, 133);
                    border = Color.FromArgb(200, 186, 230, 253);
                }
                using (GraphicsPath path = TelrevioTheme.RoundedRect(badgeRect, 3))
                using (SolidBrush br = new SolidBrush(fill))
                using (Pen pen = new Pen(border, 1f))
                {
                    g.FillPath(br, path);
                    g.DrawPath(pen, path);
                }
                TextRenderer.DrawText(g, label, badgeFont, badgeRect, fore,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                return badgeRect.Right;
            }

            private static void PaintStatusBadge(Graphics g, SalonOrderInfo order, bool isDelivery, string label, SalonQueueUrgency urgency, Rectangle bounds)
            {
                // A status column narrower than 4 pixels yields a zero or negative width, so
                // nothing is drawn.
                if (bounds.Width <= 0)
                {
                    return;
                }
                Color baseColor;
                Color fore;
                Color border;
                SalonQueueStatusTheme.GetStatusBadgeColors(order, isDelivery, urgency, out baseColor, out fore, out border);
                string text = label.ToUpperInvariant();
                Font f = TelrevioTheme.UiFont(7f, FontStyle.Bold);
                // The gradient runs from a slightly lighter to a slightly darker shade of the
                // status colour.
                Color lighter = ControlPaint.Light(baseColor, 0.1f);
                Color darker = ControlPaint.Dark(baseColor, 0.05f);
                TelrevioTheme.PaintBadgeGradient(g, bounds, 5, lighter, darker, border, fore, text, f);
            }

            /// <summary>
            /// Builds one line per available detail: name, delivery address, phone, delivery fee,
            /// paid, channel, total and status. Address, fee, paid and channel lines appear only in
            /// delivery mode.
            /// </summary>
            private string BuildTooltip(SalonOrderInfo order)
            {
                if (order == null)
                {
                    return string.Empty;
                }
                string tooltip = order.CustomerName ?? "—";
                if (_isDelivery && !string.IsNullOrEmpty(order.DeliveryAddress))
                {
                    tooltip = tooltip + Environment.NewLine + order.DeliveryAddress;
                }
                if (!string.IsNullOrEmpty(order.CustomerPhone))
                {
                    tooltip = tooltip + Environment.NewLine + order.CustomerPhone;
                }
                if (_isDelivery && order.DeliveryFee > 0)
                {
                    tooltip = tooltip + Environment.NewLine + "Envío " + MoneyFormat.Pesos(order.DeliveryFee);
                }
                if (_isDelivery && SalonQueueHelper.IsOrderPaid(order))
                {
                    tooltip = tooltip + Environment.NewLine + "Pagado";
                }
                if (_isDelivery)
                {
                    string channelBadge = SalonQueueHelper.GetDeliveryChannelBadge(order);
                    if (channelBadge != null)
                    {
                        tooltip = tooltip + Environment.NewLine + channelBadge;
                    }
                }
                tooltip = tooltip + Environment.NewLine + MoneyFormat.Pesos(order.Total);
                tooltip = tooltip + Environment.NewLine + SalonQueueHelper.GetStatusLabel(order, _isDelivery);
                return tooltip;
            }

            private int HitTestRow(int y)
            {
                // AutoScrollPosition.Y is negative when scrolled, so negating it gives the content
                // offset. Example: scrolled 72 down, y=10 gives (10+72)/36 = row 2.
                int scrollY = -AutoScrollPosition.Y;
                int idx = (y + scrollY) / RowHeight;
                if (idx < 0 || idx >= _orders.Count)
                {
                    return -1;
                }
                return idx;
            }

            private void UpdateScrollExtents()
            {
                // The content height never drops below the panel height. Width 0 means no
                // horizontal scrolling.
                int contentHeight = Math.Max(Height, _orders.Count * RowHeight);
                AutoScrollMinSize = new Size(0, contentHeight);
            }

            /// <summary>
            /// Scrolls as little as needed: up to align the row's top, or down to align its bottom.
            /// Example: with a 180-pixel client and index 6, the row spans 216 to 252, so the view
            /// scrolls to 72.
            /// </summary>
            private void EnsureSelectedVisible()
            {
                if (_selectedIndex < 0 || _orders.Count == 0)
                {
                    return;
                }
                int rowTop = _selectedIndex * RowHeight;
                int rowBottom = rowTop + RowHeight;
                int viewTop = -AutoScrollPosition.Y;
                int viewBottom = viewTop + ClientSize.Height;
                if (rowTop < viewTop)
                {
                    // The setter takes positive content coordinates, while the getter reports
                    // negated ones.
                    AutoScrollPosition = new Point(0, rowTop);
                }
                else if (rowBottom > viewBottom)
                {
                    AutoScrollPosition = new Point(0, rowBottom - ClientSize.Height);
                }
            }

            private void RaiseSelectionChanged()
            {
                if (SelectionChanged != null)
                {
                    SelectionChanged(this, EventArgs.Empty);
                }
            }
        }
    }
}
