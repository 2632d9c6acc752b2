using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Telrevio.Salon.Core.Config;
using Telrevio.Salon.Core.Models;
using WelveNor.Ui;

namespace WelveNor.Forms
{
    /// <summary>Servicio de mesa: abrir, cargar platos, cocina, comanda y liberar.</summary>
    public sealed partial class SalonForm
    {
        /// <summary>"Cuenta y menú": toma prestados los paneles de los widgets Cuenta y Menú.</summary>
        private SalonSessionModalForm _sessionModal;

        private void WireSession()
        {
            _workspace.ConfigurePrinting(DesktopSettingsStore.LoadPrintConfig(), null);
            // Un toque en la cabecera de Cuenta o Menú abre la cuenta en el modal.
            _sessionWidget.HeaderClicked += delegate { ShowSessionModal(); };
            _menuWidget.HeaderClicked += delegate { ShowSessionModal(); };
            _workspace.SessionUpdated += delegate { UpdateSessionModal(); };
            _workspace.PresentationChanged += delegate { UpdateSessionModal(); };
            _workspace.SessionClosed += delegate
            {
                if (_sessionModal != null && _sessionModal.Visible)
                    _sessionModal.HideModal();
            };
        }

        /// <summary>Mesa por número (buffer numérico + Enter): la ocupada se carga, la libre se abre.</summary>
        private void OpenOrSelectTableByNumber(string number)
        {
            var table = (_data.Areas ?? new List<TableAreaInfo>())
                .Where(a => a.Tables != null)
                .SelectMany(a => a.Tables)
                .FirstOrDefault(t => string.Equals((t.Number ?? string.Empty).Trim(), (number ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase));
            if (table == null)
            {
                _sidebar.SetStatus("No existe la mesa " + number, TelrevioTheme.Error);
                return;
            }

            OnTableSelected(table);
        }

        /// <summary>
        /// Mesa libre: comensales, mozo y la cuenta se abre por el coordinador offline (en vivo o
        /// en cola); cancelar cualquiera de los dos diálogos no abre nada.
        /// </summary>
        private void OpenTable(TableInfo table)
        {
            int guests;
            using (var dlg = new OpenSessionDialog(table))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK)
                    return;
                guests = dlg.GuestCount;
            }

            string waiter;
            using (var picker = new SalonWaiterPickerDialog(table, _staffApi, _auth.UserId, _auth.UserName))
            {
                if (picker.ShowDialog(this) != DialogResult.OK)
                    return;
                waiter = picker.SelectedWaiterName;
            }

            try
            {
                var detail = _offline.OpenSession(table, guests, waiter);
                _selectedTableId = table.Id;
                _workspace.LoadSession(detail.Id);
                // El teclado queda en el menú (sin control con foco, Mono no entrega las teclas).
                _workspace.FocusMenu();
                ReloadData();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Abrir mesa", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private bool HandleSessionKey(Keys keyData)
        {
            if (!_workspace.HasSession)
                return false;
            Keys key = keyData & Keys.KeyCode;
            bool plain = (keyData & (Keys.Control | Keys.Alt)) == 0;
            bool shift = (keyData & Keys.Shift) != 0;
            switch (keyData)
            {
                case Keys.F4: _workspace.SendKitchen(); return true;
                case Keys.F7: _workspace.PrintComandaForCurrentSession(); return true;
                case Keys.F3: _workspace.VoidSession(); return true;
            }

            if (!_workspace.MenuKeyboardEnabled || !plain)
                return false;
            switch (key)
            {
                case Keys.Up: _workspace.NavigateMenu("up"); return true;
                case Keys.Down: _workspace.NavigateMenu("down"); return true;
                case Keys.Left: _workspace.NavigateMenu("left"); return true;
                case Keys.Right: _workspace.NavigateMenu("right"); return true;
                case Keys.PageUp: _workspace.AdjustAddQuantity(1); return true;
                case Keys.PageDown: _workspace.AdjustAddQuantity(-1); return true;
                case Keys.F8:
                case Keys.Enter: _workspace.AddFocusedDish(true); return true;
                case Keys.Add: _workspace.AddFocusedDish(false); return true;
                case Keys.Oemplus:
                    if (!shift)
                        return false;
                    _workspace.AddFocusedDish(false);
                    return true;
                case Keys.OemOpenBrackets: _workspace.SelectPreviousCategory(); return true;
                case Keys.OemCloseBrackets: _workspace.SelectNextCategory(); return true;
                case Keys.Back:
                    if (!_workspace.MenuSearchActive)
                        return false;
                    _workspace.BackspaceMenuSearch();
                    return true;
                case Keys.Escape:
                    if (!_workspace.MenuSearchActive)
                        return false;
                    _workspace.ClearMenuSearch();
                    return true;
                case Keys.Space:
                    if (!_workspace.MenuSearchActive)
                        return false;
                    _workspace.AppendMenuSearch(" ");
                    return true;
            }

            return false;
        }

        /// <summary>Una letra tecleada (de cualquier distribución, con acento o ñ) busca en el menú.</summary>
        private bool HandleSessionChar(char c)
        {
            if (!_workspace.HasSession || !_workspace.MenuKeyboardEnabled || !SalonMenuKeyboard.IsStarterKey(c))
                return false;
            _workspace.AppendMenuSearch(c.ToString());
            return true;
        }

        private void ShowSessionModal()
        {
            if (!_workspace.HasSession)
                return;
            if (_sessionModal == null)
            {
                _sessionModal = new SalonSessionModalForm(this, _sessionHost, _menuHost, _sessionWidget.Body, _menuWidget.Body);
                // Las teclas del modal siguen el mismo camino que las de la ventana principal.
                _sessionModal.ForwardKeyDown += e =>
                {
                    if (HandleGlobalKey(e.KeyData) || HandleSessionKey(e.KeyData) || HandleChargeKey(e.KeyData))
                        e.Handled = e.SuppressKeyPress = true;
                };
                _sessionModal.KeyPress += (s, e) => e.Handled = HandleSessionChar(e.KeyChar);
            }

            UpdateSessionModal();
            // Show y no ShowDialog: Esc lo oculta (HideModal) y Mono no termina ShowDialog con Hide.
            // Load monta los paneles sólo la primera vez; al volver a mostrarlo se montan aquí.
            _sessionModal.Show(this);
            _sessionModal.MountHosts();
            _sessionModal.Activate();
        }

        private void UpdateSessionModal()
        {
            if (_sessionModal == null)
                return;
            var detail = _workspace.CurrentDetail;
            _sessionModal.SetTitle(detail != null ? "Mesa " + detail.TableNumber + " · Cuenta y menú" : null);
            _sessionModal.UpdateColumnHeaders(_workspace.GetCuentaColumnSubtitle(), _workspace.GetMenuColumnSubtitle());
            _sessionModal.UpdateWorkflowHints(_workspace.WorkflowStep);
        }
    }
}
