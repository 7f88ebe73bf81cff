using Lanrera.Windows.WorkflowEngine.Config;
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.WorkflowEngine.Executors;

public interface IWorkflowDataSheetStore
{
    // 같은 이름의 시트가 거의 동시에 만들어지는 레이스를 막는 공용 잠금.
    // 이름 배정과 첫 저장을 이 잠금 안에서 함께 한다.
    private static readonly object CreateSheetGateLock = new();

    // 시트 읽기-수정-저장 원자화. 구현체가 전역 잠금을 두어 재정의할 수 있다.
    // 기본 구현은 잠금 없이 work를 바로 실행한다.
    T RunExclusive<T>(Func<T> work) => work();

    /// <summary>시트를 불러와 수정한 뒤 저장한다 — 전 과정이 RunExclusive 구간.</summary>
    /// <remarks>읽기-수정-저장을 따로 잠그면 그 사이로 다른 쓰기가 끼어 한쪽이 조용히 사라진다. 한 구간에 같이 넣는다.
    /// UpdatedAt 기록도 같은 구간 안에서 한다.</remarks>
    WorkflowDataSheet? MutateSheet(string workflowId, string sheetId, Action<WorkflowDataSheet> mutate) =>
        RunExclusive(() =>
        {
            // Load, mutate, stamp and save run inside one RunExclusive call, so an implementation
            // that overrides it with a lock keeps a concurrent write from slipping between read
            // and save and being lost.
            var sheet = LoadSheet(workflowId, sheetId);
            // An unknown sheet returns null without calling mutate or saving anything.
            if (sheet == null)
                return null;
            mutate(sheet);
            sheet.UpdatedAt = DateTime.UtcNow;
            SaveSheet(sheet);
            return sheet;
        });
    WorkflowDataSheet? LoadSheet(string workflowId, string sheetId);
    void SaveSheet(WorkflowDataSheet sheet);
    IReadOnlyList<WorkflowDataSheet> LoadAllSheets(string workflowId);
    IReadOnlyList<(string Id, string Name)> LoadSheetNames(string workflowId);

    /// <summary>시트 이름 배정과 첫 저장을 한 잠금 구간에 묶어 시트를 만든다. 예약어 컬럼은 제거한다.</summary>
    /// <remarks>이름을 고른 뒤 SaveSheet을 따로 부르면 그 사이에 같은 이름의 시트가 생길 수 있어 같이 묶었다.</remarks>
    SheetCreateOutcome CreateSheetThroughGate(
        string workflowId,
        string name,
        IReadOnlyList<DataSheetColumn> columns,
        bool autoNumber = true)
    {
        // A null column list is treated as empty, so the sheet is still created with no columns.
        var requested = columns ?? Array.Empty<DataSheetColumn>();
        var rejected = SheetIntegrityTool.RejectedReservedColumns(requested);
        // Kept columns are filtered one name at a time with the same reserved-name check, so
        // rejected and kept split the request between them.
        var kept = requested
            .Where(c => SheetIntegrityTool.RejectedReservedNames([c.Name]).Count == 0)
            .ToList();
        if (rejected.Count > 0)
            Serilog.Log.Warning("[DataSheetStore] 예약어 컬럼 제거(createSheet): [{Cols}] {Count}개", string.Join(", ", rejected), rejected.Count);

        // One static lock is shared by every implementation, so name choice and first save are
        // serialized across all stores and workflows; a name chosen outside it could be taken
        // before SaveSheet runs.
        lock (CreateSheetGateLock)
        {
            // 번호가 붙으면 원래 이름을 돌려주어 호출부가 새 이름을 알 수 있게 한다
            var candidate = autoNumber
                ? SheetIntegrityTool.UniqueSheetName(LoadSheetNames(workflowId).Select(s => s.Name), name)
                : name;
            // Ordinal comparison means a name differing only in case counts as changed.
            if (!string.Equals(candidate, name, StringComparison.Ordinal))
                Serilog.Log.Information("[DataSheetStore][#2024] 동명 시트 있음 — 번호를 붙여 만든다 {From} → {To}", Lanrera.Windows.ViewModels.LogPrivacy.ShapeTagged(name), Lanrera.Windows.ViewModels.LogPrivacy.ShapeTagged(candidate));
            var sheet = new WorkflowDataSheet
            {
                WorkflowId = workflowId,
                Name = candidate,
                Columns = kept,
            };
            SaveSheet(sheet);
            // RenamedFrom is null when the name was used unchanged, and holds the requested name
            // when numbering changed it.
            return new SheetCreateOutcome(sheet, rejected,
                string.Equals(candidate, name, StringComparison.Ordinal) ? null : name);
        }
    }
}

/// <summary>시트 생성의 결과 — 저장된 시트와, 제거·이름 변경이 있었다면 그 사실.</summary>
/// <param name="RejectedColumns">예약어라 제거된 컬럼 이름들. 비어 있으면 그대로 반영됐다.</param>
/// <param name="RenamedFrom">번호가 붙어 이름이 바뀌었다면 원래 이름.</param>
public sealed record SheetCreateOutcome(
    WorkflowDataSheet Sheet,
    IReadOnlyList<string> RejectedColumns,
    string? RenamedFrom);

/// <summary>
/// 받는 사람 자동완성/추천의 단일 결과.
/// Name은 표시 이름(있으면). Score는 랭킹 점수, Source는 출처.
/// </summary>
public sealed record RecipientSuggestion(
    string Email,
    string? Name,
    double Score,
    RecipientSuggestionSource Source);
