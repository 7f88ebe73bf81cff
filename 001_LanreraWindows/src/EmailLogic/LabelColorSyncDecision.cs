namespace Lanrera.Windows.EmailLogic;

/// <summary>라벨 색 동기화 결정: 동작, 새 로컬 색, 원격에 보낼 값, 기록할 기준 스냅.</summary>
public readonly record struct LabelColorSyncDecision(
    LabelColorSyncAction Action, string? NewLocal, string? Push, string? Baseline);
