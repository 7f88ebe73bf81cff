namespace Lanrera.Windows.ViewModels;

/// <summary>
/// 브라우저 로그인 시작 결과 — 시작됐는지, 아니면 왜 못 했는지(reason 코드와 문구).
/// </summary>
public sealed record LoginStartOutcome(bool Started, string? ReasonCode, string? Message)
{
    /// <summary>브라우저 열림.</summary>
    public static readonly LoginStartOutcome Ok = new(true, null, null);
}
