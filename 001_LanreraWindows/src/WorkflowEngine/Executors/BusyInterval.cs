namespace Lanrera.Windows.WorkflowEngine.Executors;

/// <summary>
/// 사용자 점유 구간 — 점유는 사용자 기준이다.
/// </summary>
/// <param name="Start">시작(로컬 DateTime).</param>
/// <param name="End">끝(로컬). End ≤ Start인 구간은 길이 0.</param>
/// <param name="IsAllDay">종일 이벤트 여부.</param>
/// <param name="EventId">이벤트 id.</param>
/// <param name="Title">제목.</param>
/// <param name="People">이 구간을 만든 사람들(표시용).</param>
/// <param name="Status">상태 꼬리표(표시 전용).</param>
public readonly record struct BusyInterval(
    DateTime Start, DateTime End, bool IsAllDay,
    string? EventId, string? Title, IReadOnlyCollection<string> People, string? Status = null)
{
    /// <summary>길이 — 끝이 시작 이하면 0.</summary>
    public TimeSpan Duration => End > Start ? End - Start : TimeSpan.Zero;
}
