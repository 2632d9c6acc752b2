/*
 * Drives the Delivery and Counter modes of the main window. SetMode switches which queue is
 * active, and HandleQueueKey maps keys onto the selected queue order. Each server action goes
 * through RunQueueAction, which reports the result and reloads only on success. Delivery also
 * hosts a step-by-step phone order draft held in the _draft fields: Enter starts it,
 * HandleDraftChar and HandleDraftKey collect text, and AdvanceDraft validates each step, quotes
 * the delivery zone, then creates or updates the order. FinishDeliveryDraft binds the result to
 * the Cuenta widget and, through _selectAfterReload, selects it in the queue after the next load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Telrevio.Salon.Core.Api;
using Telrevio.Salon.Core.Config;
using Telrevio.Salon.Core.Floor;
using Telrevio.Salon.Core.Models;
using Telrevio.Salon.Print;
using WelveNor.Ui;

namespace WelveNor.Forms
{
    /// <summary>
    /// Modo de foco (Salón / Domicilio / Mostrador), colas de Domicilio y Mostrador con sus
    /// acciones (F3 listo, F2 despachar/entregar, F7 comanda, F11 anular, E editar) y el pedido
    /// a domicilio por teléfono (* + Enter: dirección → zona → teléfono → nombre → pago).
    /// </summary>
    public sealed partial class SalonForm
    {
        /// <summary>
        /// Indexed by the 1-5 key of the payment step, in the same order as the labels in
        /// ShowDraft's payment prompt. Enter (pick 0) maps to the first entry.
        /// </summary>
        private static readonly string[] DraftPayments = { "cash", "debit-card", "credit-card", "bank-transfer", "mercadopago" };

        /// <summary>
        /// None means no draft is open. Any other value routes typed keys and characters into the
        /// draft instead of the typed number.
        /// </summary>
        private SalonDeliveryDraftStep _draftStep = SalonDeliveryDraftStep.None;
        /// <summary>Lo tecleado en el paso actual del borrador.</summary>
        private string _draftText = string.Empty;
        /// <summary>Pedido telefónico que se edita (E); null al crear uno nuevo.</summary>
        private SalonOrderInfo _draftOrder;
        /// <summary>
        /// Confirmed answers of completed steps, kept while the draft moves on. For an edit they
        /// start from the order's own values.
        /// </summary>
        private string _draftAddress, _draftPhone, _draftName, _draftZoneId;
        /// <summary>
        /// Zones offered by the last quote that could not resolve a zone on its own. The Zone
        /// step's 1-9 keys index into this list.
        /// </summary>
        private IList<DeliveryZoneOption> _draftZones = new List<DeliveryZoneOption>();
        /// <summary>Pedido a elegir en la cola de Domicilio cuando llegue la próxima carga.</summary>
        private string _selectAfterReload;

        /// <summary>Hay un pedido telefónico en borrador: lo tecleado es texto del borrador.</summary>
        private bool IsDeliveryDraftActive
        {
            get { return _draftStep != SalonDeliveryDraftStep.None; }
        }

        private void WireQueues()
        {
            _deliveryQueue.ActiveRingColor = TelrevioTheme.ModeDelivery;
            _counterQueue.ActiveRingColor = TelrevioTheme.ModeCounterRing;
            _sidebar.ModeFocusSelected += SetMode;
            _operation.ModeChanged += delegate { SetMode(_operation.Mode); };
            // Follows the selection only in Counter mode, so moving through the counter queue from
            // another mode does not load sessions.
            _counterQueue.SelectionChanged += delegate
            {
                if (_mode == SalonOperationMode.Counter)
                    LoadCounterSession(_counterQueue.SelectedOrder, false);
            };
            // El teclado numérico del widget escribe en el borrador como las teclas.
            _operation.DigitPressed += digit => DraftFromNumpad(Keys.None, digit[0]);
            _operation.BackspaceRequested += delegate { DraftFromNumpad(Keys.Back, '\0'); };
            _operation.ClearRequested += delegate { DraftFromNumpad(Keys.Escape, '\0'); };
            // The pending id is applied on the next count change of the delivery queue and then
            // cleared, so it selects at most once.
            _deliveryQueue.CountChanged += delegate
            {
                if (_selectAfterReload == null)
                    return;
                _deliveryQueue.SelectOrderById(_selectAfterReload);
                _selectAfterReload = null;
            };
        }

        /// <summary>Cambia el modo de foco: barra lateral, widget Operación, barra de atajos y anillos de las colas.</summary>
        private void SetMode(SalonOperationMode mode)
        {
            // Only leaving Delivery discards an open draft. Choosing Delivery again keeps the
            // draft and its typed text.
            if (mode != SalonOperationMode.Delivery)
                EndDeliveryDraft();
            _mode = mode;
            _sidebar.SetFocusMode(mode);
            _operation.SetModeFromHost(mode);
            _hintsBar.Mode = mode;
            _deliveryQueue.Active = mode == SalonOperationMode.Delivery;
            _counterQueue.Active = mode == SalonOperationMode.Counter;
        }

        /// <summary>Número tecleado + Enter en Domicilio/Mostrador: elige ese pedido en la cola del modo.</summary>
        private void SelectQueueOrderByNumber(string number)
        {
            var queue = _mode == SalonOperationMode.Delivery ? _deliveryQueue : _counterQueue;
            // SelectByNumber returns false when no order in the active queue matches.
            // SubmitKeyBuffer has already cleared the typed number by then.
            if (!queue.SelectByNumber(number))
                _sidebar.SetStatus("No hay pedido " + number + " en la cola", TelrevioTheme.Error);
        }

        private bool HandleQueueKey(Keys keyData)
        {
            bool delivery = _mode == SalonOperationMode.Delivery;
            // Order matters here. An open draft takes every key first, then a bound phone order's
            // menu keys, so arrows and Enter move through the menu instead of the queue while a
            // phone order is bound.
            if (delivery && IsDeliveryDraftActive)
                return HandleDraftKey(keyData);
            if (delivery && _workspace.HasPhoneDelivery && HandlePhoneMenuKey(keyData))
                return true;

            var queue = delivery ? _deliveryQueue : _counterQueue;
            var order = queue.SelectedOrder;
            switch (keyData)
            {
                case Keys.Up: queue.SelectPrevious(); return true;
                case Keys.Down: queue.SelectNext(); return true;
                case Keys.F3: MarkQueueOrderReady(order); return true;
                case Keys.F7: PrintQueueSlip(order); return true;
                case Keys.F2:
                    if (delivery)
                        DispatchDeliveryOrder(order);
                    else
                        DeliverCounterOrder(order);
                    return true;
                // Enter in Delivery always starts a new phone draft. In Counter it forces a reload
                // of the selected account, even if that account is already loaded.
                case Keys.Enter:
                    if (delivery)
                        StartDeliveryDraft(null);
                    else
                        LoadCounterSession(order, true);
                    return true;
            }

            if (!delivery)
                return false;
            if (keyData == Keys.F11)
            {
                CancelPhoneDeliveryOrder(order);
                return true;
            }
            if (keyData == Keys.E)
            {
                // Only phone orders created from the salon can be edited. Any other order gets a
                // status hint, and the key is still consumed.
                if (IsPhoneOrder(order))
                    StartDeliveryDraft(order);
                else
                    _sidebar.SetStatus("Solo se editan pedidos telefónicos del salón", TelrevioTheme.TextMuted);
                return true;
            }
            return false;
        }

        // ---- Acciones de las colas ----

        /// <summary>Fila de cuenta en Mostrador: la cuenta de esa mesa se carga en el widget Cuenta.</summary>
        private void LoadCounterSession(SalonOrderInfo order, bool reload)
        {
            // Only virtual account rows carry a session, so real orders are ignored here.
            if (order == null || !order.IsVirtualSession)
                return;
            // The row id is the session id with SalonQueueConstants.SessionPrefix in front, so
            // stripping the prefix gives the session to load.
            string sessionId = order.Id.Substring(SalonQueueConstants.SessionPrefix.Length);
            // Without a forced reload, selecting the session already shown is skipped. The ids are
            // compared case-insensitively.
            if (!reload && string.Equals(sessionId, _workspace.SessionId, StringComparison.OrdinalIgnoreCase))
                return;
            _selectedTableId = order.TableId;
            _workspace.LoadSession(sessionId);
            // The floor is redrawn with the account's table selected, so the map matches the
            // loaded session.
            _floor.SetData(_data.Areas, _sessionsByTable, _selectedTableId);
        }

        private void MarkQueueOrderReady(SalonOrderInfo order)
        {
            if (!IsRealOrder(order))
                return;
            RunQueueAction("Listo", () => _ordersApi.UpdateStatus(order.Id, "READY"),
                "Pedido " + SalonQueueHelper.ShortOrderNumber(order.OrderNumber) + " listo");
        }

        /// <summary>F2 en Domicilio: repartidor (y cobro si falta) en DeliveryDispatchDialog.</summary>
        private void DispatchDeliveryOrder(SalonOrderInfo order)
        {
            if (!IsRealOrder(order))
                return;
            DeliveryDispatchRequest request;
            using (var dialog = new DeliveryDispatchDialog(_deliveryApi, order))
            {
                // Cancel, or a dialog without a request, stops before any server call. The request
                // is copied out so the dialog is disposed before the call runs.
                if (dialog.ShowDialog(this) != DialogResult.OK || dialog.Request == null)
                    return;
                request = dialog.Request;
            }
            RunQueueAction("Despachar", () => _ordersApi.DispatchDeliveryFromSalon(order.Id, request.DriverId, request.PaymentMethod),
                "Pedido " + SalonQueueHelper.ShortOrderNumber(order.OrderNumber) + " despachado");
        }

        /// <summary>F2 en Mostrador: entrega el pedido; si no está cobrado, antes registra el cobro en efectivo.</summary>
        private void DeliverCounterOrder(SalonOrderInfo order)
        {
            if (!IsRealOrder(order))
                return;
            // Decided before asking, so an already paid order is delivered without a prompt.
            bool charge = !SalonQueueHelper.IsOrderPaid(order);
            if (charge && MessageBox.Show(this,
                    "El pedido no está cobrado. ¿Registrar el cobro de " + MoneyFormat.Pesos(order.Total) + " en efectivo y entregarlo?",
                    "Entregar", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            RunQueueAction("Entregar", () =>
            {
                // Payment is recorded before the status change, so if recording fails the order is
                // not marked delivered.
                if (charge)
                    _ordersApi.MarkPaymentReceived(order.Id, "cash");
                _ordersApi.UpdateStatus(order.Id, "DELIVERED");
            }, "Pedido " + SalonQueueHelper.ShortOrderNumber(order.OrderNumber) + " entregado");
        }

        /// <summary>F7: comanda del pedido a la impresora; en una fila de cuenta, la de esa mesa.</summary>
        private void PrintQueueSlip(SalonOrderInfo order)
        {
            if (order == null)
                return;
            // An account row prints through the workspace after its account is loaded, using the
            // session's comanda instead of the order template.
            if (order.IsVirtualSession)
            {
                LoadCounterSession(order, false);
                _workspace.PrintComandaForCurrentSession();
                return;
            }
            var config = DesktopSettingsStore.LoadPrintConfig();
            // EnsureReady gets OpenPrintSettings as its route to the printer settings. A false
            // result stops before any bytes are built.
            if (!SalonPrintHelper.EnsureReady(this, config, OpenPrintSettings))
                return;
            // The order is mapped to comanda data with the restaurant name and laid out for the
            // configured paper width.
            var bytes = FloorPrintTemplates.BuildComanda(FloorPrintTemplates.FromOrder(order, _restaurantName), config.PaperWidth);
            SalonPrintHelper.TrySend(this, config, bytes, true, OpenPrintSettings,
                text => _sidebar.SetStatus(text, TelrevioTheme.Success));
        }

        /// <summary>F11 en Domicilio: anula un pedido telefónico del salón.</summary>
        private void CancelPhoneDeliveryOrder(SalonOrderInfo order)
        {
            if (!IsPhoneOrder(order))
            {
                _sidebar.SetStatus("Solo se anulan pedidos telefónicos del salón", TelrevioTheme.TextMuted);
                return;
            }
            if (MessageBox.Show(this, "¿Anular el pedido " + SalonQueueHelper.ShortOrderNumber(order.OrderNumber) + "?",
                    "Anular", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                return;
            RunQueueAction("Anular", () => _floorApi.CancelSalonDeliveryOrder(order.Id),
                "Pedido " + SalonQueueHelper.ShortOrderNumber(order.OrderNumber) + " anulado");
        }

        /// <summary>Llama al servidor, informa y recarga; un error se muestra sin recargar.</summary>
        private void RunQueueAction(string title, Action action, string done)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                // On failure the error is shown and the reload is skipped, leaving the queue as it
                // was.
                ShowActionError(title, ex);
                return;
            }
            _sidebar.SetStatus(done, TelrevioTheme.Success);
            ReloadData();
        }

        /// <summary>
        /// Virtual account rows are excluded, so ready, dispatch and deliver do nothing on them.
        /// </summary>
        private static bool IsRealOrder(SalonOrderInfo order)
        {
            return order != null && !order.IsVirtualSession;
        }

        private static bool IsPhoneOrder(SalonOrderInfo order)
        {
            // Phone orders are recognized by OrderSource, compared case-insensitively.
            return order != null && string.Equals(order.OrderSource, "SALON_PHONE", StringComparison.OrdinalIgnoreCase);
        }

        // ---- Pedido telefónico: platos en el menú ----

        /// <summary>Con un pedido telefónico en Cuenta, flechas/Enter/F8/+ cargan platos; Esc lo suelta.</summary>
        private bool HandlePhoneMenuKey(Keys keyData)
        {
            switch (keyData)
            {
                case Keys.Up: _workspace.NavigateMenu("up"); return true;
                case Keys.Down: _workspace.NavigateMenu("down"); return true;
                case Keys.Left: _workspace.NavigateMenu("left"); return true;
                case Keys.Right: _workspace.NavigateMenu("right"); return true;
                case Keys.F8:
                case Keys.Enter: _workspace.AddFocusedDish(true); return true;
                case Keys.Add:
                case Keys.Shift | Keys.Oemplus: _workspace.AddFocusedDish(false); return true;
                case Keys.Escape:
                    // Esc clears the workspace and reloads, dropping the bound phone order from
                    // Cuenta.
                    _workspace.Clear();
                    ReloadData();
                    return true;
            }
            return false;
        }

        // ---- Pedido telefónico: borrador ----

        /// <summary>Empieza el borrador; con un pedido, lo edita (sin paso de pago).</summary>
        private void StartDeliveryDraft(SalonOrderInfo edit)
        {
            // A new draft (edit null) starts with empty fields, while an edit is prefilled with
            // the order's address, phone and name. The zone is always cleared, so an edit must
            // also requote its address.
            _draftOrder = edit;
            _draftAddress = edit != null ? edit.DeliveryAddress : null;
            _draftPhone = edit != null ? edit.CustomerPhone : null;
            _draftName = edit != null ? edit.CustomerName : null;
            _draftZoneId = null;
            SetDraftStep(SalonDeliveryDraftStep.Address, _draftAddress);
        }

        private void EndDeliveryDraft()
        {
            // Returns early when no draft is open, so SetMode can call it on every mode change
            // without touching the displays.
            if (!IsDeliveryDraftActive)
                return;
            _draftStep = SalonDeliveryDraftStep.None;
            _draftText = string.Empty;
            // Restores the queue subtitle and blanks both displays, which ShowDraft had been
            // filling with draft text.
            _deliveryWidget.Header.Subtitle = "Pedidos a domicilio";
            _operation.Buffer = string.Empty;
            _hintsBar.Buffer = string.Empty;
        }

        private void SetDraftStep(SalonDeliveryDraftStep step, string text)
        {
            _draftStep = step;
            _draftText = text ?? string.Empty;
            ShowDraft();
        }

        private void ShowDraft()
        {
            string prompt;
            switch (_draftStep)
            {
                case SalonDeliveryDraftStep.Address: prompt = "Dirección ↵"; break;
                case SalonDeliveryDraftStep.Zone:
                    // Zones are numbered from 1 to match the keys. With two zones named A and B,
                    // the prompt reads "Zona: 1 A · 2 B".
                    prompt = "Zona: " + string.Join(" · ", _draftZones.Select((z, i) => (i + 1) + " " + z.Name).ToArray());
                    break;
                case SalonDeliveryDraftStep.Phone: prompt = "Teléfono ↵ (opcional)"; break;
                case SalonDeliveryDraftStep.Name: prompt = "Nombre ↵"; break;
                default: prompt = "Pago: 1 Efect. · 2 Déb. · 3 Créd. · 4 Transf. · 5 MP"; break;
            }
            // Edits are labeled on every step, a new order only on its first step.
            string lead = _draftOrder != null ? "Editar · " : _draftStep == SalonDeliveryDraftStep.Address ? "Nuevo pedido · " : string.Empty;
            _deliveryWidget.Header.Subtitle = lead + prompt;
            _operation.Buffer = _draftText;
            _hintsBar.Buffer = _draftText;
        }

        /// <summary>Con un borrador abierto, el número del widget no queda en el número tecleado.</summary>
        private void DraftFromNumpad(Keys keyData, char c)
        {
            if (!IsDeliveryDraftActive)
                return;
            // The same widget events also feed the typed number in the keyboard wiring. Clearing
            // it here keeps draft input out of that number.
            SetKeyBuffer(string.Empty);
            if (c == '\0')
                HandleDraftKey(keyData);
            else
                HandleDraftChar(c);
        }

        private bool HandleDraftKey(Keys keyData)
        {
            switch (keyData)
            {
                case Keys.Escape:
                    EndDeliveryDraft();
                    return true;
                case Keys.Enter:
                    AdvanceDraft(0);
                    return true;
                case Keys.Back:
                    if (_draftText.Length > 0)
                        _draftText = _draftText.Substring(0, _draftText.Length - 1);
                    ShowDraft();
                    return true;
            }
            return false;
        }

        /// <summary>Carácter tecleado en el borrador: dirección, teléfono y nombre (ñ y acentos incluidos); 1-9 en zona/pago.</summary>
        private bool HandleDraftChar(char c)
        {
            // In the Zone and Payment steps only digits 1-9 count, each used directly as the pick.
            // Any other character is swallowed.
            if (_draftStep == SalonDeliveryDraftStep.Zone || _draftStep == SalonDeliveryDraftStep.Payment)
            {
                if (c >= '1' && c <= '9')
                    AdvanceDraft(c - '0');
                return true;
            }
            bool accepted = _draftStep == SalonDeliveryDraftStep.Address ? SalonDeliveryBuffer.IsAddressChar(c)
                : _draftStep == SalonDeliveryDraftStep.Phone ? SalonDeliveryBuffer.IsPhoneChar(c)
                : SalonDeliveryBuffer.IsNameChar(c);
            if (accepted)
            {
                _draftText += c;
                ShowDraft();
            }
            // Returns true even for rejected characters, so no keystroke reaches the typed number
            // or the mode keys while a draft is open.
            return true;
        }

        /// <summary>Enter (pick 0) o la tecla 1-9 de zona/pago: valida el paso y pasa al siguiente.</summary>
        private void AdvanceDraft(int pick)
        {
            try
            {
                switch (_draftStep)
                {
                    case SalonDeliveryDraftStep.Address:
                        // A non-null result is the error message. The draft stays on Address so
                        // the text can be corrected.
                        string error = SalonDeliveryBuffer.ValidateAddress(_draftText);
                        if (error != null)
                        {
                            _sidebar.SetStatus(error, TelrevioTheme.Error);
                            return;
                        }
                        _draftAddress = _draftText.Trim();
                        // The address is quoted without a zone, and ApplyQuote decides whether to
                        // go on to Phone or to ask for a zone.
                        ApplyQuote(_deliveryApi.QuoteDelivery(_draftAddress, null));
                        return;
                    case SalonDeliveryDraftStep.Zone:
                        // Enter (pick 0), or a number beyond the list, does nothing. A valid pick
                        // requotes the address with that zone's id.
                        if (pick >= 1 && pick <= _draftZones.Count)
                            ApplyQuote(_deliveryApi.QuoteDelivery(_draftAddress, _draftZones[pick - 1].Id));
                        return;
                    case SalonDeliveryDraftStep.Phone:
                        string phoneError = SalonDeliveryBuffer.ValidatePhone(_draftText);
                        if (phoneError != null)
                        {
                            _sidebar.SetStatus(phoneError, TelrevioTheme.Error);
                            return;
                        }
                        // The phone is stored normalized. The Name step opens with whatever name
                        // the draft already holds.
                        _draftPhone = SalonDeliveryBuffer.NormalizePhone(_draftText);
                        SetDraftStep(SalonDeliveryDraftStep.Name, _draftName);
                        return;
                    case SalonDeliveryDraftStep.Name:
                        _draftName = _draftText.Trim();
                        // New orders go on to Payment. Edits have no payment step and are saved
                        // here, using the zone id set by the quote that opened the Phone step.
                        if (_draftOrder == null)
                        {
                            SetDraftStep(SalonDeliveryDraftStep.Payment, null);
                            return;
                        }
                        string edited = _draftOrder.Id;
                        _floorApi.UpdateSalonDeliveryOrder(edited, _draftPhone, _draftAddress, _draftName, _draftZoneId);
                        FinishDeliveryDraft(edited, _draftOrder.OrderNumber);
                        return;
                    case SalonDeliveryDraftStep.Payment:
                        // Keys 6-9 are ignored. Enter's pick 0 becomes 1 through Math.Max, so
                        // Enter selects "cash" and key 3 selects "credit-card".
                        if (pick > DraftPayments.Length)
                            return;
                        string payment = DraftPayments[Math.Max(1, pick) - 1];
                        var root = JsonHelper.ParseObject(_floorApi.CreateSalonDeliveryOrder(_draftPhone, _draftAddress, _draftName, payment, _draftZoneId));
                        // The reply may wrap the order in an "order" object or be the order
                        // itself, and both shapes are read.
                        var order = JsonHelper.GetObject(root, "order") ?? root;
                        FinishDeliveryDraft(JsonHelper.GetString(order, "id"), JsonHelper.GetString(order, "orderNumber"));
                        return;
                }
            }
            catch (Exception ex)
            {
                // Any failure is shown, and the draft stays on its step so Enter can retry.
                ShowActionError("Pedido a domicilio", ex);
            }
        }

        /// <summary>Zona resuelta: sigue el teléfono; si hay que elegirla, se listan las zonas.</summary>
        private void ApplyQuote(DeliveryQuoteResult quote)
        {
            // A zone counts as resolved only when the quote is available and names a zone. Then
            // the fee is shown and the Phone step opens with any earlier phone.
            if (quote.Available && !string.IsNullOrEmpty(quote.ZoneId))
            {
                _draftZoneId = quote.ZoneId;
                _sidebar.SetStatus(quote.ZoneName + " · envío " + MoneyFormat.Pesos(quote.DeliveryFee), TelrevioTheme.Success);
                SetDraftStep(SalonDeliveryDraftStep.Phone, _draftPhone);
                return;
            }
            // Otherwise the offered zones are kept for the Zone step. With no zones the draft
            // stays on its current step, and the quote's message is the only feedback.
            _draftZones = quote.Zones ?? new List<DeliveryZoneOption>();
            if (!string.IsNullOrEmpty(quote.Message))
                _sidebar.SetStatus(quote.Message, TelrevioTheme.BrandAmber);
            if (_draftZones.Count > 0)
                SetDraftStep(SalonDeliveryDraftStep.Zone, _draftAddress);
        }

        /// <summary>Pedido creado o editado: queda en Cuenta para cargar platos y elegido en la cola.</summary>
        private void FinishDeliveryDraft(string orderId, string orderNumber)
        {
            // With an empty name, the label uses the address instead.
            string label = "Domicilio " + SalonQueueHelper.ShortOrderNumber(orderNumber) + " · " + (string.IsNullOrEmpty(_draftName) ? _draftAddress : _draftName);
            EndDeliveryDraft();
            _workspace.BindPhoneDeliveryOrder(orderId, label);
            // Set before the reload, so the delivery queue's next count change selects the new or
            // edited order.
            _selectAfterReload = orderId;
            ReloadData();
        }
    }
}
