/*
 * A modal dialog for setting up a restaurant's tables through TablesApi. The quick tab creates a
 * run of numbered tables in a named area in one call. The manage tab lets the user pick an area,
 * add or delete single tables, and create, rename or delete areas. Everything shown comes from the
 * _areas cache, which ReloadAreas fills on Load and after each server change; BindAreaPicker and
 * BindTablesList then rebuild the picker and the list from it, and suggested table numbers are
 * taken from the loaded numbers. The manage-tab handlers call the API, reload, and only show
 * success if the reload worked.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Telrevio.Salon.Core.Api;
using Telrevio.Salon.Core.Models;
using WelveNor.Ui;

namespace WelveNor.Forms
{
    /// <summary>
    /// Extends TelrevioMetroForm. The window is sized and titled in the constructor through
    /// ConfigureAsDialog, and the caller reads DialogResult.OK once the Listo button closes it.
    /// </summary>
    public sealed class TablesSetupForm : TelrevioMetroForm
    {
        /// <summary>
        /// Built from the client and restaurant id, and every server read and write in this form
        /// goes through it.
        /// </summary>
        private readonly TablesApi _tables;
        private TabControl _tabs;
        private TextBox _quickAreaName;
        private NumericUpDown _quickCount;
        private NumericUpDown _quickCapacity;
        private NumericUpDown _quickStart;
        private Label _quickStatus;
        private ComboBox _areaPicker;
        private TextBox _singleNumber;
        private NumericUpDown _singleCapacity;
        private ListView _tablesList;
        private Label _manageStatus;
        /// <summary>
        /// Cache of the areas with their nested tables, replaced as a whole on each reload. The
        /// picker items and list tags are objects from this cache, so they go stale until the next
        /// reload.
        /// </summary>
        private IList<TableAreaInfo> _areas = new List<TableAreaInfo>();

        public TablesSetupForm(TelrevioApiClient client, string restaurantId)
        {
            // Only the client is checked; restaurantId is passed to TablesApi as given.
            if (client == null)
            {
                throw new ArgumentNullException("client");
            }

            _tables = new TablesApi(client, restaurantId);
            ConfigureAsDialog("Configurar mesas", new Size(580, 576));

            SalonBackgroundPanel shell = new SalonBackgroundPanel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(12)
            };

            TelrevioCardPanel card = new TelrevioCardPanel
            {
                Dock = DockStyle.Fill,
                ShowBorder = true,
                ShowShadow = true,
                CornerRadius = TelrevioTheme.CornerRadiusLarge,
                Padding = new Padding(0)
            };

            TelrevioToolbarPanel header = new TelrevioToolbarPanel
            {
                Dock = DockStyle.Top,
                Height = 52,
                Padding = new Padding(20, 14, 20, 10)
            };
            header.Controls.Add(new Label
            {
                Text = "Configurar mesas",
                Font = TelrevioTheme.UiFont(16f, FontStyle.Bold),
                ForeColor = TelrevioTheme.TextPrimary,
                AutoSize = true,
                Location = new Point(16, 14)
            });

            _tabs = new TabControl
            {
                Dock = DockStyle.Fill,
                Font = TelrevioTheme.UiFont(10f, FontStyle.Bold),
                Padding = new Point(14, 8)
            };
            TelrevioTheme.StyleTabControl(_tabs);
            _tabs.TabPages.Add(BuildQuickTab());
            _tabs.TabPages.Add(BuildManageTab());

            Panel footer = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 60,
                BackColor = TelrevioTheme.BrandAmberSoft,
                Padding = new Padding(16, 10, 16, 10)
            };
            // Draws a one-pixel top border on the footer, disposing the pen after each paint.
            footer.Paint += delegate(object s, PaintEventArgs pe)
            {
                using (Pen line = new Pen(TelrevioTheme.BorderSubtle))
                {
                    pe.Graphics.DrawLine(line, 0, 0, footer.Width, 0);
                }
            };
            TelrevioButton btnDone = new TelrevioButton("Listo", TelrevioButtonVariant.Primary)
            {
                Width = 120,
                Height = 42,
                Dock = DockStyle.Right
            };
            // Setting DialogResult before Close makes the modal ShowDialog call return OK to the
            // caller.
            btnDone.Click += delegate
            {
                DialogResult = DialogResult.OK;
                Close();
            };
            footer.Controls.Add(btnDone);

            // WinForms docks the last-added control first, so header and footer claim their edges
            // before the Fill tab control takes what is left. Changing this add order can let the
            // tabs lie under the header or footer.
            card.Controls.Add(_tabs);
            card.Controls.Add(footer);
            card.Controls.Add(header);
            shell.Controls.Add(card);
            Controls.Add(shell);

            // The first load runs on Load rather than in the constructor, after both tabs exist,
            // because ReloadAreas writes to _quickStatus, _quickStart and the manage-tab controls.
            Load += delegate
            {
                ReloadAreas();
            };
        }

        /// <summary>
        /// Assigns _quickAreaName, _quickCount, _quickCapacity, _quickStart and _quickStatus, which
        /// OnQuickCreate and ReloadAreas read. The controls are placed at fixed pixel positions.
        /// </summary>
        private TabPage BuildQuickTab()
        {
            TabPage page = new TabPage("Configuración rápida")
            {
                BackColor = TelrevioTheme.CardBg,
                Padding = new Padding(24)
            };

            page.Controls.Add(new Label
            {
                Text = "Creá todas las mesas de una vez.\nIdeal para la primera vez o un salón nuevo.",
                Font = TelrevioTheme.UiFont(10f, FontStyle.Regular),
                ForeColor = TelrevioTheme.TextMuted,
                AutoSize = true,
                Location = new Point(24, 16)
            });

            Label areaNameLabel = TelrevioTheme.CreateFieldLabel("NOMBRE DE LA ZONA");
            areaNameLabel.Location = new Point(24, 64);
            _quickAreaName = TelrevioTheme.CreateInput(false);
            _quickAreaName.Text = "Salón principal";
            _quickAreaName.Location = new Point(24, 86);
            _quickAreaName.Width = 480;

            Label countLabel = TelrevioTheme.CreateFieldLabel("CANTIDAD DE MESAS");
            countLabel.Location = new Point(24, 128);
            // Count allows 1 to 200, capacity 1 to 50 and the start number 1 to 999, and
            // OnQuickCreate casts these to int. NumericUpDown throws ArgumentOutOfRangeException
            // when Value is set outside Minimum..Maximum.
            _quickCount = new NumericUpDown
            {
                Minimum = 1,
                Maximum = 200,
                Value = 10,
                Font = TelrevioTheme.UiFont(12f, FontStyle.Bold),
                Location = new Point(24, 150),
                Width = 80
            };

            Label capacityLabel = TelrevioTheme.CreateFieldLabel("CUBIERTOS POR MESA");
            capacityLabel.Location = new Point(140, 128);
            _quickCapacity = new NumericUpDown
            {
                Minimum = 1,
                Maximum = 50,
                Value = 4,
                Font = TelrevioTheme.UiFont(12f, FontStyle.Bold),
                Location = new Point(140, 150),
                Width = 80
            };

            Label startLabel = TelrevioTheme.CreateFieldLabel("NUMERAR DESDE");
            startLabel.Location = new Point(256, 128);
            _quickStart = new NumericUpDown
            {
                Minimum = 1,
                Maximum = 999,
                Value = 1,
                Font = TelrevioTheme.UiFont(12f, FontStyle.Bold),
                Location = new Point(256, 150),
                Width = 80
            };

            // AutoSize with a maximum width of 480 and height 0 lets long server error messages
            // wrap downward instead of widening the label.
            _quickStatus = new Label
            {
                Font = TelrevioTheme.UiFont(10f, FontStyle.Regular),
                ForeColor = TelrevioTheme.TextMuted,
                AutoSize = true,
                Location = new Point(24, 200),
                MaximumSize = new Size(480, 0)
            };

            TelrevioButton btn = new TelrevioButton("Crear mesas", TelrevioButtonVariant.Primary)
            {
                Width = 180,
                Height = 44,
                Location = new Point(24, 240)
            };
            btn.Click += OnQuickCreate;

            page.Controls.Add(areaNameLabel);
            page.Controls.Add(_quickAreaName);
            page.Controls.Add(countLabel);
            page.Controls.Add(_quickCount);
            page.Controls.Add(capacityLabel);
            page.Controls.Add(_quickCapacity);
            page.Controls.Add(startLabel);
            page.Controls.Add(_quickStart);
            page.Controls.Add(_quickStatus);
            page.Controls.Add(btn);
            return page;
        }

        /// <summary>
        /// Assigns _areaPicker, _singleNumber, _singleCapacity, _tablesList and _manageStatus,
        /// which the bind methods and manage handlers use.
        /// </summary>
        private TabPage BuildManageTab()
        {
            TabPage page = new TabPage("Administrar")
            {
                BackColor = TelrevioTheme.CardBg,
                Padding = new Padding(16)
            };

            Label areaLabel = TelrevioTheme.CreateFieldLabel("ZONA");
            areaLabel.Location = new Point(16, 12);
            // DropDownList lets the user choose only from existing items. Each item is a
            // TableAreaInfo object, which the handlers cast back from SelectedItem.
            _areaPicker = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Location = new Point(16, 34),
                Width = 280
            };
            TelrevioTheme.StyleComboBox(_areaPicker);
            // BindAreaPicker and SelectArea change the selection in code, which raises this event,
            // so the table list follows every reselection.
            _areaPicker.SelectedIndexChanged += delegate
            {
                BindTablesList();
            };

            TelrevioButton btnNewArea = new TelrevioButton("Nueva zona", TelrevioButtonVariant.Secondary)
            {
                Width = 120,
                Height = 36,
                Location = new Point(308, 30)
            };
            btnNewArea.Click += OnNewArea;

            TelrevioButton btnDelArea = new TelrevioButton("Eliminar zona", TelrevioButtonVariant.Ghost)
            {
                Width = 110,
                Height = 36,
                Location = new Point(436, 30)
            };
            btnDelArea.Click += OnDeleteArea;

            // Sits below the delete-area button in the same column.
            TelrevioButton btnRenameArea = new TelrevioButton("Renombrar", TelrevioButtonVariant.Ghost)
            {
                Width = 90,
                Height = 36,
                Location = new Point(436, 72)
            };
            btnRenameArea.Click += OnRenameArea;

            Label numberLabel = TelrevioTheme.CreateFieldLabel("NÚMERO DE MESA");
            numberLabel.Location = new Point(16, 78);
            _singleNumber = TelrevioTheme.CreateInput(false);
            _singleNumber.Location = new Point(16, 100);
            _singleNumber.Width = 100;

            Label capacityLabel = TelrevioTheme.CreateFieldLabel("CUBIERTOS");
            capacityLabel.Location = new Point(140, 78);
            // Same 1 to 50 range as the quick tab's capacity field.
            _singleCapacity = new NumericUpDown
            {
                Minimum = 1,
                Maximum = 50,
                Value = 4,
                Font = TelrevioTheme.UiFont(11f, FontStyle.Regular),
                Location = new Point(140, 100),
                Width = 70
            };

            TelrevioButton btnAdd = new TelrevioButton("Agregar mesa", TelrevioButtonVariant.Primary)
            {
                Width = 140,
                Height = 36,
                Location = new Point(240, 94)
            };
            btnAdd.Click += OnAddSingle;

            TelrevioButton btnDel = new TelrevioButton("Eliminar", TelrevioButtonVariant.Ghost)
            {
                Width = 100,
                Height = 36,
                Location = new Point(392, 94)
            };
            btnDel.Click += OnDeleteSelected;

            // Anchored on all four sides so the list grows with the dialog, while _manageStatus
            // stays pinned below it at the bottom left.
            _tablesList = new ListView
            {
                View = View.Details,
                FullRowSelect = true,
                GridLines = false,
                Location = new Point(16, 148),
                Size = new Size(496, 240),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
            };
            // Column order matches BindTablesList: the item text is the number, then subitems for
            // capacity and status.
            _tablesList.Columns.Add("Nº", 60);
            _tablesList.Columns.Add("Cubiertos", 80);
            _tablesList.Columns.Add("Estado", 100);
            TelrevioTheme.StyleListView(_tablesList);

            _manageStatus = new Label
            {
                Font = TelrevioTheme.UiFont(9f, FontStyle.Regular),
                ForeColor = TelrevioTheme.TextMuted,
                AutoSize = true,
                Location = new Point(16, 396),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left
            };

            page.Controls.Add(areaLabel);
            page.Controls.Add(_areaPicker);
            page.Controls.Add(btnNewArea);
            page.Controls.Add(btnRenameArea);
            page.Controls.Add(btnDelArea);
            page.Controls.Add(numberLabel);
            page.Controls.Add(_singleNumber);
            page.Controls.Add(capacityLabel);
            page.Controls.Add(_singleCapacity);
            page.Controls.Add(btnAdd);
            page.Controls.Add(btnDel);
            page.Controls.Add(_tablesList);
            page.Controls.Add(_manageStatus);
            return page;
        }

        /// <summary>
        /// Any load failure is shown on the status labels of both tabs and returns false, so the
        /// manage tab's handlers don't report success over a stale list. A failure partway leaves
        /// _areas and the picker possibly out of step.
        /// </summary>
        private bool ReloadAreas()
        {
            try
            {
                // ListAreasWithTables returns areas with their Tables filled in, so one call
                // refreshes both the picker and the list. The picker is bound before the start
                // number is suggested.
                _areas = _tables.ListAreasWithTables();
                BindAreaPicker();
                SuggestNextStartNumber();
                return true;
            }
            catch (Exception ex)
            {
                _quickStatus.ForeColor = TelrevioTheme.Error;
                _quickStatus.Text = ex.Message;
                _manageStatus.ForeColor = TelrevioTheme.Error;
                _manageStatus.Text = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Rebuilds the picker from _areas and keeps the previous selection by Id across reloads.
        /// For example, after a rename the same area stays selected; after a delete, the selection
        /// falls back to the first item.
        /// </summary>
        private void BindAreaPicker()
        {
            // Read before Items.Clear, which drops the current selection.
            string selectedId = GetSelectedAreaId();
            _areaPicker.Items.Clear();
            // The area whose Id is "no-area" is left out of the picker, but its tables still count
            // in SuggestNextStartNumber, which reads the unfiltered _areas.
            foreach (TableAreaInfo area in _areas.Where(a => a.Id != "no-area"))
            {
                _areaPicker.Items.Add(area);
            }

            if (_areaPicker.Items.Count > 0)
            {
                // The default is the first item when there was no previous selection, as on the
                // first load, or when the previous Id is gone.
                int index = 0;
                for (int i = 0; i < _areaPicker.Items.Count; i++)
                {
                    TableAreaInfo item = _areaPicker.Items[i] as TableAreaInfo;
                    if (item != null && item.Id == selectedId)
                    {
                        index = i;
                        break;
                    }
                }
                // After Clear, SelectedIndex is -1, so this assignment is a change and raises
                // SelectedIndexChanged, which rebinds the table list.
                _areaPicker.SelectedIndex = index;
            }
            else
            {
                // With no items, no selection event fires, so the list is cleared directly.
                // BindTablesList returns early here and leaves _manageStatus as it was.
                BindTablesList();
            }
        }

        private string GetSelectedAreaId()
        {
            TableAreaInfo area = _areaPicker.SelectedItem as TableAreaInfo;
            return area == null ? null : area.Id;
        }

        /// <summary>
        /// Clears first, so an area that is missing or has no Tables collection shows an empty
        /// list.
        /// </summary>
        private void BindTablesList()
        {
            _tablesList.Items.Clear();
            TableAreaInfo area = _areaPicker.SelectedItem as TableAreaInfo;
            if (area == null || area.Tables == null)
            {
                return;
            }

            // Rows follow the order SalonTableSort.ByNumber returns.
            foreach (TableInfo table in SalonTableSort.ByNumber(area.Tables))
            {
                // A null number or status shows as a dash. The TableInfo is kept in Tag so
                // OnDeleteSelected can get back its Id.
                ListViewItem item = new ListViewItem(table.Number ?? "—");
                item.SubItems.Add(table.Capacity.ToString());
                item.SubItems.Add(table.Status ?? "—");
                item.Tag = table;
                _tablesList.Items.Add(item);
            }

            // For example, "3 mesa(s) en Terraza". Only the text is set, so the label keeps
            // whatever ForeColor an earlier success or error left.
            _manageStatus.Text = area.Tables.Count + " mesa(s) en " + area.Name;
            // Pre-fills the add field with the next number in this area, so "1", "2", "7" suggests
            // "8".
            _singleNumber.Text = SuggestNextTableNumber(area);
        }

        /// <summary>
        /// Suggests the quick-tab start from the tables of every loaded area, so a new bulk run
        /// continues after the highest number used anywhere.
        /// </summary>
        private void SuggestNextStartNumber()
        {
            List<TableInfo> all = _areas
                .SelectMany(a => a.Tables ?? new List<TableInfo>())
                .ToList();
            // A suggestion above 999 is outside _quickStart's range, so this assignment would
            // throw inside ReloadAreas and land in its catch, after the picker was already bound.
            _quickStart.Value = SuggestNextNumericStart(all);
        }

        /// <summary>
        /// Returns one more than the highest table number that parses as an int. Non-numeric or
        /// null numbers are ignored, and an empty list gives 1. For example, "3", "12", "A5" give
        /// 12 + 1 = 13.
        /// </summary>
        private static int SuggestNextNumericStart(IList<TableInfo> tables)
        {
            int maxNumeric = 0;
            foreach (TableInfo table in tables)
            {
                int n;
                if (int.TryParse(table.Number, out n) && n > maxNumeric)
                {
                    maxNumeric = n;
                }
            }

            return maxNumeric + 1;
        }

        /// <summary>
        /// Per-area version; an area with null Tables gives "1".
        /// </summary>
        private static string SuggestNextTableNumber(TableAreaInfo area)
        {
            return SuggestNextNumericStart(area.Tables ?? new List<TableInfo>()).ToString();
        }

        private void OnQuickCreate(object sender, EventArgs e)
        {
            // The name is trimmed before the empty check, so a name of only spaces is rejected.
            string name = _quickAreaName.Text.Trim();
            if (string.IsNullOrEmpty(name))
            {
                MessageBox.Show("Ingresá el nombre de la zona.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            _quickStatus.ForeColor = TelrevioTheme.TextMuted;
            _quickStatus.Text = "Creando mesas…";

            try
            {
                // An area found by this name is reused; only when the lookup returns null is a new
                // area created. The tables are then added to whichever one comes back.
                TableAreaInfo area = _tables.FindAreaByName(name) ?? _tables.CreateArea(name);
                // Guards both branches: an area object without an Id can't be used for BulkCreate,
                // so this is raised as an error shown in _quickStatus.
                if (string.IsNullOrEmpty(area.Id))
                {
                    throw new InvalidOperationException("No se pudo crear la zona. Intentá de nuevo.");
                }

                int count = (int)_quickCount.Value;
                int capacity = (int)_quickCapacity.Value;
                int startAt = (int)_quickStart.Value;

                // The specs are built from the start number, count and capacity read just above,
                // in that argument order.
                IList<Dictionary<string, object>> specs = TablesApi.BuildUniformSpecs(startAt, count, capacity);
                BulkCreateTablesResult result = _tables.BulkCreate(area.Id, specs);

                // The return value isn't checked here. The branches below overwrite _quickStatus,
                // and tablesNow counts whatever _areas holds afterward.
                ReloadAreas();

                // Total tables across all loaded areas, used to tell a skipped run whose tables
                // are visible apart from one where nothing could be loaded.
                int tablesNow = _areas
                    .SelectMany(a => a.Tables ?? new List<TableInfo>())
                    .Count();

                // Branch choice, for example: Created 10 shows success. Created 0 and Skipped 10
                // with tables loaded is also success. Created 0 and Skipped 10 with no tables
                // loaded is an error hinting at a higher start. Created 0 and Skipped 0 falls to
                // the final error.
                if (result.Created > 0)
                {
                    _quickStatus.ForeColor = TelrevioTheme.Success;
                    _quickStatus.Text = string.Format("Listo: {0} mesa(s) creada(s).", result.Created);
                    // The dialog stays open so the user can keep working (setting DialogResult
                    // would close it); the main window reloads the floor when it closes.
                }
                else if (result.Skipped > 0 && tablesNow > 0)
                {
                    _quickStatus.ForeColor = TelrevioTheme.Success;
                    _quickStatus.Text = string.Format(
                        "Esas mesas ya existían ({0}). Ya podés usarlas en el salón.",
                        result.Skipped);
                }
                else if (result.Skipped > 0 && tablesNow == 0)
                {
                    _quickStatus.ForeColor = TelrevioTheme.Error;
                    _quickStatus.Text =
                        "El servidor dice que las mesas ya existen, pero no las pudimos cargar. " +
                        "Probá cerrar y volver a abrir la app, o cambiá «Numerar desde» a un número más alto.";
                }
                else
                {
                    _quickStatus.ForeColor = TelrevioTheme.Error;
                    _quickStatus.Text = "No se creó ninguna mesa. Revisá los datos e intentá de nuevo.";
                }
            }
            catch (Exception ex)
            {
                // Catches failures from the lookup, area creation and bulk creation. The quick tab
                // reports them in its label instead of a message box.
                _quickStatus.ForeColor = TelrevioTheme.Error;
                _quickStatus.Text = ex.Message;
            }
        }

        private TableAreaInfo FindAreaByName(string name)
        {
            // Delegates to TablesApi.FindAreaByName.
            return _tables.FindAreaByName(name);
        }

        private void OnNewArea(object sender, EventArgs e)
        {
            // The last constructor argument, "Terraza", is passed to the prompt along with its
            // title and label.
            using (PromptDialog dlg = new PromptDialog("Nueva zona", "Nombre de la zona:", "Terraza"))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                string name = dlg.Value.Trim();
                // A blank name after trimming cancels quietly, without an API call.
                if (string.IsNullOrEmpty(name))
                {
                    return;
                }

                try
                {
                    _tables.CreateArea(name);
                    // If the reload fails, its error text stays in _manageStatus and the success
                    // message is skipped.
                    if (!ReloadAreas())
                        return;
                    // Selects the new area by a case-insensitive name match, taking the first
                    // match. If none matches, the selection BindAreaPicker restored is kept.
                    for (int i = 0; i < _areaPicker.Items.Count; i++)
                    {
                        TableAreaInfo item = _areaPicker.Items[i] as TableAreaInfo;
                        if (item != null && string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase))
                        {
                            _areaPicker.SelectedIndex = i;
                            break;
                        }
                    }
                    _manageStatus.ForeColor = TelrevioTheme.Success;
                    _manageStatus.Text = "Zona «" + name + "» creada.";
                }
                catch (Exception ex)
                {
                    // Manage-tab API errors go to a message box, while reload errors go to the
                    // status labels.
                    MessageBox.Show(ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        private void OnAddSingle(object sender, EventArgs e)
        {
            // SelectedItem is null when no areas exist, since "no-area" is never in the picker.
            TableAreaInfo area = _areaPicker.SelectedItem as TableAreaInfo;
            if (area == null)
            {
                MessageBox.Show(
                    "Creá una zona primero (pestaña Configuración rápida o Nueva zona).",
                    Text,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            // The number is free text and is not required to be numeric; only non-numeric numbers
            // are skipped later by the next-number suggestion.
            string number = _singleNumber.Text.Trim();
            if (string.IsNullOrEmpty(number))
            {
                MessageBox.Show("Ingresá el número de mesa.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            try
            {
                // area is the object read before the reload, and only its Id is used afterward.
                _tables.CreateTable(area.Id, number, (int)_singleCapacity.Value);
                if (!ReloadAreas())
                    return;
                // Reselects the area by Id in the rebuilt picker. If the Id is no longer present,
                // the selection is left unchanged.
                SelectArea(area.Id);
                _manageStatus.ForeColor = TelrevioTheme.Success;
                _manageStatus.Text = "Mesa " + number + " agregada.";
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void OnDeleteSelected(object sender, EventArgs e)
        {
            // Only the first selected row is used below, even when several rows are selected.
            if (_tablesList.SelectedItems.Count == 0)
            {
                MessageBox.Show("Seleccioná una mesa de la lista.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The Tag set in BindTablesList. A row without a TableInfo tag returns silently.
            TableInfo table = _tablesList.SelectedItems[0].Tag as TableInfo;
            if (table == null)
            {
                return;
            }

            if (MessageBox.Show(
                    "¿Eliminar mesa " + table.Number + "?",
                    Text,
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return;
            }

            try
            {
                // Deletes by the table's Id from the cached TableInfo. The confirmation and status
                // text use its Number.
                _tables.DeleteTable(table.Id);
                if (!ReloadAreas())
                    return;
                _manageStatus.ForeColor = TelrevioTheme.Success;
                _manageStatus.Text = "Mesa " + table.Number + " eliminada.";
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void OnRenameArea(object sender, EventArgs e)
        {
            TableAreaInfo area = _areaPicker.SelectedItem as TableAreaInfo;
            // Rejects having no selection and the "no-area" Id before opening the prompt.
            if (area == null || area.Id == "no-area")
            {
                MessageBox.Show("Seleccioná una zona válida.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Pre-fills the prompt with the current name.
            using (PromptDialog dlg = new PromptDialog("Renombrar zona", "Nuevo nombre:", area.Name))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                string name = dlg.Value.Trim();
                if (string.IsNullOrEmpty(name))
                {
                    return;
                }

                try
                {
                    // After the reload, BindAreaPicker reselects by Id, so the renamed area stays
                    // selected under its new name.
                    _tables.UpdateArea(area.Id, name);
                    if (!ReloadAreas())
                        return;
                    _manageStatus.ForeColor = TelrevioTheme.Success;
                    _manageStatus.Text = "Zona renombrada.";
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        private void OnDeleteArea(object sender, EventArgs e)
        {
            TableAreaInfo area = _areaPicker.SelectedItem as TableAreaInfo;
            if (area == null || area.Id == "no-area")
            {
                MessageBox.Show("Seleccioná una zona válida.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The count comes from the cached tables of the last reload, used only to word the
            // confirmation. For example, 5 tables gives "¿Eliminar «Terraza» y sus 5 mesa(s)?".
            int tableCount = area.Tables != null ? area.Tables.Count : 0;
            string msg = tableCount > 0
                ? string.Format("¿Eliminar «{0}» y sus {1} mesa(s)?", area.Name, tableCount)
                : string.Format("¿Eliminar la zona «{0}»?", area.Name);

            if (MessageBox.Show(msg, Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            {
                return;
            }

            try
            {
                // Once the area is gone, BindAreaPicker can't find its Id and selects the first
                // remaining area, or clears the list if none is left.
                _tables.DeleteArea(area.Id);
                if (!ReloadAreas())
                    return;
                _manageStatus.ForeColor = TelrevioTheme.Success;
                _manageStatus.Text = "Zona eliminada.";
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Linear search by Id. Setting SelectedIndex raises SelectedIndexChanged only if the index
        /// actually changes, and no match leaves the selection as it was.
        /// </summary>
        private void SelectArea(string areaId)
        {
            for (int i = 0; i < _areaPicker.Items.Count; i++)
            {
                TableAreaInfo item = _areaPicker.Items[i] as TableAreaInfo;
                if (item != null && item.Id == areaId)
                {
                    _areaPicker.SelectedIndex = i;
                    return;
                }
            }
        }
    }
}
