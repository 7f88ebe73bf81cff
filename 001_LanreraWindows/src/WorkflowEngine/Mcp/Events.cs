/*
 * Defines the data exchanged when the workflow engine asks the user a question, and the exception
 * type for MCP client failures. A McpAskUserRequest carries the question, its choices and optional
 * step, outward, mail and approval extras. Once answered, AskUserCompletedInfo.From copies the
 * question, choices and selected id into a standalone record. The enum extensions map question
 * types to and from snake_case strings, falling back to single select. McpClientException can only
 * be created through its static factories, and it derives retry decisions from its kind, HTTP
 * status and an optional server hint.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lanrera.Windows.WorkflowEngine.Mcp;

public static class McpAskUserTypeExtensions
{
    /// <summary>
    /// Undefined enum values map to "single_select", matching FromRaw's fallback, so a round trip
    /// never fails but can turn such a value into SingleSelect.
    /// </summary>
    public static string RawValue(this McpAskUserType t) => t switch
    {
        McpAskUserType.SingleSelect => "single_select",
        McpAskUserType.MultiSelect => "multi_select",
        McpAskUserType.TextInput => "text_input",
        McpAskUserType.Confirm => "confirm",
        _ => "single_select",
    };

    /// <summary>
    /// Any unrecognized or differently cased string, such as "Confirm", yields SingleSelect rather
    /// than throwing.
    /// </summary>
    public static McpAskUserType FromRaw(string raw) => raw switch
    {
        "multi_select" => McpAskUserType.MultiSelect,
        "text_input" => McpAskUserType.TextInput,
        "confirm" => McpAskUserType.Confirm,
        _ => McpAskUserType.SingleSelect,
    };
}

public sealed class McpAskUserRequest
{
    public string Id { get; }
    public string Question { get; }
    public IReadOnlyList<Choice> Choices { get; }

    public int? Step { get; }
    public int? TotalSteps { get; }
    public McpAskUserType Type { get; }
    public string? Placeholder { get; }
    public string? DefaultValue { get; }

    /// <summary>
    /// These extras are init-only and not constructor parameters, so they are set with an object
    /// initializer after construction and stay null when omitted.
    /// </summary>
    public WorkflowOutwardSummary? Outward { get; init; }
    public MailConfirmCard? MailCard { get; init; }
    public ApprovalCardHint? ApprovalHint { get; init; }

    public McpAskUserRequest(
        string question,
        IReadOnlyList<Choice> choices,
        string? id = null,
        int? step = null,
        int? totalSteps = null,
        McpAskUserType type = McpAskUserType.SingleSelect,
        string? placeholder = null,
        string? defaultValue = null)
    {
        // Without a caller-supplied id a fresh GUID string is used, so two requests built from the
        // same question still get distinct ids.
        Id = id ?? Guid.NewGuid().ToString();
        Question = question;
        Choices = choices;
        Step = step;
        TotalSteps = totalSteps;
        Type = type;
        Placeholder = placeholder;
        DefaultValue = defaultValue;
    }

    public sealed record Choice(string Id, string Label, string? Description, string? Icon = null);
}

public sealed class AskUserCompletedInfo
{
    public string Question { get; init; } = string.Empty;
    public IReadOnlyList<ChoiceInfo> Choices { get; init; } = Array.Empty<ChoiceInfo>();
    public string SelectedId { get; init; } = string.Empty;
    public int? Step { get; init; }
    public int? TotalSteps { get; init; }
    public string? CustomText { get; init; }

    /// <summary>
    /// Choices are copied into new ChoiceInfo records in a new list, so later changes to the
    /// request's list do not alter this record; selectedId is not checked against the choices.
    /// </summary>
    public static AskUserCompletedInfo From(McpAskUserRequest request, string selectedId, string? customText = null)
    {
        return new AskUserCompletedInfo
        {
            Question = request.Question,
            Choices = request.Choices.Select(c => new ChoiceInfo(c.Id, c.Label, c.Description, c.Icon)).ToList(),
            SelectedId = selectedId,
            Step = request.Step,
            TotalSteps = request.TotalSteps,
            CustomText = customText,
        };
    }

    public sealed record ChoiceInfo(string Id, string Label, string? Description, string? Icon);
}

public sealed class McpClientException : Exception
{
    public enum Kind
    {
        NoApiKey,
        NetworkError,
        ApiError,
        ParseFailed,
        ToolExecutionFailed,
        MaxIterationsExceeded,
        Cancelled,
        ConversationMismatch,
        Timeout,           // サーバー応答待ちのタイムアウト
    }

    public Kind ErrorKind { get; }
    public int? HttpStatusCode { get; }
    public bool? ServerRetryable { get; }

    private McpClientException(Kind kind, string? message, int? status = null, bool? serverRetryable = null)
        : base(message)
    {
        ErrorKind = kind;
        HttpStatusCode = status;
        ServerRetryable = serverRetryable;
    }

    public static McpClientException NoApiKey(string provider)
        => new(Kind.NoApiKey, $"{provider} API key is not configured");
    public static McpClientException NetworkError(string m) => new(Kind.NetworkError, $"Network error: {m}");
    /// <summary>
    /// Only this factory sets the status and server hint, so for every other kind
    /// EffectiveRetryable equals IsRetryable. For example, ApiError(503, m) is retryable,
    /// ApiError(503, m, false) is not, and ApiError(400, m, true) is, because the hint overrides
    /// the status check.
    /// </summary>
    public static McpClientException ApiError(int statusCode, string m, bool? serverRetryable = null)
        => new(Kind.ApiError, $"API error (HTTP {statusCode}): {m}", statusCode, serverRetryable);
    public static McpClientException ParseFailed(string m) => new(Kind.ParseFailed, $"Failed to parse response: {m}");
    public static McpClientException ToolExecutionFailed(string toolName, string m)
        => new(Kind.ToolExecutionFailed, $"Tool execution failed [{toolName}]: {m}");
    public static McpClientException MaxIterationsExceeded() => new(Kind.MaxIterationsExceeded, "Maximum iteration count exceeded");
    public static McpClientException Cancelled() => new(Kind.Cancelled, "Request was cancelled");
    /// <summary>
    /// This is the only kind created with a null message, so Message falls back to the base
    /// Exception default text.
    /// </summary>
    public static McpClientException ConversationMismatch() => new(Kind.ConversationMismatch, null);
    /// <summary>
    /// Timeout is one of the kinds that IsRetryable treats as retryable, together with network
    /// errors and HTTP 429 or 5xx API errors.
    /// </summary>
    public static McpClientException Timeout(int elapsedMs) => new(Kind.Timeout, $"Timed out waiting for the server after {elapsedMs}ms");

    // 自動リトライ対象判定（429/5xx/ネットワーク/タイムアウト）
    public bool IsRetryable => ErrorKind switch
    {
        Kind.NetworkError => true,
        Kind.ApiError when HttpStatusCode == 429 || (HttpStatusCode >= 500) => true,
        Kind.Timeout => true,
        _ => false,
    };

    // ServerRetryable があればそれを優先
    public bool EffectiveRetryable => ServerRetryable ?? IsRetryable;
}

public sealed record McpToolCallRecord(string ToolName, McpToolResult Result);
