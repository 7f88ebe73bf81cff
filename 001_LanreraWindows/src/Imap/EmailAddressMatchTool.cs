using System;
using System.Collections.Generic;
using System.Linq;
using Lanrera.Windows.Models;

namespace Lanrera.Windows.Imap;

public static class EmailAddressMatchTool
{
    /// <summary>
    /// 발송자 주소가 계정 주소와 같은 수신 행의 발송자를 첫 번째 수신자로 바꾼다.
    /// 보낸함·임시보관함·발신 행, draft/sent 폴더 역할을 가진 행은 건너뛴다.
    /// </summary>
    public static void Fix(EmailEntity entity, string accountEmail)
    {
        // Empty sender addresses are left alone before any comparison.
        if (string.IsNullOrEmpty(entity.Email)) return;
        if (!string.Equals(entity.Email, accountEmail, StringComparison.OrdinalIgnoreCase)) return;
        // 보낸함 행은 그대로 둔다.
        if (string.Equals(entity.InboxType, "Sent", StringComparison.OrdinalIgnoreCase)) return;
        // 임시보관함·발신 행도 그대로 둔다.
        if (entity.IsDraft || entity.IsOutgoing) return;
        if (string.Equals(entity.InboxType, "Draft", StringComparison.OrdinalIgnoreCase)) return;
        // FolderRole may hold several comma-separated roles; any draft or sent role skips the fix.
        if ((entity.FolderRole ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Any(r => string.Equals(r, "draft", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(r, "sent", StringComparison.OrdinalIgnoreCase)))
            return;
        if (!string.IsNullOrEmpty(entity.ToRecipients))
        {
            var first = entity.ToRecipients.Split(',').FirstOrDefault()?.Trim();
            if (!string.IsNullOrEmpty(first))
            { entity.Sender = first; entity.Email = first; }
        }
    }

    /// <summary>
    /// 대상 주소 목록(대소문자·앞뒤 공백 무시)에 발송자 주소 또는 계정 주소가 있으면 true. 목록이 null이거나 비었으면 false.
    /// </summary>
    public static bool Matches(IReadOnlyList<string>? targetEmails, string? senderEmail, string? accountEmail)
    {
        if (targetEmails is not { Count: > 0 }) return false;
        // Targets are lowercased and trimmed once so each lookup is a plain set hit.
        var targets = targetEmails.Select(static t => t.ToLowerInvariant().Trim()).ToHashSet();
        var snd = senderEmail?.ToLowerInvariant().Trim();
        if (snd is not null && targets.Contains(snd)) return true;
        var acc = accountEmail?.ToLowerInvariant().Trim();
        if (acc is not null && targets.Contains(acc)) return true;
        return false;
    }
}
