using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.WorkflowEngine.Executors;

/// <summary>워크플로가 작성한 임시 보관 메일을 서버 초안함에 올리고 지우는 저장소.</summary>
public interface IWorkflowDraftStore
{
    Task<string> UpsertDraftAsync(
        string accountEmail, IReadOnlyList<string> recipients, string subject, string htmlBody,
        CancellationToken ct = default);

    /// <summary>
    /// isPostSendCleanup defaults to true, so callers deleting a draft for any other reason must
    /// pass false explicitly.
    /// </summary>
    Task<bool> RemoveServerDraftAsync(
        string accountEmail, string serverDraftId, bool isPostSendCleanup = true,
        DateTime? coordinateSavedAtUtc = null, CancellationToken ct = default);

    /// <summary>서버 초안 ID 에 대응하는 로컬 행 ID. 기본 구현은 알 수 없음(null).</summary>
    public string? LocalRowIdFor(string serverDraftId) => null;

    /// <summary>
    /// This overload only unpacks the payload into the recipient/subject/HTML overload, so
    /// implementers need to provide just that one.
    /// </summary>
    public Task<string> UpsertDraftAsync(
        string accountEmail, WorkflowDraftPayload payload, CancellationToken ct = default) =>
        UpsertDraftAsync(accountEmail, payload.To, payload.SubjectTyped, payload.Html, ct);
}
