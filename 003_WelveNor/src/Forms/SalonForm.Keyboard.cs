using System.Windows.Forms;
using WelveNor.Ui;

namespace WelveNor.Forms
{
    /// <summary>
    /// Teclado de la ventana principal: teclas globales primero, luego las del modo activo
    /// (Salón: cuenta y cobro; Domicilio/Mostrador: colas).
    /// </summary>
    public sealed partial class SalonForm
    {
        /// <summary>Modo de foco actual (Salón / Domicilio / Mostrador).</summary>
        private SalonOperationMode _mode = SalonOperationMode.Salon;

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (HandleGlobalKey(keyData))
                return true;
            bool handled = _mode == SalonOperationMode.Salon
                ? HandleSessionKey(keyData) || HandleChargeKey(keyData)
                : HandleQueueKey(keyData);
            return handled || base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>Teclas válidas en cualquier modo.</summary>
        private bool HandleGlobalKey(Keys keyData)
        {
            return false;
        }
    }
}
