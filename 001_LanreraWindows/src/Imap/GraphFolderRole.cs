namespace Lanrera.Windows.Imap;

/// <summary>
/// Symbolic Graph <c>folderRole</c> tokens and helpers for the comma-separated
/// role string stored per message.
///
/// Tokens by role:
///   Received  → inbox
///   Important → important
///   Sent      → sent
///   Draft     → draft
///   Trash     → trash
///   Spam      → spam
/// <see cref="PositionRole"/> maps Important onto Received.
/// </summary>
public static class GraphFolderRole
{
    /// <summary>
    /// The numeric values are explicit so the mapping in RawValue stays the same if members are
    /// reordered.
    /// </summary>
    public enum Role
    {
        Received  = 0,
        Important = 1,
        Sent      = 2,
        Draft     = 3,
        Trash     = 4,
        Spam      = 5,
    }

    /// <summary>
    /// Any value outside the enum falls back to the inbox token.
    /// </summary>
    private static string RawValue(Role role) => role switch
    {
        Role.Received  => "inbox",
        Role.Important => "important",
        Role.Sent      => "sent",
        Role.Draft     => "draft",
        Role.Trash     => "trash",
        Role.Spam      => "spam",
        _              => "inbox",
    };

    /// <summary>
    /// Return the canonical single-role string for a Graph folder.
    /// Used when the caller already knows which well-known folder a message
    /// came from (sent-folder fetch → Role.Sent, deleted-folder fetch → Role.Trash, …).
    /// </summary>
    public static string PositionRole(Role role) => RawValue(role == Role.Important ? Role.Received : role);

    /// <summary>
    /// Build a folderRole string for a local (not-yet-synced) message.
    /// </summary>
    public static string BuildFolderRole(
        string? inboxType,
        string? senderEmail,
        string accountEmail,
        string toRecipients,
        bool isDraft,
        bool isTrash,
        bool isSpam,
        bool isOutgoing)
    {
        // Draft, trash and spam win over the folder type and the outgoing flag, in that order.
        if (isDraft) return PositionRole(Role.Draft);
        if (isTrash) return PositionRole(Role.Trash);
        if (isSpam)  return PositionRole(Role.Spam);

        var type = (inboxType ?? string.Empty).ToLowerInvariant();
        // Matching is by substring, so any type containing "sent" counts, and it is checked before
        // "inbox".
        if (type.Contains("sent"))  return PositionRole(Role.Sent);
        if (type.Contains("inbox")) return PositionRole(Role.Received);

        // Unknown folder type: fall back to the outgoing flag.
        return PositionRole(isOutgoing ? Role.Sent : Role.Received);
    }

    /// <summary>
    /// True when the comma-separated role list contains the given symbolic token.
    /// Token comparison is case-insensitive and whitespace-insensitive so
    /// "Trash " and "TRASH" both round-trip.
    /// </summary>
    public static bool HasRole(Role role, string? folderRole) => HasRoleToken(folderRole, RawValue(role));

    /// <summary>
    /// Token-level variant — pass the raw Graph role string ("trash", "sent", …).
    /// </summary>
    public static bool HasRoleToken(string? folderRole, string? token)
    {
        if (string.IsNullOrWhiteSpace(token)) return false;
        // The token is trimmed and lower-cased to match the normalised entries of the list.
        var target = token.Trim().ToLowerInvariant();
        return (folderRole ?? string.Empty).ToLowerInvariant()
            .Split(',')
            .Any(t => t.Trim() == target);
    }

    /// <summary>
    /// True for messages whose role string contains the trash or spam token.
    /// </summary>
    public static bool IsTrashOrSpam(string? folderRole)
        => HasRoleToken(folderRole, "trash") || HasRoleToken(folderRole, "spam");

    /// <summary>
    /// Add a symbolic role token to an existing role string, preserving any
    /// tokens we already have. Duplicates are ignored; empty entries are dropped
    /// and tokens are lower-cased and trimmed.
    /// </summary>
    public static string AddRole(Role role, string? folderRole)
    {
        // Example: adding Sent to " Inbox,,TRASH" gives "inbox,trash,sent".
        var token = RawValue(role);
        var tokens = (folderRole ?? string.Empty)
            .ToLowerInvariant()
            .Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(t => t.Trim())
            .Where(t => t.Length > 0)
            .ToList();
        // Existing duplicates in the input are kept; only the new token is checked.
        if (!tokens.Contains(token)) tokens.Add(token);
        return string.Join(",", tokens);
    }

    /// <summary>
    /// Remove a symbolic role token from a role string. Keeps the remaining
    /// tokens in their original order; empty entries are dropped.
    /// </summary>
    public static string RemoveRole(Role role, string? folderRole)
    {
        var raw = RawValue(role);
        var tokens = (folderRole ?? string.Empty)
            .ToLowerInvariant()
            .Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(t => t.Trim())
            .Where(t => t.Length > 0 && t != raw)
            .ToList();
        // Removing the last token gives an empty string, not null.
        return string.Join(",", tokens);
    }
}
