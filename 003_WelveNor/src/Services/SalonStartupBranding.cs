using System.Drawing;

namespace WelveNor.Services
{
    /// <summary>Nombre y logo del restaurante para la pantalla de carga. Quien lo recibe se queda con el logo.</summary>
    public sealed class SalonStartupBranding
    {
        public string RestaurantName { get; set; }
        public Image Logo { get; set; }
    }
}
