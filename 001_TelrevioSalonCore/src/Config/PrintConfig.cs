/*
 * Holds printer settings whose constructor defaults match those DesktopSettingsStore applies to
 * missing keys, plus a check of whether printing can be attempted.
 */
namespace Telrevio.Salon.Core.Config
{
    public sealed class PrintConfig
    {
        public PrintConfig()
        {
            PrinterMode = "usb";
            PrinterPort = 9100;
            PaperWidth = 80;
        }

        public bool Enabled { get; set; }
        public string PrinterMode { get; set; }
        public string PrinterName { get; set; }
        public string PrinterHost { get; set; }
        public int PrinterPort { get; set; }
        public int PaperWidth { get; set; }

        /// <summary>Nombre de impresora para comandas y avisos de delivery (opción separada).</summary>
        public string KitchenPrinterName { get; set; }

        public bool IsConfigured
        {
            get
            {
                if (!Enabled)
                {
                    return false;
                }

                // The mode comparison is exact and case-sensitive. Only "tcp" needs PrinterHost;
                // any other mode, such as "usb" or "TCP", needs PrinterName. KitchenPrinterName is
                // never checked.
                if (PrinterMode == "tcp")
                {
                    return !string.IsNullOrEmpty(PrinterHost);
                }

                return !string.IsNullOrEmpty(PrinterName);
            }
        }
    }
}
