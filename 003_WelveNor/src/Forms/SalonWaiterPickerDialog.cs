/*
 * Lets the user pick the waiter who opens a table, either from a tile grid of salon staff or by
 * typing a name. Once the dialog is first shown, it loads the staff list through the staff API.
 * After that, every change to the typed code digits or to the search text rebuilds a filtered list
 * and re-creates the tiles from it. The form previews keys, so arrows, Enter and digits move the
 * highlight or pick by code while the tiles keep no keyboard focus. Every way of choosing sets
 * SelectedMember and SelectedWaiterName and closes with OK. The file also holds a one-line text
 * prompt and a restaurant chooser.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Telrevio.Salon.Core.Api;
using Telrevio.Salon.Core.Models;
using WelveNor.Ui;

namespace WelveNor.Forms
{
    /// <summary>
    /// Selección de mozo por código numérico + búsqueda.
    /// Filtro por dígitos o palabras.
    /// </summary>
    public sealed class SalonWaiterPickerDialog : TelrevioMetroForm
    {
        private readonly TableInfo _table;
        private readonly SalonStaffApi _staffApi;
        /// <summary>
        /// Id of the waiter whose tile gets the first highlight after a load; may be null, in which
        /// case the first tile is highlighted.
        /// </summary>
        private readonly string _defaultUserId;
        /// <summary>
        /// Prefilled into the manual name box; null is stored as empty so the box never gets a null
        /// text.
        /// </summary>
        private readonly string _fallbackWaiterName;
        private readonly TelrevioStyledInput _searchInput;
        private readonly TextBox _search;
        private readonly TelrevioStyledInput _manualNameInput;
        private readonly TextBox _manualName;
        private readonly TelrevioBadge _codeHint;
        private readonly TelrevioMetaLine _statusLabel;
        private readonly Panel _staffScroll;
        private readonly FlowLayoutPanel _staffGrid;
        private readonly Panel _mainArea;
        private readonly Panel _emptyState;
        private readonly Panel _manualPanel;
        private readonly Panel _quickAddPanel;
        private readonly TelrevioButton _manualOk;
        private TextBox _quickName;
        private TextBox _quickPhone;
        private TelrevioButton _quickAddBtn;

        /// <summary>
        /// Full list from the last load. It is replaced on each load and emptied when the load
        /// fails.
        /// </summary>
        private IList<SalonStaffMember> _staff = new List<SalonStaffMember>();
        /// <summary>
        /// Members of _staff that pass both filters, in the same order; tile i shows _filtered[i].
        /// </summary>
        private IList<SalonStaffMember> _filtered = new List<SalonStaffMember>();
        /// <summary>
        /// Parallel to _filtered by index, so the highlight can be moved without rebuilding the
        /// grid.
        /// </summary>
        private readonly List<TelrevioStaffTile> _tileButtons = new List<TelrevioStaffTile>();
        /// <summary>
        /// Index into _filtered of the highlighted tile; RebuildFiltered clamps it into range.
        /// </summary>
        private int _focusIndex;
        /// <summary>
        /// Code digits typed outside the text boxes, at most six; it narrows the grid by code
        /// prefix.
        /// </summary>
        private string _filterBuffer = string.Empty;
        /// <summary>
        /// True only while LoadStaff waits on the API, so the empty state is not shown for a list
        /// that is still loading.
        /// </summary>
        private bool _loading;

        /// <summary>
        /// Results read by the caller after OK. A null SelectedMember with a name set means the
        /// name was typed by hand.
        /// </summary>
        public string SelectedWaiterName { get; private set; }
        public SalonStaffMember SelectedMember { get; private set; }

        public SalonWaiterPickerDialog(
            TableInfo table,
            SalonStaffApi staffApi,
            string defaultUserId,
            string fallbackWaiterName)
        {
            // Table and API are required; the user id and fallback name may be null.
            if (table == null) throw new ArgumentNullException("table");
            if (staffApi == null) throw new ArgumentNullException("staffApi");
            _table = table;
            _staffApi = staffApi;
            _defaultUserId = defaultUserId;
            _fallbackWaiterName = fallbackWaiterName ?? string.Empty;

            ConfigureAsDialog("Seleccioná mozo", SalonViewportConstraints.MaxDialogClient);
            SetChromeTitle("Seleccioná mozo", "Mesa " + table.Number + " · 1–9 · Enter · Esc");
            // The form sees each key before the focused control, which OnDialogKeyDown relies on
            // for arrows, Enter and code digits.
            KeyPreview = true;

            var shell = TelrevioDialogShell.Create(null, null, null, null, null);
            var body = new Panel { BackColor = TelrevioTheme.CardBg, Dock = DockStyle.Fill };

            _searchInput = new TelrevioStyledInput();
            _search = _searchInput.Inner;
            _searchInput.Dock = DockStyle.Top;
            _searchInput.Margin = new Padding(0, 0, 0, 6);
            // Each keystroke in the search box re-filters and redraws the tiles at once.
            _search.TextChanged += (_, __) => RebuildFiltered();

            _codeHint = new TelrevioBadge(string.Empty, TelrevioBadgeVariant.Buffer)
            {
                Visible = false,
                Dock = DockStyle.Top,
                Margin = new Padding(0, 0, 0, 4)
            };

            _statusLabel = new TelrevioMetaLine
            {
                Dock = DockStyle.Top,
                Text = "Cargando mozos…",
                Visible = true,
                Margin = new Padding(0, 0, 0, 6)
            };

            _mainArea = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = TelrevioTheme.CardBg
            };

            // Scroll container for the grid. The grid below grows to fit its tiles, and this panel
            // scrolls it when it is taller than the view.
            _staffScroll = new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                BackColor = TelrevioTheme.CardBg,
                Padding = new Padding(0, 2, 0, 2)
            };

            _staffGrid = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true,
                Padding = new Padding(0),
                BackColor = TelrevioTheme.CardBg
            };
            _staffScroll.Controls.Add(_staffGrid);

            // Shown instead of the grid when there is no staff, or when FocusQuickAddName asks for
            // it. It holds the quick-add form and the manual name entry.
            _emptyState = new Panel
            {
                Dock = DockStyle.Fill,
                Visible = false,
                AutoScroll = true,
                BackColor = TelrevioTheme.CardBg,
                Padding = new Padding(0, 4, 0, 0)
            };
            // Building the panel also sets _quickName, _quickPhone and _quickAddBtn, which
            // FocusQuickAddName and QuickAddWaiter read.
            _quickAddPanel = BuildQuickAddPanel(expanded: true);

            _manualPanel = new Panel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(0, 10, 0, 0)
            };
            _manualNameInput = new TelrevioStyledInput();
            _manualName = _manualNameInput.Inner;
            _manualNameInput.Dock = DockStyle.Top;
            _manualNameInput.Margin = new Padding(0, 6, 0, 6);
            // Prefilled so that, with no staff, Enter alone opens the table under the fallback
            // name.
            _manualName.Text = _fallbackWaiterName;
            _manualName.KeyDown += OnManualNameKeyDown;
            _manualOk = new TelrevioButton("Abrir mesa ↵", TelrevioButtonVariant.Secondary) { Dock = DockStyle.Top, Height = 34, Margin = new Padding(0, 0, 0, 4) };
            _manualOk.Click += (_, __) => ConfirmManualName();
            // Dock=Top stacks from the last added, so these are added bottom to top.
            _manualPanel.Controls.Add(_manualOk);
            _manualPanel.Controls.Add(_manualNameInput);
            _manualPanel.Controls.Add(new TelrevioHintLabel("O abrí la mesa con un nombre:")
            {
                Dock = DockStyle.Top
            });
            _emptyState.Controls.Add(_manualPanel);
            _emptyState.Controls.Add(_quickAddPanel);
            _emptyState.Controls.Add(new TelrevioBodyLabel(
                "Todavía no hay mozos en el equipo. Agregá uno abajo o abrí la mesa con un nombre.")
            {
                Dock = DockStyle.Top,
                Margin = new Padding(0, 0, 0, 8)
            });

            // Both children fill the same area; RenderTiles shows one or the other.
            _mainArea.Controls.Add(_emptyState);
            _mainArea.Controls.Add(_staffScroll);

            // Fill goes in first so it takes what is left. The Top controls then stack from the
            // last added: search box at the top, then code hint, then status line.
            body.Controls.Add(_mainArea);
            body.Controls.Add(_statusLabel);
            body.Controls.Add(_codeHint);
            body.Controls.Add(_searchInput);

            var footerRow = new TelrevioButtonRow();
            var addMozoBtn = footerRow.AddButton("Agregar mozo", TelrevioButtonVariant.Secondary, 110);
            // Switches to the quick-add form even when staff exists; the next redraw of the tiles
            // restores the grid.
            addMozoBtn.Click += (_, __) => FocusQuickAddName();
            var cancel = footerRow.AddButton("Cancelar", TelrevioButtonVariant.Ghost, 90);
            cancel.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };

            shell.SetBodyContent(body);
            shell.AddBodyFooter(footerRow);
            shell.Mount(this);

            CancelButton = cancel;
            // Loading waits until the form is shown, so the window is on screen while the blocking
            // API call runs.
            Shown += delegate { LoadStaff(); };
            KeyDown += OnDialogKeyDown;
        }

        /// <summary>
        /// Hides the grid and shows the empty-state panel, then puts the cursor in the new waiter's
        /// name with its text selected for overwriting.
        /// </summary>
        private void FocusQuickAddName()
        {
            if (_quickName == null) return;
            _emptyState.Visible = true;
            _staffScroll.Visible = false;
            _quickName.Focus();
            _quickName.SelectAll();
        }

        /// <summary>
        /// Stacks name, phone and the add button under a hint line. Only the hint text depends on
        /// expanded.
        /// </summary>
        private Panel BuildQuickAddPanel(bool expanded)
        {
            var panel = new Panel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(0, 8, 0, 0)
            };
            var nameField = new TelrevioFormField("NOMBRE", required: true);
            _quickName = nameField.Input;
            nameField.Dock = DockStyle.Top;
            nameField.Margin = new Padding(0, 6, 0, 4);

            var phoneField = new TelrevioFormField("TELÉFONO (OPC.)", required: false);
            _quickPhone = phoneField.Input;
            phoneField.Dock = DockStyle.Top;
            phoneField.Margin = new Padding(0, 0, 0, 6);

            _quickAddBtn = new TelrevioButton("Agregar mozo", TelrevioButtonVariant.Primary);
            _quickAddBtn.Dock = DockStyle.Top;
            _quickAddBtn.Height = 34;
            _quickAddBtn.Click += (_, __) => QuickAddWaiter();
            // Dock=Top stacks from the last added, so these are added bottom to top.
            panel.Controls.Add(_quickAddBtn);
            panel.Controls.Add(phoneField);
            panel.Controls.Add(nameField);
            panel.Controls.Add(new TelrevioHintLabel(expanded
                ? "Agregar mozo al equipo (rol Mesero):"
                : "+ Agregar otro mozo")
            {
                Dock = DockStyle.Top
            });

            return panel;
        }

        /// <summary>
        /// Adds a waiter through the API and picks them right away. The name must be at least 2
        /// characters after trimming (e.g. " A " trims to "A" and is refused); the phone may be
        /// empty.
        /// </summary>
        private void QuickAddWaiter()
        {
            string name = (_quickName.Text ?? string.Empty).Trim();
            if (name.Length < 2)
            {
                MessageBox.Show(this, "Ingresá el nombre del mozo (mínimo 2 caracteres).", "Agregar mozo",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            string phone = (_quickPhone.Text ?? string.Empty).Trim();
            try
            {
                Cursor = Cursors.WaitCursor;
                var created = _staffApi.QuickAddWaiter(name, phone);
                _quickName.Text = string.Empty;
                _quickPhone.Text = string.Empty;
                // SelectMember closes the dialog, so the list is not reloaded here; the cleared
                // fields only matter if the dialog is reused.
                SelectMember(created);
            }
            catch (Exception ex)
            {
                // On failure the typed name and phone stay in place so the user can retry.
                MessageBox.Show(this, ex.Message, "Agregar mozo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                Cursor = Cursors.Default;
            }
        }

        private void PromptQuickAddWaiter()
        {
            using (var dlg = new PromptDialog("Agregar mozo", "Nombre del mozo:", string.Empty))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK)
                    return;
                string name = (dlg.Value ?? string.Empty).Trim();
                if (name.Length < 2)
                    return;

                try
                {
                    Cursor = Cursors.WaitCursor;
                    var created = _staffApi.QuickAddWaiter(name, string.Empty);
                    LoadStaff();
                    SelectMember(created);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, ex.Message, "Agregar mozo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                finally
                {
                    Cursor = Cursors.Default;
                }
            }
        }

        /// <summary>
        /// Fetches staff synchronously under a wait cursor, then sets the starting highlight and
        /// redraws. A failure leaves an empty list and shows the error in the status line, which
        /// brings up the empty state with its manual-name option.
        /// </summary>
        private void LoadStaff()
        {
            _loading = true;
            _statusLabel.Text = "Actualizando lista de mozos…";
            _statusLabel.Visible = true;
            Cursor = Cursors.WaitCursor;
            try
            {
                _staff = _staffApi.ListSalonStaff();
                _statusLabel.Visible = false;
            }
            catch (Exception ex)
            {
                _staff = new List<SalonStaffMember>();
                var apiEx = ex as ApiException;
                // API errors get their user-facing message; any other exception shows its raw
                // message.
                _statusLabel.Text = apiEx != null ? apiEx.ToUserMessage() : ex.Message;
                _statusLabel.Tone = TelrevioMetaTone.Error;
                _statusLabel.Visible = true;
            }
            finally
            {
                _loading = false;
                Cursor = Cursors.Default;
            }

            // Focus is set before filtering so that RebuildFiltered clamps it against the new
            // filtered list.
            ApplyDefaultFocus();
            RebuildFiltered();
        }

        /// <summary>
        /// Finds the default user's position in _staff. It matches the tile position when both
        /// filters are empty, since filtering keeps the order. An unknown or missing id leaves the
        /// highlight on the first tile.
        /// </summary>
        private void ApplyDefaultFocus()
        {
            _focusIndex = 0;
            if (string.IsNullOrEmpty(_defaultUserId) || _staff.Count == 0)
                return;

            for (int i = 0; i < _staff.Count; i++)
            {
                if (_staff[i].Id == _defaultUserId)
                {
                    _focusIndex = i;
                    break;
                }
            }
        }

        /// <summary>
        /// A member passes when its code starts with the typed digits and the search text appears
        /// in its name, role label or code. Text matching ignores case.
        /// </summary>
        private void RebuildFiltered()
        {
            string codeFilter = DigitsOnly(_filterBuffer);
            string textFilter = (_search.Text ?? string.Empty).Trim().ToLowerInvariant();

            _filtered = _staff.Where(member =>
            {
                // E.g. buffer "1" with codes 1, 12 and 21 keeps 1 and 12; an empty buffer keeps
                // everyone.
                bool byCode = string.IsNullOrEmpty(codeFilter)
                    ? true
                    : member.Code.ToString().StartsWith(codeFilter);
                bool byText = string.IsNullOrEmpty(textFilter)
                    || (member.Name ?? string.Empty).ToLowerInvariant().Contains(textFilter)
                    || (member.RoleLabel ?? string.Empty).ToLowerInvariant().Contains(textFilter)
                    || member.Code.ToString().Contains(textFilter);
                return byCode && byText;
            }).ToList();

            // Keeps the highlight on an existing tile: index 5 with 3 matches becomes 2, and with
            // no matches it becomes 0.
            _focusIndex = Math.Max(0, Math.Min(_focusIndex, Math.Max(0, _filtered.Count - 1)));
            UpdateCodeHint();
            RenderTiles();
        }

        private void UpdateCodeHint()
        {
            string digits = DigitsOnly(_filterBuffer);
            if (string.IsNullOrEmpty(digits))
            {
                _codeHint.Visible = false;
                return;
            }
            _codeHint.Text = "Código numpad: " + digits;
            _codeHint.Visible = true;
        }

        /// <summary>
        /// Throws away every tile and rebuilds from _filtered, marking the tile at _focusIndex. A
        /// click on a tile picks its member.
        /// </summary>
        private void RenderTiles()
        {
            _staffGrid.SuspendLayout();
            // Disposing a tile (or the hint label) also removes it from the grid.
            while (_staffGrid.Controls.Count > 0)
                _staffGrid.Controls[0].Dispose();
            _tileButtons.Clear();

            // Grid versus empty state depends on the full list, not the filtered one. A search
            // with no hits shows a message inside the grid instead of the add/manual panel.
            bool hasStaff = _staff.Count > 0;

            _staffScroll.Visible = hasStaff;
            _emptyState.Visible = !hasStaff && !_loading;

            if (!hasStaff)
            {
                _staffGrid.ResumeLayout();
                return;
            }

            if (_filtered.Count == 0)
            {
                _staffGrid.Controls.Add(new Label
                {
                    Text = "Sin mozos para ese código o búsqueda",
                    Font = TelrevioTheme.UiFont(10f),
                    ForeColor = TelrevioTheme.TextMuted,
                    AutoSize = true,
                    Padding = new Padding(8, 24, 8, 8)
                });
                _staffGrid.ResumeLayout();
                return;
            }

            for (int i = 0; i < _filtered.Count; i++)
            {
                var member = _filtered[i];
                var tile = CreateStaffTile(member, i == _focusIndex);
                // member is declared inside the loop, so each click handler keeps its own waiter.
                tile.Click += (_, __) => SelectMember(member);
                _tileButtons.Add(tile);
                _staffGrid.Controls.Add(tile);
            }

            _staffGrid.ResumeLayout();
        }

        /// <summary>
        /// Tiles have a fixed 128×52 size, so the flow panel wraps them into even rows.
        /// </summary>
        private TelrevioStaffTile CreateStaffTile(SalonStaffMember member, bool focused)
        {
            var tile = new TelrevioStaffTile(member.Code, member.RoleLabel, member.Name);
            tile.FocusedTile = focused;
            tile.Width = 128;
            tile.Height = 52;
            return tile;
        }

        /// <summary>
        /// Moves only the highlight flag, keeping the existing tiles and their click handlers.
        /// </summary>
        private void RefreshTileFocus()
        {
            for (int i = 0; i < _tileButtons.Count; i++)
            {
                _tileButtons[i].FocusedTile = (i == _focusIndex);
            }
        }

        /// <summary>
        /// Ends the dialog with OK. The display name falls back to the role label when the member
        /// has no name; a null member is ignored.
        /// </summary>
        private void SelectMember(SalonStaffMember member)
        {
            if (member == null) return;
            SelectedMember = member;
            SelectedWaiterName = string.IsNullOrEmpty(member.Name)
                ? member.RoleLabel
                : member.Name;
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Ends with a free-typed name and no member. A blank or whitespace-only name does nothing,
        /// so the dialog stays open.
        /// </summary>
        private void ConfirmManualName()
        {
            string name = (_manualName.Text ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(name))
                return;
            SelectedMember = null;
            SelectedWaiterName = name;
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// SuppressKeyPress keeps Enter from reaching the single-line box as a key press after the
        /// name is confirmed.
        /// </summary>
        private void OnManualNameKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return)
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
                ConfirmManualName();
            }
        }

        /// <summary>
        /// Order matters. Escape is checked first, then Enter with no staff, then arrows, then
        /// Enter on a tile. Code digits and Backspace come last and only apply outside the text
        /// boxes.
        /// </summary>
        private void OnDialogKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape)
            {
                DialogResult = DialogResult.Cancel;
                Close();
                e.Handled = true;
                return;
            }

            Control active = ActiveControl;
            // Despite its name, inSearch is true for any of the four text boxes, not just search.
            bool inSearch = active == _search || active == _manualName || active == _quickName || active == _quickPhone;

            // With no staff loaded, Enter opens the table under the manual name, but only when
            // that name is not blank and the quick-add fields (a new waiter's name or phone) don't
            // have the cursor; otherwise the key continues to the checks below.
            if (_staff.Count == 0 && e.KeyCode == Keys.Return && active != _quickName && active != _quickPhone)
            {
                if (!string.IsNullOrEmpty((_manualName.Text ?? string.Empty).Trim()))
                {
                    ConfirmManualName();
                    e.Handled = true;
                    return;
                }
            }

            // Arrows move the highlight even while typing in a text box. Down stops at the last
            // tile, Up stops at the first, and with no tiles the index stays 0.
            if (e.KeyCode == Keys.Down)
            {
                _focusIndex = Math.Min(_focusIndex + 1, Math.Max(0, _filtered.Count - 1));
                RefreshTileFocus();
                e.Handled = true;
                return;
            }
            if (e.KeyCode == Keys.Up)
            {
                _focusIndex = Math.Max(_focusIndex - 1, 0);
                RefreshTileFocus();
                e.Handled = true;
                return;
            }
            if (e.KeyCode == Keys.Return)
            {
                if (_filtered.Count > 0 && _focusIndex >= 0 && _focusIndex < _filtered.Count)
                {
                    // In the search box Enter selects the highlighted tile only while the search
                    // text is empty; with text typed, and in the other text boxes (manual name,
                    // quick-add), Enter is left to the text box.
                    if (!inSearch || (active == _search && string.IsNullOrEmpty(_search.Text)))
                    {
                        SelectMember(_filtered[_focusIndex]);
                        e.Handled = true;
                        return;
                    }
                }
            }

            // Once the cursor is in a text box, digits must type into it, so everything after this
            // point (code keys) applies only outside the text boxes.
            if (inSearch)
                return;

            // Every digit, top row or keypad, goes to the code buffer, so codes of two or more
            // digits can be typed; AppendFilterDigit picks a complete code at once. Subtracting
            // Keys.D0 turns the key into its digit, e.g. Keys.D4 minus Keys.D0 gives 4.
            if (e.KeyCode >= Keys.D0 && e.KeyCode <= Keys.D9)
            {
                AppendFilterDigit((char)('0' + (e.KeyCode - Keys.D0)));
                e.Handled = true;
                return;
            }
            if (e.KeyCode >= Keys.NumPad0 && e.KeyCode <= Keys.NumPad9)
            {
                AppendFilterDigit((char)('0' + (e.KeyCode - Keys.NumPad0)));
                e.Handled = true;
                return;
            }
            // Backspace drops the last digit of the code, so a wrong digit can be taken back.
            if (e.KeyCode == Keys.Back && _filterBuffer.Length > 0)
            {
                _filterBuffer = _filterBuffer.Substring(0, _filterBuffer.Length - 1);
                _focusIndex = 0;
                RebuildFiltered();
                e.Handled = true;
            }
        }

        private void TrySelectByCode(int code)
        {
            SalonStaffMember match = null;
            foreach (var member in _filtered)
            {
                if (member.Code == code)
                {
                    match = member;
                    break;
                }
            }
            if (match == null)
            {
                foreach (var member in _staff)
                {
                    if (member.Code == code)
                    {
                        match = member;
                        break;
                    }
                }
            }
            if (match != null)
                SelectMember(match);
        }

        /// <summary>
        /// Appends a digit only if some waiter's code starts with the longer prefix. E.g. with
        /// codes 12 and 13, typing 1 narrows the grid to both, and typing 2 then picks 12. With
        /// code 12 alone, 1 only narrows, since "1" is not a full code.
        /// </summary>
        private void AppendFilterDigit(char digit)
        {
            // Extra digits beyond six are dropped.
            if (_filterBuffer.Length >= 6)
                return;
            // A digit that no waiter's code starts with would only empty the list.
            if (!_staff.Any(m => m.Code.ToString().StartsWith(_filterBuffer + digit)))
                return;
            _filterBuffer += digit;
            // A code that no other waiter's code starts with is complete and picks its waiter at
            // once (with fewer than ten waiters, every single digit does); otherwise the grid
            // narrows to the codes that start with the buffer and Enter picks the highlighted one.
            var starting = _staff.Where(m => m.Code.ToString().StartsWith(_filterBuffer)).ToList();
            if (starting.Count == 1 && starting[0].Code.ToString() == _filterBuffer)
            {
                SelectMember(starting[0]);
                return;
            }
            // The highlight returns to the first match of the narrowed list.
            _focusIndex = 0;
            RebuildFiltered();
        }

        /// <summary>
        /// Keeps only the ASCII digits 0–9, e.g. "1a2" gives "12"; null or empty gives empty.
        /// </summary>
        private static string DigitsOnly(string value)
        {
            if (string.IsNullOrEmpty(value))
                return string.Empty;
            var sb = new StringBuilder();
            foreach (char ch in value)
            {
                if (ch >= '0' && ch <= '9')
                    sb.Append(ch);
            }
            return sb.ToString();
        }
    }

    /// <summary>
    /// Asks for one line of text. Value gives what was typed; the result is OK or Cancel.
    /// </summary>
    internal sealed class PromptDialog : TelrevioMetroForm
    {
        private readonly TelrevioStyledInput _input;

        public string Value { get { return _input.Text; } }

        public PromptDialog(string title, string message, string defaultValue)
        {
            ConfigureAsDialog(title, new Size(420, 248));
            var shell = TelrevioDialogShell.Create(null, null, null, "Cancelar", "Aceptar");
            shell.Stack.Controls.Add(new TelrevioHintLabel(message)
            {
                Font = TelrevioTheme.UiFont(10f),
                ForeColor = TelrevioTheme.TextSecondary,
                Margin = new Padding(0, 0, 0, 12)
            });
            _input = new TelrevioStyledInput();
            _input.Text = defaultValue ?? string.Empty;
            shell.Stack.AddField(_input);
            shell.Footer.CancelButton.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            shell.Footer.PrimaryButton.Click += delegate { DialogResult = DialogResult.OK; Close(); };
            shell.Mount(this);
            // Enter presses the primary button and Escape the cancel button, each closing with its
            // result.
            AcceptButton = shell.Footer.PrimaryButton;
            CancelButton = shell.Footer.CancelButton;
        }
    }

    /// <summary>
    /// Lets the user choose one of several restaurants from a drop-down. After OK the caller reads
    /// Selected.
    /// </summary>
    internal sealed class RestaurantPickerDialog : TelrevioMetroForm
    {
        private readonly ComboBox _combo;

        /// <summary>
        /// Null when nothing is selected, as happens when the list was empty.
        /// </summary>
        public RestaurantOption Selected
        {
            get { return _combo.SelectedItem as RestaurantOption; }
        }

        public RestaurantPickerDialog(IList<RestaurantOption> restaurants)
        {
            ConfigureAsDialog("Elegir restaurante", new Size(460, 280));
            var shell = TelrevioDialogShell.Create("ELEGIR RESTAURANTE", null, null, "Cancelar", "Continuar");
            shell.Stack.AddBodyText("Tu usuario tiene acceso a varios locales. Elegí con cuál operar:");
            var comboField = new TelrevioComboField("Restaurante");
            _combo = comboField.Combo;
            // The list style allows only the given items, with no typed values.
            _combo.DropDownStyle = ComboBoxStyle.DropDownList;
            foreach (var r in restaurants)
                _combo.Items.Add(r);
            // The first restaurant is preselected, so Continue works without touching the combo.
            if (_combo.Items.Count > 0)
                _combo.SelectedIndex = 0;
            shell.Stack.AddField(comboField);
            shell.Footer.CancelButton.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            shell.Footer.PrimaryButton.Click += delegate { DialogResult = DialogResult.OK; Close(); };
            shell.Mount(this);
            AcceptButton = shell.Footer.PrimaryButton;
            CancelButton = shell.Footer.CancelButton;
        }
    }
}
