namespace WelveNor.Ui
{
    /// <summary>Fases del arranque con ventana de carga.</summary>
    public enum SalonStartupLoadPhase
    {
        /// <summary>
        /// Ready and Failed are the two end states of startup loading.
        /// </summary>
        Preparing,
        LoadingData,
        Ready,
        Failed
    }
}
