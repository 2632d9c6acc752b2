/*
 * Works out the URL that other machines on the LAN should use to reach this server, from the first
 * suitable IPv4 address of the host.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace TaldeNex.Sync
{
    public static class LocalNetworkHelper
    {
        public static string GetLanIPv4()
        {
            try
            {
                foreach (var addr in Dns.GetHostAddresses(Dns.GetHostName()))
                {
                    if (addr.AddressFamily != AddressFamily.InterNetwork)
                        continue;
                    if (IPAddress.IsLoopback(addr))
                        continue;
                    var text = addr.ToString();
                    // 169.254.x.x is the link-local range a host takes when no address is
                    // assigned, so it is skipped.
                    if (text.StartsWith("169.254.", StringComparison.Ordinal))
                        continue;
                    return text;
                }
            }
            catch { }
            return null;
        }

        public static string BuildAdvertisedUrl(int port)
        {
            var ip = GetLanIPv4();
            if (string.IsNullOrEmpty(ip))
                ip = "127.0.0.1";
            return "http://" + ip + ":" + port;
        }
    }
}
