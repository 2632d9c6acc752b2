/*
 * Opens a TCP connection to a network printer with a bounded wait, writes all the bytes once,
 * flushes, and closes the stream and client.
 */
using System;
using System.Net.Sockets;

namespace Telrevio.Salon.Print
{
    /// <summary>Envia ESC/POS crudo a un puerto RAW (9100) en red.</summary>
    public static class TcpPrinter
    {
        public static void SendRaw(string host, int port, byte[] data)
        {
            if (string.IsNullOrEmpty(host)) throw new ArgumentException("host required");
            if (data == null || data.Length == 0) throw new ArgumentException("data required");
            // A port of zero or less falls back to 9100.
            if (port <= 0) port = 9100;

            using (var client = new TcpClient())
            {
                var connect = client.BeginConnect(host, port, null, null);
                // The connect is given at most 5000 ms; on timeout this throws, and the using
                // block disposes the client.
                if (!connect.AsyncWaitHandle.WaitOne(5000, false))
                    throw new InvalidOperationException("No se pudo conectar a la impresora " + host + ":" + port);
                // EndConnect surfaces any connection failure, such as a refused connection, as an
                // exception.
                client.EndConnect(connect);

                using (var stream = client.GetStream())
                {
                    stream.Write(data, 0, data.Length);
                    stream.Flush();
                }
            }
        }
    }
}
