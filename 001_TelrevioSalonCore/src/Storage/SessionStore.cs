/*
 * Keeps the last login's user, restaurant and server URL as a JSON object in session.json under
 * DesktopConfig.ConfigDirectory. Save writes six fields and Load reads the same keys back, leaving
 * Token null, so what is loaded can prefill a login but not authenticate.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using Telrevio.Salon.Core.Api;
using Telrevio.Salon.Core.Config;

namespace Telrevio.Salon.Core.Storage
{
    /// <summary>
    /// Last session in session.json, next to settings.json. The access token is not written:
    /// every start logs in again, and the saved values only prefill the login.
    /// </summary>
    public static class SessionStore
    {
        private static string SessionPath
        {
            get { return Path.Combine(DesktopConfig.ConfigDirectory, "session.json"); }
        }

        /// <summary>Null when there is no saved session or the file cannot be read.</summary>
        public static AuthSession Load()
        {
            try
            {
                // No file gives null rather than an empty session.
                if (!File.Exists(SessionPath)) return null;
                var values = JsonHelper.ParseObject(File.ReadAllText(SessionPath, Encoding.UTF8));
                // A parsed object with no keys also gives null, so an emptied file counts as no
                // session.
                if (values.Count == 0) return null;
                return new AuthSession
                {
                    UserId = JsonHelper.GetString(values, "userId"),
                    UserName = JsonHelper.GetString(values, "userName"),
                    UserEmail = JsonHelper.GetString(values, "userEmail"),
                    RestaurantId = JsonHelper.GetString(values, "restaurantId"),
                    RestaurantSlug = JsonHelper.GetString(values, "restaurantSlug"),
                    ServerBaseUrl = JsonHelper.GetString(values, "serverBaseUrl")
                };
            }
            catch (IOException)
            {
                // Only read and access errors are caught; any other exception leaves Load.
                return null;
            }
            catch (System.UnauthorizedAccessException)
            {
                return null;
            }
        }

        public static void Save(AuthSession session)
        {
            // A null session writes nothing and leaves any old file in place.
            if (session == null) return;
            // Creating an existing directory does nothing, so Save can run on every login.
            Directory.CreateDirectory(DesktopConfig.ConfigDirectory);
            var json = JsonHelper.Serialize(new Dictionary<string, object>
            {
                { "userId", session.UserId },
                { "userName", session.UserName },
                { "userEmail", session.UserEmail },
                { "restaurantId", session.RestaurantId },
                { "restaurantSlug", session.RestaurantSlug },
                { "serverBaseUrl", session.ServerBaseUrl }
            });
            // Replaces the whole file; unlike Load, write errors reach the caller.
            File.WriteAllText(SessionPath, json, Encoding.UTF8);
        }
    }
}
