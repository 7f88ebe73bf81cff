namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// ComposeReply/ForwardEmail 수신자 해석 — SendEmail 실행기에서 분리한 순수 결정 로직.
/// </summary>
public static class ComposeRecipientTool
{
    /// <summary>수신자 목록만 해석 — ResolveWithSource의 Recipients.</summary>
    public static IReadOnlyList<string> Resolve(
        ReplyForwardIntent intent,
        IReadOnlyList<string>? configRecipients,
        string? originalSenderEmail,
        IReadOnlyList<string>? suggested,
        string? fallbackSenderEmail)
        => ResolveWithSource(intent, configRecipients, originalSenderEmail, suggested, fallbackSenderEmail).Recipients;

    /// <summary>
    /// 답장/전달 수신자 + 근거 동시 해석 — UI 미리보기와 실제 실행기가 같은 결정을 공유.
    /// 우선순위: config에 공백이 아닌 값이 하나라도 있을 때만 node_config(설정칸이 빈값/공백뿐이면 다음 단계로 넘어감),
    /// 답장 모드면 reply_original(원본 발신자), 이후 suggested, 트리거 발신자 폴백.
    /// </summary>
    public static ComposeRecipients ResolveWithSource(
        ReplyForwardIntent intent,
        IReadOnlyList<string>? configRecipients,
        string? originalSenderEmail,
        IReadOnlyList<string>? suggested,
        string? fallbackSenderEmail)
    {
        if (configRecipients is { Count: > 0 })
        {
            // Entries that are empty or whitespace are dropped, but kept entries are not trimmed.
            // A null entry would throw on Trim.
            var trimmedConfig = configRecipients.Where(r => r.Trim().Length > 0).ToList();
            if (trimmedConfig.Count > 0)
                return new ComposeRecipients(trimmedConfig, ComposeRecipientSource.NodeConfig);
        }

        // In reply mode, the original sender outranks suggestions. Forwarding skips this step.
        if (intent == ReplyForwardIntent.Reply && !string.IsNullOrWhiteSpace(originalSenderEmail))
            return new ComposeRecipients(new List<string> { originalSenderEmail!.Trim() }, ComposeRecipientSource.ReplyOriginal);

        // Suggested entries are passed through as given, with no trimming or blank filtering.
        if (suggested is { Count: > 0 })
            return new ComposeRecipients(suggested, ComposeRecipientSource.Suggested);

        // Only an empty or null fallback is rejected, so a whitespace-only sender still becomes a
        // recipient.
        if (!string.IsNullOrEmpty(fallbackSenderEmail))
            return new ComposeRecipients(new[] { fallbackSenderEmail }, ComposeRecipientSource.Trigger);

        return new ComposeRecipients(Array.Empty<string>(), ComposeRecipientSource.None);
    }
}
