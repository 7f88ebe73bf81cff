/*
 * Wraps one workflow variable as a kind tag plus an untyped payload, so that values of different
 * CLR types can be stored, converted and compared the same way. From maps arbitrary objects onto a
 * kind, falling back to JSON text. StringValue renders any kind with invariant culture and sorted
 * keys, and the As* properties convert between compatible kinds, returning null otherwise. The
 * constructor is private, so instances come only from the static factories, where Kind and payload
 * type always agree; the unchecked casts below rely on this.
 */
using System.Globalization;
using System.Text.Json;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// 워크플로우 실행 중 변수에 담기는 구조화 데이터.
/// </summary>
public sealed class WorkflowDataValue : IEquatable<WorkflowDataValue>
{
    public WorkflowDataValueKind Kind { get; }

    private readonly object? _payload;

    private WorkflowDataValue(WorkflowDataValueKind kind, object? payload)
    {
        Kind = kind;
        _payload = payload;
    }

    public static WorkflowDataValue Null { get; } = new(WorkflowDataValueKind.Null, null);

    public static WorkflowDataValue String(string v) => new(WorkflowDataValueKind.String, v);
    public static WorkflowDataValue Int(int v) => new(WorkflowDataValueKind.Int, v);
    public static WorkflowDataValue Double(double v) => new(WorkflowDataValueKind.Double, v);
    public static WorkflowDataValue Bool(bool v) => new(WorkflowDataValueKind.Bool, v);
    public static WorkflowDataValue Date(DateTime v) => new(WorkflowDataValueKind.Date, v);
    public static WorkflowDataValue StringArray(IReadOnlyList<string> v) => new(WorkflowDataValueKind.StringArray, v);
    public static WorkflowDataValue IntArray(IReadOnlyList<int> v) => new(WorkflowDataValueKind.IntArray, v);
    public static WorkflowDataValue DictArray(IReadOnlyList<Dictionary<string, string>> v) => new(WorkflowDataValueKind.DictArray, v);
    public static WorkflowDataValue Dictionary(Dictionary<string, WorkflowDataValue> v) => new(WorkflowDataValueKind.Dictionary, v);
    public static WorkflowDataValue JsonData(string json) => new(WorkflowDataValueKind.JsonData, json);

    /// <summary>
    /// Case order matters: an existing WorkflowDataValue is returned as is, and collection cases
    /// match by interface, so arrays and lists of string, int or Dictionary&lt;string, string&gt;
    /// all qualify. A long within int range becomes Int (42L gives Int 42), while 5000000000
    /// becomes the String "5000000000". A Dictionary&lt;string, WorkflowDataValue&gt; matches no
    /// case and goes to TryJson.
    /// </summary>
    public static WorkflowDataValue From(object? value) => value switch
    {
        null => Null,
        WorkflowDataValue wdv => wdv,
        string s => String(s),
        bool b => Bool(b),
        int i => Int(i),
        long l => l is >= int.MinValue and <= int.MaxValue ? Int((int)l) : String(l.ToString(CultureInfo.InvariantCulture)),
        double d => Double(d),
        float f => Double(f),
        DateTime dt => Date(dt),
        IReadOnlyList<string> strs => StringArray(strs),
        IReadOnlyList<int> ints => IntArray(ints),
        IReadOnlyList<Dictionary<string, string>> dicts => DictArray(dicts),
        _ => TryJson(value),
    };

    /// <summary>
    /// If serialization throws, the object's ToString text is used instead, or an empty string if
    /// that returns null.
    /// </summary>
    private static WorkflowDataValue TryJson(object value)
    {
        try
        {
            return JsonData(JsonSerializer.Serialize(value));
        }
        catch
        {
            return String(value.ToString() ?? string.Empty);
        }
    }

    /// <summary>
    /// Returns the raw payload for every kind except Dictionary, which is copied recursively into a
    /// Dictionary&lt;string, object?&gt; of unwrapped values. Null yields null.
    /// </summary>
    public object? AnyValue
    {
        get
        {
            return Kind switch
            {
                WorkflowDataValueKind.String => _payload,
                WorkflowDataValueKind.Int => _payload,
                WorkflowDataValueKind.Double => _payload,
                WorkflowDataValueKind.Bool => _payload,
                WorkflowDataValueKind.Date => _payload,
                WorkflowDataValueKind.StringArray => _payload,
                WorkflowDataValueKind.IntArray => _payload,
                WorkflowDataValueKind.DictArray => _payload,
                WorkflowDataValueKind.Dictionary =>
                    ((Dictionary<string, WorkflowDataValue>)_payload!).ToDictionary(
                        kv => kv.Key,
                        kv => kv.Value.AnyValue),
                WorkflowDataValueKind.JsonData => _payload,
                _ => null,
            };
        }
    }

    /// <summary>
    /// Formats with invariant culture so the output does not depend on the machine locale, and Date
    /// uses the round-trip "o" format. Keys are sorted ordinally, so a DictArray of {b:2, a:1} and
    /// {c:3} renders as "a: 1, b: 2; c: 3". Null renders as an empty string.
    /// </summary>
    public string StringValue
    {
        get
        {
            return Kind switch
            {
                WorkflowDataValueKind.String => (string)_payload!,
                WorkflowDataValueKind.Int => ((int)_payload!).ToString(CultureInfo.InvariantCulture),
                WorkflowDataValueKind.Double => ((double)_payload!).ToString(CultureInfo.InvariantCulture),
                WorkflowDataValueKind.Bool => (bool)_payload! ? "true" : "false",
                WorkflowDataValueKind.Date => ((DateTime)_payload!).ToString("o", CultureInfo.InvariantCulture),
                WorkflowDataValueKind.StringArray =>
                    string.Join(", ", (IReadOnlyList<string>)_payload!),
                WorkflowDataValueKind.IntArray =>
                    string.Join(", ", ((IReadOnlyList<int>)_payload!).Select(i => i.ToString(CultureInfo.InvariantCulture))),
                WorkflowDataValueKind.DictArray =>
                    string.Join("; ", ((IReadOnlyList<Dictionary<string, string>>)_payload!)
                        .Select(d => string.Join(", ", d.OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => $"{kv.Key}: {kv.Value}")))),
                WorkflowDataValueKind.Dictionary =>
                    string.Join(", ", ((Dictionary<string, WorkflowDataValue>)_payload!)
                        .OrderBy(kv => kv.Key, StringComparer.Ordinal)
                        .Select(kv => $"{kv.Key}: {kv.Value.StringValue}")),
                WorkflowDataValueKind.JsonData => (string)_payload!,
                _ => string.Empty,
            };
        }
    }

    public override string ToString() => StringValue;

    public string? AsString => Kind == WorkflowDataValueKind.String ? (string?)_payload : null;

    /// <summary>
    /// A Double converts by a cast that truncates toward zero: 3.9 gives 3 and -3.9 gives -3. A
    /// String must parse as an invariant integer, so "3.0" gives null.
    /// </summary>
    public int? AsInt => Kind switch
    {
        WorkflowDataValueKind.Int => (int)_payload!,
        WorkflowDataValueKind.Double => (int)(double)_payload!,
        WorkflowDataValueKind.String => int.TryParse((string)_payload!, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) ? i : null,
        _ => null,
    };

    public double? AsDouble => Kind switch
    {
        WorkflowDataValueKind.Double => (double)_payload!,
        WorkflowDataValueKind.Int => (double)(int)_payload!,
        WorkflowDataValueKind.String => double.TryParse((string)_payload!, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null,
        _ => null,
    };

    /// <summary>
    /// Any String kind yields a non-null result. Only the exact texts "true" and "1" count as true,
    /// so "True" or "yes" give false. For Int, any nonzero value is true.
    /// </summary>
    public bool? AsBool => Kind switch
    {
        WorkflowDataValueKind.Bool => (bool)_payload!,
        WorkflowDataValueKind.String => (string)_payload! is "true" or "1",
        WorkflowDataValueKind.Int => (int)_payload! != 0,
        _ => null,
    };

    public IReadOnlyList<string>? AsStringArray => Kind == WorkflowDataValueKind.StringArray
        ? (IReadOnlyList<string>)_payload!
        : null;

    public IReadOnlyList<Dictionary<string, string>>? AsDictArray => Kind == WorkflowDataValueKind.DictArray
        ? (IReadOnlyList<Dictionary<string, string>>)_payload!
        : null;

    /// <summary>
    /// Values of different kinds are never equal, so Int 1 and Double 1.0 differ. String and int
    /// arrays are compared element by element. Other kinds use the payload's own Equals, which for
    /// the Dictionary kind is reference equality.
    /// </summary>
    public bool Equals(WorkflowDataValue? other)
    {
        if (other is null || other.Kind != Kind) return false;
        return Kind switch
        {
            WorkflowDataValueKind.StringArray =>
                ((IReadOnlyList<string>)_payload!).SequenceEqual((IReadOnlyList<string>)other._payload!),
            WorkflowDataValueKind.IntArray =>
                ((IReadOnlyList<int>)_payload!).SequenceEqual((IReadOnlyList<int>)other._payload!),
            WorkflowDataValueKind.Null => true,
            _ => Equals(_payload, other._payload),
        };
    }

    public override bool Equals(object? obj) => obj is WorkflowDataValue wdv && Equals(wdv);

    public override int GetHashCode() => HashCode.Combine(Kind, _payload);
}
