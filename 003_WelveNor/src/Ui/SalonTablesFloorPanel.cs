/*
 * Shows one zone's tables at a time, either on a free-form plan canvas or in a sorted grid, under
 * a toolbar for picking the zone, switching the view and turning on edit mode. Data arrives only
 * through SetData, which compares a fingerprint of areas and sessions and skips a full re-render
 * when nothing changed. Create, rename, delete and arrange actions call TablesApi directly and
 * then raise DataChanged through a 350 ms restartable timer, so a burst of edits gives one
 * notification. Table drags on the canvas are buffered per table and sent in one bulk call once
 * 450 ms pass with no further moves. The buffer is also flushed when edit mode is turned off,
 * before an auto-arrange and before a zone is deleted. Clicking a table outside edit mode raises
 * TableSelected.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Telrevio.Salon.Core.Api;
using Telrevio.Salon.Core.Models;
using WelveNor.Forms;

namespace WelveNor.Ui
{
    /// <summary>
    /// Toolbar + vista grilla o plano visual + edición de mesas.
    /// </summary>
    public sealed class SalonTablesFloorPanel : Panel
    {
        /// <summary>
        /// Every create, update, delete and position save goes through this synchronously, from UI
        /// event handlers and timer ticks; the constructor rejects null.
        /// </summary>
        private readonly TablesApi _tablesApi;
        /// <summary>
        /// Used as the parent of every dialog and message box; it is not checked for null.
        /// </summary>
        private readonly Form _owner;
        /// <summary>
        /// Replaced on each SetData whose fingerprint differs; null input is stored as an empty
        /// list, so later reads need no null check on the list itself.
        /// </summary>
        private IList<TableAreaInfo> _areas = new List<TableAreaInfo>();
        /// <summary>
        /// Open sessions keyed by table id; a table with no entry is treated as having no active
        /// session when tiles and tooltips are built.
        /// </summary>
        private IDictionary<string, TableSessionInfo> _sessions = new Dictionary<string, TableSessionInfo>();

        private readonly ComboBox _areaPicker;
        private readonly TelrevioSegmentStrip _viewStrip;
        private readonly TelrevioButton _editBtn;
        private readonly FlowLayoutPanel _editTools;
        private readonly TelrevioButton _autoBtn;
        private readonly TelrevioButton _addTableBtn;
        private readonly TelrevioButton _areaBtn;
        private readonly SalonTablesGridPanel _grid;
        private readonly SalonTablesCanvasPanel _canvas;
        private readonly Label _emptyLabel;
        private readonly ToolTip _tableToolTip;
        /// <summary>
        /// Compared case-insensitively in SetData and handed to the canvas and tile styling to mark
        /// the selected table.
        /// </summary>
        private string _selectedTableId;
        private bool _editMode;
        private SalonTablesView _view = SalonTablesView.Plan;
        /// <summary>
        /// Keyed by table id, so several drags of one table between saves collapse into a single
        /// update with the latest coordinates.
        /// </summary>
        private readonly Dictionary<string, TablePositionUpdate> _pendingPositions = new Dictionary<string, TablePositionUpdate>();
        /// <summary>
        /// One-shot debounce: every canvas move restarts it, and its tick stops it before flushing.
        /// </summary>
        private readonly Timer _savePositionsTimer;
        private readonly Timer _reloadTimer;
        /// <summary>
        /// Set only while FlushPendingPositions runs, so a flush that starts during another one
        /// returns at once.
        /// </summary>
        private bool _savingPositions;
        /// <summary>
        /// Fingerprint of the last areas and sessions that were fully rendered; SetData compares it
        /// ordinally to decide between a full re-render and a selection-only refresh.
        /// </summary>
        private string _lastFloorFingerprint = string.Empty;

        public event Action<TableInfo> TableSelected;
        public event EventHandler DataChanged;

        public bool EditMode { get { return _editMode; } }

        public SalonTablesFloorPanel(TablesApi tablesApi, Form owner)
        {
            if (tablesApi == null)
                throw new ArgumentNullException("tablesApi");

            _tablesApi = tablesApi;
            _owner = owner;

            Dock = DockStyle.Fill;
            BackColor = TelrevioTheme.CanvasBg;

            var toolbar = new Panel
            {
                Dock = DockStyle.Top,
                Height = 58,
                BackColor = TelrevioTheme.BrandAmberSoft,
                Padding = new Padding(8, 4, 8, 4),
            };
            toolbar.Paint += delegate(object s, PaintEventArgs pe)
                { TelrevioTheme.PaintPanelHead(pe.Graphics, ((Panel)s).ClientRectangle); };

            var zoneLbl = new Label
            {
                Text = "ZONA",
                AutoSize = true,
                Font = TelrevioTheme.UiFont(7f, FontStyle.Bold),
                ForeColor = TelrevioTheme.TextMuted,
                Margin = new Padding(0, 6, 4, 0),
            };

            var wrap = new TelrevioStyledCombo { Width = 148, Height = 30, Margin = new Padding(0, 1, 8, 0) };
            _areaPicker = wrap.Inner;
            _areaPicker.DropDownStyle = ComboBoxStyle.DropDownList;
            _areaPicker.Font = TelrevioTheme.UiFont(9f, FontStyle.Bold);
            // A zone change, whether from the user or from BindAreaPicker assigning SelectedIndex,
            // re-renders the active view for the new zone.
            _areaPicker.SelectedIndexChanged += delegate { RenderActiveView(); };

            _viewStrip = new TelrevioSegmentStrip
            {
                Width = 132,
                Height = 28,
                Margin = new Padding(0, 2, 6, 0),
                BackColor = TelrevioTheme.BrandAmberSoft,
            };
            // Segment 0 is "Plano" and segment 1 is "Grilla"; this mapping is also used by
            // SyncViewToggleButtons and matches the initial Plan view.
            _viewStrip.Configure(new[] { "Plano", "Grilla" }, new[] { TelrevioTheme.BrandTeal, TelrevioTheme.BrandTeal }, 0);
            _viewStrip.SelectionChanged += delegate { SetView(_viewStrip.SelectedIndex == 0 ? SalonTablesView.Plan : SalonTablesView.Grid); };

            _editBtn = new TelrevioButton("Editar", TelrevioButtonVariant.Ghost)
            {
                Width = 72, Height = 28,
                Font = TelrevioTheme.UiFont(8f, FontStyle.Bold),
                Margin = new Padding(0, 2, 4, 0),
            };
            _editBtn.Click += delegate { ToggleEditMode(); };

            // Holds the arrange, add-table and zone buttons; it is shown only while edit mode is
            // on.
            _editTools = new FlowLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = false,
                BackColor = Color.Transparent,
                Visible = false,
                Margin = new Padding(8, 0, 0, 0),
            };

            _autoBtn = MakeToolButton("Ordenar", 72, TelrevioButtonVariant.Secondary);
            _autoBtn.Click += delegate { AutoArrangeCurrentArea(); };
            _addTableBtn = MakeToolButton("+ Mesa", 68, TelrevioButtonVariant.Primary);
            _addTableBtn.Click += delegate { AddTableToCurrentArea(); };
            _areaBtn = MakeToolButton("Zona ▾", 64, TelrevioButtonVariant.Ghost);
            _areaBtn.Click += delegate { ShowAreaMenu(); };
            _editTools.Controls.Add(_autoBtn);
            _editTools.Controls.Add(_addTableBtn);
            _editTools.Controls.Add(_areaBtn);

            var row = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                WrapContents = false,
                AutoScroll = false,
                BackColor = Color.Transparent,
                Padding = new Padding(0),
            };
            row.Controls.Add(zoneLbl);
            row.Controls.Add(wrap);
            row.Controls.Add(_viewStrip);
            row.Controls.Add(_editBtn);
            row.Controls.Add(_editTools);

            var legend = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 22,
                WrapContents = false,
                AutoSize = false,
                BackColor = Color.Transparent,
                Padding = new Padding(0, 2, 0, 0),
            };
            // Static legend chips; they are drawn from theme colors and do not change with the
            // data.
            legend.Controls.Add(new LegendChip("Libre", Color.FromArgb(236, 253, 245), TelrevioTheme.TableFreeBorder, true));
            legend.Controls.Add(new LegendChip("Cuenta", Color.FromArgb(255, 247, 237), TelrevioTheme.TableBusyBorder, true));
            legend.Controls.Add(new LegendChip("Limpieza", TelrevioTheme.TableCleaning, TelrevioTheme.TableCleaningBorder, true));
            legend.Controls.Add(new LegendChip("Bloq.", TelrevioTheme.TableDisabled, Color.FromArgb(168, 162, 158), true));

            toolbar.Controls.Add(legend);
            toolbar.Controls.Add(row);

            // Starts hidden; RenderActiveView decides which of grid, canvas or empty label is
            // visible.
            _grid = new SalonTablesGridPanel { Visible = false };

            _canvas = new SalonTablesCanvasPanel();

            _tableToolTip = new ToolTip
            {
                AutoPopDelay = 8000,
                InitialDelay = 400,
                ReshowDelay = 200,
            };

            // Canvas clicks, drags and right-clicks go to the same selection, position buffer and
            // context menu that the grid tiles use.
            _canvas.TableClicked += delegate(TableInfo t) { RaiseTableSelected(t); };
            _canvas.PositionChanged += OnCanvasPositionChanged;
            _canvas.TableContextMenu += ShowTableContextMenu;

            _emptyLabel = new Label
            {
                Text = "Sin mesas en esta zona",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = TelrevioTheme.UiFont(10f, FontStyle.Regular),
                ForeColor = TelrevioTheme.TextMuted,
                Visible = false,
            };

            // The empty label, the grid and the canvas all fill the same area; RenderActiveView
            // keeps at most one of them visible.
            Controls.Add(_emptyLabel);
            Controls.Add(_grid);
            Controls.Add(_canvas);
            Controls.Add(toolbar);

            // A WinForms Timer ticks on the UI thread, so the flush and the API call below run
            // there.
            _savePositionsTimer = new Timer { Interval = 450 };
            _savePositionsTimer.Tick += delegate
            {
                _savePositionsTimer.Stop();
                FlushPendingPositions();
            };

            // Restarted by each ScheduleDataChanged; the tick stops itself, so DataChanged fires
            // once, 350 ms after the last edit.
            _reloadTimer = new Timer { Interval = 350 };
            _reloadTimer.Tick += delegate
            {
                _reloadTimer.Stop();
                if (DataChanged != null)
                    DataChanged(this, EventArgs.Empty);
            };
        }

        /// <summary>
        /// A matching fingerprint means the floor data is unchanged; only a new selection is then
        /// applied, without rebuilding the picker or the views. The fingerprint is computed from
        /// the raw arguments, before null is replaced with empty collections.
        /// </summary>
        public void SetData(IList<TableAreaInfo> areas, IDictionary<string, TableSessionInfo> sessions, string selectedTableId)
        {
            var newFingerprint = SalonViewFingerprint.ComputeFloor(areas, sessions);
            // Case-insensitive: "t1" and "T1" count as the same selection, so nothing is redrawn
            // for them.
            var selectionChanged = !string.Equals(
                selectedTableId,
                _selectedTableId,
                StringComparison.OrdinalIgnoreCase);

            if (string.Equals(newFingerprint, _lastFloorFingerprint, StringComparison.Ordinal))
            {
                if (selectionChanged)
                {
                    _selectedTableId = selectedTableId;
                    UpdateSelectionOnActiveView();
                }
                return;
            }

            // Stored before rendering, so a later call with the same data takes the early return.
            _lastFloorFingerprint = newFingerprint;
            SuspendLayout();
            try
            {
                _areas = areas ?? new List<TableAreaInfo>();
                _sessions = sessions ?? new Dictionary<string, TableSessionInfo>();
                _selectedTableId = selectedTableId;

                // The picker is rebuilt first because RenderActiveView takes the current zone from
                // the picker's selected item.
                BindAreaPicker();
                SyncViewToggleButtons();
                RenderActiveView();
            }
            finally
            {
                // Passing true lays out at once the controls added or hidden while layout was
                // suspended.
                ResumeLayout(true);
            }
        }

        /// <summary>
        /// Grid tiles are only restyled in place; the plan view has no such path, so the canvas is
        /// rebound for the zone with the new selection.
        /// </summary>
        private void UpdateSelectionOnActiveView()
        {
            var area = GetCurrentArea();
            if (area == null || area.Tables == null)
                return;

            if (_view == SalonTablesView.Grid)
            {
                foreach (Control c in _grid.Controls)
                {
                    var tile = c as TableTileControl;
                    var table = tile != null ? tile.Tag as TableInfo : null;
                    if (tile == null || table == null)
                        continue;
                    TableSessionInfo active;
                    _sessions.TryGetValue(table.Id, out active);
                    ApplyGridTileState(tile, table, active);
                }
            }
            else
            {
                _canvas.BindArea(area, _sessions, _selectedTableId);
                SyncCanvasTooltips();
            }
        }

        /// <summary>
        /// Rebuilds the zone list and keeps the previously shown zone when it still exists;
        /// otherwise the first item is chosen.
        /// </summary>
        private void BindAreaPicker()
        {
            // Read before Clear, which drops the selection.
            var previousId = GetSelectedAreaId();
            _areaPicker.Items.Clear();

            // Real zones keep their incoming order; the "no-area" bucket is appended last, and
            // only when it holds at least one table. Example: zones Salón, Terraza and a no-area
            // bucket with 2 tables give Salón, Terraza, no-area; with 0 tables in the bucket it is
            // left out.
            foreach (var a in _areas.Where(x => x != null && x.Id != "no-area"))
                _areaPicker.Items.Add(a);

            var noArea = _areas.FirstOrDefault(x => x != null && x.Id == "no-area");
            if (noArea != null && noArea.Tables != null && noArea.Tables.Count > 0)
                _areaPicker.Items.Add(noArea);

            // With nothing added the picker stays empty, GetCurrentArea returns null and
            // RenderActiveView shows the empty label.
            if (_areaPicker.Items.Count == 0)
                return;

            // The id match is ordinal; if the previous id is gone or was null, index 0 is used.
            int index = 0;
            for (int i = 0; i < _areaPicker.Items.Count; i++)
            {
                var item = _areaPicker.Items[i] as TableAreaInfo;
                if (item != null && item.Id == previousId)
                {
                    index = i;
                    break;
                }
            }

            _areaPicker.SelectedIndex = index;
        }

        /// <summary>
        /// Null when the picker has no selected item.
        /// </summary>
        private TableAreaInfo GetCurrentArea()
        {
            return _areaPicker.SelectedItem as TableAreaInfo;
        }

        private string GetSelectedAreaId()
        {
            var area = GetCurrentArea();
            return area == null ? null : area.Id;
        }

        /// <summary>
        /// Picks the visible control from the current zone and view, then binds only that view; the
        /// hidden view is not refreshed until it is shown again.
        /// </summary>
        private void RenderActiveView()
        {
            var area = GetCurrentArea();
            var hasTables = area != null && area.Tables != null && area.Tables.Count > 0;

            _emptyLabel.Visible = !hasTables;
            _grid.Visible = hasTables && _view == SalonTablesView.Grid;
            _canvas.Visible = hasTables && _view == SalonTablesView.Plan;

            // Returning here leaves both views as they were, hidden; they are rebound when a zone
            // with tables is shown.
            if (!hasTables)
                return;

            if (_view == SalonTablesView.Grid)
            {
                BindGrid(area);
            }
            else
            {
                _canvas.BindArea(area, _sessions, _selectedTableId);
                SyncCanvasTooltips();
            }

            // Reapplied on every render because BindArea may rebuild the canvas tiles.
            _canvas.EditMode = _editMode;
        }

        /// <summary>
        /// Reconciles existing tiles with the zone's tables by id instead of rebuilding them all:
        /// with tiles for A, B and C and a zone now holding B, C and D, tile A is removed and
        /// disposed, B and C are updated in place, and a tile for D is created.
        /// </summary>
        private void BindGrid(TableAreaInfo area)
        {
            _grid.SuspendLayout();
            try
            {
                // Sorted by table number through SalonTableSort; tables with a null or empty id
                // are skipped below and get no tile.
                var tables = SalonTableSort.ByNumber(area.Tables).ToList();
                // Case-insensitive so the ids here match FindGridTile, which also ignores case.
                var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var table in tables)
                {
                    if (table != null && !string.IsNullOrEmpty(table.Id))
                        ids.Add(table.Id);
                }

                // Iterates backwards so RemoveAt does not shift tiles still to be checked; tiles
                // whose table left the zone, or that lack a TableInfo tag, are dropped, taken off
                // the tooltip and disposed.
                for (int i = _grid.Controls.Count - 1; i >= 0; i--)
                {
                    var control = _grid.Controls[i];
                    var tile = control as TableTileControl;
                    var tag = tile != null ? tile.Tag as TableInfo : null;
                    if (tag == null || !ids.Contains(tag.Id))
                    {
                        _grid.Controls.RemoveAt(i);
                        // The tooltip entry is cleared before Dispose so the ToolTip no longer
                        // refers to a disposed control.
                        _tableToolTip.SetToolTip(control, null);
                        control.Dispose();
                    }
                }

                foreach (var table in tables)
                {
                    if (table == null || string.IsNullOrEmpty(table.Id))
                        continue;

                    TableSessionInfo active;
                    _sessions.TryGetValue(table.Id, out active);

                    // Returns null when no current tile carries this id, and a new tile is then
                    // created.
                    var tile = FindGridTile(table.Id);
                    if (tile == null)
                    {
                        // Handlers read the table from the tile's Tag at click time, since a reused
                        // tile gets the fresh TableInfo there.
                        tile = new TableTileControl
                        {
                            TableNumber = table.Number,
                            Tag = table,
                            Display = TableTileDisplay.Grid,
                        };
                        _tableToolTip.SetToolTip(tile, tile.TooltipHint);
                        // In edit mode clicks on grid tiles are ignored; right-click still opens
                        // the menu, which then offers the edit actions.
                        tile.Click += delegate(object s, EventArgs e)
                        {
                            if (_editMode)
                                return;
                            RaiseTableSelected(((TableTileControl)s).Tag as TableInfo);
                        };
                        tile.MouseUp += delegate(object s, MouseEventArgs e)
                        {
                            if (e.Button == MouseButtons.Right)
                                ShowTableContextMenu(((TableTileControl)s).Tag as TableInfo);
                        };
                        _grid.Controls.Add(tile);
                    }
                    else
                    {
                        tile.TableNumber = table.Number;
                        tile.Tag = table;
                    }

                    // Styling runs for new and reused tiles alike, and the tooltip is set
                    // afterwards because it reads TooltipHint, which may depend on that state.
                    ApplyGridTileState(tile, table, active);
                    _tableToolTip.SetToolTip(tile, tile.TooltipHint);
                }

                // Placement of the tiles is left to the grid's Relayout, after all adds and
                // removals.
                _grid.Relayout();
            }
            finally
            {
                _grid.ResumeLayout(true);
            }
        }

        /// <summary>
        /// Linear search over the grid's controls, matching the Tag's table id case-insensitively;
        /// a null or empty id never matches.
        /// </summary>
        private TableTileControl FindGridTile(string tableId)
        {
            if (string.IsNullOrEmpty(tableId))
                return null;

            foreach (Control c in _grid.Controls)
            {
                var tile = c as TableTileControl;
                var t = tile != null ? tile.Tag as TableInfo : null;
                if (t != null && string.Equals(t.Id, tableId, StringComparison.OrdinalIgnoreCase))
                    return tile;
            }

            return null;
        }

        private void ApplyGridTileState(TableTileControl tile, TableInfo table, TableSessionInfo active)
        {
            SalonTableTileState.Apply(tile, table, active, _selectedTableId);
        }

        /// <summary>
        /// Tiles on the canvas are created by BindArea, so their tooltips have to be set again
        /// after each bind.
        /// </summary>
        private void SyncCanvasTooltips()
        {
            foreach (Control c in _canvas.Controls)
            {
                var tile = c as TableTileControl;
                if (tile != null)
                    _tableToolTip.SetToolTip(tile, tile.TooltipHint);
            }
        }

        /// <summary>
        /// Checks are tried in this order and the first match wins: an open session shows the total
        /// in pesos even when the table is also marked cleaning; then cleaning, then free, then the
        /// occupied-without-session case, then the localized raw status. Example: table "5" with a
        /// session totalling 1500 gives "Mesa 5 · " followed by MoneyFormat.Pesos(1500). A null
        /// table gives "Mesa ?".
        /// </summary>
        public static string BuildTableTooltip(TableInfo table, TableSessionInfo active)
        {
            var num = table != null ? table.Number : "?";
            if (active != null)
                return "Mesa " + num + " · " + MoneyFormat.Pesos(active.Total);
            if (table != null && table.IsCleaning)
                return "Mesa " + num + " · Limpieza (Enter)";
            if (table != null && table.IsAvailable)
                return "Mesa " + num + " · Libre";
            // The status says occupied but the table reached this point with no session in
            // _sessions, so it is shown as free with a note that its state is out of date.
            if (table != null && SalonTableTileState.IsOccupiedWithoutSession(table.Status))
                return "Mesa " + num + " · Libre (estado desactualizado)";
            if (table != null && !string.IsNullOrEmpty(table.Status))
                return "Mesa " + num + " · " + SalonTableTileState.LocalizeTableStatus(table.Status);
            return "Mesa " + num;
        }

        /// <summary>
        /// Stores the view, updates the strip without raising its event, then shows and binds the
        /// chosen view.
        /// </summary>
        private void SetView(SalonTablesView view)
        {
            _view = view;
            SyncViewToggleButtons();
            RenderActiveView();
        }

        /// <summary>
        /// The silent setter keeps SelectionChanged from firing, so setting the strip here does not
        /// call back into SetView.
        /// </summary>
        private void SyncViewToggleButtons()
        {
            _viewStrip.SetSelectedIndexSilent(_view == SalonTablesView.Plan ? 0 : 1);
        }

        private void ToggleView()
        {
            SetView(_view == SalonTablesView.Plan ? SalonTablesView.Grid : SalonTablesView.Plan);
        }

        /// <summary>
        /// Pending drags are flushed before the flag flips when leaving edit mode. Entering edit
        /// mode always switches to the plan, where table positions can be changed.
        /// </summary>
        private void ToggleEditMode()
        {
            if (_editMode)
                FlushPendingPositions();
            _editMode = !_editMode;
            _editBtn.Text = _editMode ? "Listo ✓" : "Editar";
            _editBtn.Active = _editMode;
            _editTools.Visible = _editMode;
            _canvas.EditMode = _editMode;
            if (_editMode)
                SetView(SalonTablesView.Plan);
            else
                RenderActiveView();
        }

        /// <summary>
        /// The table object is updated at once so a re-render before the save keeps the dragged
        /// place. The save is deferred: three drags of one table within 450 ms give one update
        /// holding the last coordinates.
        /// </summary>
        private void OnCanvasPositionChanged(TableInfo table, double x, double y)
        {
            if (table == null)
                return;

            table.PositionX = x;
            table.PositionY = y;
            _pendingPositions[table.Id] = new TablePositionUpdate { TableId = table.Id, X = x, Y = y };
            // Stop then Start restarts the countdown, so the save runs 450 ms after the last move.
            _savePositionsTimer.Stop();
            _savePositionsTimer.Start();
        }

        /// <summary>
        /// Sends all buffered positions in one BulkUpdatePositions call. It does nothing when the
        /// buffer is empty or a flush is already running.
        /// </summary>
        private void FlushPendingPositions()
        {
            if (_pendingPositions.Count == 0 || _savingPositions)
                return;

            // Copied and cleared before the call, so moves made during the save go into the
            // emptied buffer for the next flush.
            var updates = new List<TablePositionUpdate>(_pendingPositions.Values);
            _pendingPositions.Clear();
            _savingPositions = true;

            try
            {
                _tablesApi.BulkUpdatePositions(updates);
            }
            catch (Exception ex)
            {
                // The failed updates go back into the buffer so a later flush sends them again.
                foreach (var u in updates)
                    _pendingPositions[u.TableId] = u;
                // While this box is open, its modal loop keeps timers ticking; _savingPositions is
                // still true, so a save tick that arrives then returns without calling the API.
                MessageBox.Show(_owner, FormatApiError(ex), "Guardar posición", MessageBoxButtons.OK, MessageBoxIcon.Error);
                RenderActiveView();
            }
            finally
            {
                _savingPositions = false;
            }
        }

        /// <summary>
        /// Computes positions for every table in the current zone, writes them to the table objects
        /// and sends them in one call. Success re-renders the view and schedules a reload.
        /// </summary>
        private void AutoArrangeCurrentArea()
        {
            var area = GetCurrentArea();
            if (area == null || area.Tables == null || area.Tables.Count == 0)
                return;

            // Buffered drags are sent first so they cannot be saved later over the arranged
            // positions.
            FlushPendingPositions();
            var layout = SalonFloorLayoutHelper.ComputeAutoLayout(area.Tables);
            var updates = new List<TablePositionUpdate>();
            try
            {
                foreach (var t in area.Tables)
                {
                    TableCanvasPosition pos;
                    // Tables that the layout helper gives no position keep their current one and
                    // are not sent.
                    if (!layout.TryGetValue(t.Id, out pos))
                        continue;
                    t.PositionX = pos.X;
                    t.PositionY = pos.Y;
                    updates.Add(new TablePositionUpdate { TableId = t.Id, X = pos.X, Y = pos.Y });
                }

                _tablesApi.BulkUpdatePositions(updates);
                RenderActiveView();
                ScheduleDataChanged();
            }
            catch (Exception ex)
            {
                MessageBox.Show(_owner, FormatApiError(ex), "Ordenar plano", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Adds a table to the selected real zone using the number typed in the prompt. The no-area
        /// bucket is rejected, since it is not a zone that tables can be created in.
        /// </summary>
        private void AddTableToCurrentArea()
        {
            var area = GetCurrentArea();
            if (area == null || area.Id == "no-area")
            {
                MessageBox.Show(_owner, "Seleccioná una zona válida o creá una nueva.", "Mesa", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using (var dialog = new PromptDialog("Nueva mesa", "Número de mesa:", "1"))
            {
                if (dialog.ShowDialog(_owner) != DialogResult.OK)
                    return;

                var number = dialog.Value.Trim();
                if (string.IsNullOrEmpty(number))
                    return;

                try
                {
                    // New tables are created with capacity 4; the created table appears only after
                    // the owner reloads and calls SetData.
                    _tablesApi.CreateTable(area.Id, number, 4);
                    ScheduleDataChanged();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(_owner, FormatApiError(ex), "Mesa", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Opens the zone actions just under the Zona button. The new menu is created per click.
        /// </summary>
        private void ShowAreaMenu()
        {
            var menu = new ContextMenuStrip();
            menu.Items.Add("Nueva zona", null, delegate { CreateArea(); });
            menu.Items.Add("Renombrar zona", null, delegate { RenameCurrentArea(); });
            menu.Items.Add("Eliminar zona", null, delegate { DeleteCurrentArea(); });
            // Disposed once closed; queued, so the clicked item's handler runs first.
            menu.Closed += delegate { menu.BeginInvoke(new Action(menu.Dispose)); };
            menu.Show(_areaBtn, new Point(0, _areaBtn.Height));
        }

        /// <summary>
        /// Creates a zone with the trimmed name. An empty name or a cancelled dialog does nothing.
        /// </summary>
        private void CreateArea()
        {
            using (var dialog = new PromptDialog("Nueva zona", "Nombre de la zona:", "Terraza"))
            {
                if (dialog.ShowDialog(_owner) != DialogResult.OK)
                    return;

                var name = dialog.Value.Trim();
                if (string.IsNullOrEmpty(name))
                    return;

                try
                {
                    var created = _tablesApi.CreateArea(name);
                    ScheduleDataChanged();
                    // SelectAreaById only finds zones already in the picker; if the new zone is
                    // not there yet, the current selection stays.
                    if (created != null && !string.IsNullOrEmpty(created.Id))
                        SelectAreaById(created.Id);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(_owner, FormatApiError(ex), "Zona", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Renames the selected zone; the prompt is prefilled with its current name, and the
        /// no-area bucket is refused.
        /// </summary>
        private void RenameCurrentArea()
        {
            var area = GetCurrentArea();
            if (area == null || area.Id == "no-area")
            {
                MessageBox.Show(_owner, "No se puede renombrar esta zona.", "Zona", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using (var dialog = new PromptDialog("Renombrar zona", "Nuevo nombre:", area.Name))
            {
                if (dialog.ShowDialog(_owner) != DialogResult.OK)
                    return;

                var name = dialog.Value.Trim();
                if (string.IsNullOrEmpty(name))
                    return;

                try
                {
                    _tablesApi.UpdateArea(area.Id, name);
                    ScheduleDataChanged();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(_owner, FormatApiError(ex), "Zona", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Deletes the selected zone after a confirmation that states how many tables it holds. The
        /// no-area bucket cannot be deleted.
        /// </summary>
        private void DeleteCurrentArea()
        {
            var area = GetCurrentArea();
            if (area == null || area.Id == "no-area")
            {
                MessageBox.Show(_owner, "No se puede eliminar «Sin área». Asigná esas mesas a otra zona primero.", "Zona", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Counts every table in the zone, whatever its state; the message says this many
            // tables are in the zone in total.
            var count = area.Tables != null ? area.Tables.Count : 0;
            var msg = count > 0
                ? string.Format("¿Eliminar la zona «{0}»?\n\nSe borrarán las mesas libres ({1} en total). Las mesas con cuenta abierta u ocupadas deben cerrarse antes.", area.Name, count)
                : string.Format("¿Eliminar la zona «{0}»?", area.Name);

            if (MessageBox.Show(_owner, msg, "Eliminar zona", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                return;

            // Buffered positions are sent before the zone goes away, while their tables still
            // exist on the server.
            FlushPendingPositions();
            try
            {
                _tablesApi.DeleteArea(area.Id);
                ScheduleDataChanged();
            }
            catch (Exception ex)
            {
                MessageBox.Show(_owner, FormatApiError(ex), "Eliminar zona", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Outside edit mode the only item opens the table; in edit mode the items edit or delete
        /// it. The handlers use the TableInfo captured when the menu opened.
        /// </summary>
        private void ShowTableContextMenu(TableInfo table)
        {
            if (table == null)
                return;

            var menu = new ContextMenuStrip();
            if (!_editMode)
            {
                menu.Items.Add("Abrir mesa", null, delegate { RaiseTableSelected(table); });
            }
            else
            {
                menu.Items.Add("Editar mesa", null, delegate { EditTable(table); });
                menu.Items.Add("Eliminar mesa", null, delegate { DeleteTable(table); });
            }

            // Disposed once closed; queued, so the clicked item's handler runs first.
            menu.Closed += delegate { menu.BeginInvoke(new Action(menu.Dispose)); };
            // Placed at the mouse, because the request can come from a canvas tile or a grid tile.
            menu.Show(Cursor.Position);
        }

        /// <summary>
        /// Changes only the table number; the capacity is passed back unchanged from the current
        /// table.
        /// </summary>
        private void EditTable(TableInfo table)
        {
            using (var dialog = new PromptDialog("Editar mesa", "Número de mesa:", table.Number))
            {
                if (dialog.ShowDialog(_owner) != DialogResult.OK)
                    return;

                var number = dialog.Value.Trim();
                if (string.IsNullOrEmpty(number))
                    return;

                try
                {
                    _tablesApi.UpdateTable(table.Id, number, table.Capacity, null, null, null);
                    ScheduleDataChanged();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(_owner, FormatApiError(ex), "Mesa", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Needs a Yes to the confirmation before the API call; a failed call is shown in an error
        /// box.
        /// </summary>
        private void DeleteTable(TableInfo table)
        {
            if (MessageBox.Show(_owner, "¿Eliminar mesa " + table.Number + "?", "Eliminar mesa", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            try
            {
                _tablesApi.DeleteTable(table.Id);
                ScheduleDataChanged();
            }
            catch (Exception ex)
            {
                MessageBox.Show(_owner, FormatApiError(ex), "Eliminar mesa", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Matches by ordinal id and stops at the first hit. Assigning SelectedIndex raises
        /// SelectedIndexChanged, which re-renders; with no match nothing changes.
        /// </summary>
        private void SelectAreaById(string areaId)
        {
            for (int i = 0; i < _areaPicker.Items.Count; i++)
            {
                var area = _areaPicker.Items[i] as TableAreaInfo;
                if (area != null && area.Id == areaId)
                {
                    _areaPicker.SelectedIndex = i;
                    return;
                }
            }
        }

        /// <summary>
        /// Grid tiles pass Tag as TableInfo, so subscribers can receive null if a tile's Tag is not
        /// a TableInfo.
        /// </summary>
        private void RaiseTableSelected(TableInfo table)
        {
            if (TableSelected != null)
                TableSelected(table);
        }

        /// <summary>
        /// Restarts the 350 ms reload timer, so three edits within that time raise DataChanged
        /// once.
        /// </summary>
        private void ScheduleDataChanged()
        {
            _reloadTimer.Stop();
            _reloadTimer.Start();
        }

        /// <summary>
        /// An ApiException supplies its own user message. Any other exception shows its Message,
        /// and a blank message falls back to a generic connection error.
        /// </summary>
        private static string FormatApiError(Exception ex)
        {
            var apiEx = ex as ApiException;
            if (apiEx != null)
                return apiEx.ToUserMessage();
            if (!string.IsNullOrWhiteSpace(ex.Message))
                return ex.Message;
            return "Ocurrió un error al conectar con Telrevio.";
        }

        /// <summary>
        /// Shared size, font and margin for the three edit-mode toolbar buttons; only text, width
        /// and variant differ.
        /// </summary>
        private static TelrevioButton MakeToolButton(string text, int width, TelrevioButtonVariant variant)
        {
            return new TelrevioButton(text, variant)
            {
                Width = width, Height = 26,
                Font = TelrevioTheme.UiFont(8f, FontStyle.Bold),
                Margin = new Padding(0, 2, 4, 0),
            };
        }
    }
}
