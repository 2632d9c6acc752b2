/*
 * Runs a modal dialog where staff pick a delivery driver for an order, can add a new driver on the
 * spot and, if the order is unpaid, choose a payment method. When the user confirms, it stores a
 * DeliveryDispatchRequest in Request and closes with OK. The constructor builds the layout through
 * the dialog shell and then calls LoadDrivers. LoadDrivers fills the driver list from the delivery
 * API and decides whether confirming is allowed. QuickAddDriver creates a driver through the same
 * API and reloads the list, and Confirm checks the selection before building the request.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Telrevio.Salon.Core.Api;
using Telrevio.Salon.Core.Models;
using WelveNor.Ui;

namespace WelveNor.Forms
{
    public sealed class DeliveryDispatchDialog : TelrevioMetroForm
    {
        private readonly DeliveryApi _delivery;
        private readonly SalonOrderInfo _order;
        /// <summary>
        /// True when SalonQueueHelper.IsOrderPaid reports the order unpaid. It switches the titles,
        /// the dialog height (520 instead of 440) and whether the payment combo is created at all.
        /// </summary>
        private readonly bool _requiresPayment;
        private readonly ComboBox _driverCombo;
        /// <summary>
        /// Assigned only in the unpaid branch of the constructor, so it stays null for paid orders;
        /// OnDialogKeyDown and Confirm both check for that.
        /// </summary>
        private ComboBox _paymentMethod;
        private readonly TelrevioButton _confirmButton;
        private readonly TelrevioMetaLine _driversHint;
        private readonly TextBox _quickName;
        private readonly TextBox _quickPhone;
        private readonly TelrevioButton _quickAddBtn;

        /// <summary>
        /// Set only by Confirm, just before the dialog closes with OK, so it is still null after a
        /// cancel.
        /// </summary>
        public DeliveryDispatchRequest Request { get; private set; }

        public DeliveryDispatchDialog(DeliveryApi delivery, SalonOrderInfo order)
        {
            if (delivery == null) throw new ArgumentNullException("delivery");
            if (order == null) throw new ArgumentNullException("order");

            _delivery = delivery;
            _order = order;
            // Computed before ConfigureAsDialog because the window size and the button labels
            // depend on it.
            _requiresPayment = !SalonQueueHelper.IsOrderPaid(order);

            ConfigureAsDialog("Despachar pedido", new Size(460, _requiresPayment ? 520 : 440));

            TelrevioDialogShell shell = TelrevioDialogShell.Create(
                _requiresPayment ? "COBRAR Y DESPACHAR" : "DESPACHAR PEDIDO",
                null, null,
                "Cancelar",
                _requiresPayment ? "Cobrar y despachar" : "Despachar");

            shell.Stack.AddHeroAmount(MoneyFormat.Pesos(order.Total));
            if (!String.IsNullOrEmpty(order.CustomerName))
                shell.Stack.AddBodyText("Cliente: " + order.CustomerName);
            if (!String.IsNullOrEmpty(order.DeliveryAddress))
                shell.Stack.AddBodyText(order.DeliveryAddress);

            TelrevioComboField driverField = new TelrevioComboField("REPARTIDOR");
            _driverCombo = driverField.Combo;
            _driverCombo.DropDownStyle = ComboBoxStyle.DropDownList;
            shell.Stack.AddField(driverField);

            _driversHint = shell.Stack.AddMetaLine(TelrevioMetaTone.Warning);

            // Quick-add: the stack places each part below the previous one.
            shell.Stack.AddField(new TelrevioHintLabel("Agregar repartidor (nombre + teléfono):"));
            TelrevioFormField nameField = new TelrevioFormField("NOMBRE", required: true);
            _quickName = nameField.Input;
            shell.Stack.AddField(nameField);
            TelrevioFormField phoneField = new TelrevioFormField("TELÉFONO", required: true);
            _quickPhone = phoneField.Input;
            shell.Stack.AddField(phoneField);
            _quickAddBtn = new TelrevioButton("Agregar repartidor", TelrevioButtonVariant.Primary) { Width = 200, Height = 36 };
            _quickAddBtn.Click += (s, e) => QuickAddDriver();
            shell.Stack.AddField(_quickAddBtn);

            if (_requiresPayment)
            {
                TelrevioComboField payField = new TelrevioComboField("MEDIO DE PAGO");
                _paymentMethod = payField.Combo;
                _paymentMethod.DropDownStyle = ComboBoxStyle.DropDownList;
                _paymentMethod.Items.Add(new PaymentOption("1. Efectivo", "cash"));
                _paymentMethod.Items.Add(new PaymentOption("2. Débito", "debit-card"));
                _paymentMethod.Items.Add(new PaymentOption("3. Crédito", "credit-card"));
                _paymentMethod.Items.Add(new PaymentOption("4. Transferencia", "bank-transfer"));
                _paymentMethod.Items.Add(new PaymentOption("5. Mercado Pago", "mercadopago"));
                _paymentMethod.SelectedIndex = 0;
                shell.Stack.AddField(payField);
                shell.Stack.AddBodyText("El pedido aún no está cobrado — registramos el pago al despachar.");
            }

            _confirmButton = shell.Footer.PrimaryButton;
            // Starts disabled; LoadDrivers enables it only once at least one driver is listed.
            _confirmButton.Enabled = false;

            shell.Footer.CancelButton.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            shell.Footer.PrimaryButton.Click += (s, e) => Confirm();

            shell.Mount(this);
            // Enter clicks the primary button, so it goes through the same checks in Confirm.
            AcceptButton = shell.Footer.PrimaryButton;
            CancelButton = shell.Footer.CancelButton;

            KeyDown += OnDialogKeyDown;

            // Runs last so that _driversHint and _confirmButton already exist when it sets them.
            LoadDrivers();
        }

        /// <summary>
        /// Checks the trimmed input: the name needs at least 2 characters and the phone at least 8.
        /// For example, "Ana" passes while "1234567" fails. If the API call throws, the message is
        /// shown as a warning and the typed text is kept.
        /// </summary>
        private void QuickAddDriver()
        {
            string name = (_quickName.Text ?? String.Empty).Trim();
            string phone = (_quickPhone.Text ?? String.Empty).Trim();
            if (name.Length < 2)
            {
                MessageBox.Show(this, "Ingresá el nombre del repartidor.", "Agregar repartidor",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (phone.Length < 8)
            {
                MessageBox.Show(this, "Ingresá un teléfono válido.", "Agregar repartidor",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            try
            {
                Cursor = Cursors.WaitCursor;
                DeliveryDriverInfo created = _delivery.CreateDriver(name, phone);
                _quickName.Text = String.Empty;
                _quickPhone.Text = String.Empty;
                // LoadDrivers replaces every item and preselects the first available driver, so
                // the loop below overrides that choice with the new driver, matched by Id.
                LoadDrivers();
                // Auto-select the newly created driver.
                for (int i = 0; i < _driverCombo.Items.Count; i++)
                {
                    if (_driverCombo.Items[i] is DriverOption opt && opt.Id == created.Id)
                    {
                        _driverCombo.SelectedIndex = i;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Agregar repartidor",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Combo item whose ToString gives the visible label, while Value is the code sent in the
        /// request.
        /// </summary>
        private sealed class PaymentOption
        {
            public PaymentOption(string label, string value)
            {
                Label = label;
                Value = value;
            }

            public string Label { get; private set; }
            public string Value { get; private set; }

            public override string ToString() { return Label; }
        }

        private void OnDialogKeyDown(object sender, KeyEventArgs e)
        {
            // Digits typed into the quick-add name or phone stay there.
            if (!_requiresPayment || _paymentMethod == null || _quickName.Focused || _quickPhone.Focused) return;
            // Maps Keys.D1..D5 to indexes 0..4. For example, pressing 3 gives (int)Keys.D3 -
            // (int)Keys.D1 = 2, which selects "3. Crédito". Setting Handled keeps the key from
            // being processed further.
            if (e.KeyCode >= Keys.D1 && e.KeyCode <= Keys.D5)
            {
                int idx = (int)e.KeyCode - (int)Keys.D1;
                if (idx < _paymentMethod.Items.Count)
                {
                    _paymentMethod.SelectedIndex = idx;
                    e.Handled = true;
                }
            }
            else if (e.KeyCode >= Keys.NumPad1 && e.KeyCode <= Keys.NumPad5)
            {
                // The same mapping for the numeric keypad, so NumPad1 selects index 0.
                int idx = (int)e.KeyCode - (int)Keys.NumPad1;
                if (idx < _paymentMethod.Items.Count)
                {
                    _paymentMethod.SelectedIndex = idx;
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Rebuilds the driver combo from ListDrivers(true) and appends " (ocupado)" to unavailable
        /// drivers. With no drivers, it shows a hint and keeps confirm disabled. Otherwise it
        /// preselects a driver, hides the hint and enables confirm. Any exception puts its message
        /// in the hint line and disables confirm.
        /// </summary>
        private void LoadDrivers()
        {
            try
            {
                var drivers = _delivery.ListDrivers(true);
                _driverCombo.Items.Clear();
                foreach (DeliveryDriverInfo d in drivers)
                {
                    string label = d.Name;
                    if (!d.IsAvailable)
                        label += " (ocupado)";
                    _driverCombo.Items.Add(new DriverOption(label, d.Id, d.IsAvailable));
                }

                if (_driverCombo.Items.Count == 0)
                {
                    _driversHint.Text = "Agregá un repartidor arriba para continuar.";
                    _driversHint.Visible = true;
                    _confirmButton.Enabled = false;
                    return;
                }

                // The empty check above makes drivers[0] reachable only when there is at least one
                // driver. For example, [busy A, free B] picks B, and [busy A, busy C] falls back
                // to A.
                DeliveryDriverInfo pick = drivers.FirstOrDefault(d => d.IsAvailable) ?? drivers[0];
                for (int i = 0; i < _driverCombo.Items.Count; i++)
                {
                    DriverOption opt = _driverCombo.Items[i] as DriverOption;
                    if (opt != null && opt.Id == pick.Id)
                    {
                        _driverCombo.SelectedIndex = i;
                        break;
                    }
                }
                _driversHint.Visible = false;
                _confirmButton.Enabled = true;
            }
            catch (Exception ex)
            {
                _driversHint.Text = ex.Message;
                _driversHint.Visible = true;
                _confirmButton.Enabled = false;
            }
        }

        /// <summary>
        /// Carries availability along with the Id so that Confirm can warn about a busy driver
        /// without calling the API again.
        /// </summary>
        private sealed class DriverOption
        {
            public DriverOption(string label, string id, bool isAvailable)
            {
                Label = label;
                Id = id;
                IsAvailable = isAvailable;
            }

            public string Label { get; private set; }
            public string Id { get; private set; }
            public bool IsAvailable { get; private set; }

            public override string ToString() { return Label; }
        }

        /// <summary>
        /// Requires a selected driver with a non-empty Id and asks before dispatching to a busy
        /// one; answering anything but Yes leaves the dialog open. For unpaid orders it takes the
        /// selected payment value, falling back to "cash" if nothing is selected. It then sets
        /// Request and closes with OK.
        /// </summary>
        private void Confirm()
        {
            DriverOption driver = _driverCombo.SelectedItem as DriverOption;
            if (driver == null || String.IsNullOrEmpty(driver.Id))
            {
                MessageBox.Show(this, "Seleccioná un repartidor.", "Despachar",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (!driver.IsAvailable)
            {
                if (MessageBox.Show(this, "El repartidor seleccionado no está disponible. ¿Despachar igual?",
                        "Repartidor ocupado", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    return;
            }

            // Stays null for paid orders, so the request carries no payment method.
            string paymentMethod = null;
            if (_requiresPayment && _paymentMethod != null)
            {
                var payOption = _paymentMethod.SelectedItem as PaymentOption;
                paymentMethod = payOption != null ? payOption.Value : "cash";
            }

            Request = new DeliveryDispatchRequest
            {
                DriverId = driver.Id,
                PaymentMethod = paymentMethod
            };
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
