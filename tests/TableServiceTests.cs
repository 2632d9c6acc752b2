// Table service from the main window (TaldeNexFixture: TaldeNex + cloud stand-in on free ports):
// the window's own key handling opens the real dialogs, which a timer answers (SalonRun, in
// SalonRun.cs); comandas go to a raw TCP sink standing in for the thermal printer.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Telrevio.Salon.Core.Api;
using Telrevio.Salon.Core.Models;
using Telrevio.Salon.Core.Session;
using WelveNor.Forms;
using WelveNor.Ui;
using Xunit;

public class TableServiceTests : IClassFixture<TaldeNexFixture>
{
    private readonly TaldeNexFixture _f;

    public TableServiceTests(TaldeNexFixture f)
    {
        _f = f;
        // Tables and menu (d-flan is in the last category) reach TaldeNex with its first pull.
        SalonRun.Bootstrap(_f, j => j.Contains("t-p22") && j.Contains("d-flan"));
    }

    [Fact]
    public void A_typed_free_table_opens_with_guests_waiter_and_an_empty_account_and_a_cancelled_dialog_opens_nothing()
    {
        SalonRun.With(_f.BaseUrl, salon =>
        {
            SalonRun.Answer<OpenSessionDialog>(d => ((Button)d.CancelButton).PerformClick());
            SalonRun.Call(salon, "OpenOrSelectTableByNumber", "20");
            Assert.False(SalonRun.Workspace(salon).HasSession);

            var detail = Open(salon, "20").CurrentDetail;
            Assert.Equal("20", detail.TableNumber);
            Assert.Equal(2, detail.GuestCount);
            Assert.Equal("Lucía Gómez", detail.WaiterName);
            Assert.Contains(new FloorApi(_f.Client(), TaldeNexFixture.Rid).ListActiveSessions(), s => s.Id == detail.Id);

            // Table 4 (seeded with items) loaded, then free table 3 opened: none of 4's rows stay.
            SalonRun.Call(salon, "OpenOrSelectTableByNumber", "4");
            Assert.NotEmpty(SalonRun.Workspace(salon).CurrentDetail.Items);
            var items = SalonRun.Field<SalonSessionItemsPanel>(Open(salon, "3"), "_itemsPanel");
            Assert.Empty(SalonRun.Field<System.Collections.IList>(items, "_rows"));
        });
    }

    [Fact]
    public void Menu_keys_add_the_focused_dish_and_the_modifier_choice_reaches_the_item()
    {
        SalonRun.With(_f.BaseUrl, salon =>
        {
            var ws = Open(salon, "21");
            // "]" Entradas (Empanada, Provoleta), → Provoleta, PgUp quantity 2, "+" to the bill only.
            Press(salon, Keys.OemCloseBrackets, Keys.Right,
                Keys.PageUp, Keys.Add);
            var provoleta = ws.CurrentDetail.Items.Single();
            Assert.Equal(new object[] { "Provoleta", 2, "PENDING" }, new object[] { provoleta.Name, provoleta.Quantity, provoleta.KitchenStatus });

            string shown = null;
            SalonRun.Answer<DishModifierDialog>(d =>
            {
                var lists = SalonRun.Field<IList<CheckedListBox>>(d, "_groupLists");
                shown = lists[1].GetItemText(lists[1].Items[2]);
                lists[0].SetItemChecked(1, false); // Punto: A punto → Jugoso
                lists[0].SetItemChecked(0, true);
                lists[1].SetItemChecked(0, false); // Guarnición: Papas fritas → Ensalada mixta
                lists[1].SetItemChecked(2, true);
                ((Button)d.AcceptButton).PerformClick();
            });
            // "[" back to Todos, "bife" searched, PgDn quantity 1, Enter adds and sends.
            Press(salon, Keys.OemOpenBrackets);
            SalonRun.Type(salon, "bife");
            Press(salon, Keys.PageDown, Keys.Enter);

            Assert.Equal("Ensalada mixta  +" + MoneyFormat.Pesos(800), shown);
            var bife = ws.CurrentDetail.Items.Single(i => i.Name == "Bife de chorizo");
            Assert.Equal(new object[] { 1, 15300m, "SENT" }, new object[] { bife.Quantity, bife.Subtotal, bife.KitchenStatus });
            var json = _f.Client().Get("/api/restaurants/r-centro/floor/sessions/" + ws.SessionId);
            Assert.Contains("mo-jugoso", json);
            Assert.Contains("mo-ensalada", json);
        });
    }

    [Fact]
    public void F4_sends_and_prints_only_this_round_F7_reprints_and_the_selected_send_reaches_the_cloud()
    {
        SalonRun.With(_f.BaseUrl, salon =>
        {
            var ws = Open(salon, "22");
            using (var sink = new Sink())
            {
                ws.ConfigurePrinting(sink.Config, "Bodegón");
                // Enter sends Agua (first of Todos) at once; → → Empanada goes to the bill with "+".
                Press(salon, Keys.Enter, Keys.Right, Keys.Right, Keys.Add);
                Press(salon, Keys.F4);
                var comanda = sink.Next();
                Assert.Contains("Mesa", comanda);
                Assert.Contains("1x Empanada de carne", comanda);
                Assert.DoesNotContain("Agua", comanda);
                Assert.All(ws.CurrentDetail.Items, i => Assert.Equal("SENT", i.KitchenStatus));

                Press(salon, Keys.F7);
                var reprint = sink.Next();
                Assert.Contains("1x Agua sin gas", reprint);
                Assert.Contains("1x Empanada de carne", reprint);
            }

            // The send named the checked (local) item ids; TaldeNex maps them to the cloud's.
            var cloudId = TaldeNexFixture.Until(() => TaldeNexFixture.Sql("SELECT cloud_id FROM sync_id_map WHERE local_id=@p", ws.SessionId) as string, c => c != null);
            var cloudItems = TaldeNexFixture.Until(() =>
            {
                _f.Client().PostJson("/api/local/sync/push", "{}", true);
                return new FloorApi(_f.CloudClient(), TaldeNexFixture.Rid).GetSession(cloudId).Items;
            }, l => l.Count == 2 && l.All(i => i.KitchenStatus == "SENT"));
            Assert.All(cloudItems, i => Assert.Equal("SENT", i.KitchenStatus));
        });
    }

    [Fact]
    public void F3_frees_the_table_and_the_floor_shows_it_cleaning()
    {
        SalonRun.With(_f.BaseUrl, salon =>
        {
            Open(salon, "6");
            SalonRun.Answer<VoidSessionDialog>(d => SalonRun.Find<TelrevioButton>(d).Single(b => b.Text == "Liberar mesa").PerformClick());
            Press(salon, Keys.F3);

            Assert.False(SalonRun.Workspace(salon).HasSession);
            SalonRun.Pump(() => TableStatus(salon) == "CLEANING");
            Assert.Equal("CLEANING", TableStatus(salon));
            Assert.False(SalonRun.Field<Dictionary<string, TableSessionInfo>>(salon, "_sessionsByTable").ContainsKey("t-s6"));
        });
    }

    [Fact]
    public void A_tap_on_the_account_header_shows_account_and_menu_in_the_modal_and_Esc_gives_them_back()
    {
        SalonRun.With(_f.BaseUrl, salon =>
        {
            var ws = Open(salon, "1");
            var widget = SalonRun.Find<SalonFloatingWidget>(salon).Single(w => w.Key == "session");
            var host = SalonRun.Field<Panel>(salon, "_sessionHost");
            SalonRun.Call(widget, "RaiseHeaderClicked");
            var modal = Application.OpenForms.OfType<SalonSessionModalForm>().Single(m => m.Visible);
            Assert.Same(modal, host.FindForm());

            // Keys in the modal take the window's path: "+" adds the focused dish (Agua).
            SalonRun.Call(modal, "OnKeyDown", new KeyEventArgs(Keys.Add));
            Assert.Equal("Agua sin gas", ws.CurrentDetail.Items.Single().Name);
            SalonRun.Call(modal, "OnKeyDown", new KeyEventArgs(Keys.Escape));
            Assert.False(modal.Visible);
            Assert.Same(widget.Body, host.Parent);

            // Shown again, it borrows the panels again.
            SalonRun.Call(widget, "RaiseHeaderClicked");
            Assert.Same(modal, host.FindForm());
            modal.HideModal();
        });
    }

    [Fact]
    public void Waiter_codes_of_two_digits_are_typed_on_the_grid_while_the_text_boxes_keep_their_digits_and_Enter()
    {
        var staffApi = new SalonStaffApi(_f.Client(), TaldeNexFixture.Rid);
        for (var n = staffApi.ListSalonStaff().Count; n < 12; n++)
            staffApi.QuickAddWaiter("Mozo " + (n + 1), string.Empty);

        // On the grid: 1 then 2 is code 12, keypad 1 then 0 is 10, 1 then Enter is 1, a lone 4
        // is 4 at once, and Backspace takes a wrong digit back.
        Assert.Equal("12", Pick(staffApi, d => Press(d, null, Keys.D1, Keys.D2)));
        Assert.Equal("10", Pick(staffApi, d => Press(d, null, Keys.NumPad1, Keys.NumPad0)));
        Assert.Equal("1", Pick(staffApi, d => Press(d, null, Keys.D1, Keys.Enter)));
        Assert.Equal("4", Pick(staffApi, d => Press(d, null, Keys.D4)));
        Assert.Equal("2", Pick(staffApi, d => Press(d, null, Keys.D1, Keys.Back, Keys.D2)));

        // With the quick-add form shown, its phone takes the digit and Enter in its name picks no
        // waiter; Enter in the manual name opens the table under that name.
        Assert.Null(Pick(staffApi, d =>
        {
            SalonRun.Call(d, "FocusQuickAddName");
            Press(d, SalonRun.Field<TextBox>(d, "_quickPhone"), Keys.D3);
            Press(d, SalonRun.Field<TextBox>(d, "_quickName"), Keys.Enter);
        }));
        Assert.Equal("Invitada", Pick(staffApi, d =>
        {
            SalonRun.Call(d, "FocusQuickAddName");
            var manual = SalonRun.Field<TextBox>(d, "_manualName");
            manual.Text = "Invitada";
            Press(d, manual, Keys.Enter);
        }));
    }

    /// <summary>The waiter picker for table 1 with its staff loaded; what it picked (a code or a typed name), or null while it stays open.</summary>
    private static string Pick(SalonStaffApi staffApi, Action<SalonWaiterPickerDialog> act)
    {
        using (var d = new SalonWaiterPickerDialog(new TableInfo { Id = "t-s1", Number = "1" }, staffApi, null, "Admin"))
        {
            d.Show();
            SalonRun.Pump(() => SalonRun.Field<IList<SalonStaffMember>>(d, "_staff").Count > 0);
            act(d);
            if (d.DialogResult != DialogResult.OK)
                return null;
            return d.SelectedMember != null ? d.SelectedMember.Code.ToString() : d.SelectedWaiterName;
        }
    }

    /// <summary>Keys as the picker gets them with KeyPreview: the dialog first, then the focused control (null: a waiter tile).</summary>
    private static void Press(SalonWaiterPickerDialog d, Control focus, params Keys[] keys)
    {
        foreach (var k in keys)
        {
            if (d.DialogResult == DialogResult.OK)
                return;
            d.ActiveControl = focus ?? SalonRun.Field<List<TelrevioStaffTile>>(d, "_tileButtons")[0];
            var e = new KeyEventArgs(k);
            SalonRun.Call(d, "OnKeyDown", e);
            if (!e.Handled)
                SalonRun.Call(d.ActiveControl, "OnKeyDown", e);
        }
    }

    /// <summary>Free table N through the window: guests accepted (2), waiter by code 3.</summary>
    private static SalonSessionWorkspace Open(SalonForm salon, string number)
    {
        // Shown, so the menu (and its keys) is visible.
        salon.Show();
        SalonRun.Answer<OpenSessionDialog>(d => ((Button)d.AcceptButton).PerformClick());
        SalonRun.Answer<SalonWaiterPickerDialog>(d => SalonRun.Call(d, "TrySelectByCode", 3),
            d => SalonRun.Field<IList<SalonStaffMember>>(d, "_staff").Count > 0);
        SalonRun.Call(salon, "OpenOrSelectTableByNumber", number);
        var ws = SalonRun.Workspace(salon);
        Assert.Equal(number, ws.CurrentDetail.TableNumber);
        return ws;
    }

    private static void Press(SalonForm salon, params Keys[] keys)
    {
        foreach (var k in keys)
            SalonRun.Key(salon, k);
    }

    private static string TableStatus(SalonForm salon)
    {
        Application.DoEvents();
        return SalonRun.Field<DesktopBootstrapData>(salon, "_data").Areas
            .SelectMany(a => a.Tables).Single(t => t.Id == "t-s6").Status;
    }
}
