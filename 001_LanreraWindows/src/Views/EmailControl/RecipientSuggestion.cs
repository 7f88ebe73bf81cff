using Lanrera.Windows.Manager.Contacts;
using Lanrera.Windows.Models;
using Lanrera.Windows.Repositories;
using Lanrera.Windows.Utilities;
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.Views.EmailControl;

/// <summary>
/// One row in the autocomplete dropdown under an address input —
/// a contact offered while the user types in To/CC, with the number of messages
/// they've exchanged with.
/// </summary>
public sealed record RecipientSuggestion(string Email, string DisplayName, int MessageCount)
{
    /// <summary>First letter of the displayed name (or the address when nameless) for the avatar badge.</summary>
    public string Initial
    {
        get
        {
            string basis = !string.IsNullOrEmpty(DisplayName) ? DisplayName : Email;
            // Only the first character is taken, so "alice" yields "A"; an empty name and address
            // yields "?".
            return basis.Length > 0 ? TextClip.Prefix(basis, 1).ToUpperInvariant() : "?";
        }
    }

    /// <summary>True when the contact has a real name beyond the bare address (controls the address subline).</summary>
    public bool HasDisplayName => !string.IsNullOrWhiteSpace(DisplayName);

    /// <summary>
    /// True when this contact is already in the field under construction — the
    /// row is shown dimmed and can't be picked and can't take the keyboard highlight.
    /// </summary>
    public bool IsAlreadyAdded { get; init; }

    /// <summary>True when this row holds the keyboard highlight (driven by the view model).</summary>
    public bool IsHighlighted { get; init; }

    /// <summary>
    /// Finds contacts for a typed <paramref name="query"/> within one account, prefix
    /// matches first then names containing the text, ranked by how many messages
    /// address them. With a populated <paramref name="contactDirectory"/>
    /// the query is answered by the directory; otherwise (no directory wired, or its
    /// first build still running) it scans the recent mail, so best-effort coverage
    /// beats "no suggestions" meanwhile. The scan drops Trash/Spam mail, dedupes
    /// case-insensitively and never offers the account's own address.
    /// </summary>
    internal static async Task<IReadOnlyList<RecipientSuggestion>> SearchAsync(
        string account, string query, int limit,
        ContactDirectory contactDirectory, IEmailRepository emailStore, CancellationToken ct)
    {
        // Without an account neither the directory nor the mail store is queried.
        if (string.IsNullOrEmpty(account))
            return Array.Empty<RecipientSuggestion>();

        // Prefer the contact directory when it holds contacts, so typed suggestions
        // and the directory can't disagree about who is known.
        if (contactDirectory is { HasContacts: true })
            return contactDirectory.SearchContacts(query, limit)
                .Select(c => new RecipientSuggestion(c.Email, c.DisplayName, c.MessageCount)).ToList();

        // Lazy first search: start the background build so a later keystroke can be
        // served by the directory, and serve this one from recent mail meanwhile.
        contactDirectory?.EnsureBuildScheduled();

        // Only the newest 800 messages are scanned, so contacts last seen before that window never
        // appear until the directory is built.
        IReadOnlyList<EmailEntity> recent = await emailStore.GetEmailsAsync(account, null, 0, 800, ct);
        if (recent.Count == 0)
            return Array.Empty<RecipientSuggestion>();

        string ownerNormalized = StringNormalizer.NormalizeEmail(account);
        var byEmail = new Dictionary<string, (string Display, int Count)>(StringComparer.OrdinalIgnoreCase);

        foreach (EmailEntity mail in recent)
        {
            // Lower-casing before the pattern test lets "Trash", "SPAM" and the like match; a null
            // role is kept.
            string? role = mail.FolderRole?.ToLowerInvariant();
            if (role is "trash" or "spam") continue;

            foreach ((string address, string display) in ExtractContacts(mail))
            {
                string normalized = StringNormalizer.NormalizeEmail(address);
                // Both sides are normalized before comparing, so the account's own address is
                // dropped however it was written in a header; an address that normalizes to empty
                // is skipped too.
                if (normalized.Length == 0 || string.Equals(normalized, ownerNormalized, StringComparison.OrdinalIgnoreCase))
                    continue;

                // The first non-empty display name seen wins; later messages only add to the
                // count, so a name never flips between spellings.
                if (byEmail.TryGetValue(normalized, out var entry))
                    byEmail[normalized] = (string.IsNullOrEmpty(entry.Display) ? display : entry.Display, entry.Count + 1);
                else
                    byEmail[normalized] = (display, 1);
            }
        }

        IEnumerable<RecipientSuggestion> candidates = byEmail.Select(kv =>
            new RecipientSuggestion(kv.Key, kv.Value.Display, kv.Value.Count));

        // The query is lower-cased once here; RelevanceScore relies on receiving it already
        // lower-case for its ordinal comparisons.
        string q = query.Trim().ToLowerInvariant();
        // A whitespace-only query counts as empty and gets the frequency list.
        if (q.Length == 0)
        {
            // No query yet (dropdown opened with an empty field): most frequent
            // contacts first — a good default list of likely recipients.
            return candidates.OrderByDescending(s => s.MessageCount).ThenBy(s => s.Email, StringComparer.OrdinalIgnoreCase)
                .Take(limit).ToList();
        }

        // Relevance = prefix match on the display name or the address's local part,
        // then display name or address containing the text, ties broken by message
        // frequency.
        return candidates
            .Where(s => (s.DisplayName?.ToLowerInvariant().Contains(q) ?? false)
                     || s.Email.ToLowerInvariant().Contains(q))
            .OrderBy(s => RelevanceScore(s, q))
            .ThenByDescending(s => s.MessageCount)
            .Take(limit)
            .ToList();
    }

    /// <summary>
    /// 0 = contact's display name prefix, 1 = the address's local-part prefix, 2 =
    /// display name contains, 3 = address contains, 9 = no match.
    /// </summary>
    private static int RelevanceScore(RecipientSuggestion s, string q)
    {
        string displayName = s.DisplayName?.ToLowerInvariant() ?? string.Empty;
        // Split with a limit of 2 keeps the local part intact even for an address with no '@',
        // where the whole string becomes the local part.
        string localPart = s.Email.Split('@', 2)[0].ToLowerInvariant();

        if (displayName.Length > 0 && displayName.StartsWith(q, StringComparison.Ordinal))
            return 0;
        if (localPart.StartsWith(q, StringComparison.Ordinal))
            return 1;
        if (displayName.Length > 0 && displayName.Contains(q, StringComparison.Ordinal))
            return 2;
        if (s.Email.ToLowerInvariant().Contains(q, StringComparison.Ordinal))
            return 3;
        // 9 is never reached from SearchAsync, whose filter admits only rows matching the name or
        // the address.
        return 9;
    }

    /// <summary>
    /// The addresses this message involves (sender and To recipients), each paired
    /// with the name it carries when there is one. The recipients field is parsed
    /// with <see cref="EmailTool.ParseNameAddresses"/>.
    /// </summary>
    private static IEnumerable<(string Address, string Name)> ExtractContacts(EmailEntity mail)
    {
        // The sender is counted only when its address is present; To recipients are added whether
        // or not a sender is.
        if (!string.IsNullOrEmpty(mail.Email))
            yield return (mail.Email, mail.Sender);

        foreach ((string address, string name) in EmailTool.ParseNameAddresses(mail.ToRecipients))
            yield return (address, name);
    }

    /// <summary>
    /// The next highlighted row index when <paramref name="delta"/> (+1 Down, -1
    /// Up) moves over <paramref name="items"/>, skipping rows that are already in
    /// the field. Down from no highlight returns the first selectable row;
    /// Up from a position with no selectable row above returns -1 (no highlight).
    /// Pure arithmetic — the whole navigation contract, unit-testable.
    /// </summary>
    public static int MoveHighlight(IReadOnlyList<RecipientSuggestion> items, int current, int delta)
    {
        if (delta > 0)
        {
            // Math.Max clamps a "no highlight" value of -1 (or lower) to start the search at row
            // 0.
            for (int i = Math.Max(current + 1, 0); i < items.Count; i++)
                if (!items[i].IsAlreadyAdded) return i;
            // Returning current instead of -1 keeps the highlight on the last selectable row when
            // Down is pressed at the bottom.
            return current; // nowhere further down — keep what we have
        }
        if (delta < 0)
        {
            if (current < 0) return -1; // nothing lower than "no highlight"
            // Math.Min guards against a current index left past the end after the list shrank; the
            // scan then starts from the last row.
            for (int i = Math.Min(current, items.Count) - 1; i >= 0; i--)
                if (!items[i].IsAlreadyAdded) return i;
            // Returning -1 hands focus back to the text input instead of wrapping to the bottom.
            return -1; // nothing above — drop the highlight
        }
        // A zero delta leaves the highlight unchanged.
        return current;
    }
}
