using Lanrera.Windows.Views.Workflow.SettingsPanels;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// Wraps one <see cref="LlmCallOutcome.Failed"/> outcome in an exception. It keeps the reason token as it is
/// and says whether the call may be retried.
/// </summary>
public sealed class LlmCallError : Exception
{
    public string Reason { get; }
    public bool Retryable { get; }

    /// <summary>Localization key for the message. When null, the message is chosen from <see cref="Reason"/>.</summary>
    public string? MessageKey { get; }

    /// <summary>Reason used to pick the localized message when <see cref="MessageKey"/> is set.</summary>
    public string? MessageReason { get; }

    public LlmCallError(string reason, bool retryable, string? messageKey = null, string? messageReason = null)
        : base(reason)
    {
        Reason = reason;
        Retryable = retryable;
        MessageKey = messageKey;
        MessageReason = messageReason;
    }

    /// <summary>
    /// Only the reason token goes to the base constructor; this override decides the text users
    /// see, so callers that log Message get the localized form, not the raw token.
    /// </summary>
    public override string Message
    {
        get
        {
            // With no key, only consent failures get their own text; every other reason, including
            // cancellation and 401, falls back to the generic call-failed message.
            if (MessageKey is null)
            {
                return Reason == LlmCallReason.ConsentRequired
                    ? WorkflowLocalizer.L("wf.llm.error.consentRequired")
                    : WorkflowLocalizer.L("wf.llm.error.callFailed");
            }

            // A key with no reason is used verbatim; a key with a reason is only a fallback,
            // overridden for session, cancel and consent reasons.
            return MessageReason is not null
                ? LocalizedMessageFor(MessageReason, MessageKey)
                : WorkflowLocalizer.L(MessageKey);
        }
    }

    /// <summary>Maps a failure reason token to a localized message, falling back to <paramref name="domainFallbackKey"/>.</summary>
    public static string LocalizedMessageFor(string reason, string domainFallbackKey)
    {
        // "token_missing" is matched as a literal because LlmCallReason has no constant for it;
        // "http_401" is the form HttpStatus(401) produces.
        return reason switch
        {
            "token_missing" or "http_401" => WorkflowLocalizer.L("wf.api.error.sessionTokenMissing"),
            LlmCallReason.Cancelled => WorkflowLocalizer.L("wf.diag.reason.cancelled"),
            LlmCallReason.ConsentRequired => WorkflowLocalizer.L("wf.llm.error.consentRequired"),
            _ => WorkflowLocalizer.L(domainFallbackKey),
        };
    }

    /// <summary>Returns whether the error may be retried; errors other than <see cref="LlmCallError"/> count as retryable.</summary>
    public static bool IsRetryable(Exception error) => (error as LlmCallError)?.Retryable ?? true;
}
