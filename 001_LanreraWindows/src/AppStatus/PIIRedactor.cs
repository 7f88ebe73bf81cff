using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Lanrera.Windows.ViewModels;

namespace Lanrera.Windows.AppStatus;

/// 서버 반영 전 마스킹 정책 (PII safe event stream).
///
/// 통과 키 외의 문자열 값에서 Bearer 토큰·JWT·이메일·비밀키·긴 토큰을 가리고,
/// 자유 텍스트 사유는 `LogPrivacy.Shape` 전사로 **모양만** 남긴다.
public static class PIIRedactor
{
    // 필드 통과 표 — 통과 키는 절대 마스킹하지 않음
    private static readonly HashSet<string> ExemptKeys = new()
    {
        "code", "stage", "level", "module", "function", "screen", "file", "correlationId",
        "cid", "appSessionId", "installId", "userIdHash", "accountIdHash", "user_id_hash",
        "account_id_hash", "user_id", "account_id", "appVersion", "osVersion", "deviceModel",
        "locale", "country", "timezone", "tz_offset_min",
        "networkStatus", "isSessionValid", "account_tier", "eventSeq", "ts", "_id",
        "endpoint", "tool_name", "tool_category", "op", "duration_ms", "retryCount",
        "retry_count", "willRetry", "will_retry", "status", "status_code", "attempt",
        "maxAttempts", "params_keys", "result_size", "result_success",
    };

    private static readonly Regex BearerPattern = new(
        @"Bearer\s+[A-Za-z0-9._\-]{20,}", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex JwtPattern = new(
        @"eyJ[A-Za-z0-9_\-]+\.[A-Za-z0-9_\-]+\.[A-Za-z0-9_\-]+", RegexOptions.Compiled);
    private static readonly Regex EmailPattern = new(
        @"[A-Za-z0-9._%+\-]+@[A-Za-z0-9.\-]+\.[A-Za-z]{2,}", RegexOptions.Compiled);
    private static readonly Regex LongTokenPattern = new(
        @"\b[A-Za-z0-9]{40,}\b", RegexOptions.Compiled);

    public static Dictionary<string, object> Redact(Dictionary<string, object> dict)
    {
        var result = new Dictionary<string, object>();
        foreach (var (key, value) in dict)
        {
            // Exempt keys pass through unchanged, even when their values are nested lists or
            // dictionaries.
            if (ExemptKeys.Contains(key))
            {
                result[key] = value;
                continue;
            }
            result[key] = RedactValue(value);
        }
        return result;
    }

    public static string RedactString(string s)
    {
        var result = s;
        // Bearer and JWT run before the long-token rule, so they get their own labels instead of a
        // generic [TOKEN].
        result = BearerPattern.Replace(result, "[BEARER]");
        result = JwtPattern.Replace(result, "[JWT]");
        result = EmailPattern.Replace(result, "[EMAIL]");
        // 비밀키 마스킹 — 텔레메트리 표준 경로에서 함께 적용한다.
        result = LogPrivacy.RedactSecretsForTelemetry(result);
        // This runs last, so the labels already inserted are too short to match forty alphanumeric
        // characters.
        result = LongTokenPattern.Replace(result, "[TOKEN]");
        return result;
    }

    private static object RedactValue(object value)
    {
        switch (value)
        {
            case string s:
                return RedactString(s);
            // Only sequences typed as IEnumerable of object are entered; other collections are
            // returned as they are.
            case IEnumerable<object> list:
                return list.Select(RedactValue).ToList();
            case Dictionary<string, object> dict:
                return Redact(dict);
        }
        return value;
    }

    /// 자유 텍스트 사유(ex.Message·detail·stderr)를 **모양만** 남긴다 — `<…>` 한 토막으로 감싼
    /// `LogPrivacy.Shape` 전사. 이미 한 토막 모양인 값은 다시 감싸지 않는다.
    public static string ShapeReason(string? text)
    {
        // 이미 한 토막으로 표현된 값 ⇒ 재전사 없이 통행.
        // 부분 일치는 통과시키지 않는다 — "실패 <123자>판정"처럼 평문이 섞여 있으면 다시 전사한다.
        if (text is not null && WholeShaped.IsMatch(text))
            return text;
        // Null text is passed straight to LogPrivacy.Shape and wrapped in angle brackets.
        return "<" + LogPrivacy.Shape(text) + ">";
    }

    /// `Exception.Message`는 시스템 로캘 문장이 담길 수 있다 — HRESULT와 모양만 남긴다.
    public static string ShapeException(Exception? ex)
        => ex == null ? "<0자>" : $"hr=0x{ex.HResult:X8} {ShapeReason(ex.Message)}";

    /// 한 행을 보내기 직전에 부르는 재전사 — `deviceModel`을 런타임 값으로 맞추고,
    /// 자유 텍스트를 실을 수 있는 필드(`exception_reason`·`error`·`failure_summary`·`inbox`)를 모양으로 바꾼다.
    /// 재전사 중 실패하면 이 필드들을 전부 `<0자>`로 닫는다.
    public static Dictionary<string, object> ShapeContentFields(Dictionary<string, object> row)
    {
        // The copy keeps the caller's row unchanged; reads below come from the original row and
        // writes go to the copy.
        var d = new Dictionary<string, object>(row);
        try
        {
            if (d.ContainsKey("deviceModel"))
                d["deviceModel"] = TelemetryRuntime.DeviceModel ?? "-";
        }
        catch { d["deviceModel"] = "-"; }

        var contentKeys = new[] { "exception_reason", "error", "failure_summary", "inbox" };
        try
        {
            foreach (var key in contentKeys)
            {
                // Only string values are reshaped; a non-string value under these keys is kept as
                // it is.
                if (!row.TryGetValue(key, out var raw) || raw is not string s) continue;
                d[key] = key switch
                {
                    "exception_reason" => ShapeExceptionText(s),
                    "error" => ShapeErrorText(s),
                    "failure_summary" => ShapeFailureSummary(s),
                    _ => ShapeFolderNames(s),
                };
            }
        }
        catch
        {
            // A failure part way through closes every content field, including any already
            // reshaped.
            foreach (var key in contentKeys)
            {
                if (d.ContainsKey(key)) d[key] = "<0자>";
            }
        }
        return d;
    }

    /// `ShapeException`이 만든 `hr=0x… <N자>` 꼴은 그대로 두고, 그 밖은 재전사한다.
    private static string ShapeExceptionText(string s)
    {
        // A value that starts with "hr=0x" but does not end in a shape piece is reshaped as a
        // whole.
        if (!s.StartsWith("hr=0x", StringComparison.Ordinal) || !ShapedPiece.IsMatch(s))
            return ShapeReason(s);
        return s;
    }

    private static string ShapeErrorText(string s)
    {
        // 이미 모양 토막으로 끝나는 값은 되돌리지 않는다. 그 밖은 `[KIND:K] ` 접두조각만 살리고 본문은 닫는다.
        if (ShapedPiece.IsMatch(s)) return s;
        // Only a prefix at the very start with at most forty characters inside the brackets
        // survives, followed by a single space.
        var kind = KindPrefix.Match(s);
        return kind.Success
            ? kind.Value + ShapeReason(s[kind.Length..])
            : ShapeReason(s);
    }

    /// 도구 실패 요약의 `TOOLNAME:FREETEXT` 조각 — 도구 이름 모양(ASCII·64자 이내)이면 이름은 남기고
    /// 본문만 닫으며, 아니면 조각 전체를 닫는다.
    internal static string ShapeFailureSummary(string s)
    {
        if (String.IsNullOrEmpty(s)) return s;
        var parts = s.Split(" | ");
        for (var i = 0; i < parts.Length; i++)
        {
            var colon = parts[i].IndexOf(':');
            // A colon at index zero or a name that fails the tool name pattern closes the whole
            // piece, colon included.
            parts[i] = colon > 0 && ToolNameRx.IsMatch(parts[i][..colon])
                ? parts[i][..(colon + 1)] + ShapeReason(parts[i][(colon + 1)..])
                : ShapeReason(parts[i]);
        }
        return String.Join(" | ", parts);
    }

    /// `inbox` 필드 재전사 — 쉼표로 나뉜 폴더 이름 중 알려진 폴더(`[Gmail]/`·`[Google Mail]/` 접두어 제외 후 판정)는
    /// 그대로 두고, 임의 경로는 `custom<…>` 모양으로 닫는다.
    internal static string ShapeFolderNames(string? s)
    {
        // Empty or null input is returned unchanged.
        if (String.IsNullOrEmpty(s)) return s!;
        var tokens = s.Split(',');
        for (var i = 0; i < tokens.Length; i++)
        {
            var name = tokens[i].Trim();
            // Empty tokens stay empty, so the comma count and positions are preserved.
            if (name.Length == 0) { tokens[i] = name; continue; }
            if (name.StartsWith("custom<", StringComparison.Ordinal))
            {
                tokens[i] = name;  // 이미 분류된 꼬리 조각 — 재전사해 `custom<custom<0자>>`를 만들지 않음
                continue;
            }
            var canon = name;
            foreach (var p in new[] { "[Gmail]/", "[Google Mail]/" })
                if (canon.StartsWith(p, StringComparison.OrdinalIgnoreCase)) canon = canon[p.Length..];
            tokens[i] = LogPrivacy.IsWellKnownFolder(canon)
                ? name                           // 알려진 폴더 — 그대로
                : "custom" + ShapeReason(name);  // 임의경로형 — `custom<…>` 꼴(모양만, 값 부재)
        }
        return String.Join(",", tokens);
    }

    /// `@`가 든 계정 참조는 해시로 바꾸고, 그 밖은 그대로 둔다.
    public static string NormalizedAccountRef(string value)
        => value.Contains('@') ? TelemetryAccountHash(value) : value;

    /// 계정 식별 값의 SHA-256(소문자 hex). 정규화(Trim·소문자) 후 해시한다.
    /// 64자 hex는 이미 해시이므로 재해시하지 않는다.
    public static string TelemetryAccountHash(string value)
    {
        var n = value.Trim().ToLowerInvariant();
        if (n.Length == 0) return "-";
        // A 64-character hex value counts as already hashed, so hashing is idempotent across
        // repeated calls.
        if (n.Length == 64 && n.All(Uri.IsHexDigit)) return n;
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(n));
        var sb = new StringBuilder(hash.Length * 2);
        foreach (var b in hash) sb.Append(b.ToString("x2"));
        return sb.ToString();
    }

    // 값이 모양 토막(`<N자>` 또는 `<N자·kind>`)으로 끝나는가.
    private static readonly Regex ShapedPiece = new(
        @"<\d+자(?:·[a-z]+)?>$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    // `[KIND:{MessageCode}] ` 접두 표식.
    private static readonly Regex KindPrefix = new(
        @"^\[KIND:[^\]]{1,40}\] ",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    // 도구 이름 모양 판별 — 영숫자·밑줄·점·하이픈, 64자 이내.
    private static readonly Regex ToolNameRx = new(
        @"^[A-Za-z0-9_.\-]{1,64}$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    // 값 전체가 모양 토막 하나인가.
    private static readonly Regex WholeShaped = new(
        @"^<\d+자(?:·[a-z]+)?>$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
}
