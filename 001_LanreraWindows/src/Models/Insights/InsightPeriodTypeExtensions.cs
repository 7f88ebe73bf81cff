using System.Collections.Generic;
using System.Linq;

namespace Lanrera.Windows.Models.Insights;

/// <summary>Wire id (raw value) and display name of <see cref="InsightPeriodType"/>.</summary>
public static class InsightPeriodTypeExtensions
{
    private static readonly IReadOnlyDictionary<InsightPeriodType, string> RawValues = new Dictionary<InsightPeriodType, string>
    {
        [InsightPeriodType.Week] = "week",
        [InsightPeriodType.Month] = "month",
        [InsightPeriodType.Year] = "year",
        [InsightPeriodType.All] = "all",
    };

    public static string RawValue(this InsightPeriodType type) => RawValues[type];

    /// <summary>The period of a raw value (case ignored); null when unknown.</summary>
    public static InsightPeriodType? FromRawValue(string? raw)
    {
        if (string.IsNullOrEmpty(raw)) return null;
        foreach (var kv in RawValues)
            if (string.Equals(kv.Value, raw, StringComparison.OrdinalIgnoreCase)) return kv.Key;
        return null;
    }

    /// <summary>Localized name, key insight.period.&lt;raw value&gt;.</summary>
    public static string DisplayName(this InsightPeriodType type) =>
        Lanrera.Windows.Insights.InsightLocalizer.L("insight.period." + type.RawValue());
}
