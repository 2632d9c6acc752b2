/*
 * Reports the running program's version as three numbers.
 */
using System;
using System.Reflection;

namespace Telrevio.Salon.Core
{
    public static class AppVersion
    {
        /// <summary>Version of the running program as "x.y.z".</summary>
        public static string Display
        {
            get
            {
                var version = (Assembly.GetEntryAssembly() ?? typeof(AppVersion).Assembly).GetName().Version;
                // Build is -1 when the version has only two parts; Math.Max turns 2.3 into
                // "2.3.0".
                return version.Major + "." + version.Minor + "." + Math.Max(0, version.Build);
            }
        }
    }
}
