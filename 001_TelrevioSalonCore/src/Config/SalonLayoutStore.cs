/*
 * Saves, loads, imports and exports widget positions as a versioned JSON document. Save and
 * ExportTo share SerializeLayout, and Load and ImportFrom share ParseLayoutJson, which rejects any
 * document whose version is not 11. Load answers null for a missing file, any read or parse error,
 * a different version or no usable widgets. ImportFrom and ExportTo instead throw
 * InvalidOperationException with user-facing messages. Clear deletes the stored file and ignores
 * failures.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Telrevio.Salon.Core.Api;

namespace Telrevio.Salon.Core.Config
{
    public sealed class SalonWidgetBounds
    {
        public string Key { get; set; }
        public int X { get; set; }
        public int Y { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }

        /// <summary>Posición normalizada (0-1) dentro del área de floors; fuente de verdad al restaurar.</summary>
        public decimal? Nx { get; set; }
        public decimal? Ny { get; set; }
        public decimal? Nw { get; set; }
        public decimal? Nh { get; set; }
    }

    /// <summary>
    /// Posición de cada widget de mesa/sección/servicio (tamaño por defecto 200×160).
    /// Se guarda en el equipo (%AppData%\Telrevio\SalonDesktop\layout.json) para este PC.
    /// </summary>
    public static class SalonLayoutStore
    {
        /// <summary>
        /// Written into every saved document and required on read; changing it makes existing
        /// layout.json files and exports load as null.
        /// </summary>
        private const int LayoutVersion = 11;

        private static string LayoutPath
        {
            get { return Path.Combine(DesktopConfig.ConfigDirectory, "layout.json"); }
        }

        public static IList<SalonWidgetBounds> Load()
        {
            if (!File.Exists(LayoutPath))
            {
                return null;
            }

            try
            {
                return ParseLayoutJson(File.ReadAllText(LayoutPath, Encoding.UTF8));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>Lee un archivo de layout exportado (JSON versión 11).</summary>
        public static IList<SalonWidgetBounds> ImportFrom(string path)
        {
            // Each failure surfaces as InvalidOperationException with a Spanish message; read and
            // parse errors keep the original exception as InnerException.
            if (string.IsNullOrEmpty(path))
            {
                throw new InvalidOperationException("Elegí un archivo de layout.");
            }

            if (!File.Exists(path))
            {
                throw new InvalidOperationException("No se encontró el archivo seleccionado.");
            }

            IList<SalonWidgetBounds> parsed;
            try
            {
                parsed = ParseLayoutJson(File.ReadAllText(path, Encoding.UTF8));
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("El archivo no es un layout Telrevio válido.", ex);
            }

            // A version mismatch also arrives here as null, so an export with another version
            // reports the widget-count message rather than a version error.
            if (parsed == null || parsed.Count < 3)
            {
                throw new InvalidOperationException("El layout debe incluir al menos 3 widgets.");
            }

            return parsed;
        }

        public static void ExportTo(string path, IEnumerable<SalonWidgetBounds> widgets)
        {
            if (string.IsNullOrEmpty(path))
            {
                throw new InvalidOperationException("Elegí dónde guardar el layout.");
            }

            if (widgets == null)
            {
                throw new InvalidOperationException("No hay widgets para exportar.");
            }

            // A bare file name has no directory part; then nothing is created, and the file is
            // written relative to the current directory.
            string dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }

            File.WriteAllText(path, SerializeLayout(widgets), Encoding.UTF8);
        }

        public static void Save(IEnumerable<SalonWidgetBounds> widgets)
        {
            // Null is ignored, leaving any existing file untouched. An empty sequence writes a
            // layout with no widgets, which Load later reads as null.
            if (widgets == null)
            {
                return;
            }

            Directory.CreateDirectory(DesktopConfig.ConfigDirectory);
            File.WriteAllText(LayoutPath, SerializeLayout(widgets), Encoding.UTF8);
        }

        private static IList<SalonWidgetBounds> ParseLayoutJson(string json)
        {
            if (string.IsNullOrEmpty(json))
            {
                return null;
            }

            var root = JsonHelper.ParseObject(json);
            // GetInt yields a nullable value, so a missing version compares unequal to 11 and also
            // gives null.
            if (JsonHelper.GetInt(root, "version") != LayoutVersion)
            {
                return null;
            }

            var widgets = new List<SalonWidgetBounds>();
            var list = JsonHelper.GetList(root, "widgets");
            // Entries that are not objects or that lack a key are skipped rather than failing the
            // whole layout.
            foreach (object item in list)
            {
                var dict = item as Dictionary<string, object>;
                if (dict == null)
                {
                    continue;
                }

                string key = JsonHelper.GetString(dict, "key");
                if (string.IsNullOrEmpty(key))
                {
                    continue;
                }

                // Missing pixel values default to 0,0 and 200×160, while normalized values stay
                // null when absent. For example, {"key":"t1","x":10} gives X 10, Y 0, Width 200,
                // Height 160 and Nx null.
                widgets.Add(new SalonWidgetBounds
                {
                    Key = key,
                    X = JsonHelper.GetInt(dict, "x") ?? 0,
                    Y = JsonHelper.GetInt(dict, "y") ?? 0,
                    Width = JsonHelper.GetInt(dict, "w") ?? 200,
                    Height = JsonHelper.GetInt(dict, "h") ?? 160,
                    Nx = JsonHelper.GetDecimalNullable(dict, "nx"),
                    Ny = JsonHelper.GetDecimalNullable(dict, "ny"),
                    Nw = JsonHelper.GetDecimalNullable(dict, "nw"),
                    Nh = JsonHelper.GetDecimalNullable(dict, "nh")
                });
            }

            // An empty result is reported as null, the same as a missing file.
            return widgets.Count > 0 ? widgets : null;
        }

        private static string SerializeLayout(IEnumerable<SalonWidgetBounds> widgets)
        {
            var rows = new List<object>();
            foreach (SalonWidgetBounds widget in widgets)
            {
                // Null widgets and widgets without a key are dropped, matching what
                // ParseLayoutJson skips on read.
                if (widget == null || string.IsNullOrEmpty(widget.Key))
                {
                    continue;
                }

                // Pixel values are always written; unset normalized values are written as explicit
                // nulls.
                rows.Add(new Dictionary<string, object>
                {
                    { "key", widget.Key },
                    { "x", widget.X },
                    { "y", widget.Y },
                    { "w", widget.Width },
                    { "h", widget.Height },
                    { "nx", widget.Nx.HasValue ? (object)widget.Nx.Value : null },
                    { "ny", widget.Ny.HasValue ? (object)widget.Ny.Value : null },
                    { "nw", widget.Nw.HasValue ? (object)widget.Nw.Value : null },
                    { "nh", widget.Nh.HasValue ? (object)widget.Nh.Value : null }
                });
            }

            // exportedAt records the current UTC time in round-trip format; ParseLayoutJson never
            // reads it.
            var root = new Dictionary<string, object>
            {
                { "version", LayoutVersion },
                { "exportedAt", DateTime.UtcNow.ToString("o") },
                { "widgets", rows }
            };

            return JsonHelper.Serialize(root);
        }

        public static void Clear()
        {
            // Any deletion error is swallowed, so a failed Clear leaves the old layout in place
            // without notice.
            try
            {
                if (File.Exists(LayoutPath))
                {
                    File.Delete(LayoutPath);
                }
            }
            catch
            {
            }
        }
    }
}
