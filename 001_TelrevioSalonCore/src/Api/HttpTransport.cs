using System;
using System.Net;

namespace Telrevio.Salon.Core.Api
{
    /// <summary>Process-wide HTTPS settings, applied once before the first request.</summary>
    public static class HttpTlsBootstrap
    {
        private static readonly object Gate = new object();
        private static bool _done;

        /// <summary>Idempotent and never throws.</summary>
        public static void Ensure()
        {
            lock (Gate)
            {
                if (_done) return;
                _done = true;
                try
                {
                    // Older .NET Framework defaults leave TLS 1.2 off; the cloud requires it.
                    ServicePointManager.SecurityProtocol |=
                        SecurityProtocolType.Tls12 | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls;
                    ServicePointManager.Expect100Continue = false;
                    if (ServicePointManager.DefaultConnectionLimit < 10) ServicePointManager.DefaultConnectionLimit = 10;
                    // The local server (HttpListener under Mono) drops a kept-alive connection after
                    // 15 s idle, the same period as the salon's refresh timers; a request sent on it
                    // at that moment gets no response. Idle connections are let go earlier here.
                    ServicePointManager.MaxServicePointIdleTime = 10000;
                }
                catch (Exception)
                {
                    // A runtime that refuses a protocol keeps its own defaults.
                }
            }
        }
    }

    /// <summary>Which HTTPS transport TelrevioApiClient uses for a URL.</summary>
    public static class HttpsTransportPolicy
    {
        /// <summary>
        /// TelrevioApiClient speaks HTTPS through the system stack (SChannel on Windows, btls on
        /// Mono) and ships no BouncyCastle transport, so this is always false.
        /// </summary>
        public static bool UseBouncyCastleForHttps(string url)
        {
            return false;
        }
    }
}
