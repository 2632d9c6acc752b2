using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using Telrevio.Salon.Core.Api;
using Telrevio.Salon.Core.Models;
using Telrevio.Salon.Core.Offline;
using Telrevio.Salon.Core.Session;
using Telrevio.Salon.Core.Storage;
using WelveNor.Ui;

namespace WelveNor.Forms
{
    /// <summary>
    /// Ventana principal del salón: barra lateral, barras superiores y widgets flotantes (mesas,
    /// cuenta, menú, colas y operación). Carga mesas, cuentas abiertas, menú, caja y pedidos fuera
    /// del hilo de la UI; los widgets se ubican en SalonForm.Widgets.cs.
    /// </summary>
    public sealed partial class SalonForm : TelrevioMetroForm
    {
        private readonly AuthSession _auth;
        private readonly TelrevioApiClient _client;
        private readonly FloorApi _floorApi;
        private readonly TablesApi _tablesApi;
        private readonly MenuApi _menuApi;
        private readonly OrdersApi _ordersApi;
        private readonly DeliveryApi _deliveryApi;
        private readonly SalonStaffApi _staffApi;
        private readonly SalonOfflineCoordinator _offline;

        private readonly SalonSidebarNav _sidebar;
        private readonly SalonContextBar _contextBar;
        private readonly SalonKeyboardHintsBarControl _hintsBar;
        private readonly SalonTerminalStrip _terminalStrip;
        private readonly SalonCashRegisterStrip _cashStrip;
        private readonly SalonOfflineBanner _offlineBanner;
        /// <summary>Área de floors: aloja los widgets flotantes.</summary>
        private readonly Panel _canvas;
        private readonly SalonTablesFloorPanel _floor;
        private readonly Panel _sessionHost;
        private readonly Panel _menuHost;
        private readonly SalonSessionWorkspace _workspace;
        private readonly SalonOrdersQueuePanelControl _deliveryQueue;
        private readonly SalonOrdersQueuePanelControl _counterQueue;
        private readonly SalonOperationWidgetControl _operation;

        /// <summary>Último dato cargado; nunca null.</summary>
        private DesktopBootstrapData _data = new DesktopBootstrapData();
        /// <summary>Cuentas abiertas por id de mesa, como las pide SalonTablesFloorPanel.SetData.</summary>
        private Dictionary<string, TableSessionInfo> _sessionsByTable =
            new Dictionary<string, TableSessionInfo>(StringComparer.OrdinalIgnoreCase);
        private string _selectedTableId;
        private BackgroundWorker _loadWorker;
        private bool _reloadPending;
        private bool _initialLoadDone;
        /// <summary>Nombre del restaurante para comandas y tickets; se lee en la primera carga.</summary>
        private string _restaurantName;

        /// <summary>Primera carga terminada; se lanza en el hilo de la UI.</summary>
        public event EventHandler InitialLoadCompleted;
        /// <summary>
        /// Primera carga fallida; se lanza en el hilo de la UI y es lo último que hace esta ventana
        /// (quien escucha la descarta enseguida).
        /// </summary>
        public event EventHandler<StartupLoadFailedEventArgs> InitialLoadFailed;

        /// <summary>True cuando la ventana se cerró porque el servidor rechazó el token (401).</summary>
        public bool SessionExpired { get; private set; }

        public SalonForm(AuthSession auth)
        {
            if (auth == null)
                throw new ArgumentNullException("auth");
            _auth = auth;

            _client = new TelrevioApiClient(auth.ServerBaseUrl);
            _client.SetAccessToken(auth.Token);
            _floorApi = new FloorApi(_client, auth.RestaurantId);
            _tablesApi = new TablesApi(_client, auth.RestaurantId);
            _menuApi = new MenuApi(_client, auth.RestaurantId);
            _ordersApi = new OrdersApi(_client, auth.RestaurantId);
            _deliveryApi = new DeliveryApi(_client, auth.RestaurantId);
            _staffApi = new SalonStaffApi(_client, auth.RestaurantId);
            _offline = new SalonOfflineCoordinator(auth.RestaurantId, _client, _floorApi, _tablesApi, _menuApi);

            ConfigureAsSalonWindow(
                "Telrevio Salon · " + (auth.RestaurantSlug ?? string.Empty),
                SalonViewportConstraints.MinSalonClient);
            // Sin gestor de ventanas (Xvfb) Maximized no tiene efecto: se ocupa el área de trabajo.
            Bounds = Screen.PrimaryScreen.WorkingArea;

            _sidebar = new SalonSidebarNav(auth.UserName, auth.RestaurantSlug);
            _contextBar = new SalonContextBar();
            _hintsBar = new SalonKeyboardHintsBarControl();
            _terminalStrip = new SalonTerminalStrip();
            _cashStrip = new SalonCashRegisterStrip();
            _offlineBanner = new SalonOfflineBanner();
            _offlineBanner.Bind(_offline);
            _canvas = new Panel { Dock = DockStyle.Fill, BackColor = TelrevioTheme.BgWarm };

            _floor = new SalonTablesFloorPanel(_tablesApi, this);
            _floor.TableSelected += OnTableSelected;
            _floor.DataChanged += delegate { ReloadData(); };

            _sessionHost = new Panel { Dock = DockStyle.Fill, BackColor = TelrevioTheme.CardBg };
            _menuHost = new Panel { Dock = DockStyle.Fill, BackColor = TelrevioTheme.CardBg };
            _deliveryQueue = new SalonOrdersQueuePanelControl(true);
            _counterQueue = new SalonOrdersQueuePanelControl(false);
            _operation = new SalonOperationWidgetControl();
            CreateWidgets();

            _workspace = new SalonSessionWorkspace(auth, _sessionHost, _menuHost, this, _offline);
            _workspace.AttachSessionPanelHead(_sessionWidget.Header);
            _workspace.SessionUpdated += delegate { UpdateContextBar(); };
            _workspace.SessionClosed += delegate
            {
                _selectedTableId = null;
                ReloadData();
            };

            // Los Dock=Top se apilan desde el último agregado: el aviso offline queda arriba de
            // todo y la franja de caja justo encima del área de widgets.
            var main = new Panel { Dock = DockStyle.Fill, BackColor = TelrevioTheme.BgWarm };
            main.Controls.Add(_canvas);
            main.Controls.Add(_cashStrip);
            main.Controls.Add(_terminalStrip);
            main.Controls.Add(_hintsBar);
            main.Controls.Add(_contextBar);
            main.Controls.Add(_offlineBanner);
            Controls.Add(main);
            Controls.Add(_sidebar);
            WireCash();
            WireStatus();
            WireSession();
            WireKeyboard();
            WireTables();
            WireQueues();
        }

        /// <summary>Aviso de una acción fallida, con el texto del servidor cuando lo hay.</summary>
        private void ShowActionError(string title, Exception ex)
        {
            var api = ex as ApiException;
            MessageBox.Show(this, api != null ? api.ToUserMessage() : ex.Message, title,
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        /// <summary>Arranca la primera carga; termina con InitialLoadCompleted o InitialLoadFailed.</summary>
        public void BeginInitialLoad()
        {
            ReloadData();
        }

        /// <summary>Pone la ventana transparente y la hace aparecer al mostrarse.</summary>
        public void RequestStartupFadeIn()
        {
            SalonStartupTransition.FadeIn(this, null);
        }

        /// <summary>
        /// Recarga mesas, cuentas abiertas, menú, caja y pedidos (desktop-bootstrap) en un hilo de
        /// fondo y los vuelca en los controles al volver. Un pedido mientras otra carga corre se
        /// junta en una sola recarga más.
        /// </summary>
        private void ReloadData()
        {
            if (_loadWorker != null)
            {
                _reloadPending = true;
                return;
            }

            _loadWorker = new BackgroundWorker();
            _loadWorker.DoWork += (s, e) => e.Result = FetchData();
            _loadWorker.RunWorkerCompleted += OnDataLoaded;
            _loadWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Corre en el hilo de fondo. El bootstrap del servidor local no trae pedidos: salen de la
        /// lista de pedidos, y si ésta falla (nube caída) las colas quedan vacías sin frenar el salón.
        /// Un 401 (la nube rechaza el token) sí corta la carga: la sesión expiró.
        /// </summary>
        private DesktopBootstrapData FetchData()
        {
            var data = FetchBootstrapOrCache();
            // Sin servidor, el caché ya es todo lo que hay.
            if (_loadedFromCache)
                return data;
            RefreshFiscalConfig();
            if (string.IsNullOrEmpty(_restaurantName))
            {
                try
                {
                    _restaurantName = new RestaurantsApi(_client, _auth.RestaurantId).GetRestaurant().Name;
                }
                catch (ApiException ex) when (ex.StatusCode != 401)
                {
                }
            }
            if (data.Orders == null || data.Orders.Count == 0)
            {
                try
                {
                    data.Orders = _ordersApi.ListOrders(120);
                }
                catch (ApiException ex) when (ex.StatusCode != 401)
                {
                }
            }

            return data;
        }

        private void OnDataLoaded(object sender, RunWorkerCompletedEventArgs e)
        {
            _loadWorker.Dispose();
            _loadWorker = null;
            if (IsDisposed)
                return;

            if (e.Error != null)
            {
                _reloadPending = false;
                OnLoadFailed(e.Error);
                return;
            }

            // Una recarga pedida durante esta lectura la vuelve vieja (p. ej. una mesa recién
            // abierta): se descarta y se lee de nuevo.
            if (_reloadPending && _initialLoadDone)
            {
                _reloadPending = false;
                ReloadData();
                return;
            }

            ApplyData((DesktopBootstrapData)e.Result ?? new DesktopBootstrapData());
            if (!_initialLoadDone)
            {
                _initialLoadDone = true;
                InitialLoadCompleted?.Invoke(this, EventArgs.Empty);
            }

            if (_reloadPending && !IsDisposed)
            {
                _reloadPending = false;
                ReloadData();
            }
        }

        private void OnLoadFailed(Exception error)
        {
            if (!_initialLoadDone)
            {
                InitialLoadFailed?.Invoke(this, new StartupLoadFailedEventArgs(error));
                return;
            }

            var api = error as ApiException;
            if (api != null && api.StatusCode == 401)
            {
                SessionExpired = true;
                Close();
                return;
            }

            _sidebar.SetStatus(
                "No se pudo actualizar: " + (api != null ? api.ToUserMessage() : error.Message),
                TelrevioTheme.Error);
        }

        private void ApplyData(DesktopBootstrapData data)
        {
            _data = data;
            var areas = data.Areas ?? new List<TableAreaInfo>();
            var sessions = data.Sessions ?? new List<TableSessionInfo>();
            var orders = data.Orders ?? new List<SalonOrderInfo>();

            _sessionsByTable = new Dictionary<string, TableSessionInfo>(StringComparer.OrdinalIgnoreCase);
            foreach (var s in sessions)
            {
                if (!string.IsNullOrEmpty(s.TableId) && !_sessionsByTable.ContainsKey(s.TableId))
                    _sessionsByTable[s.TableId] = s;
            }

            // El snapshot offline se reemplaza antes de refrescar la cuenta en pantalla, que así
            // vuelve a quedar en caché si se relee.
            if (!_loadedFromCache)
                _offline.ReplaceSnapshotFromLive(areas, data.Menu, sessions, data.CashRegister);

            // La cuenta en pantalla se refresca; si ya no está abierta, se limpia.
            if (_workspace.HasSession)
            {
                var current = sessions.FirstOrDefault(s =>
                    string.Equals(s.Id, _workspace.SessionId, StringComparison.OrdinalIgnoreCase));
                if (current != null)
                    _workspace.RefreshSessionDetail(true, current);
                else
                {
                    _selectedTableId = null;
                    _workspace.Clear();
                }
            }

            _floor.SetData(areas, _sessionsByTable, _selectedTableId);
            _workspace.SetSharedMenu(data.Menu);
            _workspace.SetRestaurantName(_restaurantName);
            _cashStrip.SetSession(data.CashRegister);
            _deliveryQueue.SetOrders(SalonQueueHelper.FilterDeliveryOrders(orders));
            _counterQueue.SetOrders(SalonQueueHelper.MergeCounterOrders(orders, sessions, null));
            _sidebar.SetFocusCounts(
                _sessionsByTable.Count,
                areas.Sum(a => a.Tables != null ? a.Tables.Count : 0),
                _deliveryQueue.Count,
                _counterQueue.Count);
            UpdateContextBar();
        }

        /// <summary>Mesa ocupada: su cuenta se carga en el widget Cuenta; la libre se abre (OpenTable).</summary>
        private void OnTableSelected(TableInfo table)
        {
            TableSessionInfo session;
            if (table == null)
                return;
            if (!_sessionsByTable.TryGetValue(table.Id ?? string.Empty, out session))
            {
                OpenTable(table);
                return;
            }

            _selectedTableId = table.Id;
            _workspace.LoadSession(session.Id);
            _floor.SetData(_data.Areas, _sessionsByTable, _selectedTableId);
        }

        private void UpdateContextBar()
        {
            var areas = _data.Areas ?? new List<TableAreaInfo>();
            int total = areas.Sum(a => a.Tables != null ? a.Tables.Count : 0);
            var cash = _data.CashRegister;
            var snapshot = new SalonContextSnapshot
            {
                OpenSessions = _sessionsByTable.Count,
                TotalTables = total,
                FreeTables = Math.Max(0, total - _sessionsByTable.Count),
                ActiveRevenue = _sessionsByTable.Values.Sum(s => s.Total),
                CashRegisterOpen = cash != null && cash.IsOpen,
                CashRegisterExpected = cash != null ? cash.ExpectedCash : 0
            };
            var detail = _workspace.CurrentDetail;
            _contextBar.SetSalonSessionContext(
                _workspace.WorkflowStep,
                detail != null ? _workspace.GetCuentaColumnSubtitle() : string.Empty,
                SalonWorkflowHelper.ResolveNextActionHint(detail),
                SalonWorkflowHelper.ResolveHintTone(detail),
                snapshot);
        }
    }
}
