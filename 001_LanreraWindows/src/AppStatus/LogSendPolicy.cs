using Lanrera.Windows.Utilities;

namespace Lanrera.Windows.AppStatus;

/// <summary>
/// 텔레메트리 전송 정책: 마지막 전송 시각 키, 최소 전송 간격(24h), 큐 최대 크기.
/// </summary>
internal static class LogSendPolicy
{
    public const string LastSentKey = "lanrera.telemetry.last_sent_at";
    public static readonly TimeSpan MinInterval = TimeSpan.FromHours(24);
    /// <summary>
    /// Falls back to 2000 queued items unless the retention policy gives a value for this key.
    /// </summary>
    public static readonly int MaxQueueSize = RetentionPolicy.Count("device.telemetry_queue", 2000);
}
