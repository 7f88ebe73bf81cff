/*
 * Reads and changes contacts and organizations held in a NetworkCanvasStore, across the mail
 * accounts returned by the injected delegate. Every public method first calls Accounts(), which
 * re-runs that delegate and turns its list into trimmed, case-insensitively distinct addresses.
 * Contact search merges matches from all accounts by email and ranks them by summed message count.
 * Display-name lookup and member addition walk the accounts in order and stop at the first one
 * that answers. Organization listing concatenates each account's organizations, while creation
 * only ever targets the first account.
 */
using System.Threading;
using System.Threading.Tasks;
using Lanrera.Windows.Models.NetworkCanvas;
using Lanrera.Windows.NetworkCanvas;

namespace Lanrera.Windows.WorkflowEngine.Mcp;

/// <summary>NetworkCanvasStore 기반 연락처·조직 조회.</summary>
public sealed class McpContactService : IMcpContactService
{
    private readonly NetworkCanvasStore _store;
    /// <summary>
    /// Called again on every Accounts() call, so accounts connected later are picked up; if it
    /// throws, the methods see no accounts rather than failing.
    /// </summary>
    private readonly Func<IReadOnlyList<string>> _accountEmails;

    public McpContactService(NetworkCanvasStore store, Func<IReadOnlyList<string>> accountEmails)
    {
        _store = store;
        _accountEmails = accountEmails;
    }

    public async Task<IReadOnlyList<McpContact>> SearchContactsAsync(string query, int limit, CancellationToken ct = default)
    {
        // An empty or all-whitespace query skips the filter below, so every contact of every
        // account is a candidate.
        string q = query.Trim();
        var merged = new Dictionary<string, McpContact>(StringComparer.OrdinalIgnoreCase);

        foreach (var account in Accounts())
        {
            var contacts = await _store.ListContactsAsync(account, ct);
            foreach (var e in contacts)
            {
                if (q.Length > 0 &&
                    !(e.PrimaryEmail?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false) &&
                    !(e.DisplayName?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false))
                    continue;

                // Only metrics whose PeriodType is "all" count. For example, two such rows with 3
                // sent + 2 received and 1 sent + 0 received give 6. A null Metrics list gives 0.
                int msgCount = e.Metrics?.Where(m => m.PeriodType == "all").Sum(m => m.SentCount + m.ReceivedCount) ?? 0;
                // Contacts with no primary email are keyed by their Id, so they stay separate
                // instead of collapsing into one entry.
                string emailKey = e.PrimaryEmail ?? e.Id.ToString();
                // The same address found in a second account adds its count to the first entry and
                // keeps the first display name. For example, 4 and 6 merge into 10.
                if (merged.TryGetValue(emailKey, out var existing))
                    merged[emailKey] = existing with { MessageCount = existing.MessageCount + msgCount };
                else
                    merged[emailKey] = new McpContact(e.PrimaryEmail ?? string.Empty, NullIfEmpty(e.DisplayName), msgCount);
            }
        }

        // A limit of zero or below still allows one result.
        return merged.Values.OrderByDescending(c => c.MessageCount).Take(Math.Max(limit, 1)).ToList();
    }

    public async Task<string?> DisplayNameAsync(string email, CancellationToken ct = default)
    {
        // Only trimmed, not lowered; the case-insensitive comparison below handles case.
        var lower = email.Trim();
        foreach (var account in Accounts())
        {
            var contacts = await _store.ListContactsAsync(account, ct);
            var hit = contacts.FirstOrDefault(c => string.Equals(c.PrimaryEmail, lower, StringComparison.OrdinalIgnoreCase));
            // A contact whose name is null or empty does not end the search; later accounts are
            // still checked.
            if (hit is { DisplayName: { Length: > 0 } name }) return name;
        }
        return null;
    }

    public async Task<IReadOnlyList<McpOrganization>> FetchOrganizationsAsync(CancellationToken ct = default)
    {
        var result = new List<McpOrganization>();
        foreach (var account in Accounts())
        {
            var orgs = await _store.ListOrganizationsAsync(account, ct);
            var memberships = await _store.ListMembershipsAsync(account, ct);
            foreach (var org in orgs)
            {
                // Member emails are gathered only from memberships of this organization that carry
                // a contact with a non-empty email, with case-insensitive duplicates removed.
                var emails = memberships
                    .Where(m => m.OrganizationId == org.Id && m.Contact is not null)
                    .Select(m => m.Contact.PrimaryEmail)
                    .Where(e => !string.IsNullOrEmpty(e))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                result.Add(new McpOrganization(org.Id.ToString(), org.Name, emails));
            }
        }
        return result;
    }

    public async Task<McpOrganization?> CreateOrganizationAsync(string name, IReadOnlyList<string> memberEmails, CancellationToken ct = default)
    {
        // New organizations always go to the first account in the cleaned list; with no accounts
        // nothing is created.
        var account = Accounts().FirstOrDefault();
        if (account is null) return null;
        var org = await _store.CreateOrganizationAsync(account, name, memberEmails, ct: ct);
        return org is null ? null : new McpOrganization(org.Id, org.Name, org.MemberEmails);
    }

    public async Task<bool> AddMembersAsync(IReadOnlyList<string> emails, string organizationId, CancellationToken ct = default)
        => (await AddMembersDetailedAsync(emails, organizationId, ct).ConfigureAwait(false)).Succeeded;

    public async Task<McpMemberAddOutcome> AddMembersDetailedAsync(IReadOnlyList<string> emails, string organizationId, CancellationToken ct = default)
    {
        var accounts = Accounts(); // ToList 확정 — 멀티 await 사이에 컬렉션 식 재실행 방지.
        // 범위 내 모든 계정 순회 — 첫 계정에 조직이 없어도 다른 계정 저장소엔 합법적으로 있을 수 있으니
        // (organization_id 키), 저장된 계정을 만날 때까지 훑는다.
        foreach (var account in accounts)
        {
            var r = await _store.AddMembersDetailedAsync(account, organizationId, emails, ct).ConfigureAwait(false);
            // Saved marks the account whose store holds the organization. Its outcome is returned
            // even when nothing was added, and later accounts are not tried.
            if (r.Saved)
            {
                var d = new McpMemberAddOutcome(true, r.Added, r.Missing, r.AlreadyMembers);
                if (!d.Succeeded)
                    Serilog.Log.Warning("[McpContact] 조직 멤버 추가 — 연결된 멤버 0명 · 조직을 가진 계정 저장소에 연락처 없음 {Missing}명 · 이미 멤버 {Already}명 → 실패로 돌려준다 org={Org} 요청 {Requested}명",
                        r.Missing.Count, r.AlreadyMembers, organizationId, emails?.Count ?? 0);
                return d;
            }
        }
        Serilog.Log.Warning("[McpContact] 조직 멤버 추가 — 연결 계정 {Accounts}개 어느 저장소에도 조직이 없다 org={Org} 요청 {Requested}명",
            accounts.Count, organizationId, emails?.Count ?? 0);
        // Also returned when there are no accounts at all, since the loop then never runs.
        return McpMemberAddOutcome.NotFound;
    }

    private IReadOnlyList<string> Accounts()
    {
        try
        {
            return _accountEmails()
                .Where(e => !string.IsNullOrWhiteSpace(e))
                .Select(e => e.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch { return Array.Empty<string>(); }
    }

    /// <summary>
    /// Whitespace-only names are kept as they are; only null and "" become null.
    /// </summary>
    private static string? NullIfEmpty(string? s) => string.IsNullOrEmpty(s) ? null : s;
}
