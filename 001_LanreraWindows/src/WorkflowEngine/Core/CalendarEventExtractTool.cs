namespace Lanrera.Windows.WorkflowEngine.Core;

using System.Globalization;
using System.Text.Json;
using Lanrera.Windows.Utilities;
using Lanrera.Windows.WorkflowEngine.Mcp;

/// <summary>
/// AI로 캘린더 이벤트 한 건을 뽑아내는 도구.
/// 메일 본문을 직접 보지 않고, 요약 단계가 뽑은 후보(CandidateJson)와 사용자 지시
/// (ResolvedPrompt)만으로 제목·일정·종료·장소를 고른다.
/// </summary>
public static class CalendarEventExtractTool
{
    /// <summary>
    /// 프롬프트로 일정 한 건을 JSON으로 요청하고 파싱한다. LLM 실패는 사유를 그대로 돌려준다.
    ///
    /// <paramref name="candidatesJson"/> 요약 단계가 뽑은 후보 JSON. null/공백이면 "[]"가 들어간다.
    ///
    /// <paramref name="referenceDate"/> 프롬프트의 "Today's date"·"Current time"이 쓰는 기준 시각. null이면 로컬 now.
    ///
    /// <paramref name="allowNoDate"/> true면 date: null을 허용하고 오늘로 채우지 말라는 규칙을 넣으며,
    /// 응답에 날짜가 없을 때 결과의 날짜를 비워 둔다. false면 날짜가 없을 때 기준 날짜로 채운다.
    /// </summary>
    public static async Task<CalendarExtractOutcome> ExtractAsync(IWorkflowAiClient ai, string resolvedPrompt, EmailEntitySnapshot email, CancellationToken ct = default, string? candidatesJson = null, DateTime? referenceDate = null, bool allowNoDate = false)
    {
        // The same instant feeds both the prompt and the parse fallback only when referenceDate is
        // given; with null, DateTime.Now is read twice and could straddle midnight.
        var prompt = BuildPrompt(resolvedPrompt, email, candidatesJson, referenceDate ?? DateTime.Now, allowNoDate);
        var outcome = await ai.RequestExtractionOutcomeAsync(prompt, email, ct);
        // A client failure wins over any text; the caller gets the reason and no details.
        if (outcome.FailureReason is { } reason)
        {
            return new CalendarExtractOutcome(null, string.Empty, reason);
        }
        var raw = outcome.TextOrEmpty;
        if (string.IsNullOrEmpty(raw))
        {
            // An empty reply is not a failure: no details, no raw text and no reason.
            return new CalendarExtractOutcome(null, string.Empty, null);
        }
        // Unparseable JSON still returns the raw text with null details, so callers can tell a bad
        // reply from an empty one.
        return new CalendarExtractOutcome(TryParseEventJson(raw, referenceDate ?? DateTime.Now, allowNoDate, out var details) ? details : null, raw, null);
    }

    /// <summary>일정 추출 LLM 요청 프롬프트 — ExtractAsync와 같은 조립.</summary>
    internal static string BuildPrompt(string instruction, EmailEntitySnapshot email, string? candidatesJson, DateTime referenceDate, bool allowNoDate = false)
    {
        // Only null or empty becomes "[]"; a whitespace-only string is passed through as is.
        var candidatesText = string.IsNullOrEmpty(candidatesJson) ? "[]" : candidatesJson;
        // 후보는 3,000자로 자른다.
        candidatesText = TextClip.Prefix(candidatesText, ContentLimits.PromptSummaryPerRow);
        // 시간대를 항상 명시한다: 추출기가 시각을 UTC로 오해하지 않게 한다.
        var tz = TimeZoneInfo.Local;
        // The offset is taken at referenceDate, not now, so a daylight-saving change between the
        // two shows the right offset.
        var offset = tz.GetUtcOffset(referenceDate);
        var sign = offset < TimeSpan.Zero ? "-" : "+";
        var abs = offset.Duration();
        // Hours and minutes of the absolute value keep half-hour zones readable, e.g. -03:30
        // rather than -03:-30.
        var offsetText = $"{sign}{abs.Hours:00}:{abs.Minutes:00}";
        // InvariantCulture 고정 — 로케일에 따라 소수점이 콤마로 포맷되지 않게 한다.
        var offsetHoursText = offset.TotalHours.ToString("0.##", CultureInfo.InvariantCulture);

        // With no instruction the block is omitted entirely, so the prompt has no empty heading.
        var instructionBlock = string.IsNullOrEmpty(instruction) ? string.Empty : "\nAdditional instructions:\n" + instruction + "\n";
        // date 규칙 — allowNoDate=true면 date: null을 허용하고 오늘로 채우지 말라고 지시한다.
        var dateKeyLine = allowNoDate ? "  \"date\": \"YYYY-MM-DD\" or null,\n" : "  \"date\": \"YYYY-MM-DD\",\n";
        // With allowNoDate false there is no date rule, and a missing date is later filled with
        // referenceDate in TryParseEventJson.
        var dateRule = allowNoDate ? "- date: use a date only when the user's instruction or a candidate states or clearly implies one (\"today\", \"next Monday\", \"10/20\"). If neither does, set date to null. Never fall back to today's date.\n" : string.Empty;
        return "Below are the candidate events/dates that the summary step pre-extracted from the email. Based on these\n"
             + "candidates and the user's instruction, decide the details of a single event to register on the calendar.\n"
             + "(The original email body is not provided.)\n"
             + "Respond with the following JSON format only. Do not include any other text.\n"
             + instructionBlock + "\n"
             + "{\n"
             + "  \"title\": \"event title (concise, within 5 words, no markdown)\",\n"
             + "  \"description\": \"summary of details to put in the calendar description field\" or null,\n"
             + dateKeyLine
             + "  \"start_time\": \"HH:mm\" or null,\n"
             + "  \"end_time\": \"HH:mm\" or null,\n"
             + "  \"duration_minutes\": integer or null,\n"
             + "  \"location\": \"place name\" or null,\n"
             + "  \"is_all_day\": true or false\n"
             + "}\n\n"
             + "Rules:\n"
             + "- title: a short title suitable for a typical calendar app. Do not include date/time/location in the title. Examples: \"Team meeting\", \"Lunch\", \"Project sync\"\n"
             + "- description: briefly summarize supplementary info gleaned from the candidates (attendees, agenda, items to bring, etc.). null if there is nothing notable.\n"
             + "- All times are in the \"user's time zone\". Do not convert to UTC.\n"
             + dateRule
             + "- If there is no start_time, set it to null and set is_all_day to true.\n"
             + "- If end_time cannot be inferred, set it to null.\n"
             + "- If there are multiple candidate events, pick the one that best matches the user's instruction; if there is no instruction, pick the clearest event.\n"
             + "- duration_minutes: if the user's instruction or a candidate specifies an event length such as \"2 hours\", \"90 minutes\", \"1 hour 30 minutes\", convert it to an integer number of minutes (e.g., \"2 hours\"→120, \"1 hour 30 minutes\"→90, \"90 minutes\"→90). null if there is no length info.\n"
             + "- For location, use the specific place name mentioned in the candidates as-is.\n\n"
             + "Email subject: " + (email.Subject ?? string.Empty) + "\n"
             + "Candidate events/dates (JSON):\n" + candidatesText + "\n\n"
             + "Today's date: " + referenceDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "\n"
             + "Current time: " + referenceDate.ToString("HH:mm", CultureInfo.InvariantCulture)
             + " (user time zone: " + tz.Id + ", UTC" + offsetText + ", UTC+" + offsetHoursText + ")";
    }

    /// <summary>
    /// Markdown markers are removed before trimming, so "** Lunch **" becomes "Lunch".
    /// </summary>
    public static string SanitizeTitle(string title)
    {
        var cleaned = title.Replace("**", string.Empty).Replace("__", string.Empty).Replace("##", string.Empty).Trim();
        // 첫 줄바꿈 문자 앞까지만 제목으로 쓴다.
        var nl = cleaned.IndexOfAny(Newlines);
        // Any of the Unicode line breaks in Newlines ends the title, not only \n.
        if (nl >= 0)
        {
            cleaned = cleaned[..nl];
        }
        // 제목은 50자로 자른다.
        return TextClip.Prefix(cleaned, 50);
    }

    /// <summary>
    /// 추출 JSON → CalendarEventDetails. JSON 객체로 읽히지 않으면 false.
    /// </summary>
    static bool TryParseEventJson(string raw, DateTime referenceDate, bool allowNoDate, out CalendarEventDetails details)
    {
        details = CalendarEventDetails.Empty;
        // A reply that is not a JSON object leaves details as Empty and returns false.
        using var doc = LLMJSONTool.ParseObject(raw);
        if (doc is null)
        {
            return false;
        }
        var root = doc.RootElement;
        // Empty strings and the literal "null" count as missing, so only then does the reference
        // date fill in.
        var date = N(ReadString(root, "date")) ?? (allowNoDate ? null : referenceDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        var start = N(ReadString(root, "start_time"));
        var loc = ReadString(root, "location");
        // The literal text "null" is dropped, but an empty location string is kept as is.
        var locN = loc is not null && loc != "null" ? loc : null;
        // Only a real JSON boolean counts; a string "true" is treated as absent.
        var isAllDay = root.TryGetProperty("is_all_day", out var allDayEl) && allDayEl.ValueKind is JsonValueKind.True or JsonValueKind.False ? allDayEl.GetBoolean() : (bool?)null;
        // All-day is derived, not trusted: a start time always makes it false, and with no start
        // it is true unless the reply said false explicitly.
        details = new CalendarEventDetails(ReadString(root, "title"), N(ReadString(root, "description")), date, start, N(ReadString(root, "end_time")), ReadDurationMinutes(root), locN, start is null && isAllDay != false);
        return true;
    }

    /// <summary>duration_minutes 읽기: 숫자는 Truncate()로 정수화하고, 정수 문자열도 받는다.
    /// 0 이하·범위 밖·파싱 불가는 null.</summary>
    internal static int? ReadDurationMinutes(JsonElement obj)
    {
        if (!obj.TryGetProperty("duration_minutes", out var durEl))
        {
            return null;
        }
        // The upper bound keeps the int cast from overflowing; 0.5 passes this check but truncates
        // to 0 and is rejected below.
        if (durEl.ValueKind == JsonValueKind.Number && durEl.TryGetDouble(out var durD) && durD > 0d && durD < int.MaxValue)
        {
            var durI = (int)Math.Truncate(durD);
            return durI > 0 ? durI : null;
        }
        // Strings only accept plain integers, so "90.5" or "2 hours" give null.
        if (durEl.ValueKind == JsonValueKind.String && int.TryParse(durEl.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var durS) && durS > 0)
        {
            return durS;
        }
        return null;
    }

    // 빈 문자열과 "null" 문자열을 null로 바꾼다.
    internal static string? N(string? s) => string.IsNullOrEmpty(s) || s == "null" ? null : s;

    static string? ReadString(JsonElement obj, string key)
        => obj.TryGetProperty(key, out var el) && el.ValueKind == JsonValueKind.String ? el.GetString() : null;

    /// <summary>
    /// Covers \n, \r and the other Unicode line and paragraph separators.
    /// </summary>
    static readonly char[] Newlines = ['\n', '\u000B', '\u000C', '\r', '\u0085', '\u2028', '\u2029'];
}
