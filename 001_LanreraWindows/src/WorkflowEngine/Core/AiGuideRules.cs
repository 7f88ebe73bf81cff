using System;
using System.Collections.Generic;
using System.Linq;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>기능별·안내문별로 요청에 붙는 응답 규칙.
/// &lt;see cref="Format"/&gt;는 규칙 집합을 로그 필드로 옮긴 표기다.</summary>
public static class AiGuideRules
{
    private static readonly string[] None = Array.Empty<string>();

    // 규칙 집합 안의 순서는 Format에서 그대로 쓰인다.
    private static readonly Dictionary<string, string[]> ByFeature = new(StringComparer.Ordinal)
    {
        ["compose"] = [AiRule.LangMatch], ["reply_draft"] = [AiRule.LangMatch],
        ["document"] = [AiRule.LangMatch],
        ["subject"] = [AiRule.LangMatch, AiRule.LenMaxOf(20)], ["document_title"] = [AiRule.LenMaxOf(60)],
        ["filter_judge"] = [AiRule.VerdictToken], ["trigger_judge"] = [AiRule.VerdictToken],
        ["attach_judge"] = [AiRule.VerdictToken], ["judge"] = [AiRule.VerdictToken],
        ["quality_gate"] = [AiRule.VerdictToken],
        ["recipient"] = [AiRule.CountMax, AiRule.NamesOnly],
        ["org_group"] = [AiRule.JsonOnly, AiRule.Schema, AiRule.RefsKnown, AiRule.RefsUnique, AiRule.LenMaxOf(20)],
        ["org_place"] = [AiRule.JsonOnly, AiRule.Schema, AiRule.RefsKnown, AiRule.RefsUnique],
        ["classify"] = [AiRule.LabelsKnown, AiRule.RefsKnown, AiRule.RefsUnique],
        ["sheet_extract"] = [AiRule.JsonOnly, AiRule.RefsKnown, AiRule.Schema],
        ["calendar_extract"] = [AiRule.Schema],
        ["file_pick"] = [AiRule.CandidateKnown, AiRule.ListFormat], ["file_summary"] = [AiRule.LangMatch],
        ["mail_summary"] = [AiRule.LangMatch, AiRule.Schema],
        ["web_extract"] = [AiRule.JsonOnly, AiRule.CandidateKnown, AiRule.RelevanceToken],
        ["attach_filename"] = [AiRule.PathInside],
        ["summary"] = [AiRule.Schema], ["agent_turn"] = [AiRule.ToolSchema, AiRule.LangMatch],
    };

    // 파이프 단계 안내문별 규칙 집합.
    private static readonly Dictionary<string, string[]> ByGuide = new(StringComparer.Ordinal)
    {
        ["workflow.judgment.msg"] = [AiRule.VerdictToken],
        ["tool.judgment.msg"] = [AiRule.VerdictToken], ["tool.meaningfulness.msg"] = [AiRule.VerdictToken],
        ["workflow.compose.msg"] = [AiRule.LangMatch], ["tool.compose.msg"] = [AiRule.LangMatch],
        ["workflow.subject.msg"] = [AiRule.LangMatch, AiRule.LenMaxOf(20)],
        ["workflow.recipient.msg"] = [AiRule.CountMax, AiRule.NamesOnly],
        ["workflow.extract.msg"] = None, ["tool.extract.msg"] = None,
        ["org.group.system"] = [AiRule.JsonOnly, AiRule.Schema, AiRule.RefsKnown, AiRule.RefsUnique, AiRule.LenMaxOf(20)],
        ["org.place.system"] = [AiRule.JsonOnly, AiRule.Schema, AiRule.RefsKnown, AiRule.RefsUnique],
        ["sheet.schema.names"] = [AiRule.JsonOnly], ["sheet.schema.typed"] = [AiRule.JsonOnly, AiRule.Schema],
        ["sheet.cell"] = None, ["sheet.row"] = [AiRule.JsonOnly, AiRule.RefsKnown],
        ["sheet.instructions"] = [AiRule.JsonOnly, AiRule.RefsKnown],
        ["sheet.fill"] = [AiRule.JsonOnly, AiRule.RefsKnown, AiRule.Schema],
        ["file.keyword"] = None, ["file.reformulate"] = None, ["file.pick"] = [AiRule.CandidateKnown],
        ["file.attach.select"] = [AiRule.CandidateKnown, AiRule.ListFormat],
        ["web.expand"] = [AiRule.JsonOnly], ["web.select"] = [AiRule.JsonOnly, AiRule.CandidateKnown],
        ["web.cell"] = None, ["web.classify"] = [AiRule.JsonOnly],
        ["web.page.relevance"] = [AiRule.RelevanceToken],
        ["agent.system"] = [AiRule.ToolSchema, AiRule.LangMatch],
    };

    // 안내문 식별자가 있으면 단계의 규칙만 쓰는 기능.
    private static readonly HashSet<string> GuideScoped = new(StringComparer.Ordinal)
    {
        "sheet_extract", "web_extract",
        "file_pick", "extract",
    };

    /// <summary>기능별 길이 한계, 글자 — <see cref="AiRule.LenMaxOf"/>의 숫자와 같다.</summary>
    private static readonly Dictionary<string, int> MaxCharsByFeature = new(StringComparer.Ordinal)
    {
        ["subject"] = 20, ["document_title"] = 60,
    };

    /// <summary>기능 호출에 붙는 규칙. 알 수 없는 기능이면 선언된 규칙이 없다.
    /// &lt;paramref name="guideIds"/&gt;가 주어지면 그 안내문들의 규칙을 더한다.
    /// 식별자를 모르면 기능의 규칙 집합으로 물러난다.</summary>
    public static IReadOnlyList<string> For(string? feature, IEnumerable<string>? guideIds = null)
    {
        // Any exception while building the set yields an empty set, so callers such as cause
        // analysis then see every rule as absent.
        try
        {
            // The declared array is returned as is when no guide rules apply, so callers must not
            // cast and modify it.
            var declared = feature is not null && ByFeature.TryGetValue(feature, out var d) ? d : None;
            List<string>? stepRules = null;
            if (guideIds is not null)
                foreach (var raw in guideIds)
                {
                    // Null ids and ids missing from the table are skipped, so a list of only
                    // unknown ids falls back to the feature set.
                    if (raw is null) continue;
                    var rules = Lookup(raw);
                    if (rules is null) continue;
                    // The list is created only after a guide id resolves, which is what tells the
                    // feature-only fallback apart from a guide mapped to an empty set.
                    stepRules ??= [];
                    foreach (var rule in rules)
                        if (!stepRules.Contains(rule)) stepRules.Add(rule); // 한 번만
                }
            // A guide mapped to an empty set still counts as resolved: a guide-scoped feature then
            // gets an empty list, the others just the declared rules.
            if (stepRules is null) return declared;
            // 안내문 범위 기능은 단계 규칙만 쓴다.
            if (feature is not null && GuideScoped.Contains(feature)) return stepRules;
            // Declared rules come first and step rules follow without duplicates, e.g. subject
            // with workflow.judgment.msg gives [lang.match,len.max20,verdict.token].
            var union = new List<string>(declared);
            foreach (var rule in stepRules) if (!union.Contains(rule)) union.Add(rule);
            return union;
        }
        catch
        {
            // A lookup failure must not block the response, so it reports no rules instead of
            // throwing.
            return None; // 판정이 응답을 막지 않는다
        }
    }

    /// <summary><paramref name="feature"/>의 규칙 집합이 <paramref name="rule"/>을
    /// 담는가 — 원인 분석이 쓴다.</summary>
    public static bool States(string feature, string rule, IEnumerable<string>? guideIds = null) =>
        For(feature, guideIds).Contains(rule);

    /// <summary><paramref name="feature"/>에 밝혀 둔 길이 한계(글자). 모르는 기능이면
    /// <b>null</b>이다.</summary>
    public static int? MaxChars(string? feature) =>
        feature is not null && MaxCharsByFeature.TryGetValue(feature, out var max) ? max : null;

    /// <summary>규칙 집합의 로그 표기. 규칙이 없으면 <c>[]</c>.</summary>
    public static string Format(IReadOnlyList<string>? rules) =>
        rules is null || rules.Count == 0 ? "[]" : "[" + string.Join(",", rules) + "]";

    /// <summary>안내문 식별자의 규칙 집합 — 정확히 없으면 <c>/</c> 또는 <c>:</c> 앞을
    /// 모체 키로 본다. 표에 없는 식별자는 null.</summary>
    private static string[]? Lookup(string guideId)
    {
        if (ByGuide.TryGetValue(guideId, out var exact)) return exact;
        // Only the part before the first slash or colon is tried, e.g. "sheet.row:3" resolves to
        // sheet.row; an id starting with a separator (end 0) never matches.
        var end = guideId.IndexOfAny(['/', ':']);
        return end > 0 && ByGuide.TryGetValue(guideId[..end], out var prefix) ? prefix : null;
    }
}

/// <summary>응답 규칙의 식별자.</summary>
public static class AiRule
{
    /// <summary>지시의 언어를 따르는 규칙.</summary>
    public const string LangMatch = "lang.match";

    /// <summary>펜스·설명 없이 JSON만.</summary>
    public const string JsonOnly = "json.only";

    /// <summary>응답에 나온 참조가 입력에 있는지.</summary>
    public const string RefsKnown = "refs.known";

    /// <summary>같은 참조가 두 번 나오지 않는지.</summary>
    public const string RefsUnique = "refs.unique";

    /// <summary>JSON 형태.</summary>
    public const string Schema = "json.schema";

    /// <summary>판정 토큰은 정해진 것만 쓴다.</summary>
    public const string VerdictToken = "verdict.token";

    /// <summary>후보에 있는 번호만 쓴다.</summary>
    public const string CandidateKnown = "candidate.known";

    /// <summary>길이 한계 규칙의 접두. 한계는 <see cref="LenMaxOf"/>가 숫자로 붙인다.</summary>
    public const string LenMax = "len.max";

    /// <summary>정해진 라벨만 쓴다.</summary>
    public const string LabelsKnown = "labels.known";

    /// <summary>도구 호출 형태.</summary>
    public const string ToolSchema = "tool.schema";

    /// <summary>항목 수 한계.</summary>
    public const string CountMax = "count.max";

    /// <summary>주어진 경로 안에 머문다.</summary>
    public const string PathInside = "path.inside";

    /// <summary>관련성 토큰.</summary>
    public const string RelevanceToken = "relevance.token";

    /// <summary>이름만 나열한다.</summary>
    public const string NamesOnly = "names.only";

    /// <summary>정해진 목록 표기로 답한다.</summary>
    public const string ListFormat = "list.format";

    /// <summary><paramref name="maxChars"/>를 밝히는 규칙의 식별자, 예:
    /// <c>len.max30</c>.</summary>
    public static string LenMaxOf(int maxChars) =>
        LenMax + maxChars.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary><paramref name="rule"/>이 길이 한계 규칙의 식별자인지 — 숫자가
    /// 붙은 형태까지 본다.</summary>
    public static bool IsLenMax(string? rule) => rule is not null && rule.StartsWith(LenMax, StringComparison.Ordinal);
}

/// <summary>응답 판정의 평가 항목 하나의 결과.</summary>
/// <param name="Rule">평가한 규칙.</param>
/// <param name="Result">결과. <c>pass</c>, <c>fail</c>, <c>skip</c> 가운데 하나다.</param>
public readonly record struct AiCheck(string Rule, string Result)
{
    /// <summary>
    /// Result strings are fixed to pass, fail and skip by these three factories.
    /// </summary>
    public static AiCheck Pass(string rule) => new(rule, "pass");

    public static AiCheck Fail(string rule) => new(rule, "fail");

    public static AiCheck Skip(string rule) => new(rule, "skip");
}

/// <summary>AI 호출 하나의 기록. 필드는 호출 도중에 채워진다.</summary>
/// <param name="Feature">요청을 식별하는 기능 식별자.</param>
/// <param name="Outcome">응답 판정 분류.</param>
/// <param name="Ms">요청을 보낸 때부터 응답을 마무리할 때까지 걸린 밀리초.</param>
public sealed record AiCall(string Feature, string Outcome, long Ms)
{
    public string GuideClient { get; init; } = "-";

    public string GuideUser { get; init; } = "-";

    /// <summary>입력 길이.</summary>
    public string In { get; init; } = "-";

    /// <summary>응답의 글자 수.</summary>
    public string Out { get; init; } = "-";

    /// <summary>응답 형태(JSON)가 맞으면 true.</summary>
    public bool? Json { get; init; }

    /// <summary>실패 원인 값. 범주 뜻은 <see cref="AiCause"/>다.</summary>
    public string? Cause { get; init; }

    /// <summary>원인 판정 근거.</summary>
    public string? CauseBasis { get; init; }

    public string? GuideServer { get; init; }

    public string? GuideSkeleton { get; init; }

    /// <summary>요청에 붙은 규칙.</summary>
    public IReadOnlyList<string>? Rules { get; init; }

    /// <summary>평가 항목 결과, &lt;see cref="AiCheck"/&gt; 참고.</summary>
    public IReadOnlyList<AiCheck>? Checks { get; init; }

    public string? Run { get; init; }

    public string? Note { get; init; }

    /// <summary>기록 수준. null이면 기본 수준을 쓴다.</summary>
    public Serilog.Events.LogEventLevel? Level { get; init; }
}
