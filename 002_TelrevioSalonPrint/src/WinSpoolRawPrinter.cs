/*
 * Sends one byte buffer to a named printer as a single raw spooler job. PrintRaw checks the
 * arguments and calls Spool, which opens the printer, starts a document and a page, and writes all
 * the bytes in one WritePrinter call. It then ends the page, the document and the printer handle
 * in reverse order. Each failing spooler call becomes an InvalidOperationException whose text
 * carries the Win32 error that Failure reads. If winspool.drv or one of its entry points cannot be
 * loaded, PrintRaw rewraps that load error as an InvalidOperationException that names the printer.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Telrevio.Salon.Print
{
    /// <summary>
    /// Sends raw bytes (ESC/POS) to a printer through the Windows spooler (winspool.drv, datatype
    /// RAW). Where the spooler is missing (not Windows) the call fails with an
    /// InvalidOperationException that tells why.
    /// </summary>
    public static class WinSpoolRawPrinter
    {
        /// <summary>
        /// Mirrors the spooler's DOC_INFO_1 structure, so the fields must keep this order and
        /// wide-string marshalling for StartDocPrinterW to read them.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private sealed class DocInfo1
        {
            [MarshalAs(UnmanagedType.LPWStr)] public string DocName;
            [MarshalAs(UnmanagedType.LPWStr)] public string OutputFile;
            [MarshalAs(UnmanagedType.LPWStr)] public string DataType;
        }

        [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool OpenPrinter(string printerName, out IntPtr printer, IntPtr defaults);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool ClosePrinter(IntPtr printer);

        [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern int StartDocPrinter(IntPtr printer, int level, [In] DocInfo1 docInfo);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndDocPrinter(IntPtr printer);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool StartPagePrinter(IntPtr printer);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndPagePrinter(IntPtr printer);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool WritePrinter(IntPtr printer, byte[] bytes, int count, out int written);

        public static void PrintRaw(string printerName, byte[] data, string documentName)
        {
            if (string.IsNullOrEmpty(printerName)) throw new ArgumentException("printerName required");
            if (data == null || data.Length == 0) throw new ArgumentException("data required");
            try
            {
                Spool(printerName, data, documentName);
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
                // The DLL and its entry points are resolved on the first call, so these load
                // errors come out of Spool. Every other exception passes through unchanged,
                // including those built by Failure.
                throw new InvalidOperationException(
                    "No se pudo imprimir en \"" + printerName + "\": el spooler de Windows no está disponible (" + ex.Message + ")", ex);
            }
        }

        private static void Spool(string printerName, byte[] data, string documentName)
        {
            IntPtr printer;
            if (!OpenPrinter(printerName, out printer, IntPtr.Zero)) throw Failure("abrir la impresora " + printerName);
            try
            {
                // Datatype RAW makes the spooler pass the bytes to the device without rendering
                // them. A null document name falls back to a fixed job title.
                var doc = new DocInfo1 { DocName = documentName ?? "Telrevio Salon", DataType = "RAW" };
                if (StartDocPrinter(printer, 1, doc) == 0) throw Failure("iniciar el documento");
                try
                {
                    if (!StartPagePrinter(printer)) throw Failure("iniciar la página");
                    int written;
                    // EndPagePrinter runs before the result is checked, so the page is closed even
                    // when the write fails. A write that sends fewer bytes than the buffer holds
                    // also counts as a failure.
                    var ok = WritePrinter(printer, data, data.Length, out written);
                    EndPagePrinter(printer);
                    if (!ok || written != data.Length) throw Failure("enviar los datos");
                }
                finally
                {
                    // Ends the document even when the page could not be started or written, so no
                    // job is left open on the spooler.
                    EndDocPrinter(printer);
                }
            }
            finally
            {
                ClosePrinter(printer);
            }
        }

        private static InvalidOperationException Failure(string step)
        {
            // Must be read right after the failing call, before another P/Invoke overwrites the
            // thread's last error. Win32Exception turns the code into the system's message text.
            var error = Marshal.GetLastWin32Error();
            return new InvalidOperationException(
                "No se pudo " + step + ": " + new Win32Exception(error).Message + " (error " + error + ")");
        }
    }
}
