#nullable enable

using System.Globalization;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using Lanrera.Windows.AppStatus.Sensors;
using Lanrera.Windows.Logger;
using Lanrera.Windows.Manager.Networking;
using Lanrera.Windows.Repositories;
using Lanrera.Windows.Utilities;

namespace Lanrera.Windows.Manager.Auth;

/// <summary>
/// Short-lived OAuth access tokens of the linked Google and Microsoft accounts. The program's own
/// server keeps each account's refresh grant; GET /email/access?email=..&amp;kind=mail|graph hands
/// back an access token, its expiry and what the account is (provider, granted features, account
/// type, mailbox, mailbox-login switch). Tokens are cached until shortly before they expire (the
/// mail token also in the credential store), concurrent requests for one token share one call,
/// and an account the server says must sign in again is marked in <see cref="AccountReauthRegistry"/>.
/// Password (custom) accounts have no token.
/// </summary>
public sealed class AccessTokenManager
{
    internal const string AccessPath = "/email/access";
    private const string GraphMe = "https://graph.microsoft.com/v1.0/me?$select=mail,userPrincipalName";

    /// <summary>A token this close to its expiry is not handed out any more.</summary>
    internal static readonly TimeSpan ExpiryMargin = TimeSpan.FromMinutes(1);
    /// <summary>Auto-refresh renews tokens that expire within this window.</summary>
    internal static readonly TimeSpan RefreshBuffer = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan AutoRefreshPeriod = TimeSpan.FromMinutes(1);

    internal enum TokenKind { Mail, Graph }

    private sealed record CachedToken(string Token, DateTimeOffset ExpiresAt);

    private sealed record Identity(string? Provider, IReadOnlySet<string> Features, string? AccountType, string? Mailbox, bool? LoginAllowed);

    private readonly ApiClient _api;
    private readonly SessionTokenManager _sessionTokens;
    private readonly IUserRepository _users;
    private readonly CredentialStorage _credentials;
    private readonly IHttpClientFactory _httpFactory;
    private readonly AuthLogger _log;

    private readonly object _lock = new();
    private readonly Dictionary<(string, TokenKind), CachedToken> _tokens = new();
    private readonly Dictionary<(string, TokenKind), Task<string?>> _inFlight = new();
    private readonly Dictionary<string, Identity> _identity = new(StringComparer.Ordinal);
    private string? _accountRef;
    private CancellationTokenSource? _autoRefreshCts;

    /// <summary>Clock, replaceable by tests.</summary>
    internal Func<DateTimeOffset> Now { get; set; } = () => DateTimeOffset.UtcNow;

    /// <summary>Raised when what the server said about an account (type, mailbox, features, login switch) changes.</summary>
    public event Action? IdentityCacheUpdated;

    public AccessTokenManager(ApiClient api, SessionTokenManager sessionTokens, IUserRepository users,
                              CredentialStorage credentials, IHttpClientFactory httpFactory, AuthLogger log)
    {
        _api = api;
        _sessionTokens = sessionTokens;
        _users = users;
        _credentials = credentials;
        _httpFactory = httpFactory;
        _log = log;
    }

    private static string Key(string email) => email.Trim().ToLowerInvariant();

    // ── tokens ─────────────────────────────────────────────────────────

    /// <summary>Token for IMAP/SMTP (XOAUTH2) and the provider's own APIs; null when none can be had.</summary>
    public Task<string?> GetAccessTokenAsync(string email) => GetAsync(email, TokenKind.Mail, force: false, nameof(GetAccessTokenAsync));

    /// <summary>Microsoft Graph token; null when none can be had.</summary>
    public Task<string?> GetGraphAccessTokenAsync(string email) => GetAsync(email, TokenKind.Graph, force: false, nameof(GetGraphAccessTokenAsync));

    /// <summary>Skips the cache: a token the mail server just rejected is fetched anew.</summary>
    public Task<string?> ForceRefreshAccessTokenAsync(string email) => GetAsync(email, TokenKind.Mail, force: true, nameof(ForceRefreshAccessTokenAsync));

    private async Task<string?> GetAsync(string email, TokenKind kind, bool force, string function)
    {
        if (string.IsNullOrWhiteSpace(email))
        {
            AuthTokenSensor.EmptyEmail(function, TokenType(kind));
            return null;
        }
        var key = Key(email);
        if (!force && TryCached(key, kind, ExpiryMargin) is { } cached) return cached;

        // Password accounts sign in with their stored secret; the server holds no grant for them.
        var row = await _users.GetAsync(email.Trim()).ConfigureAwait(false);
        if (row is not null && MailProviderPolicy.UsesPasswordAuth(row.Provider)) return null;

        Task<string?> call;
        lock (_lock)
        {
            if (!_inFlight.TryGetValue((key, kind), out call!))
            {
                call = FetchAsync(key, kind, function);
                _inFlight[(key, kind)] = call;
                call.ContinueWith(_ => { lock (_lock) _inFlight.Remove((key, kind)); },
                    CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            }
        }
        return await call.ConfigureAwait(false);
    }

    private string? TryCached(string key, TokenKind kind, TimeSpan margin)
    {
        lock (_lock)
        {
            if (_tokens.TryGetValue((key, kind), out var t) && t.ExpiresAt - Now() > margin) return t.Token;
        }
        if (kind != TokenKind.Mail) return null;
        // A mail token saved by an earlier run is used while it lasts.
        var bundle = _credentials.LoadTokenBundle(key);
        if (bundle is null || string.IsNullOrEmpty(bundle.AccessToken) || bundle.ExpiresAt - Now() <= margin) return null;
        lock (_lock) _tokens[(key, kind)] = new CachedToken(bundle.AccessToken, bundle.ExpiresAt);
        return bundle.AccessToken;
    }

    private async Task<string?> FetchAsync(string key, TokenKind kind, string function)
    {
        if (string.IsNullOrEmpty(_sessionTokens.CurrentToken))
        {
            AuthTokenSensor.SessionTokenNil(function, key, TokenType(kind));
            return null;
        }

        int status;
        string body;
        try
        {
            using var http = _api.CreateClient();
            var path = $"{AccessPath}?email={Uri.EscapeDataString(key)}&kind={TokenType(kind)}";
            using var resp = await http.GetAsync(path).ConfigureAwait(false);
            status = (int)resp.StatusCode;
            body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.Warn("Access token request failed ({Kind}): {Err}", kind, ex.GetType().Name);
            AuthTokenSensor.RequestFailed(function, AccessPath, ex, key);
            return null;
        }

        if (status is < 200 or >= 300)
            return OnRefused(key, kind, function, status, body);

        AccessResponse? res;
        try { res = JsonSerializer.Deserialize<AccessResponse>(body); }
        catch (Exception ex)
        {
            AuthTokenSensor.JsonDecodeFailed(function, AccessPath, ex, key, status);
            return null;
        }
        if (res is null || string.IsNullOrEmpty(res.AccessToken))
        {
            AuthTokenSensor.NoMatchingToken(function, key);
            return null;
        }
        if (!DateTimeOffset.TryParse(res.ExpiresAt, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var expiresAt))
        {
            AuthTokenSensor.ExpiresAtParseFailed(function, res.ExpiresAt ?? "", key);
            return null;
        }

        var provider = MailProviderPolicy.NormalizeToServer(res.Provider);
        lock (_lock) _tokens[(key, kind)] = new CachedToken(res.AccessToken, expiresAt);
        if (kind == TokenKind.Mail)
        {
            try { _credentials.StoreTokenBundle(key, new TokenBundle(res.AccessToken, "", expiresAt, provider ?? "", key)); }
            catch (Exception ex) { _log.Warn("Access token bundle save failed: {Kind}", ex.GetType().Name); }
        }
        UpdateIdentity(key, new Identity(provider,
            new HashSet<string>(res.Features ?? new List<string>(), StringComparer.OrdinalIgnoreCase),
            res.AccountType, res.Mailbox, res.LoginAllowed), res.AccountRef);
        // A token was issued again, so a previously latched "no session" report may fire anew.
        AuthTokenSensor.NotifyTokenRefreshed();
        return res.AccessToken;
    }

    /// <summary>
    /// A refusal whose body carries reauth_required means the provider grant is gone: the account
    /// is marked for sign-in. Any other refusal is reported and leaves the account as it is.
    /// </summary>
    private string? OnRefused(string key, TokenKind kind, string function, int status, string body)
    {
        lock (_lock) _tokens.Remove((key, kind));
        if (body.Contains("reauth_required", StringComparison.OrdinalIgnoreCase))
        {
            string provider;
            lock (_lock) provider = _identity.TryGetValue(key, out var id) ? id.Provider ?? "-" : "-";
            if (kind == TokenKind.Mail) _credentials.RemoveTokenBundle(key);
            AccountReauthRegistry.Shared.Mark(key, $"access_token_refused:{TokenType(kind)}:{status}");
            AuthTokenSensor.ReauthRequired(function, provider, key, AccessPath);
            _log.Warn("Access token refused — sign-in needed ({Kind}, status {Status})", kind, status);
            return null;
        }
        _log.Warn("Access token request status {Status} ({Kind}) body={Body}", status, kind, ApiClient.BodyShapeForLog(body));
        AuthTokenSensor.HttpErrorStatus(function, AccessPath, status, key);
        return null;
    }

    private static string TokenType(TokenKind kind) => kind == TokenKind.Graph ? "graph" : "mail";

    // ── refresh ────────────────────────────────────────────────────────

    /// <summary>Fetches fresh tokens for every linked OAuth account (Graph too for Microsoft ones).</summary>
    public async Task RefreshAllAsync()
    {
        var rows = await _users.ListAllAsync().ConfigureAwait(false);
        foreach (var u in rows)
        {
            if (string.IsNullOrWhiteSpace(u.Email) || MailProviderPolicy.UsesPasswordAuth(u.Provider)) continue;
            await GetAsync(u.Email, TokenKind.Mail, force: true, nameof(RefreshAllAsync)).ConfigureAwait(false);
            if (MailProviderPolicy.NormalizeToServer(u.Provider) == "microsoft")
                await GetAsync(u.Email, TokenKind.Graph, force: true, nameof(RefreshAllAsync)).ConfigureAwait(false);
        }
    }

    /// <summary>Every minute, renews the cached tokens that expire within <see cref="RefreshBuffer"/>.</summary>
    public void StartAutoRefresh()
    {
        CancellationTokenSource cts;
        lock (_lock)
        {
            if (_autoRefreshCts is not null) return;
            cts = _autoRefreshCts = new CancellationTokenSource();
        }
        _ = Task.Run(async () =>
        {
            using var timer = new PeriodicTimer(AutoRefreshPeriod);
            try
            {
                while (await timer.WaitForNextTickAsync(cts.Token).ConfigureAwait(false))
                {
                    foreach (var (key, kind) in ExpiringWithin(RefreshBuffer))
                        await GetAsync(key, kind, force: true, "AutoRefresh").ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { _log.Warn("Access token auto-refresh stopped: {Err}", ex.GetType().Name); }
        });
        _log.Info("Access token auto-refresh started");
    }

    public void StopAutoRefresh()
    {
        CancellationTokenSource? cts;
        lock (_lock)
        {
            cts = _autoRefreshCts;
            _autoRefreshCts = null;
        }
        if (cts is null) return;
        cts.Cancel();
        cts.Dispose();
        _log.Info("Access token auto-refresh stopped");
    }

    /// <summary>
    /// On return to the foreground: local only. Tokens that lapsed while the app slept, or are
    /// about to, are dropped so the next request fetches a fresh one.
    /// </summary>
    public void RefreshTokensOnAppBecameActive()
    {
        var stale = ExpiringWithin(RefreshBuffer);
        lock (_lock)
            foreach (var k in stale) _tokens.Remove(k);
        if (stale.Count > 0) _log.Info("Foreground — {Count} expiring access tokens dropped", stale.Count);
    }

    private List<(string, TokenKind)> ExpiringWithin(TimeSpan window)
    {
        var now = Now();
        lock (_lock)
            return _tokens.Where(p => p.Value.ExpiresAt - now <= window).Select(p => p.Key).ToList();
    }

    /// <summary>
    /// Accounts marked for sign-in whose grant works again (linked on another device, say) get a
    /// token now and lose the mark. Password accounts keep theirs: only a new password helps.
    /// </summary>
    public async Task ReconcileReauthStateAsync()
    {
        foreach (var email in AccountReauthRegistry.Shared.MarkedEmails)
        {
            var row = await _users.GetAsync(email).ConfigureAwait(false);
            if (row is null || MailProviderPolicy.UsesPasswordAuth(row.Provider)) continue;
            var kind = MailProviderPolicy.NormalizeToServer(row.Provider) == "microsoft" ? TokenKind.Graph : TokenKind.Mail;
            var token = await GetAsync(email, kind, force: true, nameof(ReconcileReauthStateAsync)).ConfigureAwait(false);
            if (!string.IsNullOrEmpty(token))
            {
                AccountReauthRegistry.Shared.Clear(email);
                _log.Info("Reauth mark cleared — token issued again");
            }
        }
    }

    /// <summary>Forgets every token and everything the server said about the accounts (sign-out).</summary>
    public void InvalidateCache()
    {
        lock (_lock)
        {
            _tokens.Clear();
            _identity.Clear();
            _accountRef = null;
        }
        IdentityCacheUpdated?.Invoke();
    }

    // ── what the server said about the account ─────────────────────────

    private void UpdateIdentity(string key, Identity next, string? accountRef)
    {
        bool changed;
        lock (_lock)
        {
            changed = !_identity.TryGetValue(key, out var prev)
                      || prev.Provider != next.Provider || prev.AccountType != next.AccountType
                      || prev.Mailbox != next.Mailbox || prev.LoginAllowed != next.LoginAllowed
                      || !prev.Features.SetEquals(next.Features);
            _identity[key] = next;
            if (!string.IsNullOrWhiteSpace(accountRef)) _accountRef = accountRef.Trim();
        }
        if (changed) IdentityCacheUpdated?.Invoke();
    }

    private Identity? IdentityOf(string email)
    {
        if (string.IsNullOrWhiteSpace(email)) return null;
        lock (_lock) return _identity.TryGetValue(Key(email), out var id) ? id : null;
    }

    /// <summary>Feature wire names ("files", "calendar") the account's grant covers; null when not known yet.</summary>
    public IReadOnlySet<string>? GrantedFeatures(string email) => IdentityOf(email)?.Features;

    public bool HasDriveScope(string email)
        => IdentityOf(email) is { Provider: "google" } id && id.Features.Contains("files");

    public bool HasOneDriveScope(string email)
        => IdentityOf(email) is { Provider: "microsoft" } id && id.Features.Contains("files");

    /// <summary>("personal" | "organization", mailbox address) as the server reported them.</summary>
    public (string? accountType, string? mailbox) AccountDisplay(string email)
        => IdentityOf(email) is { } id ? (id.AccountType, id.Mailbox) : (null, null);

    /// <summary>Whether signing in to the mailbox with this address is on; null when not known.</summary>
    public bool? MailboxLoginAllowedFor(string email) => IdentityOf(email)?.LoginAllowed;

    internal void SetMailboxLoginAllowed(string email, bool allowed)
    {
        if (IdentityOf(email) is not { } id) return;
        UpdateIdentity(Key(email), id with { LoginAllowed = allowed }, null);
    }

    /// <summary>The reference of the signed-in Lanrera account the server gave out, for support.</summary>
    public string? CurrentAccountRef()
    {
        lock (_lock) return _accountRef;
    }

    /// <summary>Provider server name ("google", "microsoft", "custom"...) of a linked account.</summary>
    public async Task<string?> MailProviderForAsync(string email)
    {
        if (string.IsNullOrWhiteSpace(email)) return null;
        var row = await _users.GetAsync(email.Trim()).ConfigureAwait(false);
        return MailProviderPolicy.NormalizeToServer(row?.Provider) ?? IdentityOf(email)?.Provider;
    }

    /// <summary>
    /// For a Microsoft link whose address came back cut off: asks Graph for the account's real
    /// address. Only an address that starts with the same local part is accepted.
    /// </summary>
    public async Task<string?> ResolveGraphPrimaryAddressAsync(string truncatedEmail)
    {
        var token = await GetGraphAccessTokenAsync(truncatedEmail).ConfigureAwait(false);
        if (string.IsNullOrEmpty(token)) return null;
        using var http = _httpFactory.CreateClient();
        using var req = new HttpRequestMessage(HttpMethod.Get, GraphMe);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var resp = await http.SendAsync(req).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
        {
            _log.Warn("Graph /me status {Status}", (int)resp.StatusCode);
            return null;
        }
        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync().ConfigureAwait(false));
        var local = truncatedEmail.Trim().TrimEnd('@').Split('@')[0];
        foreach (var name in new[] { "mail", "userPrincipalName" })
        {
            if (doc.RootElement.TryGetProperty(name, out var v) && v.GetString() is { } address
                && UserManager.IsWellFormedAddress(address)
                && address.StartsWith(local + "@", StringComparison.OrdinalIgnoreCase))
                return address.Trim();
        }
        return null;
    }

    private sealed class AccessResponse
    {
        [JsonPropertyName("access_token")] public string? AccessToken { get; set; }
        [JsonPropertyName("expires_at")] public string? ExpiresAt { get; set; }
        [JsonPropertyName("provider")] public string? Provider { get; set; }
        [JsonPropertyName("features")] public List<string>? Features { get; set; }
        [JsonPropertyName("account_type")] public string? AccountType { get; set; }
        [JsonPropertyName("mailbox")] public string? Mailbox { get; set; }
        [JsonPropertyName("login_allowed")] public bool? LoginAllowed { get; set; }
        [JsonPropertyName("account_ref")] public string? AccountRef { get; set; }
    }
}
