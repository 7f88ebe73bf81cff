/*
 * Decides whether a mail snapshot passes a set of filter rules and explains that decision in one
 * log line. ResolveFieldValue turns each rule's field into a string, and EvaluateRule compares it
 * with the rule's value as text, number or date. EvaluateRules and Explain both skip disabled
 * rules and join the rest with And or Or. Explain masks user-written values as shapes, and only
 * ExplainRulesDetail can unmask them, through the diagnostic toggle.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.WorkflowEngine.Config;
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.WorkflowEngine.Executors;

// 이메일 필터 규칙을 EmailEntitySnapshot 으로 평가로 옮긴 순수 로직.
// 외부 I/O·리플렉션 없이 규칙·스냅샷만 입력으로 받아 결과만 반환한다.
public static class FilterRuleTool
{
    public static bool EvaluateRules(
        IReadOnlyList<FilterRule>? rules,
        EmailEntitySnapshot email,
        FilterLogicOperator logic = FilterLogicOperator.And,
        string mailSummary = "")
    {
        // A null list and a list whose rules are all disabled both let the mail pass, whatever the
        // logic operator.
        if (rules == null) return true;
        var enabledRules = rules.Where(r => r.IsEnabled).ToList();
        if (enabledRules.Count == 0) return true;

        // All stops at the first false rule and Any at the first true one, so the remaining rules
        // are not evaluated.
        return logic == FilterLogicOperator.And
            ? enabledRules.All(r => EvaluateRule(r, email, mailSummary))
            : enabledRules.Any(r => EvaluateRule(r, email, mailSummary));
    }

    /// <summary>
    /// Always masked, so sender names, subjects, attachment names and typed rule values show only
    /// as shapes.
    /// </summary>
    public static string ExplainRules(
        IReadOnlyList<FilterRule>? rules,
        EmailEntitySnapshot email,
        FilterLogicOperator logic = FilterLogicOperator.And,
        string mailSummary = "")
    {
        return Explain(rules, email, logic, mailSummary, raw: false);
    }

    // 진단 모드(전역 토글)에서만 사용 — 평문 원본을 그대로 본다.
    public static string ExplainRulesDetail(
        IReadOnlyList<FilterRule>? rules,
        EmailEntitySnapshot email,
        FilterLogicOperator logic = FilterLogicOperator.And,
        string mailSummary = "")
    {
        // Raw output is used only when the diagnostic toggle reads on; if reading it throws, the
        // masked form is used.
        return Explain(rules, email, logic, mailSummary, raw: SafeDiagnosticOn());
    }

    /// <summary>
    /// Returns 'Logic: part / part', each part reading 'Field Condition value ← shown result' with
    /// 충족 when met and 불충족 otherwise; null or all-disabled lists give fixed messages instead.
    /// </summary>
    private static string Explain(
        IReadOnlyList<FilterRule>? rules,
        EmailEntitySnapshot email,
        FilterLogicOperator logic,
        string mailSummary,
        bool raw)
    {
        if (rules == null) return "규칙 없음";
        var enabled = rules.Where(r => r.IsEnabled).ToList();
        if (enabled.Count == 0) return "켜진 규칙 없음";

        // 트리거(관문)에는 사람 값(발신자·제목·본문·첨부명) 비교가 많다.
        // 일반 모드는 길이·형태만, 진단 모드(raw=true)는 원본을 그대로 보여준다.
        IEnumerable<string> parts = enabled.Select(r =>
        {
            var fieldVal = ResolveFieldValue(r.Field, email, mailSummary);
            var ok = EvaluateRule(r, email, mailSummary);
            // Body shows only its length, even in raw mode. The three person-written fields are
            // quoted only in raw mode and shaped otherwise. All other fields, such as dates and
            // flags, are always quoted through Clip with 60.
            var shown = r.Field is FilterField.Body ? $"(본문 {fieldVal.Length}자)"
                      : r.Field is FilterField.SenderName or FilterField.Subject or FilterField.AttachmentName
                      ? (raw ? $"\"{WorkflowRunTrace.Clip(fieldVal, 60)}\""
                             : $"({LogPrivacy.Shape(fieldVal)})")
                      : $"\"{WorkflowRunTrace.Clip(fieldVal, 60)}\"";
            var val = RuleValueForLog(r, raw);
            return $"{r.Field} {r.Condition} {val} ← {shown} {(ok ? "충족" : "불충족")}";
        });
        return $"{logic}: {string.Join(" / ", parts)}";
    }

    // 규칙의 기준 값(사용자가 적은 값)을 길이·형태로 가린다 — 진단 모드는 원본.
    private static string RuleValueForLog(FilterRule r, bool raw)
    {
        // 참·거짓·숫자·날짜 조건은 임의 값이 아니라 제품이 만든 숫자·일시다 — 가리지 않는다.
        if (r.Condition is FilterCondition.IsTrue or FilterCondition.IsFalse
            or FilterCondition.GreaterThan or FilterCondition.LessThan
            or FilterCondition.GreaterOrEqual or FilterCondition.LessOrEqual
            or FilterCondition.Before or FilterCondition.After
            or FilterCondition.Between or FilterCondition.WithinDays)
            return $"\"{WorkflowRunTrace.Clip(r.Value, 60)}\"";
        // Text conditions like Contains or Regex reach here, so the typed value is quoted only in
        // diagnostic mode.
        return raw ? $"\"{WorkflowRunTrace.Clip(r.Value, 60)}\""
                   : $"({LogPrivacy.ShapeTagged(r.Value)})";
    }

    // 진단 모드 조회가 실패해도 로그 경로가 깨지지 않도록 안전하게만 읽는다.
    private static bool SafeDiagnosticOn()
    {
        try { return DiagnosticMode.IsOn; } catch { return false; }
    }


    /// <summary>
    /// Conditions without a matching case evaluate to false. Null rule fields are not guarded
    /// here.
    /// </summary>
    public static bool EvaluateRule(FilterRule rule, EmailEntitySnapshot email, string mailSummary = "")
    {
        string strField = ResolveFieldValue(rule.Field, email, mailSummary);

        // StartsWith and EndsWith lower both sides with the invariant culture unless
        // CaseSensitive, then compare ordinally. IsFalse also accepts an empty string, so a
        // missing field counts as false. Number conditions read both sides as invariant floats and
        // use 0 for unparseable text, so a field 'abc' GreaterThan '-1' is true because 0 > -1.
        return rule.Condition switch
        {
            FilterCondition.Contains => CompareContains(strField, rule.Value, rule.CaseSensitive),
            FilterCondition.NotContains => !CompareContains(strField, rule.Value, rule.CaseSensitive),
            FilterCondition.Equals => CompareEquals(strField, rule.Value, rule.CaseSensitive),
            FilterCondition.NotEquals => !CompareEquals(strField, rule.Value, rule.CaseSensitive),
            FilterCondition.StartsWith => Prep(strField, rule.CaseSensitive).StartsWith(Prep(rule.Value, rule.CaseSensitive), StringComparison.Ordinal),
            FilterCondition.EndsWith => Prep(strField, rule.CaseSensitive).EndsWith(Prep(rule.Value, rule.CaseSensitive), StringComparison.Ordinal),
            FilterCondition.Regex => MatchesRegex(strField, rule.Value),
            FilterCondition.IsTrue => strField.ToLowerInvariant() == "true" || strField == "1",
            FilterCondition.IsFalse => strField.ToLowerInvariant() == "false" || strField == "0" || strField.Length == 0,
            FilterCondition.GreaterThan => ParseD(strField) > ParseD(rule.Value),
            FilterCondition.LessThan => ParseD(strField) < ParseD(rule.Value),
            FilterCondition.GreaterOrEqual => ParseD(strField) >= ParseD(rule.Value),
            FilterCondition.LessOrEqual => ParseD(strField) <= ParseD(rule.Value),
            FilterCondition.Before or FilterCondition.After or FilterCondition.Between or FilterCondition.WithinDays
                => EvaluateDateCondition(strField, rule.Condition, rule.Value),
            _ => false
        };

        string Prep(string s, bool caseSensitive) =>
            caseSensitive ? s : s.ToLowerInvariant();
        double ParseD(string s) => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0;
    }

    /// <summary>
    /// Body comes from mailSummary, not the snapshot, and ThreadCount is always "1". MailDate uses
    /// the round-trip 'o' format, which EvaluateDateCondition parses back. IsReply checks only
    /// 'Re:' and 'RE:', and IsForward only 'Fwd:', 'FWD:' and 'Fw:', ordinally, so 're:' or 'FW:'
    /// count as neither. Unlisted fields resolve to an empty string.
    /// </summary>
    public static string ResolveFieldValue(FilterField field, EmailEntitySnapshot email, string mailSummary = "")
        => field switch
        {
            FilterField.Subject => email.Subject ?? string.Empty,
            FilterField.Body => mailSummary,
            FilterField.SenderEmail => email.Email ?? string.Empty,
            FilterField.SenderName => email.Sender ?? string.Empty,
            FilterField.SenderDomain => email.SenderDomain ?? string.Empty,
            FilterField.RecipientEmail => email.AccountEmail ?? string.Empty,
            FilterField.CcEmail => email.CcRecipients ?? string.Empty,
            FilterField.HasAttachment => email.HasAttachment ? "true" : "false",
            FilterField.AttachmentName => string.Join(", ", email.AttachmentNames),
            FilterField.MailDate => email.Timestamp?.ToString("o", CultureInfo.InvariantCulture) ?? string.Empty,
            FilterField.ThreadCount => "1",
            FilterField.IsReply =>
                (email.Subject ?? string.Empty).StartsWith("Re:", StringComparison.Ordinal)
                || (email.Subject ?? string.Empty).StartsWith("RE:", StringComparison.Ordinal) ? "true" : "false",
            FilterField.IsForward =>
                (email.Subject ?? string.Empty).StartsWith("Fwd:", StringComparison.Ordinal)
                || (email.Subject ?? string.Empty).StartsWith("FWD:", StringComparison.Ordinal)
                || (email.Subject ?? string.Empty).StartsWith("Fw:", StringComparison.Ordinal) ? "true" : "false",
            _ => string.Empty,
        };

    /// <summary>
    /// The case-insensitive path lowers both sides with the invariant culture and compares
    /// ordinally. An empty rule value is contained in every field, so Contains "" is true and
    /// NotContains "" false for any mail.
    /// </summary>
    public static bool CompareContains(string field, string value, bool caseSensitive)
        => caseSensitive
            ? field.Contains(value, StringComparison.Ordinal)
            : field.ToLowerInvariant().Contains(value.ToLowerInvariant(), StringComparison.Ordinal);

    public static bool CompareEquals(string field, string value, bool caseSensitive)
        => caseSensitive
            ? field == value
            : field.ToLowerInvariant() == value.ToLowerInvariant();

    /// <summary>
    /// A malformed pattern throws inside IsMatch and is caught as no match. Matching is
    /// case-sensitive unless the pattern says otherwise, since the rule's CaseSensitive flag is not
    /// passed.
    /// </summary>
    public static bool MatchesRegex(string text, string pattern)
    {
        try { return Regex.IsMatch(text, pattern); }
        catch { return false; }
    }

    /// <summary>
    /// A field value that cannot be parsed as a date never matches. WithinDays accepts fractional
    /// days: 1.5 means the last 129600 seconds. Between takes "start ~ end" and includes both ends.
    /// </summary>
    public static bool EvaluateDateCondition(string fieldValue, FilterCondition condition, string value)
    {
        if (!DateTimeOffset.TryParse(fieldValue, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var fd))
            return false;

        // WithinDays is true for dates strictly after now minus days×86400 seconds, so '2' means
        // the last 172800 seconds. Before and After are strict. Between needs exactly one '~',
        // since a three-part split fails the list pattern. Any unparseable rule value gives false.
        return condition switch
        {
            FilterCondition.WithinDays => double.TryParse(value, NumberStyles.Float,
                                               CultureInfo.InvariantCulture, out var days)
                                         && fd > DateTimeOffset.UtcNow.AddSeconds(-days * 86400),
            FilterCondition.Before => DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture,
                                          DateTimeStyles.RoundtripKind, out var before) && fd < before,
            FilterCondition.After => DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture,
                                         DateTimeStyles.RoundtripKind, out var after) && fd > after,
            FilterCondition.Between => value.Split('~') is [var from, var to]
                                       && DateTimeOffset.TryParse(from, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var start)
                                       && DateTimeOffset.TryParse(to, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var end)
                                       && fd >= start && fd <= end,
            _ => false
        };
    }

}
