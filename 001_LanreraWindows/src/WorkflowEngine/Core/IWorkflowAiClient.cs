
namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// Contract for every AI call the workflow engine makes. Most calls come in pairs: the plain form
/// returns the text directly, while the Outcome form reports the result through LlmCallOutcome, so
/// callers that must tell a failed call from an empty answer should use the Outcome form.
/// </summary>
public interface IWorkflowAiClient
{
    /// <summary>
    /// 門控 / 判斷型呼叫：回覆二元答案。
    /// </summary>
    Task<bool> RequestJudgmentAsync(string prompt, EmailEntitySnapshot emailContext, CancellationToken ct = default);

    /// <summary>
    /// 信件撰寫類文字回覆產出。<paramref name="intent"/> 預設 <c>ReplyForwardIntent.None</c>。
    /// </summary>
    Task<string> RequestCompositionAsync(string prompt, EmailEntitySnapshot emailContext, ReplyForwardIntent intent = ReplyForwardIntent.None, CancellationToken ct = default);

    /// <summary>
    /// <c>RequestCompositionAsync</c> 的 <see cref="LlmCallOutcome"/> 版本。
    /// </summary>
    Task<LlmCallOutcome> RequestCompositionOutcomeAsync(string prompt, EmailEntitySnapshot emailContext, ReplyForwardIntent intent = ReplyForwardIntent.None, CancellationToken ct = default);

    /// <summary>
    /// Document drafts use a separate entry point from mail replies and take no ReplyForwardIntent.
    /// Keep it in step with RequestDocumentCompositionOutcomeAsync when changing either signature.
    /// </summary>
    Task<string> RequestDocumentCompositionAsync(string prompt, EmailEntitySnapshot emailContext, CancellationToken ct = default);

    /// <summary>
    /// <c>RequestDocumentCompositionAsync</c> 的 <see cref="LlmCallOutcome"/> 版本。
    /// </summary>
    Task<LlmCallOutcome> RequestDocumentCompositionOutcomeAsync(string prompt, EmailEntitySnapshot emailContext, CancellationToken ct = default);

    /// <summary>
    /// 「重寫本文」專用 Outcome：失敗經 <see cref="LlmCallOutcome"/> 回報。
    /// </summary>
    Task<LlmCallOutcome> RequestBodyReworkOutcomeAsync(string prompt, EmailEntitySnapshot emailContext, CancellationToken ct = default);

    /// <summary>
    /// 產出「浮水印文字提示」的純文字線路：本方法只負責「送出 + 回純淨文字」。
    /// </summary>
    Task<string?> RequestWatermarkSuggestionAsync(string hint, CancellationToken ct = default);

    /// <summary>
    /// 抽取型結論合成：用抽取型 prompt 一次性呼叫。
    /// </summary>
    Task<string> RequestExtractionAsync(string prompt, EmailEntitySnapshot emailContext, CancellationToken ct = default);

    /// <summary>
    /// <see cref="RequestExtractionAsync"/> 的 <see cref="LlmCallOutcome"/> 版本。
    /// </summary>
    Task<LlmCallOutcome> RequestExtractionOutcomeAsync(string prompt, EmailEntitySnapshot emailContext, CancellationToken ct = default);

    /// <summary>
    /// 收件人建議：最多回傳 <paramref name="maxCount"/> 個地址。
    /// </summary>
    Task<IReadOnlyList<string>> RequestRecipientSuggestionAsync(string prompt, EmailEntitySnapshot emailContext, int maxCount = 5, CancellationToken ct = default);

    /// <summary>
    /// 把已完成的一輪 user/assistant 對話產出成摘要式標題。
    /// </summary>
    Task<string?> RequestMailSubjectGenerationAsync(string userMessage, string assistantMessage, CancellationToken ct = default);

    /// <summary>
    /// 工作流 LLM 動作：把 <paramref name="message"/> 跟 <paramref name="extraSystemPrompt"/> 一起送出。
    /// </summary>
    Task<string> SendWorkflowActionRequestAsync(
        string message,
        string action,
        EmailEntitySnapshot emailContext,
        string extraSystemPrompt,
        CancellationToken ct = default);

    /// <summary>
    /// <see cref="SendWorkflowActionRequestAsync"/> 的 <see cref="LlmCallOutcome"/> 版本。
    /// </summary>
    Task<LlmCallOutcome> SendWorkflowActionRequestOutcomeAsync(
        string message,
        string action,
        EmailEntitySnapshot emailContext,
        string extraSystemPrompt,
        CancellationToken ct = default);

    /// <summary>
    /// Provider-native web search。
    /// </summary>
    Task<WebSearchNativeResult> RequestNativeWebSearchAsync(
        string query,
        int maxResults,
        bool latestOnly,
        string language,
        CancellationToken ct = default);

    /// <summary>
    /// 文字型呼叫的 Outcome 版本；預設轉給 <see cref="SendWorkflowActionRequestOutcomeAsync"/>。
    /// </summary>
    Task<LlmCallOutcome> SendAgentTextRequestOutcomeAsync(
        string message,
        string action,
        EmailEntitySnapshot emailContext,
        string extraSystemPrompt,
        CancellationToken ct = default)
        => SendWorkflowActionRequestOutcomeAsync(message, action, emailContext, extraSystemPrompt, ct);
}
