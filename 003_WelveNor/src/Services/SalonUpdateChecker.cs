/*
 * Checks whether a newer desktop release is published and asks the user whether to download it.
 * Check fetches the latest release info, first through the given client and then through a cloud
 * client resolved from the server base URL. It then compares that release's version with the local
 * display version. PromptIfNeeded takes that result and shows a Yes/No/Cancel box unless the user
 * already dismissed that exact version: Yes opens the installer link, No stores the version as
 * dismissed, and Cancel stores nothing, so the prompt can appear again on a later check.
 */
using System;
using System.Text;
using System.Windows.Forms;
using Telrevio.Salon.Core;
using Telrevio.Salon.Core.Api;
using Telrevio.Salon.Core.Config;

namespace WelveNor.Services
{
    public static class SalonUpdateChecker
    {
        public static SalonUpdateCheckResult Check(TelrevioApiClient apiClient, string serverBaseUrl)
        {
            string localVersion = AppVersion.Display;
            var result = new SalonUpdateCheckResult { CurrentVersion = localVersion };
            // Without a client the result keeps UpdateAvailable false and Release null, so
            // PromptIfNeeded shows nothing.
            if (apiClient == null)
                return result;

            DesktopReleaseInfo release;
            if (!TryFetchRelease(apiClient, serverBaseUrl, out release))
                return result;

            result.Release = release;
            // The flag is set only when the fetched release version is newer than the local
            // display version.
            result.UpdateAvailable = VersionComparer.IsNewer(release.Version, localVersion);

            return result;
        }

        public static void PromptIfNeeded(IWin32Window owner, SalonUpdateCheckResult check)
        {
            if (check == null || !check.UpdateAvailable || check.Release == null)
                return;

            string dismissed =
                DesktopSettingsStore.LoadDismissedUpdateVersion();
            // The comparison ignores case, so a dismissed "2.1.0" suppresses a release reported as
            // "2.1.0" but not one reported as "2.1.1".
            if (string.Equals(dismissed, check.Release.Version, StringComparison.OrdinalIgnoreCase))
                return;

            string message = BuildPromptMessage(check);
            var answer = MessageBox.Show(
                owner,
                message,
                "Actualización Telrevio Salon",
                MessageBoxButtons.YesNoCancel,
                MessageBoxIcon.Information);

            // Cancel or closing the box saves nothing, unlike No.
            if (answer == DialogResult.Yes)
                TryOpenInstallerUrl(check.Release.InstallerUrl);
            else if (answer == DialogResult.No)
                DesktopSettingsStore.SaveDismissedUpdateVersion(check.Release.Version);
        }

        public static void TryOpenInstallerUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
                return;
            try
            {
                // UseShellExecute lets the shell open the URL with its default handler instead of
                // treating it as an executable path.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = url.Trim(),
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                // Any failure to launch is shown to the user and swallowed, so the caller never
                // sees an exception.
                MessageBox.Show(
                    "No se pudo abrir el enlace de descarga:\r\n" + url + "\r\n\r\n" + ex.Message,
                    "Telrevio Salon",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
        }

        private static bool TryFetchRelease(
            TelrevioApiClient apiClient,
            string serverBaseUrl,
            out DesktopReleaseInfo release)
        {
            // 1) Intento en la base actual.
            if (DesktopReleaseApi.TryFetchLatest(apiClient, out release))
                return true;

            // 2) Si falla, volver a probar contra el servidor cloud.
            TelrevioApiClient cloudClient;
            // When no cloud client can be resolved, the fetch reports failure and Check returns
            // without a release.
            if (!DesktopReleaseApi.TryResolveCloudClient(apiClient, serverBaseUrl, out cloudClient))
                return false;

            return DesktopReleaseApi.TryFetchLatest(cloudClient, out release);
        }

        private static string BuildPromptMessage(SalonUpdateCheckResult check)
        {
            var sb = new StringBuilder();
            sb.AppendLine("Hay una versión nueva del terminal Telrevio Salon.");
            sb.AppendLine();
            sb.Append("Tu versión: v").AppendLine(check.CurrentVersion);
            sb.Append("Disponible: v").AppendLine(check.Release.Version);
            if (check.Release.Changelog != null && check.Release.Changelog.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("Novedades:");
                // At most four changelog entries are listed; with six entries only the first four
                // appear.
                int max = Math.Min(4, check.Release.Changelog.Count);
                for (int i = 0; i < max; i++)
                    sb.AppendLine("• " + check.Release.Changelog[i]);
            }

            sb.AppendLine();
            sb.Append("¿Descargar ahora?");
            return sb.ToString();
        }
    }
}
