using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// 메일에서 첨부 원본 바이트와 메일 스냅샷을 꺼내는 경계.
/// </summary>
public interface IWorkflowAttachmentSource
{
    Task<IReadOnlyList<(string FileName, byte[] Bytes)>> FetchAttachmentsAsync(
        EmailEntitySnapshot email, bool includeInline, CancellationToken ct = default);

    /// <summary>주어진 메일 ID들의 스냅샷을 돌려준다. 기본 구현은 빈 목록.</summary>
    Task<IReadOnlyList<EmailEntitySnapshot>> FetchEmailSnapshotsAsync(
        IReadOnlyList<string> emailIds, CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<EmailEntitySnapshot>>(Array.Empty<EmailEntitySnapshot>());
}
