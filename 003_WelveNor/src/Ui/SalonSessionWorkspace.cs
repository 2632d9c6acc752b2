/*
 * Runs both sides of the salon screen: the open table's account and the menu it orders from. It
 * creates and owns the session panels (header, items, footer, action bar) and the menu panels
 * (toolbar, categories, dish grid). It switches them between three states: nothing open, a table
 * session, or a phone-delivery order. Session data comes from the offline coordinator when one was
 * supplied, otherwise straight from the floor API. Each change ends in RaiseSessionUpdated, which
 * rebinds the bars and raises SessionUpdated. Menu drawing always goes BindCategories then
 * RenderDishes, and string fingerprints let both skip rebuilding controls when nothing visible
 * changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Telrevio.Salon.Core;
using Telrevio.Salon.Core.Api;
using Telrevio.Salon.Core.Config;
using Telrevio.Salon.Core.Floor;
using Telrevio.Salon.Core.Models;
using Telrevio.Salon.Core.Offline;
using Telrevio.Salon.Core.Storage;
using WelveNor.Forms;
using Telrevio.Salon.Print;

namespace WelveNor.Ui
{
    /// <summary>
    /// Not thread-aware: every method touches WinForms controls, so all calls are expected on the
    /// UI thread that owns the host panels.
    /// </summary>
    public sealed class SalonSessionWorkspace
    {
        /// <summary>
        /// Raised after a full close or a void, once Clear has already emptied the workspace, so
        /// handlers see no session.
        /// </summary>
        public event EventHandler SessionClosed;
        /// <summary>
        /// Raised at the end of RaiseSessionUpdated, including when no detail is loaded, such as in
        /// delivery mode or after Clear.
        /// </summary>
        public event EventHandler SessionUpdated;
        /// <summary>
        /// Raised on every exit path of RenderDishesCore, whether the grid was rebuilt, left as it
        /// was, or emptied.
        /// </summary>
        public event EventHandler PresentationChanged;

        /// <summary>
        /// The head can be attached after a session is already loaded. In that case its subtitle is
        /// filled at once from the current detail instead of waiting for the next rebind.
        /// </summary>
        public void AttachSessionPanelHead(SalonPanelHead head)
        {
            _sessionPanelHead = head;
            if (_detail != null)
            {
                var items = _detail.Items ?? new List<TableSessionItemInfo>();
                // Pending means unpaid, still marked pending for the kitchen and not cancelled.
                // BindItems, RaiseSessionUpdated and GetCuentaColumnSubtitle use the same three
                // conditions.
                var pending = items.Count(i => !i.IsPaid && i.IsPendingKitchen && !SalonSessionKitchenStatus.IsCancelled(i.KitchenStatus));
                UpdateSessionPanelHead(items.Count, pending);
            }
        }

        private readonly SalonOfflineCoordinator _offline;
        private readonly FloorApi _floor;
        private readonly MenuApi _menu;
        private readonly string _serverBaseUrl;
        private readonly Control _owner;
        private readonly Panel _menuHost;

        private readonly SalonSessionItemsPanel _itemsPanel;
        private readonly SalonSessionHeaderPanel _sessionHeader;
        private readonly SalonSessionFooterPanel _sessionFooter;
        private readonly SalonSessionActionBarPanel _actionBar;
        private readonly SalonWidgetEmptyState _sessionEmpty;
        private readonly SalonWidgetEmptyState _menuEmpty;
        private readonly SalonMenuBodyPanel _menuBody;
        private readonly SalonMenuToolbarPanel _menuToolbar;

        /// <summary>
        /// Set by LoadSession and cleared by BindPhoneDeliveryOrder, Clear and ResetSessionUi.
        /// HasSession and every session call key off this id.
        /// </summary>
        private string _sessionId;
        /// <summary>
        /// Set only by BindPhoneDeliveryOrder. LoadSession and Clear null it, so a table session
        /// and a delivery order are never active together through these setters.
        /// </summary>
        private string _phoneDeliveryOrderId;
        /// <summary>
        /// Last detail read from the source. Close, void, print and subtitle code read it, and
        /// several of them return early when it is null.
        /// </summary>
        private TableSessionDetail _detail;
        /// <summary>
        /// Raw menu as fetched or shared; BindCategories derives the salon category list from it on
        /// each bind. EnsureMenuLoaded refills it only while it is null or empty.
        /// </summary>
        private IList<MenuCategoryInfo> _categories = new List<MenuCategoryInfo>();
        /// <summary>
        /// Dishes currently drawn in the grid, in tile order. _focusedDishIndex and keyboard adds
        /// index into this list.
        /// </summary>
        private readonly List<MenuDishInfo> _visibleDishes = new List<MenuDishInfo>();
        /// <summary>
        /// Index into _visibleDishes of the tile with keyboard focus. It is clamped when the list
        /// shrinks and reset to 0 on a new session.
        /// </summary>
        private int _focusedDishIndex;
        /// <summary>
        /// Starting value only; RenderDishesCore overwrites it from ComputeTileWidth before the
        /// tiles are built.
        /// </summary>
        private int _dishTileWidth = 96;
        private string _menuFilter = string.Empty;
        private PrintConfig _printConfig = new PrintConfig();
        private string _restaurantName = "Telrevio";
        private Action _openPrintSettings;
        private Action<string> _reportOperationStatus;
        private Dictionary<string, object> _fiscalConfig;
        private SalonPanelHead _sessionPanelHead;
        /// <summary>
        /// True only while BindCategories repopulates the list, so the SelectedIndexChanged handler
        /// does not render once per inserted category.
        /// </summary>
        private bool _suppressCategoryRender;

        /// <summary>
        /// Fingerprint of the last accepted shared menu; an identical menu is rejected by
        /// TryUpdateSharedMenu.
        /// </summary>
        private string _menuFingerprint = string.Empty;
        /// <summary>
        /// Ids of the categories last put into the list. Emptying it forces the next BindCategories
        /// to repopulate.
        /// </summary>
        private string _categoryFingerprint = string.Empty;
        /// <summary>
        /// Fingerprint of the dishes and filter last drawn. It equals the current one only while
        /// the grid still shows exactly that set.
        /// </summary>
        private string _visibleDishesFingerprint = string.Empty;
        /// <summary>
        /// Fingerprint of the session as of the last detail read. A silent refresh whose summary
        /// carries the same "i:" fingerprint skips the fetch.
        /// </summary>
        private string _sessionRefreshFingerprint = string.Empty;

        /// <summary>
        /// One API client, with the session token set, is shared by both the floor and menu APIs.
        /// All panels start hidden except the two empty states, so the workspace opens in the
        /// "nothing open" state.
        /// </summary>
        public SalonSessionWorkspace(
            AuthSession session,
            Panel sessionHost,
            Panel menuHost,
            Control owner,
            SalonOfflineCoordinator offline)
        {
            _owner = owner;
            _offline = offline;
            _serverBaseUrl = session.ServerBaseUrl;
            _menuHost = menuHost;
            var client = new TelrevioApiClient(session.ServerBaseUrl);
            client.SetAccessToken(session.Token);
            _floor = new FloorApi(client, session.RestaurantId);
            _menu = new MenuApi(client, session.RestaurantId);

            _sessionEmpty = new SalonWidgetEmptyState
            {
                Title = "Sin mesa abierta",
                Subtitle = "Ingresá el número de mesa y Enter",
            };

            _sessionHeader = new SalonSessionHeaderPanel
            {
                Visible = false,
            };
            // Checking all unpaid rows changes the selected total, so the bars are rebound through
            // RaiseSessionUpdated.
            _sessionHeader.SelectAllClicked += (s, e) =>
            {
                _itemsPanel.SelectAllUnpaid();
                RaiseSessionUpdated();
            };

            _itemsPanel = new SalonSessionItemsPanel { Visible = false };
            _itemsPanel.SelectionChanged += (s, e) => RaiseSessionUpdated();

            _sessionFooter = new SalonSessionFooterPanel { Visible = false };

            _actionBar = new SalonSessionActionBarPanel { Visible = false };
            _actionBar.SendKitchenClicked += (s, e) => SendKitchen();
            // The action bar's pay button does the quick internal-ticket close, not the
            // dialog-based PaySession.
            _actionBar.PayClicked += (s, e) => TryQuickInternalCharge(null);
            _actionBar.RefreshClicked += (s, e) => Reload();
            _actionBar.PrintComandaClicked += (s, e) => PrintComandaForCurrentSession();
            _actionBar.VoidClicked += (s, e) => VoidSession();

            sessionHost.Controls.Add(_itemsPanel);
            sessionHost.Controls.Add(_sessionFooter);
            sessionHost.Controls.Add(_actionBar);
            sessionHost.Controls.Add(_sessionHeader);
            sessionHost.Controls.Add(_sessionEmpty);

            _menuEmpty = new SalonWidgetEmptyState
            {
                Title = "Menú",
                Subtitle = "Abrí mesa (− + nº + Enter) o pedido domicilio (* + Enter)",
            };

            _menuToolbar = new SalonMenuToolbarPanel { Visible = false };
            // Each keystroke stores the filter and rebuilds the grid. The visible-dish fingerprint
            // keeps the tiles if the result set did not change.
            _menuToolbar.Search.TextChanged += (s, e) =>
            {
                _menuFilter = _menuToolbar.SearchText;
                RenderDishes();
            };
            _menuToolbar.Quantity.ValueChanged += (s, e) => UpdateDishTileQuantities();

            _menuBody = new SalonMenuBodyPanel { Visible = false };
            // Skipped while BindCategories is filling the list; it renders once itself after
            // repopulating.
            _menuBody.Categories.SelectedIndexChanged += (s, e) =>
            {
                if (!_suppressCategoryRender)
                    RenderDishes();
            };
            _menuBody.Dishes.Resize += (s, e) => UpdateDishFocusVisual();
            // A mouse click on a tile always adds and sends to the kitchen. The keyboard path
            // chooses through AddFocusedDish.
            _menuBody.Dishes.DishClicked += dish => AddDish(dish, sendToKitchen: true);

            menuHost.Controls.Add(_menuBody);
            menuHost.Controls.Add(_menuToolbar);
            menuHost.Controls.Add(_menuEmpty);
        }

        public void ConfigurePrinting(PrintConfig config, string restaurantName)
        {
            // A null config is replaced by defaults, and an empty name falls back to "Telrevio",
            // so later print code never sees null here.
            _printConfig = config ?? new PrintConfig();
            _restaurantName = string.IsNullOrEmpty(restaurantName) ? "Telrevio" : restaurantName;
        }

        public void SetPrintSettingsOpener(Action openPrintSettings)
        {
            _openPrintSettings = openPrintSettings;
        }

        public void SetOperationStatusReporter(Action<string> reporter)
        {
            _reportOperationStatus = reporter;
        }

        /// <summary>
        /// Passed to the print helper as its success callback; does nothing while no reporter has
        /// been set.
        /// </summary>
        private void ReportPrintSuccess(string message)
        {
            if (_reportOperationStatus != null)
                _reportOperationStatus(message);
        }

        /// <summary>
        /// Does nothing while the toolbar is hidden, that is, with no session or delivery order
        /// open. Text is selected only when it is typed text, not the muted placeholder.
        /// </summary>
        public void FocusMenu()
        {
            if (!_menuToolbar.Visible)
                return;
            _menuToolbar.Search.Focus();
            if (_menuToolbar.Search.ForeColor != TelrevioTheme.TextMuted)
                _menuToolbar.Search.SelectAll();
        }

        /// <summary>
        /// Wraps past the last category back to the first. With nothing selected (index -1) it goes
        /// to index 0. Changing the index triggers the usual dish render.
        /// </summary>
        public void SelectNextCategory()
        {
            var list = _menuBody.Categories;
            if (!_menuBody.Visible || list.Items.Count == 0)
                return;
            var next = list.SelectedIndex + 1;
            if (next >= list.Items.Count)
                next = 0;
            list.SelectedIndex = next;
        }

        /// <summary>
        /// Wraps from the first category to the last. With nothing selected, -1 becomes -2 and also
        /// lands on the last category.
        /// </summary>
        public void SelectPreviousCategory()
        {
            var list = _menuBody.Categories;
            if (!_menuBody.Visible || list.Items.Count == 0)
                return;
            var prev = list.SelectedIndex - 1;
            if (prev < 0)
                prev = list.Items.Count - 1;
            list.SelectedIndex = prev;
        }

        /// <summary>
        /// Gates every keyboard menu action: something must be open and the dish grid must be
        /// shown.
        /// </summary>
        public bool MenuKeyboardEnabled
        {
            get { return (HasSession || HasPhoneDelivery) && _menuBody.Visible; }
        }

        public bool HasPhoneDelivery
        {
            get { return !string.IsNullOrEmpty(_phoneDeliveryOrderId); }
        }

        /// <summary>
        /// 0 means no detail is loaded; otherwise the step comes from the workflow helper.
        /// </summary>
        public int WorkflowStep
        {
            get
            {
                if (_detail == null)
                    return 0;
                return SalonWorkflowHelper.ResolveActiveStep(_detail);
            }
        }

        /// <summary>
        /// Without a detail it reports delivery or empty state. Otherwise it builds, for example,
        /// "Mesa 7 · 3 ítems · 1 sin enviar"; the parts are dropped when their counts are zero and
        /// the number becomes "?" when missing.
        /// </summary>
        public string GetCuentaColumnSubtitle()
        {
            if (_detail == null)
                return HasPhoneDelivery ? "Pedido domicilio salón" : "Sin mesa abierta";

            var items = _detail.Items ?? new List<TableSessionItemInfo>();
            var pending = items.Count(i => !i.IsPaid && i.IsPendingKitchen && !SalonSessionKitchenStatus.IsCancelled(i.KitchenStatus));
            var parts = new StringBuilder();
            parts.Append("Mesa ").Append(_detail.TableNumber ?? "?");
            if (items.Count > 0)
                parts.Append(" · ").Append(items.Count).Append(" ítems");
            if (pending > 0)
                parts.Append(" · ").Append(pending).Append(" sin enviar");
            return parts.ToString();
        }

        /// <summary>
        /// For example "Postres · 5 platos", or "Postres · 2 resultados · Esc limpiar" while a
        /// search filter is set. The count is the number of drawn tiles, so it already reflects the
        /// tile cap.
        /// </summary>
        public string GetMenuColumnSubtitle()
        {
            if (!MenuKeyboardEnabled)
                return "Abrí mesa o pedido domicilio";

            var category = _menuBody.Categories.SelectedItem as MenuCategoryInfo;
            var catName = category != null ? category.Name : "Categoría";
            var count = _visibleDishes.Count;
            if (MenuSearchActive)
                return catName + " · " + count + " resultados · Esc limpiar";

            return catName + " · " + count + " platos";
        }

        public bool MenuSearchActive
        {
            get { return (_menuFilter ?? string.Empty).Length > 0; }
        }

        /// <summary>
        /// Moves focus to the owner only if the search box has it, so typed keys go back to the
        /// screen's own handling.
        /// </summary>
        public void ReleaseMenuSearchFocus()
        {
            if (_menuToolbar.Search.Focused && _owner != null)
                _owner.Focus();
        }

        /// <summary>
        /// Moves through a row-major grid. Up and down jump by the column count, left and right by
        /// one, and each result is clamped to the list ends. For example, with 4 columns and 9
        /// dishes, index 6 goes up to 2, and down becomes min(8, 10) = 8. An unknown direction
        /// leaves the index but still redraws the focus.
        /// </summary>
        public void NavigateMenu(string direction)
        {
            if (!MenuKeyboardEnabled || _visibleDishes.Count == 0)
                return;

            var cols = GridColumns();
            var max = _visibleDishes.Count - 1;
            var next = _focusedDishIndex;

            if (direction == "up")
                next = Math.Max(0, _focusedDishIndex - cols);
            else if (direction == "down")
                next = Math.Min(max, _focusedDishIndex + cols);
            else if (direction == "left")
                next = Math.Max(0, _focusedDishIndex - 1);
            else if (direction == "right")
                next = Math.Min(max, _focusedDishIndex + 1);

            _focusedDishIndex = next;
            UpdateDishFocusVisual();
        }

        /// <summary>
        /// The index is clamped again because the list can shrink after the last navigation without
        /// the index being touched.
        /// </summary>
        public void AddFocusedDish(bool sendToKitchen)
        {
            if (!MenuKeyboardEnabled || _visibleDishes.Count == 0)
                return;
            var index = Math.Max(0, Math.Min(_focusedDishIndex, _visibleDishes.Count - 1));
            AddDish(_visibleDishes[index], sendToKitchen);
        }

        /// <summary>
        /// Focuses the box and then either replaces the muted placeholder with the typed text or
        /// appends to it. The caret goes to the end, and the box is switched to the normal text
        /// color so later keys append.
        /// </summary>
        public void AppendMenuSearch(string text)
        {
            if (!MenuKeyboardEnabled || string.IsNullOrEmpty(text))
                return;
            _menuToolbar.Search.Focus();
            if (_menuToolbar.Search.ForeColor == TelrevioTheme.TextMuted)
                _menuToolbar.SearchText = text;
            else
                _menuToolbar.Search.Text = (_menuToolbar.Search.Text ?? string.Empty) + text;
            _menuToolbar.Search.SelectionStart = _menuToolbar.Search.Text.Length;
            _menuToolbar.Search.ForeColor = TelrevioTheme.TextPrimary;
        }

        /// <summary>
        /// Ignores the placeholder and an empty box. Otherwise it drops the last character and
        /// keeps the caret at the end.
        /// </summary>
        public void BackspaceMenuSearch()
        {
            if (!MenuKeyboardEnabled)
                return;
            if (_menuToolbar.Search.ForeColor == TelrevioTheme.TextMuted)
                return;
            var current = _menuToolbar.Search.Text ?? string.Empty;
            if (current.Length == 0)
                return;
            _menuToolbar.Search.Focus();
            _menuToolbar.Search.Text = current.Substring(0, current.Length - 1);
            _menuToolbar.Search.SelectionStart = _menuToolbar.Search.Text.Length;
        }

        public void ClearMenuSearch()
        {
            if (!MenuKeyboardEnabled)
                return;
            _menuToolbar.SearchText = string.Empty;
            ReleaseMenuSearchFocus();
        }

        /// <summary>
        /// Adds delta to the quantity box and clamps it to the box's own Minimum and Maximum. For
        /// example, Value 2, delta -5 and Minimum 1 give -3, which clamps to 1.
        /// </summary>
        public void AdjustAddQuantity(int delta)
        {
            if (!MenuKeyboardEnabled || delta == 0)
                return;
            var nud = _menuToolbar.Quantity;
            var next = (int)nud.Value + delta;
            if (next < (int)nud.Minimum)
                next = (int)nud.Minimum;
            if (next > (int)nud.Maximum)
                next = (int)nud.Maximum;
            nud.Value = next;
        }

        /// <summary>
        /// Unlike ConfigurePrinting, an empty name leaves the current one in place.
        /// </summary>
        public void SetRestaurantName(string name)
        {
            if (!string.IsNullOrEmpty(name))
                _restaurantName = name;
        }

        /// <summary>
        /// Stored as given and read by TryQuickFiscalCharge to pick the default fiscal document
        /// type.
        /// </summary>
        public void SetFiscalConfig(Dictionary<string, object> fiscalConfig)
        {
            _fiscalConfig = fiscalConfig;
        }

        public bool HasSession
        {
            get { return !string.IsNullOrEmpty(_sessionId); }
        }

        public string SessionId
        {
            get { return _sessionId; }
        }

        public TableSessionDetail CurrentDetail
        {
            get { return _detail; }
        }

        /// <summary>
        /// Resets to the "nothing open" state. The session and delivery ids and the detail are
        /// nulled, all session and menu panels are hidden, and the empty states are shown.
        /// SessionUpdated is raised with no detail.
        /// </summary>
        public void Clear()
        {
            _sessionId = null;
            _phoneDeliveryOrderId = null;
            _detail = null;
            _itemsPanel.SetItems(new List<TableSessionItemInfo>());
            _itemsPanel.Visible = false;
            _sessionHeader.Visible = false;
            _sessionFooter.Visible = false;
            _actionBar.Visible = false;
            _sessionEmpty.Visible = true;
            _menuBody.Visible = false;
            _menuBody.Dishes.Clear();
            // The tiles are gone, so the next render must rebuild them even for the same dishes.
            _visibleDishesFingerprint = string.Empty;
            _visibleDishes.Clear();
            _focusedDishIndex = 0;
            _menuEmpty.Visible = true;
            _menuToolbar.Visible = false;
            if (_sessionPanelHead != null)
                _sessionPanelHead.Subtitle = string.Empty;
            RaiseSessionUpdated();
        }

        /// <summary>
        /// Switching to a different id (compared case-insensitively) clears the row checks and the
        /// refresh fingerprint. Reloading the same id keeps the user's checked rows.
        /// </summary>
        public void LoadSession(string sessionId)
        {
            if (string.IsNullOrEmpty(sessionId))
                return;
            _phoneDeliveryOrderId = null;
            if (!string.Equals(_sessionId, sessionId, StringComparison.OrdinalIgnoreCase))
            {
                _itemsPanel.ResetChecks();
                _sessionRefreshFingerprint = string.Empty;
            }
            _sessionId = sessionId;
            Reload();
        }

        /// <summary>
        /// Reload swallows its errors and nulls the detail through ResetSessionUi, so a non-null
        /// detail afterwards is the only success signal.
        /// </summary>
        public bool TryLoadSession(string sessionId)
        {
            if (string.IsNullOrEmpty(sessionId))
                return false;
            LoadSession(sessionId);
            return _detail != null;
        }

        /// <summary>
        /// Shows only the header, in delivery form, and the action bar in delivery mode. The item
        /// list and footer stay hidden because no detail is loaded for a delivery order.
        /// </summary>
        public void BindPhoneDeliveryOrder(string orderId, string label)
        {
            if (string.IsNullOrEmpty(orderId))
                return;

            _sessionId = null;
            _detail = null;
            _phoneDeliveryOrderId = orderId;

            _itemsPanel.SetItems(new List<TableSessionItemInfo>());
            _itemsPanel.Visible = false;
            _sessionHeader.Visible = true;
            _sessionHeader.BindDeliveryOrder(label ?? "Domicilio salón");
            if (_sessionPanelHead != null)
                _sessionPanelHead.Subtitle = GetCuentaColumnSubtitle();
            _sessionFooter.Visible = false;
            _actionBar.Visible = true;
            _actionBar.BindDeliveryMode();
            _sessionEmpty.Visible = false;

            try
            {
                // If the menu cannot load, a warning is shown, but the header and action bar
                // already switched to delivery mode stay visible.
                EnsureMenuLoaded();
                _menuEmpty.Visible = false;
                _menuBody.Visible = true;
                _menuToolbar.Visible = true;
                BindCategories();
                RenderDishes();
                // Reset after RenderDishes has already clamped and drawn the focus, so the new
                // index shows on the next focus redraw.
                _focusedDishIndex = 0;
                RaiseSessionUpdated();
            }
            catch (Exception ex)
            {
                MessageBox.Show(_owner, ex.Message, "Menú", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        public void SetSharedMenu(IList<MenuCategoryInfo> categories)
        {
            TryUpdateSharedMenu(categories);
        }

        /// <summary>
        /// Returns true only when a non-empty menu differs by fingerprint from the last one
        /// accepted. It does not redraw anything; callers follow with RebindMenuPresentation.
        /// Clearing the category fingerprint makes the next bind repopulate the list.
        /// </summary>
        public bool TryUpdateSharedMenu(IList<MenuCategoryInfo> categories)
        {
            if (categories == null || categories.Count == 0)
                return false;

            var fp = SalonViewFingerprint.ComputeMenu(categories);
            if (string.Equals(fp, _menuFingerprint, StringComparison.Ordinal))
                return false;

            _menuFingerprint = fp;
            _categories = categories;
            _categoryFingerprint = string.Empty;
            return true;
        }

        /// <summary>
        /// Only runs while the menu toolbar is shown, that is, with a session or delivery order
        /// open.
        /// </summary>
        public void RebindMenuPresentation()
        {
            if (!_menuToolbar.Visible)
                return;
            BindCategories();
            RenderDishes();
        }

        /// <summary>
        /// Returns true only when a silent refresh is skipped. That happens when the summary's
        /// fingerprint starts with "i:" and equals the stored one. A real fetch returns false
        /// whether it succeeded or not, and its exceptions are swallowed, leaving the previous
        /// detail and UI as they were.
        /// </summary>
        public bool RefreshSessionDetail(bool silent, TableSessionInfo summary)
        {
            if (string.IsNullOrEmpty(_sessionId))
                return false;

            if (silent && summary != null && _detail != null
                && !string.IsNullOrEmpty(summary.RefreshFingerprint)
                && summary.RefreshFingerprint.StartsWith("i:", StringComparison.Ordinal)
                && string.Equals(summary.RefreshFingerprint, _sessionRefreshFingerprint, StringComparison.Ordinal))
            {
                return true;
            }

            try
            {
                _detail = _offline != null ? _offline.GetSessionDetail(_sessionId) : _floor.GetSession(_sessionId);
                // Prefers the summary's fingerprint so the next silent comparison is against the
                // same kind of value. It computes one from the detail only when no summary
                // fingerprint came in.
                _sessionRefreshFingerprint = summary != null && !string.IsNullOrEmpty(summary.RefreshFingerprint)
                    ? summary.RefreshFingerprint
                    : SalonSessionFingerprint.ComputeRefreshFingerprint(_detail);
                BindItems();
                RaiseSessionUpdated();
            }
            catch (Exception)
            {
            }

            return false;
        }

        public void RefreshSessionDetail()
        {
            RefreshSessionDetail(false, null);
        }

        /// <summary>
        /// Re-reads the menu for an open delivery order; there is no session detail to fetch here.
        /// </summary>
        public void ReloadPhoneDelivery()
        {
            if (string.IsNullOrEmpty(_phoneDeliveryOrderId))
                return;
            try
            {
                EnsureMenuLoaded();
                BindCategories();
                RenderDishes();
                RaiseSessionUpdated();
            }
            catch (Exception ex)
            {
                MessageBox.Show(_owner, ex.Message, "Menú", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Loads only when nothing is cached. A menu set through TryUpdateSharedMenu is kept and
        /// never refetched here.
        /// </summary>
        private void EnsureMenuLoaded()
        {
            if (_categories != null && _categories.Count > 0)
                return;
            _categories = _offline != null ? _offline.LoadMenuLiveOrCache() : _menu.ListCategories();
        }

        /// <summary>
        /// Full reload of the current session. Any failure, including a null detail after the
        /// fallback, goes to ResetSessionUi, which drops the session and shows the message.
        /// </summary>
        public void Reload()
        {
            if (string.IsNullOrEmpty(_sessionId))
                return;

            try
            {
                _detail = _offline != null ? _offline.GetSessionDetail(_sessionId) : _floor.GetSession(_sessionId);
                // When the offline source returns nothing while online, one direct server read is
                // tried. Its failure is swallowed so the null check below reports it.
                if (_detail == null && _offline != null && _offline.EffectiveOnline)
                {
                    try { _detail = _floor.GetSession(_sessionId); }
                    catch { }
                }
                if (_detail == null)
                    throw new InvalidOperationException("No se pudo cargar la cuenta de la mesa.");
                // Normalized so later code can use Items directly, though most of it still guards
                // with its own null check.
                if (_detail.Items == null)
                    _detail.Items = new List<TableSessionItemInfo>();
                EnsureMenuLoaded();

                _sessionEmpty.Visible = false;
                _itemsPanel.Visible = true;
                _sessionHeader.Visible = true;
                _sessionFooter.Visible = true;
                _actionBar.Visible = true;
                _menuEmpty.Visible = false;
                _menuBody.Visible = true;
                _menuToolbar.Visible = true;

                BindItems();
                BindCategories();
                RenderDishes();
                _focusedDishIndex = 0;
                RaiseSessionUpdated();
            }
            catch (Exception ex)
            {
                ResetSessionUi(ex.Message);
            }
        }

        /// <summary>
        /// Like Clear, but it keeps the delivery id and the dish tiles. It shows the message in a
        /// dialog when one is given.
        /// </summary>
        private void ResetSessionUi(string message)
        {
            _sessionId = null;
            _detail = null;
            _itemsPanel.SetItems(new List<TableSessionItemInfo>());
            _itemsPanel.Visible = false;
            _sessionHeader.Visible = false;
            _sessionFooter.Visible = false;
            _actionBar.Visible = false;
            _sessionEmpty.Visible = true;
            _menuBody.Visible = false;
            _menuToolbar.Visible = false;
            _menuEmpty.Visible = true;
            if (_sessionPanelHead != null)
                _sessionPanelHead.Subtitle = string.Empty;

            if (!string.IsNullOrEmpty(message))
            {
                MessageBox.Show(_owner, message, "Cuenta", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Sends the checked unpaid items; with none checked it sends null instead of an empty
        /// list. The ids pending before the send are remembered so the printed slip holds only what
        /// this send moved out of pending. For example, pending {a,b} and response pending {b}
        /// prints only a.
        /// </summary>
        public void SendKitchen()
        {
            if (!HasSession)
                return;
            try
            {
                var selectedIds = GetSelectedUnpaidItemIds();
                if (selectedIds.Count == 0)
                    selectedIds = null;
                var pendingBefore = new HashSet<string>((_detail?.Items ?? new List<TableSessionItemInfo>())
                    .Where(i => i.IsPendingKitchen).Select(i => i.Id), StringComparer.OrdinalIgnoreCase);
                var result = _offline != null
                    ? _offline.SendToKitchen(_sessionId, selectedIds)
                    : _floor.SendToKitchen(_sessionId, selectedIds);
                _detail = result.Session;
                BindItems();
                RaiseSessionUpdated();
                // The slip lists the items this send moved from pending to the kitchen.
                TryPrintComanda(result, (result.Session.Items ?? new List<TableSessionItemInfo>())
                    .Where(i => pendingBefore.Contains(i.Id) && !i.IsPendingKitchen).ToList());
            }
            catch (Exception ex)
            {
                MessageBox.Show(_owner, ex.Message, "Cocina", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Reprints the slip for everything unpaid already sent, preparing or ready, using the same
        /// status filter as the print-button count. The printer check runs before the items are
        /// counted.
        /// </summary>
        public void PrintComandaForCurrentSession()
        {
            if (_detail == null)
                return;
            if (!SalonPrintHelper.EnsureReady(_owner, _printConfig, _openPrintSettings))
                return;
            var inKitchen = (_detail.Items ?? new List<TableSessionItemInfo>())
                .Where(i => !i.IsPaid
                    && (string.Equals(i.KitchenStatus, "SENT", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(i.KitchenStatus, "PREPARING", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(i.KitchenStatus, "READY", StringComparison.OrdinalIgnoreCase)))
                .ToList();
            if (inKitchen.Count == 0)
            {
                MessageBox.Show(_owner, "No hay ítems en cocina para imprimir.", "Comanda", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // A synthetic send result: the order number falls back from the session number to the
            // table number.
            TryPrintComanda(new SendKitchenResult
            {
                Session = _detail,
                OrderNumber = _detail.SessionNumber ?? _detail.TableNumber,
            }, inKitchen);
        }

        public void PaySession()
        {
            PaySession(CloseDialogPreset.InternalTicket, null);
        }

        /// <summary>
        /// With nothing checked, every unpaid, non-cancelled id is passed, so the dialog always
        /// gets an explicit list. An empty list stops before the dialog. The last constructor
        /// argument is true when no offline coordinator exists or it reports being online.
        /// </summary>
        public void PaySession(CloseDialogPreset preset, string customerNamePreset)
        {
            if (_detail == null)
                return;

            var selectedIds = ResolveItemIdsForClose();
            if (selectedIds != null && selectedIds.Count == 0)
            {
                MessageBox.Show(_owner, "No hay ítems para cobrar.", "Cobro", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using (var dlg = new CloseSessionDialog(_floor, _sessionId, selectedIds, preset, customerNamePreset, _detail.GuestCount, _offline == null || _offline.EffectiveOnline))
            {
                if (dlg.ShowDialog(_owner) != DialogResult.OK)
                    return;

                // An equal split hands off to the split wizard. The name typed in the dialog
                // overrides the preset only when it is non-empty.
                if (dlg.RequestEqualSplit)
                {
                    RunEqualSplitPay(
                        dlg.EqualSplitParts,
                        !string.IsNullOrEmpty(dlg.CustomerNameValue) ? dlg.CustomerNameValue : customerNamePreset,
                        dlg.EqualSplitRequestTemplate);
                    return;
                }

                ExecuteClose(dlg.Request, selectedIds);
            }
        }

        /// <summary>
        /// Needs at least two parts. The wizard closes each share through ExecuteClose and gets a
        /// fresh detail by reloading and returning _detail.
        /// </summary>
        private void RunEqualSplitPay(
            int parts,
            string customerName,
            CloseSessionRequest fiscalTemplate)
        {
            if (_detail == null || parts < 2)
                return;

            using (var dlg = new EqualSplitPayWizardForm(
                _floor,
                _offline,
                _sessionId,
                _detail,
                parts,
                customerName,
                fiscalTemplate,
                _offline == null || _offline.EffectiveOnline,
                (request, ids) => ExecuteClose(request, ids),
                () =>
                {
                    Reload();
                    return _detail;
                }))
            {
                dlg.ShowDialog(_owner);
            }
        }

        /// <summary>
        /// Cash, internal-ticket close of the checked rows or of the whole account, with no dialog.
        /// </summary>
        public bool TryQuickInternalCharge(string customerName)
        {
            return TryQuickClose(customerName, SalonQuickCloseHelper.InternalTicket, false);
        }

        /// <summary>
        /// Fiscal quick close needs the server. It also needs a default document type that the
        /// helper allows to close without customer tax data; otherwise the user is pointed to the
        /// full charge flow.
        /// </summary>
        public bool TryQuickFiscalCharge(string customerName)
        {
            if (_offline != null && !_offline.EffectiveOnline)
            {
                MessageBox.Show(_owner, "Factura fiscal requiere conexión al servidor.", "Sin conexión", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }

            var docType = SalonFiscalConfigHelper.ResolveDefaultFiscalDocumentType(_fiscalConfig);
            if (!SalonFiscalConfigHelper.CanQuickFiscalClose(docType))
            {
                MessageBox.Show(
                    _owner,
                    "Factura A requiere CUIT del cliente — usá F5 para cobro con datos fiscales.",
                    "Cobro",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return false;
            }

            return TryQuickClose(customerName, docType, true);
        }

        /// <summary>
        /// Checking every unpaid row counts as a full close. For example, with 4 unpaid and 2
        /// checked, only those 2 ids are sent; with all 4 checked, or none, itemIds stays null and
        /// the whole account is closed. The helper can still block the close based on the items
        /// being paid.
        /// </summary>
        private bool TryQuickClose(string customerName, string fiscalDocumentType, bool fiscal)
        {
            if (_detail == null)
                return false;

            var unpaidIds = UnpaidItemIds();
            if (unpaidIds.Count == 0)
            {
                MessageBox.Show(_owner, "No hay ítems para cobrar.", "Cobro", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }

            var selected = GetSelectedUnpaidItemIds();
            IList<string> itemIds = null;
            if (selected.Count > 0 && selected.Count < unpaidIds.Count)
                itemIds = selected;

            var itemsToPay = ResolveItemsToPay(itemIds);
            var blockReason = SalonQuickCloseHelper.GetBlockReason(itemsToPay);
            if (blockReason != null)
            {
                MessageBox.Show(_owner, blockReason, "Cobro", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            var request = new CloseSessionRequest
            {
                PaymentMethod = "cash",
                FiscalDocumentType = fiscalDocumentType,
                ItemIds = itemIds,
                CustomerName = customerName,
            };
            // Fiscal quick closes use the consumidor-final IVA condition, since no customer tax
            // data is collected here.
            if (fiscal)
                request.CustomerIvaCondition = SalonQuickCloseHelper.ConsumidorFinalIva;

            ExecuteClose(request, itemIds);
            return true;
        }

        /// <summary>
        /// Closes through the offline or server source and prints a ticket. It then reloads when
        /// the close was partial, or clears and raises SessionClosed when it was full. The preview
        /// is always read from the server, and its failure is swallowed; without a preview no
        /// ticket is printed, but the close still runs.
        /// </summary>
        private bool ExecuteClose(CloseSessionRequest request, IList<string> itemIdsForPartialCheck)
        {
            if (request == null)
                return false;

            CloseSessionPreview preview = null;
            try
            {
                preview = _floor.PreviewClose(_sessionId, request.PaymentMethod, request.ItemIds);
            }
            catch
            {
            }

            try
            {
                // Unpaid ids before the close; _detail is not replaced by the close result. For
                // example, 5 unpaid with 2 passed ids expects 2 paid, and 5 > 2 marks the close
                // partial even if the result does not.
                var before = UnpaidItemIds();
                var expectedPaid = itemIdsForPartialCheck != null && itemIdsForPartialCheck.Count > 0
                    ? itemIdsForPartialCheck.Count
                    : before.Count;

                CloseSessionResult result;
                if (_offline != null)
                    result = _offline.CloseSession(_sessionId, request);
                else
                    result = _floor.CloseSession(_sessionId, request);

                var partialClose = result != null && result.Partial;
                if (!partialClose)
                    partialClose = before.Count > expectedPaid;

                // Must run before Reload or Clear: the ticket reads the pre-close _detail, which
                // Clear nulls. Without explicit ids, the still-unchanged unpaid list is used.
                if (preview != null)
                    TryPrintTicket(preview, request.PaymentMethod, request.ItemIds ?? UnpaidItemIds(), partialClose, request.FiscalDocumentType);

                SalonFiscalPdfHelper.OfferOpenPdf(_owner, _floor, result != null ? result.FiscalDocument : null);

                if (partialClose)
                {
                    Reload();
                }
                else
                {
                    Clear();
                    if (SessionClosed != null)
                        SessionClosed(this, EventArgs.Empty);
                }
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(_owner, ex.Message, "Cobro", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        /// <summary>
        /// Returns the checked unpaid ids or, if none are checked, every unpaid non-cancelled id;
        /// never null.
        /// </summary>
        private List<string> ResolveItemIdsForClose()
        {
            var fromCheckbox = GetSelectedUnpaidItemIds();
            if (fromCheckbox.Count == 0)
                return UnpaidItemIds();
            return fromCheckbox;
        }

        /// <summary>
        /// Filters unpaid, non-cancelled items by the given ids, case-insensitively. A null or
        /// empty list means all of them.
        /// </summary>
        private List<TableSessionItemInfo> ResolveItemsToPay(IList<string> itemIds)
        {
            var unpaid = (_detail.Items ?? new List<TableSessionItemInfo>())
                .Where(i => !i.IsPaid && !SalonSessionKitchenStatus.IsCancelled(i.KitchenStatus))
                .ToList();
            if (itemIds == null || itemIds.Count == 0)
                return unpaid;
            var idSet = new HashSet<string>(itemIds, StringComparer.OrdinalIgnoreCase);
            return unpaid.Where(i => idSet.Contains(i.Id)).ToList();
        }

        /// <summary>
        /// The void runs only after the dialog is confirmed. Whether the table is marked for
        /// cleaning comes from the dialog. The offline path also needs the table id.
        /// </summary>
        public void VoidSession()
        {
            if (_detail == null)
                return;

            using (var dialog = new VoidSessionDialog(_detail.TableNumber))
            {
                if (dialog.ShowDialog(_owner) != DialogResult.OK)
                    return;

                try
                {
                    if (_offline != null)
                        _offline.VoidSession(_sessionId, _detail.TableId, "Liberación desde desktop", dialog.MarkTableCleaning);
                    else
                        _floor.VoidSession(_sessionId, "Liberación desde desktop", dialog.MarkTableCleaning);
                    Clear();
                    if (SessionClosed != null)
                        SessionClosed(this, EventArgs.Empty);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(_owner, ex.Message, "Liberar mesa", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Pushes the detail into the item list, then binds the header, panel head, action bar and
        /// footer. The bars read the checked rows after SetItems, so the selection they show
        /// matches the new list.
        /// </summary>
        private void BindItems()
        {
            if (_detail == null)
                return;

            var items = _detail.Items ?? new List<TableSessionItemInfo>();
            _itemsPanel.SetItems(items);
            var pendingCount = items.Count(i => !i.IsPaid && i.IsPendingKitchen && !SalonSessionKitchenStatus.IsCancelled(i.KitchenStatus));
            var unpaidCount = items.Count(i => !i.IsPaid && !SalonSessionKitchenStatus.IsCancelled(i.KitchenStatus));
            _sessionHeader.Bind(_detail, unpaidCount);
            UpdateSessionPanelHead(items.Count, pendingCount);

            var selectedIds = GetSelectedUnpaidItemIds();
            // Selected total sums subtotals of unpaid items whose ids are checked, matched with
            // the list's own Contains.
            var selectedTotal = items
                .Where(i => !i.IsPaid && selectedIds.Contains(i.Id))
                .Sum(i => i.Subtotal);
            _actionBar.Bind(pendingCount, unpaidCount, selectedIds.Count, selectedTotal, CountPrintableKitchenItems(items) > 0, true);
            _sessionFooter.Bind(_detail, GetSelectedUnpaidItemIds());
        }

        /// <summary>
        /// Callers check _detail first; the subtitle follows the same "Mesa N · x ítems · y sin
        /// enviar" pattern as GetCuentaColumnSubtitle.
        /// </summary>
        private void UpdateSessionPanelHead(int itemCount, int pendingCount)
        {
            if (_sessionPanelHead == null)
                return;
            var sb = new StringBuilder();
            sb.Append("Mesa ").Append(_detail.TableNumber ?? "?");
            if (itemCount > 0)
                sb.Append(" · ").Append(itemCount).Append(" ítems");
            if (pendingCount > 0)
                sb.Append(" · ").Append(pendingCount).Append(" sin enviar");
            _sessionPanelHead.Subtitle = sb.ToString();
        }

        private List<string> GetSelectedUnpaidItemIds()
        {
            return _itemsPanel.GetCheckedUnpaidIds();
        }

        /// <summary>
        /// Ids of unpaid, non-cancelled items, skipping items with an empty id.
        /// </summary>
        private List<string> UnpaidItemIds()
        {
            return (_detail.Items ?? new List<TableSessionItemInfo>())
                .Where(i => !i.IsPaid && !SalonSessionKitchenStatus.IsCancelled(i.KitchenStatus) && !string.IsNullOrEmpty(i.Id))
                .Select(i => i.Id)
                .ToList();
        }

        /// <summary>
        /// Repopulates the category list only when the set of salon category ids changed or the
        /// list is empty. It selects the first entry and clears the grid when there are none.
        /// Rendering is suppressed during the refill and the flag is reset in finally even if it
        /// throws; callers render afterward.
        /// </summary>
        private void BindCategories()
        {
            var list = _menuBody.Categories;
            IList<MenuCategoryInfo> cats = SalonMenuFilter.BuildSalonCategories(_categories);
            var fp = ComputeCategoryFingerprint(cats);
            if (string.Equals(fp, _categoryFingerprint, StringComparison.Ordinal) && list.Items.Count > 0)
                return;

            _categoryFingerprint = fp;
            _suppressCategoryRender = true;
            try
            {
                list.Items.Clear();
                foreach (var cat in cats)
                    list.Items.Add(cat);
                if (list.Items.Count > 0)
                    list.SelectedIndex = 0;
                else
                    _menuBody.Dishes.Clear();
            }
            finally
            {
                _suppressCategoryRender = false;
            }
        }

        /// <summary>
        /// Concatenates ids with a trailing ';', for example "c1;c2;", skipping null entries. Only
        /// ids and their order count, so a renamed category does not force a refill.
        /// </summary>
        private static string ComputeCategoryFingerprint(IList<MenuCategoryInfo> categories)
        {
            if (categories == null || categories.Count == 0)
                return string.Empty;
            var sb = new StringBuilder(categories.Count * 12);
            foreach (var cat in categories)
            {
                if (cat == null)
                    continue;
                sb.Append(cat.Id).Append(';');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Rendering errors are swallowed, so a failed draw leaves the grid as it was instead of
        /// interrupting typing or category switches.
        /// </summary>
        private void RenderDishes()
        {
            try
            {
                RenderDishesCore();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Builds the visible list from the selected category. Dishes are sorted by name, non-salon
        /// dishes are skipped and the search filter is applied. It stops at the tile cap, where a
        /// cap of 0 means unlimited and only added dishes count toward it. For example, with a cap
        /// of 50, sorted dishes past the 50th match are never shown. Tiles are rebuilt only when
        /// the fingerprint differs.
        /// </summary>
        private void RenderDishesCore()
        {
            _visibleDishes.Clear();
            _dishTileWidth = _menuBody.ComputeTileWidth();

            var category = _menuBody.Categories.SelectedItem as MenuCategoryInfo;
            // No category or no dish list: the fingerprint is emptied so the next real list always
            // rebuilds.
            if (category == null || category.Dishes == null)
            {
                _visibleDishesFingerprint = string.Empty;
                _menuBody.Dishes.Clear();
                _menuToolbar.SetResultCount(0, false);
                RaisePresentationChanged();
                return;
            }

            var filter = _menuFilter ?? string.Empty;
            var maxTiles = SalonPerformanceSettings.MaxDishTilesPerCategory;
            var added = 0;
            foreach (var dish in category.Dishes.OrderBy(d => d.Name))
            {
                if (maxTiles > 0 && added >= maxTiles)
                    break;
                if (!SalonMenuFilter.IsSalonDish(dish))
                    continue;
                if (filter.Length > 0 && !SalonMenuKeyboard.MatchesDish(dish.Name, category.Name, filter))
                    continue;
                _visibleDishes.Add(dish);
                added++;
            }

            _menuToolbar.SetResultCount(_visibleDishes.Count, filter.Length > 0);
            UpdateMenuToolbarHint();

            var fp = SalonViewFingerprint.ComputeVisibleDishes(_visibleDishes, filter);

            // An empty result sets the empty message only when it differs from the last drawn
            // state. Typing more letters that still match nothing leaves it alone.
            if (_visibleDishes.Count == 0)
            {
                _focusedDishIndex = 0;
                var empty = filter.Length > 0 ? "Sin platos para esta búsqueda" : "Sin platos disponibles en salón";
                var hint = filter.Length > 0
                    ? "Esc limpiar búsqueda"
                    : string.Empty;
                if (!string.Equals(fp, _visibleDishesFingerprint, StringComparison.Ordinal))
                {
                    _visibleDishesFingerprint = fp;
                    _menuBody.Dishes.SetEmptyMessage(empty, hint);
                }
                RaisePresentationChanged();
                return;
            }

            // Same dishes and filter: the tiles stay, and only the focus and quantity highlight
            // are redrawn.
            if (string.Equals(fp, _visibleDishesFingerprint, StringComparison.Ordinal))
            {
                UpdateDishFocusVisual();
                RaisePresentationChanged();
                return;
            }

            _visibleDishesFingerprint = fp;

            // Keeps the focus inside the new list, for example index 7 in a list of 3 becomes 2.
            if (_focusedDishIndex >= _visibleDishes.Count)
                _focusedDishIndex = _visibleDishes.Count - 1;
            if (_focusedDishIndex < 0)
                _focusedDishIndex = 0;

            _menuBody.Dishes.SetDishes(_visibleDishes, _dishTileWidth, SalonPerformanceSettings.LoadMenuPhotos, _serverBaseUrl);
            UpdateDishFocusVisual();
            RaisePresentationChanged();
        }

        private void RaisePresentationChanged()
        {
            if (PresentationChanged != null)
                PresentationChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// The column count comes from the grid's current layout, so up and down steps follow
        /// resizes.
        /// </summary>
        private int GridColumns()
        {
            return _menuBody.Dishes.ColumnCount;
        }

        private void UpdateMenuToolbarHint()
        {
            if (!MenuKeyboardEnabled)
            {
                _menuToolbar.SetKeyboardHint(null);
                return;
            }
            if (MenuSearchActive)
            {
                _menuToolbar.SetKeyboardHint("Esc limpiar búsqueda · Enter agregar a cocina · + solo cuenta");
                return;
            }
            _menuToolbar.SetKeyboardHint(null);
        }

        /// <summary>
        /// The quantity shown on the focused tile is at least 1 even if the box reads 0.
        /// </summary>
        private void UpdateDishFocusVisual()
        {
            var qty = Math.Max(1, (int)_menuToolbar.Quantity.Value);
            _menuBody.Dishes.ApplyFocusVisual(_focusedDishIndex, qty);
        }

        private void UpdateDishTileQuantities()
        {
            UpdateDishFocusVisual();
        }

        /// <summary>
        /// Quantity is at least 1. If the dish has modifier groups, a dialog picks them, and
        /// cancelling it aborts the add. A failure fetching groups is swallowed and the dish is
        /// added without modifiers. Delivery orders go to the server without modifiers and without
        /// updating _detail; sessions replace _detail with the returned detail and rebind.
        /// </summary>
        private void AddDish(MenuDishInfo dish, bool sendToKitchen)
        {
            if (dish == null)
                return;
            if (!HasSession && !HasPhoneDelivery)
                return;
            var qty = (int)_menuToolbar.Quantity.Value;
            if (qty < 1)
                qty = 1;

            IList<SessionItemModifierInfo> selectedMods = null;
            try
            {
                var groups = _menu.ListDishModifierGroups(dish.Id);
                if (groups != null && groups.Count > 0)
                {
                    using (var modDlg = new DishModifierDialog(dish.Name, groups))
                    {
                        if (modDlg.ShowDialog(_owner) != DialogResult.OK)
                            return;
                        selectedMods = modDlg.SelectedModifiers;
                    }
                }
            }
            catch
            {
            }

            try
            {
                if (HasPhoneDelivery)
                    _floor.AddSalonDeliveryItems(_phoneDeliveryOrderId, dish.Id, qty, sendToKitchen);
                else
                    _detail = _offline != null
                        ? _offline.AddItems(_sessionId, dish, qty, sendToKitchen, selectedMods)
                        : _floor.AddItems(_sessionId, dish.Id, qty, sendToKitchen, selectedMods);
                if (!HasPhoneDelivery)
                    BindItems();
                RaiseSessionUpdated();
            }
            catch (Exception ex)
            {
                MessageBox.Show(_owner, ex.Message, "Agregar", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Rebinds the action bar, header, panel head and footer from the current detail when there
        /// is one, then raises SessionUpdated either way.
        /// </summary>
        private void RaiseSessionUpdated()
        {
            if (_detail != null)
            {
                var items = _detail.Items ?? new List<TableSessionItemInfo>();
                var pendingCount = items.Count(i => !i.IsPaid && i.IsPendingKitchen && !SalonSessionKitchenStatus.IsCancelled(i.KitchenStatus));
                var unpaidCount = items.Count(i => !i.IsPaid && !SalonSessionKitchenStatus.IsCancelled(i.KitchenStatus));
                var selectedIds = GetSelectedUnpaidItemIds();
                var selectedTotal = items
                    .Where(i => !i.IsPaid && selectedIds.Contains(i.Id))
                    .Sum(i => i.Subtotal);
                _actionBar.Bind(pendingCount, unpaidCount, selectedIds.Count, selectedTotal, CountPrintableKitchenItems(items) > 0, true);
                _sessionHeader.Bind(_detail, unpaidCount);
                UpdateSessionPanelHead(items.Count, pendingCount);
                _sessionFooter.Bind(_detail, GetSelectedUnpaidItemIds());
            }
            if (SessionUpdated != null)
                SessionUpdated(this, EventArgs.Empty);
        }

        /// <summary>
        /// Counts unpaid items in SENT, PREPARING or READY, compared case-insensitively; this
        /// enables the reprint button and matches the filter used for reprinting.
        /// </summary>
        private static int CountPrintableKitchenItems(IList<TableSessionItemInfo> items)
        {
            if (items == null)
                return 0;
            return items.Count(i => !i.IsPaid
                && (string.Equals(i.KitchenStatus, "SENT", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(i.KitchenStatus, "PREPARING", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(i.KitchenStatus, "READY", StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// Does nothing when printing is disabled or there is no session. A non-null override is
        /// printed as given, even when empty; null means all session items. The order number falls
        /// back to the session number.
        /// </summary>
        private void TryPrintComanda(SendKitchenResult result, IList<TableSessionItemInfo> itemsOverride)
        {
            if (_printConfig == null || !_printConfig.Enabled || result == null || result.Session == null)
                return;
            var items = itemsOverride ?? result.Session.Items;
            var bytes = FloorPrintTemplates.BuildComanda(
                FloorPrintTemplates.FromSession(result.Session, _restaurantName, result.OrderNumber ?? result.Session.SessionNumber, items),
                _printConfig.PaperWidth);
            SalonPrintHelper.TrySend(_owner, _printConfig, bytes, true, _openPrintSettings, ReportPrintSuccess);
        }

        /// <summary>
        /// Prints only the items whose ids are listed, matched with the default case-sensitive set
        /// comparer. A null or empty list prints every item of the detail. Amounts come from the
        /// preview, not from the summed items.
        /// </summary>
        private void TryPrintTicket(CloseSessionPreview preview, string paymentMethod, IList<string> itemIds, bool partial, string fiscalDocumentType)
        {
            if (_detail == null || preview == null)
                return;
            var itemIdSet = itemIds != null ? new HashSet<string>(itemIds) : new HashSet<string>();
            var items = new List<ComandaPrintItem>();
            foreach (var item in _detail.Items ?? new List<TableSessionItemInfo>())
            {
                if (itemIds != null && itemIds.Count > 0 && !itemIdSet.Contains(item.Id))
                    continue;
                items.Add(new ComandaPrintItem
                {
                    Name = item.Name,
                    Quantity = item.Quantity,
                    Subtotal = item.Subtotal,
                });
            }
            var bytes = FloorPrintTemplates.BuildTicket(new TicketPrintData
            {
                RestaurantName = _restaurantName,
                SessionNumber = _detail.SessionNumber,
                TableNumber = _detail.TableNumber,
                Items = items,
                Subtotal = preview.Subtotal,
                PaymentMethodDiscount = preview.PaymentMethodDiscount,
                DiscountPercent = preview.DiscountPercent,
                Total = preview.Total,
                PaymentMethod = paymentMethod,
                Partial = partial,
                FiscalLabel = SalonQuickCloseHelper.ResolveFiscalLabel(fiscalDocumentType),
            }, _printConfig.PaperWidth);
            SalonPrintHelper.TrySend(_owner, _printConfig, bytes, false, _openPrintSettings, ReportPrintSuccess);
        }
    }
}
