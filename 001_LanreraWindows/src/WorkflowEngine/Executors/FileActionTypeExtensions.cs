using Lanrera.Windows.WorkflowEngine.Config;

namespace Lanrera.Windows.WorkflowEngine.Executors;

/// <summary>처리 유형이 파일을 실제로 건드리는 쓰기인가 — 변환·복사·이동·이름 변경을 가른다.
/// 실행기·어댑터·검증이 같은 기준을 공유하도록 한 곳에 둔다.</summary>
internal static class FileActionTypeExtensions
{
    /// <summary>
    /// Only these action types count as writes; any other FileActionType returns false, so a
    /// new writing type has to be added here.
    /// </summary>
    public static bool NeedsWrite(this FileActionType a) => a is FileActionType.Copy
        or FileActionType.Move or FileActionType.Rename;
}
