namespace Lanrera.Windows.WorkflowEngine.Executors;

/// <summary>자유 구간(빈자리구간 산출물) — [Start, End).</summary>
public readonly record struct FreeSlot(DateTime Start, DateTime End);
