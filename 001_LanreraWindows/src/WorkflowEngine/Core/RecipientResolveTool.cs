/*
 * Turns names into scored recipient candidates, each tagged "smart". Each name is tried in order.
 * A name containing '@' is taken as an address. Otherwise the first contact search hit is used,
 * and failing that the first organization whose name contains it, which expands to all of its
 * members. The first overload fetches organizations once before resolving every name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lanrera.Windows.WorkflowEngine.Mcp;

namespace Lanrera.Windows.WorkflowEngine.Core
{
    public static class RecipientResolveTool
    {
        /// <summary>
        /// The scores rank the source: a literal address (0.95) above a contact match (0.9) above
        /// an organization member (0.8).
        /// </summary>
        private const double ScoreAlreadyEmail = 0.95;
        private const double ScoreContact = 0.9;
        private const double ScoreOrganization = 0.8;
        private const string TagSmart = "smart";

        public static async Task<IReadOnlyList<RecipientCandidate>> ResolveNamesAsync(
            IReadOnlyList<string> names,
            IMcpContactService? contacts,
            CancellationToken ct = default)
        {
            // With no contact service, orgs is empty, so only names containing '@' resolve.
            var orgs = contacts is null
                ? (IReadOnlyList<McpOrganization>)Array.Empty<McpOrganization>()
                : await contacts.FetchOrganizationsAsync(ct).ConfigureAwait(false);
            return await ResolveNamesAsync(names, contacts, orgs, ct).ConfigureAwait(false);
        }

        public static async Task<IReadOnlyList<RecipientCandidate>> ResolveNamesAsync(
            IReadOnlyList<string> names,
            IMcpContactService? contacts,
            IReadOnlyList<McpOrganization> orgs,
            CancellationToken ct = default)
        {
            var results = new List<RecipientCandidate>();
            foreach (var name in names)
            {
                if (name.Contains('@'))
                {
                    results.Add(new RecipientCandidate(name, null, ScoreAlreadyEmail, TagSmart));
                    continue;
                }

                if (contacts is not null)
                {
                    // Up to three matches are requested, but only the first is used.
                    var matches = await contacts.SearchContactsAsync(name, 3, ct).ConfigureAwait(false);
                    var best = matches.FirstOrDefault();
                    if (best is not null)
                    {
                        results.Add(new RecipientCandidate(best.Email, best.DisplayName, ScoreContact, TagSmart));
                        continue;
                    }
                }

                // A case-insensitive substring match, so "sales" matches "Global Sales". Only the
                // first matching organization counts, and a name that matches nothing adds no
                // candidate, so the result can be shorter or longer than names.
                var org = orgs.FirstOrDefault(o => o.Name.Contains(name, StringComparison.OrdinalIgnoreCase));
                if (org is not null)
                {
                    foreach (var memberEmail in org.MemberEmails)
                    {
                        results.Add(new RecipientCandidate(memberEmail, null, ScoreOrganization, TagSmart));
                    }
                }
            }

            return results;
        }
    }
}
