using System.Windows.Forms;

namespace WelveNor.Forms
{
    /// <summary>Cobro de la mesa: ticket, factura y opciones de cobro.</summary>
    public sealed partial class SalonForm
    {
        /// <summary>F1 ticket interno, F12 factura rápida, F5 opciones de cobro (con una mesa cargada).</summary>
        private bool HandleChargeKey(Keys keyData)
        {
            if (!_workspace.HasSession)
                return false;
            switch (keyData)
            {
                case Keys.F1:
                    _workspace.TryQuickInternalCharge(null);
                    return true;
                case Keys.F12:
                    _workspace.TryQuickFiscalCharge(null);
                    return true;
                case Keys.F5:
                    _workspace.PaySession();
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Corre en el hilo de carga: refresca las reglas del restaurante en el coordinador y le
        /// pasa a la cuenta su configuración fiscal (tipo de factura por defecto para F12).
        /// </summary>
        private void RefreshFiscalConfig()
        {
            _offline.RefreshRestaurantBusinessRules(_client);
            _workspace.SetFiscalConfig(_offline.GetFiscalConfig());
        }
    }
}
