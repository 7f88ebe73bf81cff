using Lanrera.Windows.WorkflowEngine.Config;
using Lanrera.Windows.WorkflowEngine.Executors;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// WorkflowDataSheet 라이프사이클 도구 — 삭제(참조 0 확인) · 병합(행·컬럼 이관 + 참조 재지정) · 컬럼 병합,
/// 그리고 컬럼 diff.
///
/// ## 삭제 — "얕은 안전망"
/// 시트를 지우기 전에 모든 워크플로우를 훑어 바인딩을 확인한다(<see cref="SheetIntegrityTool.ReferencingNodesInAll"/>).
/// 참조가 하나라도 있으면 삭제를 <em>거부</em>하고 걸린 노드 목록을 예외에 담는다. 0건일 때만 지운다.
///
/// ## 병합
/// 병합은 (a) 원본 시트의 행을 대상 시트로 옮기고, (b) 두 시트의 컬럼이 다르면 <b>원본에만 있는 컬럼을 대상 시트에 편입</b>한 뒤(
/// 대상으로 옮기지 않은 컬럼은 원본 삭제와 함께 사라지는 데이터 손실이라 자동 이관한다),
/// (c) 모든 워크플로우의 노드 바인딩을 새 시트로 재지정하고 (d) 원본 시트를 제거한다.
///
/// ### 셀 키는 컬럼 id 다
/// 행 셀은 키가 <b>컬럼 id</b> 다(<c>DataSheetColumn.Id</c>). 원본 컬럼 id 로 매핑되지 않는 키는 대상 컬럼의 이름으로 구제하고,
/// 그래도 해석할 수 없는 키는 조용히 버리지 않고 원래 키 그대로 <b>보존</b>한다 —
/// 데이터가 사라지는 경로를 막는 게 안전망의 할 일이다. 구제·보존된 건수는 호출자가 경고로 볼 수 있게 돌려준다.
/// </summary>
public static class SheetLifecycleTool
{
    // ── 컬럼 diff ─────────────────────────────────────────────

    /// <summary>두 시트의 컬럼 집합 diff — 이름 매칭 기준.</summary>
    public sealed record ColumnDiff(
        IReadOnlyList<string> OnlyInSource,
        IReadOnlyList<string> OnlyInTarget)
    {
        public bool IsIdentical => OnlyInSource.Count == 0 && OnlyInTarget.Count == 0;
    }

    public static ColumnDiff ComputeColumnDiff(WorkflowDataSheet? source, WorkflowDataSheet? target)
    {
        // A null sheet is treated as having no columns. A null source with a non-empty target puts
        // every target name into OnlyInTarget.
        var srcNames = (source?.Columns.Select(c => c.Name).ToList()) ?? new List<string>();
        var tgtNames = (target?.Columns.Select(c => c.Name).ToList()) ?? new List<string>();
        // 정규화된 이름(SheetColumnResolverTool.NormalizedNameKey)으로 비교한다.
        // 원본 문자열 그대로면 표기만 다른 이름이 "다른 컬럼"으로 갈려 도메인의 정규화 규칙과 어긋난다.
        var srcSet = new HashSet<string>(srcNames.Select(SheetColumnResolverTool.NormalizedNameKey), StringComparer.Ordinal);
        var tgtSet = new HashSet<string>(tgtNames.Select(SheetColumnResolverTool.NormalizedNameKey), StringComparer.Ordinal);
        // The reported names keep their original spelling. Only the membership test uses the
        // normalized key, so a name that appears twice in one sheet can be listed twice.
        var onlySrc = srcNames.Where(n => !tgtSet.Contains(SheetColumnResolverTool.NormalizedNameKey(n))).ToList();
        var onlyTgt = tgtNames.Where(n => !srcSet.Contains(SheetColumnResolverTool.NormalizedNameKey(n))).ToList();
        return new ColumnDiff(onlySrc, onlyTgt);
    }

    // ── 시트 병합 ─────────────────────────────────────────────

    /// <summary>병합 결과 — 이관된 행 수 · 추가된 컬럼(이름) · 재지정된 바인딩.</summary>
    /// <param name="RecoveredCellCount">원본의 "Intent" 같은 id 가 아닌 셀 키 중 <b>대상의 컬럼과 이름이 같아 옮겨진</b> 셀 수(구제).</param>
    /// <param name="CarriedCellCount">이름으로도 대상 컬럼에 매핑할 수 없어 <b>원래 키 그대로 보존</b>된 셀 수(호출자에게 알림).</param>
    public sealed record MergeResult(
        string MergedSheetId,
        string MergedSheetName,
        int MovedRowCount,
        IReadOnlyList<string> AddedColumns,
        IReadOnlyList<SheetIntegrityTool.Hit> ReboundReferences,
        int RecoveredCellCount = 0,
        int CarriedCellCount = 0);

    /// <summary>컬럼 병합 결과 — 옮겨진 셀 수 · 충돌 셀 수 · 제거된 컬럼 이름 · 대상 컬럼 이름.</summary>
    public sealed record ColumnMergeResult(
        int MovedCells,
        int ConflictCells,
        string RemovedColumnName,
        string TargetColumnName);

    /// <summary>원본 시트를 대상 시트에 병합한다 — 리전 안에서 행·컬럼을 옮기고, 모든 워크플로우의 바인딩을 재지정한 뒤 원본 시트를 지운다.</summary>
    /// <param name="sourceWorkflowId">원본 시트가 속한 워크플로우. 대상은 <paramref name="targetWorkflowId"/>.
    /// 두 워크플로우는 별개일 수 있다 — 재사용 시트는 워크플로우를 넘어 병합될 수 있다.</param>
    public static async Task<MergeResult> MergeAsync(
        string sourceSheetId,
        string sourceWorkflowId,
        string targetSheetId,
        string targetWorkflowId,
        IWorkflowDataSheetStore store,
        Func<CancellationToken, Task<IReadOnlyList<WorkflowDefinition>>> fetchAllWorkflows,
        Func<WorkflowDefinition, CancellationToken, Task> persistWorkflow,
        Action<string, string> deleteSheet,
        CancellationToken ct = default)
    {
        // Comparing only the ids is enough to reject merging a sheet into itself. Equal ids that
        // sit under different workflow ids are still treated as the same sheet.
        if (string.Equals(sourceSheetId, targetSheetId, StringComparison.Ordinal))
            throw SheetLifecycleException.SameSheet();

        // ① 데이터 단 — 리전 안에서 한 번에 처리한다.
        //    행·컬럼 자동 이관은 대상 시트의 컬럼 본문이 바뀌므로 리전 안에서 원본 기준으로 한 번에 처리한다.
        var mergeDone = store.RunExclusive(() =>
        {
            // Both loads happen inside the exclusive region, so the column and row changes below
            // are computed against the same snapshot that gets saved.
            var src = store.LoadSheet(sourceWorkflowId, sourceSheetId) ?? throw SheetLifecycleException.SheetNotFound(sourceSheetId);
            var tgt = store.LoadSheet(targetWorkflowId, targetSheetId) ?? throw SheetLifecycleException.SheetNotFound(targetSheetId);

            // 대상 컬럼 — 이름(정규화 키) → id 한 번만 색인. 이름으로 옮기는 폴백·자동 이관 양쪽이 쓴다.
            var tgtIdByNameKey = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var tc in tgt.Columns)
                tgtIdByNameKey[SheetColumnResolverTool.NormalizedNameKey(tc.Name)] = tc.Id;

            // 원본 컬럼 id → 대상 컬럼 id. 행 셀은 컬럼 id 를 키로 쓰는데 두 시트의 id 는 다르다.
            // 같은 이름이면 대상 컬럼으로, 없으면 대상에 새 컬럼을 편입한다.
            var columnMap = new Dictionary<string, string>(StringComparer.Ordinal);
            var added = new List<string>();
            foreach (var sc in src.Columns)
            {
                var key = SheetColumnResolverTool.NormalizedNameKey(sc.Name);
                if (tgtIdByNameKey.TryGetValue(key, out var existingTgtId))
                {
                    columnMap[sc.Id] = existingTgtId;
                    continue;
                }
                // 대상에 편입된 컬럼은 원본 id 를 그대로 이어 쓴다(이관된 행 셀의 키가 편입 컬럼과 곧바로 맞는다).
                // id 가 대상에서 이미 점유돼 있으면 새 Guid 를 발급한다. 점유 판정은 대상 컬럼의 Id 집합으로 한다.
                var occupiedIds = new HashSet<string>(tgt.Columns.Select(c => c.Id), StringComparer.Ordinal);
                // The occupied-id set is rebuilt on each pass, so a column added on an earlier
                // pass also counts as taken. Example: if the source holds id "c1" and the target
                // already has "c1", the copy gets a fresh Guid, while source rows still point to
                // "c1" through columnMap.
                var newCol = occupiedIds.Contains(sc.Id) ? CloneColumn(sc, Guid.NewGuid().ToString()) : CloneColumn(sc, sc.Id);
                if (!string.Equals(newCol.Id, sc.Id, StringComparison.Ordinal))
                {
                    Serilog.Log.Warning("[SheetLifecycle] 컬럼 id 충돌 — 컬럼 {Column}({OldId}) 을 새 id {NewId} 로 편입",
                        Lanrera.Windows.ViewModels.LogPrivacy.ShapeTagged(sc.Name), sc.Id, newCol.Id);
                }
                tgt.Columns.Add(newCol);
                // Without this update, a second source column whose name normalizes to the same
                // key would be added again as a duplicate target column.
                tgtIdByNameKey[key] = newCol.Id;    // 같은 원본 시트 안에서 이름이 겹치는 컬럼도 한 번만 편입한다
                columnMap[sc.Id] = newCol.Id;
                added.Add(sc.Name);
            }

            // 컬럼 재매핑 — 원본 컬럼 id 키 셀을 대상 컬럼 id 로 옮긴다.
            // 남은 키는 두 종류다. ① 대상 표시명으로 구제한다. ② 구제되지 않은 키는 버리지 않고
            // 원래 키 그대로 보존한다: 호출자에게 건수를 돌려주고, 행을 실패시키지는 않는다.

            // 행 이관 — 원본 id 그대로 편입한다. 대상에 같은 id 의 행이 있고 셀이 같으면 이미 옮겨진 행으로 건너뛰고,
            // 내용이 다르면 행 id 를 새로 발급해 한쪽이 조용히 사라지는 일을 막는다.
            var tgtIds = new HashSet<string>(tgt.Rows.Select(r => r.Id), StringComparer.Ordinal);   // 중복 행 id 가 있어도 안전하게
            var tgtById = new Dictionary<string, DataSheetRow>(StringComparer.Ordinal);             // 행 id → 행 (일치 판정)
            foreach (var row in tgt.Rows) tgtById.TryAdd(row.Id, row);

            var moved = 0; var alreadyMoved = 0; var columnKeysRecovered = 0; var columnKeysCarried = 0;
            foreach (var row in src.Rows)
            {
                var remapped = new Dictionary<string, string>(StringComparer.Ordinal);
                // A cell whose own column id is the target comes first, so it keeps that slot and
                // the other cell is carried under its own key.
                foreach (var (key, value) in row.Cells.OrderBy(c => columnMap.GetValueOrDefault(c.Key) == c.Key ? 0 : 1))
                {
                    // The id-mapped cells are written first, so they win over name-based recovery.
                    // The `!remapped.ContainsKey` check below never overwrites a value already
                    // placed by id.
                    if (columnMap.TryGetValue(key, out var newId) && !remapped.TryAdd(newId, value))
                    {
                        // 같은 대상 컬럼으로 모이는 두 번째 셀은 덮어쓰지 않고 원래 키 그대로 보존한다.
                        remapped[key] = value;
                        columnKeysCarried++;
                    }
                }

                foreach (var (key, value) in row.Cells)
                {
                    if (columnMap.ContainsKey(key)) continue;

                    // id 로 대상에 매핑되지는 않지만 표시명이 대상의 컬럼과 같다 → 이름으로 구제한다.
                    // 원본이 "Intent"처럼 id 가 아니라 이름으로 셀을 저장해 두었던 시트여도 병합으로 셀이 사라지지 않는다.
                    var key2 = SheetColumnResolverTool.NormalizedNameKey(key);
                    // Recovery happens only when the target column slot is still empty. Otherwise
                    // the key falls through and is carried under its original key, so neither
                    // value is lost.
                    if (tgtIdByNameKey.TryGetValue(key2, out var idByName) && !remapped.ContainsKey(idByName))
                    {
                        remapped[idByName] = value;
                        columnKeysRecovered++;
                        continue;
                    }
                    // 여전히 해석되지 않는 셀 키는 데이터 손실 경로를 막기 위해 조용히 버리지 않고 보존한다.
                    // 호출자에게 "옮겨지지 않은 셀이 있다"고 알리고(MergeResult.CarriedCellCount), 행을 실패시키지는 않는다 —
                    // 화면에 컬럼이 표시되지 않을 수는 있지만 "데이터가 사라지는" 일은 막아 둔다.
                    remapped[key] = value;
                    columnKeysCarried++;
                }

                // A row counts as already merged only when both the id and every remapped cell
                // match. This keeps a rerun after a partial failure from adding duplicate rows.
                if (tgtById.TryGetValue(row.Id, out var existing) && CellsEqual(existing.Cells, remapped))
                {
                    alreadyMoved++;   // 이미 옮겨진 행 — 재시도(부분 실패 후 재실행)/중복으로 새 행을 또 만들지 않는다
                    continue;
                }

                // A colliding id whose cells differ gets a fresh Guid, so both rows survive.
                // tgtIds is updated so that two source rows with the same id also stay distinct.
                var rowId = tgtIds.Contains(row.Id) ? Guid.NewGuid().ToString() : row.Id;
                tgtIds.Add(rowId);
                tgt.Rows.Add(new DataSheetRow
                {
                    Id = rowId,
                    Cells = remapped,
                    MailStatus = row.MailStatus,
                    WorkflowRunId = row.WorkflowRunId,
                    LastUpdated = row.LastUpdated,
                });
                moved++;
            }
            if (alreadyMoved > 0)
                Serilog.Log.Information("[SheetLifecycle] 재시도 감지 — 이미 옮겨져 있던 행 {N}건 건너뜀", alreadyMoved);
            if (columnKeysRecovered > 0 || columnKeysCarried > 0)
                Serilog.Log.Warning(
                    "[SheetLifecycle][#2047] 셀 키 구제 {Recovered}개 / 미해석 보존 {Carried}개 — 병합 원본에 컬럼 id 가 아닌 키가 있었다",
                    columnKeysRecovered, columnKeysCarried);

            // The sheet is saved once at the end, so a throw earlier in the region leaves the
            // stored target sheet unchanged.
            tgt.UpdatedAt = DateTime.UtcNow;
            store.SaveSheet(tgt);
            return (Sheet: tgt, Moved: moved, Added: added, Recovered: columnKeysRecovered, Carried: columnKeysCarried);
        });

        // ② 바인딩 단 — 워크플로우별 저장. 데이터는 이미 대상 시트로 합쳐졌으니, 여기서 실패하면 재시도(행 일치 판정으로 멱등)로 이어진다.
        var rebound = await RebindReferencesAsync(sourceSheetId, targetSheetId, fetchAllWorkflows, persistWorkflow, ct).ConfigureAwait(false);

        // ③ 원본 시트 제거 — 재지정 이후에 지운다(참조 검사는 삭제 내부에서 한 번 더 본다).
        await DeleteAsync(sourceSheetId, sourceWorkflowId, fetchAllWorkflows, deleteSheet, ct).ConfigureAwait(false);

        return new MergeResult(mergeDone.Sheet.Id, mergeDone.Sheet.Name, mergeDone.Moved, mergeDone.Added, rebound,
            mergeDone.Recovered, mergeDone.Carried);
    }

    // ── 컬럼 병합 ──────────────────────────────────────

    /// <summary>같은 시트 안의 두 컬럼을 합친다 — 같은 값을 두 컬럼에 따로 적어 생긴 중복 컬럼 2개를 1개로.
    /// 원본 컬럼의 셀을 대상 컬럼으로 옮기고 원본 컬럼을 제거한다. 옮긴 셀 수와 충돌 셀 수를 돌려준다.</summary>
    /// <param name="onConflict">양쪽 다 값이 있을 때 무엇을 남길지. 기본은 대상 값 유지.</param>
    public static ColumnMergeResult MergeColumns(
        string workflowId, string sheetId, string sourceColumnId, string targetColumnId,
        IWorkflowDataSheetStore store, ColumnConflict onConflict = ColumnConflict.KeepTarget)
    {
        if (string.Equals(sourceColumnId, targetColumnId, StringComparison.Ordinal))
            throw SheetLifecycleException.SameColumn();

        return store.RunExclusive(() =>
        {
            var sheet = store.LoadSheet(workflowId, sheetId) ?? throw SheetLifecycleException.SheetNotFound(sheetId);
            var source = sheet.Columns.FirstOrDefault(c => string.Equals(c.Id, sourceColumnId, StringComparison.Ordinal));
            var target = sheet.Columns.FirstOrDefault(c => string.Equals(c.Id, targetColumnId, StringComparison.Ordinal));
            if (source == null || target == null) throw SheetLifecycleException.ColumnNotFound();

            // 셀 — 원본 키를 대상 키로 옮긴다. 양쪽 다 값이 있으면 (a) 대상이면 대상 값 유지 (b) 원본이면 원본 값으로 덮어쓰기 (c) 둘을 " / " 로 이음.
            var moved = 0;
            var conflicts = 0;
            foreach (var row in sheet.Rows)
            {
                // Trimming treats a whitespace-only source cell as empty. Such a cell is removed
                // without counting as a move or a conflict.
                var sv = (row.Cells.GetValueOrDefault(sourceColumnId) ?? string.Empty).Trim();
                if (sv.Length == 0) { row.Cells.Remove(sourceColumnId); continue; }   // 원본이 비었으면 대상 값을 건드리지 않는다
                var tv = (row.Cells.GetValueOrDefault(targetColumnId) ?? string.Empty).Trim();
                if (tv.Length == 0)
                {
                    // The trimmed value is stored, not the raw one, so leading and trailing spaces
                    // from the source are dropped.
                    row.Cells[targetColumnId] = sv;
                    moved++;
                }
                else
                {
                    // A conflict is counted under every policy, including KeepTarget, where the
                    // target value stays unchanged.
                    conflicts++;
                    switch (onConflict)
                    {
                        case ColumnConflict.KeepTarget:   /* 대상 값 유지 — 원본 값은 버린다 */ break;
                        case ColumnConflict.PreferSource: row.Cells[targetColumnId] = sv; break;
                        // Example: target "A" and source "B" give "A / B". Both values are trimmed
                        // first.
                        case ColumnConflict.Combine:      row.Cells[targetColumnId] = tv + " / " + sv; break;
                    }
                }
                // The source key is removed from every non-empty row, and empty rows are handled
                // at the `continue` above. After the loop, no row still holds the removed column
                // id.
                row.Cells.Remove(sourceColumnId);
            }

            // The column definition is removed only after all cells have been moved, so no row is
            // left keyed to a column that is gone.
            sheet.Columns.RemoveAll(c => string.Equals(c.Id, sourceColumnId, StringComparison.Ordinal));
            sheet.UpdatedAt = DateTime.UtcNow;
            store.SaveSheet(sheet);

            Serilog.Log.Information("[SheetLifecycle] 컬럼 병합 {Source}({SourceId}) → {Target}({TargetId}) (이관 {Moved} · 충돌 {Conflicts} · 정책 {Policy})",
                Lanrera.Windows.ViewModels.LogPrivacy.ShapeTagged(source.Name), source.Id,
                Lanrera.Windows.ViewModels.LogPrivacy.ShapeTagged(target.Name), target.Id,
                moved, conflicts, RawValue(onConflict));
            // Names are read from the column objects captured before removal, so they are still
            // available after the column leaves the sheet.
            return new ColumnMergeResult(moved, conflicts, source.Name, target.Name);
        });
    }

    /// <summary>양쪽 다 값이 있는 셀을 어떻게 합칠지.</summary>
    public enum ColumnConflict
    {
        /// <summary>대상 값을 유지하고 원본 값은 버린다(기본).</summary>
        KeepTarget,
        /// <summary>원본 값으로 덮어쓴다.</summary>
        PreferSource,
        /// <summary>둘을 이어 적는다(대상 " / " 원본).</summary>
        Combine,
    }

    // ── 삭제(참조 0 확인) ─────────────────────────────────────

    /// <summary>참조가 1개 이상이면 걸린 노드 목록을 담은 <see cref="SheetLifecycleException.Referenced"/> 로 거부한다. 0건이면 지운다.</summary>
    public static async Task DeleteAsync(
        string sheetId,
        string workflowId,
        Func<CancellationToken, Task<IReadOnlyList<WorkflowDefinition>>> fetchAllWorkflows,
        Action<string, string> deleteSheet,
        CancellationToken ct = default)
    {
        var all = await fetchAllWorkflows(ct).ConfigureAwait(false);
        var hits = SheetIntegrityTool.ReferencingNodesInAll(all, sheetId);
        // If any node still references the sheet, the method throws and deleteSheet is never
        // called. An empty workflow list therefore allows the delete.
        if (hits.Count > 0) throw SheetLifecycleException.Referenced(hits);
        deleteSheet(workflowId, sheetId);
    }

    // ── 참조 재지정(병합 경로) ────────────────────────────────

    /// <summary>모든 워크플로우 스냅샷에서 바인딩을 표적 시트로 다시 가리키고, 바뀐 워크플로우만 저장한다.</summary>
    public static async Task<IReadOnlyList<SheetIntegrityTool.Hit>> RebindReferencesAsync(
        string oldSheetId,
        string newSheetId,
        Func<CancellationToken, Task<IReadOnlyList<WorkflowDefinition>>> fetchAllWorkflows,
        Func<WorkflowDefinition, CancellationToken, Task> persistWorkflow,
        CancellationToken ct = default)
    {
        var all = await fetchAllWorkflows(ct).ConfigureAwait(false);
        var hits = SheetIntegrityTool.ReferencingNodesInAll(all, oldSheetId);
        // With no references there is nothing to persist, and an empty list is returned instead of
        // null.
        if (hits.Count == 0) return Array.Empty<SheetIntegrityTool.Hit>();

        // Only workflows that have a hit are walked, and of those only workflows where
        // RebindSheetId reports a change are persisted.
        var touchedWorkflowIds = new HashSet<string>(hits.Select(h => h.WorkflowId), StringComparer.Ordinal);
        foreach (var wf in all.Where(w => touchedWorkflowIds.Contains(w.Id)))
        {
            var changed = false;
            foreach (var node in wf.Nodes)
                if (SheetIntegrityTool.RebindSheetId(node.Config, oldSheetId, newSheetId).Count > 0) changed = true;
            if (changed)
            {
                await persistWorkflow(wf, ct).ConfigureAwait(false);
                Serilog.Log.Information("[SheetLifecycle] 참조 이전 — 워크플로 {Wf} 의 노드 바인딩을 {Old} → {New} 로 재지정",
                    wf.Id, oldSheetId, newSheetId);
            }
        }
        // The hits found before rebinding are returned. They describe the old bindings, not
        // whether the persist succeeded.
        return hits;
    }

    // ── 내부 ──────────────────────────────────────────────────

    /// <summary>컬럼 정의를 같은 내용의 새 인스턴스로 복제한다. <paramref name="id"/> 는 대상 시트의 id 공간에 맞춰 넘긴다.</summary>
    private static DataSheetColumn CloneColumn(DataSheetColumn source, string id) => new()
    {
        Id = id,
        Name = source.Name,
        Type = source.Type,
        IsRequired = source.IsRequired,
        DefaultValue = source.DefaultValue,
        StatusOptions = source.StatusOptions == null ? null : new List<string>(source.StatusOptions),
        Width = source.Width,
    };

    /// <summary>같은 id 의 행이 이미 대상에 있을 때 "같은 행(재시도)"인지 판정한다 — 셀 내용이 전부 일치하면 같은 행이다.</summary>
    private static bool CellsEqual(Dictionary<string, string> a, Dictionary<string, string> b)
    {
        // Comparing counts first lets the key-by-key loop check only one direction while still
        // proving the two dictionaries are equal.
        if (a.Count != b.Count) return false;
        foreach (var (key, value) in a)
            if (!b.TryGetValue(key, out var other) || !string.Equals(value, other, StringComparison.Ordinal)) return false;
        return true;
    }

    /// <summary>
    /// Any value that is not listed, including the default, is logged as "keepTarget".
    /// </summary>
    private static string RawValue(ColumnConflict conflict) => conflict switch
    {
        ColumnConflict.PreferSource => "preferSource",
        ColumnConflict.Combine => "combine",
        _ => "keepTarget",
    };
}
