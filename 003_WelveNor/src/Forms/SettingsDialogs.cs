/*
 * Three modal dialogs share one pattern: the constructor builds controls inside a
 * TelrevioDialogShell, mounts it on the form, and exposes the outcome through properties with
 * private setters that are set just before DialogResult becomes OK. PrintSettingsDialog maps a
 * PrintConfig onto controls and builds a new PrintConfig from them on save or test.
 * DishModifierDialog shows one checkable list per modifier group and turns the checked options
 * into session modifiers once every group passes its min/max limits. FloorTerminalSetupDialog
 * either picks an existing active terminal or collects a name for a new one.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Windows.Forms;
using Telrevio.Salon.Core.Config;
using Telrevio.Salon.Core.Models;
using WelveNor.Ui;
using Telrevio.Salon.Print;

namespace WelveNor.Forms
{
    /// <summary>
    /// Edits a PrintConfig: the constructor copies each setting into a control, and ReadConfig
    /// rebuilds a PrintConfig from those controls for both saving and the test print.
    /// </summary>
    public sealed class PrintSettingsDialog : TelrevioMetroForm
    {
        private readonly TelrevioStyledCheckBox _enabled;
        private readonly ComboBox _mode;
        private readonly ComboBox _printer;
        private readonly TelrevioStyledInput _host;
        private readonly TelrevioNumberStepper _port;
        private readonly ComboBox _paper;
        private readonly ComboBox _kitchenPrinter;

        public PrintConfig ResultConfig
        {
            get;
            private set;
        }

        public PrintSettingsDialog(PrintConfig current)
        {
            if (current == null)
            {
                current = new PrintConfig();
            }
            // ResultConfig starts as the given config, or a fresh PrintConfig when null was
            // passed, so a caller reading it after Cancel gets the unchanged input.
            ResultConfig = current;

            ConfigureAsDialog("Impresión térmica", new Size(500, 520));

            TelrevioDialogShell shell = TelrevioDialogShell.Create("IMPRESIÓN TÉRMICA", null, null, "Cancelar", "Guardar");

            _enabled = shell.Stack.AddCheckBox("Habilitar impresión ESC/POS", current.Enabled);

            TelrevioComboField modeField = new TelrevioComboField("Modo");
            _mode = modeField.Combo;
            _mode.DropDownStyle = ComboBoxStyle.DropDownList;
            _mode.Items.Add("USB (Windows)");
            _mode.Items.Add("Red TCP :9100");
            // Index 1 means TCP; any other PrinterMode, including null or "usb", selects USB, and
            // ReadConfig maps the index back to "tcp" or "usb".
            _mode.SelectedIndex = string.Equals(current.PrinterMode, "tcp", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
            shell.Stack.AddField(modeField);

            TelrevioComboField printerField = new TelrevioComboField("Impresora USB");
            _printer = printerField.Combo;
            _printer.DropDownStyle = ComboBoxStyle.DropDownList;
            foreach (string name in PrinterSettings.InstalledPrinters)
            {
                _printer.Items.Add(name);
            }
            if (!string.IsNullOrEmpty(current.PrinterName))
            {
                // A saved printer that is not installed here stays listed, so saving keeps it.
                if (!_printer.Items.Contains(current.PrinterName))
                    _printer.Items.Add(current.PrinterName);
                _printer.SelectedItem = current.PrinterName;
            }
            else if (_printer.Items.Count > 0)
            {
                // With no saved name, the first installed printer is preselected; with none
                // installed, SelectedItem stays null and ReadConfig stores PrinterName as null.
                _printer.SelectedIndex = 0;
            }
            shell.Stack.AddField(printerField);

            shell.Stack.AddField(TelrevioTheme.CreateFieldLabel("IP / PUERTO (MODO RED)"));

            // The host is not checked here; ReadConfig only trims it.
            _host = new TelrevioStyledInput(false) { Text = current.PrinterHost ?? string.Empty };
            shell.Stack.AddField(_host);

            _port = new TelrevioNumberStepper
            {
                Minimum = 1,
                Maximum = 65535,
                Value = current.PrinterPort > 0 ? current.PrinterPort : 9100
            };
            shell.Stack.AddField(_port);

            TelrevioComboField paperField = new TelrevioComboField("Ancho papel");
            _paper = paperField.Combo;
            _paper.DropDownStyle = ComboBoxStyle.DropDownList;
            _paper.Items.Add("80 mm");
            _paper.Items.Add("58 mm");
            // Only a width of exactly 58 selects 58 mm; any other value, such as 0 or 76, shows 80
            // mm and saves as 80.
            _paper.SelectedIndex = current.PaperWidth == 58 ? 1 : 0;
            shell.Stack.AddField(paperField);

            TelrevioComboField kitchenField = new TelrevioComboField("Impresora cocina (opcional)");
            _kitchenPrinter = kitchenField.Combo;
            _kitchenPrinter.DropDownStyle = ComboBoxStyle.DropDownList;
            // Index 0 is the "same printer" entry, not a printer name; ReadConfig skips it when
            // setting KitchenPrinterName.
            _kitchenPrinter.Items.Add("(misma impresora)");
            foreach (string name in PrinterSettings.InstalledPrinters)
            {
                _kitchenPrinter.Items.Add(name);
            }
            if (!string.IsNullOrEmpty(current.KitchenPrinterName))
            {
                // As with the USB printer, a saved kitchen printer missing from this machine is
                // appended so it survives a save.
                if (!_kitchenPrinter.Items.Contains(current.KitchenPrinterName))
                    _kitchenPrinter.Items.Add(current.KitchenPrinterName);
                _kitchenPrinter.SelectedItem = current.KitchenPrinterName;
            }
            else
            {
                _kitchenPrinter.SelectedIndex = 0;
            }
            shell.Stack.AddField(kitchenField);

            TelrevioButton testBtn = new TelrevioButton("Probar impresión", TelrevioButtonVariant.Secondary)
            {
                Width = 180,
                Height = 40,
                Margin = new Padding(0, 0, 0, 10)
            };
            // The test uses the unsaved control values, so settings can be tried before Guardar is
            // pressed.
            testBtn.Click += delegate { RunTest(); };
            shell.Stack.AddField(testBtn);

            shell.Footer.CancelButton.Click += delegate
            {
                DialogResult = DialogResult.Cancel;
                Close();
            };
            shell.Footer.PrimaryButton.Click += delegate
            {
                // Saving replaces ResultConfig with a new object rather than changing the config
                // the dialog was opened with.
                ResultConfig = ReadConfig();
                DialogResult = DialogResult.OK;
                Close();
            };
            shell.Mount(this);
            AcceptButton = shell.Footer.PrimaryButton;
            CancelButton = shell.Footer.CancelButton;
        }

        /// <summary>
        /// Builds a new PrintConfig, so any PrintConfig property not assigned here takes its
        /// constructor default instead of the value in the config the dialog was opened with.
        /// </summary>
        private PrintConfig ReadConfig()
        {
            PrintConfig c = new PrintConfig
            {
                Enabled = _enabled.Checked,
                PrinterMode = _mode.SelectedIndex == 1 ? "tcp" : "usb",
                PrinterName = _printer.SelectedItem != null ? _printer.SelectedItem.ToString() : null,
                PrinterHost = _host.Text != null ? _host.Text.Trim() : null,
                PrinterPort = _port.Value,
                PaperWidth = _paper.SelectedIndex == 1 ? 58 : 80
            };
            // KitchenPrinterName is assigned only for a real printer after the "same printer"
            // entry; otherwise it keeps its default.
            if (_kitchenPrinter.SelectedIndex > 0 && _kitchenPrinter.SelectedItem != null)
            {
                c.KitchenPrinterName = _kitchenPrinter.SelectedItem.ToString();
            }
            return c;
        }

        /// <summary>
        /// Builds a test page for the chosen paper width and sends it through PrintDispatcher; any
        /// exception is shown as a warning with its message and the dialog stays open.
        /// </summary>
        private void RunTest()
        {
            try
            {
                PrintConfig cfg = ReadConfig();
                byte[] data = PrintDispatcher.BuildTestPage(cfg.PaperWidth);
                PrintDispatcher.Send(cfg, data, false);
                MessageBox.Show(this, "Comanda de prueba enviada.", "Impresión", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Impresión", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }

    /// <summary>
    /// Builds one CheckedListBox per modifier group and keeps them in _groupLists in the same order
    /// as _groups, so OnConfirm can pair group and list by index.
    /// </summary>
    public sealed class DishModifierDialog : TelrevioMetroForm
    {
        private readonly IList<ModifierGroupInfo> _groups;
        private readonly IList<CheckedListBox> _groupLists = new List<CheckedListBox>();

        public IList<SessionItemModifierInfo> SelectedModifiers
        {
            get;
            private set;
        }

        public DishModifierDialog(string dishName, IList<ModifierGroupInfo> groups)
        {
            // Null groups become an empty list: no sections are drawn and Agregar returns an empty
            // SelectedModifiers.
            _groups = groups ?? new List<ModifierGroupInfo>();

            ConfigureAsDialog("Opciones · " + (dishName ?? "Plato"), new Size(440, 480));

            TelrevioDialogShell shell = TelrevioDialogShell.Create(null, dishName ?? "Plato", "Elegí las opciones del plato", "Cancelar", "Agregar");

            foreach (ModifierGroupInfo group in _groups)
            {
                Panel section = new Panel
                {
                    AutoSize = true,
                    MinimumSize = new Size(200, 44),
                    BackColor = TelrevioTheme.CardBg,
                    Margin = new Padding(0, 0, 0, 10)
                };
                // Required groups get a trailing " *" on their title.
                Label title = TelrevioTheme.CreateFieldLabel(group.Name + (group.Required ? " *" : string.Empty));
                title.Dock = DockStyle.Top;
                title.Margin = new Padding(0, 0, 0, 4);

                CheckedListBox list = new CheckedListBox
                {
                    Height = Math.Min(140, 24 + group.Options.Count * 22),
                    Dock = DockStyle.Top,
                    CheckOnClick = true,
                    BorderStyle = BorderStyle.FixedSingle,
                    Font = TelrevioTheme.UiFont(8.5f),
                    BackColor = TelrevioTheme.BgSurface
                };
                foreach (ModifierOptionInfo opt in group.Options)
                {
                    string label = opt.Name;
                    // Options with a zero price adjustment show only their name.
                    if (opt.PriceAdjustment != 0)
                    {
                        label = label + "  +" + MoneyFormat.Pesos(opt.PriceAdjustment);
                    }
                    // The label is shown; OnConfirm reads the option at the same index of
                    // group.Options. IsDefault decides which options start checked.
                    list.Items.Add(label, opt.IsDefault);
                }
                _groupLists.Add(list);
                // Dock=Top stacks from the last added, so the title goes in after its list.
                section.Controls.Add(list);
                section.Controls.Add(title);
                shell.Stack.AddField(section);
            }

            shell.Footer.CancelButton.Click += delegate
            {
                DialogResult = DialogResult.Cancel;
                Close();
            };
            shell.Footer.PrimaryButton.Click += OnConfirm;
            shell.Mount(this);
            AcceptButton = shell.Footer.PrimaryButton;
            CancelButton = shell.Footer.CancelButton;
        }

        /// <summary>
        /// Checks groups in order; the first group that fails its limits shows a warning and
        /// returns, leaving the dialog open and SelectedModifiers unchanged. Only when every group
        /// passes are the picks stored and the dialog closed with OK.
        /// </summary>
        private void OnConfirm(object sender, EventArgs e)
        {
            List<SessionItemModifierInfo> picked = new List<SessionItemModifierInfo>();

            for (int g = 0; g < _groups.Count; g++)
            {
                ModifierGroupInfo group = _groups[g];
                CheckedListBox list = _groupLists[g];
                List<ModifierOptionInfo> chosen = new List<ModifierOptionInfo>();
                for (int i = 0; i < list.Items.Count; i++)
                {
                    if (list.GetItemChecked(i))
                    {
                        // Item index i maps to group.Options[i] because the items were added in
                        // that order; null options are skipped.
                        ModifierOptionInfo opt = group.Options[i];
                        if (opt != null)
                        {
                            chosen.Add(opt);
                        }
                    }
                }

                // Required raises the minimum to at least 1: Required with MinSelect 0 needs 1,
                // with MinSelect 2 needs 2; a non-required group with MinSelect 0 accepts no
                // selection.
                int min = group.Required ? Math.Max(1, group.MinSelect) : group.MinSelect;
                if (chosen.Count < min)
                {
                    MessageBox.Show(this, "Seleccioná al menos una opción en \"" + group.Name + "\".", "Modificadores", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // MaxSelect is compared as given, so a group with MaxSelect 0 rejects any checked
                // option.
                if (chosen.Count > group.MaxSelect)
                {
                    MessageBox.Show(this, "Máximo " + group.MaxSelect + " en \"" + group.Name + "\".", "Modificadores", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                foreach (ModifierOptionInfo opt in chosen)
                {
                    // Only Id, Name and PriceAdjustment are copied; the formatted price suffix
                    // from the list label is not part of the name.
                    picked.Add(new SessionItemModifierInfo
                    {
                        ModifierId = opt.Id,
                        Name = opt.Name,
                        PriceAdjustment = opt.PriceAdjustment
                    });
                }
            }

            SelectedModifiers = picked;
            DialogResult = DialogResult.OK;
            Close();
        }
    }

    /// <summary>
    /// Lets this PC either pick an active terminal, giving SelectedTerminal, or enter a name for a
    /// new one, giving NewTerminalName with CreateMode true. Two panels hold the two modes, and
    /// _pickBtn acts differently depending on which is showing.
    /// </summary>
    public sealed class FloorTerminalSetupDialog : TelrevioMetroForm
    {
        private readonly TelrevioStyledListBox _list;
        private readonly TextBox _nameInput;
        private readonly Panel _pickPanel;
        private readonly Panel _createPanel;
        private readonly TelrevioButton _pickBtn;

        public RestaurantTerminalInfo SelectedTerminal
        {
            get;
            private set;
        }

        public string NewTerminalName
        {
            get;
            private set;
        }

        /// <summary>
        /// Set to true as soon as the create panel is shown, and no path sets it back, so callers
        /// must also check DialogResult.
        /// </summary>
        public bool CreateMode
        {
            get;
            private set;
        }

        public FloorTerminalSetupDialog(IList<RestaurantTerminalInfo> terminals)
        {
            IList<RestaurantTerminalInfo> list = terminals;
            if (terminals == null)
            {
                list = new List<RestaurantTerminalInfo>();
            }

            ConfigureAsDialog("Identificá esta PC", new Size(460, 420));

            // Unlike the other two dialogs, no button labels are passed; the actions sit in the
            // button row added through AddBodyFooter, and AcceptButton and CancelButton are not
            // assigned.
            TelrevioDialogShell shell = TelrevioDialogShell.Create("IDENTIFICÁ ESTA PC", null, null);

            shell.Stack.AddBodyText("Etiquetá el equipo para trazabilidad en caja e historial.\nTodas las PCs pueden operar igual.");

            _pickPanel = new Panel
            {
                Height = 200,
                BackColor = TelrevioTheme.CardBg,
                Margin = new Padding(0, 0, 0, 10)
            };
            _list = new TelrevioStyledListBox { Dock = DockStyle.Fill, DisplayMember = "Name" };
            foreach (RestaurantTerminalInfo t in list)
            {
                // Inactive terminals are left out, so they cannot be picked here.
                if (t.IsActive)
                {
                    _list.Items.Add(t);
                }
            }
            _list.DoubleClick += delegate { ConfirmPick(); };
            _pickPanel.Controls.Add(_list);

            if (_list.Items.Count == 0)
            {
                // With no active terminals the list is swapped for an empty-state widget; _list
                // stays in memory, empty, and later count checks still read it.
                _pickPanel.Controls.Clear();
                _pickPanel.Controls.Add(new SalonWidgetEmptyState
                {
                    Dock = DockStyle.Fill,
                    Title = "Sin PCs registradas",
                    Subtitle = "Registrá esta PC con un nombre."
                });
            }

            _createPanel = new Panel
            {
                Height = 140,
                BackColor = TelrevioTheme.CardBg,
                Visible = false
            };
            TelrevioFormField nameField = new TelrevioFormField("Nombre (ej. Caja 1, Barra)", false);
            _nameInput = nameField.Input;
            nameField.Dock = DockStyle.Top;
            _createPanel.Controls.Add(nameField);

            shell.Stack.AddField(_pickPanel);
            shell.Stack.AddField(_createPanel);

            TelrevioButtonRow row = new TelrevioButtonRow();
            // The label depends on whether any terminal is listed; ShowCreateMode later sets it to
            // "Registrar PC" in every case.
            _pickBtn = row.AddButton(_list.Items.Count > 0 ? "Usar seleccionada" : "Registrar PC", TelrevioButtonVariant.Primary, 55f);
            TelrevioButton createBtn = row.AddButton("Registrar otra PC", TelrevioButtonVariant.Ghost, 45f);

            // Order matters: a visible create panel means the name is confirmed, an empty list
            // first switches to create mode, and only otherwise is the selection used.
            _pickBtn.Click += delegate
            {
                if (_createPanel.Visible)
                {
                    ConfirmCreate();
                }
                else if (_list.Items.Count == 0)
                {
                    ShowCreateMode();
                }
                else
                {
                    ConfirmPick();
                }
            };
            createBtn.Click += delegate { ShowCreateMode(); };
            shell.AddBodyFooter(row);
            shell.Mount(this);

            // With no active terminals the dialog opens straight in create mode, so the first
            // click on the main button tries to register the typed name.
            if (_list.Items.Count == 0)
            {
                ShowCreateMode();
            }
        }

        /// <summary>
        /// One-way switch: hides the picker, shows the name field, focuses it and relabels the main
        /// button; nothing switches back to pick mode.
        /// </summary>
        private void ShowCreateMode()
        {
            CreateMode = true;
            _pickPanel.Visible = false;
            // The stack lays out hidden children too: the list leaves it so the name field moves up.
            if (_pickPanel.Parent is TelrevioFormStack stack)
            {
                stack.Controls.Remove(_pickPanel);
                stack.RelayoutChildren();
            }
            _createPanel.Visible = true;
            _nameInput.Focus();
            _pickBtn.Text = "Registrar PC";
        }

        private void ConfirmPick()
        {
            // With nothing selected, the first listed terminal is used; with an empty list the
            // method returns and the dialog stays open.
            RestaurantTerminalInfo pick = _list.SelectedItem as RestaurantTerminalInfo;
            if (pick == null && _list.Items.Count > 0)
            {
                pick = _list.Items[0] as RestaurantTerminalInfo;
            }
            if (pick == null)
            {
                return;
            }
            SelectedTerminal = pick;
            DialogResult = DialogResult.OK;
            Close();
        }

        private void ConfirmCreate()
        {
            // The name is trimmed before the length check: "A" or "  B  " is rejected, "Caja 1" is
            // accepted as typed without outer spaces.
            string name = (_nameInput.Text ?? string.Empty).Trim();
            if (name.Length < 2)
            {
                MessageBox.Show(this, "Ingresá un nombre de al menos 2 caracteres.", "PC", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            NewTerminalName = name;
            CreateMode = true;
            // OK with CreateMode true and NewTerminalName set tells the caller to register a new
            // terminal instead of using SelectedTerminal.
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
