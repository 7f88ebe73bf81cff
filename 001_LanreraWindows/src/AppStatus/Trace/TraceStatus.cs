namespace Lanrera.Windows.AppStatus.Trace;

/// <summary>trace/span 전용 outcome 값.</summary>
public static class TraceStatus {
    public const string Ok = "ok";              // 정상 완료
    public const string Error = "error";        // 오류 종료
    public const string Cancelled = "cancelled"; // 취소
    public const string Suspended = "suspended"; // 중지

    /// <summary>
    /// Matching is exact and case-sensitive; null and "OK" are both unknown.
    /// </summary>
    public static bool IsKnown(string? s) => s is Ok or Error or Cancelled or Suspended;
}
