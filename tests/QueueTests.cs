// Domicilio / Mostrador queues as the main window joins them (SalonForm.Queues.cs): focus mode,
// queue contents, the queue actions on the selected row and the phone delivery order typed at the keyboard.
// Runs against TaldeNex + the cloud stand-in (TaldeNexFixture).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Telrevio.Salon.Core.Api;
using Telrevio.Salon.Core.Config;
using Telrevio.Salon.Core.Models;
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
        // The push sends table 2 to the cloud. Until then polls until the cloud returns its
        // kitchen order.
        LocalSyncApi.TryPushNow(_f.Client(), out status);
        TaldeNexFixture.Until(() => new OrdersApi(_f.Client(), Rid).ListOrders(120),
            list => list.Any(o => o.TableNumber == "2"));

        SalonRun.With(_f.BaseUrl, salon =>
        {
            var queues = SalonRun.Find<SalonOrdersQueuePanelControl>(salon).ToList();
            // Setting the mode on the operation widget must reach the hints bar and switch the
            // active queue. Index 0 is Domicilio and index 1 is Mostrador.
            SalonRun.Find<SalonOperationWidgetControl>(salon).Single().Mode = SalonOperationMode.Counter;
            Assert.Equal(SalonOperationMode.Counter, SalonRun.Find<SalonKeyboardHintsBarControl>(salon).Single().Mode);
            Assert.True(queues[1].Active);
            Assert.False(queues[0].Active);

            // Counter order 1002 and the accounts of tables 4 and 2: table 2's kitchen order is
            // not a row of its own.
            Assert.Equal(3, queues[1].Count);
            // Table 2's row is found by its table number.
            Assert.True(queues[1].SelectByNumber("2"));
            Assert.StartsWith("Mesa 2", SalonRun.Find<SalonFloatingWidget>(salon).Single(w => w.Key == "session").Header.Subtitle);
        });
    }

    [Fact]
    public void Queue_keys_mark_ready_print_the_slip_dispatch_cancel_and_deliver_the_selected_row()
    {
        var floor = new FloorApi(_f.Client(), Rid);
        var orders = new OrdersApi(_f.Client(), Rid);
        // Two orders are created so that one can be cancelled while the other goes through ready,
        // print and dispatch.
        string id = NewPhoneOrder(floor, "Alsina 100"), other = NewPhoneOrder(floor, "Alsina 200");
        Func<string, SalonOrderInfo> read = orderId => orders.ListOrders(120).Single(o => o.Id == orderId);
        SalonRun.With(_f.BaseUrl, salon =>
        {
            var queues = SalonRun.Find<SalonOrdersQueuePanelControl>(salon).ToList();
            Action<int, string, Keys> press = (queue, orderId, key) =>
            {
                queues[queue].SelectOrderById(orderId);
                // The selection is checked before the key is sent, so the key always acts on the
                // intended row.
                Assert.Equal(orderId, queues[queue].SelectedOrder?.Id);
                SalonRun.Key(salon, key);
            };
            SalonRun.Find<SalonOperationWidgetControl>(salon).Single().Mode = SalonOperationMode.Delivery;

            press(0, id, Keys.F3);
            // F3 marks the selected order READY.
            Assert.Equal("READY", read(id).Status);

            using (var sink = new Sink())
            {
                // The sink's config is saved, so F7 prints the delivery slip to the sink.
                DesktopSettingsStore.SavePrintConfig(sink.Config);
                press(0, id, Keys.F7);
                var text = sink.Next();
                Assert.Contains("DOMICILIO", text);
                Assert.Contains("Alsina 100", text);
            }

            // F2: a driver quick-added in the dialog takes it; the unpaid order is charged in cash.
            SalonRun.Answer<DeliveryDispatchDialog>(d =>
            {
                SalonRun.Field<TextBox>(d, "_quickName").Text = "Nico Repartidor";
                SalonRun.Field<TextBox>(d, "_quickPhone").Text = "1140001234";
                SalonRun.Field<TelrevioButton>(d, "_quickAddBtn").PerformClick();
                ((Button)d.AcceptButton).PerformClick();
            });
            press(0, id, Keys.F2);
            var dispatched = read(id);
            Assert.Equal(new[] { "ON_THE_WAY", "PAID" }, new[] { dispatched.Status, dispatched.PaymentStatus });

            // The cancel confirmation is answered Yes; without an answer, F11 would wait on the
            // message box.
            SalonRun.Answer<Form>(box => SalonRun.Find<Button>(box).Single(b => b.Text == "Yes").PerformClick(), SalonRun.IsMessageBox);
            // With a Domicilio row selected, F11 cancels that order.
            press(0, other, Keys.F11);
            Assert.Equal("CANCELLED", read(other).Status);

            // F2 in Mostrador delivers the paid counter order 1002.
            SalonRun.Find<SalonOperationWidgetControl>(salon).Single().Mode = SalonOperationMode.Counter;
            var counter = orders.ListOrders(120).Single(o => o.OrderNumber == "1002").Id;
            press(1, counter, Keys.F2);
            Assert.Equal("DELIVERED", read(counter).Status);
        });
    }

    [Fact]
    public void A_phone_order_typed_in_Domicilio_is_created_with_its_zone_and_takes_dishes()
    {
        SalonRun.With(_f.BaseUrl, salon =>
        {
            // HandleQueueKey is called directly and must return true for each key, showing that
            // the phone-order flow took it.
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
            // The payment choice completes the order, which adds exactly one row to the Domicilio
            // queue.
            SalonRun.Pump(() => queues[0].Count == before + 1);
            Assert.Equal("Pedido domicilio salón", SalonRun.Find<SalonFloatingWidget>(salon).Single(w => w.Key == "session").Header.Subtitle);

            // A dish tile of the menu adds the dish and sends it to the kitchen.
            var tile = SalonRun.Find<TelrevioDishTile>(salon).First(t => ((MenuDishInfo)t.Tag).Name == "Agua sin gas");
            SalonRun.Click(tile);
            var order = new OrdersApi(_f.Client(), Rid).ListOrders(120).Single(o => o.CustomerName == "Ana Núñez");
            Assert.Equal("Av. Belgrano 990", order.DeliveryAddress);
            // The 1500 fee comes from the zone matched by the address.
            Assert.Equal(1500m, order.DeliveryFee);
            Assert.Single(order.Items);
            // A dish added from a tile is sent to the kitchen at once, so the order is PREPARING.
            Assert.Equal("PREPARING", order.Status);
            Assert.Equal(order.Id, queues[0].SelectedOrder.Id);
        });
    }

    [Fact]
    public void A_cancelled_item_whose_box_is_clicked_in_the_account_is_not_among_the_items_to_charge()
    {
        using (var panel = new SalonSessionItemsPanel { Size = new Size(320, 400) })
        {
            panel.SetItems(new List<TableSessionItemInfo>
            {
                new TableSessionItemInfo { Id = "i-empanada", Name = "Empanada", Quantity = 1, Subtotal = 1800m, KitchenStatus = "SENT" },
                new TableSessionItemInfo { Id = "i-flan", Name = "Flan", Quantity = 1, Subtotal = 2500m, KitchenStatus = "CANCELLED" }
            });
            // Rows: "En cocina" header (26), Empanada (38), "Pagados / cerrados" header (26), Flan (38).
            var click = new MouseEventArgs(MouseButtons.Left, 1, 16, 26 + 38 + 26 + 19, 0);
            // OnMouseDown is protected, so it is invoked by reflection. y = 90 + 19 = 109 is the
            // middle of the Flan row.
            typeof(Control).GetMethod("OnMouseDown", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(panel, new object[] { click });
            // The Flan box was clicked, yet only the sent, unpaid Empanada is returned.
            Assert.Equal(new[] { "i-empanada" }, panel.GetCheckedUnpaidIds());
        }
    }

    private static string NewPhoneOrder(FloorApi floor, string address)
    {
        var root = JsonHelper.ParseObject(floor.CreateSalonDeliveryOrder("1144440000", address, "Test", "cash", null));
        // The new order's id sits under "order" in the response.
        return JsonHelper.GetString(JsonHelper.GetObject(root, "order"), "id");
    }
}
