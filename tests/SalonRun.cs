// Shared drivers of the main window for the tests: SalonRun builds SalonForm as the loading screen
// does and works it like a user; Sink stands in for a raw TCP thermal printer.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Telrevio.Salon.Core.Api;
using Telrevio.Salon.Core.Config;
using Telrevio.Salon.Core.Models;
using Telrevio.Salon.Core.Storage;
using WelveNor.Forms;
using WelveNor.Ui;
using Xunit;

/// <summary>Builds the main window as the loading screen does and drives it like a user.</summary>
internal static class SalonRun
{
    public static AuthSession Auth(string baseUrl) => Auth(new TelrevioApiClient(baseUrl).Login("admin@bodegon.test", "admin123"), baseUrl);

    public static AuthSession Auth(LoginResult login, string baseUrl)
    {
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

    public static bool IsMessageBox(Form f) => f.GetType().Name == "MessageBoxForm";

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

    /// <summary>Types text as the window receives it (KeyPress with the typed character); each one must be taken.</summary>
    public static void Type(Form form, string text)
    {
        foreach (char c in text)
        {
            var e = new KeyPressEventArgs(c);
            typeof(Control).GetMethod("OnKeyPress", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, new object[] { e });
            Assert.True(e.Handled, "'" + c + "' not taken");
        }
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

    public static void Click(Control control) =>
        typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(control, new object[] { EventArgs.Empty });

    /// <summary>Waits until TaldeNex's desktop bootstrap for the restaurant holds what the tests need.</summary>
    public static void Bootstrap(TaldeNexFixture f, Func<string, bool> ready) =>
        TaldeNexFixture.Until(() => f.Client().Get("/api/restaurants/" + TaldeNexFixture.Rid + "/floor/desktop-bootstrap"), ready);

    public static SalonSessionWorkspace Workspace(SalonForm salon) => Field<SalonSessionWorkspace>(salon, "_workspace");

    public static IEnumerable<T> Find<T>(Control root) where T : Control
    {
        foreach (Control c in root.Controls)
        {
            if (c is T match) yield return match;
            foreach (var inner in Find<T>(c)) yield return inner;
        }
    }
}

/// <summary>Raw TCP printer stand-in: one string (Latin-1) per print job.</summary>
internal sealed class Sink : IDisposable
{
    private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);

    public Sink()
    {
        _listener.Start();
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public PrintConfig Config => new PrintConfig { Enabled = true, PrinterMode = "tcp", PrinterHost = "127.0.0.1", PrinterPort = Port };

    public string Next()
    {
        var accept = _listener.AcceptTcpClientAsync();
        Assert.True(accept.Wait(5000), "no print job");
        using (var client = accept.Result)
        using (var buffer = new MemoryStream())
        {
            client.GetStream().CopyTo(buffer);
            return Encoding.GetEncoding("ISO-8859-1").GetString(buffer.ToArray());
        }
    }

    public void Dispose() => _listener.Stop();
}
