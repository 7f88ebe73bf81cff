namespace Lanrera.Windows.Manager.Auth;

/// <summary>
/// 서버가 건넨 활성 기기 한 줄 — 식별자·현재 기기 여부·체계(OS)·마지막 사용·로그인 시점.
/// </summary>
public sealed record DeviceSession(
    string Id,
    bool IsCurrent,
    string? Os,
    DateTimeOffset? LastUsed,
    DateTimeOffset? SignedIn);

/// <summary>
/// StatusCode is kept alongside Ok, so callers can tell apart the reasons a listing failed.
/// </summary>
public sealed record DeviceSessionList(
    bool Ok,
    IReadOnlyList<DeviceSession> Devices,
    int StatusCode);

public sealed record DeviceRevokeResult(DeviceRevokeOutcome Outcome, int Revoked);
