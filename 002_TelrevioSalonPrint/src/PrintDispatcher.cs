/*
 * Sends finished ESC/POS bytes to the printer PrintConfig selects, either over TCP or through a
 * named Windows printer via the spooler, and builds a short test page for that path.
 */
using System;
using Telrevio.Salon.Core.Config;

namespace Telrevio.Salon.Print
{
    /// <summary>Elige transporte segun config (Windows spool o TCP).</summary>
    public static class PrintDispatcher
    {
        public static void Send(PrintConfig config, byte[] data, bool kitchen)
        {
            // A missing or disabled config, or empty data, returns quietly without printing or
            // throwing.
            if (config == null || !config.Enabled || data == null || data.Length == 0)
                return;

            // Kitchen jobs go to KitchenPrinterName when it is set, otherwise to the main printer.
            var name = kitchen && !string.IsNullOrEmpty(config.KitchenPrinterName)
                ? config.KitchenPrinterName
                : config.PrinterName;

            // In tcp mode the chosen name and the kitchen flag play no part; host and port come
            // straight from config.
            if (string.Equals(config.PrinterMode, "tcp", StringComparison.OrdinalIgnoreCase))
            {
                TcpPrinter.SendRaw(config.PrinterHost, config.PrinterPort, data);
                return;
            }

            // Only the spooler path needs a printer name, and a missing one throws.
            if (string.IsNullOrEmpty(name))
                throw new InvalidOperationException("Configure una impresora en Ajustes.");
            WinSpoolRawPrinter.PrintRaw(name, data, "Telrevio Salon");
        }

        public static byte[] BuildTestPage(int paperWidth)
        {
            return new EscPosBuilder(paperWidth)
                .Init()
                .AlignCenter()
                .Bold(true).Line("TELREVIO SALON").Bold(false)
                .Line("Prueba de impresion")
                .Line(DateTime.Now.ToString("g"))
                .Feed(2)
                .Cut()
                .Build();
        }
    }
}
