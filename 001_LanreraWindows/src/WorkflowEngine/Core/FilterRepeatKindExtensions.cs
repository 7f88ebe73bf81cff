using Lanrera.Windows.WorkflowEngine.Config;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>Shared helpers for <see cref="FilterRepeatKind"/>.</summary>
public static class FilterRepeatKindExtensions
{
    /// <summary>
    /// Canonical wire value for the given repeat kind. Anything other than
    /// <see cref="FilterRepeatKind.Condition"/> maps to <c>"count"</c>.
    /// </summary>
    public static string RawValue(this FilterRepeatKind kind) => kind switch
    {
        FilterRepeatKind.Count => "count",
        FilterRepeatKind.Condition => "condition",
        _ => "count",
    };
}
