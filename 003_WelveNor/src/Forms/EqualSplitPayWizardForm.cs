/*
 * Runs a WinForms dialog that charges a table session's unpaid items in a fixed number of
 * payments. Each step takes the items that are neither paid nor cancelled. It asks FloorApi to
 * preview the charge, either for a subset sized to the remaining total divided by the payments
 * left, or for everything on the last step. On confirm it builds a close request from the fiscal
 * template and hands it to the caller's executeClose callback, then reloads the session through
 * reloadDetail. _step and _detail carry the progress between RefreshStep and OnConfirm, and the
 * dialog closes with OK once nothing is unpaid or the final step is done.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Telrevio.Salon.Core.Api;
using Telrevio.Salon.Core.Models;
using Telrevio.Salon.Core.Offline;
using WelveNor.Ui;

namespace WelveNor.Forms
{
    public sealed class EqualSplitPayWizardForm : TelrevioMetroForm
    {
        private readonly FloorApi _floor;
        private readonly SalonOfflineCoordinator _offline;
        private readonly string _sessionId;
        private readonly int _parts;
        private readonly string _customerName;
        private readonly CloseSessionRequest _fiscalTemplate;
        private readonly bool _cloudReachable;
        /// <summary>
        /// Receives the close request and the ids of the items being charged; returning false
        /// leaves the dialog on the same step without reloading.
        /// </summary>
        private readonly Func<CloseSessionRequest, IList<string>, bool> _executeClose;
        private readonly Func<TableSessionDetail> _reloadDetail;
        /// <summary>
        /// One-based index of the current payment; it is incremented only after a successful close
        /// that leaves items unpaid.
        /// </summary>
        private int _step;
        /// <summary>
        /// Replaced after each successful close by the result of _reloadDetail; both preview and
        /// confirm derive the unpaid items from it.
        /// </summary>
        private TableSessionDetail _detail;

        private readonly TelrevioHeroAmount _heroAmount;
        private readonly Label _stepLabel;
        private readonly ComboBox _paymentMethod;
        private readonly TelrevioButton _confirmButton;
        private readonly TelrevioMetaLine _billingMeta;

        public EqualSplitPayWizardForm(
            FloorApi floor,
            SalonOfflineCoordinator offline,
            string sessionId,
            TableSessionDetail detail,
            int parts,
            string customerName,
            CloseSessionRequest fiscalTemplate,
            bool cloudReachable,
            Func<CloseSessionRequest, IList<string>, bool> executeClose,
            Func<TableSessionDetail> reloadDetail)
        {
            if (floor == null) throw new ArgumentNullException("floor");
            if (executeClose == null) throw new ArgumentNullException("executeClose");
            if (reloadDetail == null) throw new ArgumentNullException("reloadDetail");
            // With at least two parts and _step starting at 1, the first step is never the last,
            // so the first payment always charges a subset.
            if (parts < 2) throw new ArgumentException("parts must be >= 2");

            _floor = floor;
            _offline = offline;
            _sessionId = sessionId;
            _detail = detail;
            _parts = parts;
            _customerName = customerName ?? string.Empty;
            _fiscalTemplate = fiscalTemplate;
            _cloudReachable = cloudReachable;
            _executeClose = executeClose;
            _reloadDetail = reloadDetail;
            _step = 1;

            ConfigureAsDialog("Cobro en partes iguales", new Size(460, 420));
            var shell = TelrevioDialogShell.Create("COBRO EN PARTES", null, null, "Cancelar", "Registrar pago");

            _stepLabel = new Label
            {
                AutoSize = true,
                Font = TelrevioTheme.UiFont(9f, FontStyle.Bold),
                ForeColor = TelrevioTheme.TextSecondary,
                BackColor = TelrevioTheme.CardBg,
                Margin = new Padding(0, 0, 0, 8),
            };
            shell.Stack.AddField(_stepLabel);

            _heroAmount = shell.Stack.AddHeroAmount("—");

            var paymentField = new TelrevioComboField("MEDIO DE PAGO");
            _paymentMethod = paymentField.Combo;
            _paymentMethod.DropDownStyle = ComboBoxStyle.DropDownList;
            _paymentMethod.Items.Add(new PaymentOption("1. Efectivo", "cash"));
            _paymentMethod.Items.Add(new PaymentOption("2. Débito", "debit-card"));
            _paymentMethod.Items.Add(new PaymentOption("3. Crédito", "credit-card"));
            _paymentMethod.Items.Add(new PaymentOption("4. Transferencia", "bank-transfer"));
            // Mercado Pago is offered only when the server is reachable; OnConfirm repeats the
            // check before closing.
            if (_cloudReachable)
            {
                _paymentMethod.Items.Add(new PaymentOption("5. Mercado Pago", "mercadopago"));
            }

            _paymentMethod.SelectedIndex = 0;
            // The payment method is passed to PreviewClose, so changing it recomputes the
            // previewed amount.
            _paymentMethod.SelectedIndexChanged += delegate { RefreshStep(); };
            shell.Stack.AddField(paymentField);

            _billingMeta = shell.Stack.AddMetaLine(TelrevioMetaTone.Secondary);
            UpdateBillingMeta();

            shell.Footer.CancelButton.Click += delegate
            {
                DialogResult = DialogResult.Cancel;
                Close();
            };
            _confirmButton = shell.Footer.PrimaryButton;
            _confirmButton.Click += OnConfirm;
            shell.Mount(this);
            AcceptButton = _confirmButton;
            CancelButton = shell.Footer.CancelButton;
            // The first preview runs once the dialog is displayed, so an immediate Close on an
            // empty bill or a preview error message acts on a visible form.
            Shown += delegate { RefreshStep(); };

            // KeyPreview lets the form see digit keys before the focused combo or button does.
            KeyPreview = true;
            KeyDown += OnDialogKeyDown;
        }

        private void OnDialogKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode >= Keys.D1 && e.KeyCode <= Keys.D5)
            {
                // Keys.D3 gives idx 2, which selects Crédito; Keys.D5 is ignored when only four
                // methods are listed because idx 4 is out of range.
                int idx = (int)e.KeyCode - (int)Keys.D1;
                if (idx < _paymentMethod.Items.Count)
                {
                    _paymentMethod.SelectedIndex = idx;
                    e.Handled = true;
                }
            }
            else if (e.KeyCode >= Keys.NumPad1 && e.KeyCode <= Keys.NumPad5)
            {
                int idx = (int)e.KeyCode - (int)Keys.NumPad1;
                if (idx < _paymentMethod.Items.Count)
                {
                    _paymentMethod.SelectedIndex = idx;
                    e.Handled = true;
                }
            }
        }

        private void RefreshStep()
        {
            var unpaid = GetUnpaidItems(_detail);
            // Nothing left to charge, so the dialog finishes as a success instead of previewing an
            // empty charge.
            if (unpaid.Count == 0)
            {
                DialogResult = DialogResult.OK;
                Close();
                return;
            }

            // With 3 parts, step 1 gives 3 parts left and step 3 gives 1, which marks the last
            // payment.
            int partsLeft = _parts - _step + 1;
            bool last = partsLeft <= 1;
            string method = PaymentMethodValue;
            CloseSessionPreview preview = null;
            try
            {
                // On the last step no item ids are sent, so the preview covers whatever remains
                // unpaid rather than a computed share.
                preview = _floor.PreviewClose(
                    _sessionId,
                    method,
                    last ? null : SelectItemIds(unpaid, partsLeft, false));
            }
            catch (Exception ex)
            {
                // A failed preview blanks the amount and disables confirm, so no payment can be
                // registered for an amount that was not shown.
                _heroAmount.AmountText = "—";
                _stepLabel.Text = "Error al calcular";
                _confirmButton.Enabled = false;
                MessageBox.Show(this, ex.Message, "Cobro", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            _stepLabel.Text = string.Format("Pago {0} de {1}", _step, _parts);
            _heroAmount.AmountText = preview != null
                ? MoneyFormat.Pesos(preview.Total)
                : "—";
            _confirmButton.Enabled = preview != null;
            _confirmButton.Text = last ? "Cerrar mesa" : "Registrar pago";
        }

        private void OnConfirm(object sender, EventArgs e)
        {
            var unpaid = GetUnpaidItems(_detail);
            if (unpaid.Count == 0)
            {
                DialogResult = DialogResult.OK;
                Close();
                return;
            }

            int partsLeft = _parts - _step + 1;
            bool last = partsLeft <= 1;
            // The selection is recomputed from the same _detail and partsLeft that the last
            // RefreshStep used, so the charged items follow the previewed ones.
            IList<string> selected = last
                ? null
                : SelectItemIds(unpaid, partsLeft, false);

            string method = PaymentMethodValue;
            if (string.Equals(method, "mercadopago", StringComparison.OrdinalIgnoreCase) && !_cloudReachable)
            {
                MessageBox.Show(
                    this,
                    "Mercado Pago requiere conexión al servidor.",
                    "Cobro",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            CloseSessionRequest request = BuildCloseRequest(method, selected);
            // Fiscal document types that need the server are refused while offline, before any
            // callback is invoked.
            if (SalonOfflineHelpers.IsOnlineOnlyClose(request) && !_cloudReachable)
            {
                MessageBox.Show(
                    this,
                    "Factura fiscal requiere conexión al servidor.",
                    "Cobro",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            try
            {
                // On the last step selected is null, so the request carries no ItemIds while the
                // callback still gets the ids of every remaining unpaid item.
                if (!_executeClose(request, selected ?? unpaid.Select(i => i.Id).ToList()))
                {
                    return;
                }

                _detail = _reloadDetail();
                // The wizard ends when the reload returns nothing, when no unpaid items remain, or
                // when the final step has been paid, even if items are still unpaid.
                if (_detail == null || GetUnpaidItems(_detail).Count == 0 || _step >= _parts)
                {
                    DialogResult = DialogResult.OK;
                    Close();
                    return;
                }

                _step++;
                // Advancing the step shrinks partsLeft, so the next preview divides the reloaded
                // remaining total among fewer payments.
                RefreshStep();
            }
            catch (Exception ex)
            {
                // An exception from the callback or the reload keeps the dialog open on the
                // current step so the payment can be retried.
                MessageBox.Show(this, ex.Message, "Cobro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private CloseSessionRequest BuildCloseRequest(string paymentMethod, IList<string> itemIds)
        {
            // A missing template or empty document type falls back to INTERNAL_TICKET.
            var docType = _fiscalTemplate != null
                && !string.IsNullOrEmpty(_fiscalTemplate.FiscalDocumentType)
                    ? _fiscalTemplate.FiscalDocumentType
                    : "INTERNAL_TICKET";

            // The constructor's customer name wins; it was normalised from null to empty, so the
            // template's name is used only when none was given.
            var customerName = _customerName;
            if (string.IsNullOrEmpty(customerName) && _fiscalTemplate != null)
            {
                customerName = _fiscalTemplate.CustomerName;
            }

            var request = new CloseSessionRequest
            {
                PaymentMethod = paymentMethod,
                ItemIds = itemIds,
                FiscalDocumentType = docType,
                CustomerName = customerName,
            };

            // Customer identity fields are copied from the template only for non-internal
            // documents, while an internal ticket has its IVA condition cleared.
            if (_fiscalTemplate != null && !string.Equals(
                    docType,
                    "INTERNAL_TICKET",
                    StringComparison.OrdinalIgnoreCase))
            {
                request.CustomerDocType = _fiscalTemplate.CustomerDocType;
                request.CustomerDocNumber = _fiscalTemplate.CustomerDocNumber;
                request.CustomerIvaCondition = _fiscalTemplate.CustomerIvaCondition;
            }
            else if (string.Equals(docType, "INTERNAL_TICKET", StringComparison.OrdinalIgnoreCase))
            {
                request.CustomerIvaCondition = null;
            }
            else
            {
                request.CustomerDocType = "DNI";
                request.CustomerIvaCondition = SalonQuickCloseHelper.ConsumidorFinalIva;
            }

            return request;
        }

        private void UpdateBillingMeta()
        {
            if (_billingMeta == null) return;
            // Uses the same INTERNAL_TICKET fallback as BuildCloseRequest, so the label matches
            // the document that will be requested.
            string fiscal = SalonQuickCloseHelper.ResolveFiscalLabel(
                _fiscalTemplate != null && !string.IsNullOrEmpty(_fiscalTemplate.FiscalDocumentType)
                    ? _fiscalTemplate.FiscalDocumentType
                    : "INTERNAL_TICKET");

            _billingMeta.Set(
                string.Format(
                    "{0} · un pago por comensal · la mesa queda abierta hasta el último",
                    fiscal),
                true);
        }

        private IList<string> SelectItemIds(
            IList<TableSessionItemInfo> unpaid,
            int partsLeft,
            bool takeRemainder)
        {
            // Subtotals 1000, 500 and 300 with 3 parts left give a total of 1800 and a share of
            // 600; callers pass partsLeft of at least 2, so the division never hits zero.
            decimal total = unpaid.Sum(i => i.Subtotal);
            decimal share = total / partsLeft;
            // takeRemainder is always false from this form, since the last step sends no ids and
            // never reaches this method.
            return SalonEqualSplitAllocator.SelectItemsForShare(unpaid, share, takeRemainder);
        }

        private static IList<TableSessionItemInfo> GetUnpaidItems(TableSessionDetail detail)
        {
            if (detail == null || detail.Items == null)
            {
                return new List<TableSessionItemInfo>();
            }

            // Items whose kitchen status is cancelled are excluded along with paid ones, so they
            // neither count toward the share nor get charged.
            return detail.Items
                .Where(i => !i.IsPaid && !SalonSessionKitchenStatus.IsCancelled(i.KitchenStatus))
                .ToList();
        }

        private sealed class PaymentOption
        {
            public PaymentOption(string label, string value) { Label = label; Value = value; }
            public string Label { get; private set; }
            public string Value { get; private set; }
            /// <summary>
            /// The combo box shows each option through ToString, which returns the numbered label.
            /// </summary>
            public override string ToString() { return Label; }
        }

        private string PaymentMethodValue
        {
            get
            {
                var option = _paymentMethod.SelectedItem as PaymentOption;
                // With no selected option the method falls back to cash.
                return option == null ? "cash" : option.Value;
            }
        }
    }
}
