/*
 * Runs the sign-in window: it checks the typed email and password, signs in on a background
 * worker, settles which restaurant the session belongs to, saves the session and then hands over
 * to the salon window. BeginLogin checks the fields and starts the worker. LoginWorkerDoWork finds
 * the local server and logs in, and it either has a restaurant already, switches to the only one,
 * or returns a list. LoginWorkerCompleted runs on the UI thread, lets the user pick from that
 * list, stores an AuthSession and calls OpenSalon. The _loginBusy flag is shared by the key
 * handlers, the button and the worker callbacks so that only one attempt runs at a time.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Telrevio.Salon.Core.Api;
using Telrevio.Salon.Core.Discovery;
using Telrevio.Salon.Core.Storage;
using WelveNor.Ui;

namespace WelveNor.Forms
{
    public class LoginForm : TelrevioMetroForm
    {
        /// <summary>
        /// Carries the worker's outcome back to the UI thread; PickRestaurants is set only when two
        /// or more restaurants were returned, and Login then still has no restaurant.
        /// </summary>
        private sealed class LoginWorkResult
        {
            public string Email;
            public string ServerBaseUrl;
            public LoginResult Login;
            public IList<RestaurantOption> PickRestaurants;
        }

        private TelrevioFormField _emailField;
        private TelrevioFormField _passwordField;
        private Label _status;
        private TelrevioButton _loginBtn;
        private Label _brandTitle;
        private LoginCardPanel _card;
        /// <summary>
        /// Counts clicks on the brand title; it goes back to zero each time it reaches five and the
        /// settings dialog opens.
        /// </summary>
        private int _supportTapCount;
        /// <summary>
        /// A new worker is created for each attempt, so handlers from an earlier attempt are not
        /// attached to it.
        /// </summary>
        private BackgroundWorker _loginWorker;
        /// <summary>
        /// True while a worker runs; BeginLogin and both Enter handlers check it, so a click or
        /// Enter during a sign-in starts no second worker.
        /// </summary>
        private bool _loginBusy;
        /// <summary>
        /// Disposed in Dispose only when it is not null.
        /// </summary>
        private IContainer components;

        public LoginForm()
        {
            ConfigureAsLoginWindow(
                "Telrevio Salon",
                SalonViewportConstraints.MinLoginClient,
                new Size(920, 560));

            // The saved session is used only to fill in the email; BuildCard copes with a null
            // session through the null-conditional.
            var saved = SessionStore.Load();

            var background = new SalonBackgroundPanel { Dock = DockStyle.Fill };
            var centered = new CenteredContentPanel();
            _card = BuildCard(saved);
            centered.Controls.Add(_card);
            background.Controls.Add(centered);

            Controls.Add(background);

            // Focus is set on Shown rather than in the constructor, because a control can only
            // take focus once the form is visible.
            Shown += (s, e) => _emailField.Input.Focus();
        }

        private LoginCardPanel BuildCard(AuthSession saved)
        {
            var card = new LoginCardPanel();
            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 9,
                BackColor = TelrevioTheme.CardBg,
                Padding = new Padding(28, 26, 28, 20)
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Nine auto-sized rows, one for each control placed at rows 0 to 8 below.
            for (var i = 0; i < 9; i++)
                layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            layout.Controls.Add(CreateBadge(), 0, 0);

            _brandTitle = new Label
            {
                Text = "Telrevio Salon",
                Font = TelrevioTheme.UiFont(26, FontStyle.Bold),
                ForeColor = TelrevioTheme.BrandTeal,
                AutoSize = true,
                Margin = new Padding(0, 8, 0, 0),
                BackColor = TelrevioTheme.CardBg,
                Cursor = Cursors.Default
            };
            // Title clicks feed the hidden five-tap counter in OnSupportTap.
            _brandTitle.Click += OnSupportTap;
            layout.Controls.Add(_brandTitle, 0, 1);

            layout.Controls.Add(new Label
            {
                Text = "Iniciar sesión",
                Font = TelrevioTheme.UiFont(15, FontStyle.Bold),
                ForeColor = TelrevioTheme.TextPrimary,
                AutoSize = true,
                Margin = new Padding(0, 4, 0, 0),
                BackColor = TelrevioTheme.CardBg
            }, 0, 2);

            layout.Controls.Add(new Label
            {
                Text = "Mesas, comandas y cobro — mismo acceso que el panel web.",
                Font = TelrevioTheme.UiFont(10, FontStyle.Regular),
                ForeColor = TelrevioTheme.TextSecondary,
                AutoSize = true,
                MaximumSize = new Size(360, 0),
                Margin = new Padding(0, 2, 0, 0),
                BackColor = TelrevioTheme.CardBg
            }, 0, 3);

            layout.Controls.Add(CreateHighlights(), 0, 4);

            _emailField = new TelrevioFormField("Email") { Dock = DockStyle.Top, Margin = new Padding(0, 12, 0, 0) };
            // With no saved session, or one with no email, the field starts empty.
            _emailField.Value = saved?.UserEmail ?? string.Empty;
            _emailField.Input.KeyDown += OnEmailKeyDown;
            layout.Controls.Add(_emailField, 0, 5);

            _passwordField = new TelrevioFormField("Contraseña", password: true) { Dock = DockStyle.Top, Margin = new Padding(0, 8, 0, 0) };
            _passwordField.Input.KeyDown += OnPasswordKeyDown;
            layout.Controls.Add(_passwordField, 0, 6);

            _loginBtn = new TelrevioButton("Entrar al salón", TelrevioButtonVariant.Primary)
            {
                Dock = DockStyle.Top,
                Height = 48,
                Margin = new Padding(0, 16, 0, 0)
            };
            _loginBtn.Click += OnLoginClick;
            layout.Controls.Add(_loginBtn, 0, 7);

            _status = new Label
            {
                Font = TelrevioTheme.UiFont(9.5f, FontStyle.Regular),
                ForeColor = TelrevioTheme.TextMuted,
                AutoSize = true,
                MaximumSize = new Size(340, 0),
                Dock = DockStyle.Top,
                Margin = new Padding(0, 12, 0, 4),
                BackColor = TelrevioTheme.CardBg,
                MinimumSize = new Size(0, 20)
            };
            layout.Controls.Add(_status, 0, 8);

            // This hint appears only when an email was filled in from the saved session.
            if (!string.IsNullOrEmpty(_emailField.Value))
                _status.Text = "Email recordado en este equipo.";

            card.Controls.Add(layout);
            // Enter in the email or password box is handled first by the KeyDown handlers, which
            // suppress the key press.
            AcceptButton = _loginBtn;
            return card;
        }

        private static Control CreateBadge()
        {
            var badge = new Panel
            {
                Height = 26,
                Width = 148,
                BackColor = Color.FromArgb(240, 253, 250),
                Margin = new Padding(0, 0, 0, 0)
            };
            // The fill rectangle is one pixel smaller than the border rectangle passed to
            // PaintCardBorder, and the caption is centred over the whole client area.
            badge.Paint += (s, pe) =>
            {
                var p = (Panel)s;
                var g = pe.Graphics;
                var r = new Rectangle(0, 0, p.Width - 1, p.Height - 1);
                TelrevioTheme.FillRounded(g, r, 8, p.BackColor);
                TelrevioTheme.PaintCardBorder(g, new Rectangle(0, 0, p.Width, p.Height), 8, TelrevioTheme.TableFreeBorder, 1f);
                TextRenderer.DrawText(g, "TERMINAL DE SALÓN",
                    TelrevioTheme.UiFont(8, FontStyle.Bold), p.ClientRectangle,
                    TelrevioTheme.AccentMoney,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            };
            return badge;
        }

        private static Control CreateHighlights()
        {
            var row = new FlowLayoutPanel
            {
                AutoSize = true,
                WrapContents = true,
                BackColor = TelrevioTheme.CardBg,
                Margin = new Padding(0, 8, 0, 0)
            };
            row.Controls.Add(CreateHighlightChip("Mesas"));
            row.Controls.Add(CreateHighlightChip("Comandas"));
            row.Controls.Add(CreateHighlightChip("Cobro"));
            return row;
        }

        private static Panel CreateHighlightChip(string text)
        {
            var chip = new Panel
            {
                AutoSize = false,
                Size = new Size(92, 26),
                Margin = new Padding(0, 0, 6, 0),
                BackColor = TelrevioTheme.BrandAmberSoft
            };
            // Painted like the badge, with a smaller radius; each chip's lambda captures its own
            // text.
            chip.Paint += (s, pe) =>
            {
                var p = (Panel)s;
                var g = pe.Graphics;
                var r = new Rectangle(0, 0, p.Width - 1, p.Height - 1);
                TelrevioTheme.FillRounded(g, r, 6, p.BackColor);
                TelrevioTheme.PaintCardBorder(g, new Rectangle(0, 0, p.Width, p.Height), 6, TelrevioTheme.BorderSubtle, 1f);
                TextRenderer.DrawText(g, text,
                    TelrevioTheme.UiFont(9, FontStyle.Bold), p.ClientRectangle,
                    TelrevioTheme.TextSecondary,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            };
            return chip;
        }

        private void OnSupportTap(object sender, EventArgs e)
        {
            _supportTapCount++;
            // Clicks one to four just return; on the fifth the count resets to 0 and the dialog
            // opens modally, so opening it again needs five more clicks.
            if (_supportTapCount < 5) return;
            _supportTapCount = 0;
            using (var dialog = new AdvancedSettingsDialog())
                dialog.ShowDialog(this);
        }

        private void OnEmailKeyDown(object sender, KeyEventArgs e)
        {
            // Enter in the email box with an empty password moves focus to the password box
            // instead of submitting.
            if (e.KeyCode != Keys.Return || _loginBusy) return;
            if (string.IsNullOrEmpty(_passwordField.Value))
            {
                _passwordField.Input.Focus();
                e.Handled = true;
                e.SuppressKeyPress = true;
                return;
            }
            BeginLogin();
            e.Handled = true;
            e.SuppressKeyPress = true;
        }

        private void OnPasswordKeyDown(object sender, KeyEventArgs e)
        {
            // Enter here submits even if the email is empty; BeginLogin then reports the missing
            // email.
            if (e.KeyCode != Keys.Return || _loginBusy) return;
            BeginLogin();
            e.Handled = true;
            e.SuppressKeyPress = true;
        }

        private void OnLoginClick(object sender, EventArgs e)
        {
            BeginLogin();
        }

        private void BeginLogin()
        {
            // Repeats the busy check so that a click, which has no guard of its own, cannot start
            // a second worker.
            if (_loginBusy) return;

            // Only the email is trimmed, so spaces in the password are kept; a password made only
            // of spaces passes the empty check below.
            var email = _emailField.Value.Trim();
            var password = _passwordField.Value;
            if (string.IsNullOrWhiteSpace(email))
            {
                _status.ForeColor = TelrevioTheme.Error;
                _status.Text = "Ingresá tu email para continuar.";
                _emailField.Input.Focus();
                return;
            }
            if (string.IsNullOrEmpty(password))
            {
                _status.ForeColor = TelrevioTheme.Error;
                _status.Text = "Ingresá tu contraseña para continuar.";
                _passwordField.Input.Focus();
                return;
            }

            // The form goes busy before the worker starts, so the inputs are already disabled
            // while the request runs.
            SetLoginBusy(true);
            _status.ForeColor = TelrevioTheme.TextMuted;
            _status.Text = "Conectando con Telrevio…";

            _loginWorker = new BackgroundWorker();
            _loginWorker.DoWork += LoginWorkerDoWork;
            _loginWorker.RunWorkerCompleted += LoginWorkerCompleted;
            // Email and password travel in an object array, and DoWork unpacks them by index in
            // this same order.
            _loginWorker.RunWorkerAsync(new object[] { email, password });
        }

        /// <summary>
        /// Runs on a worker thread and, being static, touches no controls; any exception thrown
        /// here reaches LoginWorkerCompleted as e.Error.
        /// </summary>
        private static void LoginWorkerDoWork(object sender, DoWorkEventArgs e)
        {
            var args = (object[])e.Argument;
            var email = (string)args[0];
            var password = (string)args[1];

            // If the local server is not reachable, the worker stops here before any login call is
            // made.
            var discovery = LocalServerDiscovery.Resolve();
            if (!discovery.IsReachable)
                throw new InvalidOperationException(
                    "No encontramos Telrevio Salon Local en este equipo. " +
                    "Verificá que esté instalado y en ejecución (ícono cerca del reloj).");

            var api = new TelrevioApiClient(discovery.ServerBaseUrl);
            var result = api.Login(email, password);

            // Three outcomes follow: the login already has a restaurant; exactly one restaurant is
            // found and switched to; or several are found and the choice is left to the UI thread.
            if (!string.IsNullOrEmpty(result.RestaurantId))
            {
                e.Result = new LoginWorkResult
                {
                    Email = email,
                    ServerBaseUrl = discovery.ServerBaseUrl,
                    Login = result
                };
                return;
            }

            var restaurants = api.ListAccessibleRestaurants();
            // An empty list ends the attempt with an error, which the completed handler shows in
            // the status label.
            if (restaurants.Count == 0)
                throw new InvalidOperationException("Tu usuario no tiene acceso a ningún restaurante activo.");
            if (restaurants.Count == 1)
            {
                // With exactly one restaurant the switch happens here, and its result replaces the
                // first login result.
                var switched = api.SwitchRestaurant(restaurants[0].RestaurantId);
                e.Result = new LoginWorkResult
                {
                    Email = email,
                    ServerBaseUrl = discovery.ServerBaseUrl,
                    Login = switched
                };
                return;
            }

            // With two or more restaurants the first login result is returned with the list,
            // because the picker dialog has to run on the UI thread.
            e.Result = new LoginWorkResult
            {
                Email = email,
                ServerBaseUrl = discovery.ServerBaseUrl,
                Login = result,
                PickRestaurants = restaurants
            };
        }

        private void LoginWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Busy is cleared before any branch, so the form is usable again after an error, a
            // cancel or a picker failure.
            SetLoginBusy(false);
            if (e.Error != null)
            {
                ShowLoginError(e.Error);
                return;
            }
            if (e.Cancelled) return;

            try
            {
                var pending = (LoginWorkResult)e.Result;
                var result = pending.Login;
                // The picker runs only for lists of two or more, which is the only case where
                // DoWork sets PickRestaurants.
                if (pending.PickRestaurants != null && pending.PickRestaurants.Count > 1)
                    result = PickRestaurant(pending);

                // Covers a cancelled or empty picker result, or a switch that returned no
                // restaurant; the catch below shows the message.
                if (string.IsNullOrEmpty(result.RestaurantId))
                    throw new InvalidOperationException("Tu usuario no tiene acceso a un restaurante.");

                // If the server returned no email, the address the user typed is stored instead.
                var auth = new AuthSession
                {
                    Token = result.AccessToken,
                    UserId = result.UserId,
                    UserName = result.UserName,
                    UserEmail = result.UserEmail ?? pending.Email,
                    RestaurantId = result.RestaurantId,
                    RestaurantSlug = result.RestaurantSlug,
                    ServerBaseUrl = pending.ServerBaseUrl
                };
                // The session is saved before the salon opens, so the next launch fills in this
                // email even if the salon fails to start.
                SessionStore.Save(auth);

                OpenSalon(auth);
            }
            catch (Exception ex)
            {
                ShowLoginError(ex);
            }
        }

        /// <summary>
        /// Asks the user to choose a restaurant; closing the dialog or picking nothing throws, and
        /// LoginWorkerCompleted shows that as a status message. A new client is built with the
        /// first login's token because the worker's client is not carried over. The switch call
        /// runs on the UI thread.
        /// </summary>
        private LoginResult PickRestaurant(LoginWorkResult result)
        {
            using (var picker = new RestaurantPickerDialog(result.PickRestaurants))
            {
                if (picker.ShowDialog(this) != DialogResult.OK)
                    throw new InvalidOperationException("Elegí un restaurante para continuar.");
                if (picker.Selected == null || string.IsNullOrEmpty(picker.Selected.RestaurantId))
                    throw new InvalidOperationException("Elegí un restaurante para continuar.");

                var api = new TelrevioApiClient(result.ServerBaseUrl);
                api.SetAccessToken(result.Login.AccessToken);
                return api.SwitchRestaurant(picker.Selected.RestaurantId);
            }
        }

        private void OpenSalon(AuthSession auth)
        {
            // The login form is hidden, not closed, so it can be shown again after a failure or an
            // expired session.
            Hide();

            SalonForm salon = null;
            try
            {
                using (var loading = new SalonStartupLoadingForm(auth))
                {
                    // Any result other than OK brings the login form back with the loading form's
                    // error message.
                    if (loading.ShowDialog() != DialogResult.OK)
                    {
                        ShowLoginAfterSalonFailure(loading.ErrorMessage);
                        return;
                    }

                    // The salon form is taken out inside the using block, before the loading form
                    // is disposed.
                    salon = loading.TakeSalonForm();
                }

                if (salon == null || salon.IsDisposed)
                {
                    ShowLoginAfterSalonFailure("No se pudo abrir el salón.");
                    return;
                }

                salon.RequestStartupFadeIn();
                salon.WindowState = FormWindowState.Maximized;
                // SessionExpired is read before the finally block disposes the salon form.
                bool sessionExpired;
                try
                {
                    salon.ShowDialog(this);
                    sessionExpired = salon.SessionExpired;
                }
                finally
                {
                    salon.Dispose();
                    // Set to null so the catch below does not dispose the same form twice.
                    salon = null;
                }

                // An expired session brings back the login form with the email still filled in and
                // focus on the password; any other way out of the salon closes the login form,
                // unless it is already disposed.
                if (sessionExpired)
                {
                    Show();
                    _status.ForeColor = TelrevioTheme.Error;
                    _status.Text = "Sesión expirada — volvé a iniciar sesión.";
                    _passwordField.Input.Focus();
                }
                else if (!IsDisposed)
                    Close();
            }
            catch (Exception ex)
            {
                // Disposes the salon form only if it was taken and is still alive when the
                // exception happened.
                if (salon != null && !salon.IsDisposed)
                {
                    salon.Dispose();
                    salon = null;
                }

                ShowLoginAfterSalonFailure(ex.Message);
            }
        }

        /// <summary>
        /// Shows the hidden login form again; an empty message leaves the current status text as it
        /// is.
        /// </summary>
        private void ShowLoginAfterSalonFailure(string message)
        {
            Show();
            if (!string.IsNullOrEmpty(message))
            {
                _status.ForeColor = TelrevioTheme.Error;
                _status.Text = message;
            }
        }

        private void ShowLoginError(Exception ex)
        {
            _status.ForeColor = TelrevioTheme.Error;
            // API errors supply their own user message; any other exception shows its Message.
            var msg = ex is ApiException api ? api.ToUserMessage() : ex.Message;
            // A message that mentions SSL/TLS or "canal seguro", in any letter case, is replaced
            // by a fixed HTTPS connection message.
            if (msg.IndexOf("SSL/TLS", StringComparison.OrdinalIgnoreCase) >= 0
                || msg.IndexOf("canal seguro", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                msg = "No pudimos conectar con Telrevio en la nube (HTTPS). " +
                      "Reiniciá Telrevio Salon Local y volvé a intentar.";
            }
            _status.Text = msg;
            // Focus follows the text: a message containing "contrase" (as in "contraseña") or
            // "password" puts focus on the password box, and anything else on the email box.
            if (_status.Text.IndexOf("contrase", StringComparison.OrdinalIgnoreCase) >= 0
                || _status.Text.IndexOf("password", StringComparison.OrdinalIgnoreCase) >= 0)
                _passwordField.Input.Focus();
            else
                _emailField.Input.Focus();
        }

        /// <summary>
        /// Single switch for the busy state; it also swaps the button caption between the
        /// connecting text and the normal one.
        /// </summary>
        private void SetLoginBusy(bool busy)
        {
            _loginBusy = busy;
            _loginBtn.Enabled = !busy;
            _loginBtn.Text = busy ? "Conectando…" : "Entrar al salón";
            _emailField.Input.Enabled = !busy;
            _passwordField.Input.Enabled = !busy;
        }

        /// <summary>
        /// Disposes the component container when disposing is true, then lets the base form release
        /// its own resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }
    }
}
