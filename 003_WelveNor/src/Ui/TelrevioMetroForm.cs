/*
 * Base form for windows that keep the native Windows frame, giving them the shared theme chrome,
 * warm background and application icon at construction. A derived form then calls one Configure
 * method to set the title, border style, start position and, for resizable windows, the
 * window-behavior and bounds hooks. The requested minimum client size is stored and turned into an
 * outer MinimumSize, recomputed on handle creation and load because frame thickness can only be
 * measured once a handle exists. Dialogs close with Cancel on Escape.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace WelveNor.Ui
{
    public class TelrevioMetroForm : Form
    {
        /// <summary>
        /// Set by ApplyNativeChrome and read by OnKeyDown to enable closing on Escape.
        /// </summary>
        private bool _isDialog;
        /// <summary>
        /// Null until ApplyMinimumClientSize runs, and while null UpdateMinimumSize does nothing.
        /// </summary>
        private Size? _minClientSize;

        protected TelrevioMetroForm()
        {
            TelrevioTheme.ApplyFormChrome(this);
            // Lets OnKeyDown see Escape even when a child control has focus.
            KeyPreview = true;
            ShowIcon = true;
            Padding = Padding.Empty;
            BackColor = TelrevioTheme.BgWarm;
            TelrevioBranding.ApplyToForm(this);
        }

        protected void ApplyMinimumClientSize(Size clientMinimum)
        {
            _minClientSize = clientMinimum;
            UpdateMinimumSize();
        }

        protected void ConfigureAsDialog(string title, Size contentSize)
        {
            ApplyNativeChrome(title, null, false, true);
            ClientSize = contentSize;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
        }

        protected void ConfigureAsMainWindow(string title, Size minimumClient, string subtitle)
        {
            ApplyNativeChrome(title, subtitle, true, false);
            StartPosition = FormStartPosition.CenterScreen;
            ApplyMinimumClientSize(minimumClient);
        }

        protected void ConfigureAsLoginWindow(string title, Size minimumClient, Size initialClient)
        {
            // Maximize is turned off here, and the initial size is applied after the minimum, so a
            // smaller initial size is raised to the minimum.
            ApplyNativeChrome(title, "Iniciar sesión", true, false, false);
            StartPosition = FormStartPosition.CenterScreen;
            ApplyMinimumClientSize(minimumClient);
            ClientSize = initialClient;
        }

        protected void ConfigureAsSalonWindow(string title, Size minimumClient)
        {
            string subtitle = string.Empty;
            string main = title ?? string.Empty;
            // "Salon · Mesa 4" becomes title "Salon" and subtitle "Mesa 4"; parts after a second
            // separator are dropped, and a title without one keeps an empty subtitle.
            string[] split = main.Split(new[] { " · " }, StringSplitOptions.None);
            if (split.Length >= 2)
            {
                main = split[0];
                subtitle = split[1];
            }

            ApplyNativeChrome(main, subtitle, true, false);
            StartPosition = FormStartPosition.CenterScreen;
            ApplyMinimumClientSize(minimumClient);
        }

        protected void SetChromeTitle(string title, string subtitle)
        {
            // Changes only the caption text and leaves the border, hooks and size untouched.
            Text = !string.IsNullOrEmpty(subtitle)
                ? title + " · " + subtitle
                : (title ?? string.Empty);
        }

        private void ApplyNativeChrome(string title, string subtitle, bool resizable, bool isDialog,
            bool allowMaximize = true)
        {
            _isDialog = isDialog;
            // A null title with no subtitle shows "Telrevio Salon", while a null title with a
            // subtitle shows " · " followed by the subtitle.
            Text = !string.IsNullOrEmpty(subtitle) ? title + " · " + subtitle : title ?? "Telrevio Salon";

            if (isDialog)
            {
                // Dialogs return early and get no window-behavior or bounds hooks.
                FormBorderStyle = FormBorderStyle.FixedDialog;
                ControlBox = true;
                MaximizeBox = false;
                MinimizeBox = false;
                return;
            }

            if (resizable)
            {
                FormBorderStyle = FormBorderStyle.Sizable;
                ControlBox = true;
                MinimizeBox = true;
                MaximizeBox = allowMaximize;
                // Only resizable windows get these hooks, and the fixed-single branch below gets
                // none.
                TelrevioWindowBehavior.Attach(this, true, allowMaximize);
                TelrevioWindowBounds.Attach(this);
                return;
            }

            FormBorderStyle = FormBorderStyle.FixedSingle;
            ControlBox = true;
            MinimizeBox = true;
            MaximizeBox = false;
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Only dialogs react, and only to a bare Escape; a DialogResult already set by the
            // form is kept rather than replaced by Cancel.
            if (_isDialog && e.KeyCode == Keys.Escape && !e.Control && !e.Alt)
            {
                if (DialogResult == DialogResult.None)
                    DialogResult = DialogResult.Cancel;
                Close();
                e.Handled = true;
                e.SuppressKeyPress = true;
                return;
            }

            base.OnKeyDown(e);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            UpdateMinimumSize();
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            UpdateMinimumSize();
        }

        private void UpdateMinimumSize()
        {
            if (!_minClientSize.HasValue)
                return;

            // Without a handle the frame cannot be measured, so a 16 by 39 frame is assumed.
            if (!IsHandleCreated)
            {
                MinimumSize = new Size(
                    _minClientSize.Value.Width + 16,
                    _minClientSize.Value.Height + 39);
                return;
            }

            Rectangle bounds = Bounds;
            Size client = ClientSize;
            // The measured frame is floored at 8 by 31: a 1024 by 552 minimum with a 1040 by 591
            // window around a 1024 by 552 client gives a MinimumSize of 1040 by 591.
            int borderWidth = Math.Max(8, bounds.Width - client.Width);
            int borderHeight = Math.Max(31, bounds.Height - client.Height);

            MinimumSize = new Size(
                _minClientSize.Value.Width + borderWidth,
                _minClientSize.Value.Height + borderHeight);
        }
    }
}
