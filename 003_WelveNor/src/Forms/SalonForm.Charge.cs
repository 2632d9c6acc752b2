using System.Windows.Forms;

namespace WelveNor.Forms
{
    /// <summary>Cobro de la mesa: ticket, factura y opciones de cobro.</summary>
    public sealed partial class SalonForm
    {
        private bool HandleChargeKey(Keys keyData)
        {
            return false;
        }
    }
}
