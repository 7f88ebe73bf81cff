using System.Collections;
using System.Text.Json;

namespace Lanrera.Windows.WorkflowEngine.Mcp;

/// <summary>
/// MCP 의 JSON 값 정리 — 어떤 값이든 Dictionary&lt;string, object?&gt; · List&lt;object?&gt; ·
/// string · long · double · bool · null 로만 이루어진 나무로 바꾼다. 직렬화·비교·펜스 처리가 이 모양만 본다.
/// </summary>
public static class McpJson
{
    /// <summary>JSON 텍스트를 객체로 읽는다. 객체가 아니거나 읽을 수 없으면 null.</summary>
    public static Dictionary<string, object?>? ParseObject(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.ValueKind == JsonValueKind.Object
                ? Sanitize(doc.RootElement) as Dictionary<string, object?>
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// 값을 일반 나무로 바꾼다. 사전은 키를 문자열로, 열거는 목록으로, JsonElement 는 그 내용으로,
    /// 그 밖의 객체(레코드·익명 형식 등)는 JSON 으로 직렬화해 다시 읽는다.
    /// </summary>
    public static object? Sanitize(object? value) => value switch
    {
        null => null,
        string s => s,
        bool b => b,
        int or long or short or byte or sbyte or uint or ushort => Convert.ToInt64(value),
        ulong ul => ul <= long.MaxValue ? (long)ul : (double)ul,
        float or double or decimal => Convert.ToDouble(value),
        char c => c.ToString(),
        DateTime dt => dt.ToString("O"),
        DateTimeOffset dto => dto.ToString("O"),
        Guid g => g.ToString(),
        Enum e => e.ToString(),
        JsonElement el => FromElement(el),
        IDictionary dict => FromDictionary(dict),
        IEnumerable seq => seq.Cast<object?>().Select(Sanitize).ToList(),
        _ => FromElement(JsonSerializer.SerializeToElement(value, value.GetType())),
    };

    private static Dictionary<string, object?> FromDictionary(IDictionary dict)
    {
        var result = new Dictionary<string, object?>(StringComparer.Ordinal);
        foreach (DictionaryEntry entry in dict)
            result[entry.Key?.ToString() ?? string.Empty] = Sanitize(entry.Value);
        return result;
    }

    private static object? FromElement(JsonElement el) => el.ValueKind switch
    {
        JsonValueKind.Object => el.EnumerateObject().ToDictionary(p => p.Name, p => FromElement(p.Value), StringComparer.Ordinal),
        JsonValueKind.Array => el.EnumerateArray().Select(FromElement).ToList(),
        JsonValueKind.String => el.GetString(),
        JsonValueKind.Number => el.TryGetInt64(out var l) ? l : el.GetDouble(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        _ => null,
    };
}
