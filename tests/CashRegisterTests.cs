// Cash register and terminal from the main window (TaldeNexFixture: TaldeNex + cloud stand-in on
// free ports): the window's own handlers open the real dialogs, which a timer fills and confirms.
using System.Linq;
using System.Windows.Forms;
using Telrevio.Salon.Core.Api;
using Telrevio.Salon.Core.Config;
using Telrevio.Salon.Core.Models;
using Telrevio.Salon.Core.Storage;
using WelveNor.Forms;
using WelveNor.Ui;
using Xunit;

/// <summary>
/// The tests share one fixture, so whatever register state one test leaves behind is what the next
/// test finds. For that reason each test first forces the register into the state it needs to start
/// from.
/// </summary>
public class CashRegisterTests : IClassFixture<TaldeNexFixture>
{
    private readonly TaldeNexFixture _f;

    /// <summary>
    /// Until is given the terminal fetch and a test on its result. Here it waits for a non-empty
    /// terminal list, so no test reads the terminals before the seeded one is there.
    /// </summary>
    public CashRegisterTests(TaldeNexFixture f)
    {
        _f = f;
        // The cloud's terminal "Caja 1" reaches TaldeNex with its first pull.
        TaldeNexFixture.Until(() => new FloorApi(_f.Client(), TaldeNexFixture.Rid).ListTerminals(), l => l.Count > 0);
    }

    /// <summary>
    /// A new FloorApi is built on every read, always for the fixture's restaurant id Rid.
    /// </summary>
    private FloorApi Floor => new FloorApi(_f.Client(), TaldeNexFixture.Rid);

    [Fact]
    public void F10_opens_the_register_with_the_float_and_this_pcs_terminal()
    {
        // F10 has to find the register closed. Closing with a counted amount of 0 clears any
        // register that an earlier test left open.
        if (Floor.GetCashRegister() != null) Floor.CloseCashRegister(0, null);
        SalonRun.With(_f.BaseUrl, salon =>
        {
            // Saving the id before LoadTerminal runs makes the window load term-caja1 as this PC's
            // terminal. The opened register later reports that terminal's name as "Caja 1".
            DesktopSettingsStore.SaveTerminalId(TaldeNexFixture.Rid, "term-caja1");
            SalonRun.Call(salon, "LoadTerminal");
            // The answer is registered before the key is sent, because the dialog opens during
            // that key press. It sets a float of 2500 and confirms with the dialog's accept
            // button.
            SalonRun.Answer<OpenCashRegisterDialog>(d =>
            {
                SalonRun.Field<TelrevioMoneyField>(d, "_floatField").Value = 2500;
                ((Button)d.AcceptButton).PerformClick();
            });
            SalonRun.Key(salon, Keys.F10);

            // The float and terminal name are read back from the server, not from the window.
            var cash = Floor.GetCashRegister();
            Assert.Equal(2500, cash.OpeningFloat);
            Assert.Equal("Caja 1", cash.TerminalName);
            // The strip's amount text can still be empty right after the dialog closes. Pump keeps
            // the window running until the text is filled, and only then is the exact pesos text
            // compared.
            SalonRun.Pump(() => SalonRun.Field<string>(SalonRun.Field<SalonCashRegisterStrip>(salon, "_cashStrip"), "_amountText") != "");
            Assert.Equal(MoneyFormat.Pesos(2500m), SalonRun.Field<string>(SalonRun.Field<SalonCashRegisterStrip>(salon, "_cashStrip"), "_amountText"));
        });
    }

    [Fact]
    public void The_cash_chip_closes_an_open_register_showing_expected_counted_and_shortfall()
    {
        // A register with a float of 1000 is opened only when none is open; one that is already
        // open is kept as it is.
        if (Floor.GetCashRegister() == null) Floor.OpenCashRegister(1000, null, null);
        SalonRun.With(_f.BaseUrl, salon =>
        {
            string expected = null, difference = null;
            SalonRun.Answer<CloseCashRegisterDialog>(d =>
            {
                // Expected is read before the counted amount is typed. With 1000 expected and 900
                // counted, 100 is short, and the difference line shows that after "Faltante: ".
                expected = SalonRun.Find<TelrevioHeroAmount>(d).Single().AmountText;
                SalonRun.Field<TelrevioMoneyField>(d, "_countedField").Value = 900;
                difference = SalonRun.Field<Label>(d, "_differenceLine").Text;
                ((Button)d.AcceptButton).PerformClick();
            });
            // Raising CashManageRequested on the context bar stands in for a click on the cash
            // chip. With a register open, that leads to the close dialog.
            SalonRun.Raise(SalonRun.Field<SalonContextBar>(salon, "_contextBar"), "CashManageRequested");

            Assert.Equal(MoneyFormat.Pesos(1000), expected);
            Assert.Equal("Faltante: " + MoneyFormat.Pesos(100), difference);
            // A null register after the dialog means the close reached the server.
            Assert.Null(Floor.GetCashRegister());
        });
    }

    [Fact]
    public void The_terminal_strip_registers_this_pc_saves_it_per_restaurant_and_shows_it()
    {
        SalonRun.With(_f.BaseUrl, salon =>
        {
            string listed = null;
            // The list shows the existing terminals, so item 0 is the seeded "Caja 1". The dialog
            // then registers a new PC named "Barra" and picks it.
            SalonRun.Answer<FloorTerminalSetupDialog>(d =>
            {
                var list = SalonRun.Field<ListBox>(d, "_list");
                listed = list.GetItemText(list.Items[0]);
                SalonRun.Find<TelrevioButton>(d).Single(b => b.Text == "Registrar otra PC").PerformClick();
                SalonRun.Field<TextBox>(d, "_nameInput").Text = "Barra";
                SalonRun.Field<TelrevioButton>(d, "_pickBtn").PerformClick();
            });
            // Raising the strip's ChangeRequested event stands in for the user asking to change
            // this PC's terminal.
            SalonRun.Raise(SalonRun.Field<SalonTerminalStrip>(salon, "_terminalStrip"), "ChangeRequested");

            Assert.Equal("Caja 1", listed);
            // The id saved for the restaurant must belong to the new terminal. This is checked by
            // finding that id in the server's list and comparing its name.
            var saved = DesktopSettingsStore.LoadTerminalId(TaldeNexFixture.Rid);
            Assert.Equal("Barra", Floor.ListTerminals().Single(t => t.Id == saved).Name);
            Assert.StartsWith("PC: Barra", SalonRun.Field<string>(SalonRun.Field<SalonTerminalStrip>(salon, "_terminalStrip"), "_text"));
            // The ping of a PC registered only here is answered by TaldeNex instead of the cloud's 404.
            Assert.Equal("Barra", Floor.PingTerminal(saved).Name);
        });
    }
}
