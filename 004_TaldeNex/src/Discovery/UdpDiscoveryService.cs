using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace TaldeNex.Discovery
{
    /// <summary>
    /// Responde "TELREVIO_DISCOVER_v1" en UDP 40200 con "TELREVIO_SERVER|{url anunciada}" al
    /// remitente (lo que espera LocalServerDiscovery del escritorio).
    /// </summary>
    public sealed class UdpDiscoveryService : IDisposable
    {
        private const int Port = 40200;
        private const string Request = "TELREVIO_DISCOVER_v1";
        private const string ReplyPrefix = "TELREVIO_SERVER|";

        private readonly string _advertisedUrl;
        private UdpClient _udp;

        public UdpDiscoveryService(string advertisedUrl)
        {
            _advertisedUrl = advertisedUrl;
        }

        /// <summary>
        /// Discovery is optional: a port that cannot be bound is reported and the server keeps
        /// running without it.
        /// </summary>
        public void Start()
        {
            try
            {
                var udp = new UdpClient();
                udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                udp.Client.Bind(new IPEndPoint(IPAddress.Any, Port));
                _udp = udp;
                new Thread(() => ReceiveLoop(udp)) { IsBackground = true, Name = "TaldeNex discovery" }.Start();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Discovery UDP no disponible: " + ex.Message);
            }
        }

        private void ReceiveLoop(UdpClient udp)
        {
            var reply = Encoding.UTF8.GetBytes(ReplyPrefix + _advertisedUrl);
            while (true)
            {
                try
                {
                    var sender = new IPEndPoint(IPAddress.Any, 0);
                    var data = udp.Receive(ref sender);
                    var text = Encoding.UTF8.GetString(data).Trim();
                    if (string.Equals(text, Request, StringComparison.OrdinalIgnoreCase))
                        udp.Send(reply, reply.Length, sender);
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                catch (SocketException)
                {
                    // Closing the socket interrupts Receive; any other socket error is skipped.
                    if (_udp != udp)
                        return;
                }
            }
        }

        public void Dispose()
        {
            var udp = _udp;
            _udp = null;
            if (udp != null)
                udp.Close();
        }
    }
}
