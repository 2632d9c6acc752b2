// Keyboard operation, refresh, kiosk mode and session expiry of the main window (TaldeNexFixture:
// TaldeNex + cloud stand-in on free ports), driven through the window's own key handling and timers
// (tests/SalonRun.cs).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Telrevio.Salon.Core.Api;
using Telrevio.Salon.Core.Config;
using Telrevio.Salon.Core.Models;
using Telrevio.Salon.Core.Offline;
using Telrevio.Salon.Core.Session;
using Telrevio.Salon.Core.Storage;
using WelveNor.Forms;
using WelveNor.Ui;
using Xunit;

public class KeyboardKioskTests : IClassFixture<TaldeNexFixture>
{
    private readonly TaldeNexFixture _f;

    public KeyboardKioskTests(TaldeNexFixture f)
    {
        _f = f;
        // Every test in this class starts from the same bootstrap of the shared fixture.
        SalonRun.Bootstrap(_f, j => j.Contains("\"tableId\":\"t-s4\""));
    }

    [Fact]
    public void Digits_typed_or_pressed_on_the_numpad_fill_the_buffer_and_Enter_picks_table_or_order_N()
    {
        SalonRun.With(_f.BaseUrl, salon =>
        {
            var hints = SalonRun.Field<SalonKeyboardHintsBarControl>(salon, "_hintsBar");
            var pad = SalonRun.Field<SalonOperationWidgetControl>(salon, "_operation");
            SalonRun.Type(salon, "4");
            SalonRun.Click(SalonRun.Find<TelrevioButton>(pad).Single(b => b.Text == "2"));
            Assert.Equal("42", hints.Buffer);
            Assert.Equal("42", pad.Buffer);
            // Back drops the "2", so Enter picks table 4 and not 42.
            SalonRun.Key(salon, Keys.Back);
            SalonRun.Key(salon, Keys.Enter);
            // Enter empties the buffer once it has picked the table.
            Assert.Equal("", hints.Buffer);
            Assert.StartsWith("Mesa 4", SalonRun.Find<SalonFloatingWidget>(salon).Single(w => w.Key == "session").Header.Subtitle);

            SalonRun.Type(salon, "7");
            // Escape clears the typed digits without picking anything.
            SalonRun.Key(salon, Keys.Escape);
            Assert.Equal("", pad.Buffer);
            // `*` is Domicilio, where the number picks the order.
            SalonRun.Key(salon, Keys.Multiply);
            SalonRun.Type(salon, "1003");
            SalonRun.Key(salon, Keys.Enter);
            Assert.Equal("1003", SalonRun.Field<SalonOrdersQueuePanelControl>(salon, "_deliveryQueue").SelectedOrder.OrderNumber);
        });
    }

    [Fact]
    public void A_typed_digit_disposes_the_hints_it_replaces_and_each_new_hint_is_wide_enough_for_its_label()
    {
        using (var hints = new SalonKeyboardHintsBarControl())
        {
            var before = SalonRun.Find<TelrevioKbdHint>(hints).ToList();
            hints.Buffer = "4";
            Assert.All(before, h => Assert.True(h.IsDisposed));
            // The label is painted at 7.5 pt after the key pill (key + 10) and a 4 px gap.
            foreach (var h in SalonRun.Find<TelrevioKbdHint>(hints))
            {
                // The key pill is the bold 7 pt key text plus 10 px. A 30 px key text gives a 40
                // px pill, so with the 4 px gap the label must fit in Width - 44.
                int key = TextRenderer.MeasureText(h.KeysText, TelrevioTheme.UiFont(7f, FontStyle.Bold)).Width + 10;
                int label = TextRenderer.MeasureText(h.LabelText, TelrevioTheme.UiFont(7.5f, FontStyle.Regular)).Width;
                Assert.True(h.Width - key - 4 >= label, h.LabelText);
            }
        }
    }

    [Fact]
    public void A_loaded_table_switches_the_hints_bar_to_its_workflow_step_and_the_context_bar_shows_step_and_next_action()
    {
        SalonRun.With(_f.BaseUrl, salon =>
        {
            salon.Show();
            SalonRun.Type(salon, "4");
            SalonRun.Key(salon, Keys.Enter);
            var workspace = SalonRun.Field<SalonSessionWorkspace>(salon, "_workspace");
            var hints = SalonRun.Field<SalonKeyboardHintsBarControl>(salon, "_hintsBar");
            var context = SalonRun.Field<SalonContextBar>(salon, "_contextBar");
            Assert.True(hints.MenuSessionActive);
            Assert.Equal(workspace.WorkflowStep, hints.WorkflowStep);
            Assert.Equal(workspace.WorkflowStep, SalonRun.Field<int>(context, "_workflowStep"));
            // The helper is found by name. If that type or method is renamed, GetType or GetMethod
            // returns null and the test fails here.
            var next = typeof(SalonContextBar).Assembly.GetType("WelveNor.Ui.SalonWorkflowHelper").GetMethod("ResolveNextActionHint");
            Assert.Equal(next.Invoke(null, new object[] { workspace.CurrentDetail }), SalonRun.Field<string>(context, "_nextAction"));
            var keys = SalonRun.Find<TelrevioKbdHint>(hints).Select(h => SalonRun.Field<string>(h, "_keys")).ToList();
            // Workflow steps 0 and 1 expect "F8 ↵", step 2 expects "F4" and any later step expects
            // "F1". The "0-9 ↵" table-picking hint must be gone while a table is loaded.
            Assert.Contains(workspace.WorkflowStep <= 1 ? "F8 ↵" : workspace.WorkflowStep == 2 ? "F4" : "F1", keys);
            Assert.DoesNotContain("0-9 ↵", keys);
        });
    }

    [Fact]
    public void F6_and_the_auto_refresh_timer_reload_the_cash_register_and_the_connectivity_timer_rechecks()
    {
        var floor = new FloorApi(_f.Client(), TaldeNexFixture.Rid);
        // Start with the register closed, so that only the F6 reload can make the open register
        // appear.
        if (floor.GetCashRegister() != null) floor.CloseCashRegister(0, null);
        SalonRun.With(_f.BaseUrl, salon =>
        {
            var offline = SalonRun.Field<SalonOfflineCoordinator>(salon, "_offline");
            Func<CashRegisterSessionInfo> shown = () => SalonRun.Field<DesktopBootstrapData>(salon, "_data").CashRegister;
            salon.Show();
            // The register is opened after the window has loaded its data, so the window shows it
            // only after a reload.
            floor.OpenCashRegister(1000, null, null);
            SalonRun.Key(salon, Keys.F6);
            // The reload lands later, so the test pumps messages until the register is shown.
            SalonRun.Pump(() => shown() != null);
            Assert.True(shown().IsOpen);

            var refresh = SalonRun.Field<Timer>(salon, "_autoRefreshTimer");
            var connectivity = SalonRun.Field<Timer>(salon, "_connectivityTimer");
            Assert.True(refresh.Enabled && connectivity.Enabled);
            Assert.Equal(15000, refresh.Interval);
            Assert.Equal(15000, connectivity.Interval);
            // A recheck is still due before the connectivity timer has run one; after a tick it no
            // longer is.
            Assert.True(offline.ShouldRecheckConnectivity(15));
            floor.CloseCashRegister(1000, null);
            // At 200 ms both timers tick within the pump; at 15000 ms each tick would take 15 s.
            refresh.Interval = connectivity.Interval = 200;
            SalonRun.Pump(() => shown() == null && !offline.ShouldRecheckConnectivity(15));
            Assert.Null(shown());
            Assert.False(offline.ShouldRecheckConnectivity(15));
        });
    }

    [Fact]
    public void Kiosk_flag_last_one_wins_starts_full_screen_without_frame_F11_and_sidebar_toggle_Esc_leaves()
    {
        SalonRun.With(_f.BaseUrl, salon =>
        {
            var apply = typeof(SalonForm).Assembly.GetType("WelveNor.Program").GetMethod("ApplyStartupArgs", BindingFlags.Static | BindingFlags.NonPublic);
            // The last flag wins: "--kiosk --no-kiosk" leaves kiosk mode off, and the reverse
            // order turns it on.
            apply.Invoke(null, new object[] { new[] { "--kiosk", "--no-kiosk" } });
            Assert.False(DesktopSettingsStore.LoadKioskModeEnabled());
            apply.Invoke(null, new object[] { new[] { "--no-kiosk", "--kiosk" } });
            Assert.True(DesktopSettingsStore.LoadKioskModeEnabled());

            salon.Show();
            Assert.Equal(FormBorderStyle.None, salon.FormBorderStyle);
            Assert.Equal(Screen.FromControl(salon).Bounds, salon.Bounds);
            SalonRun.Key(salon, Keys.F11);
            Assert.Equal(FormBorderStyle.Sizable, salon.FormBorderStyle);
            SalonRun.Raise(SalonRun.Field<SalonSidebarNav>(salon, "_sidebar"), "KioskToggleRequested");
            Assert.Equal(FormBorderStyle.None, salon.FormBorderStyle);
            SalonRun.Key(salon, Keys.Escape);
            Assert.Equal(FormBorderStyle.Sizable, salon.FormBorderStyle);
            // Esc leaves only for now: the next start is full screen again.
            Assert.True(DesktopSettingsStore.LoadKioskModeEnabled());
        });
    }

    [Fact]
    public void A_401_from_TaldeNex_closes_the_salon_as_expired_and_the_login_comes_back_with_the_password_focused()
    {
        // A user the cloud deactivates while the salon is open: TaldeNex passes on the cloud's 401.
        var auth = SalonRun.Auth(new TelrevioApiClient(_f.CloudUrl).Login("lucia@bodegon.test", "mozo123"), _f.BaseUrl);
        var users = SalonRun.Field<List<object>>(SalonRun.Field<object>(_f.Cloud, "_data"), "_users");
        var lucia = users.Cast<IDictionary<string, object>>().Single(u => (string)u["email"] == "lucia@bodegon.test");
        SalonRun.With(_f.BaseUrl, unused =>
        {
            using (var form = new LoginForm())
            {
                form.Show();
                SalonForm closed = null;
                SalonRun.Answer<SalonForm>(salon =>
                {
                    closed = salon;
                    // Lucía is deactivated only after the salon has opened, so the login itself
                    // still succeeds.
                    lucia["isActive"] = false;
                    SalonRun.Key(salon, Keys.F6);
                    // Should the 401 be missed, the salon still closes and the asserts fail.
                    var guard = new Timer { Interval = 20000 };
                    guard.Tick += delegate { salon.Close(); };
                    salon.Disposed += delegate { guard.Dispose(); };
                    guard.Start();
                }, salon => salon != unused);
                try
                {
                    SalonRun.Call(form, "OpenSalon", auth);
                }
                finally
                {
                    // Lucía is reactivated in finally because the fixture is shared and later
                    // tests log in as her.
                    lucia["isActive"] = true;
                }

                Assert.True(closed.IsDisposed);
                Assert.Equal("Sesión expirada — volvé a iniciar sesión.", SalonRun.Field<Label>(form, "_status").Text);
                // Focus goes to the password field, so the user only has to retype the password.
                Assert.Same(SalonRun.Field<TelrevioFormField>(form, "_passwordField").Input, form.ActiveControl);
            }
        });
    }
}
