using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Telrevio.Salon.Core.Config;
using Telrevio.Salon.Core.Models;
using Telrevio.Salon.Print;
using Xunit;

public class PrintTests
{
    [Fact]
    public void Comanda_from_session_reaches_the_tcp_printer()
    {
        var session = new TableSessionDetail { TableNumber = "12", SessionNumber = "A-3", ComandaRound = 2, WaiterName = "Juan" };
        var items = new List<TableSessionItemInfo>
        {
            new TableSessionItemInfo { Name = "Milanesa", Quantity = 2, Notes = "sin sal", KitchenStatus = "PENDING" },
            new TableSessionItemInfo { Name = "Flan", Quantity = 1, KitchenStatus = "CANCELLED" }
        };
        // At 58 mm a line is 32 characters wide. "Mesa" (4) and "12" (2) are padded apart by 32 -
        // 6 = 26 spaces.
        var bytes = FloorPrintTemplates.BuildComanda(FloorPrintTemplates.FromSession(session, "Casa", "0042", items), 58);

        // Port 0 lets the system pick a free port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            var received = Task.Run(() =>
            {
                using (var c = listener.AcceptTcpClient())
                using (var buffer = new MemoryStream())
                {
                    // CopyTo returns only when Send closes the connection; the 5 s wait bounds
                    // this.
                    c.GetStream().CopyTo(buffer);
                    return buffer.ToArray();
                }
            });
            var config = new PrintConfig { Enabled = true, PrinterMode = "TCP", PrinterHost = "127.0.0.1", PrinterPort = ((IPEndPoint)listener.LocalEndpoint).Port };
            PrintDispatcher.Send(config, bytes, true);
            Assert.True(received.Wait(5000));
            Assert.Equal(bytes, received.Result);
        }
        finally
        {
            listener.Stop();
        }

        var text = Encoding.GetEncoding("ISO-8859-1").GetString(bytes);
        // The ticket must start with ESC @ (printer reset) and end with GS V 0 (paper cut).
        Assert.StartsWith("\x1B@", text);
        Assert.EndsWith("\x1DV\0", text);
        Assert.Contains("Mesa" + new string(' ', 32 - 6) + "12", text);
        Assert.Contains("2x Milanesa", text);
        Assert.Contains("* sin sal", text);
        // A CANCELLED item is left off the comanda.
        Assert.DoesNotContain("Flan", text);
    }

    [Fact]
    public void Spooler_printing_fails_with_its_error_where_there_is_no_spooler()
    {
        var config = new PrintConfig { Enabled = true, PrinterMode = "usb", PrinterName = "POS-80" };
        // Mode "usb" goes through the spooler. Where there is none, the exception must name the
        // printer.
        var e = Assert.Throws<InvalidOperationException>(() => PrintDispatcher.Send(config, new byte[] { 0x1B, 0x40 }, false));
        Assert.Contains("POS-80", e.Message);
    }
}
