using System;
using System.Collections.Generic;
using System.Linq;

namespace Lanrera.Windows.Imap;

public static class FolderLocationResolveTool
{
    /// <summary>폴더 역할이 위치 역할이면 그대로, 아니면 기존 역할, 둘 다 없으면 "all_mail"을 돌려준다.</summary>
    public static string Resolve(string? folderRole, string? existingRole)
    {
        // A null folderRole never matches the set; the null-forgiving operator only silences the
        // compiler.
        if (LocationRoles.Contains(folderRole!)) return folderRole!;
        // A non-location role such as a custom label falls back to the row's existing role.
        if (!string.IsNullOrEmpty(existingRole)) return existingRole!;
        return "all_mail";
    }

    // 위치를 나타내는 폴더 역할.
    private static readonly HashSet<string> LocationRoles = new(StringComparer.OrdinalIgnoreCase)
    {
        "inbox", "all_mail", "sent", "draft", "trash", "spam"
    };
}
