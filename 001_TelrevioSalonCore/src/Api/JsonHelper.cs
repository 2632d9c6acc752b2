using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;

namespace Telrevio.Salon.Core.Api
{
    /// <summary>
    /// JSON helpers on JavaScriptSerializer. Parsing never returns null and never throws on bad
    /// text; the Get* readers accept both parsed JSON and in-memory dictionaries (int, long,
    /// decimal, double, numeric strings, arrays or lists).
    /// </summary>
    public static class JsonHelper
    {
        private static JavaScriptSerializer NewSerializer()
        {
            // The default 2 MB limit is too small for big menus and the desktop bootstrap.
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        }

        /// <summary>Empty dictionary for null, blank, invalid or non-object text.</summary>
        public static Dictionary<string, object> ParseObject(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return new Dictionary<string, object>();
            try
            {
                return NewSerializer().DeserializeObject(json) as Dictionary<string, object>
                    ?? new Dictionary<string, object>();
            }
            catch (ArgumentException)
            {
                return new Dictionary<string, object>();
            }
            catch (InvalidOperationException)
            {
                return new Dictionary<string, object>();
            }
        }

        /// <summary>Empty list for null, blank, invalid or non-array text.</summary>
        public static List<object> ParseArray(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return new List<object>();
            try
            {
                return ToList(NewSerializer().DeserializeObject(json));
            }
            catch (ArgumentException)
            {
                return new List<object>();
            }
            catch (InvalidOperationException)
            {
                return new List<object>();
            }
        }

        public static string Serialize(object value)
        {
            if (value == null) return "null";
            return NewSerializer().Serialize(value);
        }

        public static Dictionary<string, object> GetObject(Dictionary<string, object> o, string key)
        {
            return Raw(o, key) as Dictionary<string, object>;
        }

        /// <summary>Never null: empty when the key is missing or does not hold an array.</summary>
        public static List<object> GetList(Dictionary<string, object> o, string key)
        {
            return ToList(Raw(o, key));
        }

        public static string GetString(Dictionary<string, object> o, string key)
        {
            var v = Raw(o, key);
            if (v == null) return null;
            if (v is string s) return s;
            if (v is bool b) return b ? "true" : "false";
            if (v is DateTime dt) return dt.ToString("o", CultureInfo.InvariantCulture);
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        public static int? GetInt(Dictionary<string, object> o, string key)
        {
            var d = GetDecimalNullable(o, key);
            if (!d.HasValue || d.Value > int.MaxValue || d.Value < int.MinValue) return null;
            return (int)Math.Round(d.Value, MidpointRounding.AwayFromZero);
        }

        public static bool? GetBool(Dictionary<string, object> o, string key)
        {
            var v = Raw(o, key);
            if (v is bool b) return b;
            bool parsed;
            if (v is string s && bool.TryParse(s.Trim(), out parsed)) return parsed;
            return null;
        }

        /// <summary>0 when the key is missing or not a number.</summary>
        public static decimal GetDecimal(Dictionary<string, object> o, string key)
        {
            return GetDecimalNullable(o, key) ?? 0m;
        }

        public static decimal? GetDecimalNullable(Dictionary<string, object> o, string key)
        {
            var v = Raw(o, key);
            if (v == null || v is bool) return null;
            if (v is string s)
            {
                decimal parsed;
                return decimal.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out parsed)
                    ? parsed
                    : (decimal?)null;
            }

            if (!(v is IConvertible)) return null;
            try
            {
                return Convert.ToDecimal(v, CultureInfo.InvariantCulture);
            }
            catch (Exception ex) when (ex is InvalidCastException || ex is OverflowException || ex is FormatException)
            {
                return null;
            }
        }

        private static object Raw(Dictionary<string, object> o, string key)
        {
            object v;
            if (o == null || key == null || !o.TryGetValue(key, out v)) return null;
            return v;
        }

        private static List<object> ToList(object v)
        {
            var list = new List<object>();
            // Strings and objects are enumerable too, but they are not JSON arrays.
            if (v == null || v is string || v is IDictionary || !(v is IEnumerable items)) return list;
            foreach (var item in items) list.Add(item);
            return list;
        }
    }
}
