/*
 * Hosts the table tiles for one floor area and places each tile by the percentage position of its
 * centre, so the layout scales with the panel. BindArea drops tiles whose table left the area,
 * builds or refreshes the others, stores their positions from SalonFloorLayoutHelper, and then
 * calls RelayoutTiles to turn percentages into pixels. In edit mode, a left-button drag moves a
 * tile; on release, its centre is converted back to a clamped percentage and reported through
 * PositionChanged. Outside edit mode, a click raises TableClicked. A right-button release raises
 * TableContextMenu in either mode. SalonTableTileState decides a tile's kind, subtitle and amount
 * from the table and its open session.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Telrevio.Salon.Core.Models;

namespace WelveNor.Ui
{
    public sealed class SalonTablesCanvasPanel : Panel
    {
        private bool _editMode;
        private bool _dragging;
        private TableTileControl _dragTile;
        /// <summary>
        /// Screen coordinates of the cursor at mouse-down, the fixed reference for the drag delta.
        /// </summary>
        private Point _dragScreenStart;
        /// <summary>
        /// Tile location at mouse-down, to which the cursor delta is added on each move.
        /// </summary>
        private Point _dragLocStart;
        /// <summary>
        /// Tile centres in percent, keyed by table id; kept across resizes so RelayoutTiles can
        /// recompute the pixel locations.
        /// </summary>
        private readonly Dictionary<string, TableCanvasPosition> _positions = new Dictionary<string, TableCanvasPosition>();
        /// <summary>
        /// Maps each bound table id to its latest table, in step with the tiles that BindArea
        /// keeps.
        /// </summary>
        private readonly Dictionary<string, TableInfo> _tablesById = new Dictionary<string, TableInfo>();

        public SalonTablesCanvasPanel()
        {
            Dock = DockStyle.Fill;
            BackColor = TelrevioTheme.CanvasBg;
            DoubleBuffered = true;
            AutoScroll = false;
            Padding = new Padding(4);
        }

        public bool EditMode
        {
            get => _editMode;
            set
            {
                // Returning early on an unchanged value skips a needless repaint and cursor pass.
                if (_editMode == value)
                {
                    return;
                }

                _editMode = value;
                // Repaints the background, because OnPaintBackground draws it differently in edit
                // mode.
                Invalidate();
                foreach (Control child in Controls)
                {
                    if (child is TableTileControl tile)
                    {
                        tile.Cursor = _editMode ? Cursors.SizeAll : Cursors.Hand;
                    }
                }
            }
        }

        public event Action<TableInfo> TableClicked;
        public event Action<TableInfo, double, double> PositionChanged;
        public event Action<TableInfo> TableContextMenu;

        /// <summary>
        /// Works in this order: prune stale tiles, resolve positions, update or create the live
        /// tiles, then relayout. A null or empty area clears every control and both caches.
        /// </summary>
        public void BindArea(TableAreaInfo area, IDictionary<string, TableSessionInfo> sessions, string selectedTableId)
        {
            if (area == null || area.Tables == null || area.Tables.Count == 0)
            {
                // The dropped tiles are disposed, which also takes them out of Controls.
                while (Controls.Count > 0)
                    Controls[0].Dispose();
                _positions.Clear();
                _tablesById.Clear();
                return;
            }

            var activeTableIds = new HashSet<string>();
            for (var a = 0; a < area.Tables.Count; a++)
            {
                var table = area.Tables[a];
                if (table != null && !string.IsNullOrEmpty(table.Id))
                {
                    activeTableIds.Add(table.Id);
                }
            }

            // Walks backwards because RemoveAt shifts later indexes; tiles whose table left the
            // area are dropped and disposed, together with their cached position and table.
            for (var c = Controls.Count - 1; c >= 0; c--)
            {
                var control = Controls[c];
                var tile = control as TableTileControl;
                var tag = tile != null ? tile.Tag as TableInfo : null;
                // Also removes any control that isn't a tile carrying a TableInfo, because such a
                // control has a null tag.
                if (tag == null || !activeTableIds.Contains(tag.Id))
                {
                    Controls.RemoveAt(c);
                    control.Dispose();
                    if (tag != null)
                    {
                        _positions.Remove(tag.Id);
                        _tablesById.Remove(tag.Id);
                    }
                }
            }

            // Positions are resolved for the whole area at once, because the degenerate check and
            // the auto grid depend on all the tables together.
            var resolved = SalonFloorLayoutHelper.ResolveCanvasPositions(area.Tables);
            for (var i = 0; i < area.Tables.Count; i++)
            {
                var table = area.Tables[i];
                if (table == null || string.IsNullOrEmpty(table.Id))
                {
                    continue;
                }

                TableSessionInfo active;
                if (sessions != null)
                {
                    // TryGetValue leaves active null when the table has no session, so the tile is
                    // then styled from the table's own status.
                    sessions.TryGetValue(table.Id, out active);
                }
                else
                {
                    active = null;
                }

                // Matches a tile by the id in its Tag, so an existing tile is reused and keeps its
                // event handlers.
                var tile = FindTile(table.Id);
                if (tile == null)
                {
                    tile = BuildTile(table, active, selectedTableId);
                    Controls.Add(tile);
                }
                else
                {
                    // The tile tag and number are replaced with the fresh table's so later clicks
                    // and drags report current data and a renumbered table shows its new number.
                    tile.Tag = table;
                    tile.TableNumber = table.Number;
                    ApplyTileState(tile, table, active, selectedTableId);
                }

                _tablesById[table.Id] = table;
                TableCanvasPosition pos;
                // Falls back to the centre if the resolver returned no entry for this id.
                if (!resolved.TryGetValue(table.Id, out pos))
                {
                    pos = new TableCanvasPosition { X = 50, Y = 50 };
                }

                _positions[table.Id] = pos;
            }

            RelayoutTiles();
        }

        private TableTileControl FindTile(string tableId)
        {
            if (string.IsNullOrEmpty(tableId))
            {
                return null;
            }

            for (var i = 0; i < Controls.Count; i++)
            {
                if (!(Controls[i] is TableTileControl tile))
                {
                    continue;
                }

                if (tile.Tag is TableInfo info && info.Id == tableId)
                {
                    return tile;
                }
            }

            return null;
        }

        /// <summary>
        /// Two MouseUp handlers are attached: OnTileMouseUp ignores the right button, and the
        /// lambda handles only the right button. A context-menu release therefore never ends a
        /// drag. Both handlers read Tag at event time, so they see the table last set by BindArea.
        /// </summary>
        private TableTileControl BuildTile(TableInfo table, TableSessionInfo active, string selectedTableId)
        {
            var tile = new TableTileControl
            {
                TableNumber = table.Number,
                Tag = table,
                Display = TableTileDisplay.Plan
            };
            ApplyTileState(tile, table, active, selectedTableId);

            tile.MouseDown += OnTileMouseDown;
            tile.MouseMove += OnTileMouseMove;
            tile.MouseUp += OnTileMouseUp;
            tile.Click += OnTileClick;
            tile.MouseUp += (s, e) =>
            {
                if (e.Button == MouseButtons.Right && TableContextMenu != null)
                {
                    var info = ((TableTileControl)s).Tag as TableInfo;
                    if (info != null)
                    {
                        TableContextMenu(info);
                    }
                }
            };

            return tile;
        }

        private static void ApplyTileState(TableTileControl tile, TableInfo table, TableSessionInfo active, string selectedTableId)
        {
            SalonTableTileState.Apply(tile, table, active, selectedTableId);
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // Re-maps the stored percentages onto the new client size, so the tiles keep their
            // relative places.
            RelayoutTiles();
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // Draws the whole background here; base.OnPaintBackground isn't called, so the plain
            // BackColor fill doesn't paint over it.
            TelrevioTheme.PrepareGraphics(e.Graphics);
            TelrevioTheme.PaintCanvasBackground(e.Graphics, ClientRectangle, _editMode);
        }

        private void RelayoutTiles()
        {
            var w = ClientSize.Width;
            var h = ClientSize.Height;
            // Skipped while the panel has no area, for example during layout or when minimized.
            // The positions stay stored, and the next OnResize places the tiles.
            if (w <= 0 || h <= 0)
            {
                return;
            }

            for (var i = 0; i < Controls.Count; i++)
            {
                if (!(Controls[i] is TableTileControl tile))
                {
                    continue;
                }

                var info = tile.Tag as TableInfo;
                if (info == null)
                {
                    continue;
                }

                if (!_positions.TryGetValue(info.Id, out var pos))
                {
                    continue;
                }

                var center = PercentToPixel(pos.X, pos.Y, w, h);
                // Centres the tile on the point. Traced: on an 800x600 client, (25, 50) gives
                // (200, 300), and an 80x60 tile then sits at (160, 270).
                tile.Location = new Point(center.X - (tile.Width / 2), center.Y - (tile.Height / 2));
            }
        }

        private static Point PercentToPixel(double x, double y, int width, int height)
        {
            return new Point(
                (int)Math.Round(width * x / 100.0),
                (int)Math.Round(height * y / 100.0));
        }

        private TableCanvasPosition PixelCenterToPercent(int centerX, int centerY)
        {
            // A minimum of 1 prevents division by zero on a collapsed panel.
            var w = Math.Max(1, ClientSize.Width);
            var h = Math.Max(1, ClientSize.Height);
            return new TableCanvasPosition
            {
                X = SalonFloorLayoutHelper.ClampPercent(100.0 * centerX / w),
                Y = SalonFloorLayoutHelper.ClampPercent(100.0 * centerY / h)
            };
        }

        private void OnTileMouseDown(object sender, MouseEventArgs e)
        {
            if (!_editMode || e.Button != MouseButtons.Left)
            {
                return;
            }

            _dragTile = (TableTileControl)sender;
            // Screen coordinates are used because the tile moves under the cursor during the drag,
            // which would make e.Location drift.
            _dragScreenStart = Control.MousePosition;
            _dragLocStart = _dragTile.Location;
            _dragging = true;
            _dragTile.BringToFront();
            // Mouse capture keeps move and up events coming to this tile even when the cursor
            // leaves it.
            _dragTile.Capture = true;
        }

        private void OnTileMouseMove(object sender, MouseEventArgs e)
        {
            // Ignores moves from other tiles and moves made outside a drag.
            if (!_dragging || _dragTile == null || sender != _dragTile)
            {
                return;
            }

            var screen = Control.MousePosition;
            // New location = location at mouse-down + the cursor's movement on screen since then.
            _dragTile.Location = new Point(
                _dragLocStart.X + (screen.X - _dragScreenStart.X),
                _dragLocStart.Y + (screen.Y - _dragScreenStart.Y));
        }

        private void OnTileMouseUp(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right)
            {
                return;
            }

            if (!_dragging || _dragTile == null || sender != _dragTile)
            {
                return;
            }

            _dragging = false;
            _dragTile.Capture = false;

            var tile = _dragTile;
            var table = tile.Tag as TableInfo;
            if (table == null)
            {
                return;
            }

            // Only the tile's pixel centre is converted back, matching how RelayoutTiles positions
            // tiles by their centre.
            var cx = tile.Left + (tile.Width / 2);
            var cy = tile.Top + (tile.Height / 2);
            var pos = PixelCenterToPercent(cx, cy);
            // The cached percentage is updated before the event is raised, so a later resize keeps
            // the dropped spot even if no new BindArea follows.
            _positions[table.Id] = pos;

            if (PositionChanged != null)
            {
                PositionChanged(table, pos.X, pos.Y);
            }
        }

        private void OnTileClick(object sender, EventArgs e)
        {
            // Clicks are ignored in edit mode, so finishing a drag doesn't also open the table.
            if (_editMode || _dragging)
            {
                return;
            }

            var table = ((TableTileControl)sender).Tag as TableInfo;
            if (table != null && TableClicked != null)
            {
                TableClicked(table);
            }
        }
    }

    internal static class SalonTableTileState
    {
        /// <summary>
        /// Precedence runs: open session (Busy, with total), then cleaning, then available, then
        /// stale occupied ("SIN CUENTA"), then any other status, localized. Subtitle and AmountLine
        /// are reset first because tiles are reused between binds.
        /// </summary>
        public static void Apply(TableTileControl tile, TableInfo table, TableSessionInfo active, string selectedTableId)
        {
            if (tile == null || table == null)
            {
                return;
            }

            // Only one tile can be selected, namely the one whose id equals selectedTableId. A
            // null selection matches no table with an id.
            tile.IsSelected = table.Id == selectedTableId;
            tile.Subtitle = null;
            tile.AmountLine = null;
            tile.TooltipHint = SalonTablesFloorPanel.BuildTableTooltip(table, active);

            if (active != null)
            {
                tile.AmountLine = MoneyFormat.Pesos(active.Total);
                tile.Kind = TableTileKind.Busy;
                return;
            }

            if (table.IsCleaning)
            {
                tile.Kind = TableTileKind.Cleaning;
                return;
            }

            if (table.IsAvailable)
            {
                tile.Kind = TableTileKind.Free;
                return;
            }

            if (IsOccupiedWithoutSession(table.Status))
            {
                tile.Kind = TableTileKind.Unavailable;
                tile.Subtitle = "SIN CUENTA";
                return;
            }

            tile.Kind = TableTileKind.Unavailable;
            tile.Subtitle = LocalizeTableStatus(table.Status);
        }

        public static bool IsOccupiedWithoutSession(string status)
        {
            return Telrevio.Salon.Core.SalonTableStatusReconcile.IsStaleOccupied(status);
        }

        public static string LocalizeTableStatus(string status)
        {
            // An empty status and "UNAVAILABLE" both map to "NO DISP.".
            if (string.IsNullOrEmpty(status))
            {
                return "NO DISP.";
            }

            if (string.Equals(status, "OCCUPIED", StringComparison.OrdinalIgnoreCase))
            {
                return "OCUPADA";
            }

            if (string.Equals(status, "RESERVED", StringComparison.OrdinalIgnoreCase))
            {
                return "RESERVADA";
            }

            if (string.Equals(status, "UNAVAILABLE", StringComparison.OrdinalIgnoreCase))
            {
                return "NO DISP.";
            }

            // Matching is case-insensitive. An unknown status is shown upper-cased as it is, for
            // example "blocked" becomes "BLOCKED".
            return status.ToUpperInvariant();
        }

    }
}
