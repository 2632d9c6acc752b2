/*
 * Runs the embedded server as a Windows service: OnStart builds and starts a LocalServerHost and
 * OnStop disposes it. A failed start is written to the Application event log, the half-built host
 * is disposed, and the exception is rethrown.
 */
using System;
using System.Diagnostics;
using System.ServiceProcess;

namespace TaldeNex
{
    /// <summary>Servicio Windows: servidor embebido + SQLite + sync cloud.</summary>
    public sealed class LocalWindowsService : ServiceBase
    {
        private LocalServerHost _host;

        public LocalWindowsService()
        {
            ServiceName = "TaldeNex";
            CanStop = true;
            CanPauseAndContinue = false;
            AutoLog = true;
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                _host = new LocalServerHost();
                _host.Start();
            }
            catch (Exception ex)
            {
                WriteStartupError(ex);
                // OnStop is not called after a failed start, so the host's database and listeners
                // are released here.
                if (_host != null)
                {
                    _host.Dispose();
                    _host = null;
                }
                // Rethrowing lets the service controller mark the start as failed.
                throw;
            }
        }

        protected override void OnStop()
        {
            if (_host != null)
            {
                _host.Dispose();
                _host = null;
            }
        }

        private static void WriteStartupError(Exception ex)
        {
            try
            {
                // Creating an event source can itself fail, for instance without admin rights; the
                // empty catch keeps that from replacing the startup exception that OnStart
                // rethrows.
                if (!EventLog.SourceExists("TaldeNex"))
                    EventLog.CreateEventSource("TaldeNex", "Application");
                EventLog.WriteEntry("TaldeNex",
                    "Error al iniciar TaldeNex: " + ex.Message,
                    EventLogEntryType.Error);
            }
            catch { }
        }
    }
}
