using System;
using System.Collections.Generic;
using System.Linq;
using Lanrera.Windows.Imap.Sync;

namespace Lanrera.Windows.Imap;

// 커스텀 라벨 순수 추출: 정규화 후 시스템 키워드·카테고리 라벨 제외, 대소문자 무시 중복 제거.
public static class CustomLabelExtractTool
{
    // 시스템 라벨 키워드.
    private static readonly HashSet<string> SystemLabelTokens = new(StringComparer.OrdinalIgnoreCase)
    {
        "inbox", "sent", "draft", "trash", "spam", "important", "flagged", "starred", "chats", "all_mail", "unread"
    };

    /// <summary>
    /// 라벨 목록에서 커스텀 라벨만(시스템·카테고리 제외, dedupe) "," 로 결합해 돌려준다. 목록이 null이거나 남은 라벨이 없으면 null.
    /// </summary>
    public static string? Extract(IList<string>? gmailLabels, GmailLabelNormalizer normalizer)
    {
        if (gmailLabels is null) return null;
        // Filtering runs after normalization, so tokens are compared in their normalized form.
        var custom = normalizer.Normalize(gmailLabels)
            .Where(l => !SystemLabelTokens.Contains(l))
            .Where(l => !l.StartsWith("category_", StringComparison.OrdinalIgnoreCase))
            .Where(l => !l.StartsWith("category ", StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Labels join with no spaces, in first-seen order after dedupe.
        return custom.Count > 0 ? string.Join(",", custom) : null;
    }
}
