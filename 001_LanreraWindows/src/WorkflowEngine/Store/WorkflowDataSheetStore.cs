using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Serilog;
using Lanrera.Windows.AppStatus.Sensors;
using Lanrera.Windows.Core;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Views.Workflow.SettingsPanels;
using Lanrera.Windows.WorkflowEngine.Config;
using Lanrera.Windows.WorkflowEngine.Core;
using Lanrera.Windows.WorkflowEngine.Executors;

namespace Lanrera.Windows.WorkflowEngine.Store;

/// <summary>
/// 워크플로별 데이터시트(셀 수집 표) 영속화. EF Core + SQLite (lanrera-workflows.db).
/// DataSheetExecutor 에서 사용.
/// Note: 기존 WorkflowDataSheetStore 시그니처 유지 (default param 포함).
/// </summary>
public sealed class WorkflowDataSheetStore : IWorkflowDataSheetStore
{
    // DB 가 진실. 매 호출마다 짧은 수명의 context 생성.
    private readonly IDbContextFactory<WorkflowDbContext> _factory;

    // 가시성 대조용 — 시트만 단독으로 들고 있는 저장소에선 null 이다(테스트·이식).
    private readonly WorkflowPersistenceController? _persistence;

    /// <summary>셀 키 1회 복구(DATASHEET-CELLKEY-WRITE-BACK) Pending 표식 이름.</summary>
    internal const string CellKeyRepairMarkerName = "datasheet-cell-key-repair.v1";

    /// <summary>예약어를 떼어낸 CSV 의 타입 표지 행의 첫 셀 — 컬럼 이름 행과 구별하는 센티넬.</summary>
    internal const string CsvTypeMarker = "#lanrera_types";

    // 이 프로세스에서 방금 삭제한 시트 Id 들. Record 가 `new WorkflowDataSheet(json)` 로 시트를 다시
    // 저장하는데, 파이프라인이 이걸 돌리는 동안 삭제가 끼어들면 지운 시트가 되살아난다(사일런트 오버라이트).
    // 새 시트에는 같은 Id 가 나올 일이 없다(Guid) — 세션 안에서 한 번 지운 Id 만 추적하면 충분하고, 디스크에
    // 남기지 않아 재시작하면 비어 있다(그전에 시트는 이미 DB 에서 지워졌다).
    private readonly ConcurrentDictionary<string, byte> _deletedSheetIds = new(StringComparer.Ordinal);

    // 데이터시트 쓰기 임계구간. 프리뷰(UI 스레드)·그래프 실행(ThreadPool) 두 경로가 동시에 쓰면 LosT UPDATE 가
    // 생겨 한쪽의 셀 변경이 유실됐다. 저장소는 싱글톤이라 여기에 두면 모든 호출자가 공유한다.
    private readonly object _writeGate = new();

    // 나라별 데이터시트(data/<계정홈>/lanrera-workflows.db) factory.
    public WorkflowDataSheetStore(IDbContextFactory<WorkflowDbContext> factory, WorkflowPersistenceController? persistence = null)
    {
        _factory = factory;
        _persistence = persistence;
    }

    public WorkflowDataSheet? LoadSheet(string workflowId, string sheetId)
    {
        using var ctx = _factory.CreateDbContext();
        var e = ctx.DataSheets.AsNoTracking().FirstOrDefault(s => s.WorkflowId == workflowId && s.Id == sheetId);
        return e is null ? null : FromEntity(e);
    }

    public T RunExclusive<T>(System.Func<T> work)
    {
        lock (_writeGate)
            return work();
    }

    public void SaveSheet(WorkflowDataSheet sheet)
    {
        lock (_writeGate)
            SaveSheetLocked(sheet);
    }

    /// <summary>Upsert 조건에 <see cref="WorkflowDataSheetEntity.WorkflowId"/> 를 보지 않는다는 주의
    /// (Id 는 전역 PK) 와 지운 시트 되살림 가드를 담은 본문 — 호출부에서 쓰기 임계구간을 잡은 뒤 부른다.</summary>
    private void SaveSheetLocked(WorkflowDataSheet sheet)
    {
        using var ctx = _factory.CreateDbContext();
        // The lookup matches on Id alone, not WorkflowId, because Id is the global key. A sheet
        // saved with another WorkflowId therefore updates the existing row.
        var e = ctx.DataSheets.FirstOrDefault(s => s.Id == sheet.Id);

        // DB 에 행이 없고 이 세션에서 지운 시트라면, 삭제 뒤에 늦게 도착한 저장이다 — 되살리지 않는다.
        if (e is null && _deletedSheetIds.ContainsKey(sheet.Id))
        {
            Log.Warning("[DataSheetStore] 지운 시트의 저장 — 되살리지 않는다 sheet={Sheet} wf={Wf} reason=deleted_here", sheet.Id, sheet.WorkflowId);
            return;
        }

        // 저장되는 모든 시트가 병합의 승패를 가리고, 프록시(Record 가 `new WorkflowDataSheet(json)` 로
        // 만든)는 역직렬화된 채 멈춘 UpdatedAt 을 들고 온다 — 그대로 두면 DB 에 이미 있는 행이 "디스크
        // 쪽이 더 새것"으로 보여 이 저장은 아무 일도 하지 않고, 되살리려는 시트가 조용히 그대로 남는다.
        // DataSheetEditEngine 이 계약으로 요구하던 것과 같은 이유이고, 쓰는 쪽에서 한 번만 지키면 불변식이
        // 시트를 만지는 모든 호출자에 걸린다.
        sheet.UpdatedAt = DateTime.UtcNow;

        if (e is null)
        {
            ctx.DataSheets.Add(ToEntity(sheet));
        }
        else
        {
            UpdateEntity(e, sheet);
        }
        TrySave(ctx, "saveSheet");
    }

    IReadOnlyList<WorkflowDataSheet> IWorkflowDataSheetStore.LoadAllSheets(string workflowId) => LoadAllSheets(workflowId);

    public IReadOnlyList<(string Id, string Name)> LoadSheetNames(string workflowId)
    {
        using var ctx = _factory.CreateDbContext();
        // Rows are projected to an anonymous type and only turned into tuples after ToList. Tuple
        // literals cannot appear in the query's expression tree.
        return ctx.DataSheets.AsNoTracking()
            .Where(s => s.WorkflowId == workflowId)
            .OrderByDescending(s => s.UpdatedAt)
            .Select(s => new { s.Id, s.Name })
            .ToList()
            .Select(s => (s.Id, s.Name))
            .ToList();
    }

    public WorkflowDataSheet CreateSheet(string workflowId, string name, List<DataSheetColumn>? columns = null)
        => CreateSheetWithOutcome(workflowId, name, columns).Sheet;

    /// <summary>무슨 일이 있었는지(예약어 제거·이름 충돌)를 알리는 생성 — 호출부가 사용자에게 드러낸다
    ///. 이름이 겹치면 게이트가 번호를 붙여 충돌을 푼다.</summary>
    public SheetCreateOutcome CreateSheetWithOutcome(
        string workflowId, string name, List<DataSheetColumn>? columns = null)
        => ((IWorkflowDataSheetStore)this).CreateSheetThroughGate(workflowId, name, columns, true);

    /// <summary>시트를 아이디 또는 이름으로 찾는다.
    /// 1) 정확한 아이디 → 2) 전체 이름 정확히 일치(유일할 때만) → 3) 이름 부분 일치(유일할 때만, 경고 로그).
    /// 어느 쪽이든 제안이 있으면 고르지 않고 `null` — 틀린 표에 열을 무너뜨리는 것보다 적게 할 일이 낫고,
    /// 모호한 매칭은 묻지도 않고 하나를 고를 때만 사고가 난다.
    /// 아이디로는 예전 그대로고, 이름·부분 이름은 지금까지 경고 없이 이웃 시트에 맞아떨어지던 경로를
    /// 닫고도 닫히지 않던 경로(이 부분 일치)까지 닫는다.</summary>
    public WorkflowDataSheet? LoadSheetByIdOrName(string workflowId, string sheetIdOrName)
    {
        var exact = LoadSheet(workflowId, sheetIdOrName);
        if (exact != null) return exact;

        var all = LoadAllSheets(workflowId);

        // 이름 매칭은 공유 전용 도구에서 — 같은 그래프 설정으로 항상 같은 시트를 고르고, 모호하면 null 이다.
        var match = SheetIdResolveTool.MatchByName(sheetIdOrName, all.Select(s => (s.Id, s.Name)).ToList());
        // A resolved name is used only if that id is also in the list just loaded. Otherwise the
        // lookup falls through to the later checks.
        if (match.IsResolved && all.FirstOrDefault(s => s.Id == match.SheetId) is { } byName)
            return byName;
        // An ambiguous exact or normalized match stops the lookup here. Partial matching is never
        // tried, so it cannot pick one sheet from several candidates.
        if (match.Kind is SheetIdResolveTool.NameMatchKind.AmbiguousExact
            or SheetIdResolveTool.NameMatchKind.AmbiguousNormalized)
        {
            Log.Warning("[DataSheetStore][#2564] 이름 매칭 모호 {Requested} → {Count}건, 고르지 않음 wf={Wf}",
                LogPrivacy.ShapeTagged(sheetIdOrName), match.Candidates.Count, workflowId);
            return null;
        }

        var lower = sheetIdOrName.Trim().ToLowerInvariant();
        // 너무 짧은 조각("테")은 거의 모든 시트에 맞아떨어진다 — 유니코드 텍스트 요소 기준 3 미만은 포기한다.
        // 이모지·조합형 글자가 글자 수를 흐트러뜨리지 않도록 .NET StringInfo 파서를 거친다.
        if (new System.Globalization.StringInfo(lower).LengthInTextElements < 3)
            return null;

        // Partial matching is case-insensitive and untrimmed on the sheet side. It succeeds only
        // when exactly one sheet contains the fragment.
        var partial = all.Where(s => s.Name.ToLowerInvariant().Contains(lower)).ToList();
        if (partial.Count == 1) return partial[0];
        if (partial.Count > 1)
            Log.Warning("[DataSheetStore] 부분 매칭 모호 {Requested} → {Count}건, 고르지 않음 wf={Wf}",
                LogPrivacy.ShapeTagged(sheetIdOrName), partial.Count, workflowId);
        return null;
    }

    public List<WorkflowDataSheet> LoadAllSheets(string workflowId)
    {
        using var ctx = _factory.CreateDbContext();
        return ctx.DataSheets.AsNoTracking()
            .Where(s => s.WorkflowId == workflowId)
            .OrderByDescending(s => s.UpdatedAt)
            .ToList()
            .Select(FromEntity)
            .ToList();
    }

    public void DeleteSheet(string workflowId, string sheetId)
    {
        lock (_writeGate) DeleteSheetLocked(workflowId, sheetId);
    }

    private void DeleteSheetLocked(string workflowId, string sheetId)
    {
        // [SheetIntegrity] 참조하는 노드 없이 지우는 경로는 대화 경로(DataSheetAgent.DeleteSheetAsync)뿐이 아니다 —
        // UI·마이그레이션·로컬 API 도 여기를 지난다. 이 한 곳에서 경고를 남기고 `_deletedSheetIds` 에 추적해, 지운
        // 시트가 뒤늦게 되살아나는 불변식을 여기 한 곳에서 지킨다 (2026-07-18 타임랩스 감사). 사용처 커맨드가
        // 이름으로 거부되는 것과는 별개로, 이것은 수면 아래로 빠지는 경로를 막는 층이다.
        var referencing = ReferencingNodes(sheetId);
        using var ctx = _factory.CreateDbContext();
        var e = ctx.DataSheets.FirstOrDefault(s => s.WorkflowId == workflowId && s.Id == sheetId);
        // A missing sheet returns quietly. Deleting the same id twice is a no-op with no warning.
        if (e is null) return; // 이미 없음 — 경고를 띄우지 않는다(변경이 없는 호출에 경고를 붙이지 않는다)
        if (referencing.Count > 0)
            Log.Warning("[DataSheetStore][SheetIntegrity] 참조 중인 시트 삭제 — dangling {N}건: {Refs} (sheet={Sheet})",
                referencing.Count,
                string.Join(", ", referencing.Take(20).Select(h => $"{WorkflowRunTrace.RunShort(h.WorkflowId ?? string.Empty)}/{WorkflowRunTrace.RunShort(h.NodeId ?? string.Empty)}.{h.Field}")),
                sheetId);
        ctx.DataSheets.Remove(e);
        // The id is tracked only after the delete has actually committed. A failed delete leaves
        // the row in place, so later saves must still reach it.
        if (TrySave(ctx, "deleteSheet")) _deletedSheetIds[sheetId] = 0;
    }

    /// <summary>해당 시트를 참조하는 노드 목록(진단일 수 있다 — 캐니컬 경로는 <see cref="TryDeleteSheet"/>).
    /// 그래프 그대로 스캔한다([SheetIntegrity]). UI·마이그레이션·로컬 API 의 일반 삭제 경로도 경고를 남긴다.</summary>
    public List<SheetIntegrityTool.Hit> ReferencingNodes(string sheetId)
    {
        if (string.IsNullOrEmpty(sheetId)) return new List<SheetIntegrityTool.Hit>();
        return SheetIntegrityTool.ReferencingNodesInAll(LoadAllWorkflowDefinitions(), sheetId);
    }

    /// <summary>저장된 모든 워크플로의 정의 목록 — 그래프 역직렬화 실패는 목록에서 뺀다(경고를 남긴다).
    /// 지금 계정에 보이는 워크플로로 좁힌다 — 스캔은 화면이 보여 자기 그래프만 읽히고 쓰이는 원칙과 같다.
    /// 목록에서 애초에 접을 방법이 없는 워크플로는, 어느 시트를 참조하는지 그래프를 읽어 잡는 길밖에 없으니
    /// 빠지는 것 없이 끝까지 닿을 때까지만 스캔한다.</summary>
    private List<WorkflowDefinition> LoadAllWorkflowDefinitions()
    {
        var list = new List<WorkflowDefinition>();
        // With no persistence controller, visible stays null and every stored workflow is scanned.
        var visible = _persistence?.VisibleWorkflowIds();
        var hidden = 0;
        using var ctx = _factory.CreateDbContext();
        foreach (var e in ctx.Workflows
            .AsNoTracking()
            .ToList())
        {
            // Workflows not visible to the current account are counted and skipped, never
            // deserialized.
            if (visible is not null && !visible.Contains(e.Id)) { hidden++; continue; }
            WorkflowDefinition def;
            try
            {
                def = GraphSerializer.Deserialize(e.GraphJson);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[DataSheetStore][SheetIntegrity] 그래프 역직렬화 실패로 참조 스캔 제외 (workflow={Id})", e.Id);
                // A graph that fails to deserialize is left out of the scan. A sheet it references
                // will not show up as blocked.
                continue;
            }
            def.Id = e.Id; // 진단 표시에만 쓰인다
            def.Name = e.Name;
            list.Add(def);
        }
        if (hidden > 0)
            Log.Debug("[DataSheetStore][SheetIntegrity] 참조 스캔 — 지금 계정에 안 보이는 워크플로 {Hidden}개 제외 · 스캔 {Scanned}개", hidden, list.Count);
        return list;
    }

    /// <summary>캐니컬 시트 삭제 \u2014 <see cref="SheetLifecycleTool.DeleteAsync"/> 뒤로 위임. 외부에서 참조하는
    /// 노드가 있으면 <c>false</c> + blockedBy, 없으면 삭제 후 <c>true</c>([SheetIntegrity]). 워크플로를 아직
    /// 정하지 못한(<c>null</c>) 참조도 거부한다(예전: null 이 매칭되지 않아 거부되지 않고, 그대로 삭제됐다).
    /// 대화형·비-대화형 경로가 모두 여기를 탄다(DataSheetAgent 는 확인창으로 이름을 드러낸 뒤 이 경로를 쓴다).</summary>
    public bool TryDeleteSheet(string workflowId, string sheetId, out IReadOnlyList<SheetIntegrityTool.Hit> blockedBy)
    {
        try
        {
            AsyncBridge.RunSync(() => SheetLifecycleTool.DeleteAsync(
                sheetId,
                workflowId,
                ct => Task.FromResult<IReadOnlyList<WorkflowDefinition>>(
                           // 없는 시트는 참조 스캔을 건너뛴다 — 이미 없는 시트 삭제는 언제나 성공(멱등)이다.
                           !string.IsNullOrEmpty(sheetId) ? LoadAllWorkflowDefinitions() : Array.Empty<WorkflowDefinition>()),
                DeleteSheet));
        }
        catch (SheetLifecycleException ex) when (ex.Kind == SheetLifecycleErrorKind.Referenced)
        {
            blockedBy = ex.Hits;
            Log.Warning("[DataSheetStore][SheetIntegrity] 시트 삭제 거부 — 참조 {N}건 (sheet={Sheet})", ex.Hits.Count, sheetId);
            return false;
        }
        blockedBy = Array.Empty<SheetIntegrityTool.Hit>();
        return true;
    }

    /// <summary>셀 키 영속 복구(DATASHEET-CELLKEY-WRITE-BACK): 시동 시 Pending 으로 1회.
    /// Pending(<c>datasheet-cell-key-repair.v1</c>)이 있으면 <see cref="MigrateCellKeysToColumnIds"/>를
    /// 호출하고 표식(`PendingPostMigrationMarker`)으로 1회만 수행한다 — 멱등(containsKey 재매핑·이미 id 인
    /// 키는 건너뜀). 변경분 저장 실패·호출 실패는 로그·status 만 남기고 삼킨다(예외가 시동을 막지 않는다).
    /// DB → 계정 홈 폴더(data\&lt;계정홈&gt;). <c>DATASHEET-CELLKEY-WRITE-BACK</c> 은 OPERATIONS.md 에 없는
    /// Issue graph 항목이라 그래프 리키비전 때 함께 정리.</summary>
    public CellKeyRepairSummary? RunCellKeyRepairIfNeeded()
    {
        try
        {
            var folder = AppDataFolder.Root;
            // 계정 구분이 없던 예전 표식이 남아 있으면 이미 한 번 돌았다.
            if (File.Exists(Path.Combine(folder, CellKeyRepairMarkerName)))
                return null;
            var marker = CellKeyRepairMarkerName;
            // 표식은 그 계정 파일을 고친 때에만 남긴다 — 그래프 계정이 아닌 쪽에서 시동하면 여는 쪽도
            // 건너뛰었고, 남은 표식은 틀린 파일을 레거시 계정 파일로 돌려놓았다. 저장소가 연 계정 파일이 곧 고친
            // 파일이다(점유 잠금 안에서 박아 두었다).
            if (_factory is AccountWorkflowDbFactory account)
            {
                var accountKey = account.OpenAccountKey;
                // With no account file open there is nothing to repair. Returning before the
                // marker is written lets the next startup try again.
                if (string.IsNullOrEmpty(accountKey))
                {
                    Log.Debug("[DataSheetStore][#2047] 셀 키 복구 건너뜀 — 계정 파일이 닫혀 있다(표식 안 씀) reason=store_closed");
                    return null;
                }
                // The marker name gets a suffix from the first 8 bytes of the SHA-256 of the open
                // account key, written as 16 hex characters. So each account file gets its own
                // marker, and the raw key never reaches the file system.
                marker += "." + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(accountKey)), 0, 8);
            }
            var markerPath = Path.Combine(folder, marker);
            if (File.Exists(markerPath))
                return null;
            var summary = MigrateCellKeysToColumnIds();
            Log.Information("[DataSheetStore][#2047] 셀 키 복구(1회) — 시트 {Scanned}개 검사 / {Repaired}개 수정 / 셀 {Recovered}개 복구 / 미해석 {Unresolved}개(원본 키로 보존) · 저장={Saved}",
                summary.SheetsScanned, summary.SheetsRepaired, summary.CellsRecovered, summary.CellsUnresolved,
                summary.Saved ? "성공" : "실패");
            // 표식(Pending→PendingPostMigration): 저장이 실패하면 repair 를 다시 시도하도록 남기지 않는다.
            if (!summary.Saved)
            {
                Log.Warning("[DataSheetStore][#2047] 셀 키 복구 저장 실패 — 1회 표식을 남기지 않는다(다음 시동에 다시)");
                return summary;
            }
            try
            {
                Directory.CreateDirectory(folder);
                // The marker is written only after the repaired rows were saved. A crash between
                // the two steps leaves no marker, so the repair simply runs again.
                Lanrera.Windows.Utilities.AtomicFile.WriteAllText(markerPath, DateTimeOffset.UtcNow.ToString("O"));
            }
            catch (Exception markerEx)
            {
                // 표식 저장 실패 → 다음 시동에 다시 검사하지만 repair 자체는 멱등이라 안전(아무 일도 안 함).
                Log.Warning("[DataSheetStore][#2047] 셀 키 복구 표식 저장 실패 — 다음 시동에 다시 검사한다(멱등) code={Code}", markerEx.GetType().Name);
            }
            return summary;
        }
        catch (Exception ex)
        {
            // Any failure here is logged and swallowed so that startup continues. Because no
            // marker was written, the next startup retries.
            Log.Warning("[DataSheetStore][#2047] 셀 키 복구 실패 — 다음 시동에 다시 code={Code}", ex.GetType().Name);
            return null;
        }
    }

    /// <summary>셀 키 영속 복구(DATASHEET-CELLKEY-WRITE-BACK): migration 실행.
    /// 시트 Columns(id·name)로 셀 키(이름이나 이름 앞 8자)→컬럼 id 를 정규화한 DB 행을 **저장**해, 다음
    /// 시동에도 정규화된 상태가 유지된다(프로젝션만 고치고 끝내지 않는다). 켜질 때 한 번 덜컥했던 증상의
    /// 기준 시점을 되돌리는 근본 수단. 매칭되지 않는 키는 값을 보존한다(인식 못 한 키로 값을 잃지 않음).
    /// 안전하게 1회 실행 후 표식(`datasheet-cell-key-repair.v1`)으로 no-op — 다시 호출해도 안전(멱등).</summary>
    /// <remarks>매핑은 <see cref="SheetColumnResolverTool.NormalizeCellKeys"/> 한 곳(폴리시 상시 정규화와 공유)
    /// 을 쓴다. 컬럼 매핑이 교정한 키는 Warning 으로 한 줄씩(종전엔 조용히 손실). 표식으로
    /// 1회만 실행되므로 이 안의 Entity 갱신·저장은 `_deletedSheetIds`(지운 시트 부활 방지) 와 무관하다.</remarks>
    public CellKeyRepairSummary MigrateCellKeysToColumnIds()
    {
        var summary = new CellKeyRepairSummary();
        using var ctx = _factory.CreateDbContext();
        foreach (var e in ctx.DataSheets.ToList())
        {
            var sheet = FromEntity(e);
            summary.SheetsScanned++;
            // A sheet with no columns has nothing to map keys to, so it is counted as scanned and
            // otherwise left alone.
            if (sheet.Columns.Count == 0) continue;
            var sheetChanged = false;
            foreach (var row in sheet.Rows)
            {
                var normalized = SheetColumnResolverTool.NormalizeCellKeys(row.Cells, sheet.Columns);
                // 손실 추적: 해석되지 않은 키는 조용히 잃지 않는다(보존은 SheetColumnResolverTool 안에서).
                summary.CellsUnresolved += normalized.Unknown.Count;
                // Unresolved keys are still counted above even when nothing is remapped. A row can
                // add to CellsUnresolved without being rewritten.
                if (normalized.Remapped.Count == 0) continue; // 고칠 키 없음
                summary.CellsRecovered += normalized.Remapped.Count;
                row.Cells = normalized.Cells;
                sheetChanged = true;
            }
            if (sheetChanged)
            {
                summary.SheetsRepaired++;
                // UpdatedAt 은 일부러 건드리지 않는다 — 관측 메트릭(OPERATIONS.md)이 표식으로 1회만 도는 것을 전제로 삼고,
                // 재실행시 현재시각 기록은 왜곡을 남기므로 원본 RowsJson/UpdatedAt 기록형식을 유지한다(의도적 생략).
                e.RowsJson = JsonSerializer.Serialize(sheet.Rows, JsonOptions);
                Log.Information("[DataSheetStore][#2047] 셀 키 복구: 시트 {Sheet} (workflow {Wf})", e.Id, e.WorkflowId);
            }
        }
        // When nothing was repaired there is no save, and Saved keeps its default of true. The
        // caller then writes the marker.
        if (summary.SheetsRepaired > 0)
            summary.Saved = TrySave(ctx, "migrateCellKeys"); // 저장 실패 시 표식은 호출자가 남기지 않는다.
        if (summary.SheetsRepaired > 0 || summary.CellsUnresolved > 0)
            Log.Information("[DataSheetStore][#2047] 셀 키 복구 완료 — 시트 {Scanned}개 검사 / {Repaired}개 수정 / 셀 {Recovered}개 복구 / 미해석 {Unresolved}개(원본 키로 보존)",
                summary.SheetsScanned, summary.SheetsRepaired, summary.CellsRecovered, summary.CellsUnresolved);
        return summary;
    }

    // DB 기반 — 워크플로 영속 여부와 분리하는 원칙 유지.
    // 설정 전환이 이 저장소를 통하지 않고 데이터 폴더 디스크를 고치므로 닫힌 연결이 남지 않는다 —
    // 파일 복원·삭제에는 ResetConnections 로 잠긴 채 남을 뿐이다.
    public void ClearAllForLogout()
    {
        using var ctx = _factory.CreateDbContext();
        // This removes every stored sheet for all workflows in this database, not just the sheets
        // of one workflow.
        ctx.DataSheets.RemoveRange(ctx.DataSheets);
        TrySave(ctx, "logoutDelete");
        Log.Verbose("[WorkflowDataSheetStore] 로그아웃으로 데이터시트 전체 삭제");
    }

    /// <summary>이름·이름 앞 8자 키 → 컬럼 id 정규화 — <see cref="SheetColumnResolverTool.NormalizeCellKeys"/>
    /// 에 맡긴다(폴리시 상시 정규화와 매핑을 공유). 컬럼 매핑이 교정한 키는 증상의 원천과
    /// 같은 바이트라 Warning 으로 남긴다(종전에는 매핑까지 조용히 해 원인 추적이 더 어려웠다).</summary>
    private static SheetColumnResolverTool.CellKeyNormalization NormalizeCells(
        Dictionary<string, string> cells, WorkflowDataSheet sheet, string op)
    {
        var result = SheetColumnResolverTool.NormalizeCellKeys(cells, sheet.Columns);
        if (result.Remapped.Count > 0)
        {
            Log.Warning("[DataSheetStore][#2047] 컬럼이름 키를 id 로 교정({Op}): {N}개 키={Keys} (시트: {Sheet})",
                op, result.Remapped.Count, LogPrivacy.ShapeTagged(string.Join(", ", result.Remapped.Keys)), sheet.Id);
            // Verbose — Debug 진단 모드(관리자 각성 전용 — 설정에서는 Warning 이상만 수집)에 켠다.
            if (DiagnosticMode.IsOn)
                Log.Debug("[DataSheetStore][#2047] 교정 짝({Op}): {Map} (시트: {Sheet})",
                    op, string.Join(", ", result.Remapped.Select(kv => kv.Key + "→" + kv.Value)), sheet.Id);
        }
        if (result.Unknown.Count > 0)
        {
            Log.Warning("[DataSheetStore][#2047] 컬럼 미매칭 키({Op}): {N}개 키={Keys} — 값은 보존하되 화면엔 표시되지 않음 (시트: {Sheet})",
                op, result.Unknown.Count, LogPrivacy.ShapeTagged(string.Join(", ", result.Unknown)), sheet.Id);
            WorkflowSensor.DatasheetCorrupted("WorkflowDataSheetStore", "unknown_cell_key", null);
        }
        return result;
    }

    /// <summary>씬/이메일 sink가 시트에 행 추가.</summary>
    public DataSheetRow? AddRow(string workflowId, string sheetId, Dictionary<string, string> cells)
        => AddRowChecked(workflowId, sheetId, cells).Row;

    /// <summary>쓰기 결과를 같은 임계구간 안에서 드러내는 추가 — 정규화로 교정한 키와 미매칭 키를
    /// <see cref="RowWriteOutcome"/> 으로 돌려준다. 미매칭 키는 값을 보존하므로(<see cref="CellKeyRepairSummary"/>)
    /// 호출부가 그대로 팩에 도달하게 할 수 있다.</summary>
    public RowWriteOutcome AddRowChecked(string workflowId, string sheetId, Dictionary<string, string> cells)
        => RunExclusive(() =>
        {
            var sheet = LoadSheet(workflowId, sheetId);
            if (sheet is null) return new RowWriteOutcome();
            var normalized = NormalizeCells(cells, sheet, "addRow");
            var row = new DataSheetRow { Cells = normalized.Cells };
            sheet.AddRow(row);
            // SaveSheet takes the same lock again while RunExclusive holds it. C# lock is
            // reentrant on one thread, so this cannot deadlock.
            SaveSheet(sheet);
            return new RowWriteOutcome { Row = row, RemappedKeys = normalized.Remapped, UnknownKeys = normalized.Unknown };
        });

    public void UpdateRow(string workflowId, string sheetId, string rowId, Dictionary<string, string> cells)
        => UpdateRowChecked(workflowId, sheetId, rowId, cells);

    /// <summary><see cref="AddRowChecked"/> 의 갱신 쪽 — 행을 못 찾으면 기록도 교정도 없다(즉시 반환).</summary>
    public RowWriteOutcome UpdateRowChecked(string workflowId, string sheetId, string rowId, Dictionary<string, string> cells)
        => RunExclusive(() =>
        {
            var sheet = LoadSheet(workflowId, sheetId);
            if (sheet is null) return new RowWriteOutcome();
            var row = sheet.Rows.FirstOrDefault(r => r.Id == rowId);
            // An unknown row returns an empty outcome before normalization, so no key warnings or
            // sensor events are raised for it.
            if (row is null) return new RowWriteOutcome();   // 행이 없으면 기록·정규화·저장을 하지 않는다
            var normalized = NormalizeCells(cells, sheet, "updateRow");
            // 덮어쓰기 CROSS-정책: cells 에 명시된 키만 갱신하고 다른 기존 셀은 보존한다
            //   (값을 지우려면 빈 문자열을 넣는다). 행 전체 교체가 필요하면 항목 14 의 "전체 보기" 경로를 쓴다.
            foreach (var kv in normalized.Cells)
                row.Cells[kv.Key] = kv.Value;
            row.LastUpdated = DateTime.UtcNow;
            sheet.UpdatedAt = DateTime.UtcNow;
            SaveSheet(sheet);
            return new RowWriteOutcome { Row = row, RemappedKeys = normalized.Remapped, UnknownKeys = normalized.Unknown };
        });

    public void UpdateMailStatus(string workflowId, string sheetId, string rowId, MailTrackingStatus status)
        => Mutate(workflowId, sheetId, sheet => sheet.UpdateMailStatus(rowId, status));

    public void DeleteRow(string workflowId, string sheetId, string rowId)
        => Mutate(workflowId, sheetId, sheet => sheet.Rows.RemoveAll(r => r.Id == rowId));

    /// <summary>[E4] 선택 다중 행을 한 번의 트랜잭션으로 삭제(행별 Mutate 대신 — 항목 10), N→1(항목 13).</summary>
    public void DeleteRows(string workflowId, string sheetId, ISet<string> rowIds)
        => Mutate(workflowId, sheetId, sheet => sheet.Rows.RemoveAll(r => rowIds.Contains(r.Id)));

    public DataSheetRow? DuplicateRow(string workflowId, string sheetId, string rowId)
        => RunExclusive(() =>
        {
            var sheet = LoadSheet(workflowId, sheetId);
            // A missing sheet gives an index of -1, so one check covers both a missing sheet and a
            // missing row.
            var idx = sheet?.Rows.FindIndex(r => r.Id == rowId) ?? -1;
            if (sheet is null || idx < 0) return null;
            var src = sheet.Rows[idx];
            // The cell dictionary is copied so that editing the duplicate does not change the
            // source row. The copy goes directly below the source row.
            var copy = new DataSheetRow { Cells = new Dictionary<string, string>(src.Cells), MailStatus = src.MailStatus };
            sheet.Rows.Insert(idx + 1, copy);
            sheet.UpdatedAt = DateTime.UtcNow;
            SaveSheet(sheet);
            return copy;
        });

    public void MoveRow(string workflowId, string sheetId, string rowId, MoveDirection direction)
        => Mutate(workflowId, sheetId, sheet => MoveItem(sheet.Rows, sheet.Rows.FindIndex(r => r.Id == rowId), direction));

    public void AddColumn(string workflowId, string sheetId, DataSheetColumn column)
    {
        // 예약어 컬럼명은 만들지 않는다(로드에서 제거되므로 저장만 하면 사일런트 유실 — 더 막는다).
        var rejected = SheetIntegrityTool.RejectedReservedNames(new[] { column.Name });
        // Reserved names are refused before loading because stored reserved columns are stripped
        // on load, which would lose them silently.
        if (rejected.Count > 0)
        {
            Log.Warning("[DataSheetStore] 예약어 컬럼명 차단: '{Col}' (시트: {Id})", column.Name.Trim(), sheetId);
            return;
        }
        Mutate(workflowId, sheetId, sheet => sheet.AddColumn(column));
    }

    public void RemoveColumn(string workflowId, string sheetId, string columnId)
        => Mutate(workflowId, sheetId, sheet =>
        {
            sheet.Columns.RemoveAll(c => c.Id == columnId);
            // The column's cells are removed by its id from every row, so no orphan values remain
            // keyed to a deleted column.
            foreach (var r in sheet.Rows) r.Cells.Remove(columnId);
        });

    /// <summary>컬럼 헤더 이름 변경 — 셀은 id 키라 값은 그대로(메타만 갱신). 시트 없음 false.</summary>
    /// <returns>적용 여부 — id 를 비우는 변경은 식별만 잃고 커밋되므로 조건이 먹히는지를 알릴 수단이 필요하다.</returns>
    public bool RenameColumn(string workflowId, string sheetId, string columnId, string newName)
    {
        // 예약어로의 이름 변경도 막는다(생성과 같은 이유).
        var rejected = SheetIntegrityTool.RejectedReservedNames(new[] { newName });
        if (rejected.Count > 0)
        {
            Log.Warning("[DataSheetStore] 예약어 컬럼명 차단(rename): '{Col}' (시트: {Id})", newName.Trim(), sheetId);
            return false;
        }
        var sheet = LoadSheet(workflowId, sheetId);
        var col = sheet?.Columns.FirstOrDefault(x => x.Id == columnId);
        if (sheet is null || col is null)
        {
            Log.Warning("[DataSheetStore] 컬럼 이름 변경 거부 — 시트 · 컬럼 없음 reason=missing (시트: {Id})", sheetId);
            return false;
        }
        // 생성과 같은 규칙(대소문자 무시, 자기 컬럼 제외) — 충돌하면 중복 헤더 행을 쓰게 된다.
        var normalized = newName.Trim();
        // Names are compared trimmed and case-insensitively, excluding the column being renamed.
        // Renaming "Email" to " email " on the same column is allowed.
        if (sheet.Columns.Any(c => c.Id != columnId && string.Equals(c.Name.Trim(), normalized, StringComparison.OrdinalIgnoreCase)))
        {
            Log.Warning("[DataSheetStore] 중복 컬럼명 차단(rename): '{Col}' 은 이미 이 시트에 있음 (시트: {Id})", normalized, sheetId);
            return false;
        }
        Mutate(workflowId, sheetId, s =>
        {
            var c = s.Columns.FirstOrDefault(x => x.Id == columnId);
            if (c is not null) c.Name = newName;
        });
        return true;
    }

    public void ChangeColumnType(string workflowId, string sheetId, string columnId, DataSheetColumnType newType)
        => Mutate(workflowId, sheetId, sheet =>
        {
            var c = sheet.Columns.FirstOrDefault(x => x.Id == columnId);
            if (c is not null) c.Type = newType;
        });

    public void MoveColumn(string workflowId, string sheetId, string columnId, MoveDirection direction)
        => Mutate(workflowId, sheetId, sheet => MoveItem(sheet.Columns, sheet.Columns.FindIndex(c => c.Id == columnId), direction));

    /// <summary>시트 이름 변경. 시트 없음 false.</summary>
    /// <returns>적용 여부 — 실제로 커밋했을 때만 true.</returns>
    public bool RenameSheet(string workflowId, string sheetId, string newName)
    {
        var sheet = LoadSheet(workflowId, sheetId);
        if (sheet is null)
        {
            Log.Warning("[DataSheetStore] 시트 이름 변경 거부 — 시트 없음 reason=missing (시트: {Id})", sheetId);
            return false;
        }
        // 이름이 곧 노드가 쓰는 식별자라, 같은 이름이 둘이면 "이름으로 부르기"가 한쪽으로 쏠린다 —
        // 그래프는 건드리지 않고 저장만 거부한다(생성 쪽과 같은 규칙).
        var normalized = (newName ?? string.Empty).Trim();
        // Duplicate sheet names are checked the same way across the whole workflow, ignoring the
        // sheet itself. A null name is treated as empty.
        if (LoadSheetNames(workflowId).Any(s => s.Id != sheetId && string.Equals(s.Name.Trim(), normalized, StringComparison.OrdinalIgnoreCase)))
        {
            Log.Warning("[DataSheetStore][#2564] 중복 시트명 차단(rename): {Name} 은 이미 이 워크플로에 있음 (시트: {Id})",
                LogPrivacy.ShapeTagged(normalized), sheetId);
            return false;
        }
        Mutate(workflowId, sheetId, s => s.Name = newName);
        return true;
    }

    public void UpdateColumnStatusOptions(string workflowId, string sheetId, string columnId, List<string> options)
        => Mutate(workflowId, sheetId, sheet =>
        {
            var c = sheet.Columns.FirstOrDefault(x => x.Id == columnId);
            if (c is not null) c.StatusOptions = options;
        });

    /// <summary>[E4] 표 탭 — 회신 상태(MailStatus)가 같은 행 조회(시트가 없으면 빈 목록).</summary>
    public List<DataSheetRow> RowsByMailStatus(string workflowId, string sheetId, MailTrackingStatus status)
        => LoadSheet(workflowId, sheetId)?.Rows.Where(r => r.MailStatus == status).ToList() ?? new List<DataSheetRow>();

    // ---------- CSV import / export (no UI dependencies) ----------

    public void ImportCsv(string workflowId, string sheetId, string csvContent)
    {
        var (header, types, rows) = DecodeCsvSchema(ParseCsv(csvContent));
        // A CSV with no header row changes nothing, and no save happens.
        if (header.Count == 0) return;

        Mutate(workflowId, sheetId, sheet => ImportDecodedCsv(sheet, header, types, rows));
    }

    /// <summary>디코딩된 CSV 를 시트 하나에 적용한다 — 없는 컬럼을 이름으로 추가하고, 타입 행이 준 타입을
    /// 컬럼에 맞춘 뒤, 데이터 행을 컬럼 id 키로 덧붙인다. 한 번의 Mutate(한 임계구간·한 번 저장) 안에서 돈다.</summary>
    private static void ImportDecodedCsv(WorkflowDataSheet sheet, List<string> header, List<DataSheetColumnType> types, List<List<string>> rows)
    {
        for (var idx = 0; idx < header.Count; idx++)
        {
            // Names are matched ordinally and case-sensitively here, so a header "email" next to
            // an existing column "Email" adds a new column.
            if (!sheet.Columns.Any(c => c.Name == header[idx]))
            {
                sheet.AddColumn(new DataSheetColumn { Name = header[idx], Type = idx < types.Count ? types[idx] : DataSheetColumnType.Text });
            }
        }
        // The second pass also overwrites the type of columns that already existed, but only for
        // headers that have an entry in the type row.
        for (var idx = 0; idx < header.Count; idx++)
        {
            if (idx >= types.Count) continue;
            var col = sheet.Columns.FirstOrDefault(c => c.Name == header[idx]);
            if (col is not null) col.Type = types[idx];
        }

        foreach (var row in rows)
        {
            var cells = new Dictionary<string, string>();
            // Cells beyond the header width are dropped. Short rows simply leave the trailing
            // columns without a cell.
            for (var i = 0; i < row.Count && i < header.Count; i++)
            {
                var col = sheet.Columns.FirstOrDefault(c => c.Name == header[i]);
                if (col is not null) cells[col.Id] = row[i];
            }
            sheet.AddRow(new DataSheetRow { Cells = cells });
        }
    }

    /// <summary>CSV 를 새 시트로 가져온다 — 행을 모두 붙인 뒤 한 번 저장한다. 이름이 비면 기본 이름을 쓴다.</summary>
    public WorkflowDataSheet? ImportCsvAsNewSheet(string workflowId, string csvContent, string? sheetName = null)
    {
        sheetName = string.IsNullOrWhiteSpace(sheetName) ? WorkflowLocalizer.L("wf.dataSheet.csvImport.defaultName") : sheetName;
        var parsed = ParseCsv(csvContent);
        var (header, types, rows) = DecodeCsvSchema(parsed);
        // An empty or header-less CSV returns null and creates no sheet.
        if (header.Count == 0) return null;

        var columns = header.Select((name, idx) => new DataSheetColumn
        {
            Name = name,
            Type = idx < types.Count ? types[idx] : DataSheetColumnType.Text,
        }).ToList();

        // 이름이 곧 노드가 들여다보는 식별자 — 같은 CSV 를 두 번 넣어 같은 이름의 표를 두 개 만들면
        // "이름으로 부르기"가 한쪽으로 쏠린다(파일명 비교로 막은 것과 같은 문제). 붙은 번호는 토스트로 드러난다.
        var outcome = CreateSheetWithOutcome(workflowId, sheetName, columns);
        var sheet = outcome.Sheet;
        if (outcome.RenamedFrom is not null)
            Log.Warning("[DataSheetStore][#2564] CSV 가져오기 동명 시트 — 번호를 붙였다 {From} → {To}", LogPrivacy.ShapeTagged(outcome.RenamedFrom), LogPrivacy.ShapeTagged(sheet.Name));
        if (outcome.RejectedColumns.Count > 0)
            Log.Warning("[DataSheetStore][#2565] CSV 가져오기 예약어 컬럼 제거 [{Cols}] (시트 {Sheet})", string.Join(", ", outcome.RejectedColumns), LogPrivacy.ShapeTagged(sheet.Name));
        // 예약어로 제거된 컬럼은 행에도 넣지 않는다.
        var keptIds = sheet.Columns.Select(c => c.Id).ToHashSet(StringComparer.Ordinal);
        foreach (var row in rows)
        {
            var cells = new Dictionary<string, string>();
            for (var i = 0; i < row.Count && i < columns.Count; i++)
                if (keptIds.Contains(columns[i].Id)) cells[columns[i].Id] = row[i];
            sheet.AddRow(new DataSheetRow { Cells = cells });
        }
        // All rows are added in memory and then saved once, so the import costs one write instead
        // of one per row.
        SaveSheet(sheet);
        return sheet;
    }

    public string? ExportCsv(string workflowId, string sheetId, bool includeTypeMarker = true, bool forSpreadsheet = false)
    {
        var sheet = LoadSheet(workflowId, sheetId);
        return sheet is null ? null : BuildCsv(sheet, includeTypeMarker, forSpreadsheet);
    }

    /// <summary>컬럼(열) 타입 행을 **첫 행 아래에 명시적으로** 기록한다 — 두 번째 행이 타입
    /// 메타데이터임을 첫 셀의 <see cref="CsvTypeMarker"/> 센티넬로 식별. 예전에는 첫 행 첫 셀의
    /// 정확한 문자열 "id" 로 추측했기 때문에 사용자가 첫 컬럼을 id 로 이름 짓고 다음 행이 정확히 타입 토큰이면
    /// 타입 행으로 오인되어 사라졌다. 두 번째 행은 셀이 비어 추측 대상이 아니다. (프로젝트 저장 JSON 의
    /// 노드→시트 Id 참조는 Id 기반이라 영향이 없다.)
    /// forSpreadsheet: 행 셀만 자동 변환 중화(Excel 오픈시 사고 방지). CSV 재임포트 경로는
    /// 기본값 false  라 값이 바이트 그대로 보존된다.</summary>
    public static string BuildCsv(WorkflowDataSheet sheet, bool includeTypeMarker = true, bool forSpreadsheet = false)
    {
        // 자동 변환 방지(= 타입 재임포트 값보존 상충 → 기본 off, 표출 경로만 on).
        string CsvField(string v) => EscapeCsvField(forSpreadsheet ? CSVTableTool.NeutralizeFormula(v) : v);
        var header = string.Join(",", sheet.Columns.Select(c => CsvField(c.Name)));

        var rows = sheet.Rows.Select(row => string.Join(",", sheet.Columns.Select(col =>
            CsvField(row.Cells.GetValueOrDefault(col.Id) ?? string.Empty))));

        if (!includeTypeMarker)
            return string.Join("\n", new[] { header }.Concat(rows));

        var typeRow = string.Join(",", new[] { CsvTypeMarker }
            .Concat(sheet.Columns.Select(c => c.Type.ToString().ToLowerInvariant())).Select(EscapeCsvField));
        return string.Join("\n", new[] { header, typeRow }.Concat(rows));
    }

    /// <summary>파싱된 행 목록에서 헤더(첫 행)·타입(명시된 타입 메타 행 — 항목)·데이터 행을 분리.
    /// 타입 행은 첫 셀이 <see cref="CsvTypeMarker"/> 일 때만 인식한다(컬럼 이름 행과의 충돌을 형식으로 푼다) —
    /// 마커가 없는 파일(예전 형식·외부 CSV)은 추측하지 않고 그대로 데이터로 읽는다.</summary>
    private static (List<string> Header, List<DataSheetColumnType> Types, List<List<string>> Rows) DecodeCsvSchema(
        List<List<string>> parsed)
    {
        if (parsed.Count == 0 || parsed[0].Count == 0)
            return (new List<string>(), new List<DataSheetColumnType>(), new List<List<string>>());

        var header = parsed[0];
        var types = Enumerable.Repeat(DataSheetColumnType.Text, header.Count).ToList();
        var dataStart = 1;
        // Only a second row starting with the marker is taken as types. Any other second row stays
        // data, so files without markers never lose a row.
        if (parsed.Count > 1 && IsTypeMetadataRow(parsed[1]))
        {
            var typeRow = parsed[1];
            for (var i = 0; i < header.Count; i++)
            {
                // Type cells are shifted by one because cell 0 holds the marker. For header "a,b"
                // and type row "#lanrera_types,number,text", a gets number and b gets text.
                var cellIdx = i + 1;
                // A type cell that is missing or unknown leaves that column as Text instead of
                // failing the import.
                if (cellIdx < typeRow.Count && Enum.TryParse<DataSheetColumnType>(typeRow[cellIdx].Trim(), ignoreCase: true, out var ct))
                    types[i] = ct;
            }
            dataStart = 2;
        }
        var rows = parsed.Skip(dataStart).ToList();
        return (header, types, rows);
    }

    /// <summary>두 번째 행이 타입 메타데이터 행인지 — 첫 셀 센티넬.</summary>
    internal static bool IsTypeMetadataRow(List<string> row) => row.Count > 0 && row[0].Trim().ToLowerInvariant() == CsvTypeMarker;

    /// <summary>따옴표 인지 RFC4180 호환 <see cref="string.Split(char)"/> replacement. 종전 단순 <c>Split</c> 은 따옴표 안의 콤마(예 <c>"hello, world"</c>)를 별개 셀로 분리했고, <c>""</c> escape 도 처리하지 않았다. 행 끝은 LF/CRLF 모두 처리. 모든 셀이 빈 행(빈 줄·트레일링 newline)은 결과에서 뺀다.</summary>
    public static List<List<string>> ParseCsv(string content)
    {
        // Every cell is trimmed and passed through DenormalizeFormula. Leading and trailing spaces
        // are not preserved even inside quotes.
        string Cell(System.Text.StringBuilder b) => CSVTableTool.DenormalizeFormula(b.ToString().Trim());

        // A leading UTF-8 byte order mark is stripped so that it does not become part of the first
        // header name.
        var text = content; if (text.StartsWith('\uFEFF')) text = text[1..];
        var rows = new List<List<string>>();
        var cols = new List<string>();
        var cell = new System.Text.StringBuilder();
        var inQuotes = false;
        var i = 0;

        while (i < text.Length)
        {
            var ch = text[i];
            if (inQuotes)
            {
                if (ch == '"')
                {
                    // Inside quotes, a doubled quote is one literal quote. For example, "a""b"
                    // parses to a"b.
                    if (i + 1 < text.Length && text[i + 1] == '"') { cell.Append('"'); i += 2; continue; } // "" escape
                    inQuotes = false; i++; continue;
                }
                cell.Append(ch); i++; continue;
            }

            switch (ch)
            {
                // A quote opens quoted mode wherever it appears in an unquoted cell, and the quote
                // character itself is not kept.
                case '"': inQuotes = true; i++; break;
                case ',': cols.Add(Cell(cell)); cell.Clear(); i++; break;
                case '\r':
                    cols.Add(Cell(cell)); cell.Clear(); rows.Add(cols); cols = new List<string>();
                    // CRLF is consumed as one line break, so Windows files do not produce an empty
                    // row between lines.
                    i = i + 1 < text.Length && text[i + 1] == '\n' ? i + 2 : i + 1;
                    break;
                case '\n':
                    cols.Add(Cell(cell)); cell.Clear(); rows.Add(cols); cols = new List<string>(); i++;
                    break;
                default: cell.Append(ch); i++; break;
            }
        }

        // The last cell is flushed when the text has no trailing newline, so the final row is not
        // lost.
        if (cell.Length > 0 || cols.Count > 0) { cols.Add(Cell(cell)); rows.Add(cols); }
        // Rows whose cells are all empty are dropped, which covers blank lines and trailing
        // newlines.
        return rows.Where(r => !r.All(string.IsNullOrEmpty)).ToList();
    }

    private static string EscapeCsvField(string field)
    {
        // Only fields containing a comma, a quote, CR or LF are quoted, and inner quotes are
        // doubled. For example, a"b becomes "a""b".
        if (!field.Contains(',') && !field.Contains('"') && !field.Contains('\n') && !field.Contains('\r'))
            return field;
        return "\"" + field.Replace("\"", "\"\"") + "\"";
    }

    // ---------- internals ----------

    private void Mutate(string workflowId, string sheetId, System.Action<WorkflowDataSheet> mutate)
        => ((IWorkflowDataSheetStore)this).MutateSheet(workflowId, sheetId, mutate);

    /// <summary>리스트 idx 항목을 Up/Down 방향으로 인접 항목과 교환. idx == -1 (못 찾음) 이거나 경계 벗어나면 no-op. Rows / Columns 의 Move* 메서드 공유.</summary>
    private static void MoveItem<T>(List<T> list, int idx, MoveDirection direction)
    {
        if (idx < 0) return;
        var target = direction == MoveDirection.Up ? idx - 1 : idx + 1;
        // Moving the first item up or the last item down leaves the list unchanged.
        if (target < 0 || target >= list.Count) return;
        (list[idx], list[target]) = (list[target], list[idx]);
    }

    private bool TrySave(WorkflowDbContext ctx, string op)
    {
        try
        {
            // Save failures are logged and reported to the sensor instead of thrown. Callers must
            // check the returned flag.
            ctx.SaveChanges();
            return true;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[DataSheetStore] 저장 실패: {Op}", op);
            WorkflowSensor.DatasheetCorrupted("WorkflowDataSheetStore", op, ex);
            return false;
        }
    }

    private static WorkflowDataSheet FromEntity(WorkflowDataSheetEntity e) => new WorkflowDataSheet
    {
        Id = e.Id,
        WorkflowId = e.WorkflowId,
        Name = e.Name,
        CreatedAt = e.CreatedAt,
        UpdatedAt = e.UpdatedAt,
        Columns = JsonSerializer.Deserialize<List<DataSheetColumn>>(e.ColumnsJson, JsonOptions) ?? new List<DataSheetColumn>(),
        Rows = JsonSerializer.Deserialize<List<DataSheetRow>>(e.RowsJson, JsonOptions) ?? new List<DataSheetRow>(),
    };

    private static WorkflowDataSheetEntity ToEntity(WorkflowDataSheet s) => new WorkflowDataSheetEntity
    {
        Id = s.Id,
        WorkflowId = s.WorkflowId,
        Name = s.Name,
        CreatedAt = s.CreatedAt,
        UpdatedAt = s.UpdatedAt,
        ColumnsJson = JsonSerializer.Serialize(s.Columns, JsonOptions),
        RowsJson = JsonSerializer.Serialize(s.Rows, JsonOptions),
    };

    private static void UpdateEntity(WorkflowDataSheetEntity e, WorkflowDataSheet s)
    {
        e.WorkflowId = s.WorkflowId;
        e.Name = s.Name;
        e.UpdatedAt = s.UpdatedAt;
        e.ColumnsJson = JsonSerializer.Serialize(s.Columns, JsonOptions);
        e.RowsJson = JsonSerializer.Serialize(s.Rows, JsonOptions);
    }

    /// <summary>
    /// Property names match case-insensitively when reading stored column and row JSON.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private static readonly WorkflowGraphSerializer GraphSerializer = new();

    /// <summary>셀 키 복구 결과(어드민 Storage UI·지표용).</summary>
    public sealed class CellKeyRepairSummary
    {
        public int SheetsScanned { get; set; }
        public int SheetsRepaired { get; set; }
        public int CellsRecovered { get; set; }
        /// <summary>시트 컬럼 어디에도 안 잡힌 키(보존되나 화면에 안 보이는 셀) 수. repair 는 멱등이라
        /// 항상 0 이 나오면 "원인이 바이트로 저장돼 있을 리 없다"의 근거가 되고, 0 이 아니면 증상이 그 표에 있다는 뜻이라
        /// 데이터 감사 범위를 좁힌다(이 값은 0 이 됐을 때의 렌더를 증명하지 않는다).</summary>
        public int CellsUnresolved { get; set; }
        /// <summary>
        /// The default is true so that a run which changed nothing counts as successful.
        /// </summary>
        public bool Saved { get; set; } = true;
    }

    /// <summary>행 추가·갱신의 결과 — 정규화로 교정한 키와 미매칭 키(키 정규화로 보존된 값) 내역.
    /// 호출부(씬/메일 sink)는 이 내역을 워크플로 산출물 팩에 기록해 런 기록이 화면만큼 정직하게 한다.</summary>
    public sealed class RowWriteOutcome
    {
        /// <summary>정규화로 교정된 키(실제 키 → Id 키). 시트 없음(<c>Row == null</c> 인 기본 결과)이면 비어 있다.</summary>
        public IReadOnlyDictionary<string, string> RemappedKeys { get; init; } = new Dictionary<string, string>();
        /// <summary>해석되지 않은 키(값은 보존됨 — 인식 못 한 키로 값을 잃지 않음).</summary>
        public IReadOnlyList<string> UnknownKeys { get; init; } = Array.Empty<string>();
        /// <summary>쓰기 대상 행(시트가 없으면 null).</summary>
        public DataSheetRow? Row { get; init; }
        /// <summary>
        /// A write happened exactly when a target row was found, because the empty default outcome
        /// has no Row.
        /// </summary>
        public bool DidWrite => Row is not null;
    }

    /// <summary>행·컬럼 이동 방향.</summary>
    public enum MoveDirection
    {
        Up = 0,
        Down = 1,
    }
}
