using System;
using System.Collections.Generic;

namespace Lanrera.Windows.Imap;

/// Trash/spam predicate: three OR'd legs.
/// Each leg is independent; ANY single leg firing yields trash|spam.
///
/// Leg order:
///   1. Canonical special type — special-use attribute wins regardless of folder role.
///   2. Local folder role     — folderRole==trash|spam.
///   3. Gmail labels          — \Trash, \Spam or \Junk; gmailLabels may be null.
public static class TrashSpamObservationTool
{
    /// Returns true when any single leg fires.
    public static bool IsTrashOrSpam(
        IMAPStorageManager.SpecialFolderType specialType,
        string? folderRole,
        IList<string>? gmailLabels)
    {
        if (specialType == IMAPStorageManager.SpecialFolderType.Trash ||
            specialType == IMAPStorageManager.SpecialFolderType.Spam)
        {
            return true;
        }

        // This is a case-insensitive match with invariant casing, so "Trash" and "SPAM" both fire.
        // A null role skips this leg.
        var roleLower = folderRole?.ToLowerInvariant();
        if (roleLower == "trash" || roleLower == "spam")
        {
            return true;
        }

        if (gmailLabels is not null)
        {
            foreach (var label in gmailLabels)
            {
                if (string.IsNullOrEmpty(label))
                {
                    continue;
                }

                // Gmail system labels come back with a backslash prefix
                // ("\Trash" / "\Spam"). Strip the backslash and accept
                // Trash, Spam or Junk, case-insensitively.
                var normalized = label.TrimStart('\\');
                if (normalized.Equals("Trash", StringComparison.OrdinalIgnoreCase) ||
                    normalized.Equals("Spam", StringComparison.OrdinalIgnoreCase) ||
                    normalized.Equals("Junk", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }

        return false;
    }
}
