#nullable enable

using System.Net.Http.Json;
using System.Text.Json.Serialization;
using Lanrera.Windows.AppStatus;
using Lanrera.Windows.Core;
using Lanrera.Windows.Logger;
using Lanrera.Windows.Manager.Auth;
using Lanrera.Windows.Manager.Networking;
using Lanrera.Windows.Models;
using Lanrera.Windows.Repositories;
using Lanrera.Windows.Utilities;

namespace Lanrera.Windows.Manager
{
    /// <summary>
    /// The mail accounts linked to the signed-in Lanrera user. Rows live in the local user store;
    /// the server keeps the authoritative list (GET /auth/device), and linking, unlinking and the
    /// mailbox-login switch go through it. A small cache (primary address, linked addresses,
    /// providers) answers the synchronous readers and the telemetry providers; it is refreshed on
    /// every list read and cleared on teardown.
    /// </summary>
    public sealed class UserManager
    {
        private const string CustomLinkPath = "/email/custom/link";
        private const string UnlinkPath = "/email/unlink";
        private const string LoginAllowedPath = "/email/login_allowed";

        private readonly IUserRepository _repo;
        private readonly ApiClient _api;
        private readonly CredentialStorage _credentials;
        private readonly SessionManager _session;
        private readonly LinkedEmailManager _linked;
        private readonly AccessTokenManager _tokens;
        private readonly AuthLogger _log;

        private readonly object _cacheLock = new();
        private string? _primaryEmail;
        private IReadOnlyList<string> _linkedEmails = Array.Empty<string>();
        private string _providers = "";

        public UserManager(IUserRepository repo, ApiClient api, CredentialStorage credentials, SessionManager session,
                           LinkedEmailManager linked, AccessTokenManager tokens, AuthLogger log)
        {
            _repo = repo;
            _api = api;
            _credentials = credentials;
            _session = session;
            _linked = linked;
            _tokens = tokens;
            _log = log;
        }

        // ── cache ──────────────────────────────────────────────────────────

        /// <summary>The primary linked address from the last list read; null before one or after teardown.</summary>
        public string? CurrentPrimaryEmail { get { lock (_cacheLock) return _primaryEmail; } }

        /// <summary>Linked addresses from the last list read, in link order.</summary>
        public IReadOnlyList<string> FetchLinkedEmails() { lock (_cacheLock) return _linkedEmails; }

        public int AccountCount { get { lock (_cacheLock) return _linkedEmails.Count; } }

        /// <summary>Distinct server provider names of the linked accounts, comma-joined and sorted.</summary>
        public string AccountProviders { get { lock (_cacheLock) return _providers; } }

        public string ComputeAccountIdHash(string email) => PIIRedactor.TelemetryAccountHash(email ?? "");

        public string TelemetryAccountIdHash => CurrentPrimaryEmail is { Length: > 0 } p ? ComputeAccountIdHash(p) : "";

        public string TelemetryUserIdHash => _session.CurrentUserEmail is { Length: > 0 } u ? ComputeAccountIdHash(u) : "";

        /// <summary>The client knows no paid plan (the Plan screen's tiers are not sold from it): every user reports the free tier.</summary>
        public string TelemetryAccountTier => "free";

        public async Task RefreshTelemetryAccountCacheAsync(CancellationToken ct = default)
            => await GetLinkedEmailsAsync(ct).ConfigureAwait(false);

        public void ClearTelemetryAccountCache()
        {
            lock (_cacheLock)
            {
                _primaryEmail = null;
                _linkedEmails = Array.Empty<string>();
                _providers = "";
            }
        }

        private void UpdateCache(IReadOnlyList<UserEntity> rows)
        {
            var emails = rows.Select(u => u.Email?.Trim()).Where(e => !string.IsNullOrEmpty(e))
                             .Distinct(StringComparer.OrdinalIgnoreCase).Cast<string>().ToList();
            // The primary row wins; without one, the earliest linked account is taken.
            var primary = rows.FirstOrDefault(u => u.IsPrimary && !string.IsNullOrWhiteSpace(u.Email))?.Email?.Trim()
                          ?? emails.FirstOrDefault();
            var providers = string.Join(",", rows.Select(u => MailProviderPolicy.NormalizeToServer(u.Provider))
                                                 .Where(p => p is not null).Distinct().OrderBy(p => p, StringComparer.Ordinal));
            lock (_cacheLock)
            {
                _primaryEmail = primary;
                _linkedEmails = emails;
                _providers = providers;
            }
        }

        // ── reads ──────────────────────────────────────────────────────────

        public Task<UserEntity?> GetAsync(string email, CancellationToken ct = default)
            => _repo.GetAsync(email?.Trim() ?? "", ct);

        /// <summary>Every linked account row, in link order (unknown link time last).</summary>
        public async Task<IReadOnlyList<UserEntity>> GetLinkedEmailsAsync(CancellationToken ct = default)
        {
            var rows = (await _repo.ListAllAsync(ct).ConfigureAwait(false))
                .OrderBy(u => u.LinkedAt ?? DateTime.MaxValue)
                .ToList();
            UpdateCache(rows);
            return rows;
        }

        // ── server ─────────────────────────────────────────────────────────

        /// <summary>
        /// Reads the linked accounts the server knows for this user and adds the ones missing
        /// locally. Without a session, or when the server does not answer, the local list stays.
        /// </summary>
        public async Task FetchFromServerAsync(CancellationToken ct = default)
        {
            var device = await _api.GetJsonAsync<CheckDeviceResponse>("/auth/device", ct).ConfigureAwait(false);
            if (device?.Emails is { } emails)
            {
                var added = 0;
                foreach (var e in emails)
                {
                    if (string.IsNullOrWhiteSpace(e.Email)) continue;
                    try
                    {
                        if (await _linked.EnsureLinkedAsync(e.Email.Trim(), e.Provider ?? "", ct).ConfigureAwait(false))
                            added++;
                    }
                    catch (Exception ex) { _log.Warn("Linked account upsert failed {Email}: {Kind}", e.Email, ex.GetType().Name); }
                }
                _log.Info("Linked accounts fetched from server — {Count} listed, {Added} new", emails.Count, added);
            }
            else
            {
                _log.Warn("Linked accounts fetch from server returned nothing — local list kept");
            }
            await GetLinkedEmailsAsync(ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Asks the server to unlink the account, then removes the local row. A primary that goes
        /// hands the primary mark to the earliest remaining account.
        /// </summary>
        public async Task<UnlinkResult> UnlinkEmail(string email, CancellationToken ct = default, bool userConfirmed = false)
        {
            var trimmed = email?.Trim();
            if (string.IsNullOrEmpty(trimmed)) return UnlinkResult.Skipped;
            var row = await _repo.GetAsync(trimmed, ct).ConfigureAwait(false);
            if (row is null)
            {
                _log.Info("Unlink skipped — no local account row: {Email}", trimmed);
                return UnlinkResult.Skipped;
            }

            var ok = await _api.PostJsonAsync(UnlinkPath, new UnlinkRequest(trimmed, userConfirmed), ct).ConfigureAwait(false);
            if (!ok)
            {
                _log.Warn("Unlink refused or failed on the server — local row kept: {Email}", trimmed);
                return UnlinkResult.ServerFailed;
            }

            await _repo.DeleteAsync(trimmed, ct).ConfigureAwait(false);
            if (row.IsPrimary)
            {
                var next = (await GetLinkedEmailsAsync(ct).ConfigureAwait(false)).FirstOrDefault();
                if (next is not null) await _repo.SetPrimaryAsync(next.Email, ct).ConfigureAwait(false);
            }
            await GetLinkedEmailsAsync(ct).ConfigureAwait(false);
            _log.Info("Account unlinked: {Email}", trimmed);
            return UnlinkResult.Done;
        }

        /// <summary>
        /// Links a password (IMAP/SMTP) mailbox. Refused when the address belongs to a provider
        /// that signs in with OAuth, or when an OAuth account already holds it; otherwise the
        /// server records the link, the password goes to the credential store and the row is saved.
        /// </summary>
        public async Task<bool> SaveCustomDomainAccountAsync(string email, string imapHost, int imapPort, string smtpHost, int smtpPort,
                                                             string password, string? loginUsername, CancellationToken ct = default)
        {
            var trimmed = email?.Trim() ?? "";
            if (!IsWellFormedAddress(trimmed) || string.IsNullOrWhiteSpace(imapHost) || string.IsNullOrWhiteSpace(smtpHost)
                || string.IsNullOrEmpty(password))
            {
                _log.Warn("Custom account refused — incomplete settings: {Email}", trimmed);
                return false;
            }
            if (MailProviderPolicy.DetectProviderFromDomain(trimmed) is { } oauthProvider)
            {
                _log.Warn("Custom account refused — {Provider} addresses link through OAuth: {Email}", oauthProvider, trimmed);
                return false;
            }
            var existing = await _repo.GetAsync(trimmed, ct).ConfigureAwait(false);
            if (existing is not null && !MailProviderPolicy.UsesPasswordAuth(existing.Provider))
            {
                _log.Warn("Custom account refused — already linked as {Provider}: {Email}", existing.Provider ?? "?", trimmed);
                return false;
            }

            var login = MailProviderPolicy.ResolveLoginUsername(loginUsername, trimmed);
            var linked = await _api.PostJsonAsync(CustomLinkPath, new CustomLinkRequest(
                trimmed, imapHost.Trim(), imapPort, smtpHost.Trim(), smtpPort, login, password), ct).ConfigureAwait(false);
            if (!linked)
            {
                _log.Warn("Custom account link failed on the server: {Email}", trimmed);
                return false;
            }

            _credentials.SaveSecret(trimmed.ToLowerInvariant(), password);
            var isFirst = !(await _repo.ListAllAsync(ct).ConfigureAwait(false)).Any();
            var row = existing ?? new UserEntity { Email = trimmed, LinkedAt = DateTime.UtcNow, IsPrimary = isFirst };
            row.Provider = "custom";
            row.ImapHost = imapHost.Trim();
            row.ImapPort = imapPort;
            row.SmtpHost = smtpHost.Trim();
            row.SmtpPort = smtpPort;
            row.LoginUsername = string.IsNullOrWhiteSpace(loginUsername) ? null : loginUsername.Trim();
            row.IsLoggedIn = true;
            row.LastLogin = DateTime.UtcNow;
            await _repo.UpsertAsync(row, ct).ConfigureAwait(false);
            await GetLinkedEmailsAsync(ct).ConfigureAwait(false);
            _log.Info("Custom account linked: {Email} (imap {Host}:{Port})", trimmed, row.ImapHost, imapPort);
            return true;
        }

        /// <summary>
        /// Turns signing in to the mailbox with this address on or off on the server. A shared
        /// mailbox cannot carry its own login, so the server refuses it with code shared_mailbox.
        /// </summary>
        public async Task<MailboxLoginChange> SetMailboxLoginAllowedAsync(string email, bool allowed, CancellationToken ct = default)
        {
            var trimmed = email?.Trim();
            if (string.IsNullOrEmpty(trimmed)) return MailboxLoginChange.Failed;
            try
            {
                using var http = _api.CreateClient();
                using var content = ApiClient.JsonBody(new LoginAllowedRequest(trimmed, allowed));
                using var resp = await http.PostAsync(LoginAllowedPath, content, ct).ConfigureAwait(false);
                if (resp.IsSuccessStatusCode)
                {
                    _tokens.SetMailboxLoginAllowed(trimmed, allowed);
                    _log.Info("Mailbox login {State}: {Email}", allowed ? "allowed" : "blocked", trimmed);
                    return MailboxLoginChange.Changed;
                }
                var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                _log.Warn("Mailbox login change refused status={Status} body={Body}", (int)resp.StatusCode, ApiClient.BodyShapeForLog(body));
                return body.Contains("shared_mailbox", StringComparison.OrdinalIgnoreCase)
                    ? MailboxLoginChange.SharedMailbox
                    : MailboxLoginChange.Failed;
            }
            catch (Exception ex)
            {
                _log.Warn("Mailbox login change failed: {Kind}", ex.GetType().Name);
                return MailboxLoginChange.Failed;
            }
        }

        // ── boot ───────────────────────────────────────────────────────────

        /// <summary>
        /// Rows whose address is not a full address (a cut-off key such as "name@") are logged out
        /// and lose the primary mark, which passes to the earliest well-formed account.
        /// </summary>
        public async Task DemoteMalformedAccountsAtBootAsync(CancellationToken ct = default)
        {
            var rows = await _repo.ListAllAsync(ct).ConfigureAwait(false);
            var demoted = 0;
            var lostPrimary = false;
            foreach (var u in rows.Where(u => !IsWellFormedAddress(u.Email)))
            {
                if (!u.IsLoggedIn && !u.IsPrimary) continue;
                lostPrimary |= u.IsPrimary;
                u.IsLoggedIn = false;
                u.IsPrimary = false;
                await _repo.UpsertAsync(u, ct).ConfigureAwait(false);
                demoted++;
            }
            if (lostPrimary && rows.Where(u => IsWellFormedAddress(u.Email)).OrderBy(u => u.LinkedAt ?? DateTime.MaxValue).FirstOrDefault() is { } next)
                await _repo.SetPrimaryAsync(next.Email, ct).ConfigureAwait(false);
            if (demoted > 0) _log.Warn("Malformed accounts demoted at boot: {Count} (primary moved={Moved})", demoted, lostPrimary);
            await GetLinkedEmailsAsync(ct).ConfigureAwait(false);
        }

        internal static bool IsWellFormedAddress(string? email)
        {
            var e = email?.Trim() ?? "";
            var at = e.LastIndexOf('@');
            return at > 0 && at < e.Length - 1 && e.IndexOf('@') == at && !e.Any(char.IsWhiteSpace);
        }

        private sealed record UnlinkRequest(
            [property: JsonPropertyName("email")] string Email,
            [property: JsonPropertyName("confirmed")] bool Confirmed);

        private sealed record LoginAllowedRequest(
            [property: JsonPropertyName("email")] string Email,
            [property: JsonPropertyName("allowed")] bool Allowed);

        private sealed record CustomLinkRequest(
            [property: JsonPropertyName("email")] string Email,
            [property: JsonPropertyName("imap_host")] string ImapHost,
            [property: JsonPropertyName("imap_port")] int ImapPort,
            [property: JsonPropertyName("smtp_host")] string SmtpHost,
            [property: JsonPropertyName("smtp_port")] int SmtpPort,
            [property: JsonPropertyName("login_username")] string LoginUsername,
            [property: JsonPropertyName("password")] string Password);
    }
}
