namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>Parsed calendar search span: kind, start/end and their textual forms.</summary>
public readonly record struct CalendarSearchRangeOutcome(
    CalendarSearchRangeKind Kind,
    DateTime Start,
    DateTime End,
    string StartText,
    string EndText);
