/*
 * Chooses the run mode from the first command-line argument, matched case-insensitively: dump the
 * config, run a TLS check against the cloud health endpoint, run as a Windows service, or, with no
 * argument or any other one, run the server in the console. Console mode builds and starts a
 * LocalServerHost, prints how to reach it or remedy commands when construction or start fails,
 * then blocks until Ctrl+C and disposes the host on the way out.
 */
using System;
using System.ServiceProcess;
using System.Threading;
using Telrevio.Salon.Core.Api;
using TaldeNex.Config;

namespace TaldeNex
{
    internal static class Program
    {
        static void Main(string[] args)
        {
            if (args.Length > 0 && string.Equals(args[0], "--dump-config", StringComparison.OrdinalIgnoreCase))
            {
                LocalServerConfig.DumpToConsole();
                return;
            }
            if (args.Length > 0 && string.Equals(args[0], "--tls-spike-test", StringComparison.OrdinalIgnoreCase))
            {
                RunTlsSpikeTest();
                return;
            }
            if (args.Length > 0 && string.Equals(args[0], "--service", StringComparison.OrdinalIgnoreCase))
            {
                ServiceBase.Run(new LocalWindowsService());
                return;
            }

            RunConsole();
        }

        private static void RunTlsSpikeTest()
        {
            Console.WriteLine("=== Telrevio TLS spike (BouncyCastle) ===");
            LocalServerConfig.DumpToConsole();
            var cfg = LocalServerConfig.Load();
            // Shows whether HttpsTransportPolicy picks BouncyCastle or SChannel for this cloud
            // URL.
            Console.WriteLine("transport:   " + (HttpsTransportPolicy.UseBouncyCastleForHttps(cfg.CloudApiUrl) ? "bouncycastle" : "schannel"));
            Console.WriteLine();

            try
            {
                var client = new TelrevioApiClient(cfg.CloudApiUrl);
                var health = client.Get("/api/health");
                Console.WriteLine("[OK] GET /api/health");
                Console.WriteLine(health);
            }
            catch (Exception ex)
            {
                Console.WriteLine("[ERROR] " + ex.Message);
                // A nonzero exit code lets a script detect the failed health call.
                Environment.ExitCode = 1;
            }
        }

        private static void RunConsole()
        {
            Console.Title = "TaldeNex";
            Console.WriteLine("TaldeNex — servidor embebido (.NET 4 + SQLite)");
            Console.WriteLine("Ctrl+C para detener. Modo servicio: TaldeNex.exe --service");
            Console.WriteLine();

            // Construction and Start are tried separately so each failure prints its own remedy;
            // only the Start failure mentions the HTTP port.
            LocalServerHost host = null;
            try
            {
                host = new LocalServerHost();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error al iniciar: " + ex.Message);
                Console.WriteLine();
                Console.WriteLine("Solución (CMD como administrador):");
                Console.WriteLine("  icacls \"%ProgramData%\\Telrevio\" /grant *S-1-5-32-545:(OI)(CI)M /T");
                if (Environment.UserInteractive)
                {
                    // Console.ReadKey throws when input is redirected, so the pause is tried only
                    // interactively and any error ignored.
                    try { Console.ReadKey(); } catch { }
                }
                return;
            }

            // The using block disposes the host on every exit, including the early return after a
            // failed Start.
            using (host)
            {
                try
                {
                    host.Start();
                    Console.WriteLine("Health local: http://127.0.0.1:" + host.Port + "/api/health");
                    Console.WriteLine("LAN anunciada: " + host.AdvertisedUrl);
                    Console.WriteLine("Discovery UDP puerto 40200");
                    Console.WriteLine();
                    Console.WriteLine("1) Login desde Telrevio Salon Desktop apuntando a localhost o LAN");
                    Console.WriteLine("2) Config cloud: %ProgramData%\\Telrevio\\Salon\\local.config.json");
                    Console.WriteLine("   o variable TELREVIO_CLOUD_URL (ej. http://localhost:3000 en dev NestJS)");
                    Console.WriteLine();
                }
                catch (Exception ex)
                {
                    // The configured port goes into the netsh URL reservation hint below.
                    int port = host.Port;
                    Console.WriteLine("Error al iniciar: " + ex.Message);
                    if (ex.InnerException != null)
                        Console.WriteLine("Detalle: " + ex.InnerException.Message);
                    Console.WriteLine();
                    Console.WriteLine("Solución (CMD como administrador):");
                    Console.WriteLine("  netsh http add urlacl url=http://+:" + port + "/ user=S-1-1-0");
                    Console.WriteLine("  icacls \"%ProgramData%\\Telrevio\" /grant *S-1-5-32-545:(OI)(CI)M /T");
                    Console.WriteLine("Si ya corre el servicio TaldeNex, no abras otra consola en el mismo puerto.");
                    if (Environment.UserInteractive)
                    {
                        try { Console.ReadKey(); } catch { }
                    }
                    return;
                }

                var stopRequested = new ManualResetEvent(false);
                Console.CancelKeyPress += delegate(object s, ConsoleCancelEventArgs e)
                {
                    // Cancelling keeps the process alive, so the main thread leaves WaitOne and
                    // the using block disposes the host instead of the process being ended.
                    e.Cancel = true;
                    stopRequested.Set();
                };

                // Blocks the main thread until the Ctrl+C handler sets the event.
                stopRequested.WaitOne();
            }
        }
    }
}
