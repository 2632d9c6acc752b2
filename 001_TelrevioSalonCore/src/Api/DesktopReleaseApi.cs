/*
 * Reads the latest desktop release and finds the cloud server that a local server points to. Both
 * are Try methods: any exception becomes false, with a null out value. TryFetchLatest parses the
 * reply through JsonHelper, which gives an empty object for bad text, so a missing or empty
 * version is what marks "no release". TryResolveCloudClient asks the current server's health
 * endpoint for a cloud URL and builds a new client only when that URL differs from the given base
 * URL.
 */
using System;
using System.Collections.Generic;

namespace Telrevio.Salon.Core.Api
{
    public sealed class DesktopReleaseInfo
    {
        public string Version { get; set; }
        public string InstallerUrl { get; set; }
        public IList<string> Changelog { get; set; }
    }

    /// <summary>Latest published desktop release; every failure reads as "no release".</summary>
    public static class DesktopReleaseApi
    {
        public static bool TryFetchLatest(TelrevioApiClient client, out DesktopReleaseInfo release)
        {
            release = null;
            if (client == null) return false;
            try
            {
                var root = JsonHelper.ParseObject(client.Get("/api/public/desktop/latest"));
                var version = JsonHelper.GetString(root, "version");
                if (string.IsNullOrEmpty(version)) return false;
                var changelog = new List<string>();
                // Null entries are dropped and the rest are kept as their ToString text; a missing
                // changelog key gives an empty list, not null.
                foreach (var line in JsonHelper.GetList(root, "changelog"))
                    if (line != null) changelog.Add(line.ToString());
                release = new DesktopReleaseInfo
                {
                    Version = version,
                    InstallerUrl = JsonHelper.GetString(root, "installerUrl"),
                    Changelog = changelog
                };
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Client for the cloud that the current (local) server reports as cloudApiUrl in its
        /// /api/health; false when it reports none or the same server.
        /// </summary>
        public static bool TryResolveCloudClient(TelrevioApiClient current, string serverBaseUrl, out TelrevioApiClient cloud)
        {
            cloud = null;
            if (current == null) return false;
            try
            {
                var cloudUrl = JsonHelper.GetString(JsonHelper.ParseObject(current.Get("/api/health")), "cloudApiUrl");
                if (string.IsNullOrWhiteSpace(cloudUrl)) return false;
                if (string.Equals(cloudUrl.Trim().TrimEnd('/'), (serverBaseUrl ?? string.Empty).Trim().TrimEnd('/'),
                        StringComparison.OrdinalIgnoreCase))
                    return false;
                cloud = new TelrevioApiClient(cloudUrl);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
