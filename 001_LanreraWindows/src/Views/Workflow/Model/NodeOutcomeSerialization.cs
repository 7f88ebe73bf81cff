/*
 * Converts node outcome values and kinds to and from JSON, and wraps lists of outcomes in encode
 * and decode helpers. The value converter writes a type tag plus a value whose JSON shape depends
 * on the subtype. It reads that back through a parsed document, using defaults for missing or
 * mistyped fields. The kind converter stores enum names with a lowercase first letter. The list
 * helpers share one compact options instance and map null, empty or failing input to null, so an
 * empty list and a missing list look the same.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lanrera.Windows.Views.Workflow.Model;

/// <summary>
/// <see cref="NodeOutcomeValue"/>의 <c>type</c> 태그 JSON 다형 컨버터. 캐노니컬 형상은
/// <c>{"type":"text","value":…}</c> — 리스트는 JSON 배열 값, key-value 는
/// 객체 배열 값. <c>"kind"</c> 키를 쓰지 않는다.
/// </summary>
public sealed class NodeOutcomeValueJsonConverter : JsonConverter<NodeOutcomeValue>
{
    public override NodeOutcomeValue Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // The whole object is buffered, so "type" may come after "value"; every element read from
        // it is turned into strings, numbers or new lists before the document is disposed on
        // return.
        using var document = JsonDocument.ParseValue(ref reader);
        var root = document.RootElement;
        var type = root.TryGetProperty("type", out var tagElement) ? tagElement.GetString() : null;
        var value = root.TryGetProperty("value", out var valueElement) ? valueElement : (JsonElement?)null;

        // A missing or unknown tag becomes an empty Text, and a value of the wrong JSON kind gives
        // the subtype's default. For example {"type":"count","value":3.5} fails TryGetInt32 and
        // yields Count(0), and {"type":"flag","value":"true"} yields Flag(false) because only a
        // JSON true counts.
        return type switch
        {
            "text" => new NodeOutcomeValue.Text(value is { ValueKind: JsonValueKind.String } v ? v.GetString() ?? "" : ""),
            "stringList" => new NodeOutcomeValue.StringList(ReadStringList(value)),
            "keyValueList" => new NodeOutcomeValue.KeyValueList(ReadKeyValueList(value)),
            "markdown" => new NodeOutcomeValue.Markdown(value is { ValueKind: JsonValueKind.String } m ? m.GetString() ?? "" : ""),
            "dateISO" => new NodeOutcomeValue.DateISO(value is { ValueKind: JsonValueKind.String } d ? d.GetString() ?? "" : ""),
            "count" => new NodeOutcomeValue.Count(value is { ValueKind: JsonValueKind.Number } c && c.TryGetInt32(out var number) ? number : 0),
            "flag" => new NodeOutcomeValue.Flag(value is { ValueKind: JsonValueKind.True }),
            "localizedKey" => new NodeOutcomeValue.LocalizedKey(value is { ValueKind: JsonValueKind.String } l ? l.GetString() ?? "" : ""),
            _ => new NodeOutcomeValue.Text(""),
        };
    }

    /// <summary>
    /// Always writes the tag first and then the value; an unrecognised subtype is written as empty
    /// text, which Read turns back into Text("").
    /// </summary>
    public override void Write(Utf8JsonWriter writer, NodeOutcomeValue value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        switch (value)
        {
            case NodeOutcomeValue.Text text:
                writer.WriteString("type", "text");
                writer.WriteString("value", text.Value);
                break;
            // The list goes out as a bare JSON array under "value", not nested in another object.
            case NodeOutcomeValue.StringList list:
                writer.WriteString("type", "stringList");
                writer.WritePropertyName("value");
                WriteStringList(writer, list.Values);
                break;
            case NodeOutcomeValue.KeyValueList pairs:
                writer.WriteString("type", "keyValueList");
                writer.WritePropertyName("value");
                WriteKeyValueList(writer, pairs.Pairs);
                break;
            case NodeOutcomeValue.Markdown markdown:
                writer.WriteString("type", "markdown");
                writer.WriteString("value", markdown.Value);
                break;
            case NodeOutcomeValue.DateISO dateISO:
                writer.WriteString("type", "dateISO");
                writer.WriteString("value", dateISO.Value);
                break;
            case NodeOutcomeValue.Count count:
                writer.WriteString("type", "count");
                writer.WriteNumber("value", count.Value);
                break;
            case NodeOutcomeValue.Flag flag:
                writer.WriteString("type", "flag");
                writer.WriteBoolean("value", flag.Value);
                break;
            case NodeOutcomeValue.LocalizedKey localized:
                writer.WriteString("type", "localizedKey");
                writer.WriteString("value", localized.Key);
                break;
            default:
                writer.WriteString("type", "text");
                writer.WriteString("value", "");
                break;
        }
        writer.WriteEndObject();
    }

    private static IReadOnlyList<string> ReadStringList(JsonElement? value)
    {
        if (value is not { ValueKind: JsonValueKind.Array } list)
        {
            return Array.Empty<string>();
        }
        var result = new List<string>();
        foreach (var element in list.EnumerateArray())
        {
            // Non-string items keep their raw JSON text, so [1,"a"] reads back as ["1","a"].
            result.Add(element.ValueKind == JsonValueKind.String ? element.GetString() ?? "" : element.ToString());
        }
        return result;
    }

    private static void WriteStringList(Utf8JsonWriter writer, IReadOnlyList<string> values)
    {
        writer.WriteStartArray();
        foreach (var item in values)
        {
            writer.WriteStringValue(item);
        }
        writer.WriteEndArray();
    }

    private static IReadOnlyList<IReadOnlyDictionary<string, string>> ReadKeyValueList(JsonElement? value)
    {
        if (value is not { ValueKind: JsonValueKind.Array } list)
        {
            return Array.Empty<IReadOnlyDictionary<string, string>>();
        }
        var result = new List<IReadOnlyDictionary<string, string>>();
        // Every array item adds one dictionary, and a non-object item adds an empty one, so the
        // list length matches the JSON array.
        foreach (var element in list.EnumerateArray())
        {
            var pair = new Dictionary<string, string>();
            if (element.ValueKind == JsonValueKind.Object)
            {
                foreach (var property in element.EnumerateObject())
                {
                    // Assignment by indexer means a repeated key keeps its last value instead of
                    // throwing; non-string values are stored as raw JSON text.
                    pair[property.Name] = property.Value.ValueKind == JsonValueKind.String
                        ? property.Value.GetString() ?? ""
                        : property.Value.ToString();
                }
            }
            result.Add(pair);
        }
        return result;
    }

    private static void WriteKeyValueList(Utf8JsonWriter writer, IReadOnlyList<IReadOnlyDictionary<string, string>> pairs)
    {
        writer.WriteStartArray();
        foreach (var pair in pairs)
        {
            writer.WriteStartObject();
            // Entries are written in the dictionary's enumeration order, as string values only.
            foreach (var entry in pair)
            {
                writer.WriteString(entry.Key, entry.Value);
            }
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
    }
}

/// <summary>
/// <see cref="NodeOutcomeKind"/> 를 첫 글자만 소문자로 바꾼 문자열로 직렬화한다.
/// </summary>
public sealed class JsonStringEnumConverterLower : JsonConverter<NodeOutcomeKind>
{
    /// <summary>
    /// Expects a string token; null or empty text, and any name that fails to parse, become Generic
    /// rather than an error.
    /// </summary>
    public override NodeOutcomeKind Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var text = reader.GetString();
        if (string.IsNullOrEmpty(text))
        {
            return NodeOutcomeKind.Generic;
        }
        // 소문자 입력을 PascalCase 멤버 이름으로 바꾼 뒤 파싱한다.
        return Enum.TryParse<NodeOutcomeKind>(char.ToUpperInvariant(text[0]) + text[1..], ignoreCase: true, out var parsed)
            ? parsed
            : NodeOutcomeKind.Generic;
    }

    public override void Write(Utf8JsonWriter writer, NodeOutcomeKind value, JsonSerializerOptions options)
    {
        var name = value.ToString();
        // Lowercases only the first letter, so Generic is written as "generic", which Read maps
        // back through its uppercase step.
        writer.WriteStringValue(char.ToLowerInvariant(name[0]) + name[1..]);
    }
}

/// <summary>
/// <see cref="NodeOutcome"/> 목록의 JSON 유틸.
/// </summary>
public static class NodeOutcomeSerialization
{
    /// <summary>
    /// One instance shared by both helpers, writing compact single-line JSON.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = false,
    };

    /// <summary>null/빈 목록은 null 을 돌려준다.</summary>
    public static string? EncodeListToJson(IReadOnlyList<NodeOutcome>? outcomes)
    {
        // Null and empty lists both give null, matching Decode, which also returns null for an
        // empty array.
        if (outcomes is null || outcomes.Count == 0)
        {
            return null;
        }
        try
        {
            return JsonSerializer.Serialize(outcomes, Options);
        }
        catch
        {
            // 직렬화 실패는 null 로 돌려준다.
            return null;
        }
    }

    /// <summary>손상/빈 JSON 은 null.</summary>
    public static IReadOnlyList<NodeOutcome>? DecodeListFromJson(string? json)
    {
        if (string.IsNullOrEmpty(json))
        {
            return null;
        }
        try
        {
            // A JSON null literal yields a null list and "[]" yields an empty one; both end as
            // null below, as does any exception from malformed text.
            var list = JsonSerializer.Deserialize<List<NodeOutcome>>(json, Options);
            return list is { Count: > 0 } ? list : null;
        }
        catch
        {
            return null;
        }
    }
}
