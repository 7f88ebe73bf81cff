/*
 * Turns an identifier or an email record into an ordered list of logical ids for the messages
 * around it. The string overload looks up a stored email by AnchorURI, then by RfcMessageID, then
 * by Id, and passes the first match to the record overload. The record overload gathers other
 * emails with the same ThreadID and account and leaves out draft, spam, trash and deleted folders.
 * The root id always comes first, and no id appears twice.
 */
using Lanrera.Windows.Data;
using Lanrera.Windows.Models;
using Microsoft.EntityFrameworkCore;

namespace Lanrera.Windows.EmailLogic
{
    public sealed class RelatedEmailService : IRelatedEmailService
    {
        /// <summary>
        /// Limits the thread query to the 50 earliest rows. Duplicates are removed after this
        /// limit, so the result holds at most 51 ids: the root plus up to 50 others.
        /// </summary>
        private const int MaxLimit = 50;
        /// <summary>
        /// Each role is matched as a substring of the lowercased FolderRole, so a role like
        /// "Deleted Items" is also left out.
        /// </summary>
        private static readonly string[] ExcludedFolderRoles = new string[]
        {
            "draft", "spam", "trash", "junk", "deleted"
        };

        public async Task<IReadOnlyList<string>> InitialMemberIdsAsync(string rootId, EmailDbContext context)
        {
            string normalized = StreamId.Normalize(rootId);
            // Without a context, the id is returned normalized and without any lookup.
            if (context == null)
            {
                return new[] { normalized };
            }

            EmailEntity? record = await context.Emails
                .AsNoTracking()
                .FirstOrDefaultAsync(e => e.AnchorURI == normalized)
                .ConfigureAwait(false);

            if (record != null)
            {
                return await InitialMemberIdsAsync(record, context).ConfigureAwait(false);
            }

            record = await context.Emails
                .AsNoTracking()
                .FirstOrDefaultAsync(e => e.RfcMessageID == normalized)
                .ConfigureAwait(false);

            if (record != null)
            {
                return await InitialMemberIdsAsync(record, context).ConfigureAwait(false);
            }

            record = await context.Emails
                .AsNoTracking()
                .FirstOrDefaultAsync(e => e.Id == normalized)
                .ConfigureAwait(false);

            if (record != null)
            {
                return await InitialMemberIdsAsync(record, context).ConfigureAwait(false);
            }

            // When nothing matches, the caller still gets a one-item list with the normalized
            // input.
            return new[] { normalized };
        }

        public async Task<IReadOnlyList<string>> InitialMemberIdsAsync(EmailEntity root, EmailDbContext context)
        {
            string rootIdentifier = StreamId.Normalize(StreamIdentifier.LogicalId(root));
            string account = (root.AccountEmail ?? string.Empty).Trim();
            long threadId = root.ThreadID;

            // Thread lookup needs an account to scope by, so an empty or blank account returns
            // only the root.
            if (account.Length == 0)
            {
                return new[] { rootIdentifier };
            }

            List<string> collected = new List<string>();

            if (threadId != 0)
            {
                // Any query failure leaves collected empty, so the result falls back to just the
                // root.
                try
                {
                    List<EmailEntity> threadRecords = await context.Emails
                        .AsNoTracking()
                        .Where(e => e.ThreadID == threadId && e.AccountEmail == root.AccountEmail)
                        .Where(e => e.FolderRole == null || ExcludedFolderRoles.All(role => !e.FolderRole!.ToLower().Contains(role)))
                        .OrderBy(e => e.Timestamp)
                        .Take(MaxLimit)
                        .ToListAsync()
                        .ConfigureAwait(false);

                    HashSet<string> threadSeen = new HashSet<string>(StringComparer.Ordinal);
                    foreach (EmailEntity record in threadRecords)
                    {
                        string logicalId = StreamId.Normalize(StreamIdentifier.LogicalId(record));
                        if (threadSeen.Add(logicalId))
                        {
                            collected.Add(logicalId);
                        }
                    }
                }
                catch
                {
                }
            }

            // The root is seeded into seen first, so its own entry in the thread is skipped. For
            // example, root A with thread [B, A, B] yields [A, B].
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal) { rootIdentifier };
            List<string> combined = new List<string> { rootIdentifier };

            foreach (string logicalId in collected)
            {
                if (seen.Add(logicalId))
                {
                    combined.Add(logicalId);
                }
            }

            return combined;
        }
    }
}
