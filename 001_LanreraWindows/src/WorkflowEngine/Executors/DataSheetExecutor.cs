/*
 * Runs the data sheet workflow block. It reads or writes either a sheet in the injected sheet
 * store or a linked csv/xlsx file, publishes the values it read into the execution context, and
 * posts a summary card built from the context keys the read and write paths left behind.
 * ExecuteAsync clears the unresolved-sheet markers and then dispatches. A linked import path takes
 * precedence; otherwise the node role and the resolved mode pick between looping over rows, a
 * one-shot read, and a write. Writes first look for accumulated web or aggregate rows, which are
 * deduplicated and optionally filled by AI calls in bounded batches; failing that, they add one
 * row or update the row named by current_row_id. Static gates serialize sheet creation
 * process-wide and linked-file writes per full path, and store writes repeat their checks inside
 * MutateSheet to catch rows other runs added in between.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using Lanrera.Windows.AppStatus.Sensors;
using Lanrera.Windows.Insights;
using Lanrera.Windows.Utilities;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Views.Workflow.Model;
using Lanrera.Windows.Views.Workflow.SettingsPanels;
using Lanrera.Windows.WorkflowEngine.Config;
using Lanrera.Windows.WorkflowEngine.Core;
using Lanrera.Windows.WorkflowEngine.Store;
using Serilog;

namespace Lanrera.Windows.WorkflowEngine.Executors;

/// <summary>
/// Its only instance state is the two injected dependencies, set once in the constructor. All
/// cross-run coordination goes through the static gates declared below.
/// </summary>
public sealed class DataSheetExecutor : INodeExecutor
{
    // 한 번에 읽는 최대 행 수 (비읽기 콘솔 프리징 방지)
    private const int MaxReadRows = 1000;

    /// <summary>
    /// Holds the new row's id after an addRow, or the existing row's id when a duplicate is
    /// skipped. EmitDataSheetOutcome reports one row when this key is the only row signal in the
    /// context.
    /// </summary>
    public const string LastAddedRowIdKey = "last_added_row_id";
    // 지정된 시트 이름을 찾지 못해 읽기/쓰기가 기본(대상 미정) 시트로 넘어갔을 때 그 이름.
    public const string UnresolvedSheetRequestKey = "db_sheet_unresolved";
    // 이름을 찾지 못했을 때 사용자가 보고 고칠 수 있게 남기는 후보 쉼표 목록
    public const string UnresolvedSheetCandidatesKey = "db_sheet_candidates";

    // 시트 기본 이름 「새 데이터베이스」 — 지금 이름(WorkflowLocalizer "wf.datasheet.defaultSheetName") 외에
    // 예전 이름도 같은 시트로 인정한다.
    private const string LegacyDefaultSheetName = "새 데이터베이스";

    /// <summary>
    /// These are the last-resort AddRow sources. They are used only when there are no mappings and
    /// no row data, and auto-matching by column name produced no cell. Each value that is a string
    /// becomes a cell keyed by its context name, then goes through column normalization when the
    /// sheet has columns.
    /// </summary>
    private static readonly string[] ContextFallbackKeys =
    [
        "composed_subject", "composed_body", "composed_recipients",
        "web_content", "web_title", "web_url"
    ];
    // 시트 생성·재사용은 전역 직렬 — 같은 이름에 2개 만들지 않음
    private static readonly object ReuseOrCreateGate = new();

    // 연결 파일 쓰기는 경로 단위로 직렬화한다 — 다른 경로의 연결이 서로를 막지 않는다.
    private static readonly ConcurrentDictionary<string, System.Threading.SemaphoreSlim> LinkedFileGates =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Upper bound in seconds for each AI fill call. FillWebRowsBatchAsync lowers it to the
    /// remaining run budget minus SheetWriteReserveSeconds: with 30 s left the cap is min(35, 20) =
    /// 20 s, and with 8 s left it becomes 0.
    /// </summary>
    internal const double ColumnFillReserveSeconds = 35;
    /// <summary>
    /// Seconds of run budget held back for the store or file write that follows the fill calls.
    /// </summary>
    internal const double SheetWriteReserveSeconds = 10;
    /// <summary>
    /// Rows filled concurrently per batch; 10 rows are processed as batches of 4, 4 and 2.
    /// </summary>
    internal const int MaxRowFillParallelism = 4;
    /// <summary>
    /// Cap on AI row calls in one fill pass, checked before each batch and increased by the batch
    /// size afterwards. With full batches of 4, the eighth batch reaches 32, and each later batch
    /// is skipped as quota_reached.
    /// </summary>
    internal const int MaxColumnFillCalls = 32;

    /// <summary>
    /// Null means no store was injected. Store reads then return no rows, writes only set
    /// datasheet_write_pending, and sheet-name resolution skips every store lookup.
    /// </summary>
    private readonly IWorkflowDataSheetStore? _store;
    /// <summary>
    /// Null makes web-row filling report ai_unavailable for rows that need AI. It also sends
    /// linked-file AddRow down the template path instead of AI row generation.
    /// </summary>
    private readonly Lanrera.Windows.WorkflowEngine.Core.IWorkflowAiClient? _ai;

    public DataSheetExecutor(IWorkflowDataSheetStore? store = null, Lanrera.Windows.WorkflowEngine.Core.IWorkflowAiClient? ai = null)
    {
        _store = store;
        _ai = ai;
    }

    /// <summary>
    /// 데이터 시트 블록 실행 — 시트 저장소(<see cref="IWorkflowDataSheetStore"/>) 또는 연결 파일(csv/xlsx)을
    /// 읽거나 쓰고, 결과를 실행 패널 카드에 올린다.
    /// </summary>
    public async Task<NodeExecutionResult> ExecuteAsync(
        WorkflowNode node, WorkflowExecutionContext context, CancellationToken ct = default)
    {
        // 실행마다 시트 미해석 표식을 초기화 — 이전 실행의 값이 남으면 이번 결과로 잘못 보고된다
        context.Store(UnresolvedSheetRequestKey, string.Empty);
        context.Store(UnresolvedSheetCandidatesKey, string.Empty);
        // Opens an AI observation scope tagged with the node prompt (or the AI write prompt when
        // that is null) and the run id. The using declaration closes it when this method returns.
        using var _ = AiObservation.Use("sheet_extract", node.Config.AiPrompt ?? node.Config.DataSheetAiWritePrompt,
            null, null, context.RunId);
        var result = await DispatchAsync(node, context, ct).ConfigureAwait(false);
        // Runs after every dispatch that returns normally, so the card reflects whatever keys the
        // chosen path stored. An exception from dispatch propagates before any card is posted.
        EmitDataSheetOutcome(node, node.Config, context);
        return result;
    }

    /// <summary>
    /// Branches in a fixed order: linked file, Loop role, Binding role, then plain mode. Only read
    /// branches can return ForEachRow; every write, empty read or failed read returns
    /// ContinueResult.
    /// </summary>
    private async Task<NodeExecutionResult> DispatchAsync(
        WorkflowNode node, WorkflowExecutionContext context, CancellationToken ct)
    {
        var config = node.Config;
        // An unresolved role becomes the enum default, which the linked-file and plain branches
        // treat as "no role". That is what lets the per-row checkbox take effect there.
        var role = node.ResolvedDataSheetRole.GetValueOrDefault();

        // 연결 파일(csv/xlsx) 우선 — 시트(DB) 저장소와 별개 경로. 상류 쓰기 노드가 파일에 쓰고 하류가 읽는다.
        var linkedPath = config.DataSheetImportPath?.Trim();
        if (!string.IsNullOrEmpty(linkedPath))
        {
            // Templates are resolved first, so the path checked by
            // WorkflowPathSandbox.ValidateOrThrow is the one used afterwards. A throw from the
            // check fails the node before any file access.
            var path = WorkflowPathSandbox.ValidateOrThrow(context.ResolveTemplate(linkedPath), node.Id);
            // 루프 등록 역할은 링크드 파일도 읽기로 고정한다
            var linkedMode = role == DataSheetNodeRole.Loop ? DataSheetMode.Read : ResolveMode(node, config, context);
            if (linkedMode == DataSheetMode.Write)
            {
                // Serialized per file path inside ExecuteLinkedFileWriteAsync, then the node
                // continues without row iteration.
                await ExecuteLinkedFileWriteAsync(node, config, context, path, ct);
                return NodeExecutionResult.ContinueResult;
            }
            // A missing csv or xlsx file throws here. A csv that cannot be opened throws. An xlsx
            // that cannot be parsed only logs and yields zero rows, which continues on the next
            // line.
            var (readRows, readSheet) = ExecuteLinkedFileRead(node, config, context, path);
            if (readRows.Count == 0) return NodeExecutionResult.ContinueResult;
            // Loop role iterates any non-empty result, even a single row. The default role
            // iterates only with the checkbox on and at least two rows, so one matched row simply
            // continues.
            if (role == DataSheetNodeRole.Loop
                || (role == default(DataSheetNodeRole) && config.DataSheetForEachRow == true && readRows.Count > 1))
                return new NodeExecutionResult.ForEachRow(readRows, readSheet);
            return NodeExecutionResult.ContinueResult;
        }

        // 루프 등록 — 한 행씩 도는 블록. 모드는 읽기로 고정한다(저장값이 쓰기여도 동일).
        if (role == DataSheetNodeRole.Loop)
        {
            // The returned rows are already scope-filtered and capped at MaxReadRows.
            var (rows, sheet) = await ExecuteReadAsync(node, config, context);
            // A missing sheet (null) or a scope that matched nothing continues instead of starting
            // an empty iteration.
            if (rows.Count == 0 || sheet == null) return NodeExecutionResult.ContinueResult;
            return new NodeExecutionResult.ForEachRow(rows, sheet);
        }

        // 바인딩 — 모드대로 읽거나 쓰고, 행별 반복은 하지 않는다
        if (role == DataSheetNodeRole.Binding)
        {
            // Binding reads only to publish context values; the rows returned here are discarded.
            if (ResolveMode(node, config, context) == DataSheetMode.Read)
                await ExecuteReadAsync(node, config, context);
            else
                await ExecuteWriteAsync(node, config, context, ct);
            return NodeExecutionResult.ContinueResult;
        }

        var mode = ResolveMode(node, config, context);

        if (mode == DataSheetMode.Read)
        {
            // As in the linked-file default role, iteration needs the checkbox and more than one
            // row; a single row is consumed through the sheet_first_ and column context keys
            // instead.
            var (rows, sheet) = await ExecuteReadAsync(node, config, context);

            // forEach 플래그가 체크돼 있고 행이 여럿이면 ForEachRow 반환 (자동 트리거)
            if (rows.Count > 1 && config.DataSheetForEachRow == true && sheet != null)
                return new NodeExecutionResult.ForEachRow(rows, sheet);
        }
        else
        {
            await ExecuteWriteAsync(node, config, context, ct);
        }

        return NodeExecutionResult.ContinueResult;
    }

    /// <summary>시트/연결 파일 모드의 결과를 실행 패널 카드에 올린다(기록의 경로·행 수·동작).</summary>
    private static void EmitDataSheetOutcome(WorkflowNode node, WorkflowNodeConfig config, WorkflowExecutionContext context)
    {
        // Each field is appended only when its context key holds a usable value. If none does, the
        // early return below posts no card at all.
        var fields = new List<NodeOutcomeField>();

        // 표의 이름 — 시트 이름이 없으면 연결 파일 이름
        var sheetName = context.Retrieve("current_sheet_name") as string;
        // Falls back to the linked file's name when no sheet name is stored. The linked-file write
        // path stores db_write_path but never current_sheet_name.
        if (string.IsNullOrWhiteSpace(sheetName) && context.Retrieve("db_write_path") is string linkedWritePath
            && !string.IsNullOrWhiteSpace(linkedWritePath))
            sheetName = Path.GetFileName(linkedWritePath);
        if (!string.IsNullOrWhiteSpace(sheetName))
            fields.Add(new NodeOutcomeField("wf.outcome.data.sheet",
                new NodeOutcomeValue.Text(sheetName)));

        // 행 수 — 쓰기 결과, 읽은 행, 또는 추가된 한 행
        var rowCount = context.Retrieve("db_write_row_count") as int?
            ?? context.Retrieve("sheet_row_count") as int?
            ?? (context.Retrieve(LastAddedRowIdKey) is string ? (int?)1 : null);
        // The first stored count wins. A write count of 0 stops the ?? chain at 0, so no row field
        // appears even if a read count also exists. A string last_added_row_id alone counts as 1.
        if (rowCount is > 0)
            fields.Add(new NodeOutcomeField("wf.outcome.data.rowCount",
                new NodeOutcomeValue.Count(rowCount.Value)));

        // 작업 종류 — 행 추가(addRow)·필드 갱신(updateField)·AI 행(addRowAI)·웹/집계 적재(webRowsInsert) 등
        if (context.Retrieve("db_write_action") is string action && !string.IsNullOrWhiteSpace(action))
            fields.Add(new NodeOutcomeField("wf.outcome.file.operation",
                new NodeOutcomeValue.LocalizedKey("wf.outcome.data.op." + action)));

        // 기록 시 다른 앱에 열려 있는 것으로 보인 연결 파일
        if (context.Retrieve("db_write_target_locked") is true)
            fields.Add(new NodeOutcomeField("wf.outcome.data.warning",
                new NodeOutcomeValue.LocalizedKey("wf.datasheet.linkedFileLockedWarning")));

        // 지정한 시트 이름을 찾지 못했음을 알림 — 후보가 있으면 함께 붙여준다
        if (context.Retrieve(UnresolvedSheetRequestKey) is string unresolvedSheet
            && !string.IsNullOrWhiteSpace(unresolvedSheet))
        {
            // Candidates are stored only when ResolveSheetId had a non-empty candidate
            // description, which selects the longer message.
            var unresolvedCandidates = context.Retrieve(UnresolvedSheetCandidatesKey) as string;
            fields.Add(new NodeOutcomeField("wf.outcome.data.warning",
                new NodeOutcomeValue.Text(string.IsNullOrWhiteSpace(unresolvedCandidates)
                    ? WorkflowLocalizer.L("wf.datasheet.sheetNotFound", unresolvedSheet)
                    : WorkflowLocalizer.L("wf.datasheet.sheetNotFoundWithCandidates", unresolvedSheet, unresolvedCandidates))));
        }

        // 집계가 완료가 아닐 때만 상태와 진행(x/y)을 올린다
        var agg = context.AggregateSnapshot;
        // Status and progress are added only for an engaged aggregate whose result is not the
        // default. The target can be lowered by duplicate skips: 5 raw rows with 2 duplicates give
        // a target of 3.
        if (agg.Engaged && agg.Result != default)
        {
            fields.Add(new NodeOutcomeField("wf.outcome.node.status",
                new NodeOutcomeValue.LocalizedKey("wf.outcome.node.status." + NodeAggregate.OutcomeToken(agg.Result))));
            if (agg.Target > 0)
                fields.Add(new NodeOutcomeField("wf.outcome.node.progress",
                    new NodeOutcomeValue.Text($"{agg.Succeeded}/{agg.Target}")));
        }

        // 읽은 행 미리보기(키: 값) — 5행 이하만
        if (context.Retrieve("db_rows") is IReadOnlyList<Dictionary<string, string>> rows)
        {
            var previewable = rows.Count;
            // A sixth row removes the preview entirely rather than showing the first five. Keys
            // within each row line are sorted ordinally, so {b: 2, a: 1} is shown as "a: 1, b: 2".
            if (previewable > 0 && previewable <= 5)
            {
                var preview = string.Join("\n", rows.Take(5).Select(row =>
                    string.Join(", ", row.Select(kv => kv.Key + ": " + kv.Value).OrderBy(s => s, StringComparer.Ordinal))));
                if (!string.IsNullOrWhiteSpace(preview))
                    fields.Add(new NodeOutcomeField("wf.outcome.data.preview",
                        new NodeOutcomeValue.Markdown(preview)));
            }
        }

        // 바인딩 블록은 비교 컬럼명을 같이 올린다
        if (node.NodeType == WorkflowNodeType.ActionBindingDataSheet)
        {
            // The filter column doubles as the comparison column that binding nodes match on, so
            // it is echoed on their card.
            var boundColumn = config.DataSheetReadFilterColumn?.Trim();
            if (!string.IsNullOrEmpty(boundColumn))
                fields.Add(new NodeOutcomeField("wf.outcome.data.boundColumn",
                    new NodeOutcomeValue.Text(boundColumn)));
        }

        if (fields.Count == 0) return;
        context.EmitOutcome(node, NodeOutcomeKind.DataRows, fields);
    }

    // --- 모드 결정 ---

    private static DataSheetMode ResolveMode(WorkflowNode node, WorkflowNodeConfig config, WorkflowExecutionContext context)
    {
        var connections = context.Workflow.Connections;
        // Input index 1 and output index 1 are the second ports. Whether either is wired is the
        // only graph information passed on.
        bool hasInput1  = connections.Any(c => c.ToNodeId  == node.Id && c.ToInputIndex  == 1);
        bool hasOutput1 = connections.Any(c => c.FromNodeId == node.Id && c.FromOutputIndex == 1);

        // DataSheetManager.ResolveMode combines the saved mode, the two wiring flags and the saved
        // action into the effective read or write mode.
        return DataSheetManager.ResolveMode(config.DataSheetMode, hasInput1, hasOutput1, config.DataSheetAction);
    }

    // --- 읽기 ---

    private async Task<(List<DataSheetRow> rows, WorkflowDataSheet? sheet)> ExecuteReadAsync(
        WorkflowNode node, WorkflowNodeConfig config, WorkflowExecutionContext context)
    {
        // requireExisting is false, so an unresolved id or name falls through to default
        // resolution and marks the context, instead of throwing as writes do.
        var sheetId = ResolveSheetId(node, config, context, requireExisting: false);
        // Stays null without a store, which leads to the zero-row return below.
        var sheet = _store?.LoadSheet(context.Workflow.Id, sheetId);

        if (sheet == null)
        {
            Log.Warning("[DataSheetExecutor] {Node} 시트를 찾을 수 없음({Why}): {SheetId} workflow={WorkflowId} — 읽기 0행 (run {Run})",
                WorkflowRunTrace.NodeLabel(node), _store == null ? "store 미주입" : "시트 없음",
                SheetIdForLog(sheetId), context.Workflow.Id, WorkflowRunTrace.RunShort(context.RunId));
            // 원문이 드러나는 로그는 상세 프로파일 전용
            if (AiObservation.DetailOn && !Guid.TryParse(sheetId, out _))
                Log.Debug("[DataSheetExecutor] {Node} 시트 미해석 원문 '{Requested}' (run {Run})",
                    WorkflowRunTrace.NodeLabelDetail(node), WorkflowRunTrace.Clip(sheetId, 80), WorkflowRunTrace.RunShort(context.RunId));
            // An empty list with a null sheet is how callers recognize a failed read; no sheet_
            // keys are stored in that case.
            return ([], null);
        }

        // Stored before filtering, so the card and later nodes see the sheet even when the scope
        // matches no rows.
        context.Store("current_sheet_id",     sheet.Id);
        context.Store("current_sheet_name",   sheet.Name);
        context.Store("sheet_column_count",   sheet.Columns.Count);

        // 비교/정렬/개수/최근 범위는 행 상한(1000행) 적용 전에 해석한다
        var read = SheetReadTool.Apply(
            sheet,
            DataSheetReadScopeTool.Scope(
                config.DataSheetReadScope,
                config.DataSheetReadFilterColumn,
                config.DataSheetReadFilterValue,
                config.DataSheetReadLatestCount,
                context.ResolveTemplate),
            MaxReadRows);
        var rows = read.Rows;

        // MatchedCount is the row count after scope filtering but before the cap, e.g. 1500
        // matched → 1000 returned.
        if (read.Truncated)
            Log.Warning("[DataSheetExecutor] 행 수 제한 적용: {N}행 → {Max}행", read.MatchedCount, MaxReadRows);

        Log.Debug(
            "[DataSheetExecutor] {Node} 읽기 시트 {SheetId}「{Name}」 전체 {All}행 · 컬럼 {ColCount}개 [{Cols}] · 범위={Scope} 필터={FilterCol}~{FilterVal} 최근N={Latest} → 일치 {Matched}행 · 반환 {Rows}행 (run {Run})",
            WorkflowRunTrace.NodeLabelDetail(node), sheet.Id, sheet.Name, sheet.Rows.Count,
            sheet.Columns.Count, ColumnsForLog(sheet.Columns.Select(c => c.Name), debugLine: true),
            config.DataSheetReadScope?.ToString() ?? "All",
            ColumnForLog(config.DataSheetReadFilterColumn, debugLine: true),
            AiObservation.Peek(config.DataSheetReadFilterValue != null ? context.ResolveTemplate(config.DataSheetReadFilterValue) : string.Empty, 80),
            config.DataSheetReadLatestCount?.ToString() ?? "-",
            read.MatchedCount, rows.Count, WorkflowRunTrace.RunShort(context.RunId));

        // 컨텍스트 변수 — 컬럼별 값 목록은 ", "로 이어 붙인다
        context.Store("sheet_row_count", rows.Count);
        // For each column this publishes the joined values, the raw value list, a count, and the
        // bare column name. A column whose name equals another context key therefore replaces that
        // key's value.
        foreach (var agg in SheetColumnAggregateTool.AggregateColumns(sheet.Columns, rows, ", "))
        {
            context.Store("sheet_" + agg.ColumnName, agg.Joined);
            context.Store("sheet_" + agg.ColumnName + "_list", (IReadOnlyList<string>)agg.Values);
            context.Store("sheet_" + agg.ColumnName + "_count", agg.Count);
            context.Store(agg.ColumnName, agg.Joined);
        }
        // Values from the first returned row only, stored under both the sheet_first_ and the
        // shorter first_ prefix.
        foreach (var (columnName, value) in SheetColumnAggregateTool.FirstRowValues(sheet.Columns, rows))
        {
            context.Store("sheet_first_" + columnName, value);
            context.Store("first_" + columnName, value);
        }

        // Lists every column of the sheet, including columns that held no value in the returned
        // rows.
        context.Store("sheet_columns", string.Join(", ", sheet.Columns.Select(c => c.Name)));

        return (rows, sheet);
    }

    // --- 쓰기 ---

    private async Task ExecuteWriteAsync(
        WorkflowNode node, WorkflowNodeConfig config, WorkflowExecutionContext context,
        CancellationToken ct = default)
    {
        // Without a store the write is only flagged as pending and the node succeeds; nothing is
        // thrown.
        if (_store == null)
        {
            Log.Warning("[DataSheetExecutor] {Node} 시트 저장소 미주입 — 쓰기 안 함(datasheet_write_pending 만 적재) sheetId={SheetId} (run {Run})",
                WorkflowRunTrace.NodeLabel(node), SheetIdForLog(config.DataSheetId), WorkflowRunTrace.RunShort(context.RunId));
            context.Store("datasheet_write_pending", true);
            return;
        }

        WorkflowDataSheet sheet;

        // 시트 생성 모드
        if (config.DataSheetCreateNewSheet == true)
        {
            var requestedSheetId = config.DataSheetId;
            // A saved id that still loads is reused as is, without comparing its name or columns,
            // so a rerun of a create block keeps writing into the same sheet.
            var reusedById = requestedSheetId is null ? null : _store.LoadSheet(context.Workflow.Id, requestedSheetId);
            if (reusedById != null)
            {
                sheet = reusedById;
            }
            else
            {
                // 동명 시트가 여럿이면 만들지 않고 실패한다
                var requestedName = config.DataSheetNewSheetName ?? config.DataSheetName;
                // When no name is configured, the localized default name is used and
                // hasExplicitName is false. FindReusableSheet then also accepts the other
                // localized and legacy default names.
                var newName = requestedName ?? WorkflowLocalizer.L("wf.datasheet.defaultSheetName");
                var cols = config.DataSheetNewSheetColumns ?? config.DataSheetColumns ?? [];
                SheetCreateOutcome? created = null;
                WorkflowDataSheet? reused;
                SheetIdResolveTool.NameMatch? ambiguous;
                // Lookup and creation share one process-wide lock, so two runs requesting the same
                // new name cannot both miss and both create. Creation is skipped when a reusable
                // sheet or an ambiguous match was found.
                lock (ReuseOrCreateGate)
                {
                    reused = FindReusableSheet(context.Workflow.Id, newName, requestedName != null,
                        cols, out ambiguous);
                    if (reused == null && ambiguous == null)
                        created = _store.CreateSheetThroughGate(context.Workflow.Id, newName, cols, false);
                }
                if (reused != null)
                {
                    sheet = reused;
                    Log.Debug("[DataSheetExecutor] {Node} 동명 기존 시트 재사용(표류 방지): {Name} ({SheetId}) (run {Run})",
                        WorkflowRunTrace.NodeLabelDetail(node), sheet.Name, sheet.Id, WorkflowRunTrace.RunShort(context.RunId));
                }
                else
                {
                    // Several sheets matching the requested name stop the write with a
                    // configuration error listing up to 20 candidates, instead of picking one
                    // arbitrarily.
                    if (ambiguous != null)
                    {
                        var candidates = SheetIdResolveTool.DescribeCandidates(ambiguous.Candidates, 20);
                        Log.Warning("[DataSheetExecutor][#2556] {Node} 동명 시트 {Count}건({Kind}) — 재사용도 생성도 하지 않고 실패 후보 {Candidates} (run {Run})",
                            WorkflowRunTrace.NodeLabel(node), ambiguous.Candidates.Count, ambiguous.Kind,
                            ColumnsForLog(ambiguous.Candidates), WorkflowRunTrace.RunShort(context.RunId));
                        if (AiObservation.DetailOn)
                            Log.Debug("[DataSheetExecutor][#2556] 동명 시트 후보 원문 — 요청 '{Requested}' 후보: {Candidates}",
                                WorkflowRunTrace.Clip(newName, 80), candidates);
                        context.Store("db_ambiguous_sheet_name", candidates);
                        WorkflowSensor.ExecutionFailed("DataSheetExecutor", "write_sheet_ambiguous", null,
                            new Dictionary<string, string>
                            {
                                ["kind"] = ambiguous.Kind.ToString(),
                                ["candidates"] = ambiguous.Candidates.Count.ToString()
                            });
                        throw WorkflowExecutionException.InvalidConfiguration(node.Id,
                            WorkflowLocalizer.L("wf.datasheet.sheetNameAmbiguous", newName, candidates));
                    }
                    // created is non-null here: it stays null only when reused or ambiguous is
                    // set, and both of those cases were handled above.
                    sheet = created!.Sheet;
                    Log.Information("[DataSheetExecutor] {Node} 새 시트 만듦「{Name}」({SheetId}) 컬럼 {Count}개 [{Cols}] (run {Run})",
                        WorkflowRunTrace.NodeLabel(node), LogPrivacy.ShapeTagged(sheet.Name), sheet.Id, sheet.Columns.Count,
                        ColumnsForLog(sheet.Columns.Select(c => c.Name)),
                        WorkflowRunTrace.RunShort(context.RunId));
                    // Columns the store refused (the log calls them reserved words) are dropped
                    // from the new sheet. Their names stay visible in db_rejected_columns.
                    if (created.RejectedColumns.Count > 0)
                    {
                        // 로그로만 남기고 실행은 이어간다
                        Log.Warning("[DataSheetExecutor][#2038] {Node} 예약어 컬럼 탈락 [{Cols}] — 시트 {SheetId} (run {Run})",
                            WorkflowRunTrace.NodeLabel(node), string.Join(", ", created.RejectedColumns), sheet.Id,
                            WorkflowRunTrace.RunShort(context.RunId));
                        context.Store("db_rejected_columns", string.Join(", ", created.RejectedColumns));
                    }
                }
            }
            context.Store("current_sheet_id", sheet.Id);
            context.Store("current_sheet_name", sheet.Name);

            // 기록할 데이터가 없으면 빈 시트만 만들고 종료
            var hasWriteConfig = config.DataSheetWriteMode != null
                || config.DataSheetFieldMappings != null
                || config.DataSheetRowData != null;
            // This return happens before the web-row path, so a create block without write
            // settings ignores accumulated web or aggregate rows too.
            if (!hasWriteConfig)
            {
                Log.Debug("[DataSheetExecutor] {Node} 쓰기 설정 없음 — 시트 생성/확인만 하고 끝 (run {Run})",
                    WorkflowRunTrace.NodeLabelDetail(node), WorkflowRunTrace.RunShort(context.RunId));
                return;
            }
        }
        else
        {
            // requireExisting true makes any unresolved id or name throw, so a write never lands
            // in a default-resolved sheet.
            var sheetId = ResolveSheetId(node, config, context, requireExisting: true);
            sheet = _store.LoadSheet(context.Workflow.Id, sheetId)
                ?? throw WorkflowExecutionException.InvalidConfiguration(node.Id,
                    WorkflowLocalizer.L("wf.datasheet.sheetNotFound", sheetId));
        }

        // 웹/집계 누적 행이 있으면 그 행들을 시트에 추가만 한다
        var autoRows = AutoInsertRows(context);
        // Accumulated rows take priority over the configured write mode; when they exist, AddRow
        // and UpdateField below never run.
        if (autoRows != null)
        {
            var rawRows = autoRows.Rows;
            // The aggregate target starts at the raw row count and is lowered once per duplicate.
            // The progress denominator therefore counts only rows meant to be written.
            context.AggregateBegin(rawRows.Count);
            var specs = BuildSpecs(sheet.Columns, config.DataSheetFieldMappings);
            // Used only for the summary log line below.
            var designated = specs.Where(s => !string.IsNullOrWhiteSpace(s.Instruction)).ToList();

            // 기존 행과 겹치는 행은 일괄 가공 호출 전에 먼저 걸러낸다. 같은 URL에 본문이 여럿인 행은
            // 휘발성(날짜) 컬럼을 뺀 모든 셀로, 나머지는 URL 키 컬럼으로 중복을 판정한다.
            var urlKeyColumnId = SheetColumnResolverTool.UrlKeyColumnId(sheet.Columns);
            // Groups distinct bodies by URL and ignores rows without a URL. A URL carrying two
            // different bodies, such as two text blocks cut from one page, becomes multi-block.
            var bodiesByUrl = new Dictionary<string, HashSet<string>>();
            foreach (var raw in rawRows)
            {
                var url = RawUrl(raw);
                if (url.Length == 0) continue;
                if (!bodiesByUrl.TryGetValue(url, out var bodies))
                    bodiesByUrl[url] = bodies = new HashSet<string>();
                bodies.Add(RawBody(raw));
            }
            var multiBlockUrls = bodiesByUrl
                .Where(kv => kv.Value.Count > 1)
                .Select(kv => kv.Key).ToHashSet();

            // Date columns are left out of full-cell comparison. Otherwise a per-run timestamp
            // would make every re-collected row look new.
            var volatileColumnIds = sheet.Columns
                .Where(c => c.Type == DataSheetColumnType.Date)
                .Select(c => c.Id)
                .ToHashSet();
            // seen starts as the stored rows and grows with each accepted row, so identical rows
            // within one batch keep only the first.
            var seen = sheet.Rows.Select(r => r.Cells).ToList();
            var pending = new List<Dictionary<string, string>>();
            var duplicates = 0;
            foreach (var raw in rawRows)
            {
                // For web_results, Plan's deterministic cells (no AI call) are what get compared,
                // so AI-filled columns never take part in duplicate detection.
                var planned = autoRows.NeedsMapping
                    ? SheetColumnFillTool.Plan(specs, raw).Item1
                    : MapByColumnName(sheet, raw);
                // Multi-block URLs compare all non-date cells; other rows compare the URL key
                // column.
                var isDuplicate = multiBlockUrls.Contains(RawUrl(raw))
                    ? DedupeTool.IsDuplicate(planned, seen, volatileColumnIds)
                    : DedupeTool.IsDuplicate(planned, seen, urlKeyColumnId);
                if (isDuplicate)
                {
                    duplicates++;
                    // Math.Max keeps the target at zero or above.
                    context.Aggregate((ref NodeAggregate a) => a.Target = Math.Max(0, a.Target - 1));
                }
                else
                {
                    pending.Add(raw);
                    seen.Add(planned);
                }
            }

            // A fixed reference for the mapping lambdas, independent of the later reassignment of
            // sheet.
            var mappingSheet = sheet;
            // Only non-duplicate rows reach the AI fill, so duplicates cost no calls. The result
            // keeps pending's order, so mapped[i] corresponds to pending[i].
            var mapped = autoRows.NeedsMapping
                ? await FillWebRowsBatchAsync(pending, specs, config, context, ct)
                : pending.Select(r => MapByColumnName(mappingSheet, r)).ToList();

            var insertCount = 0;
            var skippedEmpty = 0;
            var lateDuplicate = 0;
            // Ids present when this run read the sheet. Any other id seen inside MutateSheet was
            // added by someone else afterwards.
            var knownRowIds = sheet.Rows.Select(r => r.Id).ToHashSet(StringComparer.Ordinal);
            // The callback runs against the stored sheet as it is now, and the updated sheet is
            // returned; null means the sheet has been removed.
            var fresh = _store.MutateSheet(context.Workflow.Id, sheet.Id, f =>
            {
                // 읽은 뒤 다른 실행이 먼저 넣은 행과 겹치면 뺀다
                var lateRows = f.Rows.Where(r => !knownRowIds.Contains(r.Id)).Select(r => r.Cells).ToList();
                for (var i = 0; i < mapped.Count; i++)
                {
                    var row = mapped[i];
                    // Skips rows with no non-empty value, e.g. a row whose AI fill failed and that
                    // had no deterministic cells.
                    if (!row.Values.Any(v => !string.IsNullOrEmpty(v)))
                    {
                        skippedEmpty++;
                        continue;
                    }
                    // The late check runs only when rows appeared since the read. It re-plans from
                    // the raw row so that the comparison uses the same deterministic cells as the
                    // first pass.
                    if (lateRows.Count > 0 && i < pending.Count)
                    {
                        var raw = pending[i];
                        var planned = autoRows.NeedsMapping
                            ? SheetColumnFillTool.Plan(specs, raw).Item1
                            : MapByColumnName(mappingSheet, raw);
                        var isLateDuplicate = multiBlockUrls.Contains(RawUrl(raw))
                            ? DedupeTool.IsDuplicate(planned, lateRows, volatileColumnIds)
                            : DedupeTool.IsDuplicate(planned, lateRows, urlKeyColumnId);
                        if (isLateDuplicate)
                        {
                            lateDuplicate++;
                            context.Aggregate((ref NodeAggregate a) => a.Target = Math.Max(0, a.Target - 1));
                            continue;
                        }
                    }
                    f.AddRow(new DataSheetRow { Cells = row, WorkflowRunId = context.RunId });
                    insertCount++;
                    // Inserted rows count as both attempted and succeeded; skipped empties are not
                    // counted at all.
                    context.Aggregate((ref NodeAggregate a) => { a.Attempted++; a.Succeeded++; });
                }
            });
            // Nothing was written, so this is recorded as one failed item with reason sheet_gone
            // before throwing.
            if (fresh == null)
            {
                Log.Warning("[DataSheetExecutor] {Node} 기록 직전 시트가 사라짐 — 쓰지 않고 실패 reason=sheet_gone sheetId={SheetId} 대기 {N}행 (run {Run})",
                    WorkflowRunTrace.NodeLabel(node), sheet.Id, mapped.Count, WorkflowRunTrace.RunShort(context.RunId));
                RecordWriteFailure(context, "sheet_gone");
                throw WorkflowExecutionException.InvalidConfiguration(node.Id,
                    WorkflowLocalizer.L("wf.datasheet.sheetNotFound", sheet.Id));
            }
            sheet = fresh;
            // Late duplicates join the earlier count so the log reports one duplicate total.
            duplicates += lateDuplicate;
            if (lateDuplicate > 0)
                Log.Information("[DataSheetExecutor] {Node} 기록 직전 합치기 — 다른 실행이 먼저 넣은 행 {N}건 뺌 시트 {SheetId} (run {Run})",
                    WorkflowRunTrace.NodeLabel(node), lateDuplicate, sheet.Id, WorkflowRunTrace.RunShort(context.RunId));
            context.Store("db_write_action", "webRowsInsert");
            // The sheet's column count, or, for a sheet without columns, the key count of the
            // first mapped row (0 when nothing was mapped).
            context.Store("db_write_field_count", sheet.Columns.Count != 0 ? sheet.Columns.Count : mapped.FirstOrDefault()?.Count ?? 0);
            // Counts rows actually added, excluding duplicates and empty rows.
            context.Store("db_write_row_count", insertCount);
            if (duplicates > 0) Log.Debug("[DataSheetExecutor] 웹/집계 결과 중복 행 {N}건 스킵", duplicates);
            Log.Information("[DataSheetExecutor] {Node} 웹/집계 행 적재 — 시트 {SheetId}「{Name}」 상류 {Up}행({Src}) → 기록 {Ins} · 중복 {Dup} · 공란 {Empty} · 지시 컬럼 [{Designated}] · URL키={UrlKey} · 다중블록URL {Multi}개 (run {Run})",
                WorkflowRunTrace.NodeLabel(node), sheet.Id, LogPrivacy.ShapeTagged(sheet.Name), rawRows.Count, autoRows.Source,
                insertCount, duplicates, skippedEmpty,
                ColumnsForLog(designated.Select(s => s.Name)), urlKeyColumnId == null ? "없음(전체-셀 판정)"
                : ColumnForLog(sheet.Columns.FirstOrDefault(c => c.Id == urlKeyColumnId)?.Name ?? urlKeyColumnId),
                multiBlockUrls.Count, WorkflowRunTrace.RunShort(context.RunId));
            // Publishes the aggregate only after the write has committed.
            WorkflowOrchestrator.PublishAggregate(context, "DataSheetExecutor", "sheet_write");
            return;
        }
        else if (UpstreamRowSinkPresent(context))
        {
            // 웹/집계가 돌았는데 0행이면 빈 행을 기록하지 않는다(정크 방지)
            context.Store("db_write_action", "webRowsInsertSkippedEmpty");
            // Reached when a web or aggregate key exists but holds zero rows. Falling through
            // would write a row made only of context leftovers.
            Log.Debug("[DataSheetExecutor] {Node} 상류 웹/집계 0행 → 시트 {SheetId} 기록 생략(정크 방지) (run {Run})",
                WorkflowRunTrace.NodeLabelDetail(node), sheet.Id, WorkflowRunTrace.RunShort(context.RunId));
            return;
        }

        // An unset mode becomes the enum default. A value handled by neither case below writes
        // nothing and stores no action.
        var writeMode = config.DataSheetWriteMode.GetValueOrDefault();

        switch (writeMode)
        {
            case DataSheetWriteMode.AddRow:
            {
                // 매핑 키·행 데이터 키를 아는 컬럼 ID로 풀어 셀을 만든다
                var cells = AssembleCells(sheet, config, context, skipEmptyTemplate: false, opLabel: "addRow");
                // Empty cells can come from mappings or row data that resolved to no known column.
                // Auto-matching below runs only when neither is configured.
                if (cells.Count == 0)
                {
                    // 매핑도 행 데이터도 없으면 컬럼 이름으로 컨텍스트를 결정론적으로 매칭한다
                    if (config.DataSheetFieldMappings is not { Count: > 0 } &&
                        config.DataSheetRowData   is not { Count: > 0 })
                    {
                        // Matches each column name against resolvable context templates; only
                        // columns that resolved get a cell.
                        cells = new Dictionary<string, string>(
                            DataSheetManager.AutoMatchCells(sheet.Columns, context.ResolveTemplate));
                        Log.Debug("[DataSheetExecutor] {Node} 매핑 없음 → 컬럼명 자동 매칭: {N}/{Total}컬럼 매칭됨 [{Matched}] (run {Run})",
                            WorkflowRunTrace.NodeLabelDetail(node), cells.Count, sheet.Columns.Count,
                            ColumnsForLog(sheet.Columns.Where(c => cells.ContainsKey(c.Id)).Select(c => c.Name), debugLine: true),
                            WorkflowRunTrace.RunShort(context.RunId));

                        if (cells.Count == 0)
                        {
                            var contextFallback = new Dictionary<string, string>(StringComparer.Ordinal);
                            foreach (var key in ContextFallbackKeys)
                                if (context.Retrieve(key) is string s) contextFallback[key] = s;
                            if (sheet.Columns.Count > 0)
                            {
                                // 컬럼에 매칭되지 않는 컨텍스트 토큰은 버린다
                                var normalized = SheetColumnResolverTool.NormalizeCellKeys(contextFallback, sheet.Columns);
                                // Drops keys NormalizeCellKeys could not tie to a column, so a
                                // fallback such as web_url is written only if the sheet has a
                                // matching column.
                                var unknown = new HashSet<string>(normalized.Unknown, StringComparer.Ordinal);
                                cells = normalized.Cells.Where(kv => !unknown.Contains(kv.Key))
                                    .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal);
                                if (unknown.Count > 0)
                                    Log.Warning("[DataSheetExecutor][#2047] 컬럼 미매칭 컨텍스트 토큰 폐기: {Keys} (sheetId={SheetId})",
                                        ColumnsForLog(unknown.OrderBy(k => k, StringComparer.Ordinal)), sheet.Id);
                            }
                            else
                            {
                                // With no columns at all, the raw context key names become the
                                // cell keys.
                                cells = contextFallback;
                            }
                        }
                    }
                }

                // First duplicate check, against the sheet as loaded. On a hit, the matching row's
                // id is stored as last_added_row_id so later steps can still address the row.
                if (DataSheetManager.IsDuplicateRow(cells, sheet.Rows.Select(r => r.Cells), null))
                {
                    var existing = DataSheetManager.MatchExistingRowId(cells,
                        sheet.Rows.Select(r => (r.Id, (IReadOnlyDictionary<string, string>)r.Cells)));
                    if (!string.IsNullOrEmpty(existing))
                        context.Store(LastAddedRowIdKey, existing);
                    context.Store("db_write_action", "addRow_skipped_duplicate");
                    Log.Debug("[DataSheetExecutor] {Node} 중복 행 추가 스킵 ({N}개 필드) — 기존 행 {RowId} 시트 {SheetId} (run {Run})",
                        WorkflowRunTrace.NodeLabelDetail(node), cells.Count, existing ?? "-", sheet.Id,
                        WorkflowRunTrace.RunShort(context.RunId));
                }
                else if (!cells.Values.Any(v => !string.IsNullOrEmpty(v)))
                {
                    // 전부 공란인 행은 남기지 않는다
                    context.Store("db_write_action", "addRow_skipped_empty");
                    Log.Warning("[DataSheetExecutor][#2047] 기록할 값이 하나도 없어 행 추가를 건너뜀 (sheetId={SheetId})", sheet.Id);
                }
                else
                {
                    // The id reported after a successful add is read from this object.
                    var newRow = new DataSheetRow { Cells = cells, WorkflowRunId = context.RunId };
                    string? lateExistingId = null;
                    bool lateDuplicate = false;
                    var addedRow = _store.MutateSheet(context.Workflow.Id, sheet.Id, f =>
                    {
                        // Repeats the duplicate check on the current stored rows, because another
                        // run may have added the same content since the load above.
                        if (DataSheetManager.IsDuplicateRow(newRow.Cells, f.Rows.Select(r => r.Cells), null))
                        {
                            lateDuplicate = true;
                            lateExistingId = DataSheetManager.MatchExistingRowId(newRow.Cells,
                                f.Rows.Select(r => (r.Id, (IReadOnlyDictionary<string, string>)r.Cells)));
                            return;
                        }
                        f.AddRow(newRow);
                    });
                    // A null result means the sheet was removed between load and write; this
                    // counts as a failed write with reason sheet_gone.
                    if (addedRow == null)
                    {
                        Log.Warning("[DataSheetExecutor] {Node} 기록 직전 시트가 사라짐 — 쓰지 않고 실패 reason=sheet_gone sheetId={SheetId} (run {Run})",
                            WorkflowRunTrace.NodeLabel(node), sheet.Id, WorkflowRunTrace.RunShort(context.RunId));
                        RecordWriteFailure(context, "sheet_gone");
                        throw WorkflowExecutionException.InvalidConfiguration(node.Id,
                            WorkflowLocalizer.L("wf.datasheet.sheetNotFound", sheet.Id));
                    }
                    sheet = addedRow;
                    if (lateDuplicate)
                    {
                        // 위의 판정과 이 저장 사이에 다른 실행이 같은 내용을 넣었다
                        if (!string.IsNullOrEmpty(lateExistingId))
                            context.Store(LastAddedRowIdKey, lateExistingId);
                        context.Store("db_write_action", "addRow_skipped_duplicate");
                        Log.Debug("[DataSheetExecutor] {Node} 중복 행 추가 스킵(저장 직전 합치기) — 기존 행 {RowId} 시트 {SheetId} (run {Run})",
                            WorkflowRunTrace.NodeLabelDetail(node), lateExistingId ?? "-", sheet.Id,
                            WorkflowRunTrace.RunShort(context.RunId));
                    }
                    else
                    {
                    context.Store(LastAddedRowIdKey, newRow.Id);
                    context.Store("db_write_action", "addRow");
                    context.Store("db_write_field_count", cells.Count);
                    // 어느 컬럼에 어떤 출처로 값이 들어갔는지 로그로 추적한다
                    Log.Information("[DataSheetExecutor] {Node} 행 추가 {RowId} → 시트 {SheetId}「{Name}」 필드 {Count}개 [{Cols}] 입력출처={Src} (시트 {Total}행) (run {Run})",
                        WorkflowRunTrace.NodeLabel(node), newRow.Id, sheet.Id, LogPrivacy.ShapeTagged(sheet.Name),
                        cells.Count,
                        ColumnsForLog(sheet.Columns.Where(c => cells.ContainsKey(c.Id)).Select(c => c.Name)),
                        config.DataSheetFieldMappings is { Count: > 0 } ? "필드 매핑"
                        : config.DataSheetRowData is { Count: > 0 } ? "rowData" : "자동 매칭/컨텍스트",
                        sheet.Rows.Count, WorkflowRunTrace.RunShort(context.RunId));
                    }
                }
                break;
            }

            case DataSheetWriteMode.UpdateField:
            {
                // The target row comes only from current_row_id in the context; an empty string
                // fails the same way as a missing key.
                if (context.Retrieve("current_row_id") is not string rowId || rowId.Length == 0)
                    throw WorkflowExecutionException.InvalidConfiguration(node.Id,
                        "업데이트할 행 ID(current_row_id)가 없음");

                // Checked against the loaded sheet first, so a stale id fails before any templates
                // are resolved.
                if (!sheet.Rows.Any(r => r.Id == rowId))
                {
                    Log.Warning("[DataSheetExecutor] 필드 업데이트 실패(대상 행 없음): rowId={RowId}, sheetId={SheetId}", rowId, sheet.Id);
                    RecordWriteFailure(context, "row_not_found");
                    throw WorkflowExecutionException.InvalidConfiguration(node.Id,
                        $"갱신할 행을 찾을 수 없음: {rowId}");
                }

                // skipEmptyTemplate true drops blank templates, leaving those cells with their
                // current values rather than clearing them.
                var cells = AssembleCells(sheet, config, context, skipEmptyTemplate: true, opLabel: "updateField");
                var rowGone = false;
                var updatedRow = _store.MutateSheet(context.Workflow.Id, sheet.Id, f =>
                {
                    // Checked again inside the store mutation in case the row was deleted after
                    // the load.
                    if (f.Rows.All(r => r.Id != rowId))
                    {
                        rowGone = true;
                        return;
                    }
                    // Only the assembled columns change; other cells of the row keep their values.
                    foreach (var (col, val) in cells)
                        f.UpdateCell(rowId, col, val);
                });
                // Either the sheet or the row disappeared; both report row_not_found.
                if (updatedRow == null || rowGone)
                {
                    Log.Warning("[DataSheetExecutor] 필드 업데이트 실패(기록 직전 대상 사라짐): rowId={RowId}, sheetId={SheetId} sheetGone={SheetGone}",
                        rowId, sheet.Id, updatedRow == null);
                    RecordWriteFailure(context, "row_not_found");
                    throw WorkflowExecutionException.InvalidConfiguration(node.Id,
                        $"갱신할 행을 찾을 수 없음: {rowId}");
                }
                sheet = updatedRow;

                context.Store("db_write_action", "updateField");
                context.Store("db_write_field_count", cells.Count);
                context.Store("last_updated_row_id", rowId);
                Log.Information("[DataSheetExecutor] {Node} 필드 수정 행 {RowId} 시트 {SheetId} 필드 {Count}개 [{Cols}] (run {Run})",
                    WorkflowRunTrace.NodeLabel(node), rowId, sheet.Id, cells.Count,
                    ColumnsForLog(sheet.Columns.Where(c => cells.ContainsKey(c.Id)).Select(c => c.Name)),
                    WorkflowRunTrace.RunShort(context.RunId));
                break;
            }
        }
    }
    // --- 웹/집계 결과 내장 기록 ---

    /// <summary>
    /// 시트 기록이 내장 기록할 누적 행. <c>web_results</c>(컬럼 가공 필요), <c>web_rows</c>,
    /// <c>mail_agg_rows</c> 순으로 처음 비어 있지 않은 것을 쓴다.
    /// </summary>
    private static AutoRows? AutoInsertRows(WorkflowExecutionContext context)
    {
        // Only web_results needs per-column mapping. A present but empty list falls through, so an
        // empty web_results next to two web_rows uses web_rows.
        if (context.Retrieve("web_results") is IReadOnlyList<Dictionary<string, string>> results && results.Count > 0) return new(results, true, "web_results");
        if (context.Retrieve("web_rows") is IReadOnlyList<Dictionary<string, string>> web && web.Count > 0)
            return new(web, false, "web_rows");
        if (context.Retrieve("mail_agg_rows") is IReadOnlyList<Dictionary<string, string>> agg && agg.Count > 0)
            return new(agg, false, "mail_agg_rows");
        return null;
    }

    /// <summary>상류에 행 기록 계열 웹/집계 단계가 있었는지 — 그 결과가 0행일 때 빈 기록을 막는 데 쓴다.</summary>
    private static bool UpstreamRowSinkPresent(WorkflowExecutionContext context) =>
        context.Retrieve("web_results") != null || context.Retrieve("web_rows") != null
        || context.Retrieve("mail_agg_rows") != null;

    /// <summary>원본 행의 URL (페이로드 키별 표기 차이 흡수).</summary>
    private static string RawUrl(Dictionary<string, string> raw) =>
        raw.GetValueOrDefault("url") ?? raw.GetValueOrDefault("URL") ?? raw.GetValueOrDefault("링크") ?? string.Empty;

    /// <summary>원본 행의 본문.</summary>
    private static string RawBody(Dictionary<string, string> raw) =>
        raw.GetValueOrDefault("본문") ?? raw.GetValueOrDefault("content") ?? raw.GetValueOrDefault("내용") ?? string.Empty;

    /// <summary>시트에 기록하지 못한 사유를 단계 집계에 남긴다.</summary>
    private static void RecordWriteFailure(WorkflowExecutionContext context, string reason)
    {
        // Starts a one-item aggregate and marks it failed. An existing reason is kept, so the
        // first recorded cause wins.
        context.AggregateBegin(1);
        context.Aggregate((ref NodeAggregate a) => { a.Attempted++; a.Failed++; if (string.IsNullOrEmpty(a.Reason)) a.Reason = reason; });
    }

    // --- 공통 헬퍼 ---

    /// <summary>
    /// 컨텍스트 변수명/이름/별칭 → <paramref name="columns"/>의 실제 컬럼 ID. 없으면 null.
    /// </summary>
    private static string? ColumnIdByName(string name, List<DataSheetColumn> columns) =>
        SheetColumnResolverTool.NameToIdIndex(columns).TryGetValue(name, out var id)
            ? id
            : SheetColumnResolverTool.NormalizedNameToIdIndex(columns).TryGetValue(SheetColumnResolverTool.NormalizedNameKey(name), out var normalizedId)
                ? normalizedId
                : null;

    /// <summary>
    /// 노드 설정과 컨텍스트로 최종 셀 맵을 조립한다 — addRow/updateField 공용.
    /// 키는 컬럼 ID로 정규화한다. 행 데이터 키가 아는 컬럼으로 풀리지 않으면 키 그대로 두고
    /// 경고 로그를 남긴다. <paramref name="skipEmptyTemplate"/> — 빈 템플릿을 건너뛸지.
    /// </summary>
    private static Dictionary<string, string> AssembleCells(
        WorkflowDataSheet sheet, WorkflowNodeConfig config, WorkflowExecutionContext context,
        bool skipEmptyTemplate, string opLabel)
    {
        var cells = new Dictionary<string, string>();

        // 1) 명시 매핑 — 컬럼 ID·표시명·별칭 기준으로 푼다
        if (config.DataSheetFieldMappings is { Count: > 0 } mappings)
        {
            // Mappings take over entirely: row data is ignored whenever at least one mapping
            // exists, and mappings without a matching column are only logged.
            var result = SheetColumnResolverTool.AssembleCellsReportingUnmatched(
                mappings, sheet.Columns, skipEmptyTemplate, context.ResolveTemplate, true);
            foreach (var statement in result.Unmatched)
                Log.Warning("[DataSheetExecutor][#2047] 필드 매핑 스킵({Op}): columnId='{Id}', columnName={Name} — 매칭되는 컬럼 없음",
                    opLabel, statement.ColumnId, ColumnForLog(statement.ColumnName));
            return result.Cells;
        }

        // 2) 행 데이터(rowData) — 키는 컬럼 ID로
        if (config.DataSheetRowData is { Count: > 0 } rd)
        {
            foreach (var (key, template) in rd)
            {
                // In update mode, blank templates are skipped so those cells keep their values.
                if (skipEmptyTemplate && string.IsNullOrWhiteSpace(template)) continue;
                // 저장된 키는 ID일 수도, 표시명/별칭일 수도 있다
                var columnId = sheet.Columns.Any(c => c.Id == key) ? key : ColumnIdByName(key, sheet.Columns);
                // Neither an exact name or alias nor a normalized name matched; the key is kept
                // verbatim below.
                if (columnId == null)
                {
                    Log.Warning("[DataSheetExecutor][#2047] 행 데이터 키가 컬럼에 안 붙음({Op}): {Key} — 화면에 안 보이는 셀이 된다",
                        opLabel, ColumnForLog(key));
                    columnId = key;
                }
                // The template is resolved against the context at write time; any id collision
                // keeps the last key's value.
                cells[columnId] = context.ResolveTemplate(template);
            }
        }

        return cells;
    }

    // --- 기록할 시트 해석 ---

    // 같은 이름의 시트라도 원하는 컬럼을 모두 갖지 않으면 재사용하지 않는다.
    private static IReadOnlyList<string> DefaultSheetNameAliases(string currentName)
    {
        // The current name comes first, followed by every localized value of the default-name key
        // and then the legacy name. Names are trimmed, blanks removed and duplicates dropped
        // case-insensitively, keeping the first spelling.
        var aliases = new List<string> { currentName };
        var localizedAliases = InsightLocalizer.Manager?.AllValues("wf.datasheet.defaultSheetName");
        if (localizedAliases is not null) aliases.AddRange(localizedAliases);
        aliases.Add(LegacyDefaultSheetName);
        return aliases.Select(name => name?.Trim() ?? string.Empty).Where(name => name.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }
    /// <summary>
    /// Returns the sheet a create request should reuse, or null. When one requested name matches
    /// several sheets, ambiguous is set and the search stops.
    /// </summary>
    private WorkflowDataSheet? FindReusableSheet(
        string workflowId, string name, bool hasExplicitName, List<DataSheetColumn> wantedColumns, out SheetIdResolveTool.NameMatch? ambiguous)
    {
        ambiguous = null;
        var wantedName = name.Trim();
        // A blank name or a missing store means there is nothing to reuse, and no ambiguity is
        // reported.
        if (wantedName.Length == 0 || _store == null) return null;

        // An explicit name is tried alone. The default name brings in all its aliases, tried in
        // order until one resolves or turns out ambiguous.
        IReadOnlyList<string> requestedNames = hasExplicitName ? [name] : DefaultSheetNameAliases(wantedName);
        // Wanted column names are trimmed and lowercased, and reserved names are left out. For
        // {"title", "url"}, a sheet with columns "Title, URL, Date" qualifies.
        var wanted = wantedColumns.Select(c => c.Name.Trim())
            .Where(n => n.Length > 0 && !WorkflowReservedKeys.IsReserved(n))
            .Select(n => n.ToLowerInvariant()).ToHashSet();
        // 이름을 명시하지 않았으면, 원하는 컬럼을 모두 포함하는 시트만 후보로 둔다
        var sheets = _store.LoadAllSheets(workflowId).Where(cand => hasExplicitName ||
            wanted.Count == 0 ||
            wanted.IsSubsetOf(cand.Columns.Select(c => c.Name.Trim().ToLowerInvariant()).ToHashSet())).ToList();
        // Only sheets that passed the column filter above are name-matching candidates.
        var candidates = sheets.Select(c => (c.Id, c.Name)).ToList();
        foreach (var requestedName in requestedNames)
        {
            var match = SheetIdResolveTool.MatchByName(requestedName, candidates);
            if (match.IsResolved)
                return sheets.First(c => c.Id == match.SheetId);
            // Both exact and normalized ambiguity stop the search, so a later alias cannot pick a
            // sheet by chance.
            if (match.Kind is SheetIdResolveTool.NameMatchKind.AmbiguousExact or SheetIdResolveTool.NameMatchKind.AmbiguousNormalized)
            {
                ambiguous = match;
                return null;
            }
        }
        return null;
    }

    /// <summary>
    /// 시트 컬럼마다 가공 명세를 만든다 — 컬럼 ID(없으면 이름)로 찾은 매핑의 소스 템플릿이 지시가 된다.
    /// </summary>
    internal static List<SheetColumnFillTool.ColumnSpec> BuildSpecs(
        IReadOnlyList<DataSheetColumn> columns, IReadOnlyList<DataSheetFieldMapping>? mappings) =>
        [.. columns.Select((col, i) =>
        {
            // A mapping is matched by column id first, then by column name ignoring case.
            var m = mappings?.FirstOrDefault(x => x.ColumnId == col.Id)
                ?? mappings?.FirstOrDefault(x => string.Equals(x.ColumnName, col.Name, StringComparison.OrdinalIgnoreCase));
            // Keys are positional, so the third column is c3. The mapping's source template
            // becomes the column's AI instruction, and an empty instruction means the column is
            // filled without AI.
            return new SheetColumnFillTool.ColumnSpec($"c{i + 1}", col.Id, col.Name, col.Type,
                m?.SourceTemplate ?? string.Empty, col.StatusOptions);
        })];

    /// <summary>
    /// 웹/집계 행을 묶음(동시 <see cref="MaxRowFillParallelism"/>행) 단위로 가공한다. 지시 컬럼이 있으면
    /// 예산과 호출 한도 안에서만 AI를 부르고, 넘으면 그 묶음은 미착수로 집계한다.
    /// </summary>
    private async Task<List<Dictionary<string, string>>> FillWebRowsBatchAsync(
        IReadOnlyList<Dictionary<string, string>> rawRows,
        IReadOnlyList<SheetColumnFillTool.ColumnSpec> specs,
        WorkflowNodeConfig config, WorkflowExecutionContext context, CancellationToken ct)
    {
        // Columns with a non-blank instruction need an AI call. When there are none, every batch
        // runs deterministically and no budget or quota check applies.
        var llmSpecCount = specs.Count(s => !string.IsNullOrWhiteSpace(s.Instruction));
        // Indexed by raw row position, so results land in input order whatever order the tasks
        // complete in.
        var mapped = new Dictionary<string, string>[rawRows.Count];
        var goal = config.AiPrompt ?? string.Empty;
        var llmCalls = 0;
        var failedRows = 0;
        var skippedRows = 0;
        string? skipReason = null;
        var failReasons = new Dictionary<string, int>(StringComparer.Ordinal);
        var start = 0;
        while (start < rawRows.Count)
        {
            // Rows not reached after a seal or cancellation stay null. The final select turns them
            // into empty rows, which writers skip as empty.
            if (context.IsAggregateSealed || ct.IsCancellationRequested) break;
            // At least 45 s of run budget must remain before a batch may call AI.
            var hasBudget = context.HasBudget(TimeSpan.FromSeconds(45));
            var underQuota = llmCalls < MaxColumnFillCalls;
            var allowLlm = llmSpecCount > 0 && hasBudget && underQuota;
            var end = Math.Min(start + MaxRowFillParallelism, rawRows.Count);
            var batchCount = end - start;
            // An over-budget or over-quota batch still runs, but deterministically only, and its
            // rows count as abandoned. The reason is quota_reached only while budget remains.
            if (llmSpecCount > 0 && !allowLlm)
            {
                var reason = hasBudget ? "quota_reached" : "budget_exhausted";
                skippedRows += batchCount;
                skipReason ??= reason;
                context.Aggregate((ref NodeAggregate a) => { a.Abandoned += batchCount; if (string.IsNullOrEmpty(a.Reason)) a.Reason = reason; });
            }
            var remainingSeconds = context.RemainingBudget?.TotalSeconds ?? double.PositiveInfinity;
            // Never negative: with 6 s of budget left this yields max(0, −4) = 0. Without a
            // budget, the full 35 s cap applies.
            var capSeconds = Math.Min(ColumnFillReserveSeconds, Math.Max(0, remainingSeconds - SheetWriteReserveSeconds));
            var tasks = new Task<(int index, Dictionary<string, string> row, SheetColumnFillTool.BatchOutcome? outcome)>[batchCount];
            for (var j = 0; j < batchCount; j++)
                tasks[j] = FillWebRowAsync(start + j, rawRows[start + j], specs, allowLlm, capSeconds, goal, ct);
            // Every row of the batch is awaited before the next batch starts, which bounds
            // concurrency at MaxRowFillParallelism.
            foreach (var (index, row, outcome) in await Task.WhenAll(tasks).ConfigureAwait(false))
            {
                mapped[index] = row;
                // A failed row keeps its deterministic cells. Its reason is tallied for the log,
                // and the aggregate reason becomes column_extract_failed unless one is already
                // set.
                if (outcome is { IsOk: false } failed)
                {
                    failedRows++;
                    var failReason = failed.Reason ?? "unknown";
                    failReasons[failReason] = failReasons.TryGetValue(failReason, out var count) ? count + 1 : 1;
                    context.Aggregate((ref NodeAggregate a) =>
                    {
                        a.Failed++;
                        if (string.IsNullOrEmpty(a.Reason)) a.Reason = "column_extract_failed";
                    });
                }
            }
            // Counts rows that were allowed AI, including rows that returned early for lack of
            // content or client.
            if (allowLlm) llmCalls += batchCount;
            start = end;
        }
        context.Store("db_write_llm_calls", llmCalls);
        if (failedRows > 0 || skippedRows > 0)
            Log.Warning("[DataSheetExecutor][#1970] 배치 가공 — 행 {Rows} · 지시 컬럼 {Llm}개 · AI {Calls}콜 · 실패 {Failed}행({Reasons}) · 미착수 {Skipped}행({SkipReason}) — 그 칸은 공란 (run {Run})",
                rawRows.Count, llmSpecCount, llmCalls, failedRows,
                string.Join(",", failReasons.Select(kv => kv.Key + "=" + kv.Value)),
                skippedRows, skipReason ?? "-", WorkflowRunTrace.RunShort(context.RunId));
        else if (llmSpecCount > 0)
            Log.Debug("[DataSheetExecutor][#1970] 배치 가공 — 행 {Rows} · 지시 컬럼 {Llm}개 · AI {Calls}콜 (run {Run})",
                rawRows.Count, llmSpecCount, llmCalls, WorkflowRunTrace.RunShort(context.RunId));
        // Any slot still null becomes an empty row, so the result always has one entry per input
        // row.
        return mapped.Select(m => m ?? new Dictionary<string, string>()).ToList();
    }

    /// <summary>한 행의 결정론적 값은 바로 채우고, 지시 컬럼은 AI 1콜로 채운다. 호출이 던지면 실패로 돌려준다.</summary>
    private async Task<(int index, Dictionary<string, string> row, SheetColumnFillTool.BatchOutcome? outcome)> FillWebRowAsync(
        int index, Dictionary<string, string> raw, IReadOnlyList<SheetColumnFillTool.ColumnSpec> specs,
        bool allowLlm, double capSeconds, string goal, CancellationToken ct)
    {
        // Splits the row into deterministic cells and the columns that need the AI.
        var (direct, llmCols) = SheetColumnFillTool.Plan(specs, raw);
        if (!allowLlm || llmCols.Count == 0)
            return (index, direct, null);
        // The content key is used whenever present, even when blank; summary is consulted only
        // when content is absent.
        if (string.IsNullOrWhiteSpace(raw.GetValueOrDefault("content") ?? raw.GetValueOrDefault("summary") ?? string.Empty))
            return (index, direct, SheetColumnFillTool.BatchOutcome.Unavailable("no_content"));
        if (_ai == null)
            return (index, direct, SheetColumnFillTool.BatchOutcome.Unavailable("ai_unavailable"));

        SheetColumnFillTool.BatchOutcome outcome;
        try
        {
            // ExtractRowBatchAsync makes one AI call for all instruction columns of this row,
            // bounded by capSeconds.
            outcome = await SheetColumnFillTool.ExtractRowBatchAsync(_ai, llmCols, raw, goal, capSeconds, ct, 8000).ConfigureAwait(false);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            Log.Debug("[DataSheetExecutor][#1970] 배치 1콜이 던짐 — 실패로 센다 ({Kind})", e.GetType().Name);
            return (index, direct, SheetColumnFillTool.BatchOutcome.Unavailable(e.GetType().Name));
        }

        if (outcome.IsOk)
        {
            foreach (var spec in llmCols)
            {
                // A column missing from the AI reply keeps any deterministic value.
                if (!outcome.Values.TryGetValue(spec.Key, out var value)) continue;
                var normalized = SheetColumnFillTool.Normalize(value, spec);
                // A value that normalizes to empty is dropped rather than overwriting the
                // deterministic cell.
                if (!string.IsNullOrEmpty(normalized)) direct[spec.Sink] = normalized;
            }
        }
        return (index, direct, outcome);
    }

    /// <summary>행 안의 값에서 컬럼 이름으로 집어 컬럼 ID 키로 옮긴다(없는 컬럼은 버린다).</summary>
    private static Dictionary<string, string> MapByColumnName(
        WorkflowDataSheet sheet, Dictionary<string, string> byName)
    {
        var byId = new Dictionary<string, string>();
        foreach (var (name, value) in byName)
        {
            // Row keys that sheet.Column does not resolve are dropped, so unknown fields never
            // reach the sheet.
            if (sheet.Column(name) is { } c) byId[c.Id] = value;
        }
        return byId;
    }

    /// <summary>
    /// 대상 시트 ID를 해석한다 — 저장된 ID, 이름(ID·이름 순) 매칭, 마지막으로 기본 해석 순.
    /// 이름으로 찾지 못하면 미해석 표식과 후보를 컨텍스트에 남긴다.
    /// </summary>
    private string ResolveSheetId(WorkflowNode node, WorkflowNodeConfig config, WorkflowExecutionContext context, bool requireExisting)
    {
        // Cleared on each call, so a mark from an earlier resolution in the same run cannot
        // outlive this one.
        context.Store(UnresolvedSheetRequestKey, string.Empty);
        context.Store(UnresolvedSheetCandidatesKey, string.Empty);
        var sheetIds = new List<string?> { config.DataSheetId };
        // A configured id that loads is returned as is, without touching the unresolved markers.
        if (_store != null)
        {
            foreach (var id in sheetIds)
                if (!string.IsNullOrEmpty(id) && _store.LoadSheet(context.Workflow.Id, id) != null)
                    return id;
        }

        var requestedName = config.DataSheetName;
        // Starting state when there is no store: NoName with no candidates, so any error message
        // lacks a candidate list.
        var nameMatch = new SheetIdResolveTool.NameMatch(SheetIdResolveTool.NameMatchKind.NoName, null, null, Array.Empty<string>(), null);
        if (_store != null)
        {
            var sheetNames = _store.LoadSheetNames(context.Workflow.Id);
            nameMatch = nameMatch with { Candidates = sheetNames.Select(s => s.Item2).ToList() };
            // The id field is also tried as a name, so a sheet name typed into the id setting
            // still resolves.
            foreach (var requested in new[] { config.DataSheetId, config.DataSheetName })
            {
                if (string.IsNullOrWhiteSpace(requested)) continue;
                nameMatch = SheetIdResolveTool.MatchByName(requested, sheetNames);
                if (nameMatch.IsResolved)
                {
                    Log.Information("[DataSheetExecutor][#2174] 이름으로 대상 시트 해석: {Requested} → {Name} ({Id}, {Kind})",
                        LogPrivacy.ShapeTagged(nameMatch.MatchedCandidate), LogPrivacy.ShapeTagged(nameMatch.SheetName),
                        nameMatch.SheetId, nameMatch.Kind);
                    return nameMatch.SheetId;
                }
                // Logged once per attempted value, so a failed id and a failed name produce two
                // warnings.
                Log.Warning("[DataSheetExecutor][#2174] 이름으로 대상 시트를 찾지 못함: {Requested} ({Kind}) — 후보 {Candidates}",
                    LogPrivacy.ShapeTagged(requested), nameMatch.Kind, ColumnsForLog(nameMatch.Candidates));
                if (AiObservation.DetailOn)
                    Log.Debug("[DataSheetExecutor][#2174] 시트 이름 미해석 원문 — 요청 '{Requested}' 후보: {Candidates}",
                        WorkflowRunTrace.Clip(requested, 80), SheetIdResolveTool.DescribeCandidates(nameMatch.Candidates, 20));
            }
        }

        string sheetId;
        try
        {
            // Default resolution over the configured id; a DataSheetManagerException becomes a
            // configuration error that explains the failed name match.
            sheetId = DataSheetManager.ResolveSheetId(sheetIds);
        }
        catch (DataSheetManagerException)
        {
            throw WorkflowExecutionException.InvalidConfiguration(node.Id, UnresolvedSheetReason(requestedName, nameMatch));
        }

        // Writes refuse the default-resolved id whenever a store exists, naming either the id or
        // the unmatched name.
        if (_store != null && requireExisting)
            throw WorkflowExecutionException.InvalidConfiguration(node.Id,
                string.IsNullOrWhiteSpace(requestedName)
                    ? WorkflowLocalizer.L("wf.datasheet.sheetNotFound", sheetId)
                    : UnresolvedSheetReason(requestedName, nameMatch));

        // Only reads get here with a store. They proceed with the default id, marking the request
        // and up to 20 candidates for the card, and record a sensor event.
        if (_store != null)
        {
            // Shows the configured name when one exists, otherwise the default-resolved id.
            var requested = string.IsNullOrWhiteSpace(requestedName) ? sheetId : requestedName;
            context.Store(UnresolvedSheetRequestKey, requested);
            var candidates = SheetIdResolveTool.DescribeCandidates(nameMatch.Candidates, 20);
            if (candidates.Length > 0)
                context.Store(UnresolvedSheetCandidatesKey, candidates);
            WorkflowSensor.ExecutionFailed("DataSheetExecutor", "read_sheet_unresolved", null,
                new Dictionary<string, string>
                {
                    ["node"] = node.Id,
                    ["requested"] = SheetIdForLog(requested),
                    ["kind"] = nameMatch.Kind.ToString()
                });
        }
        return sheetId;
    }

    private static string UnresolvedSheetReason(string? requestedName, SheetIdResolveTool.NameMatch nameMatch)
    {
        // No name configured means no target sheet was chosen at all.
        if (string.IsNullOrWhiteSpace(requestedName))
            return WorkflowLocalizer.L("wf.datasheet.targetSheetNotSelected");
        var candidates = SheetIdResolveTool.DescribeCandidates(nameMatch.Candidates, 20);
        if (candidates.Length != 0)
            return WorkflowLocalizer.L("wf.datasheet.sheetNameUnmatched", requestedName, candidates);
        return WorkflowLocalizer.L("wf.datasheet.sheetNotFound", requestedName);
    }

    // --- 연결 파일(csv/xlsx) ---

    /// <summary>
    /// 연결 파일을 헤더·데이터 행·컬럼 형식(메타 행)·csv 인코딩으로 읽는다. 쓰기 전 읽기에서 실패하면
    /// 기존 행을 잃지 않도록 던지고, 읽기 전용이면 0행으로 진행한다.
    /// </summary>
    private static (List<string> headers, List<List<string>> rows, List<string> types, CSVTableTool.CsvTextEncoding? encoding) ReadLinkedFile(
        string path, string nodeId, bool forWrite = false)
    {
        // A missing file fails both reads and writes; only AddRow on a non-existent file skips
        // this call.
        if (!File.Exists(path))
            throw WorkflowExecutionException.InvalidConfiguration(nodeId,
                WorkflowLocalizer.L("wf.datasheet.linkedFileMissing", Path.GetFileName(path)));

        // Lowercased, so "Data.CSV" is handled like "data.csv".
        var extension = Path.GetExtension(path).ToLowerInvariant();
        switch (extension)
        {
            case ".csv":
            {
                byte[] bytes;
                try
                {
                    bytes = File.ReadAllBytes(path);
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    // Produces reasons like "open:IOException", which LinkedFileReadReasonKey maps
                    // to the locked message.
                    var failure = "open:" + e.GetType().Name;
                    Log.Error("[DataSheetExecutor] 연결 파일 열기 실패 — 노드 실패 reason={Reason} 쓰기={Write} file={File} node={Node}",
                        failure, forWrite, AiObservation.FileTag(path), WorkflowRunTrace.RunShort(nodeId));
                    throw LinkedFileReadFailedException(nodeId, failure);
                }

                string text;
                CSVTableTool.CsvTextEncoding? encoding;
                if (CSVTableTool.DecodeWithEncoding(bytes) is { } decoded)
                {
                    text = decoded.Item1;
                    encoding = decoded.Item2;
                    Log.Debug("[DataSheetExecutor] 연결 csv 인코딩 {Encoding} file={File} node={Node}",
                        decoded.Item2.Label, AiObservation.FileTag(path), WorkflowRunTrace.RunShort(nodeId));
                }
                else
                {
                    // LinkedFileReadFailure throws when forWrite is true, so a csv whose encoding
                    // cannot be determined is never rewritten.
                    if (forWrite)
                    {
                        LinkedFileReadFailure(nodeId, path, "encoding_unknown", true);
                        return (new List<string>(), new List<List<string>>(), new List<string>(), null);
                    }
                    Log.Warning("[DataSheetExecutor] 연결 csv 인코딩 판정 실패 — 읽기 전용이라 UTF-8(대체 문자)로 진행(쓰지 않음) reason=encoding_unknown file={File} node={Node}",
                        AiObservation.FileTag(path), WorkflowRunTrace.RunShort(nodeId));
                    var utf8 = Encoding.UTF8.GetString(bytes);
                    // Drops a leading byte-order mark so it does not become part of the first
                    // header name.
                    text = utf8.Length > 0 && utf8[0] == '\uFEFF' ? utf8.Substring(1) : utf8;
                    encoding = null;
                }

                var grid = WorkflowDataSheetStore.ParseCsv(text);
                if (grid.Count == 0)
                    return (new List<string>(), new List<List<string>>(), new List<string>(), encoding);
                // The first grid row is the header and everything after it is data.
                var dataRows = grid.Skip(1).ToList();
                // StripTypeMetadataRow removes the type row from dataRows in place, so the
                // returned data starts with the first real row.
                return (grid[0], dataRows, StripTypeMetadataRow(dataRows), encoding);
            }
            case ".xlsx":
            {
                var (headers, rows, failure) = XlsxReadCells(path);
                // For reads the failure is only logged and the empty grid is returned; for writes
                // LinkedFileReadFailure throws.
                if (failure != null)
                    LinkedFileReadFailure(nodeId, path, failure, forWrite);
                if (forWrite)
                {
                    // 다시 쓰면 사라질 내용이 있으면 쓰지 않는다(원본 보존)
                    var inspection = XlsxHelper.InspectRoundTrip(path);
                    if (inspection.Refusal is { } refusal)
                    {
                        Log.Error("[DataSheetExecutor] 연결 .xlsx 쓰기 거절 — 다시 쓰면 사라질 내용이 있다(원본 보존) reason={Reason} file={File} node={Node}",
                            refusal, AiObservation.FileTag(path), WorkflowRunTrace.RunShort(nodeId));
                        throw WorkflowExecutionException.InvalidConfiguration(nodeId,
                            "linked_file_unsupported_workbook — " + WorkflowLocalizer.L("wf.datasheet.unsupportedWorkbookWrite") + " "
                            + WorkflowLocalizer.L("wf.datasheet.unsupportedWorkbookFound", WorkflowLocalizer.L(UnsupportedWorkbookReasonKey(refusal))));
                    }
                    if (inspection.Dropped.Count > 0)
                        Log.Information("[DataSheetExecutor] 연결 .xlsx 쓰기 — 값은 그대로 두고 서식만 사라진다(같은 값에서 다시 만들 수 있다) dropped={Dropped} file={File} node={Node}",
                            string.Join(",", inspection.Dropped), AiObservation.FileTag(path), WorkflowRunTrace.RunShort(nodeId));
                }
                // xlsx has no text encoding, so null is returned for it.
                return (headers, rows, StripTypeMetadataRow(rows), null);
            }
            default:
                throw WorkflowExecutionException.InvalidConfiguration(nodeId,
                    WorkflowLocalizer.L("wf.datasheet.unsupportedFormat"));
        }
    }

    private static void LinkedFileReadFailure(string nodeId, string path, string failure, bool forWrite)
    {
        // Throwing keeps the existing file intact instead of rewriting it from an empty read.
        if (forWrite)
        {
            Log.Error("[DataSheetExecutor] 연결 파일 읽기 실패 — 쓰기 거절(기존 행 보존) reason={Reason} file={File} node={Node}",
                failure, AiObservation.FileTag(path), WorkflowRunTrace.RunShort(nodeId));
            throw LinkedFileReadFailedException(nodeId, failure);
        }
        Log.Warning("[DataSheetExecutor] 연결 파일 읽기 실패 — 0행으로 진행(쓰지 않음) reason={Reason} file={File} node={Node}",
            failure, AiObservation.FileTag(path), WorkflowRunTrace.RunShort(nodeId));
    }

    private static WorkflowExecutionException LinkedFileReadFailedException(string nodeId, string failure) =>
        WorkflowExecutionException.InvalidConfiguration(nodeId,
            "linked_file_read_failed — " + WorkflowLocalizer.L("wf.datasheet.linkedFileReadFailed",
                WorkflowLocalizer.L(LinkedFileReadReasonKey(failure))));

    internal static string LinkedFileReadReasonKey(string? failure)
    {
        var reason = failure ?? string.Empty;
        if (reason == "encoding_unknown")
            return "wf.datasheet.csvEncodingUnreadable";
        // "open:UnauthorizedAccessException" maps to noPermission. Only the exact
        // "open:IOException" maps to locked; other IOException reasons fall through.
        if (reason.EndsWith(":UnauthorizedAccessException", StringComparison.Ordinal))
            return "wf.datasheet.readReason.noPermission";
        if (reason == "open:IOException")
            return "wf.datasheet.readReason.locked";
        // Examples: "parse:…", "worksheet:…" and "no_sheetData" all map to the corrupt message;
        // unknown reasons get the generic one.
        var corrupt = reason.EndsWith(":InvalidDataException", StringComparison.Ordinal)
            || reason.EndsWith(":XmlException", StringComparison.Ordinal)
            || reason is "shared_strings" or "no_worksheet" or "no_sheetData";
        if (corrupt
            || reason.StartsWith("parse:", StringComparison.Ordinal)
            || reason.StartsWith("worksheet:", StringComparison.Ordinal)
            || reason.StartsWith("shared_strings:", StringComparison.Ordinal))
            return "wf.datasheet.readReason.corrupt";
        return "wf.datasheet.readReason.other";
    }

    internal static string UnsupportedWorkbookReasonKey(string reason) => reason switch
    {
        "multiple_sheets" => "wf.datasheet.workbookReason.multipleSheets",
        "embedded_objects" => "wf.datasheet.workbookReason.embeddedObjects",
        "formulas" => "wf.datasheet.workbookReason.formulas",
        "merged_cells" => "wf.datasheet.workbookReason.mergedCells",
        "hyperlinks" => "wf.datasheet.workbookReason.hyperlinks",
        "number_formats" => "wf.datasheet.workbookReason.numberFormats",
        "typed_cells" => "wf.datasheet.workbookReason.typedCells",
        _ => "wf.datasheet.workbookReason.inspectFailed"
    };

    private static DataSheetColumnType LinkedFileColumnType(List<string>? types, int index)
    {
        if (types == null || index >= types.Count)
            return DataSheetColumnType.Text;
        // The parse ignores case, so "Date" and "date" both work. IsDefined rejects numeric
        // strings such as "99" that parse to undefined values, and those fall back to Text.
        if (!Enum.TryParse<DataSheetColumnType>(types[index]?.Trim() ?? string.Empty, true, out var type)
            || !Enum.IsDefined(type))
            return DataSheetColumnType.Text;
        return type;
    }

    /// <summary>첫 행이 컬럼 형식 메타 행이면 떼어 형식 목록으로 돌려준다.</summary>
    private static List<string> StripTypeMetadataRow(List<List<string>> rows)
    {
        if (rows.Count == 0 || !WorkflowDataSheetStore.IsTypeMetadataRow(rows[0]))
            return new List<string>();
        // The marker sits in the first cell of the row WriteLinkedFile prepends, so types start at
        // the second cell. "#lanrera_types,text,date" gives ["text", "date"].
        var types = rows[0].Skip(1).ToList();
        rows.RemoveAt(0);
        return types;
    }

    /// <summary>연결 파일을 통째로 다시 쓴다. 다른 앱에 열려 있는 것으로 보이면 true.</summary>
    private static bool WriteLinkedFile(
        string path, List<string> headers, List<List<string>> rows, string nodeId,
        List<string>? types = null, CSVTableTool.CsvTextEncoding? csvEncoding = null)
    {
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);

        // Checked before writing and only warned about; the write still proceeds, and the caller
        // records the result as db_write_target_locked.
        var likelyOpen = IsLikelyOpenInOtherApp(path);
        if (likelyOpen)
            Log.Warning("[DataSheetExecutor] 연결 파일이 다른 앱(예: Excel)에 열려 있는 것으로 보임 — 열린 창엔 바로 반영되지 않을 수 있다 file={File} node={Node}",
                AiObservation.FileTag(path), WorkflowRunTrace.RunShort(nodeId));

        // The type row goes between the header and the data, which is where StripTypeMetadataRow
        // looks for it when the file is read back.
        var output = rows;
        if (types is { Count: > 0 })
        {
            output = new List<List<string>>(rows.Count + 1);
            output.Add(["#lanrera_types", .. types]);
            output.AddRange(rows);
        }

        var extension = Path.GetExtension(path).ToLowerInvariant();
        try
        {
            switch (extension)
            {
                case ".csv":
                {
                    // Writes back in the encoding the file was read with, or the new-file
                    // encoding. fellBack reports that some text did not fit and UTF-8 with BOM was
                    // used instead.
                    var bytes = CSVTableTool.EncodeLike(BuildLinkedCsv(headers, output),
                        csvEncoding ?? CSVTableTool.CsvTextEncoding.NewFile, out var fellBack);
                    if (fellBack)
                        Log.Warning("[DataSheetExecutor] 연결 csv 원래 인코딩({Encoding})으로 못 담는 글자 — UTF-8(BOM)로 저장(글자 보존) file={File} node={Node}",
                            csvEncoding?.Label ?? "-", AiObservation.FileTag(path), WorkflowRunTrace.RunShort(nodeId));
                    // The whole file is replaced in one step rather than edited in place.
                    XlsxHelper.ReplaceFileAtomically(path, s => s.Write(bytes, 0, bytes.Length));
                    break;
                }
                case ".xlsx":
                    XlsxWriteCells(path, headers, output);
                    break;
                default:
                    throw WorkflowExecutionException.InvalidConfiguration(nodeId,
                        WorkflowLocalizer.L("wf.datasheet.unsupportedFormat"));
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Logged with the row count and rethrown, so the node fails.
            Log.Error("[DataSheetExecutor] 연결 파일 쓰기 실패 — 원본 보존 reason={Kind} 행 {Rows}개 file={File} node={Node}",
                e.GetType().Name, output.Count, AiObservation.FileTag(path), WorkflowRunTrace.RunShort(nodeId));
            throw;
        }
        return likelyOpen;
    }

    /// <summary>Office 잠금 표식(~$…)이 같은 폴더에 있으면 다른 앱에 열려 있는 것으로 본다.</summary>
    internal static bool IsLikelyOpenInOtherApp(string path)
    {
        var directory = Path.GetDirectoryName(path);
        var fileName = Path.GetFileName(path);
        if (string.IsNullOrEmpty(directory) || string.IsNullOrEmpty(fileName))
            return false;
        // The direct marker is "~$" plus the full file name.
        if (File.Exists(Path.Combine(directory, "~$" + fileName)))
            return true;
        if (fileName.Length <= 2)
            return false;
        // Also accepts a marker ending with the name minus its first two characters, so
        // "Report.xlsx" matches "~$port.xlsx".
        var tail = fileName.Substring(2);
        try
        {
            return Directory.EnumerateFileSystemEntries(directory, "~$*")
                .Select(Path.GetFileName)
                .Any(n => n != null && n.EndsWith(tail, StringComparison.Ordinal));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Log.Debug("[DataSheetExecutor] 잠금 표식 확인 못 함(폴더 읽기 실패) reason={Kind}", e.GetType().Name);
            // An unreadable folder counts as not open, so the write goes ahead without the
            // warning.
            return false;
        }
    }

    private static (List<DataSheetRow> rows, WorkflowDataSheet sheet) ExecuteLinkedFileRead(
        WorkflowNode node, WorkflowNodeConfig config, WorkflowExecutionContext context, string path)
    {
        // forWrite false: unreadable xlsx content and undecodable csv text still yield rows
        // (possibly zero) instead of throwing.
        var (headers, rawRows, types, _) = ReadLinkedFile(path, node.Id, false);
        // Builds an in-memory sheet only; nothing is saved to the store.
        var sheet = LinkedFileSheet(path, headers, rawRows, context.Workflow.Id, types);
        // Keyed by header text, skipping blank headers. With duplicate headers, the later column's
        // value wins.
        var rowDictionaries = LinkedFileRowDictionaries(headers, rawRows);

        context.Store("db_rows", (IReadOnlyList<Dictionary<string, string>>)rowDictionaries);
        context.Store("db_row_count", rowDictionaries.Count);
        context.Store("db_headers", (IReadOnlyList<string>)headers);
        context.Store("current_sheet_id", sheet.Id);
        context.Store("current_sheet_name", sheet.Name);
        context.Store("sheet_column_count", sheet.Columns.Count);
        context.Store("sheet_row_count", sheet.Rows.Count);

        // Header names are published as context keys below, so a header equal to a reserved key
        // replaces that system value; this is logged but not prevented.
        foreach (var column in sheet.Columns.Where(c => WorkflowReservedKeys.IsReserved(c.Name)))
            Log.Warning("[DataSheetExecutor] 연결 파일 헤더가 예약 키와 충돌: '{Col}' — 시스템 키를 덮어쓴다 ({Path})",
                column.Name, AiObservation.FileTag(path));

        foreach (var agg in SheetColumnAggregateTool.AggregateColumns(sheet.Columns, sheet.Rows, ", "))
        {
            context.Store("sheet_" + agg.ColumnName, agg.Joined);
            context.Store("sheet_" + agg.ColumnName + "_list", (IReadOnlyList<string>)agg.Values);
            context.Store("sheet_" + agg.ColumnName + "_count", agg.Count);
            context.Store(agg.ColumnName, agg.Joined);
        }
        foreach (var (columnName, value) in SheetColumnAggregateTool.FirstRowValues(sheet.Columns, sheet.Rows))
        {
            context.Store("sheet_first_" + columnName, value);
            context.Store("first_" + columnName, value);
        }

        // Uses the raw headers, blank ones included, rather than the generated column names.
        context.Store("sheet_columns", string.Join(", ", headers));
        Log.Debug("[DataSheetExecutor] {Node} 연결 파일 읽기: {Cols}열 [{Headers}] {Rows}행 — {Path} (run {Run})",
            WorkflowRunTrace.NodeLabelDetail(node), headers.Count, ColumnsForLog(headers, debugLine: true),
            sheet.Rows.Count, AiObservation.FileTag(path), WorkflowRunTrace.RunShort(context.RunId));
        return (sheet.Rows, sheet);
    }

    private async Task ExecuteLinkedFileWriteAsync(
        WorkflowNode node, WorkflowNodeConfig config, WorkflowExecutionContext context, string path, CancellationToken ct)
    {
        // Keyed by full path, so relative spellings of one file share a gate. The comparer is
        // ordinal, so paths differing only in case get separate gates.
        var gate = LinkedFileGates.GetOrAdd(Path.GetFullPath(path), _ => new System.Threading.SemaphoreSlim(1, 1));
        // A zero count means another run holds the gate; this only logs before waiting.
        if (gate.CurrentCount == 0)
            Log.Information("[DataSheetExecutor] {Node} 연결 파일 쓰기 대기 — 다른 실행이 쓰는 중 {Path} (run {Run})",
                WorkflowRunTrace.NodeLabel(node), AiObservation.FileTag(path), WorkflowRunTrace.RunShort(context.RunId));
        // Cancellation while waiting throws before the gate is taken, so the finally below is not
        // reached and nothing is released.
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await ExecuteLinkedFileWriteCoreAsync(node, config, context, path, ct).ConfigureAwait(false);
        }
        finally
        {
            gate.Release();
        }
    }

    private async Task ExecuteLinkedFileWriteCoreAsync(
        WorkflowNode node, WorkflowNodeConfig config, WorkflowExecutionContext context, string path, CancellationToken ct)
    {
        // 웹/집계 누적 행은 파일 끝에 덧붙인다
        var auto = AutoInsertRows(context);
        // Accumulated rows are appended and the write mode is ignored, mirroring the store path.
        if (auto != null)
        {
            context.AggregateBegin(auto.Rows.Count);
            var fileHeaders = new List<string>();
            var fileRows = new List<List<string>>();
            var fileTypes = new List<string>();
            CSVTableTool.CsvTextEncoding? fileEncoding = null;
            // A missing file starts with no headers, rows or types, and the encoding stays null,
            // so the new-file encoding is used.
            if (File.Exists(path))
                (fileHeaders, fileRows, fileTypes, fileEncoding) = ReadLinkedFile(path, node.Id, forWrite: true);

            // Matches headers ignoring case. An unknown key appends a header and pads every
            // existing row with an empty cell so columns stay aligned.
            int HeaderIndex(string name)
            {
                var found = fileHeaders.FindIndex(h => string.Equals(h, name, StringComparison.OrdinalIgnoreCase));
                if (found >= 0) return found;
                fileHeaders.Add(name);
                foreach (var existingRow in fileRows)
                    existingRow.Add(string.Empty);
                return fileHeaders.Count - 1;
            }

            var fileSpecs = new List<SheetColumnFillTool.ColumnSpec>();
            // Spec keys follow header positions, so skipping a blank header leaves a gap in the
            // c-numbering.
            for (var i = 0; i < fileHeaders.Count; i++)
            {
                var name = fileHeaders[i].Trim();
                if (name.Length == 0) continue;
                var instruction = config.DataSheetFieldMappings?
                    .FirstOrDefault(m => string.Equals(m.ColumnName, name, StringComparison.OrdinalIgnoreCase))?.SourceTemplate
                    ?? string.Empty;
                fileSpecs.Add(new SheetColumnFillTool.ColumnSpec($"c{i + 1}", name, name,
                    LinkedFileColumnType(fileTypes, i), instruction, null));
            }

            // AI fill happens only for web_results with existing headers. Otherwise raw rows are
            // written as they are and their keys become headers.
            var filled = auto.NeedsMapping && fileHeaders.Count > 0
                ? await FillWebRowsBatchAsync(auto.Rows, fileSpecs, config, context, ct)
                : auto.Rows.ToList();
            foreach (var values in filled)
            {
                // Rows without any non-empty value are not appended.
                if (!values.Values.Any(v => !string.IsNullOrEmpty(v))) continue;
                var line = Enumerable.Repeat(string.Empty, fileHeaders.Count).ToList();
                foreach (var (key, value) in values)
                {
                    var index = HeaderIndex(key);
                    while (line.Count < fileHeaders.Count) line.Add(string.Empty);
                    line[index] = value;
                }
                while (line.Count < fileHeaders.Count) line.Add(string.Empty);
                fileRows.Add(line);
                context.Aggregate((ref NodeAggregate a) => { a.Attempted++; a.Succeeded++; });
            }

            if (WriteLinkedFile(path, fileHeaders, fileRows, node.Id, fileTypes, fileEncoding))
                context.Store("db_write_target_locked", true);
            WorkflowOrchestrator.PublishAggregate(context, "DataSheetExecutor", "sheet_write");
            context.Store("db_write_action", "webRowsInsert");
            context.Store("db_write_path", path);
            // Unlike the store path, this is the file's total row count after the append, not the
            // number of rows added.
            context.Store("db_write_row_count", fileRows.Count);
            Log.Information("[DataSheetExecutor] {Node} {Src} → 파일 {N}행 append (파일 총 {Total}행 · 지시 컬럼 {Llm}개) → {Path} (run {Run})",
                WorkflowRunTrace.NodeLabel(node), auto.Source, filled.Count, fileRows.Count,
                fileSpecs.Count(s => !string.IsNullOrWhiteSpace(s.Instruction)),
                AiObservation.FileTag(path), WorkflowRunTrace.RunShort(context.RunId));
            return;
        }

        if (UpstreamRowSinkPresent(context))
        {
            // 웹/집계가 돌았는데 0행이면 빈 행을 쓰지 않는다(정크 방지)
            context.Store("db_write_action", "webRowsInsertSkippedEmpty");
            context.Store("db_write_path", path);
            Log.Debug("[DataSheetExecutor] {Node} 상류 웹/집계 0행 → 연결파일 기록 생략(정크 방지) → {Path} (run {Run})",
                WorkflowRunTrace.NodeLabelDetail(node), AiObservation.FileTag(path), WorkflowRunTrace.RunShort(context.RunId));
            return;
        }

        var writeMode = config.DataSheetWriteMode.GetValueOrDefault();
        // Only AddRow may create the file. UpdateField on a missing file fails in ReadLinkedFile.
        var createNew = writeMode == DataSheetWriteMode.AddRow && !File.Exists(path);
        var headers = new List<string>();
        var rows = new List<List<string>>();
        var types = new List<string>();
        CSVTableTool.CsvTextEncoding? csvEncoding = null;
        if (!createNew)
            (headers, rows, types, csvEncoding) = ReadLinkedFile(path, node.Id, forWrite: true);

        switch (writeMode)
        {
            case DataSheetWriteMode.AddRow:
            {
                // Mappings without a column name are ignored when choosing the AI branch.
                var mappings = config.DataSheetFieldMappings?.Where(m => !string.IsNullOrWhiteSpace(m.ColumnName)).ToList() ?? [];
                var headersEmpty = headers.All(string.IsNullOrWhiteSpace);
                var hasRowData = config.DataSheetRowData is { Count: > 0 };
                // && binds tighter than ||. AI generation therefore runs when a client exists and
                // either generation is switched on, or there are no mappings, no row data and no
                // non-blank header. A new empty file without mappings goes to the AI; a file with
                // headers goes to header matching.
                if ((config.DataSheetWriteGenerate == true || (mappings.Count == 0 && !hasRowData) && headersEmpty) && _ai != null)
                {
                    // AI가 상류 내용에서 행 값을 만든다(헤더가 없으면 스키마까지)
                    var manager = new DataSheetManager(_ai);
                    // Built from upstream body templates and body-like context values.
                    var content = AiSourceContent(context);
                    // Without upstream content, no row is generated, so the AI cannot invent one.
                    if (string.IsNullOrWhiteSpace(content))
                    {
                        Log.Warning("[DataSheetExecutor] AI 쓰기 스킵: 상류 content 없음 — 환각 행 생성 방지 (#2172) — {Path}",
                            AiObservation.FileTag(path));
                        WorkflowSensor.ExecutionFailed("DataSheetExecutor", "ai_write_empty_content", null,
                            new Dictionary<string, string> { ["path"] = AiObservation.FileTag(path) });
                        context.Store("db_write_action", "skipEmptyContent");
                    }
                    else
                    {
                        if (config.DataSheetWriteGenerate != true)
                        {
                            Log.Warning("[DataSheetExecutor] 쓰기 DB 가 비어 있고 컬럼 매핑이 없어 AI 가 스키마를 임의 생성합니다 — {Path}",
                                AiObservation.FileTag(path));
                            context.Store("db_autogen_schema", true);
                        }
                        // A schema is generated only when every header is blank. An empty schema
                        // leaves the headers blank, which yields no specs and an empty, skipped
                        // row.
                        if (headers.All(string.IsNullOrWhiteSpace))
                        {
                            var schema = await manager.GenerateColumnSchemaTypedAsync(AiTaskHint(config), content, 16, ct);
                            ct.ThrowIfCancellationRequested();
                            if (schema.Count > 0)
                            {
                                headers = schema.Select(c => c.Name).ToList();
                                types = schema.Select(c => c.Type.ToString().ToLowerInvariant()).ToList();
                            }
                        }

                        var specs = new List<(string Key, string Name, string Instruction)>();
                        var keyed = new List<(string Key, int Index, string Header, SheetColumnFillTool.ColumnSpec Spec)>();
                        for (var i = 0; i < headers.Count; i++)
                        {
                            var header = headers[i];
                            if (string.IsNullOrWhiteSpace(header)) continue;
                            var template = (config.DataSheetFieldMappings?
                                .FirstOrDefault(m => string.Equals(m.ColumnName, header, StringComparison.OrdinalIgnoreCase))?.SourceTemplate
                                ?? string.Empty).Trim();
                            // Keys count only non-blank headers, so headers ["a", "", "b"] get
                            // keys c1 and c2.
                            var key = $"c{specs.Count + 1}";
                            var spec = new SheetColumnFillTool.ColumnSpec(key, header, header,
                                LinkedFileColumnType(types, i), string.Empty, null);
                            // The type hint is appended to the instruction, e.g. "price in euros |
                            // <hint>". The spec passed to Normalize keeps an empty instruction.
                            var instruction = template;
                            var typeHint = SheetColumnFillTool.TypeHint(spec);
                            if (typeHint != null)
                                instruction = instruction.Length > 0 ? instruction + " | " + typeHint : typeHint;
                            specs.Add((key, header, instruction));
                            keyed.Add((key, i, header, spec));
                        }

                        var newRow = Enumerable.Repeat(string.Empty, headers.Count).ToList();
                        if (specs.Count > 0)
                        {
                            var values = await manager.GenerateRowValuesAsync(specs, content, ct);
                            ct.ThrowIfCancellationRequested();
                            // An empty result leaves every cell blank; the all-blank check below
                            // then skips the row.
                            if (values.Count == 0)
                            {
                                Log.Warning("[DataSheetExecutor] AI 행 값 배치가 비어 있음(호출 실패 또는 응답 파싱 실패) — {Cols}개 컬럼 미기입 — {Path}",
                                    specs.Count, AiObservation.FileTag(path));
                                WorkflowSensor.ExecutionFailed("DataSheetExecutor", "ai_write_row_values_empty", null,
                                    new Dictionary<string, string> { ["path"] = AiObservation.FileTag(path) });
                            }
                            foreach (var (key, index, header, spec) in keyed)
                            {
                                // Values are written only when the AI returned a non-blank value
                                // that Normalize accepts for the column's type.
                                if (!values.TryGetValue(key, out var raw) || string.IsNullOrWhiteSpace(raw)) continue;
                                var normalized = SheetColumnFillTool.Normalize(raw, spec);
                                if (string.IsNullOrEmpty(normalized))
                                    Log.Debug("[DataSheetExecutor] AI 값이 컬럼 규격 밖 — 셀 공란 유지 ({Col}) 값={Val}",
                                        ColumnForLog(header, debugLine: true), AiObservation.Peek(raw, 80));
                                else
                                    newRow[index] = normalized;
                            }
                        }
                        while (newRow.Count < headers.Count) newRow.Add(string.Empty);

                        if (newRow.All(string.IsNullOrEmpty))
                        {
                            Log.Warning("[DataSheetExecutor] AI 행 값이 전부 공란 — 빈 행 미기록(#1913 대칭) — {Path}",
                                AiObservation.FileTag(path));
                            WorkflowSensor.ExecutionFailed("DataSheetExecutor", "ai_write_empty_row", null,
                                new Dictionary<string, string> { ["path"] = AiObservation.FileTag(path) });
                            context.Store("db_write_action", "addRow_skipped_empty");
                        }
                        else
                        {
                            rows.Add(newRow);
                            context.Store("db_write_action", "addRowAI");
                        }
                    }
                }
                else
                {
                    var line = Enumerable.Repeat(string.Empty, headers.Count).ToList();
                    // Resolving cells may append headers through the ref parameter, so the line is
                    // padded again before each assignment.
                    foreach (var (index, value) in LinkedFileWriteCells(config, context, ref headers, rows, false))
                    {
                        while (line.Count < headers.Count) line.Add(string.Empty);
                        line[index] = value;
                    }
                    while (line.Count < headers.Count) line.Add(string.Empty);
                    rows.Add(line);
                    context.Store("db_write_action", "addRow");
                }
                break;
            }

            case DataSheetWriteMode.UpdateField:
            {
                // The id must be the kind ExecuteLinkedFileRead produced for this same path; any
                // other id fails in LinkedFileRowIndex.
                if (context.Retrieve("current_row_id") is not string rowId)
                    throw WorkflowExecutionException.InvalidConfiguration(node.Id,
                        "업데이트할 행 ID(current_row_id)가 없음");
                // The index counts data rows after the type row has been stripped, which matches
                // how read-time ids were numbered.
                var rowIndex = LinkedFileRowIndex(rowId, path);
                // The file may have shrunk since the row id was issued; an index past the end
                // fails instead of writing.
                if (rowIndex is not { } target || target < 0 || target >= rows.Count)
                    throw WorkflowExecutionException.InvalidConfiguration(node.Id,
                        "연결 파일에서 행을 찾을 수 없음: " + rowId);
                while (rows[target].Count < headers.Count) rows[target].Add(string.Empty);
                foreach (var (column, value) in LinkedFileWriteCells(config, context, ref headers, rows, true))
                {
                    while (rows[target].Count < headers.Count) rows[target].Add(string.Empty);
                    rows[target][column] = value;
                }
                context.Store("db_write_action", "updateField");
                context.Store("last_updated_row_id", rowId);
                break;
            }
        }

        // Only files that already carry a type row get one, and columns added during this write
        // are typed as text.
        if (types.Count > 0)
        {
            while (types.Count < headers.Count)
                types.Add(DataSheetColumnType.Text.ToString().ToLowerInvariant());
        }

        if (WriteLinkedFile(path, headers, rows, node.Id, types, csvEncoding))
            context.Store("db_write_target_locked", true);
        context.Store("db_write_path", path);
        // Like the append path, this is the file's total row count.
        context.Store("db_write_row_count", rows.Count);
        Log.Information("[DataSheetExecutor] {Node} 연결 파일 쓰기({Mode}): {Cols}열 [{Headers}] {Rows}행 → {Path} 동작={Action} (run {Run})",
            WorkflowRunTrace.NodeLabel(node), writeMode.ToString(), headers.Count, ColumnsForLog(headers), rows.Count,
            AiObservation.FileTag(path), context.Retrieve("db_write_action") as string ?? "-",
            WorkflowRunTrace.RunShort(context.RunId));
    }

    /// <summary>AI 행 생성에 넘길 상류 본문 — 본문 템플릿 하나와 본문 계열 컨텍스트 값(길면 잘라서).</summary>
    private static string AiSourceContent(WorkflowExecutionContext context)
    {
        var parts = new List<string>();
        // The first body template that resolves is used and the others are skipped.
        foreach (var template in new[] { "{{body}}", "{{본문}}", "{{content}}" })
        {
            var resolved = context.ResolveTemplate(template);
            if (SheetAutoMatchTool.IsResolved(resolved))
            {
                parts.Add(resolved);
                break;
            }
        }
        // Every non-blank body-like value is added. Each one is clipped to 60000 characters and
        // marked as truncated.
        foreach (var key in new[] { "composed_body", "summarized_body", "web_content", "document_text", "document_body" })
        {
            if (context.Retrieve(key) is not string value || string.IsNullOrWhiteSpace(value)) continue;
            var clipped = TextClip.Prefix(value, 60000);
            if (clipped.Length < value.Length)
                value = clipped + "\n…(truncated)";
            parts.Add(value);
        }
        return string.Join("\n\n", parts);
    }

    private static string AiTaskHint(WorkflowNodeConfig config)
    {
        var prompt = config.AiPrompt?.Trim();
        if (!string.IsNullOrEmpty(prompt)) return prompt;
        var writePrompt = config.DataSheetAiWritePrompt?.Trim();
        if (!string.IsNullOrEmpty(writePrompt)) return writePrompt;
        // With no prompt, the sheet's name serves as the task hint; it is empty when no name is
        // configured either.
        return config.DataSheetNewSheetName ?? config.DataSheetName ?? string.Empty;
    }

    /// <summary>
    /// 연결 파일 한 행에 쓸 (열 번호, 값) 목록 — 매핑, 행 데이터, 헤더 이름 자동 매칭 순. 없는 열은 헤더에
    /// 덧붙이고, 풀리지 않은 템플릿은 기록하지 않는다.
    /// </summary>
    private static List<(int Index, string Value)> LinkedFileWriteCells(
        WorkflowNodeConfig config, WorkflowExecutionContext context, ref List<string> headers,
        List<List<string>> rows, bool skipEmptyTemplate)
    {
        // A ref parameter cannot be captured by a local function, so a local copy is used and
        // assigned back before each return.
        var hdrs = headers;
        int ColumnIndex(string name)
        {
            // Matched ignoring case; an unknown name appends a header and pads existing rows.
            var found = hdrs.FindIndex(v => string.Equals(v, name, StringComparison.OrdinalIgnoreCase));
            if (found >= 0) return found;
            hdrs.Add(name);
            foreach (var row in rows)
                row.Add(string.Empty);
            return hdrs.Count - 1;
        }

        var cells = new List<(int Index, string Value)>();
        var unresolved = new List<string>();
        if (config.DataSheetFieldMappings is { Count: > 0 } mappings)
        {
            foreach (var mapping in mappings)
            {
                if (string.IsNullOrEmpty(mapping.ColumnName)) continue;
                if (skipEmptyTemplate && string.IsNullOrWhiteSpace(mapping.SourceTemplate)) continue;
                var value = context.ResolveTemplate(mapping.SourceTemplate);
                // A template that still contains "{{" after resolution is left unwritten rather
                // than stored as literal text.
                if (value.Contains("{{"))
                    unresolved.Add(mapping.ColumnName);
                else
                    cells.Add((ColumnIndex(mapping.ColumnName), value));
            }
            // Mappings take over entirely; row data and header auto-matching are not tried.
            LogUnresolvedCells("fieldMappings", unresolved, mappings.Count, context);
            headers = hdrs;
            return cells;
        }

        if (config.DataSheetRowData is { Count: > 0 } rowData)
        {
            foreach (var (key, template) in rowData)
            {
                if (string.IsNullOrWhiteSpace(key)) continue;
                if (skipEmptyTemplate && string.IsNullOrWhiteSpace(template)) continue;
                var value = context.ResolveTemplate(template);
                if (value.Contains("{{"))
                    unresolved.Add(key);
                else
                    cells.Add((ColumnIndex(key), value));
            }
            LogUnresolvedCells("rowData", unresolved, rowData.Count, context);
            headers = hdrs;
            return cells;
        }

        // Auto-matching resolves "{{header}}" for each header, so a "title" column picks up the
        // title variable when it resolves.
        foreach (var header in hdrs.ToList())
        {
            var resolved = context.ResolveTemplate("{{" + header + "}}");
            if (SheetAutoMatchTool.IsResolved(resolved))
                cells.Add((ColumnIndex(header), resolved));
        }
        headers = hdrs;
        return cells;
    }

    private static void LogUnresolvedCells(string source, List<string> unresolved, int total, WorkflowExecutionContext context)
    {
        if (unresolved.Count == 0) return;
        // Failures while building the warning are swallowed, so logging cannot fail the write.
        try
        {
            Log.Warning("[DataSheetExecutor] 연결 파일 쓰기 — 미해소 템플릿 {N}/{Total}칸 기록 생략({Source}) 열={Cols} (run {Run})",
                unresolved.Count, total, source, ColumnsForLog(unresolved), WorkflowRunTrace.RunShort(context.RunId));
            if (AiObservation.DetailOn)
                Log.Debug("[DataSheetExecutor] 미해소 템플릿 열 [{Cols}] (run {Run})",
                    ColumnsForLog(unresolved, debugLine: true), WorkflowRunTrace.RunShort(context.RunId));
        }
        catch (Exception e)
        {
            Log.Debug("[DataSheetExecutor] 미해소 템플릿 줄을 남기지 못함 ({Kind})", e.GetType().Name);
        }
    }

    private static WorkflowDataSheet LinkedFileSheet(
        string path, List<string> headers, List<List<string>> rawRows, string workflowId, List<string>? types = null)
    {
        // Column ids are positional (linked_col_0, linked_col_1, …), and a blank header is named
        // column_1, column_2 and so on by position.
        var columns = headers.Select((header, index) => new DataSheetColumn
        {
            Id = LinkedFileColumnId(index),
            Name = string.IsNullOrEmpty(header) ? $"column_{index + 1}" : header,
            Type = LinkedFileColumnType(types, index)
        }).ToList();
        // Derived from the path, so the same path always gives the same sheet id across runs.
        var sheetId = "linked-file:" + LinkedFilePathHash(path);
        var rows = rawRows.Select((raw, rowIndex) =>
        {
            var cells = new Dictionary<string, string>();
            // Short rows are padded with empty cells, and cells beyond the last header are
            // dropped.
            for (var i = 0; i < columns.Count; i++)
                cells[columns[i].Id] = i < raw.Count ? raw[i] : string.Empty;
            return new DataSheetRow { Id = LinkedFileRowId(path, rowIndex), Cells = cells };
        }).ToList();
        return new WorkflowDataSheet
        {
            Id = sheetId,
            WorkflowId = workflowId,
            Name = Path.GetFileNameWithoutExtension(path),
            Columns = columns,
            Rows = rows
        };
    }

    private static List<Dictionary<string, string>> LinkedFileRowDictionaries(List<string> headers, List<List<string>> rows) =>
        rows.Select(row =>
        {
            var cells = new Dictionary<string, string>();
            for (var i = 0; i < headers.Count; i++)
            {
                if (string.IsNullOrEmpty(headers[i])) continue;
                cells[headers[i]] = i < row.Count ? row[i] : string.Empty;
            }
            return cells;
        }).ToList();

    private static string LinkedFileColumnId(int index) => $"linked_col_{index}";

    private static string LinkedFileRowId(string path, int index) => $"linked-file-row:{LinkedFilePathHash(path)}:{index}";

    private static int? LinkedFileRowIndex(string rowId, string path)
    {
        var parts = rowId.Split(':');
        // Expects "linked-file-row:<hash>:<index>". A row id from another file's hash returns
        // null, which UpdateField reports as not found.
        if (parts.Length != 3 || parts[0] != "linked-file-row" || parts[1] != LinkedFilePathHash(path))
            return null;
        return int.TryParse(parts[2], out var index) ? index : null;
    }

    /// <summary>경로의 FNV-1a 64비트 해시(16진) — 연결 파일 시트·행 ID에 쓴다.</summary>
    private static string LinkedFilePathHash(string path)
    {
        // The standard FNV-1a 64-bit offset basis and prime. The exact path string is hashed, so
        // two spellings of one file give different ids.
        ulong hash = 1469598103934665603ul;
        foreach (var b in Encoding.UTF8.GetBytes(path))
        {
            hash ^= b;
            hash *= 1099511628211ul;
        }
        return hash.ToString("x");
    }

    private static string BuildLinkedCsv(List<string> headers, List<List<string>> rows)
    {
        static string Escape(string field)
        {
            // A field is quoted only when it contains a comma, a quote or a line break, and inner
            // quotes are doubled: he said "hi" becomes "he said ""hi""".
            if (!field.Contains(',') && !field.Contains('"') && !field.Contains('\n') && !field.Contains('\r'))
                return field;
            return "\"" + field.Replace("\"", "\"\"") + "\"";
        }

        var lines = new List<string> { string.Join(",", headers.Select(Escape)) };
        foreach (var row in rows)
        {
            // Rows wider than the header keep their extra cells, and shorter rows are padded.
            var width = Math.Max(headers.Count, row.Count);
            var cells = new List<string>();
            for (var i = 0; i < width; i++)
                cells.Add(Escape(i < row.Count ? row[i] : string.Empty));
            lines.Add(string.Join(",", cells));
        }
        // Lines are joined with "\n" and there is no trailing newline.
        return string.Join("\n", lines);
    }

    private static (List<string> headers, List<List<string>> rows, string? failure) XlsxReadCells(string path)
    {
        var read = XlsxHelper.TryReadGrid(path);
        if (read.Failed)
            return (new List<string>(), new List<List<string>>(), read.Reason ?? "unknown");
        var grid = read.Grid;
        // An empty workbook is a success with no headers, so callers do not treat it as a failure.
        if (grid.Count == 0)
            return (new List<string>(), new List<List<string>>(), null);
        return (grid[0], grid.Skip(1).ToList(), null);
    }

    private static void XlsxWriteCells(string path, List<string> headers, List<List<string>> rows)
    {
        // The header is written as the first grid row, followed by the data rows, which may
        // include the type row.
        var grid = new List<List<string>> { headers };
        grid.AddRange(rows);
        XlsxHelper.WriteGrid(path, grid);
    }

    // --- 로그 표식 ---

    /// <summary>컬럼 목록 로그 표식 — 기본은 개수와 모양만, 상세 프로파일의 디버그 줄만 원문.</summary>
    private static string ColumnsForLog(IEnumerable<string?>? names, bool debugLine = false)
    {
        try
        {
            var list = names?.Select(n => n ?? string.Empty).ToList() ?? new List<string>();
            if (list.Count == 0) return "0개";
            var joined = string.Join(", ", list);
            // The raw list appears only in debug lines with detail on; otherwise only the count
            // and shape are logged, e.g. "3개·<shape>".
            return debugLine && AiObservation.DetailOn
                ? WorkflowRunTrace.Clip(joined, 200)
                : $"{list.Count}개·{LogPrivacy.ShapeTagged(joined)}";
        }
        catch (Exception e)
        {
            Log.Debug("[DataSheetExecutor] 컬럼 표식을 만들지 못함 — 「?」 ({Kind})", e.GetType().Name);
            return "?";
        }
    }

    /// <summary>시트 ID 로그 표식 — GUID는 그대로, 이름이면 모양만.</summary>
    private static string SheetIdForLog(string? id)
    {
        try
        {
            if (string.IsNullOrEmpty(id)) return "-";
            // GUIDs are logged as is; any other id, which may be a user-typed name, is logged by
            // shape only.
            return Guid.TryParse(id, out _) ? id : LogPrivacy.ShapeTagged(id);
        }
        catch (Exception e)
        {
            Log.Debug("[DataSheetExecutor] 시트 id 표식을 만들지 못함 — 「?」 ({Kind})", e.GetType().Name);
            return "?";
        }
    }

    /// <summary>컬럼 이름 로그 표식 — 기본은 모양만, 상세 프로파일의 디버그 줄만 원문.</summary>
    private static string ColumnForLog(string? name, bool debugLine = false)
    {
        try
        {
            if (string.IsNullOrEmpty(name)) return "-";
            // The raw name appears only in debug lines with detail on, clipped to 80 characters.
            return debugLine && AiObservation.DetailOn
                ? WorkflowRunTrace.Clip(name, 80)
                : LogPrivacy.ShapeTagged(name);
        }
        catch (Exception e)
        {
            Log.Debug("[DataSheetExecutor] 컬럼 이름 표식을 만들지 못함 — 「?」 ({Kind})", e.GetType().Name);
            return "?";
        }
    }

    /// <summary>
    /// Source is the context key the rows came from, used only in logs. NeedsMapping is true only
    /// for web_results.
    /// </summary>
    private sealed record AutoRows(IReadOnlyList<Dictionary<string, string>> Rows, bool NeedsMapping, string Source);
}
