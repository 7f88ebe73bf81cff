/*
 * Keeps the list of linked mail accounts in a user repository, and adds or removes accounts in it.
 * EnsureLinkedAsync inserts an address only when the repository does not already have it. The
 * first account ever linked is marked primary. Its IMAP and SMTP settings come from
 * MailProviderPolicy. The other members pass straight through to the repository.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lanrera.Windows.Models;
using Lanrera.Windows.Repositories;

namespace Lanrera.Windows.Manager.Auth
{
    public sealed class LinkedEmailManager
    {
        private readonly IUserRepository _users;

        public LinkedEmailManager(IUserRepository users) { _users = users; }

        public Task<IReadOnlyList<UserEntity>> ListAsync(CancellationToken ct = default)
            => _users.ListAllAsync(ct);

        /// <summary>
        /// Returns false and writes nothing when the address is already stored, so its existing
        /// settings and primary flag are kept. Returns true after a new row is upserted.
        /// </summary>
        public async Task<bool> EnsureLinkedAsync(string email, string provider = "google", CancellationToken ct = default)
        {
            var existing = await _users.GetAsync(email, ct);
            if (existing != null) return false;

            // Checked before the insert: with an empty repository the new account gets IsPrimary =
            // true, and every later one gets false.
            var isFirst = !(await _users.ListAllAsync(ct)).Any();
            // A null or blank provider falls back to "google". Otherwise it is trimmed and
            // lower-cased, so " Outlook " becomes "outlook" before the host lookup and storage.
            var normalizedProvider = string.IsNullOrWhiteSpace(provider) ? "google" : provider.Trim().ToLowerInvariant();
            var (imapHost, imapPort, smtpHost, smtpPort) = ResolveProviderHosts(normalizedProvider);

            await _users.UpsertAsync(new UserEntity
            {
                Email = email,
                Provider = normalizedProvider,
                IsLoggedIn = true,
                LastLogin = DateTime.UtcNow,
                LinkedAt = DateTime.UtcNow,
                IsPrimary = isFirst,
                ImapHost = imapHost,
                ImapPort = imapPort,
                SmtpHost = smtpHost,
                SmtpPort = smtpPort
            }, ct);
            return true;
        }

        private static (string ImapHost, int ImapPort, string SmtpHost, int SmtpPort) ResolveProviderHosts(string provider)
            => MailProviderPolicy.ResolveHosts(provider);

        public Task SetPrimaryAsync(string email, CancellationToken ct = default)
            => _users.SetPrimaryAsync(email, ct);

        public Task UnlinkAsync(string email, CancellationToken ct = default)
            => _users.DeleteAsync(email, ct);
    }
}
