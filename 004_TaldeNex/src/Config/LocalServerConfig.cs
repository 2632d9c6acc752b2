/*
 * Builds the local server's settings in layers: defaults first (port 4100 and a cloud URL), then
 * the JSON config file, then key=value lines from local.config.ini, then environment variables.
 * Each later layer overwrites the fields it sets, so the environment has the last word. An
 * exception while reading either file is swallowed, so Load still returns the values gathered so
 * far. Save writes the four persisted keys back as JSON, and WriteServerUrlFile publishes the
 * address clients should use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Telrevio.Salon.Core.Api;
using Telrevio.Salon.Core.Config;

namespace TaldeNex.Config
{
    public sealed class LocalServerConfig
    {
        public int HttpPort { get; set; }
        public string CloudApiUrl { get; set; }
        public string RestaurantId { get; set; }
        public string AccessToken { get; set; }
        public string AdvertisedUrl { get; set; }

        public static LocalServerConfig Load()
        {
            LocalServerPaths.EnsureDirectories();
            var cfg = new LocalServerConfig
            {
                HttpPort = 4100,
                CloudApiUrl = ResolveDefaultCloudUrl()
            };

            // If reading or parsing throws, the catch below keeps the defaults already set.
            if (File.Exists(LocalServerPaths.ConfigFile))
            {
                try
                {
                    // Any leading U+FEFF left after trimming is removed so the text starts with
                    // the JSON brace or the first key.
                    var text = File.ReadAllText(LocalServerPaths.ConfigFile, Encoding.UTF8).Trim().TrimStart('\uFEFF');
                    ApplyFromText(cfg, text);
                }
                catch { }
            }

            // The ini file is applied after the JSON file, so its lines override matching JSON
            // values.
            var iniFile = Path.Combine(LocalServerPaths.ProgramDataSalon, "local.config.ini");
            if (File.Exists(iniFile))
            {
                try
                {
                    ApplyFromKeyValueLines(cfg, File.ReadAllText(iniFile, Encoding.UTF8));
                }
                catch { }
            }

            // This runs last, so TELREVIO_CLOUD_URL and TELREVIO_HTTP_PORT override both files.
            ApplyEnvironmentOverrides(cfg);
            return cfg;
        }

        /// <summary>
        /// AdvertisedUrl is not written. Null strings are stored as empty strings.
        /// </summary>
        public void Save()
        {
            LocalServerPaths.EnsureDirectories();
            var dict = new Dictionary<string, object>
            {
                { "httpPort", HttpPort },
                { "cloudApiUrl", CloudApiUrl ?? string.Empty },
                { "restaurantId", RestaurantId ?? string.Empty },
                { "accessToken", AccessToken ?? string.Empty }
            };
            File.WriteAllText(LocalServerPaths.ConfigFile, JsonHelper.Serialize(dict), Encoding.UTF8);
        }

        public void WriteServerUrlFile(string advertisedUrl)
        {
            LocalServerPaths.EnsureDirectories();
            var url = advertisedUrl ?? "http://127.0.0.1:" + HttpPort;
            File.WriteAllText(LocalServerPaths.ServerUrlFile, url, Encoding.UTF8);
        }

        public static void DumpToConsole()
        {
            var path = LocalServerPaths.ConfigFile;
            Console.WriteLine("config file: " + path);
            Console.WriteLine("exists:      " + File.Exists(path));
            if (File.Exists(path))
            {
                var raw = File.ReadAllText(path, Encoding.UTF8);
                Console.WriteLine("raw (" + raw.Length + " chars): " + raw);
            }

            // The printed values come from a full Load, so they include ini and environment
            // overrides, not just the raw file shown above.
            var cfg = Load();
            Console.WriteLine("httpPort:    " + cfg.HttpPort);
            Console.WriteLine("cloudApiUrl: " + cfg.CloudApiUrl);
        }

        /// <summary>
        /// If the text parses as a JSON object with at least one entry, only the dictionary path
        /// runs. Otherwise the text is treated as key=value lines and then scanned by regex, so a
        /// regex hit overrides a line value.
        /// </summary>
        private static void ApplyFromText(LocalServerConfig config, string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }

            var dict = JsonHelper.ParseObject(text);
            if (dict.Count > 0)
            {
                ApplyFromDictionary(config, dict);
                return;
            }

            ApplyFromKeyValueLines(config, text);
            ApplyFromJsonRegex(config, text);
        }

        private static void ApplyFromJsonRegex(LocalServerConfig config, string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }

            // This catches a port inside broken JSON that ParseObject rejected; for example,
            // `{"httpPort": 5000,` still sets the port to 5000. Only the first match counts.
            var portMatch = Regex.Match(text, "\"httpPort\"\\s*:\\s*(\\d+)", RegexOptions.IgnoreCase);
            int port;
            if (portMatch.Success && int.TryParse(portMatch.Groups[1].Value, out port) && port > 0)
            {
                config.HttpPort = port;
            }

            // This captures the first quoted value up to the next double quote, so a value
            // containing an escaped quote is cut short.
            var urlMatch = Regex.Match(text, "\"cloudApiUrl\"\\s*:\\s*\"([^\"]+)\"", RegexOptions.IgnoreCase);
            if (urlMatch.Success && !string.IsNullOrWhiteSpace(urlMatch.Groups[1].Value))
            {
                config.CloudApiUrl = ServerUrlHelper.Normalize(urlMatch.Groups[1].Value);
            }
        }

        /// <summary>
        /// The port and URL change only when the values are valid. RestaurantId and AccessToken are
        /// assigned whatever GetString returns, so they replace earlier values even when the key is
        /// absent.
        /// </summary>
        private static void ApplyFromDictionary(LocalServerConfig config, Dictionary<string, object> dict)
        {
            var port = JsonHelper.GetInt(dict, "httpPort");
            if (port.HasValue && port.Value > 0)
            {
                config.HttpPort = port.Value;
            }

            var url = JsonHelper.GetString(dict, "cloudApiUrl");
            if (!string.IsNullOrWhiteSpace(url))
            {
                config.CloudApiUrl = ServerUrlHelper.Normalize(url);
            }

            config.RestaurantId = JsonHelper.GetString(dict, "restaurantId");
            config.AccessToken = JsonHelper.GetString(dict, "accessToken");
        }

        private static void ApplyFromKeyValueLines(LocalServerConfig config, string text)
        {
            var lines = text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var raw in lines)
            {
                var line = raw.Trim().TrimStart('\uFEFF');
                // Lines starting with "{" are skipped, so JSON text passed here as a fallback adds
                // nothing through this parser.
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)
                    || line.StartsWith("{", StringComparison.Ordinal))
                {
                    continue;
                }

                // The line splits at the first '=', so a value may itself contain '='. A line with
                // no key (eq is 0) or no '=' (eq is -1) is ignored.
                var eq = line.IndexOf('=');
                if (eq <= 0)
                {
                    continue;
                }

                var key = line.Substring(0, eq).Trim();
                var value = line.Substring(eq + 1).Trim();
                // One pair of surrounding quotes is removed; for example, `"abc"` becomes abc. A
                // lone `"` is kept, because its length is 1.
                if (value.StartsWith("\"", StringComparison.Ordinal)
                    && value.EndsWith("\"", StringComparison.Ordinal)
                    && value.Length >= 2)
                {
                    value = value.Substring(1, value.Length - 2);
                }

                // Keys match case-insensitively and unknown keys are ignored. When a key repeats,
                // the last line wins.
                if (string.Equals(key, "httpPort", StringComparison.OrdinalIgnoreCase))
                {
                    int port;
                    if (int.TryParse(value, out port) && port > 0)
                    {
                        config.HttpPort = port;
                    }
                }
                else if (string.Equals(key, "cloudApiUrl", StringComparison.OrdinalIgnoreCase))
                {
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        config.CloudApiUrl = ServerUrlHelper.Normalize(value);
                    }
                }
                else if (string.Equals(key, "restaurantId", StringComparison.OrdinalIgnoreCase))
                {
                    config.RestaurantId = value;
                }
                else if (string.Equals(key, "accessToken", StringComparison.OrdinalIgnoreCase))
                {
                    config.AccessToken = value;
                }
            }
        }

        private static void ApplyEnvironmentOverrides(LocalServerConfig config)
        {
            var cloud = Environment.GetEnvironmentVariable("TELREVIO_CLOUD_URL");
            if (!string.IsNullOrWhiteSpace(cloud))
            {
                config.CloudApiUrl = ServerUrlHelper.Normalize(cloud);
            }

            var port = Environment.GetEnvironmentVariable("TELREVIO_HTTP_PORT");
            int parsed;
            // The value is trimmed before parsing. A non-numeric, zero or negative value leaves
            // the port unchanged.
            if (!string.IsNullOrWhiteSpace(port) && int.TryParse(port.Trim(), out parsed) && parsed > 0)
            {
                config.HttpPort = parsed;
            }
        }

        /// <summary>
        /// The environment variable is read here too, so the default already reflects it before any
        /// file is applied.
        /// </summary>
        private static string ResolveDefaultCloudUrl()
        {
            var env = Environment.GetEnvironmentVariable("TELREVIO_CLOUD_URL");
            if (!string.IsNullOrWhiteSpace(env))
            {
                return ServerUrlHelper.Normalize(env);
            }

            // Local Host PC default: same machine (not the store Tablet LAN IP).
            return ServerUrlHelper.Normalize("http://127.0.0.1:4000");
        }
    }
}
