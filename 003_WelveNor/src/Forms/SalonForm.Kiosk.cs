using System.Windows.Forms;
using Telrevio.Salon.Core.Config;

namespace WelveNor.Forms
{
    /// <summary>
    /// Modo terminal: pantalla completa sin marco. Arranca así si está guardado (--kiosk o los
    /// ajustes avanzados); F11 y "Pantalla completa" lo alternan y Esc sale por esta vez, sin
    /// tocar lo guardado.
    /// </summary>
    public sealed partial class SalonForm
    {
        private bool _kioskActive;

        private void WireKiosk()
        {
            _sidebar.KioskToggleRequested += delegate { SetKioskMode(!_kioskActive); };
            Load += delegate
            {
                if (DesktopSettingsStore.LoadKioskModeEnabled())
                    SetKioskMode(true);
            };
        }

        private void SetKioskMode(bool active)
        {
            _kioskActive = active;
            _sidebar.SetKioskActive(active);
            Screen screen = Screen.FromControl(this);
            if (active)
            {
                FormBorderStyle = FormBorderStyle.None;
                WindowState = FormWindowState.Normal;
                Bounds = screen.Bounds;
            }
            else
            {
                FormBorderStyle = FormBorderStyle.Sizable;
                Bounds = screen.WorkingArea;
                WindowState = FormWindowState.Maximized;
            }
        }
    }
}
