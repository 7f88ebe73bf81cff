namespace Lanrera.Windows.AiProposal.Services;

/// <summary>
/// 본문 대기(awaiting-body) 카운트의 내역.
/// ToString 은 게이트·관측·제외 사유·폴더 분포를 한 줄 요약으로 만든다.
/// </summary>
/// <param name="Total">매칭된 관측치 전체(게이트 + 제외)</param>
/// <param name="Gated">게이트를 통과한 메일 수</param>
/// <param name="NoBodyRow">body_text 행 자체가 없는 수</param>
/// <param name="EmptyBody">행은 있으나 본문이 공백뿐인 수</param>
/// <param name="UidLteZero">UID 가 0 이하인 수</param>
/// <param name="Draft">초안 수</param>
/// <param name="ByFolder">게이트 내부 폴더별 분포 — 요약에는 앞의 5개만 표시</param>
/// <param name="Truncated">스캔 상한에 도달해 잘렸는지 — 참이면 관측치는 실제보다 작음</param>
public sealed record AwaitingBodyBreakdown(
    int Total,
    int Gated,
    int NoBodyRow,
    int EmptyBody,
    int UidLteZero,
    int Draft,
    IReadOnlyList<KeyValuePair<string, int>> ByFolder,
    bool Truncated)
{
    public override string ToString()
    {
        // Only the first five folders are shown, in the list's own order, so the caller's ordering
        // decides which appear. An empty list prints a placeholder instead of nothing.
        string folders = ByFolder.Count == 0
            ? "(없음)"
            : string.Join(" · ", ByFolder.Take(5).Select(kv => $"{kv.Key}={kv.Value}"));
        // The excluded count is derived rather than stored. For example, Total 12 and Gated 9
        // print as "제외 3".
        return $"게이트 {Gated} / 관측 {Total} (제외 {Total - Gated})"
            + $" · 행없음 {NoBodyRow} / 내용빈 {EmptyBody} / Uid≤0 {UidLteZero} / 초안 {Draft} · 폴더: {folders}{(Truncated ? " (스캔 상한 도달 — 관측치는 실제보다 작음)" : "")}";
    }
}
