using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lanrera.Windows.Data;
using Lanrera.Windows.WorkflowEngine.Config;
using Lanrera.Windows.WorkflowEngine.Executors;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// 문서 산출물의 최근 1h 중복 감지 + timestamp 백업 자동 생성. DocumentStore.SaveDocument 안에 구현된 로직
/// (WorkflowTools.cs — 읽기/저장 판단부에 존재하던 코드)을 터틀화 대상으로 분리한 자리(쓰레드생각 #3 — 코어는 터틀화, 읽기/저장 판단부는 각 호출처로 분리).
/// 중복 조건은 현행 DocumentStore.SaveDocument 와 바이트까지 일치시킨다(바이너리 비교).
/// </summary>
public static class DocumentDedupTool
{
    /// <summary>문서 저장의 기본 감지 윈도우 — 동일 제목+동일 내용(SHA-256) 감지의 시간.</summary>
    public static readonly TimeSpan DefaultWindow = TimeSpan.FromHours(1);

    /// <summary>
    /// 같은 title + 같은 content(SHA-256) 문서가 최근 1h 안에 존재하는지. title 은 소문자+트림 정규화.
    /// 반환값은 중복으로 찌른 문서 — 없으면 null. 시각 now 는 호출처가 안정 주입.
    /// </summary>
public static WorkflowDocument? FindRecentDuplicate(
        string title,
        string content,
        IEnumerable<WorkflowDocument>? documents,
        TimeSpan? within = null,
        DateTime? now = null)
    {
        if (documents is null) return null;
        // The cutoff is strict (CreatedAt > cutoff). A document exactly one window old is not
        // treated as a duplicate. now must be in the same UTC basis as CreatedAt.
        var cutoff = (now ?? DateTime.UtcNow) - (within ?? DefaultWindow);
        // Only case and surrounding whitespace are normalised. Inner spacing differences still
        // count as different titles.
        var normalizedTitle = (title ?? string.Empty).ToLowerInvariant().Trim();
        // Every candidate's content is hashed again for each call, so the cost grows with the
        // number of documents.
        var newHash = ContentHashTool.Sha256(content, true);
        // The first match in enumeration order is returned, not necessarily the newest one.
        return documents.FirstOrDefault(doc =>
            doc.CreatedAt > cutoff &&
            doc.Title.ToLowerInvariant().Trim() == normalizedTitle &&
            ContentHashTool.Sha256(doc.Content, true) == newHash);
    }
}

/// <summary>DocumentStore.SaveDocument 의 신규 저장 없이 메모리 모델 부분 + 인메모리 백업 2개 대상을 코어로 분리(쓰레드생각 #3 — DB 저장 자체는 기존 WorkflowDatabase 임시 경로 유지).</summary>
public static class DocumentStoreTool
{
    /// <summary>
    /// 저장 대상 문서 메모리 모델 생성. timestamp(UTC).
    /// </summary>
public static WorkflowDocument MakeDocument(
        string title,
        string content,
        WorkflowDocumentKind type = WorkflowDocumentKind.Report,
        string? workflowId = null,
        DateTime? createdAt = null,
        bool isPinned = false,
        string? relatedEmail = null,
        string? filePath = null) => new()
        {
            Title = title,
            Content = content,
            Type = type,
            CreatedAt = createdAt ?? DateTime.UtcNow,
            IsPinned = isPinned,
            RelatedEmail = relatedEmail,
            FilePath = filePath,
            WorkflowId = workflowId,
        };

    /// <summary>
    /// DB 저장 백업 — DocumentStore.SaveDocumentAsync 에 완전히 위임. 어느 판 확인이 필요해지면 인터페이스 하나만 바꾸도록 집중한다.
    /// </summary>
public static Task<string> PersistAsync(
        IWorkflowDocumentStore store,
        string workflowId,
        string title,
        string content,
        WorkflowDocumentType type,
        bool pinned = false,
        string? relatedEmail = null,
        string? filePath = null,
        CancellationToken ct = default)
        => store.SaveDocumentAsync(workflowId, title, content, type, pinned, relatedEmail, filePath, ct);

}
