/*
 * Gives the fixed file locations under the machine-wide common application data folder, in a
 * Telrevio\Salon subfolder. Each property rebuilds its path on every access. EnsureDirectories
 * creates that folder, with no error if it already exists, and callers run it before reading or
 * writing files there.
 */
using System;
using System.IO;

namespace TaldeNex.Config
{
    public static class LocalServerPaths
    {
        public static string ProgramDataSalon
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Telrevio", "Salon"); }
        }

        public static string DatabasePath
        {
            get { return Path.Combine(ProgramDataSalon, "local.db"); }
        }

        public static string ServerUrlFile
        {
            get { return Path.Combine(ProgramDataSalon, "server.url"); }
        }

        /// <summary>
        /// JSON file: httpPort, cloudApiUrl, restaurantId, accessToken
        /// </summary>
        public static string ConfigFile
        {
            get { return Path.Combine(ProgramDataSalon, "local.config.json"); }
        }

        public static void EnsureDirectories()
        {
            Directory.CreateDirectory(ProgramDataSalon);
        }
    }
}
