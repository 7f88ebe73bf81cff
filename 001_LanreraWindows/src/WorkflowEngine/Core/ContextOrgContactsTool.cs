/*
 * Converts organization entities and contact suggestions into the OrganizationInfo and ContactInfo
 * lists of WorkflowAIContextProvider. FromEntity builds an OrgRow, taking member emails from an
 * explicit sequence when one is given and otherwise from the entity's member contacts.
 * FetchOrganizations sorts rows by name and maps them. FetchOrganizationMemberEmails flattens
 * those organizations into one lowercased email set. The async variants get rows or suggestions
 * from a delegate the caller supplies and then reuse the synchronous mapping, so the data source
 * is injected rather than fixed here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lanrera.Windows.Manager.Contacts;
using Lanrera.Windows.Models.NetworkCanvas;

namespace Lanrera.Windows.WorkflowEngine.Core
{
    public static class ContextOrgContactsTool
    {
        public readonly record struct OrgRow(
            string Id,
            string Name,
            IReadOnlyList<string> MemberEmails);

        public static OrgRow FromEntity(
            NetworkOrganizationEntity entity,
            IEnumerable<string>? memberEmails = null)
        {
            if (entity is null)
            {
                throw new ArgumentNullException(nameof(entity));
            }

            List<string> emails;
            // An explicit sequence wins even when it is empty, which gives an empty list with no
            // fallback to entity.Members.
            if (memberEmails is not null)
            {
                emails = memberEmails
                    .Where(e => !string.IsNullOrEmpty(e))
                    .ToList();
            }
            else if (entity.Members is { Count: > 0 })
            {
                // Members with a null Contact or no primary email are dropped; the earlier filter
                // is what makes the e! assertion hold.
                emails = entity.Members
                    .Select(m => m.Contact?.PrimaryEmail)
                    .Where(e => !string.IsNullOrEmpty(e))
                    .Select(e => e!)
                    .ToList();
            }
            else
            {
                emails = new List<string>();
            }

            // A null entity name becomes an empty string, so OrgRow.Name is never null when built
            // here.
            return new OrgRow(
                entity.Id.ToString(),
                entity.Name ?? string.Empty,
                emails);
        }

        public static List<WorkflowAIContextProvider.OrganizationInfo> FetchOrganizations(
            IEnumerable<OrgRow>? rows)
        {
            if (rows is null)
            {
                return new List<WorkflowAIContextProvider.OrganizationInfo>();
            }

            // Ordinal ordering puts uppercase before lowercase, so "Zeta" sorts ahead of "alpha";
            // a null MemberEmails is replaced by an empty array.
            return rows
                .OrderBy(o => o.Name, StringComparer.Ordinal)
                .Select(org => new WorkflowAIContextProvider.OrganizationInfo(
                    org.Id,
                    org.Name,
                    org.MemberEmails ?? Array.Empty<string>()))
                .ToList();
        }

        public static HashSet<string> FetchOrganizationMemberEmails(
            IEnumerable<WorkflowAIContextProvider.OrganizationInfo>? orgs)
        {
            var set = new HashSet<string>(StringComparer.Ordinal);
            if (orgs is null)
            {
                return set;
            }

            foreach (var org in orgs)
            {
                if (org.MemberEmails is null)
                {
                    continue;
                }

                foreach (var email in org.MemberEmails)
                {
                    set.Add(email.ToLowerInvariant());
                }
            }

            return set;
        }

        public static List<WorkflowAIContextProvider.ContactInfo> FetchFrequentContacts(
            IEnumerable<ContactSuggestion>? suggestions,
            int limit = 15)
        {
            // A zero or negative limit returns an empty list without enumerating the suggestions.
            if (suggestions is null || limit <= 0)
            {
                return new List<WorkflowAIContextProvider.ContactInfo>();
            }

            // Nulls are filtered before Take, so the limit counts only non-null suggestions; with
            // limit 2, the input [null, a, b, c] yields a and b.
            return suggestions
                .Where(s => s is not null)
                .Take(limit)
                .Select(s => new WorkflowAIContextProvider.ContactInfo(
                    s.Email,
                    s.DisplayName,
                    s.MessageCount))
                .ToList();
        }

        public static async Task<List<WorkflowAIContextProvider.OrganizationInfo>> FetchOrganizationsAsync(
            Func<CancellationToken, Task<IReadOnlyList<OrgRow>>> fetchOrganizationRows,
            CancellationToken ct = default)
        {
            if (fetchOrganizationRows is null)
            {
                throw new ArgumentNullException(nameof(fetchOrganizationRows));
            }

            var rows = await fetchOrganizationRows(ct).ConfigureAwait(false);
            return FetchOrganizations(rows);
        }

        public static async Task<List<WorkflowAIContextProvider.ContactInfo>> FetchFrequentContactsAsync(
            Func<string, int, CancellationToken, Task<IReadOnlyList<ContactSuggestion>>> searchContacts,
            int limit = 15,
            CancellationToken ct = default)
        {
            if (searchContacts is null)
            {
                throw new ArgumentNullException(nameof(searchContacts));
            }

            // The empty search string is sent with the limit, and the result is re-limited
            // afterwards, so at most limit contacts come back even if the delegate returns more.
            var suggestions = await searchContacts(string.Empty, limit, ct).ConfigureAwait(false);
            return FetchFrequentContacts(suggestions, limit);
        }

        public static async Task<HashSet<string>> FetchOrganizationMemberEmailsAsync(
            Func<CancellationToken, Task<IReadOnlyList<OrgRow>>> fetchOrganizationRows,
            CancellationToken ct = default)
        {
            // The null check on the delegate happens inside FetchOrganizationsAsync.
            var orgs = await FetchOrganizationsAsync(fetchOrganizationRows, ct).ConfigureAwait(false);
            return FetchOrganizationMemberEmails(orgs);
        }
    }
}
