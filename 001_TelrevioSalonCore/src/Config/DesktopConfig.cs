/*
 * Carries server, restaurant, terminal and printer values as plain properties. It also defines the
 * per-user application-data folder where the settings and layout stores both keep their files.
 */
using System;
using System.IO;

namespace Telrevio.Salon.Core.Config
{
    public sealed class DesktopConfig
    {
        public string ServerBaseUrl { get; set; }
        public string RestaurantId { get; set; }
        public string TerminalId { get; set; }
        public string TerminalName { get; set; }
        public string PrinterName { get; set; }
        public string PrinterMode { get; set; }

        public static string ConfigDirectory
        {
            get
            {
                // Resolved on every read, so it follows the current user's roaming
                // application-data folder.
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Telrevio",
                    "SalonDesktop");
            }
        }
    }
}
