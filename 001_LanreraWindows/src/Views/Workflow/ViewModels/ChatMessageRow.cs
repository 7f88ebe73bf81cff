
/*
 * Immutable records hold the display state of one chat message row and of an optional analysis
 * question attached to it. Computed properties turn optional values into flags the view can check
 * directly.
 */
namespace Lanrera.Windows.Views.Workflow.ViewModels;

public sealed record ChatMessageRow(
    string Id,
    string Content,
    string StreamingDisplayText,
    bool IsStreaming,
    bool IsUser,
    bool IsAssistant,
    bool IsToolResult,
    bool IsThinking,
    bool IsGreeting,
    bool IsToolProgress,
    string? McpError,
    IReadOnlyList<ToolCallCard> ToolCards,
    string? ToolCallsFailText,
    string? ToolCallsAutoCorrectedText,
    ChatDiagnosisRow? Diagnosis,
    IReadOnlyList<ChatConversationRefRow> ConversationRefs,
    ChatAskResultRow? AskUserResult,
    bool ShowsFeedback,
    bool IsLiked,
    bool IsDisliked,
    bool FeedbackSubmitting,
    bool ShowsTurnEnded,
    string? FeedbackNoticeText = null,
    ChatAnalysisAskRow? AnalysisAsk = null)
{
    /// <summary>
    /// This is a null check only, so any non-null notice text counts as present.
    /// </summary>
    public bool HasFeedbackNotice => FeedbackNoticeText != null;
    public bool HasAnalysisAsk => AnalysisAsk != null;
    /// <summary>
    /// Yields null when there is no diagnosis, rather than throwing.
    /// </summary>
    public string? DiagnosisSeverityKey => Diagnosis?.SeverityKey;
}

public sealed record ChatAnalysisAskRow(
    string MessageId,
    string Question,
    string Summary,
    string SendLabel,
    string DontSendLabel,
    string CloseLabel,
    string? ErrorText,
    bool CanAnswer)
{
    /// <summary>
    /// As with the notice flag, only a null ErrorText means there is no error.
    /// </summary>
    public bool HasError => ErrorText != null;
}
