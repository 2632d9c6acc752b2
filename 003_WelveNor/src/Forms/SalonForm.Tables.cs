using System.Windows.Forms;

namespace WelveNor.Forms
{
    /// <summary>
    /// Configuración de mesas y de la disposición desde la barra lateral («Mesas», «Disposición»)
    /// y Ctrl+Shift+L.
    /// </summary>
    public sealed partial class SalonForm
    {
        private void WireTables()
        {
            _sidebar.TablesClicked += delegate { OpenTablesSetup(); };
            _sidebar.LayoutClicked += delegate { OpenLayoutTools(); };
        }

        /// <summary>Al cerrar (Listo o la X) el plano se recarga con lo que se haya cambiado.</summary>
        private void OpenTablesSetup()
        {
            using (var setup = new TablesSetupForm(_client, _auth.RestaurantId))
                setup.ShowDialog(this);
            ReloadData();
        }
    }
}
