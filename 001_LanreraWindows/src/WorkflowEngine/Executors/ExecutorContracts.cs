namespace Lanrera.Windows.WorkflowEngine.Executors;

/// <summary>트리거 매칭 범위 — Current 는 트리거를 일으킨 현재 메일만 본다.</summary>
public enum TriggerMatchScope
{
    Current
}

/// <summary>받는 사람 추천의 출처 — 발송 이력, 본문 맥락, AI 추천.</summary>
public enum RecipientSuggestionSource
{
    Smart,
    History,
    Context
}

/// <summary>워크플로 메일 발송 — 발송 노드와 MCP 발송 도구가 이것으로 보낸다.</summary>
public interface IWorkflowMailSendService
{
    Task SendAsync(WorkflowMailSendRequest request, CancellationToken ct = default);
}

/// <summary>워크플로 메일함 명령 — 메일 편집·필터 노드의 읽음·중요·이동과 라벨 부여.</summary>
public interface IWorkflowMailboxCommands
{
    Task ApplyAsync(string emailId, Config.MailEditActionType action, CancellationToken ct = default);
    Task<WorkflowLabelApplyResult> AddLabelsAsync(string emailId, IReadOnlyList<string> labels, CancellationToken ct = default);
}
