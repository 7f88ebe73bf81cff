using System.Collections.Generic;
using System.Linq;
using MailKit;

namespace Lanrera.Windows.Imap;

/// <summary>IMAP UID 집합에서 시작/종료 UID를 추출하는 유틸리티.</summary>
public static class UidSetExtensions
{
    /// <summary>UID 집합의 첫 번째 UID를 반환합니다. 비어 있으면 null.</summary>
    public static uint? FirstUid(this IEnumerable<UniqueId> uids)
    {
        foreach (var uid in uids)
            return uid.Id;

        return null;
    }

    /// <summary>UID 집합에서 열거 순서상 마지막 UID를 반환합니다. 비어 있으면 null.</summary>
    public static uint? LastUid(this IEnumerable<UniqueId> uids)
    {
        // Holds the last UID seen, not the largest; RangeUid gives the true maximum.
        UniqueId? max = null;
        foreach (var uid in uids)
            max = uid;

        return max?.Id;
    }

    /// <summary>최소 UID와 최대 UID를 함께 반환합니다. 비어 있으면 null.</summary>
    public static (uint Min, uint Max)? RangeUid(this IEnumerable<UniqueId> uids)
    {
        var list = uids.ToList();
        if (list.Count == 0) return null;

        // Min and Max run over the materialized list, so the source is enumerated only once.
        return (list.Min(u => u.Id), list.Max(u => u.Id));
    }
}
