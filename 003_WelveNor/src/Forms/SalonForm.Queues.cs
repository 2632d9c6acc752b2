using System.Windows.Forms;

namespace WelveNor.Forms
{
    /// <summary>Colas de Domicilio y Mostrador y cambio de modo.</summary>
    public sealed partial class SalonForm
    {
        private bool HandleQueueKey(Keys keyData)
        {
            return false;
        }
    }
}
