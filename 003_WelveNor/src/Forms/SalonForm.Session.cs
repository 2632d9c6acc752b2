using System.Windows.Forms;

namespace WelveNor.Forms
{
    /// <summary>Servicio de mesa: abrir, cargar platos, cocina, comanda y liberar.</summary>
    public sealed partial class SalonForm
    {
        private bool HandleSessionKey(Keys keyData)
        {
            return false;
        }
    }
}
