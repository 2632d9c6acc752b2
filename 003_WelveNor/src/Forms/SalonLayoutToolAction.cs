namespace WelveNor.Forms
{
    /// <summary>Acción pendiente en la toolbar del modo layout (se resuelve tras salir del Paint).</summary>
    public enum SalonLayoutToolAction
    {
        /// <summary>
        /// Zero means no toolbar action is pending.
        /// </summary>
        None = 0,
        Reset = 1,
        Export = 2,
        Import = 3
    }
}
