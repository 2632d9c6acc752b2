/*
 * Persists desktop settings as one flat JSON object in settings.json under the per-user config
 * folder. Loaders re-read the file on each call, and keys absent from it fall back to defaults
 * chosen by each loader. A setter that does not return early on null or empty input creates the
 * folder first. It then re-reads the whole dictionary with forSave, so a read error aborts instead
 * of wiping other keys, and it changes its keys and rewrites the whole file. GetServerBaseUrl goes
 * through network discovery rather than the file, and that discovery may itself save a URL here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Telrevio.Salon.Core.Api;
using Telrevio.Salon.Core.Discovery;

namespace Telrevio.Salon.Core.Config
{
    public static class DesktopSettingsStore
    {
        /// <summary>
        /// Used as a fallback. Discovery probes it directly, and returns it as the unreachable
        /// answer when nothing else is known.
        /// </summary>
        public const string DefaultLanServerUrl = "http://127.0.0.1:4100";

        /// <summary>
        /// Not a plain read: each call runs the full discovery sequence, which probes HTTP
        /// endpoints with timeouts and may rewrite ServerBaseUrl in the file.
        /// </summary>
        public static string GetServerBaseUrl()
        {
            return LocalServerDiscovery.Resolve().ServerBaseUrl;
        }

        /// <summary>
        /// Returns the raw stored value without probing; discovery normalizes it again before use.
        /// </summary>
        public static string LoadServerBaseUrl()
        {
            var values = LoadSettingsDictionary();
            return JsonHelper.GetString(values, "ServerBaseUrl");
        }

        public static void SaveServerBaseUrl(string url)
        {
            Directory.CreateDirectory(DesktopConfig.ConfigDirectory);
            // Normalize runs before the file is read, so a blank URL throws ArgumentException and
            // nothing is written, although the directory may already have been created.
            string normalized = ServerUrlHelper.Normalize(url);
            var dict = LoadSettingsDictionary(true);
            dict["ServerBaseUrl"] = normalized;
            WriteSettings(dict);
        }

        public static PrintConfig LoadPrintConfig()
        {
            var values = LoadSettingsDictionary();
            // Missing keys fall back to the same defaults as the PrintConfig constructor: usb
            // mode, port 9100, paper width 80.
            PrintConfig config = new PrintConfig();
            config.Enabled = JsonHelper.GetBool(values, "PrintEnabled") ?? false;
            config.PrinterMode = JsonHelper.GetString(values, "PrinterMode") ?? "usb";
            config.PrinterName = JsonHelper.GetString(values, "PrinterName");
            config.PrinterHost = JsonHelper.GetString(values, "PrinterHost");
            config.PrinterPort = JsonHelper.GetInt(values, "PrinterPort") ?? 9100;
            config.PaperWidth = JsonHelper.GetInt(values, "PaperWidth") ?? 80;
            config.KitchenPrinterName = JsonHelper.GetString(values, "KitchenPrinterName");
            return config;
        }

        public static void SavePrintConfig(PrintConfig config)
        {
            if (config == null)
            {
                return;
            }

            Directory.CreateDirectory(DesktopConfig.ConfigDirectory);
            var dict = LoadSettingsDictionary(true);
            dict["PrintEnabled"] = config.Enabled;
            dict["PrinterMode"] = config.PrinterMode ?? "usb";
            // Null strings are stored as empty, so after a round trip PrinterName and PrinterHost
            // read back as empty strings rather than null. IsConfigured treats both alike.
            dict["PrinterName"] = config.PrinterName ?? string.Empty;
            dict["PrinterHost"] = config.PrinterHost ?? string.Empty;
            dict["PrinterPort"] = config.PrinterPort;
            dict["PaperWidth"] = config.PaperWidth;
            dict["KitchenPrinterName"] = config.KitchenPrinterName ?? string.Empty;
            WriteSettings(dict);
        }

        public static bool LoadMenuPhotosEnabled()
        {
            var values = LoadSettingsDictionary();
            return JsonHelper.GetBool(values, "MenuPhotosEnabled") ?? false;
        }

        public static void SaveMenuPhotosEnabled(bool enabled)
        {
            Directory.CreateDirectory(DesktopConfig.ConfigDirectory);
            var dict = LoadSettingsDictionary(true);
            dict["MenuPhotosEnabled"] = enabled;
            WriteSettings(dict);
        }

        /// <summary>
        /// Override explícito de modo-ahorro guardado por el usuario desde Ajustes.
        /// null = automático (según RAM del PC).
        /// </summary>
        public static bool? LoadLowMemoryModeOverride()
        {
            var values = LoadSettingsDictionary();
            // Yields null when the key is absent, which is the automatic state.
            // SaveLowMemoryModeOverride(null) removes the key to return to it.
            return JsonHelper.GetBool(values, "LowMemoryMode");
        }

        public static void SaveLowMemoryModeOverride(bool? enabled)
        {
            Directory.CreateDirectory(DesktopConfig.ConfigDirectory);
            var dict = LoadSettingsDictionary(true);
            if (enabled.HasValue)
            {
                dict["LowMemoryMode"] = enabled.Value;
            }
            else
            {
                dict.Remove("LowMemoryMode");
            }

            WriteSettings(dict);
        }

        public static bool LoadKioskModeEnabled()
        {
            var values = LoadSettingsDictionary();
            // Comparing with true turns an absent value into false.
            return JsonHelper.GetBool(values, "KioskMode") == true;
        }

        public static void SaveKioskModeEnabled(bool enabled)
        {
            Directory.CreateDirectory(DesktopConfig.ConfigDirectory);
            var dict = LoadSettingsDictionary(true);
            if (enabled)
            {
                dict["KioskMode"] = true;
            }
            else
            {
                // Disabling removes the key instead of storing false, so the file only holds
                // KioskMode when it is true.
                dict.Remove("KioskMode");
            }

            WriteSettings(dict);
        }

        public static string LoadTerminalId(string restaurantId)
        {
            if (string.IsNullOrEmpty(restaurantId))
            {
                return null;
            }

            var values = LoadSettingsDictionary();
            // Keeps one terminal id per restaurant. For example, restaurant r7 uses key
            // TerminalId_r7; a null or empty restaurant id reads nothing.
            string key = "TerminalId_" + restaurantId;
            return JsonHelper.GetString(values, key);
        }

        public static void SaveTerminalId(string restaurantId, string terminalId)
        {
            if (string.IsNullOrEmpty(restaurantId))
            {
                return;
            }

            Directory.CreateDirectory(DesktopConfig.ConfigDirectory);
            var dict = LoadSettingsDictionary(true);
            string key = "TerminalId_" + restaurantId;
            // A null or empty terminal id deletes the key, which is how ClearTerminalId works.
            if (string.IsNullOrEmpty(terminalId))
            {
                dict.Remove(key);
            }
            else
            {
                dict[key] = terminalId;
            }

            WriteSettings(dict);
        }

        public static void ClearTerminalId(string restaurantId)
        {
            SaveTerminalId(restaurantId, null);
        }

        /// <summary>
        /// Versión de update que el usuario cerró con "Más tarde". Mientras el servidor no publique
        /// una versión mayor que esta, el chequeo periódico queda silenciado.
        /// </summary>
        public static string LoadDismissedUpdateVersion()
        {
            var values = LoadSettingsDictionary();
            return JsonHelper.GetString(values, "DismissedUpdateVersion");
        }

        public static void SaveDismissedUpdateVersion(string version)
        {
            Directory.CreateDirectory(DesktopConfig.ConfigDirectory);
            var dict = LoadSettingsDictionary(true);
            // Null is stored as an empty string, so later loads return empty rather than null.
            dict["DismissedUpdateVersion"] = version ?? string.Empty;
            WriteSettings(dict);
        }

        private static string ConfigPath
        {
            get { return Path.Combine(DesktopConfig.ConfigDirectory, "settings.json"); }
        }

        /// <summary>
        /// A missing or unparsable file yields an empty dictionary, so the next save rewrites it
        /// from scratch. A file that cannot be read does too, except for a setter (forSave): the
        /// read error is then raised, so the other stored settings are not overwritten.
        /// </summary>
        private static Dictionary<string, object> LoadSettingsDictionary(bool forSave = false)
        {
            if (!File.Exists(ConfigPath))
            {
                return new Dictionary<string, object>();
            }

            try
            {
                // The read is inside the try, so I/O failures such as a locked file are filtered
                // by the when clause; the File.Exists check above sits outside it.
                string json = File.ReadAllText(ConfigPath, System.Text.Encoding.UTF8);
                return JsonHelper.ParseObject(json);
            }
            catch when (!forSave)
            {
                return new Dictionary<string, object>();
            }
        }

        private static void WriteSettings(Dictionary<string, object> dict)
        {
            string json = JsonHelper.Serialize(dict);
            // Overwrites the whole file; other keys survive only because each setter loaded the
            // full dictionary first.
            File.WriteAllText(ConfigPath, json, System.Text.Encoding.UTF8);
        }
    }
}
