using System;
using System.ComponentModel;
using System.Threading;
using System.Windows.Forms;
using Telrevio.Salon.Core.Config;
using Telrevio.Salon.Core.Offline;
using Telrevio.Salon.Core.Session;
using WelveNor.Services;
using WelveNor.Ui;

namespace WelveNor.Forms
{
    /// <summary>
    /// Estado de la PC: impresora térmica, modo sin conexión (aviso, cola offline, sync local) y
    /// aviso de actualización.
    /// </summary>
    public sealed partial class SalonForm
    {
        /// <summary>El aviso del coordinador puede llegar desde otro hilo: se repinta en el de la UI.</summary>
        private SynchronizationContext _uiContext;
        /// <summary>La última carga salió de la copia local (sin servidor): no reemplaza esa copia.</summary>
        private bool _loadedFromCache;
        private string _updateInstallerUrl;

        private void WireStatus()
        {
            _uiContext = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
            _workspace.SetPrintSettingsOpener(OpenPrintSettings);
            _offline.StateChanged += delegate { _uiContext.Post(_ => RefreshConnectivity(), null); };
            _offlineBanner.ViewQueueRequested += delegate { OpenOfflineQueue(); };
            // En línea y sin pendientes, el aviso de conectividad abre el estado de sync local → nube.
            _sidebar.OfflineQueueRequested += delegate
            {
                if (_offline.EffectiveOnline && _offline.PendingCount == 0)
                    OpenLocalSyncStatus();
                else
                    OpenOfflineQueue();
            };
            _sidebar.UpdateDownloadRequested += delegate { SalonUpdateChecker.TryOpenInstallerUrl(_updateInstallerUrl); };
            Shown += delegate { BeginUpdateCheck(); };
            RefreshConnectivity();
        }

        /// <summary>Abierto por SalonPrintHelper cuando falta configurar la impresora.</summary>
        private void OpenPrintSettings()
        {
            using (var dialog = new PrintSettingsDialog(DesktopSettingsStore.LoadPrintConfig()))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK)
                    return;
                DesktopSettingsStore.SavePrintConfig(dialog.ResultConfig);
                _workspace.ConfigurePrinting(dialog.ResultConfig, _restaurantName);
            }
        }

        /// <summary>
        /// Corre en el hilo de carga. Sin respuesta del servidor, el salón sigue con la última copia
        /// guardada (mesas, cuentas, menú y caja, con lo hecho sin conexión).
        /// </summary>
        private DesktopBootstrapData FetchBootstrapOrCache()
        {
            _loadedFromCache = false;
            try
            {
                return _floorApi.FetchDesktopBootstrap();
            }
            catch (Exception ex) when (SalonOfflineHelpers.IsNetworkError(ex) && _offline.TryRestoreFromDisk())
            {
                _loadedFromCache = true;
                return new DesktopBootstrapData
                {
                    Areas = _offline.GetAreas(),
                    Sessions = _offline.GetSessions(),
                    Menu = _offline.GetMenu(),
                    CashRegister = _offline.GetCashRegister()
                };
            }
        }

        private void RefreshConnectivity()
        {
            if (IsDisposed)
                return;
            _offlineBanner.RefreshState();
            int pending = _offline.PendingCount;
            string plural = pending == 1 ? string.Empty : "s";
            if (!_offline.EffectiveOnline)
                _sidebar.SetConnectivityHint(
                    pending > 0 ? "Sin conexión · " + pending + " pendiente" + plural : "Sin conexión · ver cola",
                    TelrevioTheme.BrandAmber, true);
            else if (pending > 0)
                _sidebar.SetConnectivityHint(pending + " pendiente" + plural + " de sync", TelrevioTheme.BrandAmber, true);
            else
                _sidebar.SetConnectivityHint("En línea · estado de sync", TelrevioTheme.NavTextMuted, true);
        }

        private void OpenOfflineQueue()
        {
            using (var dialog = new SalonOfflineQueueDialog(_offline))
                dialog.ShowDialog(this);
            RefreshConnectivity();
            ReloadData();
        }

        private void OpenLocalSyncStatus()
        {
            using (var dialog = new LocalSyncStatusDialog(_client))
                dialog.ShowDialog(this);
        }

        /// <summary>Busca una versión nueva fuera del hilo de la UI; la ofrece al volver.</summary>
        private void BeginUpdateCheck()
        {
            var worker = new BackgroundWorker();
            worker.DoWork += (s, e) => e.Result = SalonUpdateChecker.Check(_client, _auth.ServerBaseUrl);
            worker.RunWorkerCompleted += (s, e) =>
            {
                worker.Dispose();
                var check = e.Error == null ? e.Result as SalonUpdateCheckResult : null;
                if (IsDisposed || check == null || !check.UpdateAvailable)
                    return;
                _updateInstallerUrl = check.Release.InstallerUrl;
                _sidebar.SetUpdateAvailable(check.Release.Version, check.Release.InstallerUrl);
                SalonUpdateChecker.PromptIfNeeded(this, check);
            };
            worker.RunWorkerAsync();
        }
    }
}
