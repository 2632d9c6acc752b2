// The desktop's start as LoginForm and SalonStartupLoadingForm join it: login through the real
// client to TaldeNex (TaldeNexFixture: TaldeNex + cloud stand-in on free ports), then SalonForm's
// initial load, and a click on a busy table.
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Telrevio.Salon.Core.Models;
using WelveNor.Forms;
using WelveNor.Ui;
using Xunit;

public class WelveNorStartTests : IClassFixture<TaldeNexFixture>
{
    private readonly TaldeNexFixture _f;

    public WelveNorStartTests(TaldeNexFixture f)
    {
        _f = f;
    }

    [Fact]
    public void Login_then_initial_load_fills_floor_and_queues_and_a_busy_table_opens_its_account()
    {
        // The seeded areas and the seeded open account of table 4 reach TaldeNex with its first pull.
        SalonRun.Bootstrap(_f, j => j.Contains("\"tableId\":\"t-s4\""));
        var auth = SalonRun.Auth(_f.BaseUrl);

        var previous = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        try
        {
            using (var salon = new SalonForm(auth))
            {
                var completed = false;
                StartupLoadFailedEventArgs failed = null;
                salon.InitialLoadCompleted += (s, e) => completed = true;
                salon.InitialLoadFailed += (s, e) => failed = e;
                salon.BeginInitialLoad();
                SalonRun.Pump(() => completed || failed != null);
                Assert.Null(failed);
                Assert.True(completed);

                var zones = SalonRun.Find<ComboBox>(SalonRun.Find<SalonTablesFloorPanel>(salon).Single()).First().Items.Cast<TableAreaInfo>().ToList();
                Assert.Equal(6, zones.Single(a => a.Name == "Salón").Tables.Count);
                Assert.Equal(3, zones.Single(a => a.Name == "Patio").Tables.Count);
                // Domicilio holds the two seeded delivery orders (read from the cloud through
                // TaldeNex); Mostrador lists the open account of table 4 by its number.
                var queues = SalonRun.Find<SalonOrdersQueuePanelControl>(salon).ToList();
                Assert.Equal(2, queues[0].Count);
                Assert.True(queues[1].SelectByNumber("4"));

                var tile = SalonRun.Find<TableTileControl>(salon).First(t => ((TableInfo)t.Tag).Number == "4");
                SalonRun.Click(tile);
                var account = SalonRun.Find<SalonFloatingWidget>(salon).Single(w => w.Key == "session");
                Assert.StartsWith("Mesa 4", account.Header.Subtitle);
            }
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(previous);
        }
    }
}
