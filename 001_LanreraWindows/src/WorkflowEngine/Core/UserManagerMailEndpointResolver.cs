/*
 * Maps an account email to its IMAP host and port and to a trimmed display name, reading from a
 * case-insensitive cache of every user with an email. Lookup trims the email, snapshots the map
 * under the lock, and reloads the whole user list when the map is empty or more than five minutes
 * old. A stored host is used as-is; otherwise one is derived from the provider.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Lanrera.Windows.Manager.Auth;
using Lanrera.Windows.Models;
using Lanrera.Windows.Repositories;

namespace Lanrera.Windows.WorkflowEngine.Core
{
    /// <summary>
    /// The app's implementation of <see cref="IWorkflowMailEndpointResolver"/>, backed by the user
    /// table. The endpoint is taken as-is when present and derived from the provider when not.
    /// </summary>
    public sealed class UserManagerMailEndpointResolver : IWorkflowMailEndpointResolver
    {
        private readonly IUserRepository _users;
        private readonly object _lock = new();
        private Dictionary<string, UserEntity> _byEmail = new(StringComparer.OrdinalIgnoreCase);
        private DateTime _loadedAt = DateTime.MinValue;

        public UserManagerMailEndpointResolver(IUserRepository users) => _users = users;

        public (string Host, int Port)? ImapEndpoint(string accountEmail)
        {
            var user = Lookup(accountEmail);
            if (user == null) return null;

            var host = string.IsNullOrWhiteSpace(user.ImapHost)
                ? DeriveImapHost(user.Provider)
                : user.ImapHost;
            // A port of zero or below falls back to 993.
            var port = user.ImapPort > 0 ? user.ImapPort : 993;
            return (host, port);
        }

        public string? DisplayName(string accountEmail) => Lookup(accountEmail)?.Name?.Trim() is { Length: > 0 } n ? n : null;

        private UserEntity? Lookup(string accountEmail)
        {
            var key = accountEmail?.Trim() ?? string.Empty;
            if (key.Length == 0) return null;

            Dictionary<string, UserEntity> map;
            bool stale;
            lock (_lock)
            {
                map = _byEmail;
                // An empty map counts as stale, so while no user has an email, every lookup
                // reloads the table.
                stale = map.Count == 0 || (DateTime.UtcNow - _loadedAt) > CacheTtl;
            }
            // The reload runs outside the lock, so concurrent stale lookups may each reload, and
            // the last one to finish sets the map.
            if (stale) map = Refresh();

            return map.TryGetValue(key, out var hit) ? hit : null;
        }

        private Dictionary<string, UserEntity> Refresh()
        {
            try
            {
                // Sync facade over an async repository on rare (~TTL) resolver calls.
                var all = _users.ListAllAsync(CancellationToken.None).ConfigureAwait(false).GetAwaiter().GetResult();
                var map = new Dictionary<string, UserEntity>(StringComparer.OrdinalIgnoreCase);
                foreach (var u in all)
                {
                    var email = u.Email?.Trim();
                    // When emails match case-insensitively, the last user listed is kept.
                    if (!string.IsNullOrEmpty(email)) map[email] = u;
                }
                lock (_lock)
                {
                    _byEmail = map;
                    _loadedAt = DateTime.UtcNow;
                }
                return map;
            }
            catch
            {
                // Any failure keeps the previous map and leaves the load time unchanged, so the
                // next lookup tries again.
                lock (_lock) return _byEmail;
            }
        }

        private static string DeriveImapHost(string? provider)
            => MailProviderPolicy.ResolveHosts(provider).ImapHost;

        private static readonly TimeSpan CacheTtl = TimeSpan.FromMinutes(5);
    }
}
