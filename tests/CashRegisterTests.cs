// Cash register and terminal from the main window (TaldeNexFixture: TaldeNex + cloud stand-in on
// free ports): the window's own handlers open the real dialogs, which a timer fills and confirms.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Telrevio.Salon.Core.Api;
using Telrevio.Salon.Core.Config;
using Telrevio.Salon.Core.Models;
using Telrevio.Salon.Core.Storage;
using WelveNor.Forms;
using WelveNor.Ui;
using Xunit;

public class CashRegisterTests : IClassFixture<TaldeNexFixture>
{
    private readonly TaldeNexFixture _f;

    public CashRegisterTests(TaldeNexFixture f)
    {
        _f = f;
        // The cloud's terminal "Caja 1" reaches TaldeNex with its first pull.
        TaldeNexFixture.Until(() => new FloorApi(_f.Client(), TaldeNexFixture.Rid).ListTerminals(), l => l.Count > 0);
    }

    private FloorApi Floor => new FloorApi(_f.Client(), TaldeNexFixture.Rid);

    [Fact]
    public void F10_opens_the_register_with_the_float_and_this_pcs_terminal()
    {
        if (Floor.GetCashRegister() != null) Floor.CloseCashRegister(0, null);
        SalonRun.With(_f.BaseUrl, salon =>
        {
            DesktopSettingsStore.SaveTerminalId(TaldeNexFixture.Rid, "term-caja1");
            SalonRun.Call(salon, "LoadTerminal");
            SalonRun.Answer<OpenCashRegisterDialog>(d =>
            {
                SalonRun.Field<TelrevioMoneyField>(d, "_floatField").Value = 2500;
                ((Button)d.AcceptButton).PerformClick();
            });
            SalonRun.Key(salon, Keys.F10);

            var cash = Floor.GetCashRegister();
            Assert.Equal(2500, cash.OpeningFloat);
            Assert.Equal("Caja 1", cash.TerminalName);
            SalonRun.Pump(() => SalonRun.Field<string>(SalonRun.Field<SalonCashRegisterStrip>(salon, "_cashStrip"), "_amountText") != "");
            Assert.Equal(MoneyFormat.Pesos(2500m), SalonRun.Field<string>(SalonRun.Field<SalonCashRegisterStrip>(salon, "_cashStrip"), "_amountText"));
        });
    }

    [Fact]
    public void The_cash_chip_closes_an_open_register_showing_expected_counted_and_shortfall()
    {
        if (Floor.GetCashRegister() == null) Floor.OpenCashRegister(1000, null, null);
        SalonRun.With(_f.BaseUrl, salon =>
        {
            string expected = null, difference = null;
            SalonRun.Answer<CloseCashRegisterDialog>(d =>
            {
                expected = SalonRun.Find<TelrevioHeroAmount>(d).Single().AmountText;
                SalonRun.Field<TelrevioMoneyField>(d, "_countedField").Value = 900;
                difference = SalonRun.Field<Label>(d, "_differenceLine").Text;
                ((Button)d.AcceptButton).PerformClick();
            });
            SalonRun.Raise(SalonRun.Field<SalonContextBar>(salon, "_contextBar"), "CashManageRequested");

            Assert.Equal(MoneyFormat.Pesos(1000), expected);
            Assert.Equal("Faltante: " + MoneyFormat.Pesos(100), difference);
            Assert.Null(Floor.GetCashRegister());
        });
    }

    [Fact]
    public void The_terminal_strip_registers_this_pc_saves_it_per_restaurant_and_shows_it()
    {
        SalonRun.With(_f.BaseUrl, salon =>
        {
            string listed = null;
            SalonRun.Answer<FloorTerminalSetupDialog>(d =>
            {
                var list = SalonRun.Field<ListBox>(d, "_list");
                listed = list.GetItemText(list.Items[0]);
                SalonRun.Find<TelrevioButton>(d).Single(b => b.Text == "Registrar otra PC").PerformClick();
                SalonRun.Field<TextBox>(d, "_nameInput").Text = "Barra";
                SalonRun.Field<TelrevioButton>(d, "_pickBtn").PerformClick();
            });
            SalonRun.Raise(SalonRun.Field<SalonTerminalStrip>(salon, "_terminalStrip"), "ChangeRequested");

            Assert.Equal("Caja 1", listed);
            var saved = DesktopSettingsStore.LoadTerminalId(TaldeNexFixture.Rid);
            Assert.Equal("Barra", Floor.ListTerminals().Single(t => t.Id == saved).Name);
            Assert.StartsWith("PC: Barra", SalonRun.Field<string>(SalonRun.Field<SalonTerminalStrip>(salon, "_terminalStrip"), "_text"));
            // The ping of a PC registered only here is answered by TaldeNex instead of the cloud's 404.
            Assert.Equal("Barra", Floor.PingTerminal(saved).Name);
        });
    }
}

/// <summary>Builds the main window as the loading screen does and drives it like a user.</summary>
internal static class SalonRun
{
    public static AuthSession Auth(string baseUrl)
    {
        var login = new TelrevioApiClient(baseUrl).Login("admin@bodegon.test", "admin123");
        return new AuthSession
        {
            Token = login.AccessToken, UserId = login.UserId, UserName = login.UserName, UserEmail = login.UserEmail,
            RestaurantId = login.RestaurantId, RestaurantSlug = login.RestaurantSlug, ServerBaseUrl = baseUrl
        };
    }

    /// <summary>Loaded SalonForm on a WinForms context, update prompt dismissed; the desktop settings file is put back afterwards.</summary>
    public static void With(string baseUrl, Action<SalonForm> run)
    {
        var settings = Path.Combine(DesktopConfig.ConfigDirectory, "settings.json");
        var saved = File.Exists(settings) ? File.ReadAllText(settings) : null;
        var previous = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        try
        {
            // The stand-in offers a newer release; its prompt would block a shown window.
            var latest = JsonHelper.ParseObject(new TelrevioApiClient(baseUrl).Get("/api/public/desktop/latest"));
            DesktopSettingsStore.SaveDismissedUpdateVersion(JsonHelper.GetString(latest, "version"));
            using (var salon = new SalonForm(Auth(baseUrl)))
            {
                var done = false;
                salon.InitialLoadCompleted += (s, e) => done = true;
                salon.BeginInitialLoad();
                Pump(() => done);
                Assert.True(done);
                run(salon);
            }
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(previous);
            if (saved != null) File.WriteAllText(settings, saved);
            else File.Delete(settings);
        }
    }

    /// <summary>When a T shows up (inside the caller's ShowDialog), it is handed to act once.</summary>
    public static void Answer<T>(Action<T> act, Func<T, bool> match = null) where T : Form
    {
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += delegate
        {
            var form = Application.OpenForms.OfType<T>().FirstOrDefault(x => x.Visible && (match == null || match(x)));
            if (form == null) return;
            timer.Dispose();
            act(form);
        };
        timer.Start();
    }

    public static void Pump(Func<bool> done)
    {
        var end = DateTime.UtcNow.AddSeconds(20);
        while (!done() && DateTime.UtcNow < end)
        {
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    public static void Key(Form form, Keys key)
    {
        var msg = new Message();
        typeof(Form).GetMethod("ProcessCmdKey", BindingFlags.Instance | BindingFlags.NonPublic)
            .Invoke(form, new object[] { msg, key });
    }

    public static object Call(object target, string method, params object[] args) =>
        target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, args);

    public static T Field<T>(object target, string name)
    {
        for (var t = target.GetType(); t != null; t = t.BaseType)
        {
            var f = t.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (f != null) return (T)f.GetValue(target);
        }
        throw new MissingFieldException(name);
    }

    /// <summary>Raises a control's event as its own click would.</summary>
    public static void Raise(object source, string evt)
    {
        var handler = Field<Delegate>(source, evt);
        handler.DynamicInvoke(source, EventArgs.Empty);
    }

    public static IEnumerable<T> Find<T>(Control root) where T : Control
    {
        foreach (Control c in root.Controls)
        {
            if (c is T match) yield return match;
            foreach (var inner in Find<T>(c)) yield return inner;
        }
    }
}
