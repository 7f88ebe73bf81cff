using System.Collections.Generic;

namespace Lanrera.Windows.Insights;

/// <summary>
/// 讀取路徑頁：逐帳號一列。
/// 「多久才讀」四段分桶與平均分鐘數。
/// </summary>
public sealed record ReadPathRow(
    string Email,
    int TotalReceived,
    int AppReadCount,
    int SystemMarkedCount,
    int ExternalReadCount,
    int UnreadCount,
    double LatencyAvgMinutes,
    double LatencyWithin1h,
    double LatencyWithin4h,
    double LatencyWithin24h,
    double LatencyOver24h,
    int LatencyMeasured,
    int PeakHour,
    int PeakWeekday,
    int AppReadEventCount)
{
    /// <summary>某帳號的空列（無資料時佔位用，Email 與指定一致）。</summary>
    public static ReadPathRow Empty(string email) => new(
        Email: email, TotalReceived: 0, AppReadCount: 0, SystemMarkedCount: 0,
        ExternalReadCount: 0, UnreadCount: 0, LatencyAvgMinutes: 0d,
        LatencyWithin1h: 0d, LatencyWithin4h: 0d, LatencyWithin24h: 0d,
        LatencyOver24h: 0d, LatencyMeasured: 0, PeakHour: 0, PeakWeekday: 0,
        AppReadEventCount: 0);
}

/// <summary>
/// 收件端「已讀特性」計算結果：逐被監看對象一列。
/// </summary>
public sealed record InboundResult(IReadOnlyList<ReadPathRow> PerAccount);

/// <summary>交叉表的一列：某標籤下（類別／寄件者類型／閱讀狀態／時段／星期）的收、寄件與已讀數及比率。</summary>
public sealed record CrossRow(
    string LabelKey,
    int Received,
    int Sent,
    int ReadCount,
    double Ratio);

/// <summary>
/// 「讀信偏好」交叉表：固定五個維度，每個維度一組列。
/// </summary>
public sealed record CrossTableData(
    IReadOnlyList<CrossRow> ByCategory,
    IReadOnlyList<CrossRow> BySenderType,
    IReadOnlyList<CrossRow> ByReadStatus,
    IReadOnlyList<CrossRow> ByHourBlock,
    IReadOnlyList<CrossRow> ByWeekday);

/// <summary>
/// 交叉表計算結果：<see cref="All"/> 是合併表；<see cref="PerAccount"/> 是逐被監看帳號一張。
/// </summary>
public sealed record CrossTableResult(
    CrossTableData All,
    IReadOnlyList<(string Email, CrossTableData Data)> PerAccount);
