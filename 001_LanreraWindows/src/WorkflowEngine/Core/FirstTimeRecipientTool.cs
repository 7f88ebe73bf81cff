namespace Lanrera.Windows.WorkflowEngine.Core;

// 받는 사람이 "처음 보는 사람(first-time)"인지 판정하는 경량 도구
public sealed record RecipientVerdict(string Address, bool IsFirstTime, RecipientKnownReason Reason);

public sealed class KnownAddresses
{
    /// <summary>
    /// Ordinal comparison is sufficient because every set is filled through Normalize, which
    /// lowercases.
    /// </summary>
    public IReadOnlySet<string> NodeConfig { get; init; } = new HashSet<string>(StringComparer.Ordinal);   // 노드 설정에 직접 적힌 받는 사람 — 이미 알려진 쪽
    public IReadOnlySet<string> Thread { get; init; } = new HashSet<string>(StringComparer.Ordinal);       // 현재 스레드의 From/To
    public IReadOnlySet<string> UserText { get; init; } = new HashSet<string>(StringComparer.Ordinal);      // 사용자 지시문에 등장한 주소
    public IReadOnlySet<string> UserApproved { get; init; } = new HashSet<string>(StringComparer.Ordinal);  // 사용자가 직접 승인한 주소
    // 내 메일박스 주소
    public IReadOnlySet<string> OwnMailbox { get; init; } = new HashSet<string>(StringComparer.Ordinal);
    // 보낸 편지함 조회 fn. null = 이력 출처 없음(이력으로는 알려진 주소가 되지 않는다)
    public Func<string, bool>? SentBefore { get; init; }
    /// <summary>
    /// From clears this when no SentBefore lookup is given, so history is never consulted without
    /// one.
    /// </summary>
    public bool HistoryAvailable { get; init; } = true;

    // 가공 없는 이름부 목록 → 정규화된 주소 집합(중복 제거). EmailTool.ParseNameAddresses 가 주소를 뽑아낸다
    public static HashSet<string> Addresses(IEnumerable<string>? raws)
    {
        var set = new HashSet<string>(StringComparer.Ordinal);
        if (raws is null) return set;
        foreach (string raw in raws)
            foreach ((string address, _) in EmailTool.ParseNameAddresses(raw))
            {
                string key = Normalize(address);
                // Entries that are empty after trimming are dropped so a blank string never counts
                // as known.
                if (key.Length > 0) set.Add(key);
            }
        return set;
    }

    // 등가 비교용 정리(trim + lowercase)
    public static string Normalize(string? address)
        => (address ?? string.Empty).Trim().ToLowerInvariant();

    public static KnownAddresses From(
        IEnumerable<string>? nodeConfig = null, IEnumerable<string>? thread = null, IEnumerable<string>? userText = null, Func<string, bool>? sentBefore = null, bool historyAvailable = true,
        IEnumerable<string>? userApproved = null, IEnumerable<string>? ownMailbox = null)
        => new()
        {
            NodeConfig = Addresses(nodeConfig), Thread = Addresses(thread), UserText = Addresses(userText), UserApproved = Addresses(userApproved),
            OwnMailbox = Addresses(ownMailbox), SentBefore = sentBefore, HistoryAvailable = historyAvailable && sentBefore is not null
        };
}

public static class FirstTimeRecipientTool
{
    // 수신자별 first-time 판정(결정적). To/Cc/Bcc 모두 가공 없는 이름부 문자열을 넣는다. 출력 순서는 입력 순서
    public static IReadOnlyList<RecipientVerdict> Classify(IEnumerable<string>? recipients, KnownAddresses known)
    {
        var verdicts = new List<RecipientVerdict>();
        if (recipients is null) return verdicts;
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (string raw in recipients)
            foreach ((string addressRaw, _) in EmailTool.ParseNameAddresses(raw))
            {
                string norm = KnownAddresses.Normalize(addressRaw);
                // Each address is reported once in input order across To, Cc and Bcc, so one
                // repeated in Cc after To gets no second verdict.
                if (norm.Length == 0 || !seen.Add(norm)) continue;   // 정규화된 주소 기준 중복은 첫 번째만
                RecipientKnownReason reason = ReasonFor(norm, known);
                // An address is first-time only when no source matched, so every listed source
                // overrides it.
                verdicts.Add(new RecipientVerdict(norm, reason == RecipientKnownReason.None, reason));
            }
        return verdicts;
    }

    // 출처를 정해진 순서로 확인해 처음 일치한 출처를 돌려준다
    private static RecipientKnownReason ReasonFor(string norm, KnownAddresses known)
    {
        if (known.NodeConfig.Contains(norm)) return RecipientKnownReason.NodeConfig;
        if (known.Thread.Contains(norm)) return RecipientKnownReason.Thread;
        if (known.UserText.Contains(norm)) return RecipientKnownReason.UserText;
        if (known.UserApproved.Contains(norm)) return RecipientKnownReason.UserApproved;
        if (known.OwnMailbox.Contains(norm)) return RecipientKnownReason.OwnMailbox;
        // The sent-mail lookup is checked last, so it is only called for addresses no set already
        // knows.
        if (known.HistoryAvailable && known.SentBefore?.Invoke(norm) == true) return RecipientKnownReason.SentBefore;
        return RecipientKnownReason.None;
    }

    // first-time 인 주소만
    public static IReadOnlyList<string> FirstTimeOnly(IEnumerable<string>? recipients, KnownAddresses known)
        => Classify(recipients, known).Where(v => v.IsFirstTime).Select(v => v.Address).ToList();
}
