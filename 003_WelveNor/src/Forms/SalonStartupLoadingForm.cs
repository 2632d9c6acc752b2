/*
 * A startup window that builds the main SalonForm without showing it, runs its initial load, and
 * hands the loaded instance to the caller. OnShown starts BeginStartupSequence once, through a
 * short timer. Branding loads in parallel, and ApplyBranding moves it onto the UI thread. The
 * SalonForm's InitialLoadCompleted event leads to the Ready phase, a fade, and closing with OK.
 * InitialLoadFailed, or an exception, goes through Fail: it shows the error, disposes the salon
 * form, sets ErrorMessage, and closes with Cancel. After OK, the caller obtains the SalonForm with
 * TakeSalonForm.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Telrevio.Salon.Core.Api;
using Telrevio.Salon.Core.Storage;
using WelveNor.Services;
using WelveNor.Ui;

namespace WelveNor.Forms
{
    /// <summary>
    /// Animación de arranque mientras el salón carga mesas, menú y métodos de pago.
    /// </summary>
    public sealed class SalonStartupLoadingForm : TelrevioMetroForm
    {
        private readonly AuthSession _auth;
        private readonly SalonStartupLoadingPanel _panel;
        /// <summary>
        /// Holds the SalonForm created in BeginStartupSequence. It is null before startup, after
        /// Fail, and after TakeSalonForm.
        /// </summary>
        private SalonForm _salon;
        /// <summary>
        /// Prevents the startup sequence from starting more than once.
        /// </summary>
        private bool _startupStarted;
        private string _errorMessage = string.Empty;

        public SalonStartupLoadingForm(AuthSession auth)
        {
            if (auth == null)
            {
                throw new ArgumentNullException("auth");
            }

            _auth = auth;
            ConfigureAsMainWindow("Telrevio Salon", new Size(640, 480), "Cargando…");
            WindowState = FormWindowState.Maximized;
            SetChromeTitle("Telrevio Salon", "Cargando…");

            SalonBackgroundPanel root = new SalonBackgroundPanel { Dock = DockStyle.Fill };
            CenteredContentPanel canvas = new CenteredContentPanel();
            _panel = new SalonStartupLoadingPanel(auth);
            canvas.Controls.Add(_panel);
            root.Controls.Add(canvas);
            Controls.Add(root);
        }

        public string ErrorMessage
        {
            get { return _errorMessage; }
        }

        /// <summary>Toma la instancia ya inicializada (misma ventana, fade a opaco).</summary>
        public SalonForm TakeSalonForm()
        {
            // Clearing the field hands the instance to the caller. A second call, or a call after
            // Fail, returns null.
            SalonForm form = _salon;
            _salon = null;
            return form;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (_startupStarted)
            {
                return;
            }

            _startupStarted = true;
            // The 30 ms one-shot timer runs the startup from the message loop after OnShown
            // returns, so the window can paint before the blocking work starts.
            Timer delayStart = new Timer { Interval = 30 };
            delayStart.Tick += delegate
            {
                // The timer stops and disposes itself on its first tick, so it fires only once.
                delayStart.Stop();
                delayStart.Dispose();
                BeginStartupSequence();
            };
            delayStart.Start();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            if (_panel != null)
            {
                _panel.StopAnimation();
            }

            if (_salon != null)
            {
                // Removes this window's handlers so that an instance taken by the caller does not
                // call back into a closed form.
                _salon.InitialLoadCompleted -= OnSalonInitialLoadCompleted;
                _salon.InitialLoadFailed -= OnSalonInitialLoadFailed;
            }

            base.OnFormClosed(e);
        }

        private void BeginStartupSequence()
        {
            try
            {
                _panel.SetPhase(SalonStartupLoadPhase.Preparing, "Preparando terminal…");
                // DoEvents lets the new phase text paint before the synchronous SalonForm
                // construction that follows.
                Application.DoEvents();
                // The branding callback may arrive on another thread and after this window is
                // gone. ApplyBranding handles both cases.
                SalonStartupBrandingLoader.LoadAsync(_auth, ApplyBranding);

                _salon = new SalonForm(_auth);
                // CreateControl forces the SalonForm's handle to be created without showing the
                // form.
                if (!_salon.IsHandleCreated)
                {
                    _salon.CreateControl();
                }

                // The handlers are attached before BeginInitialLoad so that a completion or
                // failure raised during that call is not missed.
                _salon.InitialLoadCompleted += OnSalonInitialLoadCompleted;
                _salon.InitialLoadFailed += OnSalonInitialLoadFailed;

                _panel.SetPhase(SalonStartupLoadPhase.LoadingData, "Cargando mesas y menú");
                Application.DoEvents();

                _salon.BeginInitialLoad();
            }
            catch (Exception ex)
            {
                // Any exception while building or starting the SalonForm takes the same path as a
                // reported load failure.
                Fail(ex);
            }
        }

        private void ApplyBranding(SalonStartupBranding branding)
        {
            // When the window or panel is gone, nothing will show the logo, so it is disposed
            // here.
            if (IsDisposed || _panel == null || _panel.IsDisposed)
            {
                if (branding != null && branding.Logo != null)
                {
                    branding.Logo.Dispose();
                }

                return;
            }

            if (_panel.InvokeRequired)
            {
                // BeginInvoke re-enters this method on the panel's UI thread, where the disposal
                // checks run again.
                _panel.BeginInvoke((MethodInvoker)delegate { ApplyBranding(branding); });
                return;
            }

            // Null branding passes null for both the name and the logo.
            _panel.SetBranding(
                branding != null ? branding.RestaurantName : null,
                branding != null ? branding.Logo : null);
        }

        private void OnSalonInitialLoadCompleted(object sender, EventArgs e)
        {
            if (IsDisposed)
            {
                return;
            }

            _panel.SetPhase(SalonStartupLoadPhase.Ready, "¡Listo!");
            Application.DoEvents();

            // The 520 ms pause keeps "¡Listo!" on screen before the fade begins.
            Timer showMain = new Timer { Interval = 520 };
            showMain.Tick += delegate
            {
                showMain.Stop();
                showMain.Dispose();
                // This rechecks after the wait, because the window may have closed or Fail may
                // have dropped the salon form.
                if (IsDisposed || _salon == null)
                {
                    return;
                }

                SalonStartupTransition.FadeOutAndClose(this, delegate
                {
                    if (IsDisposed)
                    {
                        return;
                    }

                    // OK tells the caller that TakeSalonForm will return the loaded instance.
                    DialogResult = DialogResult.OK;
                    Close();
                });
            };
            showMain.Start();
        }

        private void OnSalonInitialLoadFailed(object sender, StartupLoadFailedEventArgs e)
        {
            // If the event args are null, a generic InvalidOperationException stands in for the
            // missing error.
            Fail(e != null ? e.Error : new InvalidOperationException("No se pudo cargar el salón."));
        }

        private void Fail(Exception ex)
        {
            if (IsDisposed)
            {
                return;
            }

            if (_panel != null)
            {
                _panel.SetPhase(SalonStartupLoadPhase.Failed, FormatError(ex));
            }

            // A failed SalonForm is detached and disposed here, so this window never hands out a
            // half-loaded instance.
            if (_salon != null)
            {
                _salon.InitialLoadCompleted -= OnSalonInitialLoadCompleted;
                _salon.InitialLoadFailed -= OnSalonInitialLoadFailed;
                _salon.Dispose();
                _salon = null;
            }

            // ErrorMessage gets the same text that the panel shows.
            _errorMessage = FormatError(ex);
            Application.DoEvents();

            // The 720 ms pause leaves the error visible before the window closes with Cancel.
            Timer closeLater = new Timer { Interval = 720 };
            closeLater.Tick += delegate
            {
                closeLater.Stop();
                closeLater.Dispose();
                if (IsDisposed)
                {
                    return;
                }

                DialogResult = DialogResult.Cancel;
                Close();
            };
            closeLater.Start();
        }

        private static string FormatError(Exception ex)
        {
            if (ex == null)
            {
                return "No se pudo cargar el salón.";
            }

            ApiException api = ex as ApiException;
            // An ApiException supplies its user-facing text through ToUserMessage. Any other
            // exception contributes its raw Message.
            return api != null ? api.ToUserMessage() : ex.Message;
        }
    }
}
