namespace Lanrera.Windows.Manager.Auth;

/// <summary>The signed-in Lanrera user as GET /auth/session reports it; SessionToken is the rotated token, if any.</summary>
public sealed class UserSessionDto
{
    public string UserId { get; set; }
    public string Email { get; set; }
    public string? SessionToken { get; set; }
}

/// <summary>State of a requested account deletion: State "pending" until PurgeAfter.</summary>
public sealed class AccountDeletionInfo
{
    public string? State { get; set; }
    public string? PurgeAfter { get; set; }
}

/// <summary>GET /auth/session response body.</summary>
internal sealed class SessionEnvelope
{
    public UserSessionDto? User { get; set; }
    public AccountDeletionInfo? AccountDeletion { get; set; }
    public int? AccountDeletionGraceDays { get; set; }
}
