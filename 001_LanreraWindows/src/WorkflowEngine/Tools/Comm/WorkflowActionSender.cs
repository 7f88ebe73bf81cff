using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.WorkflowEngine.Tools.Comm;

/// <summary>
/// 워크플로 액션 요청 하나를 AI 서버로 보내는 함수 — <see cref="IWorkflowAiClient.SendWorkflowActionRequestOutcomeAsync"/> 의 형태.
/// </summary>
public delegate Task<LlmCallOutcome> WorkflowActionSender(
    string message,
    string action,
    EmailEntitySnapshot emailContext,
    string? extraSystemPrompt,
    CancellationToken ct);
