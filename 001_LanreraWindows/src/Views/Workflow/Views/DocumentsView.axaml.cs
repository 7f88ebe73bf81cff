using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Views.Workflow.SettingsPanels;
using Lanrera.Windows;
using Lanrera.Windows.WorkflowEngine.Core;
using Lanrera.Windows.WorkflowEngine.Executors;
using Lanrera.Windows.WorkflowEngine.Store;
using Serilog;

namespace Lanrera.Windows.Views.Workflow.Views;

/// <summary>
/// 워크플로 문서 저장소(WorkflowDocument)의 산출물을 보여주는 문서 보관함 뷰모델 — 타입 필터, 전체/현재 플로우
/// 범위, 행 선택, 핀 고정, 삭제, 전체 복사, Word 다운로드.
/// </summary>
public sealed class WorkflowDocumentsViewModel
{
    private readonly WorkflowDocumentStore? _store;
    private readonly string _currentWorkflowId;
    private List<WorkflowDocument> _documents = new();
    private Guid? _selectedId;
    private WorkflowDocumentKind? _typeFilter;
    private bool _currentOnly; // "현재 플로우" 세그먼트 — 현재 편집 중인 플로우의 산출물만

    public WorkflowDocumentsViewModel(WorkflowDocumentStore? store, string currentWorkflowId)
    {
        _store = store;
        _currentWorkflowId = currentWorkflowId ?? string.Empty;
    }

    /// <summary>
    /// 문서 저장소를 사용할 수 있는지.
    /// </summary>
    public bool HasStore => _store != null;

    /// <summary>
    /// 현재 플로우가 정해졌는지 — "현재 플로우" 세그먼트 활성 판단에 쓴다.
    /// </summary>
    public bool CanScope => !string.IsNullOrEmpty(_currentWorkflowId);

    public bool CurrentOnly => _currentOnly;

    /// <summary>
    /// 목록 건수 — 타입 필터가 적용된 가시 건수.
    /// </summary>
    public int Count => Filtered.Count;

    /// <summary>
    /// 저장소에서 문서를 다시 불러온다 — 현재 플로우만 보기면 그 플로우의 문서만.
    /// </summary>
    public void Reload()
    {
        if (_store == null)
        {
            _documents = new List<WorkflowDocument>();
            return;
        }
        // Scoping needs both the toggle and a non-empty workflow id; with an empty id the
        // "current" segment falls back to all documents.
        _documents = _currentOnly && !string.IsNullOrEmpty(_currentWorkflowId)
            ? _store.DocumentsForWorkflow(_currentWorkflowId)
            : _store.AllDocuments();
    }

    /// <summary>
    /// "전체 / 현재 플로우" 세그먼트 토글 — 선택은 초기화한다(이전 플로우의 선택이 숨겨지지 않도록).
    /// </summary>
    public void ToggleScope()
    {
        // Reload runs after the flag flips so the list matches the new scope at once.
        _currentOnly = !_currentOnly;
        _selectedId = null;
        Reload();
    }

    /// <summary>
    /// 세그먼트의 현재 표시 라벨 — "현재 플로우" 또는 "전체".
    /// </summary>
    public string ScopeLabel => _currentOnly
        ? WorkflowLocalizer.L("wf.doc.scope.current")
        : WorkflowLocalizer.L("common.all");

    /// <summary>
    /// 필터 칩 — 전체 + 타입(보고서/작업 현황/파일).
    /// </summary>
    public IReadOnlyList<DocFilterOption> Filters
    {
        get
        {
            var list = new List<DocFilterOption>
            {
                new(null, WorkflowLocalizer.L("common.all"), _typeFilter == null),
            };
            foreach (var kind in new[]
                     {
                         WorkflowDocumentKind.Report, WorkflowDocumentKind.TaskStatus,
                         WorkflowDocumentKind.File,
                     })
                list.Add(new DocFilterOption(kind.ToString(), DisplayName(kind), _typeFilter == kind));
            return list;
        }
    }

    public void SelectFilter(string? key)
    {
        // An unknown or null key clears the filter to "all" instead of failing, and selection
        // resets so a hidden row is not kept selected.
        _typeFilter = key != null && Enum.TryParse(key, out WorkflowDocumentKind k) ? k : null;
        _selectedId = null;
    }

    /// <summary>
    /// 목록 행 — 필터 적용.
    /// </summary>
    public IReadOnlyList<DocRow> Rows
    {
        get =>
            Filtered.Select(d => new DocRow(
                    d.Id,
                    d.Title,
                    RowFormat.RelativeAgo(d.CreatedAt),
                    IconName(d.Type),
                    TypeHex(d.Type),
                    d.IsPinned,
                    d.IsRead,
                    SelectedDocument?.Id == d.Id,
                    WorkflowLocalizer.L(d.IsPinned ? "agent.unpin" : "agent.pin"),
                    TypeKey(d.Type)))
                .ToList();
    }

    /// <summary>
    /// 내용 뷰 대상 — 선택된 문서(없으면 필터 결과의 첫 문서). 본문은 그대로 보여준다.
    /// </summary>
    public DocDetail? Selected
    {
        get
        {
            var d = SelectedDocument;
            return d == null
                ? null
                : new DocDetail(
                    d.Id,
                    d.Title,
                    DisplayName(d.Type),
                    IconName(d.Type),
                    TypeHex(d.Type),
                    RowFormat.RelativeAgo(d.CreatedAt),
                    d.Content,
                    d.IsPinned,
                    TypeKey(d.Type));
        }
    }

    /// <summary>
    /// 행을 선택 — 선택 문서를 읽음으로 표시한다.
    /// </summary>
    public void Select(Guid id)
    {
        _selectedId = id;
        // Selection is recorded even if the id is not in the loaded list; SelectedDocument then
        // falls back to the first row.
        var doc = _documents.FirstOrDefault(d => d.Id == id);
        if (doc == null || doc.IsRead)
            return;
        _store?.SetRead(id.ToString(), true);
        // The in-memory flag is set by hand because the list is not reloaded here; the store is
        // only asked when the document is found and still unread.
        doc.IsRead = true; // 스냅샷을 다시 읽지 않고 즉시 반영
    }

    /// <summary>
    /// PIN(핀) 고정 토글 — 저장소에 기록 + 목록 재적재.
    /// 반환 — 핀 상태가 바뀌었으면 true.
    /// </summary>
    public bool TogglePin(Guid id)
    {
        var doc = _documents.FirstOrDefault(d => d.Id == id);
        if (doc == null)
        {
            Log.Information("[워크플로/문서] 핀 토글 거절 reason=not_found doc={Doc}", ActionLog.Id(id));
            return false;
        }
        // A null result means either no store or a failed write; both leave the list untouched and
        // report false.
        var pinned = _store?.SetPinned(id.ToString(), !doc.IsPinned);
        if (pinned == null)
        {
            Log.Warning("[워크플로/문서] 핀 토글 실패 reason={Reason} doc={Doc}",
                _store == null ? "no_store" : "persist_failed", ActionLog.Id(id));
            return false;
        }
        // The logged value is the new state, computed from the pre-reload snapshot before Reload
        // replaces it.
        Log.Information("[워크플로/문서] 핀 토글 doc={Doc} → pinned={Pinned}", ActionLog.Id(id), !doc.IsPinned);
        Reload();
        return true;
    }

    /// <summary>
    /// 문서 삭제 — 저장소에서 없애고 목록을 다시 불러온다.
    /// 되돌릴 수 없는 행위라 항상 확인창을 거친다.
    /// 반환 — 삭제했으면 true.
    /// </summary>
    public bool Delete(Guid id)
    {
        // The lookup may miss; the delete still proceeds by id, and the confirmation text then
        // uses the "no subject" label.
        var doc = _documents.FirstOrDefault(d => d.Id == id);
        if (_store == null)
        {
            Log.Warning("[워크플로/문서] 삭제 실패 reason=no_store doc={Doc}", ActionLog.Id(id));
            return false;
        }
        // Nothing is removed unless the user confirms; a declined dialog returns false without
        // logging a failure.
        if (!IrreversibleConfirm.Ask(
                "workflow.document.delete",
                WorkflowLocalizer.L("wf.doc.deleteConfirmTitle"),
                WorkflowLocalizer.L(
                    "wf.doc.deleteConfirmMessage",
                    string.IsNullOrWhiteSpace(doc?.Title)
                        ? WorkflowLocalizer.L("common.noSubject")
                        : doc.Title),
                WorkflowLocalizer.L("common.delete")))
            return false;
        // Anything other than an explicit true from the store counts as failure, so the list is
        // not reloaded.
        if (_store?.DeleteDocument(id.ToString()) != true)
        {
            Log.Warning("[워크플로/문서] 삭제 실패 reason={Reason} doc={Doc}",
                _store == null ? "no_store" : "store_false", ActionLog.Id(id));
            return false;
        }
        Log.Information("[워크플로/문서] 삭제 → ok doc={Doc} type={Type} wf={Wf} 선택중={Selected}",
            ActionLog.Id(id), doc?.Type.ToString() ?? "-", ActionLog.Id(doc?.WorkflowId),
            _selectedId == id);
        // Clearing the selection before reload lets SelectedDocument fall back to the first
        // remaining row.
        if (_selectedId == id)
            _selectedId = null;
        Reload();
        return true;
    }

    /// <summary>
    /// 내용 툴바 — 전체 복사.
    /// </summary>
    public string CopyAllHelp => WorkflowLocalizer.L("wf.doc.copyAll");

    /// <summary>
    /// 내용 툴바 — Word 다운로드.
    /// </summary>
    public string DownloadWordHelp => WorkflowLocalizer.L("wf.doc.downloadWord");

    /// <summary>
    /// 저장 파일 형식(Word) 라벨.
    /// </summary>
    public string WordFileTypeLabel => WorkflowLocalizer.L("wf.documentExport.format.docx");

    /// <summary>
    /// Word 다운로드 기본 파일명 — 제목(비었으면 "document") + ".docx".
    /// </summary>
    public static string SuggestedWordFileName(string title)
    {
        // Whitespace-only titles also yield "document.docx"; e.g. "  Q3 " becomes "Q3.docx".
        var trimmed = (title ?? string.Empty).Trim();
        return (trimmed.Length == 0 ? "document" : trimmed) + ".docx";
    }

    /// <summary>
    /// 전체 복사 — 저장소의 원본 문서를 찾아 본문(content)을 시스템 클립보드로 보낸다.
    /// 반환 — 보냈으면 true, 클립보드가 없거나 찾는 문서가 없으면 false.
    /// </summary>
    public bool CopyAll(Guid id)
    {
        var doc = _documents.FirstOrDefault(d => d.Id == id);
        if (doc == null)
        {
            Log.Information("[워크플로/문서] 전체 복사 → not_found doc={Doc}", ActionLog.Id(id));
            return false;
        }
        if (!UserShell.IsAvailable)
        {
            Log.Warning("[워크플로/문서] 전체 복사 → no_clipboard doc={Doc}", ActionLog.Id(id));
            return false;
        }
        // Null content copies as an empty string, so a found document always reaches the clipboard
        // call.
        var content = doc.Content ?? string.Empty;
        UserShell.CopyText(content);
        Log.Information("[워크플로/문서] 전체 복사 → ok doc={Doc} chars={Chars}", ActionLog.Id(id), content.Length);
        return true;
    }

    /// <summary>
    /// Word 다운로드 — 문서 본문을 .docx 파일로 변환해 사용자가 고른 경로에 쓴다.
    /// picked=false(사용자가 저장 경로를 고르지 않음)는 한 줄 로그만 남기고 아무것도 하지 않는다.
    /// 반환 — 저장했으면 true, 실패·취소면 false.
    /// </summary>
    public bool ExportWordToFile(Guid id, string path, bool picked = true)
    {
        // Cancellation is checked first, so a cancelled picker never looks up the document or
        // shows a save-failure notice.
        if (!picked)
        {
            Log.Information("[워크플로/문서] Word 다운로드 → cancelled doc={Doc}", ActionLog.Id(id));
            return false;
        }
        var doc = _documents.FirstOrDefault(d => d.Id == id);
        if (doc == null)
        {
            Log.Information("[워크플로/문서] Word 다운로드 → not_found doc={Doc}", ActionLog.Id(id));
            return false;
        }
        // A blank path counts as a write failure and shows the save-failed notice, unlike
        // cancellation.
        if (string.IsNullOrWhiteSpace(path))
        {
            Log.Warning("[워크플로/문서] Word 다운로드 → write_failed code=no_local_path doc={Doc} file=- bytes=0",
                ActionLog.Id(id));
            ExportNotice.SaveFailed();
            return false;
        }
        long bytes;
        try
        {
            var data = DocumentDOCXRenderTool.Render(doc.Content ?? string.Empty, doc.Title ?? string.Empty);
            File.WriteAllBytes(path, data);
            // The logged size is read back from disk after writing, not taken from the rendered
            // buffer.
            bytes = new FileInfo(path).Length;
        }
        catch (Exception ex)
        {
            Log.Warning(ex,
                "[워크플로/문서] Word 다운로드 → write_failed code={Code} doc={Doc} file={File} bytes=0",
                ActionLog.Code(ex), ActionLog.Id(id), ActionLog.File(path));
            ExportNotice.SaveFailed();
            return false;
        }
        Log.Information("[워크플로/문서] Word 다운로드 → ok doc={Doc} file={File} bytes={Bytes}",
            ActionLog.Id(id), ActionLog.File(path), bytes);
        return true;
    }

    /// <summary>
    /// With no type filter this returns the backing list itself, not a copy; callers here only read
    /// it.
    /// </summary>
    private List<WorkflowDocument> Filtered
        => _typeFilter == null ? _documents : _documents.Where(d => d.Type == _typeFilter).ToList();

    /// <summary>
    /// A selected id hidden by the type filter or gone after reload falls back to the first
    /// filtered document, so Selected is null only when the filtered list is empty.
    /// </summary>
    private WorkflowDocument? SelectedDocument
    {
        get
        {
            var filtered = Filtered;
            return _selectedId is { } id
                ? filtered.FirstOrDefault(d => d.Id == id) ?? filtered.FirstOrDefault()
                : filtered.FirstOrDefault();
        }
    }

    /// <summary>
    /// 문서 타입별 아이콘 이름 — 작업 현황 체크리스트, 파일 폴더, 그 밖은 문서.
    /// </summary>
    private static string IconName(WorkflowDocumentKind kind) => kind switch
    {
        WorkflowDocumentKind.TaskStatus => "checklist",
        WorkflowDocumentKind.File => "folder.fill",
        _ => "doc.text.fill",
    };

    /// <summary>
    /// 문서 타입별 시그니처 hex — 보고서 파랑 · 작업 현황 오렌지 · 파일 틸.
    /// </summary>
    internal static string TypeHex(WorkflowDocumentKind kind) => kind switch
    {
        WorkflowDocumentKind.TaskStatus => "#FF8D28",
        WorkflowDocumentKind.File => "#00C3D0",
        _ => "#0088FF",
    };

    /// <summary>
    /// 리소스 브러시 키 — TypeHex와 동일 색.
    /// </summary>
    internal static string TypeKey(WorkflowDocumentKind kind) => kind switch
    {
        WorkflowDocumentKind.TaskStatus => "LanreraSystemOrangeBrush",
        WorkflowDocumentKind.File => "LanreraSystemTealBrush",
        _ => "LanreraSystemBlueBrush",
    };

    /// <summary>
    /// Kinds outside the three mapped ones show their enum name instead of a localized label.
    /// </summary>
    private static string DisplayName(WorkflowDocumentKind kind) => kind switch
    {
        WorkflowDocumentKind.Report => WorkflowLocalizer.L("wf.workflowDocument.type.report"),
        WorkflowDocumentKind.TaskStatus => WorkflowLocalizer.L("wf.workflowDocument.type.taskStatus"),
        WorkflowDocumentKind.File => WorkflowLocalizer.L("wf.workflowDocument.type.file"),
        _ => kind.ToString(),
    };
}
