namespace Lanrera.Windows.Imap.Sync;

/// <summary>지금 구간의 동기화 요약값 한 세트(순수 값).</summary>
/// <remarks>
/// 값이 없는 자리는 <c>"-"</c>, 못 읽은 자리는 <c>"?"</c> — 화면을 빈칸/0건으로 꾸미지 않는다.
/// </remarks>
public readonly record struct SyncWindowSummary(
    int    Failures,
    string FailureKinds,
    string LastOk,
    string Blocked)
{
    public static SyncWindowSummary Empty { get; } = new(0, "-", "-", "-");
    /// <summary>
    /// Failures -1 separates "could not read" from Empty's 0.
    /// </summary>
    public static SyncWindowSummary Unknown { get; } = new(-1, "?", "?", "?");
}
