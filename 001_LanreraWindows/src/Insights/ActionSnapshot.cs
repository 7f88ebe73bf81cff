using System;
using System.Collections.Generic;
using System.Text.Json;
using Serilog;

namespace Lanrera.Windows.Insights;

// 저장된 액션 JSON(action_json)을 파싱한다.
//
// 두 가지 저장 형태가 있다:
//  1) 최상위 키가 "/"로 시작하는 경우 — "/" 뒤의 이름을 완료 키로 모은다.
//  2) {"action":{...}}처럼 action 객체 안에 들어 있는 경우 — 그 안을 같은 방식으로 본다.
// "approval_run_id" 값이 숫자/문자열/불리언이면 액션이 있는 것으로 본다.
internal readonly record struct ActionSnapshot(bool HasAction, HashSet<string> CompletedKeys)
{
    public static ActionSnapshot Of(string? actionJson)
    {
        var completed = new HashSet<string>(StringComparer.Ordinal);
        // Null or empty JSON yields no action and an empty key set, never an exception.
        if (string.IsNullOrEmpty(actionJson)) return new(false, completed);

        try
        {
            using var doc = JsonDocument.Parse(actionJson);
            var root = doc.RootElement;
            // A root that is an array or scalar is treated like a missing snapshot.
            if (root.ValueKind != JsonValueKind.Object) return new(false, completed);
            if (root.TryGetProperty("action", out var inner) && inner.ValueKind == JsonValueKind.Object)
                root = inner;   // 형태 2 — 액션 변수가 action 안에 들어 있다

            var has = false;
            foreach (var p in root.EnumerateObject())
            {
                // "/" alone adds the empty key; duplicate names collapse in the set.
                if (p.Name.StartsWith('/'))
                    completed.Add(p.Name[1..]);     // 형태 1 — "/" 뒤가 완료 키
                else if (p.Name == "approval_run_id")
                    has = p.Value.ValueKind is JsonValueKind.Number or JsonValueKind.String
                                            or JsonValueKind.True  or JsonValueKind.False;
            }
            return new(has, completed);
        }
        catch (JsonException ex)
        {
            // Only parse errors are caught; logging the length rather than the text keeps stored
            // content out of the log.
            Log.Debug(ex, "[Insight] 액션 JSON 파싱 실패 — 빈 스냅숏으로 본다 len={Len}", actionJson.Length);
            return new(false, completed);
        }
    }
}
