/*
 * Defines the single exception type for workflow run failures. Each failure kind has a static
 * factory that pairs an ErrorCode with a fixed message format, and the private constructor makes
 * these factories the only way to build one. The AI-related factories also fill AiOutcomeCode,
 * either from a code the caller supplies or by classifying the inner exception through OutcomeOf.
 */
namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// 워크플로우 실행 실패 예외.
/// </summary>
public sealed class WorkflowExecutionException : Exception
{
    /// <summary>오류 분류 코드</summary>
    public ErrorCode Code { get; }

    /// <summary>
    /// AI 사유 분류 코드 — 실패에 LlmCallError/타임아웃이 매달려 있으면 채워진다(없으면 null).
    /// </summary>
    public string? AiOutcomeCode { get; }

    /// <summary>
    /// inner and aiOutcome default to null, so factories without an underlying cause leave both
    /// InnerException and AiOutcomeCode empty.
    /// </summary>
    private WorkflowExecutionException(ErrorCode code, string message, Exception? inner = null, string? aiOutcome = null)
        : base(message, inner)
    {
        Code = code;
        AiOutcomeCode = aiOutcome;
    }

    public static WorkflowExecutionException NoTriggerNode(string workflowId)
        => new(ErrorCode.NoTriggerNode, $"[Workflow {workflowId}] No trigger node found");

    public static WorkflowExecutionException NoNextNode(string afterNodeId)
        => new(ErrorCode.NoNextNode, $"[Node {afterNodeId}] No next node found");

    /// <summary>
    /// The message uses the node type's RawValue() rather than the enum's ToString().
    /// </summary>
    public static WorkflowExecutionException ExecutorNotFound(WorkflowNodeType nodeType)
        => new(ErrorCode.ExecutorNotFound, $"[NodeType {nodeType.RawValue()}] Executor not found");

    public static WorkflowExecutionException TriggerMismatch(string workflowId)
        => new(ErrorCode.TriggerMismatch, $"[Workflow {workflowId}] Trigger condition mismatch");

    public static WorkflowExecutionException FilterBlocked(string nodeId)
        => new(ErrorCode.FilterBlocked, $"[Node {nodeId}] Blocked by filter condition");

    /// <summary>AI 요청 실패 — 내부 예외가 LLM 분류 오류면 그 사유를 코드로 붙인다(없으면 null).</summary>
    public static WorkflowExecutionException AiRequestFailed(string nodeId, Exception inner)
        => new(ErrorCode.AiRequestFailed, $"[Node {nodeId}] AI request failed: {inner.Message}", inner, OutcomeOf(inner));

    /// <summary>AI 요청 실패 — 호출부가 이미 사유 코드를 알고 있으면 그것을 쓴다.</summary>
    public static WorkflowExecutionException AiRequestFailed(string nodeId, Exception inner, string? aiOutcome)
        => new(ErrorCode.AiRequestFailed, $"[Node {nodeId}] AI request failed: {inner.Message}", inner, aiOutcome ?? OutcomeOf(inner));

    /// <summary>
    /// Carries only the HTTP status code, with no inner exception or response body attached.
    /// </summary>
    public static WorkflowExecutionException ApiRequestFailed(string nodeId, int statusCode)
        => new(ErrorCode.ApiRequestFailed, $"[Node {nodeId}] API request failed (HTTP {statusCode})");

    /// <summary>
    /// Keeps the send exception as InnerException but, unlike the AI factories, does not call
    /// OutcomeOf, so AiOutcomeCode stays null.
    /// </summary>
    public static WorkflowExecutionException MailSendFailed(string nodeId, Exception inner)
        => new(ErrorCode.MailSendFailed, $"[Node {nodeId}] 메일 전송 실패: {inner.Message}", inner);

    public static WorkflowExecutionException TemplateResolutionFailed(string placeholder)
        => new(ErrorCode.TemplateResolutionFailed, $"Template resolution failed: {placeholder}");

    public static WorkflowExecutionException InvalidConfiguration(string nodeId, string reason)
        => new(ErrorCode.InvalidConfiguration, $"[Node {nodeId}] Invalid config: {reason}");

    /// <summary>
    /// Generic node timeout with no AiOutcomeCode; AiTimeout shares ErrorCode.Timeout but also sets
    /// the outcome code.
    /// </summary>
    public static WorkflowExecutionException Timeout(string nodeId, int seconds)
        => new(ErrorCode.Timeout, $"[Node {nodeId}] Timeout after {seconds}s");

    /// <summary>
    /// AI 호출이 타임아웃으로 끊김 — 사유는 `ai.infra.timeout`.
    /// </summary>
    public static WorkflowExecutionException AiTimeout(string nodeId, int seconds)
        => new(ErrorCode.Timeout, $"[Node {nodeId}] Timeout after {seconds}s (waiting for AI response)", aiOutcome: "ai.infra.timeout");

    /// <summary>
    /// Keyed by run id, unlike the workflow-level factories, which take a workflow id.
    /// </summary>
    public static WorkflowExecutionException Cancelled(string runId)
        => new(ErrorCode.Cancelled, $"[Run {runId}] Cancelled");

    public static WorkflowExecutionException PermissionDenied(string scope, string reason)
        => new(ErrorCode.PermissionDenied, $"[Permission:{scope}] {reason}");

    public static WorkflowExecutionException AlreadyRunning(string workflowId)
        => new(ErrorCode.AlreadyRunning, $"[Workflow {workflowId}] Already running");

    /// <summary>워크플로우 전체 실행 시간 초과.</summary>
    public static WorkflowExecutionException WorkflowTimeout(string workflowId, int seconds)
        => new(ErrorCode.WorkflowTimeout, $"[Workflow {workflowId}] 전체 실행 시간 초과 ({seconds}초). 워크플로우 내 노드가 응답하지 않았을 수 있습니다.");

    /// <summary>
    /// 내부 예외 → AI 사유 코드 — LLM 분류 오류·취소를 잡아 낸다. 없으면 null.
    /// </summary>
    public static string? OutcomeOf(Exception? inner)
    {
        // Any exception thrown during classification is swallowed and yields null, so it does not
        // propagate out of a factory.
        try
        {
            // LlmCallError takes its code from its Reason, and a cancellation maps to the same
            // code as AiTimeout. Every other exception goes through AiOutcome.FromException, and
            // the generic sys.exception result becomes null so that only specific codes are
            // attached.
            return inner switch
            {
                null => null,
                LlmCallError l => AiOutcome.FromReason(l.Reason),
                OperationCanceledException => "ai.infra.timeout",
                _ => AiOutcome.FromException(inner, false) is var code && code != "sys.exception" ? code : null,
            };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// 워크플로우 예외 분류 — 추가 시 기존 값 뒤에만 붙인다.
    /// </summary>
    public enum ErrorCode
    {
        /// <summary>
        /// Only the first value is explicit, and the rest count up from it, so inserting or
        /// reordering members would shift every later numeric value.
        /// </summary>
        NoTriggerNode = 0,
        NoNextNode,
        ExecutorNotFound,
        TriggerMismatch,
        FilterBlocked,
        AiRequestFailed,
        ApiRequestFailed,
        MailSendFailed,
        TemplateResolutionFailed,
        InvalidConfiguration,
        Timeout,
        Cancelled,
        PermissionDenied,
        WorkflowTimeout,
        /// <summary>
        /// Its value is 14, after WorkflowTimeout at 13, even though its factory appears earlier in
        /// the class.
        /// </summary>
        AlreadyRunning
    }
}
