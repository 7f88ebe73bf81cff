/*
 * Turns stored insight sections and documents into JSON for callers. Section data is kept as a
 * JSON string per section: SetData and GetData encode and decode it through one shared set of
 * options. InsightPayloadBuilder sorts the sections and parses each data string back into a node.
 * It reads title and accounts from document columns or from the summary JSON, then asks
 * InsightMetaBuilder for the meta block. That block decodes five known section types again and
 * pairs their figures with fixed explanation text.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Lanrera.Windows.Models;
using Lanrera.Windows.Models.Insights;

namespace Lanrera.Windows.Insights;

/// <summary>Insight 섹션 데이터용 JSON 직렬화 공통 옵션/헬퍼.</summary>
public static class InsightJson
{
    /// <summary>
    /// Null properties are left out when writing, so absent optional fields never appear as
    /// explicit nulls in stored section data.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Only JsonException is turned into InsightError.JsonEncodingFailed; any other exception from
    /// Serialize reaches the caller unchanged.
    /// </summary>
    public static string Encode<T>(T value)
    {
        try
        {
            return JsonSerializer.Serialize(value, Options);
        }
        catch (JsonException)
        {
            throw InsightError.JsonEncodingFailed();
        }
    }

    /// <summary>
    /// Returns null both for empty input and for malformed JSON, so callers cannot tell missing
    /// data from broken data.
    /// </summary>
    public static T? Decode<T>(string json) where T : class
    {
        if (string.IsNullOrEmpty(json)) return null;
        try
        {
            return JsonSerializer.Deserialize<T>(json, Options);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}

/// <summary>InsightSection 데이터 접근 확장.</summary>
public static class InsightSectionExtensions
{
    /// <summary>type 문자열 → enum (알 수 없으면 null).</summary>
    public static InsightSectionType? TypeOrNull(this InsightSection section)
        => InsightSectionTypeExtensions.FromRawValue(section.SectionType);

    /// <summary>
    /// Replaces DataJson entirely and throws if encoding fails, leaving the previous value in
    /// place.
    /// </summary>
    public static void SetData<T>(this InsightSection section, T value)
        => section.DataJson = InsightJson.Encode(value);

    /// <summary>T가 없거나 JSON이 깨졌으면 null.</summary>
    public static T? GetData<T>(this InsightSection section) where T : class
        => InsightJson.Decode<T>(section.DataJson);
}

/// <summary>
/// 메타정보 공통 빌더 — 섹션 데이터에서 지표와 해석 설명을 모은다.
/// </summary>
public static class InsightMetaBuilder
{
    /// <summary>
    /// Each section type is looked up by raw type string, and only the first match is used. A
    /// section that is missing or whose data fails to decode adds no key, so the result may be
    /// empty.
    /// </summary>
    public static Dictionary<string, object> Build(
        IReadOnlyList<InsightSection> sections, IReadOnlyList<string> accounts)
    {
        var meta = new Dictionary<string, object>();

        // 메일 읽음률 (user_read_rate 섹션)
        var readSection = sections.FirstOrDefault(s => s.SectionType == "user_read_rate");
        var readRate = readSection?.GetData<ReadStatusData>();
        if (readRate is not null)
        {
            // Unread mail is not included: app 5 + system 2 + external 3 gives totalRead 10.
            var totalRead = readRate.AppReadCount + readRate.SystemMarkedReadCount + readRate.ExternalReadCount;
            meta["readTracking"] = new Dictionary<string, object>
            {
                ["totalRead"] = totalRead,
                ["appReadCount"] = readRate.AppReadCount,
                ["externalReadCount"] = readRate.ExternalReadCount,
                ["systemMarkedReadCount"] = readRate.SystemMarkedReadCount,
                ["unreadCount"] = readRate.UnreadCount,
                ["totalReceived"] = readRate.TotalReceived,
                ["overallReadRate"] = readRate.OverallReadRate,
                ["explanation"] =
                    "읽음 여부 판단은 overallReadRate(isRead 기준)를 사용한다. appReadCount는 사용자가 " +
                    "이 앱에서 의식적으로 확인한 메일 수이다. externalReadCount는 웹, 다른 기기 등 앱 " +
                    "외부에서 읽힌 메일 수이다. appReadCount가 낮다고 데이터 품질 문제가 아니다. " +
                    "사용자가 다른 기기에서 주로 읽거나, 앱 사용 기간이 짧으면 낮을 수 있다. 앱 읽음" +
                    "(appReadCount)은 '사용자가 직접 확인한 행위'이므로, 중요 메일 확인 여부 분석에 활" +
                    "용한다. systemMarkedReadCount는 워크플로/동기화가 자동으로 읽음 처리한 수이다.",
            };
        }

        // 자동 메일 비율
        var autoSection = sections.FirstOrDefault(s => s.SectionType == "automated_sender_ratio");
        // The property pattern both null-checks the section and decode result and binds it, so a
        // broken section is skipped silently.
        if (autoSection?.GetData<AutomatedSenderData>() is { } auto)
        {
            meta["automatedMail"] = new Dictionary<string, object>
            {
                ["ratio"] = auto.Ratio,
                ["count"] = auto.AutomatedCount,
                ["explanation"] =
                    "자동 메일은 no-reply, noreply, notification 등 발신자 패턴으로 판별한다. 자동 " +
                    "메일 비율이 높으면 전체 읽음률과 답장률이 낮아 보이지만, 이는 메일 구조의 특성이" +
                    "지 사용자 행동 문제가 아니다. 분석 시 자동 메일과 사람 메일을 분리해서 봐야 한다. " +
                    "자동 메일이라고 무의미한 메일이 아니다. 정부 공고, 배송 알림, 뉴스레터 등 no-reply" +
                    " 발신자지만 사용자에게 중요한 메일이 포함된다.",
            };
        }

        // 카테고리 분류
        var categorySection = sections.FirstOrDefault(s => s.SectionType == "category_breakdown");
        if (categorySection?.GetData<CategoryBreakdownData>() is { } category)
        {
            // Compared after ToLowerInvariant, so "Uncategorized" and "UNCATEGORIZED" both match.
            var uncategorized = category.Items
                .FirstOrDefault(i => i.Name.ToLowerInvariant() == "uncategorized");
            // Reported as 0 when no uncategorized item exists, not left out.
            var uncategorizedRatio = uncategorized?.Ratio ?? 0;
            meta["categoryClassification"] = new Dictionary<string, object>
            {
                ["uncategorizedRatio"] = uncategorizedRatio,
                ["explanation"] =
                    "인박스 분류(카테고리)는 AI가 메일을 분석하면서 할당한다. 앱을 처음 설치하면 최근 " +
                    "100~300건만 AI 분석이 진행되고, 이후 새로 수신되는 메일부터 순차 분류된다. 따라서 " +
                    "이메일을 오래 사용하던 사용자가 앱을 새로 설치하면, 기존에 쌓인 메일 대부분이 " +
                    "uncategorized로 남는다. uncategorized 비율이 높다고 '분류 실패'나 '데이터 품질 " +
                    "문제'가 아니다. 앱 사용 기간이 짧아서 아직 분류가 안 된 것이다. 카테고리 분석 시 " +
                    "uncategorized 비율이 높으면, 분류된 메일만 대상으로 분석하거나, 시간이 지나면 비율이" +
                    " 자연히 낮아진다는 점을 고려해야 한다.",
            };
        }

        // AI 제안 (완료율)
        var replySection = sections.FirstOrDefault(s => s.SectionType == "ai_reply_suggestion");
        if (replySection?.GetData<AIReplySuggestionData>() is { } reply)
        {
            meta["aiSuggestion"] = new Dictionary<string, object>
            {
                ["aiAnalyzedCount"] = reply.AiAnalyzedCount,
                ["replySuggestedCount"] = reply.SuggestedCount,
                ["replyCompletedCount"] = reply.CompletedCount,
                ["explanation"] =
                    "AI 제안(답장/포워드)은 AI가 분석 완료한 메일에 대해서만 발생한다. AI 분석 완료 건수가 전체 수신보다 적은 " +
                    "것은 정상이다. ask ai 상태이거나 processing 중인 메일은 아직 분석이 안 된 것이다. 앱 사용 기간이 " +
                    "짧으면 AI 분석 완료 건수가 적고, 따라서 제안 건수도 적다. '제안 대비 실행률'은 AI 제안의 유용성을 보여주는 " +
                    "지표이다. 실행률이 높으면 AI가 적절한 제안을 하고 있다는 의미이다. 제안 건수가 0이면 AI가 해당 행동을" +
                    " 제안하지 않은 것이지, 기능이 작동하지 않는 것이 아니다.",
            };
        }

        // Burning 분석
        var burningSection = sections.FirstOrDefault(s => s.SectionType == "burning_analysis");
        if (burningSection?.GetData<BurningAnalysisData>() is { } burning)
        {
            meta["burningAnalysis"] = new Dictionary<string, object>
            {
                ["aiAnalyzedCount"] = burning.AiAnalyzedCount,
                ["burningCount"] = burning.BurningCount,
                ["burningReadRate"] = burning.BurningReadRate,
                ["explanation"] =
                    "burning(긴급)은 AI가 분석 완료한 메일 중에서 긴급하다고 판단한 메일이다. 긴급 " +
                    "비율은 전체 수신이 아니라 AI 분석 완료 건수 대비로 계산한다. 긴급 메일의 읽음률이" +
                    " 낮으면 사용자가 중요한 메일을 놓치고 있을 수 있다. 단, 사용자가 status를 변경" +
                    "(checked 등)해도 burning 이력은 보존되므로, 한 번이라도 burning으로 분류된 메일은" +
                    " 집계에 포함된다.",
            };
        }

        return meta;
    }
}

/// <summary>
/// 저장된 insight 문서(JSON 문자열)를 표준 {insight:{...}} 페이로드로 변환.
/// </summary>
public static class InsightPayloadBuilder
{
    /// <summary>
    /// Sections are ordered by their Order field, but the payload's "order" is the position after
    /// sorting. Stored orders 3, 7 and 10 come out as 0, 1 and 2, and ties keep their input order.
    /// </summary>
    public static JsonObject Build(InsightDocument document, IReadOnlyList<InsightSection> sections)
    {
        var meta = InsightDocumentMetaOf(document);
        var orderedSections = new JsonArray();
        var ordered = sections.OrderBy(s => s.Order).ToList();
        for (var i = 0; i < ordered.Count; i++)
        {
            var section = ordered[i];
            var obj = new JsonObject
            {
                ["id"] = section.Id.ToString(),
                ["order"] = i,
                ["type"] = section.SectionType,
            };
            // displayName is added only when the type string maps to a known enum value. Unknown
            // types still appear with their raw "type".
            if (section.TypeOrNull() is { } type)
                obj["displayName"] = type.DisplayName();
            // Valid data is embedded as real JSON. Broken data is kept as a string, so one bad
            // section does not stop the payload.
            obj["data"] = ParseOrRaw(section.DataJson);
            orderedSections.Add(obj);
        }
        var period = new JsonObject
        {
            ["type"] = document.PeriodType,
            ["start"] = Iso(document.PeriodStart),
            ["end"] = Iso(document.PeriodEnd),
        };
        var accounts = new JsonArray();
        foreach (var a in meta.Accounts) accounts.Add(a);

        // The meta block is built from the already sorted list, so the first-match lookups there
        // follow display order.
        return new JsonObject
        {
            ["insight"] = new JsonObject
            {
                ["id"] = document.Id.ToString(),
                ["createdAt"] = Iso(document.GeneratedAt),
                ["title"] = meta.Title,
                ["period"] = period,
                ["accounts"] = accounts,
                ["meta"] = ToJsonNode(InsightMetaBuilder.Build(ordered, meta.Accounts)),
                ["sections"] = orderedSections,
            },
        };
    }

    /// <summary>Title/AccountEmails가 있으면 그것을, 없으면 SummaryJson을 폴백으로 쓴다.</summary>
    public static InsightDocumentMeta InsightDocumentMetaOf(InsightDocument document)
    {
        // Either column alone selects the column path: a title with no accounts yields an empty
        // account list, and SummaryJson is not consulted.
        var hasTitle = !string.IsNullOrEmpty(document.Title);
        var hasAccounts = !string.IsNullOrEmpty(document.AccountEmails);
        if (hasTitle || hasAccounts)
        {
            // The split trims before dropping empties, so "a@x, ,b@y" gives two accounts.
            return new InsightDocumentMeta
            {
                Title = document.Title ?? "",
                Accounts = hasAccounts
                    ? document.AccountEmails!
                        .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                        .ToList()
                    : new List<string>(),
            };
        }
        // Used only when both columns are empty; undecodable summary JSON falls back to an empty
        // title and account list.
        return InsightJson.Decode<InsightDocumentMeta>(document.SummaryJson)
            ?? new InsightDocumentMeta { Title = "", Accounts = new List<string>() };
    }

    private static JsonNode ParseOrRaw(string dataJson)
    {
        // Empty data becomes the JSON string "" rather than null, so "data" is always present.
        if (string.IsNullOrEmpty(dataJson))
            return JsonValue.Create(string.Empty)!;
        try
        {
            return JsonNode.Parse(dataJson)!;
        }
        catch (JsonException)
        {
            // Malformed text is wrapped as a JSON string value instead of failing the whole build.
            return JsonValue.Create(dataJson)!;
        }
    }

    private static JsonNode ToJsonNode(object value)
        => JsonSerializer.SerializeToNode(value, InsightJson.Options)!;

    /// <summary>UTC ISO-8601 문자열(초 해상도).</summary>
    private static string Iso(DateTime dt)
    {
        // Unspecified kinds are taken as already UTC; Local values are converted, and
        // ToUniversalTime leaves Utc values unchanged.
        var utc = dt.Kind == DateTimeKind.Unspecified
            ? DateTime.SpecifyKind(dt, DateTimeKind.Utc)
            : dt;
        utc = utc.ToUniversalTime();
        // The format has no fraction field, so sub-second parts are dropped, not rounded.
        return utc.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
    }
}
