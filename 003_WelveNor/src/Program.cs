/*
 * Starts the desktop app as a single instance per machine. Startup flags are saved first. A named
 * mutex then decides whether this process runs, or hands focus to the running copy and exits. The
 * first copy enables DPI awareness, sets the WinForms rendering defaults and global exception
 * handlers, and then runs the login form.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Telrevio.Salon.Core.Config;
using WelveNor.Forms;
using WelveNor.Ui;

namespace WelveNor
{
    static class Program
    {
        /// <summary>
        /// The Global\ prefix puts the mutex in the machine-wide namespace, so a copy started in
        /// another Windows session is detected too.
        /// </summary>
        private const string SingleInstanceMutexName = "Global\\WelveNor_v1";

        /// <summary>
        /// WinForms + pantalla Retina (144 DPI): sin DPI-aware el SO agranda la ventana ya dimensionada en píxeles lógicos.
        /// Preferí Per-Monitor V2; fallback a System DPI Aware.
        /// </summary>
        private static readonly IntPtr DpiContextPerMonitorV2 = new IntPtr(-4);
        private static readonly IntPtr DpiContextSystemAware = new IntPtr(-2);

        [DllImport("user32.dll", SetLastError = false)]
        private static extern bool SetProcessDpiAwarenessContext(IntPtr value);

        [DllImport("shcore.dll", SetLastError = false)]
        private static extern int SetProcessDpiAwareness(int value);

        [DllImport("user32.dll", SetLastError = false)]
        private static extern bool SetProcessDPIAware();

        [STAThread]
        static void Main(string[] args)
        {
            // This runs before the mutex check, so a second copy started with --kiosk or
            // --no-kiosk still saves the setting before it exits.
            ApplyStartupArgs(args);

            bool createdNew;
            // The using block keeps the mutex alive for the whole of RunApplication, so the name
            // stays taken while the login form's message loop runs.
            using (var singleInstanceMutex = new Mutex(true, SingleInstanceMutexName, out createdNew))
            {
                if (!createdNew)
                {
                    SalonKioskForeground.TryActivateExistingInstance();
                    MessageBox.Show(
                        "Telrevio Salon ya está abierto en esta PC.\n\n"
                        + "Si no lo ves, revisá la barra de tareas o cerrá la ventana anterior.",
                        "Telrevio Salon",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                    return;
                }

                RunApplication();
            }
        }

        private static void ApplyStartupArgs(string[] args)
        {
            if (args == null || args.Length == 0)
            {
                return;
            }

            // Every matching flag saves, so the last one wins: "--no-kiosk --kiosk" leaves kiosk
            // mode on. Comparison ignores case, and unknown arguments are ignored.
            foreach (var arg in args)
            {
                if (string.Equals(arg, "--kiosk", StringComparison.OrdinalIgnoreCase))
                {
                    DesktopSettingsStore.SaveKioskModeEnabled(true);
                }
                else if (string.Equals(arg, "--no-kiosk", StringComparison.OrdinalIgnoreCase))
                {
                    DesktopSettingsStore.SaveKioskModeEnabled(false);
                }
            }
        }

        private static void RunApplication()
        {
            // DPI awareness and the two Application settings must come before any window or
            // control is created, because SetCompatibleTextRenderingDefault throws once one
            // exists.
            TryEnableDpiAwareness();

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.ThreadException += OnThreadException;
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
            Application.Run(new LoginForm());
        }

        /// <summary>
        /// Tries three API generations from newest to oldest and stops at the first success. Where
        /// a Windows build lacks the export or DLL, the call throws, and the empty catch moves on
        /// to the next tier.
        /// </summary>
        private static void TryEnableDpiAwareness()
        {
            try
            {
                if (SetProcessDpiAwarenessContext(DpiContextPerMonitorV2))
                    return;
                if (SetProcessDpiAwarenessContext(DpiContextSystemAware))
                    return;
            }
            catch
            {
            }
            try
            {
                // This API returns an HRESULT, so 0 means success.
                if (SetProcessDpiAwareness(2) == 0)
                    return;
                if (SetProcessDpiAwareness(1) == 0)
                    return;
            }
            catch
            {
            }
            try
            {
                SetProcessDPIAware();
            }
            catch
            {
            }
        }

        private static void OnThreadException(object sender, ThreadExceptionEventArgs e)
        {
            ShowFatalError(e.Exception);
        }

        private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            ShowFatalError(e.ExceptionObject as Exception);
        }

        private static void ShowFatalError(Exception ex)
        {
            // A non-Exception object from UnhandledException becomes null after the cast, and
            // nothing is shown.
            if (ex == null)
                return;
            MessageBox.Show(ex.Message + "\n\n" + ex.StackTrace,
                "Telrevio Salon - error",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
    }
}
