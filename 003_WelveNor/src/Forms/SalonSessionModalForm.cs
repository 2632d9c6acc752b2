/*
 * Shows a modal window that borrows two existing panels, the session host and the menu host, from
 * their normal dock panels and lays them out side by side under column headers with a divider
 * between them. When the window is hidden, it puts them back. On Load it sizes the columns and
 * then mounts the hosts. Esc, a user-initiated close and HideModal all unmount the hosts before
 * hiding, so the window is hidden instead of closed and can be shown again. Keys other than plain
 * Esc go first to ForwardKeyDown subscribers. _hostsMounted makes repeated mount or unmount calls
 * harmless.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using WelveNor.Ui;

namespace WelveNor.Forms
{
    /// <summary>
    /// Modal POS: master-detail (cuenta · menú), tema Telrevio, Esc trap.
    /// </summary>
    public sealed class SalonSessionModalForm : TelrevioMetroForm
    {
        /// <summary>
        /// Smallest width each column keeps when there is room for two such columns.
        /// </summary>
        private const int MinColumnWidth = 140;
        private const int DividerWidth = 6;

        /// <summary>
        /// Its background uses the border colour, so any gap between the columns reads as a border
        /// line.
        /// </summary>
        private readonly Panel _splitHost;
        private readonly Panel _sessionColumn;
        private readonly Panel _menuColumn;
        private readonly Panel _sessionSlot;
        private readonly Panel _menuSlot;
        private readonly Panel _sessionHost;
        private readonly Panel _menuHost;
        private readonly Panel _sessionDock;
        private readonly Panel _menuDock;
        private readonly SalonModalColumnHeader _cuentaHeader;
        private readonly SalonModalColumnHeader _menuHeader;
        private readonly TelrevioHintLabel _footerHints;
        /// <summary>
        /// True while the borrowed hosts sit in this form's slots; MountHosts and UnmountHosts
        /// check it.
        /// </summary>
        private bool _hostsMounted;

        public SalonSessionModalForm(
            Form owner,
            Panel sessionHost,
            Panel menuHost,
            Panel sessionDock,
            Panel menuDock)
        {
            if (owner == null) throw new ArgumentNullException("owner");
            if (sessionHost == null) throw new ArgumentNullException("sessionHost");
            if (menuHost == null) throw new ArgumentNullException("menuHost");

            _sessionHost = sessionHost;
            _menuHost = menuHost;
            _sessionDock = sessionDock;
            _menuDock = menuDock;

            // Example: a 1200x800 owner gives maxima of 1152x728 and a preferred size of 920x580.
            // A 600x400 owner gives 640x420, so the dialog can be larger than a small owner.
            int maxWidth = Math.Max(640, owner.ClientSize.Width - 48);
            int maxHeight = Math.Max(420, owner.ClientSize.Height - 72);
            int prefWidth = Math.Min(920, maxWidth);
            int prefHeight = Math.Min(580, maxHeight);

            ConfigureAsDialog("Cuenta y menú", new Size(prefWidth, prefHeight));
            StartPosition = FormStartPosition.CenterParent;
            // KeyPreview lets OnKeyDown see keys before the focused child control does, so Esc and
            // forwarded shortcuts work wherever focus is.
            KeyPreview = true;

            Panel shell = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = TelrevioTheme.BgWarm,
                Padding = new Padding(8, 4, 8, 8)
            };

            _footerHints = new TelrevioHintLabel("Esc cerrar · ↑↓ platos · + cuenta · Enter cocina")
            {
                Dock = DockStyle.Bottom,
                Height = 24,
                Padding = new Padding(4, 2, 4, 0)
            };

            _splitHost = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = TelrevioTheme.BorderInner
            };

            _sessionColumn = new Panel
            {
                Dock = DockStyle.Left,
                BackColor = TelrevioTheme.BgSurface,
                Padding = new Padding(0, 0, 2, 0)
            };

            Panel divider = new Panel
            {
                Dock = DockStyle.Left,
                Width = DividerWidth,
                BackColor = TelrevioTheme.BorderInner
            };

            _menuColumn = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = TelrevioTheme.BgSurface,
                Padding = new Padding(2, 0, 0, 0)
            };

            _sessionSlot = new Panel { Dock = DockStyle.Fill, BackColor = TelrevioTheme.BgSurface };
            _menuSlot = new Panel { Dock = DockStyle.Fill, BackColor = TelrevioTheme.BgSurface };

            _cuentaHeader = new SalonModalColumnHeader("CUENTA");
            _menuHeader = new SalonModalColumnHeader("MENÚ");

            // The order matters for docking. The control added last is docked first, so in the
            // split host the session column takes the left edge, the divider sits next to it and
            // the menu column fills the rest.
            _sessionColumn.Controls.Add(_sessionSlot);
            _sessionColumn.Controls.Add(_cuentaHeader);
            _menuColumn.Controls.Add(_menuSlot);
            _menuColumn.Controls.Add(_menuHeader);
            _splitHost.Controls.Add(_menuColumn);
            _splitHost.Controls.Add(divider);
            _splitHost.Controls.Add(_sessionColumn);
            // Recomputes the column widths whenever the split area changes size.
            _splitHost.Resize += delegate { ApplyColumnSplit(); };

            shell.Controls.Add(_splitHost);
            shell.Controls.Add(_footerHints);
            Controls.Add(shell);

            // The split is applied before mounting, so the hosts arrive at their final column
            // widths.
            Load += delegate
            {
                ApplyColumnSplit();
                MountHosts();
            };

            // A user close is cancelled and turned into a hide. This keeps the form alive and
            // returns the borrowed panels. Other close reasons go ahead without unmounting here.
            FormClosing += delegate(object sender, FormClosingEventArgs e)
            {
                if (e.CloseReason == CloseReason.UserClosing)
                {
                    e.Cancel = true;
                    HideModal();
                }
            };
        }

        /// <summary>
        /// Receives every key press except plain Esc. Setting Handled in a handler stops the base
        /// key processing.
        /// </summary>
        public event Action<KeyEventArgs> ForwardKeyDown;

        public void SetTitle(string title)
        {
            SetChromeTitle(
                title ?? "Cuenta y menú",
                "Esc cerrar modal · F6 actualizar");
        }

        public void UpdateColumnHeaders(string cuentaSubtitle, string menuSubtitle)
        {
            _cuentaHeader.Subtitle = cuentaSubtitle ?? string.Empty;
            _menuHeader.Subtitle = menuSubtitle ?? string.Empty;
        }

        /// <summary>
        /// Steps 2 and 3 get their own shortcut hints; any other value falls back to the
        /// menu-browsing hints.
        /// </summary>
        public void UpdateWorkflowHints(int workflowStep)
        {
            switch (workflowStep)
            {
                case 2:
                    _footerHints.Text = "Esc cerrar · F4 enviar cocina · F7 comanda";
                    break;
                case 3:
                    _footerHints.Text = "Esc cerrar · F1 ticket · F12 factura · click ítem = parcial";
                    break;
                default:
                    _footerHints.Text = "Esc cerrar · ↑↓ platos · [ ] cat · + cuenta · Enter cocina";
                    break;
            }
        }

        public void MountHosts()
        {
            if (_hostsMounted) return;
            ReparentHost(_sessionHost, _sessionSlot);
            ReparentHost(_menuHost, _menuSlot);
            _hostsMounted = true;
        }

        /// <summary>
        /// Moves the hosts back to the dock panels they came from.
        /// </summary>
        public void UnmountHosts()
        {
            if (!_hostsMounted) return;
            ReparentHost(_sessionHost, _sessionDock);
            ReparentHost(_menuHost, _menuDock);
            _hostsMounted = false;
        }

        public void HideModal()
        {
            UnmountHosts();
            Hide();
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Esc with Ctrl or Alt is not treated as close and is forwarded like any other key.
            if (e.KeyCode == Keys.Escape && !e.Control && !e.Alt)
            {
                HideModal();
                e.Handled = true;
                e.SuppressKeyPress = true;
                return;
            }

            if (ForwardKeyDown != null) ForwardKeyDown(e);
            if (e.Handled) return;

            base.OnKeyDown(e);
        }

        private void ApplyColumnSplit()
        {
            if (_splitHost == null || _sessionColumn == null) return;

            // Example: a split width of 906 leaves 900 for the columns. The 52% share is 468,
            // which lies within 140 to 760, so the session column is 468 wide. With a width of
            // 206, inner is 200, which is below 280, so the column gets max(80, 100) = 100.
            int inner = _splitHost.ClientSize.Width - DividerWidth;
            if (inner < MinColumnWidth * 2)
            {
                _sessionColumn.Width = Math.Max(80, inner / 2);
                return;
            }

            int target = (int)(inner * 0.52);
            if (target < MinColumnWidth) target = MinColumnWidth;
            if (target > inner - MinColumnWidth) target = inner - MinColumnWidth;
            _sessionColumn.Width = target;
        }

        /// <summary>
        /// Moves a host into a new parent, filling it, visible and on top. It does nothing when
        /// either control is null or the host is already there.
        /// </summary>
        private static void ReparentHost(Control host, Control parent)
        {
            if (host == null || parent == null) return;
            if (ReferenceEquals(host.Parent, parent)) return;
            // A control has only one parent, so the host is removed from the old one before being
            // added to the new one.
            if (host.Parent != null) host.Parent.Controls.Remove(host);
            parent.Controls.Add(host);
            host.Dock = DockStyle.Fill;
            host.Visible = true;
            host.BringToFront();
        }
    }
}
