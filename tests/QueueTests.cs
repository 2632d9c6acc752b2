// Domicilio / Mostrador queues as the main window joins them (SalonForm.Queues.cs): focus mode,
// queue contents, the queue actions' Core calls and the phone delivery order typed at the keyboard.
// Runs against TaldeNex + the cloud stand-in (TaldeNexFixture).
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Telrevio.Salon.Core.Api;
using Telrevio.Salon.Core.Models;
using Telrevio.Salon.Print;
using WelveNor.Forms;
using WelveNor.Ui;
using Xunit;

public class QueueTests : IClassFixture<TaldeNexFixture>
{
    private const string Rid = TaldeNexFixture.Rid;
    private readonly TaldeNexFixture _f;

    public QueueTests(TaldeNexFixture f)
    {
        _f = f;
        SalonRun.Bootstrap(_f, j => j.Contains("\"tableId\":\"t-s4\""));
    }

    [Fact]
    public void Modes_follow_and_a_table_opened_here_shows_once_in_Mostrador_and_loads_its_account()
    {
        // Table 2 opened at TaldeNex (local id); its kitchen order comes back from the cloud.
        var floor = new FloorApi(_f.Client(), Rid);
        var session = floor.OpenSession("t-s2", 2, "Diego");
        floor.AddItems(session.Id, "d-empanada", 1, true);
        LocalSyncStatusInfo status;
        LocalSyncApi.TryPushNow(_f.Client(), out status);
        TaldeNexFixture.Until(() => new OrdersApi(_f.Client(), Rid).ListOrders(120),
            list => list.Any(o => o.TableNumber == "2"));

        SalonRun.With(_f.BaseUrl, salon =>
        {
            var queues = SalonRun.Find<SalonOrdersQueuePanelControl>(salon).ToList();
            SalonRun.Find<SalonOperationWidgetControl>(salon).Single().Mode = SalonOperationMode.Counter;
            Assert.Equal(SalonOperationMode.Counter, SalonRun.Find<SalonKeyboardHintsBarControl>(salon).Single().Mode);
            Assert.True(queues[1].Active);
            Assert.False(queues[0].Active);

            // Counter order 1002 and the accounts of tables 4 and 2: table 2's kitchen order is
            // not a row of its own.
            Assert.Equal(3, queues[1].Count);
            Assert.True(queues[1].SelectByNumber("2"));
            Assert.StartsWith("Mesa 2", SalonRun.Find<SalonFloatingWidget>(salon).Single(w => w.Key == "session").Header.Subtitle);
        });
    }

    [Fact]
    public void Queue_actions_change_the_order_assign_a_driver_print_the_slip_and_cancel()
    {
        var client = _f.Client();
        var floor = new FloorApi(client, Rid);
        var orders = new OrdersApi(client, Rid);
        var delivery = new DeliveryApi(client, Rid);
        string id = NewPhoneOrder(floor, "Alsina 100");

        // F3
        Assert.Equal("READY", orders.UpdateStatus(id, "READY").Status);

        // F7: the order's slip to a TCP printer.
        var order = orders.ListOrders(120).Single(o => o.Id == id);
        using (var sink = new Sink())
        {
            var config = sink.Config;
            PrintDispatcher.Send(config, FloorPrintTemplates.BuildComanda(FloorPrintTemplates.FromOrder(order, null), config.PaperWidth), true);
            var text = sink.Next();
            Assert.Contains("DOMICILIO", text);
            Assert.Contains("Alsina 100", text);
        }

        // F2: a quick-added driver takes it, the unpaid order is charged on dispatch.
        var driver = delivery.CreateDriver("Nico Repartidor", "1140001234");
        Assert.Equal("ON_THE_WAY", orders.DispatchDeliveryFromSalon(id, driver.Id, "cash").Status);
        Assert.Equal("PAID", orders.ListOrders(120).Single(o => o.Id == id).PaymentStatus);
        Assert.False(delivery.ListDrivers(true).Single(d => d.Id == driver.Id).IsAvailable);

        // F11
        string other = NewPhoneOrder(floor, "Alsina 200");
        floor.CancelSalonDeliveryOrder(other);
        Assert.Equal("CANCELLED", orders.ListOrders(120).Single(o => o.Id == other).Status);
    }

    [Fact]
    public void A_phone_order_typed_in_Domicilio_is_created_with_its_zone_and_takes_dishes()
    {
        SalonRun.With(_f.BaseUrl, salon =>
        {
            var handle = typeof(SalonForm).GetMethod("HandleQueueKey", BindingFlags.Instance | BindingFlags.NonPublic);
            Action<Keys> key = k => Assert.True((bool)handle.Invoke(salon, new object[] { k }));
            var queues = SalonRun.Find<SalonOrdersQueuePanelControl>(salon).ToList();
            int before = queues[0].Count;
            SalonRun.Find<SalonOperationWidgetControl>(salon).Single().Mode = SalonOperationMode.Delivery;

            // * + Enter, address (zone found by the quote), phone, name, payment 3.
            key(Keys.Enter);
            SalonRun.Type(salon, "Av. Belgrano 990");
            key(Keys.Enter);
            SalonRun.Type(salon, "1155550404");
            key(Keys.Enter);
            // Typed characters of any layout: ñ and accents are kept.
            SalonRun.Type(salon, "Ana Núñez");
            key(Keys.Enter);
            SalonRun.Type(salon, "3");
            SalonRun.Pump(() => queues[0].Count == before + 1);
            Assert.Equal("Pedido domicilio salón", SalonRun.Find<SalonFloatingWidget>(salon).Single(w => w.Key == "session").Header.Subtitle);

            // A dish tile of the menu adds the dish and sends it to the kitchen.
            var tile = SalonRun.Find<TelrevioDishTile>(salon).First(t => ((MenuDishInfo)t.Tag).Name == "Agua sin gas");
            SalonRun.Click(tile);
            var order = new OrdersApi(_f.Client(), Rid).ListOrders(120).Single(o => o.CustomerName == "Ana Núñez");
            Assert.Equal("Av. Belgrano 990", order.DeliveryAddress);
            Assert.Equal(1500m, order.DeliveryFee);
            Assert.Single(order.Items);
            Assert.Equal("PREPARING", order.Status);
            Assert.Equal(order.Id, queues[0].SelectedOrder.Id);
        });
    }

    private static string NewPhoneOrder(FloorApi floor, string address)
    {
        var root = JsonHelper.ParseObject(floor.CreateSalonDeliveryOrder("1144440000", address, "Test", "cash", null));
        return JsonHelper.GetString(JsonHelper.GetObject(root, "order"), "id");
    }
}
