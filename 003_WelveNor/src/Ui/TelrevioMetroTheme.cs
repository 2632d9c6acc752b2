using System.Windows.Forms;

namespace WelveNor.Ui
{
    public static class TelrevioMetroTheme
    {
        /// <summary>
        /// Gives any Form the same chrome and shared icon that TelrevioMetroForm applies.
        /// </summary>
        public static void ApplyFormDefaults(Form form)
        {
            TelrevioTheme.ApplyFormChrome(form);
            TelrevioBranding.ApplyToForm(form);
        }
    }
}
