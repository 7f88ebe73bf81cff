using Lanrera.Windows.WorkflowEngine.Config;
using Lanrera.Windows.WorkflowEngine.Core;
using Lanrera.Windows.WorkflowEngine.Executors;
using Lanrera.Windows.WorkflowEngine.Store;

namespace Lanrera.Windows.WorkflowEngine.Mcp;

/// <summary>
/// 데이터 시트 저장소(<see cref="WorkflowDataSheetStore"/>)를 MCP membrane 계약에 다리 놓는다.
/// 모든 메서드는 동기 저장소 호출로 위임한다. <c>MutateSheetAsync</c> 는 저장소의
/// <see cref="IWorkflowDataSheetStore.MutateSheet"/> 로 위임된다.
/// </summary>
public sealed class McpDataSheetStore : IMcpDataSheetStore
{
    private readonly WorkflowDataSheetStore _store;
    public McpDataSheetStore(WorkflowDataSheetStore store) => _store = store;

    /// <summary>같은 저장소 인스턴스에 대한 동기 접근.</summary>
    public WorkflowDataSheetStore SyncStore => _store;

    /// <summary>
    /// The store is synchronous, so every method runs on the caller's thread and returns an
    /// already-completed task. The cancellation token is never checked.
    /// </summary>
    public Task<WorkflowDataSheet?> LoadSheetAsync(string workflowId, string sheetId, CancellationToken ct = default)
        => Task.FromResult(_store.LoadSheet(workflowId, sheetId));

    public Task<WorkflowDataSheet?> LoadSheetByIdOrNameAsync(string workflowId, string sheetIdOrName, CancellationToken ct = default)
        => Task.FromResult(_store.LoadSheetByIdOrName(workflowId, sheetIdOrName));

    public Task<IReadOnlyList<WorkflowDataSheet>> LoadAllSheetsAsync(string workflowId, CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<WorkflowDataSheet>>(_store.LoadAllSheets(workflowId));

    public Task<WorkflowDataSheet?> CreateSheetAsync(string workflowId, string name, IReadOnlyList<DataSheetColumn> columns, CancellationToken ct = default)
        => Task.FromResult<WorkflowDataSheet?>(_store.CreateSheet(workflowId, name, columns.ToList()));

    /// <summary>
    /// A null sheet is passed straight to the store without a check here.
    /// </summary>
    public Task SaveSheetAsync(WorkflowDataSheet? sheet, CancellationToken ct = default)
    {
        _store.SaveSheet(sheet);
        return Task.CompletedTask;
    }

    /// <summary>저장소의 <see cref="IWorkflowDataSheetStore.MutateSheet"/> 로 위임하는 원자 변경.</summary>
    public Task<WorkflowDataSheet?> MutateSheetAsync(string workflowId, string sheetId, Action<WorkflowDataSheet> mutate, CancellationToken ct = default)
        => Task.FromResult(((IWorkflowDataSheetStore)_store).MutateSheet(workflowId, sheetId, mutate));

    /// <summary>
    /// 시트를 지운다. 노드 바인딩이 아직 이 시트를 참조하고 있으면 지우지 않고 <b>예외</b>를 던진다.
    /// </summary>
    public Task DeleteSheetAsync(string workflowId, string sheetId, CancellationToken ct = default)
    {
        // A blocked delete throws and reports how many bindings hold the sheet, and the sheet
        // stays in place.
        if (!_store.TryDeleteSheet(workflowId, sheetId, out var blocking))
            throw new InvalidOperationException($"the sheet is still referenced by {blocking.Count} node binding(s)");
        return Task.CompletedTask;
    }

    public Task<DataSheetRow?> AddRowAsync(string workflowId, string sheetId, IReadOnlyDictionary<string, string> cells, CancellationToken ct = default)
        => Task.FromResult<DataSheetRow?>(_store.AddRow(workflowId, sheetId, new Dictionary<string, string>(cells)));

    public Task UpdateRowAsync(string workflowId, string sheetId, string rowId, IReadOnlyDictionary<string, string> cells, CancellationToken ct = default)
    {
        _store.UpdateRow(workflowId, sheetId, rowId, new Dictionary<string, string>(cells));
        return Task.CompletedTask;
    }

    public Task DeleteRowsAsync(string workflowId, string sheetId, IReadOnlyCollection<string> rowIds, CancellationToken ct = default)
    {
        // Converting to a set drops duplicate row ids before the delete.
        _store.DeleteRows(workflowId, sheetId, rowIds.ToHashSet());
        return Task.CompletedTask;
    }

    /// <summary>
    /// CSV 를 새 시트로 넣고 그 시트 id 를 돌려준다. 기존 시트를 바꾸는 경로는 아래 <c>ImportCsvAsync</c> 다.
    /// </summary>
    public Task<string?> ImportCsvAsNewSheetAsync(string workflowId, string csvContent, string? sheetName, CancellationToken ct = default)
        => Task.FromResult(_store.ImportCsvAsNewSheet(workflowId, csvContent, sheetName)?.Id);

    /// <summary>
    /// 지정한 <b>대상 시트에 CSV 를 replace</b>. 실패하면 로그를 남기고 false 를 돌려준다.
    /// </summary>
    public Task<bool> ImportCsvAsync(string workflowId, string sheetId, string csvContent, CancellationToken ct = default)
    {
        try
        {
            // Unlike the other methods, a failure here is logged and turned into false rather than
            // thrown.
            _store.ImportCsv(workflowId, sheetId, csvContent);
            return Task.FromResult(true);
        }
        catch (Exception ex)
        {
            // Only the exception type and sheet id are logged, never the message or the CSV
            // content.
            Serilog.Log.Warning("[McpDataSheet] CSV 넣기 실패 — {Kind} sheet={Sheet}", ex.GetType().Name, sheetId);
            return Task.FromResult(false);
        }
    }

    public Task<string?> ExportCsvAsync(string workflowId, string sheetId, CancellationToken ct = default)
        => Task.FromResult<string?>(_store.ExportCsv(workflowId, sheetId));
}
