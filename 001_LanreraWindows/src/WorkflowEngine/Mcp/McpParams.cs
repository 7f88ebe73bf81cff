/*
 * Reads typed values from a loosely typed parameter dictionary whose values may be CLR primitives,
 * collections, System.Text.Json JsonElement values or JSON text. Each typed accessor looks the key
 * up with Raw and hands the value to a matching As* converter, which returns null when the key is
 * missing or the value's shape isn't handled. The array converters reuse AsString and AsDict on
 * each element and drop elements that come back null.
 */
using System.Text.Json;

namespace Lanrera.Windows.WorkflowEngine.Mcp;

public static class McpParams
{
    /// <summary>
    /// Returns the stored object unconverted, or null for a missing key; it does the same lookup as
    /// the private Raw.
    /// </summary>
    public static object GetValueOrDefault(
        this IReadOnlyDictionary<string, object> p, string key)
        => p.TryGetValue(key, out var v) ? v : null;

    private static object Raw(this IReadOnlyDictionary<string, object> p, string key)
        => p.TryGetValue(key, out var v) ? v : null;

    public static string String(this IReadOnlyDictionary<string, object> p, string key)
        => AsString(Raw(p, key));

    public static int? Int(this IReadOnlyDictionary<string, object> p, string key)
        => AsInt(Raw(p, key));

    public static bool? Bool(this IReadOnlyDictionary<string, object> p, string key)
        => AsBool(Raw(p, key));

    public static IReadOnlyList<string> StringArray(this IReadOnlyDictionary<string, object> p, string key)
        => AsStringArray(Raw(p, key));

    public static IReadOnlyList<Dictionary<string, object>> DictArray(
        this IReadOnlyDictionary<string, object> p, string key)
        => AsDictArray(Raw(p, key));

    public static Dictionary<string, object> Dict(this IReadOnlyDictionary<string, object> p, string key)
        => AsDict(Raw(p, key));

    /// <summary>
    /// Values that don't convert to a string (objects, arrays, JSON null) are dropped, so
    /// {"a":"x","b":3,"c":{}} gives a="x", b="3".
    /// </summary>
    public static Dictionary<string, string> StringDict(this IReadOnlyDictionary<string, object> p, string key)
    {
        var raw = AsDict(Raw(p, key));
        if (raw == null) return null;
        var result = new Dictionary<string, string>();
        foreach (var (k, v) in raw)
        {
            var s = AsString(v);
            if (s != null) result[k] = s;
        }
        return result;
    }

    /// <summary>
    /// A JSON null arrives as a boxed JsonElement, not a CLR null, so Has returns true for it while
    /// String returns null.
    /// </summary>
    public static bool Has(this IReadOnlyDictionary<string, object> p, string key)
        => p.ContainsKey(key) && p[key] != null;

    /// <summary>
    /// JSON numbers keep their raw text, so 1.50 stays "1.50"; booleans become lowercase "true" or
    /// "false"; arrays and objects give null.
    /// </summary>
    public static string AsString(object value) => value switch
    {
        null => null,
        string s => s,
        JsonElement je when je.ValueKind == JsonValueKind.String => je.GetString(),
        JsonElement je when je.ValueKind == JsonValueKind.Number => je.ToString(),
        JsonElement je when je.ValueKind is JsonValueKind.True or JsonValueKind.False
            => je.GetBoolean() ? "true" : "false",
        _ => null
    };

    /// <summary>
    /// Longs and doubles are cast, not range-checked, and fractions truncate toward zero, so 3.9
    /// gives 3; a JSON number tries Int32 first and falls back to a truncated double.
    /// </summary>
    public static int? AsInt(object value) => value switch
    {
        null => null,
        int i => i,
        long l => (int)l,
        double d => (int)d,
        string s => int.TryParse(s, System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out var r) ? r : (int?)null,
        JsonElement je when je.ValueKind == JsonValueKind.Number && je.TryGetInt32(out var i) => i,
        JsonElement je when je.ValueKind == JsonValueKind.Number && je.TryGetDouble(out var d) => (int)d,
        JsonElement je when je.ValueKind == JsonValueKind.String
            && int.TryParse(je.GetString(), out var i) => i,
        _ => null
    };

    /// <summary>
    /// Only the exact strings "true" and "1" are true; any other string, including "True", gives
    /// false rather than null, and longs or JSON numbers give null.
    /// </summary>
    public static bool? AsBool(object value) => value switch
    {
        null => null,
        bool b => b,
        string s => s is "true" or "1",
        int i => i != 0,
        JsonElement je when je.ValueKind is JsonValueKind.True or JsonValueKind.False
            => je.GetBoolean(),
        JsonElement je when je.ValueKind == JsonValueKind.String
            => je.GetString() is "true" or "1",
        _ => null
    };

    /// <summary>
    /// An existing string list is returned as the same instance, while other sequences are copied;
    /// a plain string is not an IEnumerable&lt;string&gt;, so it gives null.
    /// </summary>
    public static IReadOnlyList<string> AsStringArray(object value) => value switch
    {
        null => null,
        IReadOnlyList<string> list => list,
        IEnumerable<string> seq => seq.ToList(),
        IEnumerable<object> seq => seq.Select(AsString).Where(s => s != null).Cast<string>().ToList(),
        JsonElement je when je.ValueKind == JsonValueKind.Array
            => je.EnumerateArray().Select(e => AsString(e)).Where(s => s != null).Cast<string>().ToList(),
        _ => null
    };

    /// <summary>
    /// A Dictionary is returned as the same instance, so changes to it reach the caller's data;
    /// JSON objects become dictionaries whose values are still JsonElements.
    /// </summary>
    public static Dictionary<string, object> AsDict(object value) => value switch
    {
        null => null,
        Dictionary<string, object> d => d,
        IReadOnlyDictionary<string, object> d => d.ToDictionary(kv => kv.Key, kv => kv.Value),
        JsonElement je when je.ValueKind == JsonValueKind.Object
            => je.EnumerateObject().ToDictionary(p => p.Name, p => (object)p.Value),
        string s when LooksLikeJsonObject(s)
            => TryParseObject(s),
        _ => null
    };

    /// <summary>
    /// An empty result becomes null, except in the first branch, which returns an empty list of
    /// dictionaries as it is; any string is tried as JSON, and a parse failure gives null.
    /// </summary>
    public static IReadOnlyList<Dictionary<string, object>> AsDictArray(object value) => value switch
    {
        null => null,
        IEnumerable<Dictionary<string, object>> e => e.ToList(),
        IEnumerable<object> e => e.Select(AsDict).Where(d => d != null).Cast<Dictionary<string, object>>().ToList() is { Count: > 0 } l ? l : null,
        JsonElement je when je.ValueKind == JsonValueKind.Array
            => je.EnumerateArray().Select(e => AsDict(e)).Where(d => d != null).Cast<Dictionary<string, object>>().ToList() is { Count: > 0 } l ? l : null,
        string s
            => TryParseObjectArray(s),
        _ => null
    };

    /// <summary>
    /// The root is cloned because the document is disposed when the using scope ends, while the
    /// returned JsonElements must outlive it; any parse exception gives null.
    /// </summary>
    private static Dictionary<string, object> TryParseObject(string s)
    {
        try
        {
            using var doc = JsonDocument.Parse(s);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
            var root = doc.RootElement.Clone();
            return root.EnumerateObject().ToDictionary(p => p.Name, p => (object)p.Value);
        }
        catch
        {
            return null;
        }
    }

    private static IReadOnlyList<Dictionary<string, object>> TryParseObjectArray(string s)
    {
        try
        {
            using var doc = JsonDocument.Parse(s);
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return null;
            var root = doc.RootElement.Clone();
            // Each element goes through AsDict, so non-object elements are skipped, and a list
            // with none left becomes null.
            var list = root.EnumerateArray().Select(e => AsDict(e)).Where(d => d != null).Cast<Dictionary<string, object>>().ToList();
            return list.Count > 0 ? list : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Only the first non-whitespace character is checked; TryParseObject does the real parse.
    /// </summary>
    private static bool LooksLikeJsonObject(string s)
        => s.TrimStart().StartsWith("{", StringComparison.Ordinal);
}
