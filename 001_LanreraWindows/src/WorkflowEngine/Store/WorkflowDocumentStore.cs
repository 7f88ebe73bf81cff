/*
 * Stores workflow documents as database rows, opening a fresh, short-lived context from the
 * factory for every operation and disposing it before returning. Both the async and the
 * synchronous readers pass their rows through InScope, which drops documents whose workflow id is
 * not in the persistence controller's visible set, but only when a controller was supplied.
 * FromEntity maps rows to WorkflowDocument models, and RawValue stores document types as fixed
 * strings. SaveDocumentAsync logs and rethrows a failure, DeleteDocumentAsync logs it and returns
 * false, and the synchronous updates go through TrySave, which logs the error and does not rethrow
 * it.
 */
using Microsoft.EntityFrameworkCore;
using Lanrera.Windows.WorkflowEngine.Config;
using Lanrera.Windows.WorkflowEngine.Core;
using Lanrera.Windows.WorkflowEngine.Executors;
using Serilog;
using WorkflowDocument = Lanrera.Windows.WorkflowEngine.Core.WorkflowDocument;

namespace Lanrera.Windows.WorkflowEngine.Store;

/// <summary>SQLite-backed named document storage.</summary>
public sealed class WorkflowDocumentStore : IWorkflowDocumentStore
{
    private readonly IDbContextFactory<WorkflowDbContext> _factory;
    /// <summary>
    /// Optional: when it is null, InScope returns every row unfiltered.
    /// </summary>
    private readonly WorkflowPersistenceController? _persistence;

    public WorkflowDocumentStore(IDbContextFactory<WorkflowDbContext> factory, WorkflowPersistenceController? persistence = null)
    {
        _factory = factory;
        _persistence = persistence;
    }

    /// <summary>
    /// 로그인한 계정이 보는 워크플로에 딸린 문서만 남긴다. 컨트롤러가 없으면 건너뛴다.
    /// </summary>
    private List<WorkflowDocumentEntity> InScope(List<WorkflowDocumentEntity> docs, string op)
    {
        // An empty list or a missing controller returns at once, so the visible-id lookup is
        // skipped.
        if (_persistence == null || docs.Count == 0) return docs;
        var visible = _persistence.VisibleWorkflowIds();
        // For example, 5 rows of which 2 belong to workflows not in the visible set leave 3 kept,
        // and the log reports Hidden 2 and Kept 3.
        var kept = docs.Where(d => visible.Contains(d.WorkflowId)).ToList();
        if (kept.Count != docs.Count)
            Log.Debug("[WorkflowDocumentStore] 문서 거름({Op}) — 지금 계정에 없는 워크플로의 문서 {Hidden}개 · 보임 {Kept}개",
                op, docs.Count - kept.Count, kept.Count);
        return kept;
    }

    /// <summary>
    /// Shorter overload that saves the document with no related email and no file path.
    /// </summary>
    public Task<string> SaveDocumentAsync(string workflowId, string title, string body,
        WorkflowDocumentType type, bool pinned, CancellationToken ct = default)
        => SaveDocumentAsync(workflowId, title, body, type, pinned, null, null, ct);

    public async Task<string> SaveDocumentAsync(string workflowId, string title, string body,
        WorkflowDocumentType type, bool pinned, string? relatedEmail, string? filePath,
        CancellationToken ct = default)
    {
        // Each call owns its context, and `await using` disposes it when the method exits, even on
        // an exception.
        await using var ctx = _factory.CreateDbContext();
        var entity = new WorkflowDocumentEntity
        {
            WorkflowId = workflowId,
            Title = title,
            Content = body,
            DocumentType = RawValue(type),
            IsPinned = pinned,
            RelatedEmail = relatedEmail,
            FilePath = filePath,
            CreatedAt = DateTime.UtcNow
        };
        ctx.Documents.Add(entity);
        // The filter lets cancellation propagate without an error log, while any other failure,
        // including the zero-row case, is logged and rethrown with its original stack.
        try
        {
            if (await ctx.SaveChangesAsync(ct) == 0)
                throw new InvalidOperationException("Document save wrote no rows.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // reason 에 실패의 정체(터진 예외 · 내부 원인)를 싣는다 — 본문 내용은 싣지 않음.
            Log.Error("[WorkflowDocumentStore] 문서 저장 실패 — 문서함에 없다 reason={Kind} inner={Inner} 본문 {Len}자",
                ex.GetType().Name, ex.InnerException?.GetType().Name ?? "-", body.Length);
            throw;
        }
        // The id is read from the entity only after SaveChanges has reported at least one row
        // written.
        return entity.Id;
    }

    public async Task<IReadOnlyList<WorkflowDocumentEntity>> DocumentsForWorkflowAsync(string workflowId, CancellationToken ct = default)
    {
        await using var ctx = _factory.CreateDbContext();
        // Pinned documents come first and the newest come first within each group: a pinned old
        // document sorts above an unpinned new one.
        var rows = await ctx.Documents.AsNoTracking()
            .Where(d => d.WorkflowId == workflowId)
            .OrderByDescending(d => d.IsPinned)
            .ThenByDescending(d => d.CreatedAt)
            .ToListAsync(ct);
        return InScope(rows, "forWorkflowAsync");
    }

    public async Task<IReadOnlyList<WorkflowDocument>> ListDocumentsAsync(string? workflowId, CancellationToken ct = default)
    {
        await using var ctx = _factory.CreateDbContext();
        var rows = await ctx.Documents.AsNoTracking()
            .Where(d => d.WorkflowId == workflowId)
            .OrderBy(d => d.CreatedAt)
            .ToListAsync(ct);
        return InScope(rows, "list").Select(FromEntity).ToList();
    }

    public async Task<bool> DeleteDocumentAsync(string documentId, CancellationToken ct = default)
    {
        await using var ctx = _factory.CreateDbContext();
        // The query is tracked, with no AsNoTracking, so the following Remove can delete the
        // loaded entity.
        var entity = await ctx.Documents.FirstOrDefaultAsync(d => d.Id == documentId, ct);
        if (entity == null)
        {
            Log.Debug("[WorkflowDocumentStore] 문서 삭제 건너뜀 — 없는 문서");
            return false;
        }
        ctx.Documents.Remove(entity);
        try
        {
            await ctx.SaveChangesAsync(ct);
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log.Warning("[WorkflowDocumentStore] 문서 삭제 실패 — 문서함에 남아 있다 reason={Kind} inner={Inner}",
                ex.GetType().Name, ex.InnerException?.GetType().Name ?? "-");
            // A failed delete returns false, the same result as a missing document.
            return false;
        }
    }

    public List<WorkflowDocument> AllDocuments()
    {
        using var ctx = _factory.CreateDbContext();
        // Covers every workflow, so only InScope limits which documents come back.
        var rows = ctx.Documents.AsNoTracking()
            .OrderByDescending(d => d.IsPinned).ThenByDescending(d => d.CreatedAt)
            .ToList();
        return InScope(rows, "all").Select(FromEntity).ToList();
    }

    public List<WorkflowDocument> DocumentsForWorkflow(string workflowId)
    {
        using var ctx = _factory.CreateDbContext();
        var rows = ctx.Documents.AsNoTracking()
            .Where(d => d.WorkflowId == workflowId)
            .OrderByDescending(d => d.IsPinned).ThenByDescending(d => d.CreatedAt)
            .ToList();
        return InScope(rows, "forWorkflow").Select(FromEntity).ToList();
    }

    /// <summary>문서의 고정 여부를 바꾼 뒤 SaveChanges. 새 상태를, 문서를 찾지 못하면 null.</summary>
    public bool? SetPinned(string documentId, bool pinned)
    {
        using var ctx = _factory.CreateDbContext();
        var entity = ctx.Documents.FirstOrDefault(d => d.Id == documentId);
        // Null separates "not found" from either pinned state.
        if (entity is null) return null;
        entity.IsPinned = pinned;
        // The return value is the requested state, because TrySave logs a save error and does not
        // rethrow it.
        TrySave(ctx, "setPinned");
        return pinned;
    }

    /// <summary>읽음 상태를 바꾼 뒤 SaveChanges. 실제로 바뀌었으면 true.</summary>
    public bool SetRead(string documentId, bool read = true)
    {
        using var ctx = _factory.CreateDbContext();
        var entity = ctx.Documents.FirstOrDefault(d => d.Id == documentId);
        // A missing document or an unchanged flag returns false before any write is attempted.
        if (entity is null || entity.IsRead == read) return false;
        entity.IsRead = read;
        TrySave(ctx, "setRead");
        return true;
    }

    public bool DeleteDocument(string documentId)
    {
        using var ctx = _factory.CreateDbContext();
        var entity = ctx.Documents.FirstOrDefault(d => d.Id == documentId);
        if (entity is null) return false;
        ctx.Documents.Remove(entity);
        // True means the row was found and a removal was attempted, because TrySave swallows save
        // errors.
        TrySave(ctx, "deleteDocument(sync)");
        return true;
    }

    private static void TrySave(WorkflowDbContext ctx, string op)
    {
        // Any exception is caught and logged with the operation name, and the caller continues.
        try { ctx.SaveChanges(); }
        catch (Exception ex) { Log.Warning(ex, "[WorkflowDocumentStore] 저장 실패({Op})", op); }
    }

    private static WorkflowDocument FromEntity(WorkflowDocumentEntity e) => new()
    {
        Id = Guid.TryParse(e.Id, out var id) ? id : Guid.NewGuid(),
        Title = e.Title,
        Content = e.Content,
        Type = WorkflowDocumentKindExtensions.FromRawValue(e.DocumentType),
        CreatedAt = DateTime.SpecifyKind(e.CreatedAt, DateTimeKind.Utc),
        IsRead = e.IsRead,
        IsPinned = e.IsPinned,
        RelatedEmail = e.RelatedEmail,
        FilePath = e.FilePath,
        WorkflowId = e.WorkflowId
    };

    /// <summary>
    /// 저장되는 문서 종류 값(report/taskStatus/file). 모르는 종류는 report로 저장한다.
    /// </summary>
    private static string RawValue(WorkflowDocumentType type)
    {
        // Any value outside the three listed cases is stored as "report".
        return type switch
        {
            WorkflowDocumentType.Report => "report",
            WorkflowDocumentType.TaskStatus => "taskStatus",
            WorkflowDocumentType.File => "file",
            _ => "report"
        };
    }
}
