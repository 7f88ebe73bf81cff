using System;
using System.Collections.Generic;
using System.Linq;

namespace Lanrera.Windows.Imap;

/// Maps raw folder names to a canonical Trash | Spam | Draft label.
public static class SpecialFolderCanonicalTool
{
    private static readonly Dictionary<string, string> SpecialFolderCanonical =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["spam"] = "Spam",
            ["spaminbox"] = "Spam",
            ["junk"] = "Spam",
            ["junk mail"] = "Spam",
            ["junk email"] = "Spam",
            ["junk e-mail"] = "Spam",
            ["스팸"] = "Spam",
            ["스팸함"] = "Spam",
            ["정크"] = "Spam",
            ["정크메일"] = "Spam",
            ["trash"] = "Trash",
            ["bin"] = "Trash",
            ["deleted messages"] = "Trash",
            ["deleted items"] = "Trash",
            ["휴지통"] = "Trash",
            ["지운 편지함"] = "Trash",
            ["draft"] = "Draft",
            ["drafts"] = "Draft",
            ["임시보관함"] = "Draft",
        };

    // Resolves a raw folder name to its canonical special-use tag.
    // The SpecialFolderType arg short-circuits the dictionary lookup — when the
    // caller already has a special-use type, the canonical mapping is that type.
    // Otherwise we use the last path segment (providers often pass
    // "[Gmail]/Spam" as the display path while anchoring on the leaf name).
    public static string Normalize(string raw, string folderPath, IMAPStorageManager.SpecialFolderType specialType)
    {
        // The enum name is returned as is, so these outputs agree with the dictionary values only
        // while the enum members are named Trash, Spam and Draft.
        if (specialType != IMAPStorageManager.SpecialFolderType.None)
        {
            return specialType.ToString();
        }

        // Take the segment after the last "/"; without a separator this is
        // the whole path.
        var lastSegment = folderPath.Split('/').LastOrDefault() ?? folderPath;

        // The path leaf is checked before the raw name, so a leaf that maps wins even when raw
        // maps to a different label.
        if (SpecialFolderCanonical.TryGetValue(lastSegment, out var second))
        {
            return second;
        }

        if (SpecialFolderCanonical.TryGetValue(raw, out var first))
        {
            return first;
        }

        // An unmapped name comes back unchanged, not as null, so callers cannot tell a mapped
        // value from a raw name that happens to equal "Spam".
        return raw;
    }
}
