// Stand-in for the Telrevio cloud backend (the real one can't be had here): JSON helpers over JavaScriptSerializer.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;
using D = System.Collections.Generic.Dictionary<string, object>;

namespace CloudStandIn;

/// <summary>Parsed JSON is held as Dictionary/List&lt;object&gt; so the state can be changed in place.</summary>
internal static class J
{
    private static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

    public static string Write(object value) => Serializer.Serialize(value);

    /// <summary>Never null: invalid, blank or non-object text gives an empty object.</summary>
    public static D Parse(string text)
    {
        try { return Norm(Serializer.DeserializeObject(text ?? "")) as D ?? new D(); }
        catch (ArgumentException) { return new D(); }
    }

    private static object Norm(object value)
    {
        if (value is IDictionary<string, object> dict)
        {
            var copy = new D();
            foreach (var pair in dict) copy[pair.Key] = Norm(pair.Value);
            return copy;
        }
        if (value is IEnumerable list && !(value is string))
        {
            var copy = new List<object>();
            foreach (var item in list) copy.Add(Norm(item));
            return copy;
        }
        return value;
    }

    public static object V(D d, string key) => d != null && d.TryGetValue(key, out var v) ? v : null;
    public static string S(D d, string key) => V(d, key) is object v ? Convert.ToString(v, CultureInfo.InvariantCulture) : null;
    public static D O(D d, string key) => V(d, key) as D;
    public static bool? B(D d, string key) => V(d, key) as bool?;

    /// <summary>The stored list itself (so callers can add to it), or a new empty one.</summary>
    public static List<object> L(D d, string key) => V(d, key) as List<object> ?? new List<object>();

    public static int? I(D d, string key)
    {
        var v = V(d, key);
        try { return v == null ? (int?)null : (int)Math.Round(Convert.ToDecimal(v, CultureInfo.InvariantCulture)); }
        catch (FormatException) { return null; }
    }

    public static decimal M(D d, string key)
    {
        var v = V(d, key);
        try { return v == null ? 0m : Convert.ToDecimal(v, CultureInfo.InvariantCulture); }
        catch (FormatException) { return 0m; }
    }
}
