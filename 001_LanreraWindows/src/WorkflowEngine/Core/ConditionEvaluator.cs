/*
 * Evaluates workflow filter rules against an execution context, handing rule lists and single
 * rules to FilterRuleTool together with the context's trigger email. When no rules are given, a
 * legacy template condition decides instead. Context-variable rules look up a value from the
 * context and compare it either here or with FilterRuleTool's comparers. The remaining public
 * members pass their arguments straight to FilterRuleTool.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Lanrera.Windows.WorkflowEngine.Config;
using Lanrera.Windows.WorkflowEngine.Executors;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// 조건 평가기 — FilterRuleTool을 감싸는 컨텍스트 진입점.
/// </summary>
public static class ConditionEvaluator
{
    public static bool EvaluateRules(IReadOnlyList<FilterRule>? rules, FilterLogicOperator? logicOperator, WorkflowExecutionContext context, string? legacyCondition = null)
    {
        // 레거시 호환
        if (rules == null || rules.Count == 0)
        {
            // With no rules, a missing or empty legacy condition passes; otherwise its resolved
            // template decides.
            return string.IsNullOrEmpty(legacyCondition) || EvaluateLegacyCondition(legacyCondition!, context);
        }

        // A null operator becomes the enum's default value rather than an error.
        var op = logicOperator.GetValueOrDefault();
        return FilterRuleTool.EvaluateRules(rules, context.TriggerEmail, op, "");
    }

    public static bool EvaluateRule(FilterRule rule, WorkflowExecutionContext context) => FilterRuleTool.EvaluateRule(rule, context.TriggerEmail, "");

    /// <summary>
    /// 컨텍스트 변수에 대한 규칙 평가 — 메일이 아닌 값을 규칙으로 판단해야 할 때 공용 진입점.
    /// 값은 컨텍스트의 문자열/템플릿으로 해석해 메일 필드 해석과 동일한 비교기·대소문자 무시 의미를 공유한다.
    /// </summary>
    public static bool EvaluateContextRule(string key, FilterCondition condition, string value, bool caseSensitive, WorkflowExecutionContext context)
    {
        // A stored non-string value, or a missing key, falls through to resolving the key as a
        // template.
        var fieldValue = context.Retrieve(key) as string
            ?? context.ResolveTemplate("{{" + key + "}}");

        // StartsWith and EndsWith lower-case both sides when case-insensitive, then compare
        // ordinally. Numeric conditions treat unparsable text as 0, so "abc" > "-1" is true. Any
        // condition not listed returns false.
        return condition switch
        {
            FilterCondition.Contains => FilterRuleTool.CompareContains(fieldValue, value, caseSensitive),
            FilterCondition.NotContains => !FilterRuleTool.CompareContains(fieldValue, value, caseSensitive),
            FilterCondition.Equals => FilterRuleTool.CompareEquals(fieldValue, value, caseSensitive),
            FilterCondition.NotEquals => !FilterRuleTool.CompareEquals(fieldValue, value, caseSensitive),
            FilterCondition.StartsWith => (caseSensitive ? fieldValue : fieldValue.ToLowerInvariant()).StartsWith(caseSensitive ? value : value.ToLowerInvariant(), StringComparison.Ordinal),
            FilterCondition.EndsWith => (caseSensitive ? fieldValue : fieldValue.ToLowerInvariant()).EndsWith(caseSensitive ? value : value.ToLowerInvariant(), StringComparison.Ordinal),
            FilterCondition.Regex => FilterRuleTool.MatchesRegex(fieldValue, value),
            FilterCondition.IsTrue => fieldValue.ToLowerInvariant() == "true" || fieldValue == "1",
            FilterCondition.IsFalse => fieldValue.ToLowerInvariant() == "false" || fieldValue == "0" || fieldValue.Length == 0,
            FilterCondition.GreaterThan => ParseDouble(fieldValue) > ParseDouble(value),
            FilterCondition.LessThan => ParseDouble(fieldValue) < ParseDouble(value),
            FilterCondition.GreaterOrEqual => ParseDouble(fieldValue) >= ParseDouble(value),
            FilterCondition.LessOrEqual => ParseDouble(fieldValue) <= ParseDouble(value),
            FilterCondition.Before or FilterCondition.After or FilterCondition.Between or FilterCondition.WithinDays =>
                FilterRuleTool.EvaluateDateCondition(fieldValue, condition, value),
            _ => false
        };
    }

    public static string? ResolveFieldValue(FilterField field, WorkflowExecutionContext context) => FilterRuleTool.ResolveFieldValue(field, context.TriggerEmail, "");

    public static bool CompareContains(string? field, string value, bool caseSensitive) => FilterRuleTool.CompareContains(field, value, caseSensitive);

    public static bool CompareEquals(string? field, string value, bool caseSensitive) => FilterRuleTool.CompareEquals(field, value, caseSensitive);

    public static bool MatchesRegex(string text, string pattern) => FilterRuleTool.MatchesRegex(text, pattern);

    public static bool EvaluateDateCondition(string? fieldValue, FilterCondition condition, string value) => FilterRuleTool.EvaluateDateCondition(fieldValue, condition, value);

    public static bool EvaluateLegacyCondition(string condition, WorkflowExecutionContext context)
    {
        // 간단한 조건 평가: 템플릿 치환 후 비어있지 않으면 true
        var resolved = context.ResolveTemplate(condition);
        // Only the exact strings "false" and "0" count as false here, so "False" passes, unlike
        // the IsFalse rule above.
        return !string.IsNullOrEmpty(resolved) && resolved != "false" && resolved != "0";
    }

    /// <summary>
    /// Invariant culture with NumberStyles.Float allows no thousands separators: "1.5" parses to
    /// 1.5, but "1,5" fails and yields 0.
    /// </summary>
    private static double ParseDouble(string s)
        => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var result) ? result : 0;
}
