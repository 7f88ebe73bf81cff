using System.Collections.Concurrent;
using System.Net.Sockets;
using MailKit;
using MailKit.Net.Imap;
using Lanrera.Windows.Logger;
using Lanrera.Windows.Manager.Auth;
using Lanrera.Windows.Repositories;
using Lanrera.Windows.Utilities;

namespace Lanrera.Windows.Imap;

/// <summary>
/// Authenticated ImapClient factory for this app.
/// </summary>
public sealed partial class LanreraImapClientFactory(
    AccessTokenManager accessTokens,
    ImapLogger log,
    IUserRepository users,
    CredentialStorage credentials)
{
    // A custom-account password read that THROWS (transient I/O on our own
    // key file) means "unknown", NOT "absent", so the connect must fail TYPED
    // as a retryable transport fault rather than as the dead-end terminal
    // "no stored app password" diagnosis.
    internal enum CustomCredentialState { Present, ProvenAbsent, ReadFailed }

    /// <summary>Accounts that have connected once in this process.</summary>
    private static readonly ConcurrentDictionary<string, byte> _connectedOnce = new(StringComparer.Ordinal);

    private readonly AccessTokenManager _accessTokens = accessTokens;
    private readonly ImapLogger _log = log;
    private readonly IUserRepository _users = users;
    private readonly CredentialStorage _credentials = credentials;

    /// <summary>
    /// Always returns null, whatever client is passed.
    /// </summary>
    private static Socket? GetSocket(ImapClient client) => null;

    /// <summary>
    /// Map a credential read to its three-state result. A throw is NOT a proven
    /// absence: an OS exception reading our own on-disk key file is transient,
    /// so it must not be reported as "no stored app password".
    /// </summary>
    internal static CustomCredentialState ClassifyCustomCredential(bool readSucceeded, string? secret) =>
        secret is not null ? CustomCredentialState.Present :
        readSucceeded ? CustomCredentialState.ProvenAbsent :
        CustomCredentialState.ReadFailed;

    /// <summary>The typed transport fault for a credential read that
    /// threw: retryable, and explicitly NOT a claim that no app password is
    /// stored – unlike <see cref="MissingAppPasswordException"/>.</summary>
    internal static InvalidOperationException CredentialReadFailed(string email) =>
        new($"App password read failed for custom account {email} (transient — absence not proven)");
}

/// <summary>
/// Terminal authentication failure for a custom account with NO stored app
/// password. Distinct from a *partial* transport fault on the same
/// path (which carries a different diagnosis so the dead-end "re-add the app
/// password" advice isn't mis-applied).
/// </summary>
public sealed class MissingAppPasswordException : InvalidOperationException
{
    /// <summary>Account whose app password is missing.</summary>
    public string Email { get; }
    /// <summary>Create a new instance.</summary>
    /// <param name="email">The email.</param>
    public MissingAppPasswordException(string email) : base($"No app password stored for custom account {email}") => Email = email;
}
