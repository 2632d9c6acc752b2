// Charging a table from the main window (TaldeNexFixture: TaldeNex + cloud stand-in on free ports):
// F1, F12 and F5 go through the window's keys, the workspace, the offline coordinator and FloorApi;
// dialogs and message boxes are answered by timers (SalonRun.cs); tickets go
// to a raw TCP sink standing in for the thermal printer.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Telrevio.Salon.Core.Api;
using Telrevio.Salon.Core.Models;
using Telrevio.Salon.Core.Session;
using WelveNor.Forms;
using WelveNor.Ui;
using Xunit;

/// <summary>
/// Each test opens tables that no other test opens (t-s1, t-s2 and t-p20, t-s3, t-p21, t-s6). This
/// keeps tests that share the fixture from charging each other's sessions.
/// </summary>
public class ChargingTests : IClassFixture<TaldeNexFixture>
{
    private readonly TaldeNexFixture _f;

    public ChargingTests(TaldeNexFixture f)
    {
        _f = f;
        // Bootstrap is given a test on a string that must mention both the table id t-p22 and the
        // dish id d-flan before any test runs.
        SalonRun.Bootstrap(_f, j => j.Contains("t-p22") && j.Contains("d-flan"));
    }

    /// <summary>
    /// A new FloorApi is built on every read, for the fixture's restaurant id.
    /// </summary>
    private FloorApi Floor => new FloorApi(_f.Client(), TaldeNexFixture.Rid);

    [Fact]
    public void F1_closes_with_an_internal_ticket_printed_with_the_cash_discount_and_frees_the_table()
    {
        // OpenWith groups the repeated dish, so the two wines go in as one item of quantity 2,
        // which the ticket prints as "2x".
        var sid = OpenWith("t-s1", "d-milanesa", "d-vino", "d-vino");
        SalonRun.With(_f.BaseUrl, salon =>
        {
            // Selecting table 1 also points the workspace's printing at a fresh sink, so the next
            // ticket read is this table's.
            var sink = Select(salon, "1");
            SalonRun.Key(salon, Keys.F1);

            var ticket = sink.Next();
            Assert.Contains("Ticket interno", ticket);
            Assert.Contains("1x Milanesa napolitana", ticket);
            Assert.Contains("2x Vino tinto (copa)", ticket);
            Assert.Contains(MoneyFormat.Pesos(13950m), ticket); // 15.500 less 10 % cash
            // There is no session in the workspace and none with this id among the active ones.
            // That means the close freed the table both in the window and on the server.
            Assert.False(SalonRun.Workspace(salon).HasSession);
            Assert.DoesNotContain(Floor.ListActiveSessions(), s => s.Id == sid);
            sink.Dispose();
        });
    }

    [Fact]
    public void F12_issues_the_rules_default_Factura_B_online_and_writes_its_pdf_while_Factura_A_is_refused()
    {
        var sid = OpenWith("t-s2", "d-bife", "d-agua", "d-agua");
        // This second open table, with one flan, is used for the Factura A refusal after the first
        // charge.
        OpenWith("t-p20", "d-flan");
        SalonRun.With(_f.BaseUrl, salon =>
        {
            var sink = Select(salon, "2");
            var boxes = new List<string>();
            string pdf = null;
            // The first box's first line names the document: "FACTURA_B 0003-00000001" gives
            // FACTURA_B-0003-00000001.pdf in the temp folder. That file is deleted before
            // answering Yes, so the later read can only find a PDF written by this charge.
            using (AnswerBoxes(boxes, text =>
            {
                // "FACTURA_B 0003-00000001\n\n¿Abrir el PDF…?": the server names the file the same.
                pdf = Path.Combine(Path.GetTempPath(), text.Split('\n')[0].Replace(' ', '-') + ".pdf");
                File.Delete(pdf);
                return "Yes";
            }))
                SalonRun.Key(salon, Keys.F12);

            // boxes[0] is the box the callback answered. Any later box is answered OK and is not
            // asserted on.
            Assert.StartsWith("FACTURA_B 0003-", boxes[0]);
            Assert.Contains("Factura B", sink.Next());
            // The file has to start with the PDF header "%PDF".
            Assert.StartsWith("%PDF", File.ReadAllText(pdf));
            Assert.DoesNotContain(Floor.ListActiveSessions(), s => s.Id == sid);

            // A restaurant whose default is Factura A: F12 refuses and the table stays open.
            SalonRun.Pump(() => SalonRun.Field<object>(salon, "_loadWorker") == null);
            // The new sink is disposed at once, since this half checks only the message box and
            // the session.
            Select(salon, "20").Dispose();
            var ws = SalonRun.Workspace(salon);
            // The fiscal config is set on the workspace directly: billing enabled, with FACTURA_A
            // as the default document type.
            ws.SetFiscalConfig(new Dictionary<string, object> { { "enabled", true }, { "defaultDocumentType", "FACTURA_A" } });
            boxes.Clear();
            using (AnswerBoxes(boxes, text => "OK"))
                SalonRun.Key(salon, Keys.F12);
            // Single also proves that the refusal shows exactly one box.
            Assert.StartsWith("Factura A requiere CUIT", boxes.Single());
            Assert.True(ws.HasSession);
            sink.Dispose();
        });
    }

    [Fact]
    public void F5_charges_the_checked_items_with_Factura_A_from_the_CUIT_lookup_and_the_table_stays_open()
    {
        OpenWith("t-s3", "d-pizza", "d-gaseosa", "d-gaseosa", "d-provoleta");
        SalonRun.With(_f.BaseUrl, salon =>
        {
            var sink = Select(salon, "3");
            var ws = SalonRun.Workspace(salon);
            var provoleta = ws.CurrentDetail.Items.Single(i => i.Name == "Provoleta").Id;
            // ToggleCheck is invoked on the items panel with Provoleta's id. The asserts below
            // show it is the one item left out of the charge and left unpaid.
            SalonRun.Call(SalonRun.Field<SalonSessionItemsPanel>(ws, "_itemsPanel"), "ToggleCheck", provoleta);

            string hero = null, customer = null, iva = null;
            bool? ivaShownForDni = null, ivaShownForA = null;
            // It starts at -1, so the assert on 1 fails if the callback never reached the point
            // where it reads the payment index.
            var methodAfterTyping = -1;
            SalonRun.Answer<CloseSessionDialog>(d =>
            {
                var billing = SalonRun.Field<ComboBox>(d, "_billingType");
                var payment = SalonRun.Field<ComboBox>(d, "_paymentMethod");
                var doc = SalonRun.Field<TextBox>(d, "_docNumber");
                var ivaField = SalonRun.Field<Control>(d, "_ivaField");
                billing.SelectedIndex = 1; // Factura B with a DNI: no IVA condition asked
                ivaShownForDni = ivaField.Visible;
                billing.SelectedIndex = 3; // Factura A switches the document to CUIT
                ivaShownForA = ivaField.Visible;

                // With the billing combo active, a digit key works as a payment-method shortcut,
                // and 2 picks index 1. With the document box active, the 5 is taken as typing, so
                // the method must still be index 1 afterwards.
                d.ActiveControl = billing;
                SalonRun.Call(d, "OnKeyDown", new KeyEventArgs(Keys.D2)); // 2 = Débito
                d.ActiveControl = doc;
                doc.Text = "20287654325";
                SalonRun.Call(d, "OnKeyDown", new KeyEventArgs(Keys.D5)); // typed, not Mercado Pago
                methodAfterTyping = payment.SelectedIndex;

                // The lookup fills the customer name later. Pump waits for a non-empty name before
                // the name, IVA condition and hero amount are read.
                SalonRun.Field<Button>(d, "_padronBtn").PerformClick();
                SalonRun.Pump(() => d.CustomerNameValue.Length > 0);
                customer = d.CustomerNameValue;
                iva = SalonRun.Field<ComboBox>(d, "_ivaCondition").Text;
                hero = SalonRun.Field<TelrevioHeroAmount>(d, "_heroAmount").AmountText;
                SalonRun.Field<Button>(d, "_confirmButton").PerformClick();
            });
            var boxes = new List<string>();
            // "No" declines the first box, so no PDF is opened for this charge.
            using (AnswerBoxes(boxes, text => "No"))
                SalonRun.Key(salon, Keys.F5);

            Assert.Equal(new bool?[] { false, true }, new[] { ivaShownForDni, ivaShownForA });
            Assert.Equal(1, methodAfterTyping);
            Assert.Equal("Gómez Juan Carlos", customer);
            Assert.Equal("Monotributo", iva);
            Assert.Equal(MoneyFormat.Pesos(12000m), hero); // debit: no discount, Provoleta left out
            Assert.StartsWith("FACTURA_A 0003-", boxes.Single());
            var ticket = sink.Next();
            Assert.Contains("Factura A", ticket);
            Assert.Contains("2x Gaseosa 500 ml", ticket);
            Assert.DoesNotContain("Provoleta", ticket);
            Assert.True(ws.HasSession);
            // Only Provoleta is left unpaid, which is why the table stays open.
            Assert.Equal(new[] { "Provoleta" }, ws.CurrentDetail.Items.Where(i => !i.IsPaid).Select(i => i.Name));
            sink.Dispose();
        });
    }

    [Fact]
    public void A_CUIT_short_of_11_digits_charges_nothing_and_a_lookup_answered_after_the_checkout_closed_is_dropped()
    {
        var sid = OpenWith("t-p21", "d-flan");
        bool? confirmForDni = null, confirmForCuit = null;
        var split = true;
        var boxes = new List<string>();
        // The dialog is built directly rather than opened through the main window, so its
        // ShowDialog result can be checked.
        using (var dialog = new CloseSessionDialog(Floor, sid, new List<string>(), CloseDialogPreset.Standard, "", 2))
        {
            SalonRun.Answer<CloseSessionDialog>(d =>
            {
                // The test waits until the close preview has loaded before any field is set.
                SalonRun.Pump(() => SalonRun.Field<bool>(d, "_previewLoaded"));
                var confirm = SalonRun.Field<Button>(d, "_confirmButton");
                var doc = SalonRun.Field<TextBox>(d, "_docNumber");
                SalonRun.Field<ComboBox>(d, "_billingType").SelectedIndex = 1; // Factura B
                // Eight digits are accepted as a DNI, but a CUIT needs 11. Switching the same text
                // to CUIT therefore disables confirm.
                doc.Text = "28765432";
                confirmForDni = confirm.Enabled;
                SalonRun.Field<ComboBox>(d, "_docType").SelectedIndex = 1; // the same 8 digits as a CUIT
                confirmForCuit = confirm.Enabled;
                // With the short CUIT, the equal-split button shows only the 11-digit message and
                // leaves RequestEqualSplit false.
                using (AnswerBoxes(boxes, text => "OK"))
                    SalonRun.Find<TelrevioButton>(d).Single(b => b.Text == "Cobrar en partes iguales").PerformClick();
                split = d.RequestEqualSplit;

                // The lookup of a whole CUIT is still on its way when the dialog closes and is disposed.
                doc.Text = "20287654325";
                SalonRun.Field<Button>(d, "_padronBtn").PerformClick();
                ((Button)d.CancelButton).PerformClick();
            });
            // ShowDialog runs the timer's answer while the dialog is modal, and it returns Cancel
            // from the cancel button.
            Assert.Equal(DialogResult.Cancel, dialog.ShowDialog());
        }
        // Pump returns only once three seconds have passed. This keeps messages flowing so the
        // late lookup reply arrives while the test still runs, after the dialog was disposed.
        var end = DateTime.UtcNow.AddSeconds(3);
        SalonRun.Pump(() => DateTime.UtcNow > end);

        Assert.Equal(new bool?[] { true, false }, new[] { confirmForDni, confirmForCuit });
        Assert.False(split);
        Assert.Equal(new[] { "El CUIT debe tener 11 dígitos." }, boxes);
        // The session is still active because nothing was charged.
        Assert.Contains(Floor.ListActiveSessions(), s => s.Id == sid);
    }

    [Fact]
    public void Equal_split_from_the_checkout_charges_three_parts_one_by_one_and_frees_the_table()
    {
        var sid = OpenWith("t-s6", "d-milanesa", "d-pizza", "d-empanada", "d-empanada", "d-empanada", "d-agua");
        SalonRun.With(_f.BaseUrl, salon =>
        {
            var sink = Select(salon, "6");
            SalonRun.Answer<CloseSessionDialog>(d =>
            {
                // With 3 guests set, the equal-split button hands the charge to the wizard in
                // three parts.
                SalonRun.Field<TelrevioNumberStepper>(d, "_splitGuests").Value = 3;
                SalonRun.Find<TelrevioButton>(d).Single(b => b.Text == "Cobrar en partes iguales").PerformClick();
            });
            var steps = new List<string>();
            SalonRun.Answer<EqualSplitPayWizardForm>(w =>
            {
                // The loop ends when the wizard hides. Because of the cap of 4, a wizard still
                // showing after three parts adds a fourth amount, which the equality check then
                // rejects.
                for (var i = 0; i < 4 && w.Visible; i++)
                {
                    steps.Add(SalonRun.Field<TelrevioHeroAmount>(w, "_heroAmount").AmountText);
                    SalonRun.Field<Button>(w, "_confirmButton").PerformClick();
                }
            });
            SalonRun.Key(salon, Keys.F5);

            // Cash, 10 % off each part: Pizza, then Milanesa, then 3 Empanadas + Agua.
            var parts = new[] { 7200m, 8550m, 4590m }.Select(MoneyFormat.Pesos).ToArray();
            Assert.Equal(parts, steps);
            // Each part prints its own ticket, in the same order as the wizard's steps.
            foreach (var total in parts)
                Assert.Contains(total, sink.Next());
            Assert.False(SalonRun.Workspace(salon).HasSession);
            Assert.DoesNotContain(Floor.ListActiveSessions(), s => s.Id == sid);
            sink.Dispose();
        });
    }

    /// <summary>Opens the table on TaldeNex with the dishes already sent to the kitchen.</summary>
    private string OpenWith(string tableId, params string[] dishes)
    {
        var sid = Floor.OpenSession(tableId, 3, "Diego").Id;
        // Repeats of a dish become one AddItems call with their count: "d-empanada" three times
        // gives one call with 3.
        foreach (var g in dishes.GroupBy(d => d))
            Floor.AddItems(sid, g.Key, g.Count(), true);
        return sid;
    }

    /// <summary>Selects busy table N as a click on the floor does; its tickets go to a new sink.</summary>
    private static Sink Select(SalonForm salon, string number)
    {
        // The table is found by number across all areas of the loaded data. Single throws if no
        // table, or more than one, has that number.
        var table = SalonRun.Field<DesktopBootstrapData>(salon, "_data").Areas
            .SelectMany(a => a.Tables).Single(t => t.Number == number);
        SalonRun.Call(salon, "OnTableSelected", table);
        var sink = new Sink();
        // Each call redirects the workspace's tickets to its own new sink, so an earlier sink
        // receives no further tickets.
        SalonRun.Workspace(salon).ConfigurePrinting(sink.Config, "Bodegón");
        return sink;
    }

    /// <summary>
    /// While in use, every message box is recorded and answered with the button the callback
    /// names for its first one; later boxes (the PDF viewer's failure here) get OK.
    /// </summary>
    private static IDisposable AnswerBoxes(List<string> seen, Func<string, string> first)
    {
        // This is a Windows Forms timer, so Tick runs on the UI thread, which keeps processing
        // messages while a modal box is shown.
        var timer = new Timer { Interval = 50 };
        timer.Tick += delegate
        {
            // If no visible message box is open yet, nothing happens until the next tick.
            var box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && SalonRun.IsMessageBox(f));
            if (box == null)
                return;
            var text = SalonRun.Field<string>(box, "msgbox_text");
            var button = seen.Count == 0 ? first(text) : "OK";
            seen.Add(text);
            // When no button carries the wanted text, the first button is clicked instead.
            var buttons = SalonRun.Find<Button>(box).ToList();
            (buttons.FirstOrDefault(b => b.Text == button) ?? buttons.First()).PerformClick();
        };
        timer.Start();
        // The timer itself is returned as the disposable, so leaving the using block stops the
        // answering.
        return timer;
    }
}
