/*
 * Two panels for the item modal. SalonVirtualDishPanel lays dishes out in a fixed-pitch grid but
 * keeps tile controls only for the rows in view plus a buffer, keyed by dish index. SetDishes
 * stores the list and the sizes, UpdateLayoutMetrics sets the column count and scroll area, and
 * SyncVisibleTiles creates, rebinds and disposes tiles as the view moves. SalonMenuBodyPanel puts
 * a category list in a narrow left column and the dish grid beside it, with a divider between
 * them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Telrevio.Salon.Core.Api;
using Telrevio.Salon.Core.Models;

namespace WelveNor.Ui
{
    /// <summary>
    /// Grilla virtualizada: solo mantiene tiles visibles + buffer.
    /// </summary>
    public sealed class SalonVirtualDishPanel : Panel
    {
        /// <summary>
        /// Extra rows kept above and below the view, so a small scroll finds the tiles already
        /// built.
        /// </summary>
        private const int BufferRows = 2;

        /// <summary>
        /// Live tiles keyed by their index into _dishes. A key here means its tile is in Controls,
        /// and RemoveTile keeps the two in step.
        /// </summary>
        private readonly Dictionary<int, TelrevioDishTile> _tilesByIndex = new Dictionary<int, TelrevioDishTile>();
        private IList<MenuDishInfo> _dishes = new List<MenuDishInfo>();
        private Label _emptyLabel;
        private string _emptyMessage = "Sin platos disponibles en salón";
        private string _emptyHint = string.Empty;
        private int _tileWidth = 96;
        private int _tileHeight;
        private int _columns = 1;
        private int _outerWidth = 104;
        private int _outerHeight = 120;
        /// <summary>
        /// Kept so that tiles built later by scrolling get the same focus look that
        /// ApplyFocusVisual gave the live ones.
        /// </summary>
        private int _focusedIndex;
        private int _focusQuantity = 1;
        private bool _loadPhotos;
        private string _serverBaseUrl = string.Empty;
        /// <summary>
        /// Set while a queued sync is pending, so a burst of Resize events queues only one.
        /// </summary>
        private bool _syncScheduled;

        public SalonVirtualDishPanel()
        {
            AutoScroll = true;
            BackColor = TelrevioTheme.BgSurface;
            Padding = new Padding(4, 2, 2, 2);
            // Resize defers its work to ScheduleSync, while a user scroll rebuilds tiles at once.
            Resize += (s, e) => ScheduleSync();
            Scroll += (s, e) => SyncVisibleTiles();
        }

        public event Action<MenuDishInfo> DishClicked;

        public int DishCount => _dishes?.Count ?? 0;

        public int ColumnCount => Math.Max(1, _columns);

        public void Clear()
        {
            _dishes = new List<MenuDishInfo>();
            RemoveAllTiles();
            HideEmptyLabel();
            AutoScrollMinSize = Size.Empty;
        }

        public void SetEmptyMessage(string message, string hint = null)
        {
            _emptyMessage = string.IsNullOrEmpty(message) ? "Sin platos disponibles en salón" : message;
            _emptyHint = hint ?? string.Empty;
            // Showing the message drops the dish list and every tile, leaving the label as the
            // only content.
            _dishes = new List<MenuDishInfo>();
            RemoveAllTiles();
            ShowEmptyLabel();
            AutoScrollMinSize = Size.Empty;
        }

        public void SetDishes(IList<MenuDishInfo> dishes, int tileWidth, bool loadPhotos, string serverBaseUrl)
        {
            _dishes = dishes ?? new List<MenuDishInfo>();
            // Tile width is at least 96, and the height comes from the tile's own rule.
            _tileWidth = Math.Max(96, tileWidth);
            _tileHeight = TelrevioDishTile.ComputeTileHeight(_tileWidth);
            // Each grid cell is the tile plus 8 pixels, which leaves a gap between neighbours;
            // these outer sizes are the grid pitch.
            _outerWidth = _tileWidth + 8;
            _outerHeight = _tileHeight + 8;
            _loadPhotos = loadPhotos;
            _serverBaseUrl = serverBaseUrl ?? string.Empty;
            HideEmptyLabel();
            // Old tiles go before the metrics change, because BindTile never resizes a reused tile
            // and the indices now point into a new list.
            RemoveAllTiles();
            UpdateLayoutMetrics();
            SyncVisibleTiles();
        }

        public void ApplyFocusVisual(int focusedIndex, int quantity)
        {
            _focusedIndex = focusedIndex;
            // A quantity below 1 is shown as 1. Only the focused tile shows the quantity, and
            // every other tile is reset to 1.
            _focusQuantity = Math.Max(1, quantity);
            foreach (var kv in _tilesByIndex)
            {
                var isFocus = kv.Key == _focusedIndex;
                kv.Value.IsFocused = isFocus;
                kv.Value.Quantity = isFocus ? _focusQuantity : 1;
            }
            // An index outside the list, such as -1, leaves the scroll where it is.
            ScrollToIndex(_focusedIndex);
        }

        public void ScrollToIndex(int index)
        {
            if (index < 0 || _dishes == null || index >= _dishes.Count) return;
            var loc = GetTileLocation(index);
            var viewTop = ScrollOffsetY;
            var viewBottom = viewTop + ClientSize.Height;
            var tileTop = loc.Y;
            var tileBottom = loc.Y + _outerHeight;
            // Scrolls only as far as needed, plus a 4-pixel margin. With a 128-pixel row pitch, a
            // 300-pixel view at offset 0 and 3 columns, index 6 sits in row 2 with top 258 and
            // bottom 386, so the offset becomes 386-300+4=90.
            if (tileTop < viewTop)
            {
                SetScrollOffsetY(tileTop - 4);
            }
            else if (tileBottom > viewBottom)
            {
                SetScrollOffsetY(tileBottom - ClientSize.Height + 4);
            }
        }

        /// <summary>
        /// AutoScrollPosition reads back negative when the panel is scrolled, so it is negated to
        /// give an offset of 0 or more.
        /// </summary>
        private int ScrollOffsetY => -AutoScrollPosition.Y;

        private void SetScrollOffsetY(int y)
        {
            // Offsets below 0 are clamped, for example tileTop-4 for the first row gives 2-4=-2.
            if (y < 0) y = 0;
            AutoScrollPosition = new Point(AutoScrollPosition.X, y);
            // Scrolling from code raises no Scroll event, so the tiles of the new view are built
            // here.
            SyncVisibleTiles();
        }

        private void ScheduleSync()
        {
            if (_syncScheduled || IsDisposed) return;
            // BeginInvoke needs a window handle, so without one the layout runs inline.
            if (!IsHandleCreated)
            {
                UpdateLayoutMetrics();
                SyncVisibleTiles();
                return;
            }
            _syncScheduled = true;
            BeginInvoke(new Action(() =>
            {
                _syncScheduled = false;
                // The panel may be disposed before the queued call runs.
                if (IsDisposed) return;
                UpdateLayoutMetrics();
                SyncVisibleTiles();
            }));
        }

        private void UpdateLayoutMetrics()
        {
            // The usable width is at least one cell, so there is at least one column. A 500-pixel
            // client minus 6 pixels of padding gives 494, and 494/104 gives 4 columns.
            var inner = Math.Max(_outerWidth, ClientSize.Width - Padding.Horizontal);
            _columns = Math.Max(1, inner / _outerWidth);
            if (_dishes == null || _dishes.Count == 0)
            {
                AutoScrollMinSize = Size.Empty;
                return;
            }
            // Ceiling division: 10 dishes in 4 columns take 3 rows.
            var rows = (_dishes.Count + _columns - 1) / _columns;
            var totalW = Padding.Horizontal + _columns * _outerWidth;
            var totalH = Padding.Vertical + rows * _outerHeight;
            // The scroll area is never smaller than the client, so scrollbars appear only when the
            // grid is larger.
            AutoScrollMinSize = new Size(Math.Max(ClientSize.Width, totalW), Math.Max(ClientSize.Height, totalH));
        }

        private void SyncVisibleTiles()
        {
            // Tiles are left as they are when there are no dishes; each path in this class that
            // empties the list also removes the tiles.
            if (_dishes == null || _dishes.Count == 0) return;
            UpdateLayoutMetrics();
            var rows = (_dishes.Count + _columns - 1) / _columns;
            var rowH = _outerHeight;
            var viewTop = ScrollOffsetY;
            var viewBottom = viewTop + ClientSize.Height;
            // Rows touching the view, widened by BufferRows. At offset 300 with a 300-pixel view
            // and a 128-pixel pitch, this gives 300/128-2=0 up to (600+127)/128+2=7, clamped to
            // the last row.
            var firstRow = Math.Max(0, viewTop / rowH - BufferRows);
            var lastRow = Math.Min(rows - 1, (viewBottom + rowH - 1) / rowH + BufferRows);
            var firstIndex = firstRow * _columns;
            var lastIndex = Math.Min(_dishes.Count - 1, (lastRow + 1) * _columns - 1);
            var keep = new HashSet<int>();
            for (var i = firstIndex; i <= lastIndex; i++)
                keep.Add(i);
            // Tiles outside the range are disposed first. ToList copies the keys because
            // RemoveTile changes the dictionary.
            foreach (var idx in _tilesByIndex.Keys.Where(i => !keep.Contains(i)).ToList())
                RemoveTile(idx);
            for (var i = firstIndex; i <= lastIndex; i++)
                EnsureTile(i);
        }

        private void EnsureTile(int index)
        {
            TelrevioDishTile tile;
            if (!_tilesByIndex.TryGetValue(index, out tile))
            {
                tile = CreateTile(index);
                _tilesByIndex[index] = tile;
                Controls.Add(tile);
            }
            else
            {
                // Existing tiles are rebound as well, so a tile always shows the dish now at its
                // index and the current focus state.
                BindTile(tile, index);
            }
            // GetTileLocation is a content position; a child of a scrolled panel sits in view
            // coordinates, moved up and left by the scroll offset, as DisplayRectangle is.
            var loc = GetTileLocation(index);
            tile.Location = new Point(loc.X - Padding.Left + DisplayRectangle.X, loc.Y - Padding.Top + DisplayRectangle.Y);
            tile.BringToFront();
        }

        private TelrevioDishTile CreateTile(int index)
        {
            var tile = new TelrevioDishTile
            {
                Size = new Size(_tileWidth, _tileHeight),
                Margin = new Padding(4)
            };
            BindTile(tile, index);
            // The handler reads Tag when the click happens, so it follows whatever dish BindTile
            // last set.
            tile.Click += (s, e) =>
            {
                var d = tile.Tag as MenuDishInfo;
                if (d != null && DishClicked != null)
                    DishClicked(d);
            };
            return tile;
        }

        private void BindTile(TelrevioDishTile tile, int index)
        {
            // Callers pass only indices from the synced range, which is clamped to Count-1.
            var dish = _dishes[index];
            tile.Tag = dish;
            tile.DishName = dish.Name;
            tile.PriceLine = MoneyFormat.Pesos(dish.UnitPrice);
            var isFocus = index == _focusedIndex;
            tile.IsFocused = isFocus;
            tile.Quantity = isFocus ? _focusQuantity : 1;
            // Without photos the URL is cleared, so a rebound tile never keeps a URL from an
            // earlier binding.
            if (_loadPhotos)
                tile.ImageUrl = MenuImageUrlHelper.Resolve(dish.Image, _serverBaseUrl);
            else
                tile.ImageUrl = null;
        }

        private Point GetTileLocation(int index)
        {
            // Row-major placement in content coordinates. With 4 columns, index 6 is column 2 and
            // row 1, at x=4+2*104=212 and y=2+outer height.
            var col = index % _columns;
            var row = index / _columns;
            var x = Padding.Left + col * _outerWidth;
            var y = Padding.Top + row * _outerHeight;
            return new Point(x, y);
        }

        private void RemoveTile(int index)
        {
            TelrevioDishTile tile;
            if (!_tilesByIndex.TryGetValue(index, out tile)) return;
            _tilesByIndex.Remove(index);
            Controls.Remove(tile);
            // A removed tile is disposed, not kept for reuse.
            tile.Dispose();
        }

        private void RemoveAllTiles()
        {
            foreach (var idx in _tilesByIndex.Keys.ToList()) RemoveTile(idx);
        }

        private void ShowEmptyLabel()
        {
            // The label is made once and reused; Dock Fill makes it cover the panel.
            if (_emptyLabel == null)
            {
                _emptyLabel = new Label
                {
                    AutoSize = false,
                    Dock = DockStyle.Fill,
                    TextAlign = ContentAlignment.MiddleCenter,
                    ForeColor = TelrevioTheme.TextMuted,
                    Font = TelrevioTheme.UiFont(9f, FontStyle.Regular)
                };
            }
            // A hint, when one is given, goes on a second line.
            _emptyLabel.Text = string.IsNullOrEmpty(_emptyHint)
                ? _emptyMessage
                : _emptyMessage + "\n" + _emptyHint;
            if (!Controls.Contains(_emptyLabel)) Controls.Add(_emptyLabel);
            _emptyLabel.BringToFront();
        }

        private void HideEmptyLabel()
        {
            if (_emptyLabel != null && Controls.Contains(_emptyLabel))
                Controls.Remove(_emptyLabel);
        }
    }

    /// <summary>
    /// Cuerpo del modal de ítems: categorías + grilla virtual.
    /// </summary>
    public sealed class SalonMenuBodyPanel : Panel
    {
        private readonly TableLayoutPanel _grid;

        public SalonMenuBodyPanel()
        {
            Dock = DockStyle.Fill;
            BackColor = TelrevioTheme.BgSurface;
            Padding = Padding.Empty;

            _grid = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Margin = Padding.Empty,
                Padding = Padding.Empty,
                BackColor = BackColor
            };
            // The first column holds the categories and the dish grid takes the rest.
            // ApplyColumnWidth later changes the first column on each resize.
            _grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 72));
            _grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            _grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            Categories = new TelrevioCategoryList { Dock = DockStyle.Fill, Margin = Padding.Empty };
            // The one-pixel left margin leaves the grid's surface bare where the divider is drawn.
            Dishes = new SalonVirtualDishPanel { Dock = DockStyle.Fill, Margin = new Padding(1, 0, 0, 0) };
            _grid.Controls.Add(Categories, 0, 0);
            _grid.Controls.Add(Dishes, 1, 0);
            Controls.Add(_grid);

            _grid.Paint += PaintDivider;
            Resize += (s, e) => ApplyColumnWidth();
        }

        public TelrevioCategoryList Categories { get; private set; }
        public SalonVirtualDishPanel Dishes { get; private set; }

        private void PaintDivider(object sender, PaintEventArgs e)
        {
            int x = CategoryColumnWidth;
            // The divider follows the first column's width, and it is not drawn when that width
            // leaves no room inside the panel.
            if (x <= 0 || x >= Width - 2) return;
            using (var pen = new Pen(TelrevioTheme.BorderInner))
                e.Graphics.DrawLine(pen, x, 0, x, Height);
        }

        public int CategoryColumnWidth
        {
            get
            {
                // 76 is a fallback used when no column style exists; otherwise the width
                // ApplyColumnWidth last set is returned.
                if (_grid.ColumnStyles.Count == 0) return 76;
                return (int)_grid.ColumnStyles[0].Width;
            }
        }

        public int ComputeTileWidth()
        {
            // El alto se deriva con TelrevioDishTile.ComputeTileHeight.
            return 96;
        }

        private void ApplyColumnWidth()
        {
            if (_grid.ColumnStyles.Count == 0) return;
            var w = ClientSize.Width;
            // The category column depends on the panel width: under 200 pixels it is 56, under 260
            // it is 72, and otherwise 84. A 240-pixel panel gives 72.
            var cat = 84;
            if (w < 200) cat = 56;
            else if (w < 260) cat = 72;
            _grid.ColumnStyles[0].Width = cat;
        }
    }
}
