/*
 * Opens and closes the cash register and picks which registered PC this window runs as. WireCash
 * routes the context bar chip, the cash strip and the terminal strip to these actions, and loads
 * the saved PC once the first data load finishes. Open and close both read the current register
 * first: from the server when online, otherwise from the offline store. They then show a dialog
 * and pass the entered amount to the offline coordinator through RunCashAction, which reports the
 * outcome and reloads. The chosen PC's id is saved per restaurant and is also passed with each
 * register opening.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Telrevio.Salon.Core.Api;
using Telrevio.Salon.Core.Config;
using Telrevio.Salon.Core.Models;
using Telrevio.Salon.Core.Offline;
using WelveNor.Ui;

namespace WelveNor.Forms
{
    /// <summary>Caja (abrir F10 / cerrar F9) y la PC desde la que se opera (Ctrl+Shift+T).</summary>
    public sealed partial class SalonForm
    {
        /// <summary>PC elegida para este restaurante; null mientras no se identificó.</summary>
        private RestaurantTerminalInfo _terminal;

        private void WireCash()
        {
            _contextBar.CashManageRequested += delegate { ManageCashRegister(); };
            _cashStrip.ActionRequested += delegate { ManageCashRegister(); };
            _terminalStrip.ChangeRequested += delegate { OpenTerminalSetup(); };
            InitialLoadCompleted += delegate { LoadTerminal(); };
        }

        /// <summary>Chip de caja y franja: abre la caja si está cerrada, si no la cierra.</summary>
        private void ManageCashRegister()
        {
            var cash = CurrentCashRegister();
            // A missing register (null) counts as closed, so the chip opens a new one.
            if (cash != null && cash.IsOpen)
                CloseCashRegister(cash);
            else
                OpenCashRegister();
        }

        /// <summary>En línea la caja se lee del servidor (el esperado cambia con cada cobro).</summary>
        private CashRegisterSessionInfo CurrentCashRegister()
        {
            if (_offline.EffectiveOnline)
            {
                try
                {
                    return _floorApi.GetCashRegister();
                }
                catch (Exception ex) when (SalonOfflineHelpers.IsNetworkError(ex))
                {
                }
            }
            // A network failure falls through to the locally held register. Any other exception
            // from the server call propagates to the caller.
            return _offline.GetCashRegister();
        }

        private void OpenCashRegister()
        {
            // The state is read again here because F10 reaches this method directly, not only
            // through ManageCashRegister.
            var cash = CurrentCashRegister();
            if (cash != null && cash.IsOpen)
            {
                _sidebar.SetStatus("La caja ya está abierta", TelrevioTheme.TextMuted);
                return;
            }

            using (var dialog = new OpenCashRegisterDialog(0))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK)
                    return;
                // The terminal id comes from saved settings and the name from the identified PC,
                // so an unidentified PC opens the register with a null name.
                RunCashAction(() => _offline.OpenCashRegister(
                    dialog.OpeningFloat,
                    DesktopSettingsStore.LoadTerminalId(_auth.RestaurantId),
                    _auth.UserName,
                    _terminal != null ? _terminal.Name : null), "Caja abierta");
            }
        }

        private void CloseCashRegister(CashRegisterSessionInfo cash)
        {
            if (cash == null || !cash.IsOpen)
            {
                _sidebar.SetStatus("No hay caja abierta", TelrevioTheme.TextMuted);
                return;
            }

            using (var dialog = new CloseCashRegisterDialog(cash))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK)
                    return;
                RunCashAction(() => _offline.CloseCashRegister(dialog.CountedCash, null), "Caja cerrada");
            }
        }

        private void RunCashAction(Action action, string done)
        {
            try
            {
                action();
                _sidebar.SetStatus(done, TelrevioTheme.AccentMoney);
            }
            catch (Exception ex)
            {
                ShowActionError("Caja", ex);
            }
            // The reload runs after success and failure alike, so the chip and strip reflect the
            // register's actual state either way. RunQueueAction, by contrast, skips its reload on
            // error.
            ReloadData();
        }

        /// <summary>Ctrl+Shift+T y clic en la franja: elegir o registrar esta PC.</summary>
        private void OpenTerminalSetup()
        {
            try
            {
                IList<RestaurantTerminalInfo> terminals = _floorApi.ListTerminals();
                using (var dialog = new FloorTerminalSetupDialog(terminals))
                {
                    if (dialog.ShowDialog(this) != DialogResult.OK)
                        return;
                    // In create mode the new PC is registered on the server first, so a failure
                    // there leaves the saved id and the strip unchanged.
                    var chosen = dialog.CreateMode
                        ? _floorApi.CreateTerminal(dialog.NewTerminalName)
                        : dialog.SelectedTerminal;
                    // Saved before the ping, so the choice is kept even if the ping throws into
                    // the catch below.
                    DesktopSettingsStore.SaveTerminalId(_auth.RestaurantId, chosen.Id);
                    _terminal = chosen;
                    _terminalStrip.SetTerminal(chosen);
                    _floorApi.PingTerminal(chosen.Id);
                }
            }
            catch (Exception ex)
            {
                ShowActionError("PC", ex);
            }
        }

        /// <summary>Al arrancar: la PC guardada para este restaurante se anuncia con un ping.</summary>
        private void LoadTerminal()
        {
            var id = DesktopSettingsStore.LoadTerminalId(_auth.RestaurantId);
            // Cleared first, so a missing or failing id leaves the strip showing no PC rather than
            // a stale one.
            _terminal = null;
            if (!string.IsNullOrEmpty(id))
            {
                try
                {
                    // The ping's reply becomes the PC info. API and invalid-operation errors are
                    // swallowed so startup continues without a PC, while other exceptions
                    // propagate.
                    _terminal = _floorApi.PingTerminal(id);
                }
                catch (Exception ex) when (ex is ApiException || ex is InvalidOperationException)
                {
                }
            }
            _terminalStrip.SetTerminal(_terminal);
        }
    }
}
