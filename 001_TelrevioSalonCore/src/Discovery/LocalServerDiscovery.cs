/*
 * Finds a reachable local server by trying sources in a fixed order: loopback ports, the URL the
 * installer left in the machine-wide data folder, the URL cached in settings, the default loopback
 * URL, then a UDP broadcast. A candidate counts only if its health endpoint answers 200 with a
 * body reporting local mode. Each success except the cache hit writes its URL back to settings.
 * When nothing answers, Resolve returns a URL marked unreachable, preferring the cached one, then
 * the installer's, then the default. Each step is bounded by timeouts, but they add up, so Resolve
 * can block for several seconds.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Telrevio.Salon.Core.Api;
using Telrevio.Salon.Core.Config;

namespace Telrevio.Salon.Core.Discovery
{
    public sealed class LocalServerDiscoveryResult
    {
        public string ServerBaseUrl { get; set; }
        public bool IsReachable { get; set; }
        /// <summary>
        /// Names the step that produced the URL: localhost, installer, cache or lan when reachable;
        /// cache-stale, installer-stale or none when not.
        /// </summary>
        public string Source { get; set; }
    }

    public static class LocalServerDiscovery
    {
        public const string HealthPath = "/api/health";
        public const int BroadcastPort = 40200;
        /// <summary>
        /// The request payload and reply prefix form the broadcast protocol with the server;
        /// changing either stops discovery against servers that expect the current strings.
        /// </summary>
        public const string BroadcastRequest = "TELREVIO_DISCOVER_v1";
        public const string BroadcastPrefix = "TELREVIO_SERVER|";

        /// <summary>
        /// Machine-wide, unlike the per-user settings folder, so one installer-written URL is seen
        /// by every user account on the PC.
        /// </summary>
        public static string InstallerServerUrlPath
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "Telrevio", "Salon", "server.url");
            }
        }

        public static LocalServerDiscoveryResult Resolve()
        {
            // Loopback runs first and includes the installer's port, so a server on this PC wins
            // even over a cached LAN address.
            LocalServerDiscoveryResult loopback = TryLoopbackHealth();
            if (loopback != null)
            {
                return loopback;
            }

            string installerUrl = ReadInstallerUrl();
            if (!string.IsNullOrWhiteSpace(installerUrl))
            {
                string normalizedInstaller = ServerUrlHelper.Normalize(installerUrl);
                if (ProbeHealth(normalizedInstaller))
                {
                    DesktopSettingsStore.SaveServerBaseUrl(normalizedInstaller);
                    return Ok(normalizedInstaller, "installer");
                }
            }

            string cached = DesktopSettingsStore.LoadServerBaseUrl();
            if (!string.IsNullOrWhiteSpace(cached))
            {
                string normalized = ServerUrlHelper.Normalize(cached);
                if (ProbeHealth(normalized))
                {
                    // A cache hit is not saved again, since the value came from settings.
                    return Ok(normalized, "cache");
                }
            }

            const string defaultLocal = DesktopSettingsStore.DefaultLanServerUrl;
            if (ProbeHealth(defaultLocal))
            {
                DesktopSettingsStore.SaveServerBaseUrl(defaultLocal);
                return Ok(defaultLocal, "localhost");
            }

            string lanUrl = DiscoverViaBroadcast(2500);
            if (!string.IsNullOrWhiteSpace(lanUrl))
            {
                DesktopSettingsStore.SaveServerBaseUrl(lanUrl);
                return Ok(lanUrl, "lan");
            }

            // These are the unreachable fallbacks: the cached URL first, then the installer URL,
            // then the default. IsReachable false marks a URL that no probe confirmed.
            if (!string.IsNullOrWhiteSpace(cached))
            {
                return new LocalServerDiscoveryResult
                {
                    ServerBaseUrl = ServerUrlHelper.Normalize(cached),
                    IsReachable = false,
                    Source = "cache-stale"
                };
            }

            if (!string.IsNullOrWhiteSpace(installerUrl))
            {
                return new LocalServerDiscoveryResult
                {
                    ServerBaseUrl = ServerUrlHelper.Normalize(installerUrl),
                    IsReachable = false,
                    Source = "installer-stale"
                };
            }

            return new LocalServerDiscoveryResult
            {
                ServerBaseUrl = defaultLocal,
                IsReachable = false,
                Source = "none"
            };
        }

        private static LocalServerDiscoveryResult Ok(string url, string source)
        {
            return new LocalServerDiscoveryResult
            {
                ServerBaseUrl = url,
                IsReachable = true,
                Source = source
            };
        }

        /// <summary>
        /// Intenta /api/health en 127.0.0.1 (instalador / motor local), sin broadcast LAN.
        /// </summary>
        private static LocalServerDiscoveryResult TryLoopbackHealth()
        {
            // Ports are tried in order, with the installer's port first when present. For example,
            // a server.url holding "localhost:4300" gives 4300, 4100, 4000. A URL without a port
            // gives 80, because Uri reports the http default, and an installer port of 4100 is
            // simply probed twice.
            int[] ports = new[] { 4100, 4000 };
            int? installerPort = ExtractPort(ReadInstallerUrl());
            if (installerPort.HasValue)
            {
                ports = new[] { installerPort.Value, 4100, 4000 };
            }

            foreach (int port in ports)
            {
                if (port <= 0)
                {
                    continue;
                }

                string baseUrl = "http://127.0.0.1:" + port;
                if (ProbeHealth(baseUrl))
                {
                    DesktopSettingsStore.SaveServerBaseUrl(baseUrl);
                    return Ok(baseUrl, "localhost");
                }
            }

            return null;
        }

        private static int? ExtractPort(string baseUrl)
        {
            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                return null;
            }

            try
            {
                Uri uri = new Uri(ServerUrlHelper.Normalize(baseUrl));
                return uri.Port > 0 ? uri.Port : (int?)null;
            }
            catch
            {
                return null;
            }
        }

        private static string ReadInstallerUrl()
        {
            try
            {
                if (!File.Exists(InstallerServerUrlPath))
                {
                    return null;
                }

                // Any read error, such as missing permissions, yields null just like a missing
                // file.
                string raw = File.ReadAllText(InstallerServerUrlPath, Encoding.UTF8).Trim();
                return string.IsNullOrWhiteSpace(raw) ? null : raw;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Defaults to requiring local mode, so discovery probes reject servers that do not report
        /// it.
        /// </summary>
        public static bool ProbeHealth(string baseUrl)
        {
            return ProbeHealth(baseUrl, true);
        }

        /// <summary>
        /// With requireLocalMode the body must be JSON whose telrevioMode is "local"; any HTTP 200
        /// elsewhere is rejected. Every exception, timeouts included, counts as unreachable.
        /// </summary>
        public static bool ProbeHealth(string baseUrl, bool requireLocalMode)
        {
            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                return false;
            }

            HttpTlsBootstrap.Ensure();

            try
            {
                string url = baseUrl.TrimEnd('/') + HealthPath;
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "GET";
                // Timeout covers obtaining the response and ReadWriteTimeout covers each read of
                // the body, so one probe can take somewhat over 2.5 s.
                request.Timeout = 2500;
                request.ReadWriteTimeout = 2500;
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    // GetResponse throws for error statuses, which the catch turns into false;
                    // this check also rejects other non-200 answers such as 204.
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        return false;
                    }

                    if (!requireLocalMode)
                    {
                        return true;
                    }

                    using (Stream stream = response.GetResponseStream())
                    using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                    {
                        string body = reader.ReadToEnd();
                        return IsLocalHealthBody(body);
                    }
                }
            }
            catch
            {
                return false;
            }
        }

        public static bool IsLocalSalonServer(string baseUrl)
        {
            return ProbeHealth(baseUrl, true);
        }

        private static bool IsLocalHealthBody(string body)
        {
            if (string.IsNullOrWhiteSpace(body))
            {
                return false;
            }

            // If ParseObject throws on a malformed body, ProbeHealth's catch turns that into
            // false.
            var root = JsonHelper.ParseObject(body);
            // The mode match ignores case, so "LOCAL" is accepted.
            return string.Equals(
                JsonHelper.GetString(root, "telrevioMode"),
                "local",
                StringComparison.OrdinalIgnoreCase);
        }

        private static string DiscoverViaBroadcast(int timeoutMs)
        {
            UdpClient udp = null;
            try
            {
                // Sends one datagram to the limited broadcast address, then reads replies on the
                // same socket until the deadline.
                udp = new UdpClient();
                udp.EnableBroadcast = true;
                udp.Client.ReceiveTimeout = timeoutMs;
                udp.Client.SendTimeout = timeoutMs;

                byte[] request = Encoding.UTF8.GetBytes(BroadcastRequest);
                udp.Send(request, request.Length, new IPEndPoint(IPAddress.Broadcast, BroadcastPort));

                IPEndPoint remote = new IPEndPoint(IPAddress.Any, 0);
                int start = Environment.TickCount;
                // The deadline is checked only between replies, so a health probe of a reply can
                // push the total past timeoutMs.
                while (Environment.TickCount - start < timeoutMs)
                {
                    int remaining = timeoutMs - (Environment.TickCount - start);
                    // A zero ReceiveTimeout means waiting forever on a Socket, so an exhausted
                    // budget breaks instead. For example, with 2500 ms and 1000 elapsed, the next
                    // receive waits at most 1500 ms.
                    if (remaining <= 0)
                    {
                        break;
                    }

                    udp.Client.ReceiveTimeout = remaining;
                    byte[] bytes;
                    try
                    {
                        // Receive throws SocketException on timeout, which ends the loop.
                        bytes = udp.Receive(ref remote);
                    }
                    catch (SocketException)
                    {
                        break;
                    }

                    string text = Encoding.UTF8.GetString(bytes ?? new byte[0]).Trim();
                    // Replies must look like "TELREVIO_SERVER|<url>"; anything else is ignored.
                    if (!text.StartsWith(BroadcastPrefix, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    string baseUrl = text.Substring(BroadcastPrefix.Length).Trim();
                    if (string.IsNullOrWhiteSpace(baseUrl))
                    {
                        continue;
                    }

                    // The first reply whose URL passes the local-mode health probe wins; failing
                    // replies are skipped and listening continues.
                    string normalized = ServerUrlHelper.Normalize(baseUrl);
                    if (ProbeHealth(normalized))
                    {
                        return normalized;
                    }
                }
            }
            catch
            {
            }
            finally
            {
                // Other exceptions are swallowed and end with null; the socket is closed on every
                // path.
                if (udp != null)
                {
                    udp.Close();
                }
            }

            return null;
        }
    }
}
