/*
 * Lists the operations waiting in the SalonOfflineCoordinator's local queue and lets the user try
 * to send them to the server. On Load, ReloadList rebuilds the three-column list and the count
 * line from ListPendingQueue. SyncNow first checks EffectiveOnline. When the server is reachable,
 * it runs the coordinator's sync, reloads the list, and then reports either the number of
 * operations processed or the last error. The list keeps no state between reloads; each reload
 * rebuilds it from the coordinator.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Telrevio.Salon.Core.Offline;
using WelveNor.Ui;

namespace WelveNor.Forms
{
    /// <summary>
    /// Cola local de operaciones pendientes hacia el servidor.
    /// </summary>
    public sealed class SalonOfflineQueueDialog : TelrevioMetroForm
    {
        private readonly SalonOfflineCoordinator _coordinator;
        private readonly ListView _list;
        private readonly Label _status;

        public SalonOfflineQueueDialog(SalonOfflineCoordinator coordinator)
        {
            if (coordinator == null)
            {
                throw new ArgumentNullException("coordinator");
            }

            _coordinator = coordinator;

            ConfigureAsDialog("Cola offline", new Size(520, 440));

            TelrevioDialogShell shell = TelrevioDialogShell.Create("OPERACIONES PENDIENTES", null, null, null, null);

            _status = new Label
            {
                AutoSize = true,
                Font = TelrevioTheme.UiFont(8F, FontStyle.Regular),
                ForeColor = TelrevioTheme.TextMuted,
                BackColor = TelrevioTheme.CardBg,
                Margin = new Padding(0, 0, 0, 10)
            };
            shell.Stack.AddField(_status);

            // The fixed-height panel gives the docked ListView a 260 px area inside the stacked
            // layout.
            Panel listHost = new Panel
            {
                Height = 260,
                BackColor = TelrevioTheme.CardBg,
                Margin = new Padding(0, 0, 0, 10)
            };

            _list = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                GridLines = true,
                Font = TelrevioTheme.UiFont(8.5F, FontStyle.Regular),
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = TelrevioTheme.BgSurface
            };
            // The column order must match the sub-items added in ReloadList: status, described
            // operation, then detail.
            _list.Columns.Add("Estado", 80);
            _list.Columns.Add("Operación", 200);
            _list.Columns.Add("Detalle", 160);
            listHost.Controls.Add(_list);
            shell.Stack.AddField(listHost);

            TelrevioButtonRow actions = new TelrevioButtonRow();
            TelrevioButton syncBtn = actions.AddButton("Sincronizar ahora", TelrevioButtonVariant.Primary, 55F);
            TelrevioButton close = actions.AddButton("Cerrar", TelrevioButtonVariant.Secondary, 45F);

            syncBtn.Click += delegate { SyncNow(); };
            close.Click += delegate { Close(); };

            shell.AddBodyFooter(actions);
            shell.Mount(this);

            Load += delegate { ReloadList(); };
        }

        private void ReloadList()
        {
            // The list is cleared first so that reloading after a sync does not duplicate rows.
            _list.Items.Clear();
            System.Collections.Generic.IList<SalonOfflineQueueEntry> rows = _coordinator.ListPendingQueue();
            // For example, 0 rows gives "No hay operaciones pendientes." and 3 rows gives "3
            // operación(es) en cola."
            _status.Text = rows.Count == 0
                ? "No hay operaciones pendientes."
                : rows.Count + " operación(es) en cola.";

            foreach (SalonOfflineQueueEntry row in rows)
            {
                // A row with a null Status is shown as "pending".
                ListViewItem item = new ListViewItem(row.Status ?? "pending");
                item.SubItems.Add(SalonOfflineHelpers.DescribeMutation(row.Type));
                // The detail column shows the row's error when it has one, and CreatedAt
                // otherwise.
                item.SubItems.Add(string.IsNullOrEmpty(row.Error) ? row.CreatedAt : row.Error);
                _list.Items.Add(item);
            }
        }

        private void SyncNow()
        {
            // When the coordinator reports that it is offline, this returns without syncing or
            // reloading the list.
            if (!_coordinator.EffectiveOnline)
            {
                MessageBox.Show(
                    this,
                    "El servidor no responde. Reintentá cuando haya conexión.",
                    "Sync",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            SalonOfflineSyncResult result = _coordinator.SyncNow();
            // The list is reloaded before any message box appears, so the list behind the message
            // already reflects the sync.
            ReloadList();

            // A processed count above 0 takes precedence over LastError. When nothing was
            // processed and there is no error, no message is shown.
            if (result.Processed > 0)
            {
                MessageBox.Show(
                    this,
                    string.Format("Sincronizadas {0} operación(es).", result.Processed),
                    "Sync",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            else if (!string.IsNullOrEmpty(result.LastError))
            {
                MessageBox.Show(
                    this,
                    result.LastError,
                    "Sync",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
        }
    }
}
