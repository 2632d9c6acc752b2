// Print settings, offline mode and its queue, local sync status and the update check from the main
// window (TaldeNexFixture); a cuttable loopback cable in front of TaldeNex stands for stopping it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Telrevio.Salon.Core.Api;
using Telrevio.Salon.Core.Config;
using Telrevio.Salon.Core.Models;
using Telrevio.Salon.Core.Offline;
using Telrevio.Salon.Print;
using WelveNor.Forms;
using WelveNor.Ui;
using Xunit;

/// <summary>
/// xUnit builds a new instance for every test, so the constructor and Dispose below run around each
/// test, while the class fixture's TaldeNex is shared by all of them.
/// </summary>
public class StatusTests : IClassFixture<TaldeNexFixture>, IDisposable
{
    private readonly TaldeNexFixture _f;
    private readonly string _offline = Path.Combine(DesktopConfig.ConfigDirectory, "offline", TaldeNexFixture.Rid);
    /// <summary>
    /// A new GUID per instance keeps the aside folder unique, so moving the user's offline folder
    /// there cannot collide with a folder left by another test.
    /// </summary>
    private readonly string _aside = Path.Combine(DesktopConfig.ConfigDirectory, "offline", "tests-aside-" + Guid.NewGuid().ToString("N"));

    public StatusTests(TaldeNexFixture f)
    {
        _f = f;
        // Each test starts with no offline snapshot or queue for the restaurant; the user's own
        // are moved aside and put back afterwards.
        if (Directory.Exists(_offline)) Directory.Move(_offline, _aside);
        // Blocks until TaldeNex's bootstrap mentions table t-s6, so the window's first load in
        // each test already holds that table.
        SalonRun.Bootstrap(_f, j => j.Contains("t-s6"));
    }

    public void Dispose()
    {
        // Whatever the test left is deleted first, because moving the aside folder back onto an
        // existing folder would fail.
        if (Directory.Exists(_offline)) Directory.Delete(_offline, true);
        if (Directory.Exists(_aside)) Directory.Move(_aside, _offline);
    }

    [Fact]
    public void Print_settings_opened_for_the_workspace_keep_the_usb_names_save_tcp_and_the_test_page_reaches_the_sink()
    {
        // Port 0 lets the OS pick a free loopback port; this listener receives the test page the
        // way a TCP printer would.
        var sink = new TcpListener(IPAddress.Loopback, 0);
        sink.Start();
        var received = new MemoryStream();
        // Accepts exactly one connection and copies until the sender closes it, so received holds
        // one whole job; it runs as a background thread so a job that never comes does not keep
        // the test process alive.
        var reader = new Thread(() => { using (var c = sink.AcceptTcpClient()) c.GetStream().CopyTo(received); }) { IsBackground = true };
        reader.Start();
        SalonRun.With(_f.BaseUrl, salon =>
        {
            // Stored before the dialog opens so the dialog starts from these USB names and the 58
            // mm width; the asserts below check that switching to TCP keeps the names and that the
            // test page uses that width.
            DesktopSettingsStore.SavePrintConfig(new PrintConfig { PrinterName = "EPSON TM-T20", KitchenPrinterName = "Cocina", PaperWidth = 58 });
            string answer = null;
            // Registered before the opener runs, so its timer fires inside the dialog's modal
            // loop.
            SalonRun.Answer<PrintSettingsDialog>(d =>
            {
                SalonRun.Field<CheckBox>(d, "_enabled").Checked = true;
                // The saved mode asserted below is "tcp", which is what this index is expected to
                // pick.
                SalonRun.Field<ComboBox>(d, "_mode").SelectedIndex = 1;
                SalonRun.Field<TelrevioStyledInput>(d, "_host").Text = "127.0.0.1";
                SalonRun.Field<TelrevioNumberStepper>(d, "_port").Value = ((IPEndPoint)sink.LocalEndpoint).Port;
                // A nested answer catches the message box shown after the test print; its title
                // and first label become the failure message at reader.Join, and closing it lets
                // the click return.
                SalonRun.Answer<Form>(box => { answer = box.Text + ": " + SalonRun.Find<Label>(box).FirstOrDefault()?.Text; box.Close(); }, SalonRun.IsMessageBox);
                SalonRun.Find<TelrevioButton>(d).Single(b => b.Text == "Probar impresión").PerformClick();
                ((Button)d.AcceptButton).PerformClick();
            });
            // SalonPrintHelper calls this opener when printing is not configured yet.
            SalonRun.Field<Action>(SalonRun.Field<SalonSessionWorkspace>(salon, "_workspace"), "_openPrintSettings")();

            var saved = DesktopSettingsStore.LoadPrintConfig();
            Assert.Equal(new[] { "tcp", "127.0.0.1", "EPSON TM-T20", "Cocina" }, new[] { saved.PrinterMode, saved.PrinterHost, saved.PrinterName, saved.KitchenPrinterName });
            Assert.Equal("127.0.0.1", SalonRun.Field<PrintConfig>(SalonRun.Field<SalonSessionWorkspace>(salon, "_workspace"), "_printConfig").PrinterHost);
            // Waits up to 5 s for the sink to finish reading; if nothing arrived, the recorded
            // message box text says why.
            Assert.True(reader.Join(5000), answer);
            // An exact byte comparison with the 58 mm test page also proves the dialog kept the
            // stored paper width.
            Assert.Equal(PrintDispatcher.BuildTestPage(58), received.ToArray());
        });
        sink.Stop();
    }

    [Fact]
    public void Without_taldenex_the_banner_shows_the_cache_feeds_the_floor_and_the_queue_syncs_when_it_is_back()
    {
        // The window talks to TaldeNex only through the cable, so Cut takes the server away from
        // it without stopping TaldeNex.
        using (var cable = new Cable(_f.BaseUrl))
            SalonRun.With(cable.Url, salon =>
            {
                var offline = SalonRun.Field<SalonOfflineCoordinator>(salon, "_offline");
                cable.Cut();
                offline.RecheckConnectivity();  // what the window's connectivity timer does
                // A banner height above zero is the visible sign that the window switched to
                // offline mode.
                SalonRun.Pump(() => SalonRun.Field<SalonOfflineBanner>(salon, "_offlineBanner").Height > 0);
                Assert.StartsWith("Sin conexión", SalonRun.Field<string>(SalonRun.Field<SalonSidebarNav>(salon, "_sidebar"), "_connectivityHint"));

                // With TaldeNex cut, the areas come from the offline snapshot that the window's
                // first load left behind.
                var table = offline.GetAreas().SelectMany(a => a.Tables).Single(t => t.Id == "t-s6");
                offline.OpenSession(table, 2, "Lucía");
                var byTable = new Func<Dictionary<string, TableSessionInfo>>(() => SalonRun.Field<Dictionary<string, TableSessionInfo>>(salon, "_sessionsByTable"));
                // The reload runs while offline; the pump waits for the session map to pick up the
                // session opened offline.
                SalonRun.Call(salon, "ReloadData");
                SalonRun.Pump(() => byTable().ContainsKey("t-s6"));
                Assert.True(byTable().ContainsKey("t-s6"));

                // Up lets new connections through again, and the recheck makes the coordinator see
                // the server as reachable.
                cable.Up = true;
                offline.RecheckConnectivity();
                // The -1 values stay only if the queue dialog never appears, which makes that
                // failure visible in the assert.
                int before = -1, after = -1;
                SalonRun.Answer<SalonOfflineQueueDialog>(d =>
                {
                    var list = SalonRun.Field<ListView>(d, "_list");
                    before = list.Items.Count;
                    // Closes the message box that the sync shows, so the click on the sync button
                    // can return.
                    SalonRun.Answer<Form>(box => box.Close(), SalonRun.IsMessageBox);
                    SalonRun.Find<TelrevioButton>(d).Single(b => b.Text == "Sincronizar ahora").PerformClick();
                    after = list.Items.Count;
                    d.Close();
                });
                // Raised as a click on the connectivity hint would raise it; with a queued entry
                // the test expects the queue dialog, not the sync status.
                SalonRun.Raise(SalonRun.Field<SalonSidebarNav>(salon, "_sidebar"), "OfflineQueueRequested");

                Assert.Equal(new[] { 1, 0 }, new[] { before, after });
                // Checked through the fixture's own client, which does not pass through the cable,
                // to show the queued open reached TaldeNex.
                Assert.Contains(new FloorApi(_f.Client(), TaldeNexFixture.Rid).ListActiveSessions(), s => s.TableId == "t-s6");
            });
    }

    [Fact]
    public void An_account_loaded_before_a_live_reload_still_takes_a_dish_once_taldenex_is_gone()
    {
        using (var cable = new Cable(_f.BaseUrl))
            SalonRun.With(cable.Url, salon =>
            {
                var offline = SalonRun.Field<SalonOfflineCoordinator>(salon, "_offline");
                var table = offline.GetAreas().SelectMany(a => a.Tables).Single(t => t.Id == "t-p21");
                var session = offline.OpenSession(table, 2, "Lucía");
                var dish = offline.GetMenu().SelectMany(c => c.Dishes).First();
                offline.AddItems(session.Id, dish, 1, true, null);
                // The account is loaded into the workspace before the live reload, which is the
                // case this test covers.
                SalonRun.Workspace(salon).LoadSession(session.Id);
                SalonRun.Call(salon, "ReloadData");
                // A null load worker means the live reload has finished, so the cut below happens
                // after it.
                SalonRun.Pump(() => SalonRun.Field<System.ComponentModel.BackgroundWorker>(salon, "_loadWorker") == null);

                cable.Cut();
                offline.RecheckConnectivity();
                // The second dish is taken offline; the account then has two rows, and only this
                // offline add is queued, so PendingCount is 1.
                Assert.Equal(2, offline.AddItems(session.Id, dish, 1, false, null).Items.Count);
                Assert.Equal(1, offline.PendingCount);
            });
    }

    [Fact]
    public void Sync_defers_on_a_network_error_and_maps_offline_item_ids_for_a_later_kitchen_send()
    {
        using (var cable = new Cable(_f.BaseUrl))
        {
            var client = new TelrevioApiClient(cable.Url);
            client.SetAccessToken(_f.Login.AccessToken);
            var floor = new FloorApi(client, TaldeNexFixture.Rid);
            var tables = new TablesApi(client, TaldeNexFixture.Rid);
            var menu = new MenuApi(client, TaldeNexFixture.Rid);
            // The coordinator is built without a window, on a client that goes through the cable.
            var offline = new SalonOfflineCoordinator(TaldeNexFixture.Rid, client, floor, tables, menu);
            var areas = tables.ListAreasWithTables();
            var dish = menu.ListCategories().SelectMany(c => c.Dishes).First();
            // Seeds the offline snapshot from live data so the offline calls below have tables and
            // a menu to work with.
            offline.ReplaceSnapshotFromLive(areas, null, null, null);

            // Cut before any recheck: the coordinator still takes the server for reachable.
            cable.Cut();
            var table = areas.SelectMany(a => a.Tables).Single(t => t.Id == "t-s2");
            var session = offline.OpenSession(table, 2, "Diego");
            var item = offline.AddItems(session.Id, dish, 1, false, null).Items.Single();
            offline.SendToKitchen(session.Id, new List<string> { item.Id });

            // The queue holds three entries (open, add, kitchen send); the expected counts are 0
            // failed, 1 deferred and 3 still pending, so the network error defers the sync instead
            // of dropping entries.
            var cut = offline.SyncNow();
            Assert.Equal(new[] { 0, 1, 3 }, new[] { cut.Failed, cut.Deferred, offline.PendingCount });

            cable.Up = true;
            Assert.Equal(3, offline.SyncNow().Processed);
            var live = new FloorApi(_f.Client(), TaldeNexFixture.Rid);
            var opened = live.ListActiveSessions().Single(s => s.TableId == "t-s2");
            // SENT on the server's item shows the kitchen send, which named the offline item id,
            // was mapped to the real item during sync.
            Assert.Equal("SENT", live.GetSession(opened.Id).Items.Single().KitchenStatus);
        }
    }

    [Fact]
    public void Online_the_connectivity_hint_opens_the_local_sync_status_of_taldenex()
    {
        SalonRun.With(_f.BaseUrl, salon =>
        {
            // Zero pending is the precondition for the hint to open the sync status and not the
            // queue.
            Assert.Equal(0, SalonRun.Field<SalonOfflineCoordinator>(salon, "_offline").PendingCount);
            string shown = null;
            SalonRun.Answer<LocalSyncStatusDialog>(d =>
            {
                shown = SalonRun.Field<Label>(d, "_status").Text;
                d.Close();
            });
            SalonRun.Raise(SalonRun.Field<SalonSidebarNav>(salon, "_sidebar"), "OfflineQueueRequested");

            LocalSyncStatusInfo status;
            Assert.True(LocalSyncApi.TryFetch(_f.Client(), out status));
            // The expected text follows TaldeNex's own outbox count, read straight from TaldeNex.
            Assert.Contains(status.PendingOutbox == 0 ? "Todo sincronizado" : status.PendingOutbox + " pendiente", shown);
        });
    }

    [Fact]
    public void A_user_with_a_blank_name_gets_the_main_window_with_the_Usuario_sidebar()
    {
        var auth = SalonRun.Auth(_f.BaseUrl);
        auth.UserName = "   ";
        // The window is only constructed, never loaded or shown; the sidebar fallback is expected
        // at that point.
        using (var salon = new SalonForm(auth))
        {
            var sidebar = SalonRun.Field<SalonSidebarNav>(salon, "_sidebar");
            Assert.Equal("Usuario", SalonRun.Field<string>(sidebar, "_userName"));
            Assert.Equal("U", SalonRun.Field<string>(sidebar, "_avatarInitial"));
        }
    }

    [Fact]
    public void A_newer_release_shows_the_prompt_whose_no_is_remembered_and_the_sidebar_update_line()
    {
        SalonRun.With(_f.BaseUrl, salon =>
        {
            // Clears the dismissal that With stored, so the update check shows its prompt again.
            DesktopSettingsStore.SaveDismissedUpdateVersion(null);
            SalonRun.Answer<Form>(box => SalonRun.Find<Button>(box).Single(b => b.Text == "No").PerformClick(), SalonRun.IsMessageBox);
            SalonRun.Call(salon, "BeginUpdateCheck");
            var sidebar = SalonRun.Field<SalonSidebarNav>(salon, "_sidebar");
            // Waits until answering "No" has stored 1.2.0 as the dismissed version.
            SalonRun.Pump(() => DesktopSettingsStore.LoadDismissedUpdateVersion() == "1.2.0");

            Assert.Equal("1.2.0", DesktopSettingsStore.LoadDismissedUpdateVersion());
            Assert.Equal("Actualizar v1.2.0", SalonRun.Field<string>(sidebar, "_updateHint"));
            Assert.EndsWith("/api/uploads/TelrevioSalonSetup-1.2.0.exe", SalonRun.Field<string>(salon, "_updateInstallerUrl"));
        });
    }
}

/// <summary>A loopback port in front of TaldeNex; Cut drops every connection, as stopping it would.</summary>
internal sealed class Cable : IDisposable
{
    private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
    /// <summary>
    /// Holds both ends of every piped connection so Cut can close them; it is locked because the
    /// accept thread adds to it while the test thread cuts.
    /// </summary>
    private readonly List<TcpClient> _open = new List<TcpClient>();
    /// <summary>
    /// Volatile because the accept thread reads it while the test thread writes it.
    /// </summary>
    public volatile bool Up = true;

    public Cable(string target)
    {
        _listener.Start();
        // Only the port is taken from the target; the outbound side always connects to 127.0.0.1.
        var port = new Uri(target).Port;
        new Thread(() =>
        {
            try
            {
                while (true)
                {
                    var inbound = _listener.AcceptTcpClient();
                    // While cut, a new connection is accepted and closed at once, so clients fail
                    // quickly instead of waiting on a timeout.
                    if (!Up) { inbound.Close(); continue; }
                    var outbound = new TcpClient("127.0.0.1", port);
                    lock (_open) _open.AddRange(new[] { inbound, outbound });
                    // Two pipe threads per connection, one for each direction.
                    Pipe(inbound, outbound);
                    Pipe(outbound, inbound);
                }
            }
            // Stop ends the loop; under Mono the pending accept then throws InvalidOperationException.
            catch (Exception) { }
        }) { IsBackground = true }.Start();
    }

    public string Url => "http://127.0.0.1:" + ((IPEndPoint)_listener.LocalEndpoint).Port;

    public void Cut()
    {
        Up = false;
        // Closing the clients ends the pipes' CopyTo calls, which then close the other ends.
        lock (_open) { _open.ForEach(c => c.Close()); _open.Clear(); }
    }

    private static void Pipe(TcpClient from, TcpClient to) => new Thread(() =>
    {
        // When one direction ends or errors, closing both clients also stops the opposite pipe.
        try { from.GetStream().CopyTo(to.GetStream()); } catch (Exception) { }
        from.Close();
        to.Close();
    }) { IsBackground = true }.Start();

    public void Dispose()
    {
        // Cut first closes the live connections; Stop then ends the accept loop through the
        // exception caught above.
        Cut();
        _listener.Stop();
    }
}
