namespace Lanrera.Windows.Imap.Sync;

/// <summary>
/// 單一帳號 Graph delta 同步狀態的快照
/// </summary>
/// <param name="AccountTag">帳號標籤</param>
/// <param name="TimerRunning">計時器是否在執行中</param>
/// <param name="PollingNow">是否正在輪詢中</param>
/// <param name="Rounds">目前窗口內的輪詢輪次</param>
/// <param name="Applied">目前窗口內套用的變更條數</param>
/// <param name="Removed">目前窗口內刪除的條數</param>
/// <param name="FailedLanes">失敗的通道次數</param>
/// <param name="Throttled">被節流的次數</param>
/// <param name="TokenSkips">因 token 而跳過的次數</param>
/// <param name="MaxRoundMs">目前窗口內單輪最長耗時(毫秒)</param>
/// <param name="WindowSinceUtc">目前窗口的 UTC 起始時間</param>
/// <param name="PausedUntilUtc">暫停截止的 UTC 時間,未暫停時為 null</param>
/// <param name="DisabledLanes">已停用的通道數</param>
/// <param name="TokenSkipReason">最近一次 token 跳過的原因</param>
/// <param name="TokenSkipStreak">連續 token 跳過次數</param>
public sealed record GraphDeltaAccountSnapshot(
    string AccountTag,
    bool TimerRunning,
    bool PollingNow,
    int Rounds,
    int Applied,
    int Removed,
    int FailedLanes,
    int Throttled,
    int TokenSkips,
    long MaxRoundMs,
    DateTime WindowSinceUtc,
    DateTime? PausedUntilUtc,
    int DisabledLanes,
    string TokenSkipReason,
    int TokenSkipStreak);
