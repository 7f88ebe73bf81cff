using Serilog;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// 캘린더 트리거가 실행될 때 사용할 계정 선택 결정표.
/// 트리거 이메일에 AccountEmail이 명시되면 그대로 사용하고,
/// 비어 있으면 호출자가 주입하는 연동 계정 Fetcher 결과를 서수 오름차순으로 정렬해 첫 계정을 폴백으로 잡는다.
/// </summary>
public static class CalendarAccountTool
{
    /// <summary>
    /// 계정 이메일을 결정한다. 트리거에 값이 있으면 즉시 반환하고,
    /// 없으면 Fetcher로 가져온 목록을 정규화(중복 제거 + 서수 오름차순)해 첫 요소를 반환.
    /// 모두 비면 InvalidConfiguration 예외로 실패 신호.
    /// </summary>
    public static async Task<string> ResolveAsync(
        EmailEntitySnapshot? email,
        Func<CancellationToken, Task<IReadOnlyList<string>>> fetchLinkedAccounts,
        CancellationToken ct = default)
    {
        var accountEmail = email?.AccountEmail;
        // An account named on the trigger wins outright and the fetcher is never called.
        if (!string.IsNullOrEmpty(accountEmail)) return accountEmail!;

        var raw = await fetchLinkedAccounts(ct).ConfigureAwait(false);
        var sorted = SortedUniqueAccounts(raw);

        // No usable linked account is a configuration error here; ResolvePureAsync returns null in
        // the same case.
        if (sorted.Count == 0)
            throw WorkflowExecutionException.InvalidConfiguration("calendar", "No linked email account found");

        var chosen = sorted[0];
        // The warning fires only when the choice was ambiguous. The ordinal sort keeps the pick
        // the same across calls whatever order the fetcher returns.
        if (sorted.Count > 1)
            Log.Warning("[CalendarAccountTool] 트리거 이메일에 계정 정보가 없어 첫 번째 계정({First})으로 폴백합니다. 다계정 환경에서는 의도와 다를 수 있습니다.", chosen);

        return chosen;
    }

    /// <summary>
    /// 계정 이메일 선택 결정표. 트리거에 값이 있으면 그대로(가용 수 1), 없으면 Fetcher로 가져온 목록을 정규화해 첫 요소와 가용 계정 수를 돌려준다.
    /// 경고 로그 없음(순수), 폴백 실패 시 null.
    /// </summary>
    public static async Task<(string Account, int AvailableCount)?> ResolvePureAsync(
        EmailEntitySnapshot? email,
        Func<CancellationToken, Task<IReadOnlyList<string>>> fetchLinkedAccounts,
        CancellationToken ct = default)
    {
        var trigger = email?.AccountEmail;
        // A trigger account reports an available count of 1, whatever number of accounts are
        // linked.
        if (!string.IsNullOrEmpty(trigger)) return (trigger!, 1);
        var sorted = SortedUniqueAccounts(await fetchLinkedAccounts(ct).ConfigureAwait(false));
        if (sorted.Count == 0) return null;
        return (sorted[0], sorted.Count);
    }

    /// <summary>null/빈 문자열을 제거하고 서수 알파벳순으로 정렬한 중복 제거 리스트.</summary>
    private static List<string> SortedUniqueAccounts(IReadOnlyList<string>? accounts)
        => accounts is null
            ? new List<string>()
            : accounts.Where(a => !string.IsNullOrEmpty(a)).Distinct(StringComparer.Ordinal).OrderBy(a => a, StringComparer.Ordinal).ToList();
}
