/*
 * Turns free-text recipient names into address suggestions by searching the contact store of each
 * configured account. Entries containing '@' pass straight through with confidence 0.95. Other
 * names are looked up account by account, first by display-name substring and then by
 * primary-email substring, taking the most recent LastSeenAt, and a hit scores 0.9. A failure on
 * one account is logged and the next account is tried, and names with no match are dropped from
 * the result.
 */
using Microsoft.EntityFrameworkCore;
using Lanrera.Windows.Core;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.WorkflowEngine.Executors;
using Serilog;

namespace Lanrera.Windows.WorkflowEngine.Core;

public sealed class WorkflowContactRecipientResolver
{
    private readonly PersistenceController _persistence;
    private readonly Func<IReadOnlyList<string>> _accounts;

    public WorkflowContactRecipientResolver(
        PersistenceController persistence,
        Func<IReadOnlyList<string>> accounts)
    {
        _persistence = persistence;
        _accounts = accounts;
    }

    public async Task<IReadOnlyList<RecipientSuggestion>> ResolveNamesAsync(
        IReadOnlyList<string> names,
        CancellationToken ct = default)
    {
        if (names.Count == 0)
            return [];

        var results = new List<RecipientSuggestion>();
        // The list is materialized once, so every name searches the same de-duplicated account
        // list instead of calling the delegate again.
        var accounts = _accounts()
            .Where(a => !string.IsNullOrWhiteSpace(a))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        foreach (string raw in names)
        {
            // Null or blank entries are skipped, so the result can be shorter than names and its
            // positions need not line up with the input.
            string name = raw?.Trim() ?? string.Empty;
            if (name.Length == 0)
                continue;

            // Any '@' counts as an address without further checks, so "a@" becomes a suggestion
            // with a null display name.
            if (name.Contains('@'))
            {
                results.Add(new RecipientSuggestion(name, null, 0.95,
                    RecipientSuggestionSource.Smart));
                continue;
            }

            (string Email, string DisplayName)? match = await SearchContactAsync(accounts, name, ct);
            if (match is { } found)
            {
                results.Add(new RecipientSuggestion(
                    found.Email, found.DisplayName, 0.9, RecipientSuggestionSource.Smart));
            }
        }

        return results;
    }

    private async Task<(string Email, string DisplayName)?> SearchContactAsync(
        IReadOnlyList<string> accounts,
        string query,
        CancellationToken ct)
    {
        // Accounts are tried in list order, and the first one that yields a usable email wins;
        // later accounts are not queried.
        foreach (string account in accounts)
        {
            try
            {
                await using var db = _persistence.OpenStoreFor(account).Create();
                var contact = await db.NetworkContacts
                    .AsNoTracking()
                    .Where(c => c.AccountEmail == account
                                && c.DisplayName != null
                                && EF.Functions.Like(c.DisplayName, $"%{query}%"))
                    .OrderByDescending(c => c.LastSeenAt)
                    .FirstOrDefaultAsync(ct);

                // The email match runs only when no display name matched, and it does not require
                // DisplayName, so the returned name can be null.
                contact ??= await db.NetworkContacts
                    .AsNoTracking()
                    .Where(c => c.AccountEmail == account
                                && EF.Functions.Like(c.PrimaryEmail, $"%{query}%"))
                    .OrderByDescending(c => c.LastSeenAt)
                    .FirstOrDefaultAsync(ct);

                // A matched contact with an empty PrimaryEmail ends this account's search without
                // trying its other contacts.
                if (contact != null && !string.IsNullOrEmpty(contact.PrimaryEmail))
                    return (contact.PrimaryEmail, contact.DisplayName);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[WorkflowContactResolver] 연락처 검색 실패 ({Account})",
                    LogPrivacy.MaskEmails(account));
            }
        }

        return null;
    }
}
