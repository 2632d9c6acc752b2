/*
 * Shows or hides a 28 px top banner that reflects the offline coordinator's state. Bind stores the
 * coordinator and refreshes at once; no subscription to it exists here, so the owner has to call
 * RefreshState again whenever the state may change. The banner's action button is re-raised as
 * ViewQueueRequested with this panel as sender.
 */
using System;
using System.Windows.Forms;
using Telrevio.Salon.Core.Offline;

namespace WelveNor.Ui
{
    /// <summary>Aviso superior cuando el salón opera sin conexión.</summary>
    public sealed class SalonOfflineBanner : Panel
    {
        private readonly TelrevioBanner _banner;
        private SalonOfflineCoordinator _coordinator;

        public event EventHandler ViewQueueRequested;

        public SalonOfflineBanner()
        {
            Dock = DockStyle.Top;
            Height = 0;
            Visible = false;

            _banner = new TelrevioBanner
            {
                Dock = DockStyle.Fill,
                Visible = false
            };
            _banner.ActionClicked += delegate
            {
                if (ViewQueueRequested != null)
                {
                    ViewQueueRequested(this, EventArgs.Empty);
                }
            };
            Controls.Add(_banner);
        }

        public void Bind(SalonOfflineCoordinator coordinator)
        {
            _coordinator = coordinator;
            RefreshState();
        }

        /// <summary>
        /// Priority runs offline first, then pending work, then cache-only. The panel collapses to
        /// height 0 when there is no coordinator, or when it is online, not using the cache and has
        /// nothing pending.
        /// </summary>
        public void RefreshState()
        {
            if (_coordinator == null)
            {
                Visible = false;
                Height = 0;
                _banner.Visible = false;
                return;
            }

            int pending = _coordinator.PendingCount;
            bool offline = !_coordinator.EffectiveOnline;
            bool usingCache = _coordinator.UsingCache;

            if (!offline && !usingCache && pending == 0)
            {
                Visible = false;
                Height = 0;
                _banner.Visible = false;
                return;
            }

            Visible = true;
            Height = 28;
            _banner.Visible = true;

            if (offline)
            {
                _banner.Tone = TelrevioBannerTone.Offline;
                // Example: 1 pending gives "1 pendiente de sync" and 3 gives "3 pendientes de
                // sync", because the suffix is empty only for exactly one.
                _banner.Message = pending > 0
                    ? string.Format("Sin conexión · {0} pendiente{1} de sync", pending, pending == 1 ? "" : "s")
                    : "Sin conexión — operando con datos guardados";
            }
            else if (pending > 0)
            {
                _banner.Tone = TelrevioBannerTone.Warning;
                _banner.Message = string.Format("Sincronizando · {0} pendiente{1}", pending, pending == 1 ? "" : "s");
                string err = _coordinator.LastSyncError;
                // The last sync error is appended only when IsDeferredSyncError does not flag it.
                if (!string.IsNullOrEmpty(err) && !SalonOfflineHelpers.IsDeferredSyncError(err))
                {
                    _banner.Message += " · " + err;
                }
            }
            else
            {
                _banner.Tone = TelrevioBannerTone.Info;
                _banner.Message = "Datos locales — reconectando…";
            }

            // An empty text is set when nothing is pending, so the "Ver cola" action appears only
            // while items are queued.
            _banner.ActionText = pending > 0 ? "Ver cola" : string.Empty;
        }
    }
}
