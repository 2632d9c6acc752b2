/*
 * Shows whether the local salon service has caught up its outbox to the cloud and lets the user
 * push pending work right away. The constructor only builds the layout: a bold status line, a
 * muted detail line that wraps, and two buttons. The first read happens on Load through
 * ReloadStatus, which uses LocalSyncApi.TryFetch. "Sincronizar ahora" runs PushNow, which calls
 * TryPushNow and, if that fails, warns the user and falls back to ReloadStatus. Both successful
 * paths end in ApplyStatus, which chooses one of three states: synced, blocked by an error, or in
 * progress.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Telrevio.Salon.Core.Api;
using WelveNor.Ui;

namespace WelveNor.Forms
{
    /// <summary>
    /// Estado local de sync hacia la nube (Telrevio Salon Local).
    /// Muestra outbox pendiente y diferidos sin jerga técnica.
    /// </summary>
    public sealed class LocalSyncStatusDialog : TelrevioMetroForm
    {
        private readonly TelrevioApiClient _client;
        private readonly Label _status;
        private readonly Label _detail;

        public LocalSyncStatusDialog(TelrevioApiClient client)
        {
            // Rejecting null here makes a missing client fail when the dialog is built, not later
            // when Load or the sync button uses it.
            if (client == null)
            {
                throw new ArgumentNullException("client");
            }

            _client = client;

            ConfigureAsDialog("Sync con la nube", new Size(480, 320));

            TelrevioDialogShell shell = TelrevioDialogShell.Create("SYNC LOCAL → NUBE", null, null, null, null);

            _status = new Label
            {
                AutoSize = true,
                Font = TelrevioTheme.UiFont(10F, FontStyle.Bold),
                ForeColor = TelrevioTheme.TextPrimary,
                BackColor = TelrevioTheme.CardBg,
                Margin = new Padding(0, 0, 0, 8)
            };
            shell.Stack.AddField(_status);

            // MaximumSize with width 400 and height 0 makes the AutoSize label wrap long text,
            // such as a LastError message, at 400 px while growing downward without limit.
            _detail = new Label
            {
                AutoSize = true,
                MaximumSize = new Size(400, 0),
                Font = TelrevioTheme.UiFont(8.5F, FontStyle.Regular),
                ForeColor = TelrevioTheme.TextMuted,
                BackColor = TelrevioTheme.CardBg,
                Margin = new Padding(0, 0, 0, 10)
            };
            shell.Stack.AddField(_detail);

            TelrevioButtonRow actions = new TelrevioButtonRow();
            TelrevioButton syncBtn = actions.AddButton("Sincronizar ahora", TelrevioButtonVariant.Primary, 55F);
            TelrevioButton close = actions.AddButton("Cerrar", TelrevioButtonVariant.Secondary, 45F);

            syncBtn.Click += delegate { PushNow(); };
            close.Click += delegate { Close(); };

            shell.AddBodyFooter(actions);
            shell.Mount(this);

            // The status is read when the form loads, so constructing the dialog makes no API
            // call.
            Load += delegate { ReloadStatus(); };
        }

        private void ReloadStatus()
        {
            LocalSyncStatusInfo status;
            // A null result counts as a failed read, so ApplyStatus never receives null.
            if (!LocalSyncApi.TryFetch(_client, out status) || status == null)
            {
                // ApplyStatus sets ForeColor on every path, so a later successful reload replaces
                // this error colour.
                _status.ForeColor = TelrevioTheme.Error;
                _status.Text = "No se pudo leer el estado de sync.";
                _detail.Text = "Verificá que Telrevio Salon Local esté en ejecución.";
                return;
            }

            ApplyStatus(status);
        }

        private void PushNow()
        {
            LocalSyncStatusInfo status;
            if (!LocalSyncApi.TryPushNow(_client, out status) || status == null)
            {
                MessageBox.Show(
                    this,
                    "No se pudo sincronizar con la nube. Revisá la conexión a internet.",
                    "Sync",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                // After a failed push, this re-reads the status so the labels show the current
                // state. If that read also fails, they show the read-error text.
                ReloadStatus();
                return;
            }

            ApplyStatus(status);
        }

        private void ApplyStatus(LocalSyncStatusInfo status)
        {
            // Order matters. A zero outbox with a blocking error does not count as synced; it
            // falls through to the error branch.
            if (status.PendingOutbox == 0 && !status.HasBlockingError())
            {
                _status.ForeColor = TelrevioTheme.AccentMoney;
                _status.Text = "Todo sincronizado con la nube.";
                _detail.Text = "Las operaciones del salón ya están reflejadas en Telrevio cloud.";
                return;
            }

            if (status.HasBlockingError())
            {
                _status.ForeColor = TelrevioTheme.Error;
                // The plural suffix is empty only for exactly 1. For example, 1 gives "1
                // pendiente" and 0 or 3 give "0 pendientes" or "3 pendientes".
                _status.Text = string.Format(
                    "Sync con errores · {0} pendiente{1}",
                    status.PendingOutbox,
                    status.PendingOutbox == 1 ? "" : "s");
                _detail.Text = string.IsNullOrEmpty(status.LastError)
                    ? "Revisá la conexión o intentá sincronizar de nuevo."
                    : status.LastError;
                return;
            }

            // This branch is reached only when PendingOutbox is not 0 and there is no blocking
            // error.
            _status.ForeColor = TelrevioTheme.BrandAmber;
            _status.Text = string.Format(
                "Sync en curso · {0} pendiente{1}",
                status.PendingOutbox,
                status.PendingOutbox == 1 ? "" : "s");
            // LastError appears here only when LastDeferred is above 0. With LastDeferred at 0,
            // the reassuring text is shown even if LastError is set.
            _detail.Text = status.LastDeferred > 0 && !string.IsNullOrEmpty(status.LastError)
                ? status.LastError
                : "La caja sigue operando en local. La nube se actualiza en segundo plano.";
        }
    }
}
