namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// 답장/전달 수신자 해석 결과 — 수신자 목록과 그 근거.
/// </summary>
public readonly record struct ComposeRecipients(IReadOnlyList<string> Recipients, ComposeRecipientSource Source)
{
    /// <summary>
    /// Not set by ResolveWithSource; callers fill it in with an init accessor.
    /// </summary>
    public IReadOnlyList<string>? ConfigKnown { get; init; }

    public int AiPlaceholders { get; init; }
}

/// <summary>수신자 근거의 문자열 코드.</summary>
public static class ComposeRecipientSourceCodes
{
    /// <summary>
    /// Any source without a code here, including None, maps to "none".
    /// </summary>
    public static string Code(ComposeRecipientSource source) => source switch
    {
        ComposeRecipientSource.NodeConfig => "node_config",
        ComposeRecipientSource.ReplyOriginal => "reply_original",
        ComposeRecipientSource.Suggested => "suggested",
        ComposeRecipientSource.Trigger => "trigger",
        _ => "none"
    };
}
