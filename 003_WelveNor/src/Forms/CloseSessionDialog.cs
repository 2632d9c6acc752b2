/*
 * Builds, without sending it, a request to close and charge a session, after a preview from
 * FloorApi. Each change of receipt type or payment method runs RefreshPreview, which calls
 * PreviewClose and stores the total, the count of items not yet sent to the kitchen and a loaded
 * flag. UpdateConfirmState combines those with the fiscal document checks to enable Confirm.
 * Confirm and the equal-split button both validate through TryBuildCloseRequest, then set public
 * properties and close with OK. When the cloud is unreachable, only the internal ticket and the
 * options other than mercadopago stay. A CUIT lookup runs on a thread pool thread and returns
 * through BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Telrevio.Salon.Core.Api;
using Telrevio.Salon.Core.Models;
using WelveNor.Ui;

namespace WelveNor.Forms
{
    public sealed class CloseSessionDialog : TelrevioMetroForm
    {
        /// <summary>
        /// Source of the close preview and the CUIT lookup; the constructor rejects null here.
        /// </summary>
        private readonly FloorApi _floor;
        private readonly string _sessionId;
        /// <summary>
        /// Items to charge; sent with every preview and copied onto the final request in OnConfirm.
        /// </summary>
        private readonly IList<string> _itemIds;
        private readonly ComboBox _billingType;
        private readonly ComboBox _paymentMethod;
        private readonly TextBox _customerName;
        private readonly Panel _fiscalPanel;
        private ComboBox _docType;
        private TextBox _docNumber;
        private ComboBox _ivaCondition;
        private TelrevioComboField _ivaField;
        /// <summary>
        /// Built inside BuildFiscalPanel; LookupPadronAsync checks it for null before use.
        /// </summary>
        private TelrevioButton? _padronBtn;
        private readonly TelrevioButton _confirmButton;
        private readonly TelrevioHeroAmount _heroAmount;
        private readonly TelrevioMetaLine _discountLine;
        private readonly TelrevioMetaLine _partialLine;
        private readonly TelrevioMetaLine _pendingWarning;
        private readonly TelrevioMetaLine _splitLine;
        private readonly TelrevioNumberStepper _splitGuests;
        private readonly TelrevioMetaLine _offlineLine;
        /// <summary>
        /// Fixed at construction: offline, ApplyOfflineRestrictions trims the options, the ARCA
        /// button starts disabled, and TryBuildCloseRequest rejects fiscal receipts and
        /// mercadopago.
        /// </summary>
        private readonly bool _cloudReachable;
        /// <summary>
        /// Written by RefreshPreview and read by UpdateConfirmState, UpdateSplitLine and both
        /// confirm paths; a failed preview clears the loaded flag and the pending count but leaves
        /// the last total.
        /// </summary>
        private decimal _previewTotal;
        private int _pendingKitchenCount;
        private bool _previewLoaded;

        /// <summary>
        /// Set only by OnConfirm, with ItemIds filled in.
        /// </summary>
        public CloseSessionRequest? Request { get; private set; }
        /// <summary>
        /// These three are set only by OnEqualSplitClick; the template they carry has no ItemIds.
        /// </summary>
        public bool RequestEqualSplit { get; private set; }
        public int EqualSplitParts { get; private set; }
        public CloseSessionRequest? EqualSplitRequestTemplate { get; private set; }
        /// <summary>
        /// Read live from the box, trimmed, so it reflects any name filled in by the CUIT lookup.
        /// </summary>
        public string CustomerNameValue => (_customerName.Text ?? string.Empty).Trim();

        /// <summary>
        /// Controls are added to the shell stack top to bottom in creation order. The first preview
        /// runs during construction, when the receipt selection is set, and again on Shown.
        /// </summary>
        public CloseSessionDialog(
            FloorApi floor,
            string sessionId,
            IList<string> itemIds,
            CloseDialogPreset preset,
            string customerNamePreset,
            int defaultGuestCount,
            bool cloudReachable = true)
        {
            if (floor == null)
                throw new ArgumentNullException(nameof(floor));

            _floor = floor;
            _sessionId = sessionId;
            // A null list becomes empty, so PreviewClose and the request always get a list.
            _itemIds = itemIds ?? new List<string>();
            _cloudReachable = cloudReachable;

            ConfigureAsDialog("Cobrar cuenta", new Size(480, 640));

            var shell = TelrevioDialogShell.Create(
                null,
                "COBRAR CUENTA",
                "Teclas 1–5 · medio de pago · Enter confirma",
                "Cancelar",
                "Confirmar cobro");

            _heroAmount = shell.Stack.AddHeroAmount("—");
            _offlineLine = shell.Stack.AddMetaLine(TelrevioMetaTone.Warning);
            _discountLine = shell.Stack.AddMetaLine(TelrevioMetaTone.Muted);
            _partialLine = shell.Stack.AddMetaLine(TelrevioMetaTone.Muted);
            _pendingWarning = shell.Stack.AddMetaLine(TelrevioMetaTone.Warning);

            var billingField = new TelrevioComboField("COMPROBANTE");
            _billingType = billingField.Combo;
            _billingType.DropDownStyle = ComboBoxStyle.DropDownList;
            _billingType.Items.Add(new BillingOption("Ticket interno", "INTERNAL_TICKET"));
            _billingType.Items.Add(new BillingOption("Factura B", "FACTURA_B"));
            _billingType.Items.Add(new BillingOption("Factura C", "FACTURA_C"));
            _billingType.Items.Add(new BillingOption("Factura A", "FACTURA_A"));
            // A receipt change shows or hides the fiscal panel, switches the document type to CUIT
            // for Factura A, and reloads the preview.
            _billingType.SelectedIndexChanged += delegate {
                UpdateFiscalVisibility();
                ApplyFiscalDocDefaults();
                RefreshPreview();
            };
            shell.Stack.AddField(billingField);

            var payField = new TelrevioComboField("MEDIO DE PAGO");
            _paymentMethod = payField.Combo;
            _paymentMethod.DropDownStyle = ComboBoxStyle.DropDownList;
            _paymentMethod.Items.Add(new PaymentOption("1. Efectivo", "cash"));
            _paymentMethod.Items.Add(new PaymentOption("2. Débito", "debit-card"));
            _paymentMethod.Items.Add(new PaymentOption("3. Crédito", "credit-card"));
            _paymentMethod.Items.Add(new PaymentOption("4. Transferencia", "bank-transfer"));
            _paymentMethod.Items.Add(new PaymentOption("5. Mercado Pago", "mercadopago"));
            // Set before the handler is attached, so this selection does not run a preview.
            _paymentMethod.SelectedIndex = 0;
            _paymentMethod.SelectedIndexChanged += delegate { RefreshPreview(); };
            shell.Stack.AddField(payField);

            shell.Stack.AddMetaLine(TelrevioMetaTone.Secondary)
                .Set("1 Efectivo · 2 Débito · 3 Crédito · 4 Transfer · 5 MP", true);

            var customerField = new TelrevioFormField("CLIENTE (OPCIONAL)", false);
            _customerName = customerField.Input;
            if (!string.IsNullOrEmpty(customerNamePreset))
                _customerName.Text = customerNamePreset;
            shell.Stack.AddField(customerField);

            shell.Stack.AddField(TelrevioTheme.CreateFieldLabel("DIVIDIR CUENTA (REFERENCIA)"));
            // A non-positive guest count starts at 0, which hides the split line.
            _splitGuests = new TelrevioNumberStepper { Minimum = 0, Maximum = 99, Value = defaultGuestCount > 0 ? defaultGuestCount : 0, Width = 168 };
            _splitGuests.ValueChanged += delegate { UpdateSplitLine(); };
            shell.Stack.AddInlineRow(_splitGuests, new TelrevioHintLabel("comensales — habilita cobro en partes iguales"));

            _splitLine = shell.Stack.AddMetaLine(TelrevioMetaTone.Secondary);
            var splitButtonRow = new TelrevioButtonRow();
            var splitBtn = splitButtonRow.AddButton("Cobrar en partes iguales", TelrevioButtonVariant.Secondary, 100);
            splitBtn.Click += OnEqualSplitClick;
            // The row goes in the stack: as a second body footer it would take the place of the
            // Cancel/Confirm footer, which would end up hidden under the stack.
            splitButtonRow.Dock = DockStyle.None;
            shell.Stack.AddField(splitButtonRow);

            // Built before the receipt type is first selected, because that selection runs
            // handlers that read the fiscal panel, document and IVA controls.
            _fiscalPanel = BuildFiscalPanel();
            shell.Stack.AddField(_fiscalPanel);

            shell.Footer.CancelButton.Click += (s, e) =>
            {
                DialogResult = DialogResult.Cancel;
                Close();
            };
            // Assigned before the preset selection so UpdateConfirmState, run by the first
            // preview, can set its state.
            _confirmButton = shell.Footer.PrimaryButton;
            _confirmButton.Click += OnConfirm;

            shell.Mount(this);
            // Enter triggers Confirm and Escape triggers Cancel.
            AcceptButton = _confirmButton;
            CancelButton = shell.Footer.CancelButton;

            // InvoiceB maps to index 1 (Factura B) only when online; otherwise the internal ticket
            // at index 0.
            if (preset == CloseDialogPreset.InvoiceB && _cloudReachable)
                _billingType.SelectedIndex = 1;
            else
                _billingType.SelectedIndex = 0;

            // Runs after the preset selection; offline that selection is already 0, so removing
            // items 1 and up leaves it in place.
            ApplyOfflineRestrictions();

            // Shown runs the visibility and preview passes again.
            Shown += (s, e) =>
            {
                UpdateFiscalVisibility();
                RefreshPreview();
            };

            // The form sees key presses before the focused control, so digit keys can choose a
            // payment method from any non-text control.
            KeyPreview = true;
            KeyDown += OnDialogKeyDown;
        }

        /// <summary>
        /// Offline, Factura B, C and A are removed from the receipt list, going backward so indexes
        /// stay valid, and the mercadopago entry is removed from the payment list. The fallbacks at
        /// the end restore a selection if a removal left none.
        /// </summary>
        private void ApplyOfflineRestrictions()
        {
            if (_cloudReachable)
            {
                _offlineLine.Set(null, false);
                return;
            }

            _offlineLine.Set("Sin conexión al servidor: solo ticket interno y medios presenciales.", true);

            for (var i = _billingType.Items.Count - 1; i >= 1; i--)
                _billingType.Items.RemoveAt(i);

            for (var i = _paymentMethod.Items.Count - 1; i >= 0; i--)
            {
                if (_paymentMethod.Items[i] is PaymentOption opt
                    && string.Equals(opt.Value, "mercadopago", StringComparison.OrdinalIgnoreCase))
                {
                    _paymentMethod.Items.RemoveAt(i);
                }
            }

            if (_billingType.SelectedIndex < 0)
                _billingType.SelectedIndex = 0;
            if (_paymentMethod.SelectedIndex < 0)
                _paymentMethod.SelectedIndex = 0;
        }

        private void OnDialogKeyDown(object? sender, KeyEventArgs e)
        {
            // Digits typed into the customer name or document boxes stay text.
            if (ActiveControl is TextBoxBase)
                return;
            // D1..D5 o keypad 1..5 → índice de medio de pago.
            if (e.KeyCode >= Keys.D1 && e.KeyCode <= Keys.D5)
            {
                // Keys D1 to D5 are consecutive, so D3 gives 2, which selects "3. Crédito".
                var index = (int)e.KeyCode - (int)Keys.D1;
                // Offline only four methods remain, so key 5 gives index 4 and is ignored.
                if (index < _paymentMethod.Items.Count)
                {
                    _paymentMethod.SelectedIndex = index;
                    e.Handled = true;
                }
            }
            else if (e.KeyCode >= Keys.NumPad1 && e.KeyCode <= Keys.NumPad5)
            {
                // Same mapping for the keypad: NumPad1 gives index 0, Efectivo.
                var index = (int)e.KeyCode - (int)Keys.NumPad1;
                if (index < _paymentMethod.Items.Count)
                {
                    _paymentMethod.SelectedIndex = index;
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Holds the document type (DNI or CUIT), the document number, the ARCA lookup button and
        /// the IVA condition. It starts hidden; UpdateFiscalVisibility shows it for any receipt
        /// type other than the internal ticket.
        /// </summary>
        private Panel BuildFiscalPanel()
        {
            var panel = new Panel
            {
                AutoSize = true,
                MinimumSize = new Size(200, 120),
                BackColor = TelrevioTheme.CardBg,
                Visible = false,
                Margin = new Padding(0, 0, 0, 10)
            };

            var fiscalTitle = TelrevioTheme.CreateFieldLabel("DOCUMENTO FISCAL");
            fiscalTitle.Dock = DockStyle.Top;
            fiscalTitle.Margin = new Padding(0, 0, 0, 4);

            var row = new Panel
            {
                Height = 44,
                Dock = DockStyle.Top,
                BackColor = TelrevioTheme.CardBg
            };

            var docTypeWrap = new TelrevioStyledCombo
            {
                Width = 108,
                Height = 44,
                Location = new Point(0, 0)
            };
            _docType = docTypeWrap.Inner;
            _docType.DropDownStyle = ComboBoxStyle.DropDownList;
            _docType.Items.Add("DNI");
            _docType.Items.Add("CUIT");
            _docType.SelectedIndex = 0;
            // A type change can show or hide the IVA field and changes the CUIT length rule, so
            // confirm state is recomputed.
            _docType.SelectedIndexChanged += delegate { UpdateIvaVisibility(); UpdateConfirmState(); };

            var docInput = new TelrevioStyledInput(false)
            {
                Location = new Point(116, 0),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };
            _docNumber = docInput.Inner;
            // Leaving the number box with CUIT selected starts the lookup on its own; the button
            // does the same on demand.
            _docNumber.Leave += delegate
            {
                if (IsCuitDocType())
                    LookupPadronAsync();
            };
            _docNumber.TextChanged += delegate { UpdateConfirmState(); };

            _padronBtn = new TelrevioButton("ARCA", TelrevioButtonVariant.Secondary)
            {
                Width = 52,
                Height = 44,
                Font = TelrevioTheme.UiFont(7, FontStyle.Bold),
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                Enabled = _cloudReachable
            };
            _padronBtn.Click += delegate { LookupPadronAsync(); };

            row.Controls.Add(docTypeWrap);
            row.Controls.Add(docInput);
            row.Controls.Add(_padronBtn);
            // The number box fills the space between the type combo and the button: at row width
            // 400 it gets 400 − 108 − 52 − 12 = 228, and never less than 80.
            row.Resize += delegate
            {
                _padronBtn.Location = new Point(row.Width - _padronBtn.Width, 0);
                docInput.Width = Math.Max(80, row.Width - docTypeWrap.Width - _padronBtn.Width - 12);
            };

            _ivaField = new TelrevioComboField("CONDICIÓN IVA DEL CLIENTE");
            _ivaCondition = _ivaField.Combo;
            _ivaCondition.DropDownStyle = ComboBoxStyle.DropDownList;
            _ivaCondition.Items.Add(new IvaOption("Consumidor final", 5));
            _ivaCondition.Items.Add(new IvaOption("Responsable inscripto", 1));
            _ivaCondition.Items.Add(new IvaOption("Exento", 4));
            _ivaCondition.Items.Add(new IvaOption("Monotributo", 6));
            _ivaCondition.SelectedIndex = 0;
            _ivaCondition.SelectedIndexChanged += delegate { UpdateConfirmState(); };
            _ivaField.Dock = DockStyle.Top;

            // Dock Top places the last-added control highest: title, document row, IVA condition.
            panel.Controls.Add(_ivaField);
            panel.Controls.Add(row);
            panel.Controls.Add(fiscalTitle);

            return panel;
        }

        /// <summary>
        /// Factura A sets the document type to CUIT; other types leave the current choice.
        /// </summary>
        private void ApplyFiscalDocDefaults()
        {
            if (SelectedBillingType() == "FACTURA_A")
                _docType.SelectedItem = "CUIT";

            UpdateIvaVisibility();
        }

        private void UpdateIvaVisibility()
        {
            // Needed because the handler that calls this can run before BuildFiscalPanel has set
            // the IVA controls.
            if (_ivaCondition == null)
                return;

            // The whole labelled field is toggled, so the label hides along with the combo.
            _ivaField.Visible = SelectedBillingType() == "FACTURA_A" || IsCuitDocType();
        }

        /// <summary>
        /// Compares the combo's text, "DNI" or "CUIT", ignoring case.
        /// </summary>
        private bool IsCuitDocType()
        {
            return _docType.SelectedItem != null
                   && string.Equals(_docType.SelectedItem.ToString(), "CUIT", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Does nothing offline or unless the number, without spaces and dashes, has exactly 11
        /// characters. The button shows "..." and is disabled while the call runs off the UI
        /// thread; exceptions leave the result null, which shows nothing.
        /// </summary>
        private void LookupPadronAsync()
        {
            if (!_cloudReachable || _padronBtn == null)
                return;

            var cuit = (_docNumber.Text ?? string.Empty).Replace(" ", "").Replace("-", "");
            if (cuit.Length != 11)
                return;

            _padronBtn.Enabled = false;
            _padronBtn.Text = "...";

            var floor = _floor;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                AfipPadronResult? result = null;
                try
                {
                    result = floor.LookupAfipPadron(cuit);
                }
                catch
                {
                    // silent
                }

                // Control updates must run on the UI thread, so they go through BeginInvoke. A
                // failed result with no message shows nothing. A dialog already closed and disposed
                // (Confirm right after the CUIT was typed) refuses BeginInvoke: nothing is left to
                // update.
                try
                {
                    BeginInvoke((Action)(() =>
                    {
                        // Restores the button whatever the outcome.
                        _padronBtn.Text = "ARCA";
                        _padronBtn.Enabled = _cloudReachable;

                        // A successful result fills the customer name and, when the service gives
                        // a condition id, selects the matching IVA entry.
                        if (result != null && result.Ok)
                        {
                            if (!string.IsNullOrEmpty(result.RazonSocial))
                                _customerName.Text = result.RazonSocial;
                            if (result.CondicionIvaId.HasValue)
                                SelectIvaCondition(result.CondicionIvaId.Value);
                        }
                        else if (result != null && !string.IsNullOrEmpty(result.Message))
                        {
                            MessageBox.Show(this, result.Message, "Padrón ARCA", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                    }));
                }
                catch (InvalidOperationException)
                {
                    // disposed
                }
            });
        }

        /// <summary>
        /// Picks the entry with that id; an unknown id leaves the selection unchanged.
        /// </summary>
        private void SelectIvaCondition(int id)
        {
            for (var i = 0; i < _ivaCondition.Items.Count; i++)
            {
                if (_ivaCondition.Items[i] is IvaOption option && option.Id == id)
                {
                    _ivaCondition.SelectedIndex = i;
                    return;
                }
            }
        }

        private int? SelectedIvaConditionId()
        {
            if (_ivaCondition.SelectedItem is IvaOption option)
                return option.Id;
            return null;
        }

        /// <summary>
        /// Any Factura shows the document panel; the IVA field follows its own rule in
        /// UpdateIvaVisibility.
        /// </summary>
        private void UpdateFiscalVisibility()
        {
            _fiscalPanel.Visible = SelectedBillingType() != "INTERNAL_TICKET";
            UpdateIvaVisibility();
        }

        /// <summary>
        /// With nothing selected this falls back to the internal ticket, the type with no document
        /// checks.
        /// </summary>
        private string SelectedBillingType()
        {
            var option = _billingType.SelectedItem as BillingOption;
            return option == null ? "INTERNAL_TICKET" : option.Value;
        }

        /// <summary>
        /// The loaded flag is cleared first, so a failing call leaves Confirm and equal split
        /// blocked. On success, discount and partial-charge lines appear only when the preview
        /// reports them. On failure the exception text is shown in the partial line and the amount
        /// returns to a dash.
        /// </summary>
        private void RefreshPreview()
        {
            _previewLoaded = false;
            try
            {
                var preview = _floor.PreviewClose(
                    _sessionId,
                    PaymentMethodValue,
                    _itemIds);

                _previewLoaded = true;
                _previewTotal = preview.Total;
                _pendingKitchenCount = preview.PendingKitchenCount;
                _heroAmount.AmountText = MoneyFormat.Pesos(preview.Total);
                UpdateSplitLine();

                if (preview.PendingKitchenCount > 0)
                {
                    _pendingWarning.Set(
                        "Hay " + preview.PendingKitchenCount + " ítems sin enviar a cocina — enviá F4 antes de cobrar.",
                        true);
                }
                else
                {
                    _pendingWarning.Set(null, false);
                }

                if (preview.PaymentMethodDiscount > 0)
                {
                    _discountLine.Set(
                        "Descuento " + preview.DiscountPercent.ToString("N0") + "% por medio de pago: −"
                        + MoneyFormat.Pesos(preview.PaymentMethodDiscount),
                        true);
                }
                else
                {
                    _discountLine.Set(null, false);
                }

                if (preview.Partial)
                {
                    _partialLine.Set(
                        "Cobro parcial · quedan " + preview.RemainingItemCount + " ítems ("
                        + MoneyFormat.Pesos(preview.RemainingSubtotal) + ")",
                        true);
                }
                else
                {
                    _partialLine.Set(null, false);
                }
            }
            catch (Exception ex)
            {
                _previewLoaded = false;
                _pendingKitchenCount = 0;
                _heroAmount.AmountText = "—";
                _discountLine.Set(null, false);
                _partialLine.Set(ex.Message, true);
                _pendingWarning.Set(null, false);
            }

            // Runs on both paths, so the button always reflects the latest preview.
            UpdateConfirmState();
        }

        private void UpdateConfirmState()
        {
            if (_confirmButton == null)
                return;

            var fiscalMissing = IsFiscalDocMissing();
            // Confirm needs a loaded preview, no items pending for the kitchen and a complete
            // fiscal document.
            _confirmButton.Enabled = _previewLoaded && _pendingKitchenCount == 0 && !fiscalMissing;
        }

        /// <summary>
        /// Returns true when a fiscal receipt lacks a document number, when a CUIT is not 11
        /// characters after removing spaces and dashes, or when Factura A has no IVA condition. A
        /// CUIT typed as two digits, a dash, eight digits, a dash and one digit strips to 11 and
        /// passes.
        /// </summary>
        private bool IsFiscalDocMissing()
        {
            var billingType = SelectedBillingType();
            if (billingType == "INTERNAL_TICKET")
                return false;

            var doc = (_docNumber.Text ?? string.Empty).Trim();
            if (doc.Length == 0)
                return true;

            if (IsCuitDocType() && doc.Replace(" ", "").Replace("-", "").Length != 11)
                return true;

            if (billingType == "FACTURA_A" && SelectedIvaConditionId() == null)
                return true;

            return false;
        }

        /// <summary>
        /// Shows a per-guest amount only for two or more guests and a positive total. A total of
        /// 1000 for 3 guests gives 333.33, which Math.Round to 0 decimals shows as 333.
        /// </summary>
        private void UpdateSplitLine()
        {
            var guests = _splitGuests.Value;
            if (guests > 1 && _previewTotal > 0)
            {
                _splitLine.Set(
                    "Referencia: "
                    + MoneyFormat.Pesos(Math.Round(_previewTotal / guests, 0))
                    + " c/u · usá «Cobrar en partes iguales» para registrar "
                    + guests
                    + " pagos",
                    true);
            }
            else
            {
                _splitLine.Set(null, false);
            }
        }

        /// <summary>
        /// Checks at least two guests, no pending kitchen items, a loaded preview, then the shared
        /// validation. It returns the request as a template plus the part count rather than a
        /// single request, and closes with OK.
        /// </summary>
        private void OnEqualSplitClick(object? sender, EventArgs e)
        {
            if (_splitGuests.Value < 2)
            {
                MessageBox.Show(this, "Indicá al menos 2 comensales para dividir el cobro.", "Cobro", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (_pendingKitchenCount > 0)
            {
                MessageBox.Show(this, "Hay ítems sin enviar a cocina. Enviá F4 antes de cobrar.", "Cobro", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (!_previewLoaded)
            {
                MessageBox.Show(this, "No se pudo calcular el total del cobro.", "Cobro", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (!TryBuildCloseRequest(out var template, out var validationError))
            {
                if (!string.IsNullOrEmpty(validationError))
                    MessageBox.Show(this, validationError, "Cobro", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            RequestEqualSplit = true;
            EqualSplitParts = _splitGuests.Value;
            EqualSplitRequestTemplate = template;
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// The one place offline limits and document rules end in a message; invalid document input
        /// also moves focus to the number box. On success the template holds payment method,
        /// receipt type, trimmed customer fields, the document type (DNI if none is selected) and
        /// the IVA condition for fiscal receipts only.
        /// </summary>
        private bool TryBuildCloseRequest(out CloseSessionRequest? template, out string? validationError)
        {
            template = null;
            validationError = null;
            var billingType = SelectedBillingType();
            if (billingType != "INTERNAL_TICKET" && !_cloudReachable)
            {
                validationError = "Factura fiscal requiere conexión al servidor. Usá ticket interno.";
                return false;
            }

            if (string.Equals(PaymentMethodValue, "mercadopago", StringComparison.OrdinalIgnoreCase) && !_cloudReachable)
            {
                validationError = "Mercado Pago requiere conexión al servidor.";
                return false;
            }

            if (billingType != "INTERNAL_TICKET")
            {
                // The same document rules as IsFiscalDocMissing, with a message for each.
                if ((_docNumber.Text ?? string.Empty).Trim().Length == 0)
                {
                    validationError = "Ingresá el documento del cliente para factura fiscal.";
                    _docNumber.Focus();
                    return false;
                }

                // Text is already known non-empty here, so the null guard used above is not
                // repeated.
                if (IsCuitDocType() && _docNumber.Text.Trim().Replace(" ", "").Replace("-", "").Length != 11)
                {
                    validationError = "El CUIT debe tener 11 dígitos.";
                    _docNumber.Focus();
                    return false;
                }

                if (billingType == "FACTURA_A" && SelectedIvaConditionId() == null)
                {
                    validationError = "Seleccioná la condición IVA del cliente para Factura A.";
                    return false;
                }
            }

            template = new CloseSessionRequest
            {
                PaymentMethod = PaymentMethodValue,
                FiscalDocumentType = billingType,
                CustomerName = (_customerName.Text ?? string.Empty).Trim(),
                CustomerDocType = _docType.SelectedItem != null ? _docType.SelectedItem.ToString()! : "DNI",
                CustomerDocNumber = (_docNumber.Text ?? string.Empty).Trim(),
                CustomerIvaCondition = billingType == "INTERNAL_TICKET" ? null : SelectedIvaConditionId()
            };
            return true;
        }

        /// <summary>
        /// Falls back to "cash" when nothing is selected.
        /// </summary>
        private string PaymentMethodValue
        {
            get
            {
                var option = _paymentMethod.SelectedItem as PaymentOption;
                return option == null ? "cash" : option.Value;
            }
        }

        /// <summary>
        /// Repeats the pending-items and loaded-preview checks before validating, so the dialog
        /// closes with OK only after a loaded preview with nothing pending.
        /// </summary>
        private void OnConfirm(object? sender, EventArgs e)
        {
            if (_pendingKitchenCount > 0)
            {
                MessageBox.Show(this, "Hay ítems sin enviar a cocina. Enviá F4 antes de cobrar.", "Cobro", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (!_previewLoaded)
            {
                MessageBox.Show(this, "No se pudo calcular el total del cobro.", "Cobro", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (!TryBuildCloseRequest(out var template, out var validationError))
            {
                if (!string.IsNullOrEmpty(validationError))
                    MessageBox.Show(this, validationError, "Cobro", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            Request = template;
            // Only this path attaches the item ids to the request.
            Request.ItemIds = _itemIds;

            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Combo item whose ToString gives the shown label while Value holds the code sent with the
        /// request; BillingOption works the same way.
        /// </summary>
        private sealed class PaymentOption
        {
            public PaymentOption(string label, string value)
            {
                Label = label;
                Value = value;
            }

            public string Label { get; }
            public string Value { get; }

            public override string ToString()
            {
                return Label;
            }
        }

        private sealed class BillingOption
        {
            public BillingOption(string label, string value)
            {
                Label = label;
                Value = value;
            }

            public string Label { get; }
            public string Value { get; }

            public override string ToString()
            {
                return Label;
            }
        }

        /// <summary>
        /// IVA entry with a numeric id; SelectIvaCondition matches it by id and the request sends
        /// the id.
        /// </summary>
        private sealed class IvaOption
        {
            public IvaOption(string label, int id)
            {
                Label = label;
                Id = id;
            }

            public string Label { get; }
            public int Id { get; }

            public override string ToString()
            {
                return Label;
            }
        }
    }
}
