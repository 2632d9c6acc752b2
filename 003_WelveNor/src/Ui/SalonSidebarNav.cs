/*
 * Builds the left navigation sidebar: a scrollable stack of focus items for salon, delivery and
 * counter, plus action items. Below it sits a hand-painted footer with a status pill, a
 * connectivity hint, an optional update line and the user's avatar, name and restaurant slug.
 * Clicks on nav items are turned into the public events; focus items first update which of the
 * three is marked active. The footer's content lives in private fields set by SetStatus,
 * SetConnectivityHint, SetUpdateAvailable and ClearUpdateAvailable, and each of these invalidates
 * the footer so PaintFooter redraws it. Footer clicks are hit-tested against rectangles rebuilt
 * from the same fields PaintFooter reads.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace WelveNor.Ui
{
    public sealed class SalonSidebarNav : Panel
    {
        public const int SidebarWidth = 192;

        /// <summary>
        /// Raised only by clicks on the three focus items, after the highlights have been updated;
        /// calling SetFocusMode directly does not raise it.
        /// </summary>
        public event Action<SalonOperationMode> ModeFocusSelected;
        public event EventHandler TablesClicked;
        public event EventHandler LayoutClicked;
        public event EventHandler RefreshClicked;
        public event EventHandler OfflineQueueRequested;
        public event EventHandler KioskToggleRequested;
        public event EventHandler UpdateDownloadRequested;

        private readonly SalonNavItem _salonFocusItem;
        private readonly SalonNavItem _deliveryFocusItem;
        private readonly SalonNavItem _counterFocusItem;
        private readonly SalonNavItem _tablesItem;
        private readonly SalonNavItem _layoutItem;
        private readonly SalonNavItem _refreshItem;
        private readonly SalonNavItem _kioskItem;
        private readonly Panel _footer;
        /// <summary>
        /// These three are fixed in the constructor and are read only when the footer is painted.
        /// </summary>
        private readonly string _userName;
        private readonly string _restaurantSlug;
        private readonly string _avatarInitial;

        private SalonOperationMode _focusMode = SalonOperationMode.Salon;
        private string _statusText = string.Empty;
        private Color _statusColor = TelrevioTheme.AccentMoney;
        private string _connectivityHint = string.Empty;
        private Color _connectivityColor = TelrevioTheme.NavTextMuted;
        /// <summary>
        /// True only when the caller asked for a clickable hint and the hint text is not empty. It
        /// drives the ↵ glyph, the hand cursor and OfflineQueueRequested.
        /// </summary>
        private bool _connectivityClickable;
        private string _updateHint = string.Empty;
        /// <summary>
        /// Set and cleared together with _updateHint, so a non-empty value means an update is being
        /// offered. That enables the hand cursor and update clicks.
        /// </summary>
        private string _updateInstallerUrl = string.Empty;

        public SalonSidebarNav(string userName, string restaurantSlug)
        {
            // A null, empty or whitespace-only name falls back to "Usuario", so the trimmed name is
            // never empty and taking its first character below cannot fail.
            _userName = string.IsNullOrWhiteSpace(userName) ? "Usuario" : userName.Trim();
            // A whitespace-only slug trims to empty, and the footer then skips the slug line.
            _restaurantSlug = string.IsNullOrEmpty(restaurantSlug) ? string.Empty : restaurantSlug.Trim();
            _avatarInitial = _userName.Substring(0, 1).ToUpperInvariant();

            Dock = DockStyle.Left;
            Width = SidebarWidth;
            BackColor = TelrevioTheme.NavBgDeep;
            DoubleBuffered = true;
            Padding = new Padding(0);

            var focusLabel = MakeSectionLabel("FOCO");
            var actionsLabel = MakeSectionLabel("ACCIONES");

            // Focus items pass their shortcut to SalonNavItem's constructor, while action items
            // show theirs as the subtitle. SetFocusCounts later replaces the focus subtitles.
            _salonFocusItem = MakeFocusItem("Salon", SalonNavIcon.Salon, "−", SalonOperationMode.Salon, TelrevioTheme.ModeSalon);
            _deliveryFocusItem = MakeFocusItem("Domicilio", SalonNavIcon.Delivery, "*", SalonOperationMode.Delivery, TelrevioTheme.ModeDelivery);
            _counterFocusItem = MakeFocusItem("Mostrador", SalonNavIcon.Counter, "/", SalonOperationMode.Counter, TelrevioTheme.ModeCounter);

            _tablesItem = MakeActionItem("Mesas", SalonNavIcon.Tables, null);
            _tablesItem.Click += delegate { Raise(TablesClicked); };

            _layoutItem = MakeActionItem("Disposición", SalonNavIcon.Layout, "Ctrl+Shift+L");
            _layoutItem.Click += delegate { Raise(LayoutClicked); };

            _refreshItem = MakeActionItem("Actualizar", SalonNavIcon.Refresh, "F6");
            _refreshItem.Click += delegate { Raise(RefreshClicked); };

            _kioskItem = MakeActionItem("Pantalla completa", SalonNavIcon.Kiosk, "F11");
            // Replaces the "F11" subtitle that MakeActionItem set; SetKioskActive keeps replacing
            // it the same way.
            _kioskItem.Subtitle = "Modo terminal";
            _kioskItem.Click += delegate { Raise(KioskToggleRequested); };

            // navInner grows and shrinks with its items, and AutoScroll on this Fill panel lets
            // the list scroll when that height exceeds the space above the footer.
            var navStack = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = TelrevioTheme.NavBgDeep,
                AutoScroll = true,
                Padding = new Padding(0, 10, 0, 0)
            };
            navStack.Paint += PaintNavStackBackground;

            var navInner = new Panel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = TelrevioTheme.NavBgDeep
            };
            // Controls docked Top stack with the last one added at the top, so this list runs in
            // reverse of the on-screen order. On screen it reads: FOCO label, Salon, Domicilio,
            // Mostrador, ACCIONES label, Mesas, Disposición, Pantalla completa, Actualizar.
            navInner.Controls.Add(_refreshItem);
            navInner.Controls.Add(_kioskItem);
            navInner.Controls.Add(_layoutItem);
            navInner.Controls.Add(_tablesItem);
            navInner.Controls.Add(actionsLabel);
            navInner.Controls.Add(_counterFocusItem);
            navInner.Controls.Add(_deliveryFocusItem);
            navInner.Controls.Add(_salonFocusItem);
            navInner.Controls.Add(focusLabel);
            navStack.Controls.Add(navInner);

            var footer = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 108,
                BackColor = TelrevioTheme.NavBgDeep
            };
            footer.Paint += PaintFooter;
            footer.MouseClick += OnFooterClick;
            _footer = footer;

            // Adding the Fill panel before the Bottom footer makes WinForms dock the footer first,
            // so navStack fills only the space above it.
            Controls.Add(navStack);
            Controls.Add(footer);

            // Marks Salon active at start without raising ModeFocusSelected.
            SetFocusMode(SalonOperationMode.Salon);
        }

        /// <summary>
        /// Each of the three modes leaves exactly one focus item active; any other enum value
        /// leaves none active. Nothing here repaints directly, so it relies on SalonNavItem
        /// reacting to Active.
        /// </summary>
        public void SetFocusMode(SalonOperationMode mode)
        {
            _focusMode = mode;
            _salonFocusItem.Active = mode == SalonOperationMode.Salon;
            _deliveryFocusItem.Active = mode == SalonOperationMode.Delivery;
            _counterFocusItem.Active = mode == SalonOperationMode.Counter;
        }

        public void SetFocusCounts(int salonOpenSessions, int totalTables, int deliveryPending, int counterPending)
        {
            var free = Math.Max(0, totalTables - salonOpenSessions);
            // Examples: 0 open of 12 tables gives "12 libres"; 1 open gives "1 mesa abierta"
            // whatever the table count; 0 open and 0 tables gives "Sin mesas".
            _salonFocusItem.Subtitle = salonOpenSessions > 0
                ? salonOpenSessions + (salonOpenSessions == 1 ? " mesa abierta" : " mesas abiertas")
                : totalTables > 0
                    ? free + " libres"
                    : "Sin mesas";
            _deliveryFocusItem.Subtitle = deliveryPending > 0
                ? deliveryPending + (deliveryPending == 1 ? " pendiente" : " pendientes")
                : "Sin pedidos";
            _counterFocusItem.Subtitle = counterPending > 0
                ? counterPending + (counterPending == 1 ? " activo" : " activos")
                : "Sin pedidos";
        }

        public void SetKioskActive(bool active)
        {
            if (_kioskItem == null) return;
            _kioskItem.Text = active ? "Salir pantalla completa" : "Pantalla completa";
            _kioskItem.Subtitle = active ? "Esc · modo terminal" : "Modo terminal";
            _kioskItem.AccentColor = active
                ? TelrevioTheme.NavAccentBar
                : TelrevioTheme.BrandAmber;
            _kioskItem.Active = active;
            _kioskItem.Invalidate();
        }

        public void SetStatus(string text, Color color)
        {
            // An empty or null text hides the status pill, which moves the hint and update lines
            // up by 24 px (from 32 to 8).
            _statusText = text ?? string.Empty;
            _statusColor = color;
            if (_footer != null) _footer.Invalidate();
        }

        public void SetConnectivityHint(string text, Color color, bool clickable)
        {
            _connectivityHint = text ?? string.Empty;
            _connectivityColor = color;
            // A clickable flag with empty text is dropped, so an empty hint never counts as
            // clickable.
            _connectivityClickable = clickable && !string.IsNullOrEmpty(_connectivityHint);
            RefreshFooterCursor();
            if (_footer != null) _footer.Invalidate();
        }

        private void RefreshFooterCursor()
        {
            if (_footer == null) return;
            // While either clickable line exists, the hand cursor covers the whole footer,
            // although clicks act only inside those lines' rectangles.
            _footer.Cursor = (_connectivityClickable ||
                              !string.IsNullOrEmpty(_updateInstallerUrl))
                ? Cursors.Hand
                : Cursors.Default;
        }

        /// <summary>
        /// Muestra la opción de actualizar si hay un instalador nuevo; el clic en este
        /// texto dispara <see cref="UpdateDownloadRequested"/> (ver <see cref="OnFooterClick"/>).
        /// </summary>
        public void SetUpdateAvailable(string version, string installerUrl)
        {
            // Both values must be present; otherwise any earlier offer is cleared rather than half
            // shown.
            if (string.IsNullOrWhiteSpace(version) || string.IsNullOrWhiteSpace(installerUrl))
            {
                ClearUpdateAvailable();
                return;
            }
            _updateHint = "Actualizar v" + version.Trim();
            _updateInstallerUrl = installerUrl.Trim();
            if (_footer != null)
            {
                _footer.Height = 124;   // un renglón extra en el footer.
                // Needed because the installer URL now makes the footer clickable.
                RefreshFooterCursor();
                _footer.Invalidate();
            }
        }

        public void ClearUpdateAvailable()
        {
            _updateHint = string.Empty;
            _updateInstallerUrl = string.Empty;
            if (_footer != null)
            {
                _footer.Height = 108;   // vuelve al alto original del footer.
                RefreshFooterCursor();
                _footer.Invalidate();
            }
        }

        private void OnFooterClick(object sender, MouseEventArgs e)
        {
            // Only left clicks act. The update line is tested before the connectivity line and
            // returns after raising its event.
            if (e.Button != MouseButtons.Left) return;

            var updateRect = GetUpdateRect(_footer);
            if (!string.IsNullOrEmpty(_updateInstallerUrl) && updateRect.Contains(e.Location))
            {
                if (UpdateDownloadRequested != null)
                    UpdateDownloadRequested(this, EventArgs.Empty);
                return;
            }

            if (!_connectivityClickable || string.IsNullOrEmpty(_connectivityHint)) return;

            var hitRect = GetConnectivityRect(_footer);
            if (hitRect.Contains(e.Location)) Raise(OfflineQueueRequested);
        }

        /// <summary>
        /// These offsets must match the y steps in PaintFooter: 8 at the start, 8 + 20 + 4 = 32
        /// after the status pill, plus 16 + 4 after the hint.
        /// </summary>
        private Rectangle GetUpdateRect(Panel panel)
        {
            if (string.IsNullOrEmpty(_updateHint)) return Rectangle.Empty;
            // El texto de actualización siempre va debajo del estado/conectividad.
            int top = 8;
            if (!string.IsNullOrEmpty(_statusText)) top = 32;         // estado + gap
            if (!string.IsNullOrEmpty(_connectivityHint)) top += 20; // renglón del hint + gap
            return new Rectangle(14, top, panel.Width - 28, 16);
        }

        private Rectangle GetConnectivityRect(Panel panel)
        {
            if (string.IsNullOrEmpty(_connectivityHint)) return Rectangle.Empty;
            // Mirrors PaintFooter: the hint sits at 8 without a status pill, otherwise at 8 + 20 +
            // 4 = 32.
            int top = string.IsNullOrEmpty(_statusText) ? 8 : 32;
            return new Rectangle(14, top, panel.Width - 28, 16);
        }

        private SalonNavItem MakeFocusItem(string title, SalonNavIcon icon, string shortcut, SalonOperationMode mode, Color accent)
        {
            var item = new SalonNavItem(title, icon, shortcut) { AccentColor = accent };
            // The lambda captures this item's mode, so each focus item selects its own mode.
            item.Click += delegate { SelectFocus(mode); };
            return item;
        }

        private static SalonNavItem MakeActionItem(string title, SalonNavIcon icon, string shortcut)
        {
            var item = new SalonNavItem(title, icon, null) { AccentColor = TelrevioTheme.BrandAmber };
            if (!string.IsNullOrEmpty(shortcut)) item.Subtitle = shortcut;
            return item;
        }

        private static Label MakeSectionLabel(string text)
        {
            return new Label
            {
                Text = text,
                Dock = DockStyle.Top,
                Height = 22,
                Padding = new Padding(18, 6, 8, 0),
                Font = TelrevioTheme.UiFont(7f, FontStyle.Bold),
                ForeColor = TelrevioTheme.NavTextMuted,
                BackColor = TelrevioTheme.NavBgDeep
            };
        }

        private void SelectFocus(SalonOperationMode mode)
        {
            SetFocusMode(mode);
            // The highlight is updated before subscribers hear about the change.
            if (ModeFocusSelected != null) ModeFocusSelected(mode);
        }

        private static void PaintNavStackBackground(object sender, PaintEventArgs e)
        {
            var stack = (Panel)sender;
            TelrevioTheme.PaintSidebarGradient(e.Graphics, stack.ClientRectangle);
        }

        private static void Raise(EventHandler handler)
        {
            // Every event raised through here gets null as its sender, unlike
            // UpdateDownloadRequested, which passes this.
            if (handler != null) handler(null, EventArgs.Empty);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            // Paints the sidebar's own background and a faint 1 px line on its right edge. The nav
            // stack and footer paint their own areas over it.
            TelrevioTheme.PaintSidebarGradient(g, ClientRectangle);

            using (var pen = new Pen(Color.FromArgb(100, 255, 255, 255)))
                g.DrawLine(pen, Width - 1, 0, Width - 1, Height);
        }

        private void PaintFooter(object sender, PaintEventArgs e)
        {
            var panel = (Panel)sender;
            var g = e.Graphics;
            TelrevioTheme.PrepareGraphics(g);
            // A solid fill comes first, then the gradient only over the top 24 px (or the whole
            // footer if it is shorter).
            using (var back = new SolidBrush(TelrevioTheme.NavBgDeep))
                g.FillRectangle(back, panel.ClientRectangle);
            TelrevioTheme.PaintSidebarGradient(g, new Rectangle(0, 0, panel.Width, Math.Min(24, panel.Height)));

            using (var div = new Pen(Color.FromArgb(60, 255, 255, 255)))
                g.DrawLine(div, 12, 0, panel.Width - 12, 0);

            // y moves down past each optional line that is drawn; GetConnectivityRect and
            // GetUpdateRect repeat these steps for hit-testing.
            int y = 8;
            if (!string.IsNullOrEmpty(_statusText))
            {
                var statusRect = new Rectangle(12, y, panel.Width - 24, 20);
                using (var path = TelrevioTheme.RoundedRect(statusRect, 6))
                using (var fill = new SolidBrush(Color.FromArgb(40, 0, 0, 0)))
                using (var border = new Pen(Color.FromArgb(80, 255, 255, 255)))
                {
                    g.FillPath(fill, path);
                    g.DrawPath(border, path);
                }
                TextRenderer.DrawText(g, _statusText, TelrevioTheme.UiFont(7f, FontStyle.Bold), statusRect,
                    StatusTextColor(_statusColor),
                    TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                // 8 + 20 + 4 = 32, where the hint line starts when a status is shown.
                y = statusRect.Bottom + 4;
            }

            if (!string.IsNullOrEmpty(_connectivityHint))
            {
                var hintRect = new Rectangle(14, y, panel.Width - 28, 16);
                TextRenderer.DrawText(g, _connectivityHint, TelrevioTheme.UiFont(7f, FontStyle.Bold), hintRect,
                    _connectivityColor, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
                // Only clickable hints get the ↵ glyph, drawn in the right 14 px of the hint line.
                if (_connectivityClickable)
                    TextRenderer.DrawText(g, "↵", TelrevioTheme.UiFont(8f, FontStyle.Bold),
                        new Rectangle(hintRect.Right - 14, hintRect.Top, 14, hintRect.Height), TelrevioTheme.NavTextMuted,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                y = hintRect.Bottom + 4;
            }

            if (!string.IsNullOrEmpty(_updateHint))
            {
                var updateRect = new Rectangle(14, y, panel.Width - 28, 16);
                TextRenderer.DrawText(g, _updateHint, TelrevioTheme.UiFont(7f, FontStyle.Bold), updateRect,
                    Color.FromArgb(251, 191, 36), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
                // The ↓ glyph is always drawn with the update line, since that line exists only
                // while an installer URL is set.
                TextRenderer.DrawText(g, "↓", TelrevioTheme.UiFont(8f, FontStyle.Bold),
                    new Rectangle(updateRect.Right - 14, updateRect.Top, 14, updateRect.Height), TelrevioTheme.NavTextMuted,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }

            // The avatar block anchors to the footer bottom, not to y. At Height 108 its top is
            // 108 - 30 - 10 = 68. At 124 it is 84, below an update line that ends at 52 + 16 = 68
            // when status and hint are both shown.
            int avatarSize = 30;
            int bottom = panel.Height - avatarSize - 10;
            var avatarRect = new Rectangle(12, bottom, avatarSize, avatarSize);
            int textX = avatarRect.Right + 8;
            // Never narrower than 20 px, even in a very narrow footer.
            int textW = Math.Max(20, panel.Width - textX - 10);

            TelrevioTheme.PaintAccentGlow(g, avatarRect, TelrevioTheme.BrandAmber, 4);

            using (var path = new GraphicsPath())
            {
                path.AddEllipse(avatarRect);
                using (var brush = new LinearGradientBrush(avatarRect, TelrevioTheme.BrandAmber, TelrevioTheme.BrandAmberVivid, LinearGradientMode.ForwardDiagonal))
                {
                    g.FillPath(brush, path);
                }
            }
            using (var pen = new Pen(Color.FromArgb(140, 255, 255, 255), 1.5f))
                g.DrawEllipse(pen, avatarRect);
            TextRenderer.DrawText(g, _avatarInitial, TelrevioTheme.UiFont(10f, FontStyle.Bold), avatarRect,
                TelrevioTheme.TextPrimary, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);

            // The name, slug and "En turno" lines sit at +1, +16 and +28 from the avatar top. The
            // last one ends at bottom + 40, exactly the footer's bottom edge.
            var nameRect = new Rectangle(textX, bottom + 1, textW, 15);
            TextRenderer.DrawText(g, _userName, TelrevioTheme.UiFont(8f, FontStyle.Bold), nameRect,
                Color.White, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);

            if (!string.IsNullOrEmpty(_restaurantSlug))
            {
                var slugRect = new Rectangle(textX, bottom + 16, textW, 12);
                TextRenderer.DrawText(g, _restaurantSlug.ToUpperInvariant(), TelrevioTheme.UiFont(6.5f, FontStyle.Bold),
                    slugRect, TelrevioTheme.NavTextMuted, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            }

            var shiftRect = new Rectangle(textX, bottom + 28, textW, 12);
            TextRenderer.DrawText(g, "En turno", TelrevioTheme.UiFont(6.5f, FontStyle.Regular),
                shiftRect, TelrevioTheme.NavTextMuted, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
        }

        /// <summary>
        /// Maps the semantic color a caller passed to SetStatus onto a lighter tone for the dark
        /// footer. Error and TextMuted have their own mappings, and every other color gets the same
        /// fixed tone.
        /// </summary>
        private static Color StatusTextColor(Color semantic)
        {
            if (semantic == TelrevioTheme.Error) return Color.FromArgb(254, 205, 211);
            if (semantic == TelrevioTheme.TextMuted) return TelrevioTheme.NavTextMuted;
            return Color.FromArgb(167, 243, 208);
        }
    }
}
