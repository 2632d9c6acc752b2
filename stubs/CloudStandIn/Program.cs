// Stand-in for the Telrevio cloud backend (the real one can't be had here).
// mono CloudStandIn.exe [--port N | --url http://127.0.0.1:N/] [--seed path]; env CLOUD_STANDIN_URL also sets the URL.
// Default http://127.0.0.1:4000/ (TaldeNex's default cloudApiUrl). Runs until Ctrl+C.
using System;
using System.IO;
using System.Threading;

namespace CloudStandIn;

internal static class Program
{
    private static void Main(string[] args)
    {
        var url = Environment.GetEnvironmentVariable("CLOUD_STANDIN_URL");
        if (string.IsNullOrEmpty(url)) url = "http://127.0.0.1:4000/";
        var seed = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "seed.json");
        for (var i = 0; i + 1 < args.Length; i++)
        {
            if (args[i] == "--url") url = args[i + 1];
            else if (args[i] == "--port") url = "http://127.0.0.1:" + args[i + 1] + "/";
            else if (args[i] == "--seed") seed = args[i + 1];
        }

        using (var server = StandInServer.Start(url, seed))
        {
            Console.WriteLine("Cloud stand-in escuchando en " + server.Prefix + " (datos: " + seed + "). Ctrl+C para salir.");
            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            stop.WaitOne();
        }
    }
}
