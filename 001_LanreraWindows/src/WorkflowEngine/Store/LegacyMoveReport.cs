namespace Lanrera.Windows.WorkflowEngine.Store;

/// <summary>
/// 소유자 환원 이관의 결산. 옮긴 항목, 하위 항목, 다시 붙인 항목, 지운 항목, 남은 워크플로,
/// 고아 id 수와 원본 삭제 여부, 저장 여부를 담는다.
/// </summary>
internal record struct LegacyMoveReport(int Moved, int Children, int Reattached, int Purged,
    int LeftWorkflows, int Orphans, bool LegacyDeleted, bool Saved);
