/*
 * Shows a single line of keyboard shortcuts for the current screen state. A fixed lead column
 * holds the operation-mode badge, an optional badge echoing the typed buffer, and a section label,
 * followed by a scrolling row of key hints. Setting Mode, Buffer, MenuSessionActive or
 * WorkflowStep rebuilds the whole hint row. After each rebuild or resize the bar measures the row
 * and shows a "›" marker at its right edge when the hints overflow.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace WelveNor.Ui {
    public sealed class SalonKeyboardHintsBarControl : Panel {
        /// <summary>
        /// Starts in Salon mode, matching the Salon badge built in the constructor.
        /// </summary>
        private SalonOperationMode _mode = SalonOperationMode.Salon;
        private string _buffer = string.Empty;
        private bool _menuSessionActive;
        /// <summary>
        /// Read only in Salon mode with a menu session open. Values of 1 or less, exactly 2, and
        /// anything higher select three different hint sets.
        /// </summary>
        private int _workflowStep;
        private readonly FlowLayoutPanel _hintsFlow;
        private readonly TelrevioBadge _modeBadge;
        private readonly TelrevioBadge _bufferBadge;
        private readonly TelrevioBadge _sectionLabel;
        private readonly Label _scrollHint;

        public SalonKeyboardHintsBarControl() {
            Dock = DockStyle.Top;
            Height = 38;
            MinimumSize = new Size(200, 38);
            BackColor = TelrevioTheme.BrandAmberSoft;
            Padding = new Padding(10, 6, 10, 6);
            DoubleBuffered = true;

            _modeBadge = TelrevioBadge.ForOperationMode(SalonOperationMode.Salon);
            _bufferBadge = new TelrevioBadge(string.Empty, TelrevioBadgeVariant.Buffer) { Visible = false };
            _sectionLabel = new TelrevioBadge("ATAJOS", TelrevioBadgeVariant.Section) {
                Margin = new Padding(0, 1, 4, 0),
            };

            // Turning off wrapping keeps the hints on one line. AutoScroll lets an overlong row
            // scroll sideways instead of growing the bar.
            _hintsFlow = new FlowLayoutPanel {
                Dock = DockStyle.Fill,
                WrapContents = false,
                AutoSize = false,
                AutoScroll = true,
                BackColor = BackColor, };
            // These handlers are attached before _scrollHint exists, which is why UpdateScrollHint
            // checks for null.
            _hintsFlow.ControlAdded += (_, __) => UpdateScrollHint();
            _hintsFlow.ControlRemoved += (_, __) => UpdateScrollHint();
            _hintsFlow.Resize += (_, __) => UpdateScrollHint();

            var leadFlow = new FlowLayoutPanel {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = false,
                BackColor = BackColor,
                Margin = new Padding(0), };
            leadFlow.Controls.Add(_modeBadge);
            leadFlow.Controls.Add(_bufferBadge);
            leadFlow.Controls.Add(_sectionLabel);

            // Column 0 auto-sizes to the badges, and column 1 takes all the remaining width for
            // the hints.
            var layout = new TableLayoutPanel {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                BackColor = BackColor,
                Margin = new Padding(0), };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            layout.Controls.Add(leadFlow, 0, 0);
            layout.Controls.Add(_hintsFlow, 1, 0);

            // The arrow sits directly on the bar rather than in the table, and is brought to the
            // front so it draws over the hint row.
            _scrollHint = new Label {
                Text = "›",
                AutoSize = true,
                Font = TelrevioTheme.UiFont(14f, FontStyle.Bold),
                ForeColor = TelrevioTheme.TextSecondary,
                BackColor = Color.Transparent,
                Visible = false,
                Anchor = AnchorStyles.Top | AnchorStyles.Right, };

            Controls.Add(layout);
            Controls.Add(_scrollHint);
            _scrollHint.BringToFront();

            Paint += (s, e) => TelrevioTheme.PaintPanelHead(e.Graphics, ClientRectangle);
            Resize += (_, __) => UpdateScrollHint();
            RefreshHints();
        }

        /// <summary>
        /// Unlike MenuSessionActive and WorkflowStep, this setter rebuilds even when the value is
        /// unchanged.
        /// </summary>
        public SalonOperationMode Mode {
            get { return _mode; }
            set {
                _mode = value;
                RefreshHints();
            }
        }

        public string Buffer {
            get { return _buffer; }
            set {
                // Null is stored as empty, which hides the buffer badge; any text shows it. Every
                // assignment rebuilds the hints.
                _buffer = value ?? string.Empty;
                _bufferBadge.Text = _buffer;
                _bufferBadge.Visible = _buffer.Length > 0;
                RefreshHints();
            }
        }

        public bool MenuSessionActive {
            get { return _menuSessionActive; }
            set {
                if (_menuSessionActive == value)
                    return;
                _menuSessionActive = value;
                RefreshHints();
            }
        }

        public int WorkflowStep {
            get { return _workflowStep; }
            set {
                if (_workflowStep == value)
                    return;
                _workflowStep = value;
                RefreshHints();
            }
        }

        /// <summary>
        /// In Salon mode without a session it shows table-entry keys. With a session, the step
        /// chooses dish entry (1 or less), kitchen (2) or billing (3 and above), each followed by
        /// Esc. Any other mode gets order-entry keys. Delivery adds dish keys or zone and payment
        /// keys, depending on the session, plus edit and void, and the F2 label differs between
        /// Delivery and the other modes.
        /// </summary>
        private void RefreshHints() {
            ApplyModeBadge();
            // The old hints are disposed (which also removes them), so each rebuild does not
            // leave their handles behind.
            while (_hintsFlow.Controls.Count > 0)
                _hintsFlow.Controls[0].Dispose();
            if (_mode == SalonOperationMode.Salon) {
                if (!_menuSessionActive) {
                    AddHint("0-9 ↵", "Mesa");
                    AddHint("* / −", "Foco");
                    AddHint("Esc", "Borrar");
                    AddHint("F6", "Actualizar");
                    AddHint("F10/F9", "Caja");
                    AddHint("Ctrl+Shift+T", "Terminal");
                    AddHint("Ctrl+Shift+L", "Layout");
                } else {
                    // The 1-or-less test also covers 0 and negative steps.
                    if (_workflowStep <= 1) {
                        AddHint("↑↓←→", "Platos");
                        AddHint("abc /", "Buscar");
                        AddHint("+", "Cuenta");
                        AddHint("[ ]", "Cat.");
                        AddHint("PgUp/Dn", "Cant.");
                        AddHint("F8 ↵", "Cocina");
                    } else if (_workflowStep == 2) {
                        AddHint("F4", "Cocina");
                        AddHint("F7", "Comanda");
                        AddHint("F6", "Actualizar");
                    } else {
                        AddHint("F1", "Ticket");
                        AddHint("F12", "Factura");
                        AddHint("F5", "Opciones");
                        AddHint("F3", "Liberar");
                    }
                    AddHint("Esc", "Borrar");
                }
            } else {
                AddHint("0-9 ↵", "Pedido");
                if (_mode == SalonOperationMode.Delivery) {
                    if (_menuSessionActive) {
                        AddHint("↑↓←→", "Platos");
                        AddHint("+", "Cuenta");
                        AddHint("F8 ↵", "Cocina");
                    } else {
                        AddHint("1-9", "Zona");
                        AddHint("1-5", "Pago");
                    }
                    AddHint("F4", "Cocina");
                    AddHint("E", "Editar");
                    AddHint("F11", "Anular");
                }
                AddHint("↑↓", "Navegar");
                AddHint("Esc", "Limpiar");
                AddHint("F6", "Actualizar");
                AddHint("F3", "Listo");
                AddHint("F2", _mode == SalonOperationMode.Delivery ? "Despachar" : "Entregar");
                AddHint("F7", "Comanda");
                AddHint("−", "Salón");
            }
            UpdateScrollHint();
        }

        /// <summary>
        /// Adds up each hint's width plus its horizontal margins and compares the total with the
        /// row's visible width. For example, ten hints 90 pixels wide with 3-pixel margins need 960
        /// pixels, so a 700-pixel row shows the arrow.
        /// </summary>
        private void UpdateScrollHint() {
            if (_scrollHint == null || _hintsFlow == null)
                return;
            int total = 0;
            foreach (Control c in _hintsFlow.Controls)
                total += c.Width + c.Margin.Left + c.Margin.Right;
            bool overflow = _hintsFlow.Controls.Count > 0 && total > _hintsFlow.ClientSize.Width;
            _scrollHint.Visible = overflow;
            // Places the arrow 6 pixels in from the bar's right edge, centred vertically.
            if (overflow)
                _scrollHint.Location = new Point(Width - _scrollHint.Width - 6, (Height - _scrollHint.Height) / 2);
        }

        /// <summary>
        /// Delivery and Counter get their own text and variant. Salon and any other value fall
        /// through to the Salon look.
        /// </summary>
        private void ApplyModeBadge() {
            switch (_mode) {
                case SalonOperationMode.Delivery:
                    _modeBadge.Text = "DOM *";
                    _modeBadge.Variant = TelrevioBadgeVariant.ModeDelivery;
                    break;
                case SalonOperationMode.Counter:
                    _modeBadge.Text = "MOST /";
                    _modeBadge.Variant = TelrevioBadgeVariant.ModeCounter;
                    break;
                default:
                    _modeBadge.Text = "SALÓN −";
                    _modeBadge.Variant = TelrevioBadgeVariant.ModeSalon;
                    break;
            }
        }

        /// <summary>
        /// Each hint is a new control, which the next RefreshHints disposes.
        /// </summary>
        private void AddHint(string keys, string label) {
            _hintsFlow.Controls.Add(new TelrevioKbdHint(keys, label));
        }
    }
}
