/*
 * Drives a spreadsheet-like screen over a workflow's data sheets, showing this workflow's sheets
 * and also those of other workflows. Reload or ReloadRows fills the cached _sheets from the store,
 * and every read property (Visible, Current, Rows, Columns, Stats) is recomputed from that cache
 * together with the selected sheet, sort, scope and selection fields. Each edit sends the change
 * to the store under the sheet's owning workflow (OwnerOf) and then reloads the cache. CSV import
 * checks its result against the rows that newly appeared, and merging runs through
 * SheetLifecycleTool with caller-supplied hooks. The constructor loads nothing, so Reload must run
 * before any sheet data shows.
 */
using System.Diagnostics;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using Serilog;
using Lanrera.Windows.WorkflowEngine.Config;
using Lanrera.Windows.WorkflowEngine.Core;
using Lanrera.Windows.WorkflowEngine.Store;
using Lanrera.Windows.Views.Workflow.Model;
using Lanrera.Windows.Views.Workflow.NodeUI;
using Lanrera.Windows.Views.Workflow.SettingsPanels;
using Lanrera.Windows.ViewModels;

namespace Lanrera.Windows.Views.Workflow.Views;

public sealed class WorkflowDatabaseViewModel
{
    /// <summary>
    /// The workflow this screen opens for: new sheets are created under it, scope "current" filters
    /// by it, and OwnerOf falls back to it.
    /// </summary>
    private readonly string _workflowId;
    /// <summary>
    /// May be null; then LoadSheets empties the cache, and edit methods either refuse early or skip
    /// the store call through the null-conditional operator.
    /// </summary>
    private readonly WorkflowDataSheetStore? _store;
    private readonly WorkflowDefinition? _definition;
    /// <summary>
    /// Supplies every workflow definition so LoadSheets can add their sheets and names; when null,
    /// only this workflow's sheets and its own definition's name are loaded.
    /// </summary>
    private readonly Func<IReadOnlyList<WorkflowDefinition>>? _workflows;
    /// <summary>
    /// Needed for merging; CanMerge and MergeAsync both require it alongside the store.
    /// </summary>
    private readonly DatabaseMergeHooks? _mergeHooks;
    /// <summary>
    /// Kept as an id, not an index, so it can name a sheet that Visible currently hides; Current is
    /// then null.
    /// </summary>
    private string? _selectedSheetId;
    /// <summary>
    /// Null means rows appear in store order; sorting only changes display order, never the stored
    /// order.
    /// </summary>
    private string? _sortColumnId;
    /// <summary>
    /// False by default, so all workflows' sheets are listed, newest first.
    /// </summary>
    private bool _currentOnly;
    /// <summary>
    /// Identified by row and column ids so it survives re-sorting; PruneSelection drops it when
    /// either id disappears.
    /// </summary>
    private SheetCellPosition? _selectedCell;
    /// <summary>
    /// Message of the exception thrown inside the merge persist callback; the catch in MergeAsync
    /// compares against it to pick the persist-failure text.
    /// </summary>
    private const string PersistFailedMarker = "workflow_persist_failed";
    /// <summary>
    /// Replaced wholesale by LoadSheets; holds sheets from all loaded workflows regardless of
    /// scope.
    /// </summary>
    private List<WorkflowDataSheet> _sheets = new();
    /// <summary>
    /// Workflow id to display name, rebuilt on every load, used for owner tooltips.
    /// </summary>
    private readonly Dictionary<string, string> _workflowNames = new(StringComparer.Ordinal);
    private string _filterText = "";
    private bool _sortAscending = true;
    /// <summary>
    /// Used for Status columns whose own option list is empty; list position picks the palette
    /// slot.
    /// </summary>
    private readonly static List<string> DefaultStatusOptions = new() { "대기", "진행 중", "완료" };
    /// <summary>
    /// Indexed in step with StatusColorKeys: CellOf takes an index modulo this array's length and
    /// uses it on both, so the two arrays must stay the same length.
    /// </summary>
    private readonly static string[] StatusColors =
    {
        "#0088FF", "#FF8D28", "#34C759", "#FF383C", "#CB30E0",
        "#00C0E8", "#FF2D55", "#00C8B3", "#6155F5", "#00C3D0"
    };
    private readonly static string[] StatusColorKeys =
    {
        "LanreraSystemBlueBrush", "LanreraSystemOrangeBrush", "LanreraSystemGreenBrush", "LanreraSystemRedBrush", "LanreraSystemPurpleBrush",
        "LanreraSystemCyanBrush", "LanreraSystemPinkBrush", "LanreraSystemMintBrush", "LanreraSystemIndigoBrush", "LanreraSystemTealBrush"
    };
    /// <summary>
    /// Screen-only width overrides set by SetColumnWidth, keyed by column id alone and never
    /// written to the store.
    /// </summary>
    private readonly Dictionary<string, double> _columnWidths = new(StringComparer.Ordinal);
    /// <summary>
    /// Checked rows of the current sheet, cleared when another sheet is selected and trimmed to
    /// existing rows by PruneSelection.
    /// </summary>
    private readonly HashSet<string> _selectedRowIds = new(StringComparer.Ordinal);

    /// <summary>
    /// Only stores the arguments; nothing is loaded until Reload is called.
    /// </summary>
    public WorkflowDatabaseViewModel(
        string workflowId, WorkflowDataSheetStore? store, WorkflowDefinition? definition,
        Func<IReadOnlyList<WorkflowDefinition>>? workflows = null, DatabaseMergeHooks? mergeHooks = null)
    {
        _workflowId = workflowId;
        _store = store;
        _definition = definition;
        _workflows = workflows;
        _mergeHooks = mergeHooks;
    }

    public bool HasStore => _store is not null;

    /// <summary>
    /// Import paths of data-sheet nodes in node order, trimmed, with blanks dropped and duplicates
    /// removed case-insensitively, keeping the first spelling: "C:\a.csv" followed by "c:\A.csv "
    /// yields one entry "C:\a.csv".
    /// </summary>
    public IReadOnlyList<string> ConnectedFiles
    {
        get
        {
            if (_definition is null) return Array.Empty<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var files = new List<string>();
            foreach (var node in _definition.Nodes)
            {
                // Only the two data-sheet node kinds carry an import path.
                if (node.NodeType is not (WorkflowNodeType.ActionDataSheet or WorkflowNodeType.ActionBindingDataSheet)) continue;
                var path = (node.Config.DataSheetImportPath ?? "").Trim();
                // HashSet.Add returns false for a path already seen, so the later duplicate is
                // skipped.
                if (path.Length == 0 || !seen.Add(path)) continue;
                files.Add(path);
            }
            return files;
        }
    }

    /// <summary>연결된 파일이 지금 열리지 않는 칸을 가리키는지 점검해 칸 이름표에 다는 표식을 구한다.</summary>
    public async Task<IReadOnlyDictionary<string, ConnectedFileBadge>> InspectConnectedFilesAsync()
    {
        // Captured into a local so the background task works on this definition.
        var wf = _definition;
        if (wf is null) return new Dictionary<string, ConnectedFileBadge>();
        // File-system checks run on the thread pool; any exception is logged and turned into an
        // empty map, so the labels simply show no badges.
        try { return await Task.Run(() => InspectConnectedFiles(wf)); }
        catch (Exception error)
        {
            Log.Warning("[워크플로/DB] 연결 파일 끊김 점검 실패 — 표식 없이 wf={Wf} code={Code}",
                ActionLog.Id(_workflowId), error.GetType().Name);
            return new Dictionary<string, ConnectedFileBadge>();
        }
    }

    /// <summary>
    /// Uses the same filtering and deduplication as ConnectedFiles, then skips paths holding
    /// template variables and paths the node uses as output. Only paths with a problem get an
    /// entry, keyed case-insensitively, so a missing key means no badge.
    /// </summary>
    internal static IReadOnlyDictionary<string, ConnectedFileBadge> InspectConnectedFiles(WorkflowDefinition wf)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var badges = new Dictionary<string, ConnectedFileBadge>(StringComparer.OrdinalIgnoreCase);
        foreach (var node in wf.Nodes)
        {
            if (node.NodeType is not (WorkflowNodeType.ActionDataSheet or WorkflowNodeType.ActionBindingDataSheet)) continue;
            var path = (node.Config.DataSheetImportPath ?? "").Trim();
            if (path.Length == 0 || !seen.Add(path)) continue;
            if (path.Contains("{{", StringComparison.Ordinal)) continue; // 변수를 품은 경로는 점검하지 않는다
            // 읽어 들이는 쪽으로 쓰이는 경로만 본다
            if (LinkIntegrityTool.ResolveDirection("dataSheetImportPath", node, wf) !=
                LinkIntegrityTool.Direction.Input) continue;
            // A null reason means the path passed inspection.
            var reason = LinkIntegrityTool.InspectInputPath(path);
            if (reason is not { } r) continue;
            // An unmounted volume gets the drive icon; every other reason gets the warning
            // triangle, with localized text describing the reason.
            badges[path] = new ConnectedFileBadge(
                r == LinkIntegrityTool.Reason.VolumeNotMounted ? "externaldrive.badge.xmark" : "exclamationmark.triangle.fill",
                LinkIntegrityTool.LocalizedText(r));
        }
        return badges;
    }

    /// <summary>사이드바 시트 검색어 — 시트 이름에 대한 부분 일치 필터.</summary>
    public string FilterText
    {
        get => _filterText;
        // Null is stored as "", so SheetOptions never passes null to Contains.
        set => _filterText = value ?? "";
    }

    /// <summary>
    /// Keeps the selected sheet if it still exists anywhere in the cache, otherwise picks the first
    /// visible sheet, or null when none is visible. The existence check runs on all sheets, not
    /// Visible, so a sheet hidden by the scope stays selected.
    /// </summary>
    public void Reload()
    {
        LoadSheets();
        if (_selectedSheetId is null || _sheets.All(s => s.Id != _selectedSheetId))
            _selectedSheetId = Visible.FirstOrDefault()?.Id;
        // Runs after the sheet choice so the row and cell selection are checked against the sheet
        // now selected.
        PruneSelection();
    }

    /// <summary>행 화면을 다시 그린다 — 고른 시트는 그대로 둔다.</summary>
    public void ReloadRows()
    {
        // Unlike Reload it never re-picks the selected sheet; with a deleted sheet still selected,
        // Current becomes null.
        if (_store is null) return; // store가 없으면 LoadSheets가 화면을 비운다
        LoadSheets();
        PruneSelection();
    }

    /// <summary>
    /// Loads this workflow's sheets first, then every other workflow's, skipping this workflow's id
    /// so its sheets are not added twice.
    /// </summary>
    private void LoadSheets()
    {
        _workflowNames.Clear();
        if (_definition is not null) _workflowNames[_definition.Id] = _definition.Name;
        // Names are filled before this return, so tooltips still work without a store.
        if (_store is null) { _sheets = new(); return; }
        var all = new List<WorkflowDataSheet>(_store.LoadAllSheets(_workflowId));
        foreach (var wf in _workflows?.Invoke() ?? Array.Empty<WorkflowDefinition>())
        {
            _workflowNames[wf.Id] = wf.Name;
            if (wf.Id == _workflowId) continue;
            all.AddRange(_store.LoadAllSheets(wf.Id));
        }
        _sheets = all;
    }

    /// <summary>지금 보여 줄 시트 — 이 워크플로 것, 또는 전체(이름에 출처 표시).</summary>
    private List<WorkflowDataSheet> Visible => _currentOnly
        ? _sheets.Where(s => s.WorkflowId == _workflowId).ToList()
        : _sheets.OrderByDescending(s => s.UpdatedAt).ToList();

    /// <summary>
    /// Searches Visible, not the whole cache, so a selected sheet outside the current scope reads
    /// as no selection.
    /// </summary>
    private WorkflowDataSheet? Current
    {
        get
        {
            var id = _selectedSheetId;
            return id is null ? null : Visible.FirstOrDefault(s => s.Id == id);
        }
    }

    /// <summary>
    /// Edits must reach the sheet's owning workflow because other workflows' sheets are editable
    /// here; a null or unknown id falls back to this workflow.
    /// </summary>
    private string OwnerOf(string? sheetId) => (sheetId is null ? null : _sheets.FirstOrDefault(s => s.Id == sheetId)?.WorkflowId) ?? _workflowId;

    public bool HasSelectedSheet => Current is not null;

    public string SelectedSheetName => Current?.Name ?? "";
    public string? SelectedSheetId => _selectedSheetId;

    /// <summary>
    /// The id is not validated; an unknown id just makes Current null. The notice text is cleared
    /// as well.
    /// </summary>
    public void SelectSheet(string id)
    {
        _selectedSheetId = id;
        NoticeText = null;
        // 다른 시트에도 붙어 다닌다 — 선택해 둔 채 시트를 고치러 가면 Delete가 고르지 않은 행을 노린다
        _selectedRowIds.Clear();
        _selectedCell = null;
    }

    public string SidebarTitle => WorkflowLocalizer.L("");
    public bool CurrentOnly => _currentOnly;
    public string ScopeLabel => _currentOnly ? WorkflowLocalizer.L("wf.doc.scope.current") : WorkflowLocalizer.L("common.all");

    /// <summary>
    /// Scope changes leave the selected sheet as it is, so Current can become null until another
    /// sheet is chosen.
    /// </summary>
    public void ToggleScope() { _currentOnly = !_currentOnly; Log.Debug("[워크플로/DB] 시트 범위 → {Scope}", _currentOnly ? "current" : "all"); }
    public string SheetCountText => WorkflowLocalizer.L("wf.db.sheetCountFormat", Visible.Count);

    public string SidebarEmptyText => _store is null ? WorkflowLocalizer.L("wf.db.storeNotConnected") : WorkflowLocalizer.L("wf.db.h1");

    /// <summary>
    /// Filters Visible by a case-insensitive substring of the sheet name; a blank filter shows
    /// everything. The other-workflow flag is set only in the all-sheets scope.
    /// </summary>
    public IReadOnlyList<SheetOption> SheetOptions
        => (string.IsNullOrWhiteSpace(_filterText) ? Visible : Visible.Where(s => s.Name.Contains(_filterText, StringComparison.OrdinalIgnoreCase)))
            .Select(s => new SheetOption(
                s.Id, s.Name,
                WorkflowLocalizer.L("wf.db.sheetRowColumnFormat", s.RowCount, s.ColumnCount),
                s.Id == _selectedSheetId,
                IsOtherWorkflow: !_currentOnly && s.WorkflowId != _workflowId,
                OwnerTooltip: OwnerTooltip(s.WorkflowId)))
            .ToList();

    /// <summary>
    /// Uses the loaded workflow name, or a localized "unknown" when the id is not in the map.
    /// </summary>
    private string OwnerTooltip(string workflowId)
        => WorkflowLocalizer.L("wf.db.sheetOwnerTooltip", _workflowNames.TryGetValue(workflowId, out var name) ? name : WorkflowLocalizer.L("wf.db.sheetOwnerUnknown"));

    /// <summary>
    /// Builds one header per column of the current sheet, or an empty list without one. The sorted
    /// column shows its direction as a text arrow, a symbol name and a chevron; the others show the
    /// neutral sort symbol and no chevron.
    /// </summary>
    public IReadOnlyList<SheetColumnHead> Columns => Current?.Columns.Select(c =>
    {
        var iconName = WorkflowConfigEnumUI.IconName(c.Type);
        return new SheetColumnHead(
            c.Id,
            c.Name,
            NodeIconGlyph.Glyph(iconName),
            WorkflowConfigEnumUI.ColorHex(c.Type),
            WidthOf(c),
            _sortColumnId == c.Id ? (_sortAscending ? "▲" : "▼") : "⇅",
            // 정렬 방향을 색이 아닌 도형으로도
            Symbol: iconName,
            SortSymbol: _sortColumnId == c.Id ? (_sortAscending ? "chevron.up" : "chevron.down") : "arrow.up.arrow.down",
            SortedChevron: _sortColumnId == c.Id ? (_sortAscending ? "chevron.up" : "chevron.down") : "",
            ColorKey: WorkflowConfigEnumUI.ColorKey(c.Type));
    }).ToList() ?? new();

    /// <summary>
    /// Screen override first, then the stored width only when above 60, else 160. Stored 50 gives
    /// 160, stored 200 gives 200, and an override of 90 gives 90 regardless.
    /// </summary>
    private double WidthOf(DataSheetColumn c)
        => _columnWidths.TryGetValue(c.Id, out var w) ? w : (c.Width is > 60 ? c.Width.Value : 160);

    /// <summary>표시 순서. 정렬은 화면에만 건다 — 행 순서는 공들여 만든 것이라 보기 조작으로 바꾸지 않는다.</summary>
    private List<DataSheetRow> SortedRows(WorkflowDataSheet sheet)
    {
        // Without a sort column, the rows come back as a copy in stored order.
        if (_sortColumnId is not { } sortCol) return sheet.Rows.ToList();
        // Natural comparison under the current culture; a row missing the cell sorts as "".
        var comparer = Comparer<string>.Create((x, y) => NaturalText.Compare(x, y, CultureInfo.CurrentCulture));
        // OrderBy and OrderByDescending are stable, so rows with equal values keep their stored
        // order.
        return (_sortAscending
            ? sheet.Rows.OrderBy(r => r.Cells.GetValueOrDefault(sortCol) ?? "", comparer)
            : sheet.Rows.OrderByDescending(r => r.Cells.GetValueOrDefault(sortCol) ?? "", comparer)).ToList();
    }

    /// <summary>
    /// Rebuilt on every read: sorted rows, one cell per column in column order, plus a mail badge
    /// only for rows that have a mail status.
    /// </summary>
    public IReadOnlyList<SheetRowView> Rows
    {
        get
        {
            if (Current is not { } sheet) return Array.Empty<SheetRowView>();
            return SortedRows(sheet).Select(r =>
            {
                var id = r.Id;
                var cells = sheet.Columns.Select(c => CellOf(r, c)).ToList();
                return new SheetRowView(id, cells, r.MailStatus is { } status ? MailStatusOf(status) : null);
            }).ToList();
        }
    }

    /// <summary>
    /// A missing cell reads as ""; empty cells display "—" and get no status color.
    /// </summary>
    private static SheetCell CellOf(DataSheetRow r, DataSheetColumn c)
    {
        var val = r.Cells.GetValueOrDefault(c.Id) ?? "";
        // Only Status columns carry options: the column's own list when non-empty, else the
        // defaults.
        var options = c.Type == DataSheetColumnType.Status
            ? (c.StatusOptions is { Count: > 0 } list ? c.StatusOptions : DefaultStatusOptions)
            : (IReadOnlyList<string>)Array.Empty<string>();
        SheetCellLook look = c.Type switch
        {
            DataSheetColumnType.Status => SheetCellLook.Status,
            DataSheetColumnType.Url => SheetCellLook.Url,
            DataSheetColumnType.Email => SheetCellLook.Email,
            DataSheetColumnType.Number => SheetCellLook.Number,
            _ => SheetCellLook.Text
        };
        var empty = val.Length == 0;
        string? statusColor = null;
        string? statusColorKey = null;
        // The color follows the value's position in the options, wrapping every 10 entries. With
        // 12 options the eleventh (index 10) gets palette slot 0, and a value not in the list
        // (IndexOf gives -1) also gets slot 0.
        if (look == SheetCellLook.Status && !empty)
        {
            var idx = options.ToList().IndexOf(val);
            var paletteIndex = (idx < 0 ? 0 : idx) % StatusColors.Length;
            statusColor = StatusColors[paletteIndex];
            statusColorKey = StatusColorKeys[paletteIndex];
        }
        // The raw value stays alongside the display text, so editing sees "" rather than the dash.
        return new SheetCell(
            c.Id, val,
            options,
            ForegroundHex(c.Type),
            look,
            empty ? "—" : val,
            empty,
            StatusColorHex: statusColor,
            LinkTarget: look == SheetCellLook.Url && !empty ? LinkTargetOf(val) : null,
            ForegroundKey: ForegroundKey(c.Type),
            StatusColorKey: statusColorKey);
    }

    /// <summary>열기를 제안할 주소 — 서식표와 같은 판정.</summary>
    internal static Uri? LinkTargetOf(string value)
    {
        // Only spaces and tabs are trimmed before the check.
        var trimmed = value.Trim(' ', '\t');
        if (trimmed.Length == 0) return null;
        // 꼴만 받는 에디터가 있어 묻지 않은 주소엔 덧붙인다
        var candidate = trimmed.StartsWith("http://", StringComparison.Ordinal) || trimmed.StartsWith("https://", StringComparison.Ordinal)
            ? trimmed : "https://" + trimmed;
        return Uri.TryCreate(candidate, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
            ? uri : null;
    }

    /// <summary>
    /// Any status not listed, including pending, falls to the clock badge in gray.
    /// </summary>
    private static SheetMailStatus MailStatusOf(MailTrackingStatus status) => status switch
    {
        MailTrackingStatus.Sent => new(WorkflowLocalizer.L("wf.dataSheet.mailStatus.sent"), "paperplane.fill", "#0088FF", "LanreraSystemBlueBrush"),
        MailTrackingStatus.Delivered => new(WorkflowLocalizer.L("wf.dataSheet.mailStatus.delivered"), "checkmark", "#00C0E8", "LanreraSystemCyanBrush"),
        MailTrackingStatus.Opened => new(WorkflowLocalizer.L("wf.dataSheet.mailStatus.opened"), "envelope.open.fill", "#34C759", "LanreraSystemGreenBrush"),
        MailTrackingStatus.Replied => new(WorkflowLocalizer.L("wf.dataSheet.mailStatus.replied"), "arrowshape.turn.up.left.fill", "#00C8B3", "LanreraSystemMintBrush"),
        MailTrackingStatus.Bounced => new(WorkflowLocalizer.L("wf.dataSheet.mailStatus.bounced"), "exclamationmark.triangle.fill", "#FF383C", "LanreraSystemRedBrush"),
        MailTrackingStatus.NoResponse => new(WorkflowLocalizer.L("wf.dataSheet.mailStatus.noResponse"), "questionmark.circle", "#FF8D28", "LanreraSystemOrangeBrush"),
        _ => new(WorkflowLocalizer.L("wf.dataSheet.mailStatus.pending"), "clock", "#8E8E93", "LanreraSystemGrayBrush")
    };

    /// <summary>
    /// True only when the current sheet has at least one row with a mail status; false without a
    /// sheet.
    /// </summary>
    public bool HasMailStatusColumn => Current?.Rows.Any(r => r.MailStatus is not null) == true;
    public string MailStatusHeader => WorkflowLocalizer.L("");

    /// <summary>
    /// Only Url columns get a link-colored foreground; every other type uses the default.
    /// </summary>
    private static string? ForegroundHex(DataSheetColumnType type) => type == DataSheetColumnType.Url ? "#0088FF" : null;

    private static string? ForegroundKey(DataSheetColumnType type) => type == DataSheetColumnType.Url ? "LanreraSystemBlueBrush" : null;

    /// <summary>
    /// The sort text appears only when the sort column still exists in the current sheet; the
    /// selection count appears only when rows are checked.
    /// </summary>
    public SheetStats Stats
    {
        get
        {
            var sortName = Current is { } c && _sortColumnId is { } sc
                ? c.Columns.FirstOrDefault(col => col.Id == sc)?.Name : null;
            return new(
                WorkflowLocalizer.L("wf.dataSheet.rowsFormat", Current?.RowCount ?? 0), WorkflowLocalizer.L("wf.db.columnsWithDotFormat", Current?.ColumnCount ?? 0),
                sortName is null ? null : WorkflowLocalizer.L("wf.db.stats.sortedByFormat", sortName, _sortAscending ? "↑" : "↓"),
                _selectedRowIds.Count > 0 ? WorkflowLocalizer.L("wf.db.selectedCountFormat", _selectedRowIds.Count) : null,
                sortName is null ? null : (_sortAscending ? "arrow.up" : "arrow.down"),
                sortName);
        }
    }

    /// <summary>
    /// Clicking the same column cycles ascending, then descending, then off; a different column
    /// always starts ascending.
    /// </summary>
    public void ToggleSort(string columnId)
    {
        if (_sortColumnId == columnId) { if (_sortAscending) _sortAscending = false; else _sortColumnId = null; return; }
        _sortColumnId = columnId;
        _sortAscending = true;
    }

    /// <summary>
    /// The menu actions only change fields when invoked, so the caller must read Rows and Columns
    /// again afterwards.
    /// </summary>
    public IReadOnlyList<SheetMenuItem> SortMenu(string columnId)
    {
        if (_sortColumnId == columnId)
            return new SheetMenuItem[]
            {
                new(WorkflowLocalizer.L(_sortAscending ? "wf.db.sortDescending" : "wf.db.sortAscending"),
                    _sortAscending ? "arrow.down" : "arrow.up", () => { _sortAscending = !_sortAscending; }),
                new(WorkflowLocalizer.L("wf.db.h12"), "xmark", () => _sortColumnId = null),
            };
        // For an unsorted column, both choices set it as the sort column with an explicit
        // direction.
        return new SheetMenuItem[]
        {
            new(WorkflowLocalizer.L("wf.db.h13"), "arrow.up", () => { _sortColumnId = columnId; _sortAscending = true; }),
            new(WorkflowLocalizer.L("wf.db.h14"), "arrow.down", () => { _sortColumnId = columnId; _sortAscending = false; }),
        };
    }

    public SheetCellPosition? SelectedCell => _selectedCell;

    /// <summary>
    /// Neither id is checked here; PruneSelection or MoveCellSelection later replaces an invalid
    /// position.
    /// </summary>
    public void SelectCell(string rowId, string columnId) => _selectedCell = new(rowId, columnId);

    /// <summary>
    /// Moves within the displayed, sorted order. A missing or stale selection starts from the first
    /// cell before the delta applies, and both indices are clamped. With 3 rows at the last row, +1
    /// stays there; with no selection, (1, 0) lands on row 1, column 0. Returns false only without
    /// a sheet or when it has no rows or no columns.
    /// </summary>
    public bool MoveCellSelection(int rowDelta, int colDelta)
    {
        if (Current is not { } sheet) return false;
        var rows = SortedRows(sheet);
        if (rows.Count == 0 || sheet.Columns.Count == 0) return false;

        var rowIndex = 0;
        var colIndex = 0;
        if (_selectedCell is { } sel)
        {
            var ri = rows.FindIndex(x => x.Id == sel.RowId);
            var ci = sheet.Columns.FindIndex(x => x.Id == sel.ColumnId);
            if (ri >= 0 && ci >= 0) { rowIndex = ri; colIndex = ci; }
        }
        var newRow = Math.Clamp(rowIndex + rowDelta, 0, rows.Count - 1);
        var newCol = Math.Clamp(colIndex + colDelta, 0, sheet.Columns.Count - 1);
        _selectedCell = new(rows[newRow].Id, sheet.Columns[newCol].Id);
        return true;
    }

    public void ClearSelection()
    {
        _selectedCell = null;
        _selectedRowIds.Clear();
    }

    public bool IsRowSelected(string rowId) => _selectedRowIds.Contains(rowId);

    public void ToggleRowSelected(string rowId)
    {
        // Remove fails for an id not present, which is when it gets added.
        if (!_selectedRowIds.Remove(rowId)) _selectedRowIds.Add(rowId);
    }

    /// <summary>
    /// Clears when exactly every row is already checked, otherwise checks every row and nothing
    /// else. On an empty sheet both sets are empty, so it clears.
    /// </summary>
    public void ToggleSelectAll()
    {
        var all = Current?.Rows.Select(r => r.Id).ToHashSet(StringComparer.Ordinal) ?? new HashSet<string>();
        if (_selectedRowIds.SetEquals(all)) { _selectedRowIds.Clear(); return; }
        _selectedRowIds.Clear();
        _selectedRowIds.UnionWith(all);
    }

    /// <summary>
    /// False for a sheet with no rows, so the select-all box is not shown as checked on an empty
    /// sheet.
    /// </summary>
    public bool AllRowsSelected => Current is { Rows.Count: > 0 } sheet && sheet.Rows.All(r => _selectedRowIds.Contains(r.Id));

    public string CopyCellLabel => WorkflowLocalizer.L("wf.db.copyCell");
    public string CopyRowLabel => WorkflowLocalizer.L("wf.db.copyRow");

    /// <summary>
    /// Returns false when the row is not on the current sheet or the cell is empty, so an empty
    /// value never overwrites the clipboard.
    /// </summary>
    public bool CopyCell(string rowId, string columnId)
    {
        // 지금 보이는 시트에 없는 행이면 베끼지 않는다
        if (Current?.Rows.FirstOrDefault(r => r.Id == rowId) is not { } row)
        {
            Log.Information("[워크플로/DB] 셀 복사 → not_found row={Row}", ActionLog.Id(rowId));
            return false;
        }
        var text = row.Cells.GetValueOrDefault(columnId) ?? "";
        if (text.Length == 0)
        {
            Log.Debug("[워크플로/DB] 셀 복사 → empty row={Row} col={Col}", ActionLog.Id(rowId), ActionLog.Id(columnId));
            return false;
        }
        return PutOnClipboard("셀 복사", text, rowId);
    }

    /// <summary>
    /// False when no cell is selected.
    /// </summary>
    public bool CopySelectedCell() => _selectedCell is { } sel && CopyCell(sel.RowId, sel.ColumnId);

    /// <summary>
    /// Copies the row's values in column order, joined by tabs and without a header, so a
    /// spreadsheet pastes them across cells. A row of empty cells still copies as tabs.
    /// </summary>
    public bool CopyRow(string rowId)
    {
        if (Current?.Rows.FirstOrDefault(r => r.Id == rowId) is not { } row)
        {
            Log.Information("[워크플로/DB] 행 복사 → not_found row={Row}", ActionLog.Id(rowId));
            return false;
        }
        // Current is non-null here because the row was just found in it.
        var text = string.Join("\t", Current.Columns.Select(c => row.Cells.GetValueOrDefault(c.Id) ?? ""));
        return PutOnClipboard("행 복사", text, rowId);
    }

    /// <summary>
    /// Returns false without touching the clipboard when the shell service is unavailable.
    /// </summary>
    private static bool PutOnClipboard(string what, string text, string rowId)
    {
        if (!UserShell.IsAvailable)
        {
            Log.Warning("[워크플로/DB] {What} → no_clipboard row={Row}", what, ActionLog.Id(rowId));
            return false;
        }
        UserShell.CopyText(text);
        Log.Information("[워크플로/DB] {What} → ok row={Row} chars={Chars}", what, ActionLog.Id(rowId), text.Length);
        return true;
    }

    /// <summary>
    /// Keeps only checked ids that are rows of the current sheet, so with no sheet every check is
    /// dropped.
    /// </summary>
    private void PruneSelection()
    {
        var ids = Current?.Rows.Select(r => r.Id).ToHashSet(StringComparer.Ordinal) ?? new HashSet<string>();
        _selectedRowIds.IntersectWith(ids);
        // The null-forgiving access runs only after the row id was found, which requires a current
        // sheet; without one, the set is empty and the first test already clears the cell.
        if (_selectedCell is { } sel && (!ids.Contains(sel.RowId) || Current!.Columns.All(c => c.Id != sel.ColumnId)))
            _selectedCell = null;
    }

    /// <summary>
    /// The proposed number is this workflow's sheet count plus one: with two sheets it tries "새 시트
    /// 3". The store may pick another name when that one is taken, reported through RenamedFrom.
    /// </summary>
    public void CreateSheet()
    {
        if (_store is null) { RefusedForLog("시트 생성", "-", "no_store"); return; }
        var nextNumber = _sheets.Count(s => s.WorkflowId == _workflowId) + 1;
        var candidate = $"새 시트 {nextNumber}";

        var outcome = _store.CreateSheetWithOutcome(_workflowId, candidate, new()
        {
            new() { Name = "이름", Type = DataSheetColumnType.Text },
            new() { Name = "이메일", Type = DataSheetColumnType.Email }
        });
        var sheet = outcome.Sheet;
        Log.Information("[워크플로/DB] 시트 생성 → ok wf={Wf} sheet={Sheet} 시트 {N}개째 번호붙음={Renamed}",
            ActionLog.Id(_workflowId), ActionLog.Id(sheet.Id), nextNumber, outcome.RenamedFrom is not null);
        // Set before Reload so Reload finds the new sheet and keeps it selected.
        _selectedSheetId = sheet.Id;
        Reload();

        if (outcome.RenamedFrom is { } from)
            ShowNotice(WorkflowLocalizer.L("wf.db.create.renamed", from, sheet.Name));
    }

    /// <summary>
    /// Deletion goes to the owning workflow. The store refuses while nodes still use the sheet, and
    /// the number of such nodes is only logged.
    /// </summary>
    public void DeleteSheet(string sheetId)
    {
        if (_store is null) { RefusedForLog("시트 삭제", sheetId, "no_store"); return; }
        // Captured before deletion so the log can still report its name and size.
        var sheet = _sheets.FirstOrDefault(s => s.Id == sheetId);
        var ownerId = OwnerOf(sheetId);
        if (!_store.TryDeleteSheet(ownerId, sheetId, out var hits))
        {
            Log.Warning("[워크플로/DB] 시트 삭제 거절 — 노드 {N}곳이 이 시트를 쓴다 wf={Wf} sheet={Sheet}",
                hits.Count, ActionLog.Id(ownerId), ActionLog.Id(sheetId));
            return;
        }
        Log.Information("[워크플로/DB] 시트 삭제 → done wf={Wf} sheet={Sheet} name={Name} rows={Rows} cols={Cols} 목록에있었음={Found}",
            ActionLog.Id(ownerId), ActionLog.Id(sheetId), ActionLog.Name(sheet?.Name), sheet?.RowCount ?? 0, sheet?.ColumnCount ?? 0, sheet is not null);
        // Clearing the id lets Reload fall back to the first visible sheet.
        if (_selectedSheetId == sheetId) _selectedSheetId = null;
        Reload();
    }

    /// <summary>
    /// The name is trimmed; an empty result is refused, and the current name is a no-op.
    /// </summary>
    public void RenameSheet(string sheetId, string newName)
    {
        var name = (newName ?? "").Trim();
        if (name.Length == 0) { RefusedForLog("시트 이름 변경", sheetId, "empty_name"); return; }
        var current = _sheets.FirstOrDefault(s => s.Id == sheetId)?.Name;
        if (current == name) { Log.Debug("[워크플로/DB] 시트 이름 변경 무시 — 같은 이름 sheet={Sheet}", ActionLog.Id(sheetId)); return; }
        // A false result from the store means a duplicate name or a missing sheet, and the user
        // sees the duplicate-name notice; without a store the store call is skipped.
        if (_store is not null && !_store.RenameSheet(OwnerOf(sheetId), sheetId, name))
        {
            RefusedForLog("시트 이름 변경", sheetId, "duplicate_or_missing");
            ShowNotice(WorkflowLocalizer.L("wf.db.sheet.duplicateName", name));
            return;
        }
        Log.Information("[워크플로/DB] 시트 이름 변경 sheet={Sheet} {Old}→{New} store={Store}",
            ActionLog.Id(sheetId), ActionLog.Name(current), ActionLog.Name(name), _store is not null);
        Reload();
    }

    /// <summary>
    /// Adds a row with no cell values; a null result (no store or a store refusal) is logged as a
    /// failure, and the rows are reloaded either way.
    /// </summary>
    public void AddRow()
    {
        if (_selectedSheetId is not { } id)
        {
            RefusedForLog("행 추가", "-", "no_sheet");
            return;
        }
        var row = _store?.AddRow(OwnerOf(id), id, new());
        Log.Information("[워크플로/DB] 행 추가 sheet={Sheet} → row={Row}", ActionLog.Id(id), row is null ? "(실패)" : ActionLog.Id(row.Id));
        ReloadRows();
    }
    /// <summary>
    /// Like the other row edits, it runs against the selected sheet's id and the owner of that
    /// sheet.
    /// </summary>
    public void DuplicateRow(string rowId) => MutateRow("행 복제", rowId, id => _store?.DuplicateRow(OwnerOf(id), id, rowId));
    /// <summary>
    /// Asks for confirmation first; declining does nothing and logs nothing.
    /// </summary>
    public void DeleteRow(string rowId)
    {
        if (_selectedSheetId is not { })
        {
            RefusedForLog("행 삭제", rowId, "no_sheet");
            return;
        }
        if (IrreversibleConfirm.Ask("workflow.sheet.row.delete", WorkflowLocalizer.L("wf.db.h22"),
                WorkflowLocalizer.L("wf.db.alert.deleteRowMessage"), WorkflowLocalizer.L("common.delete")))
            MutateRow("행 삭제", rowId, id => _store?.DeleteRow(OwnerOf(id), id, rowId));
    }
    /// <summary>
    /// Moves the row in stored order, which differs from what the user sees while a sort is on.
    /// </summary>
    public void MoveRow(string rowId, bool up) => MutateRow(up ? "행 위로" : "행 아래로", rowId, id => _store?.MoveRow(OwnerOf(id), id, rowId, up ? WorkflowDataSheetStore.MoveDirection.Up : WorkflowDataSheetStore.MoveDirection.Down));
    /// <summary>
    /// Needs both a selected id and a visible current sheet; unlike the other edits it does not
    /// reload afterwards.
    /// </summary>
    public void UpdateCell(string rowId, string columnId, string value)
    {
        if (_selectedSheetId is not { } id || Current is not { } sheet)
        { Log.Debug("[워크플로/DB] 셀 저장 무시 — 고른 시트 없음 row={Row}", ActionLog.Id(rowId)); return; }
        // 화면에 없는 행이거나 값이 그대로면 저장하지 않는다
        var current = sheet.Rows.FirstOrDefault(r => r.Id == rowId);
        // A missing cell compares as "", so writing "" to a never-filled cell is skipped.
        if (current is null || (current.Cells.GetValueOrDefault(columnId) ?? "") == value)
        {
            Log.Debug("[워크플로/DB] 셀 저장 생략 — {Reason} sheet={Sheet} row={Row}",
                current is null ? "row_not_found" : "unchanged", ActionLog.Id(id), ActionLog.Id(rowId));
            return;
        }
        // Sends only the edited column, so the row's other cells are not part of this update.
        _store?.UpdateRow(OwnerOf(id), id, rowId, new() { [columnId] = value });
        Log.Debug("[워크플로/DB] 셀 저장 sheet={Sheet} row={Row} col={Col} value={Value}",
            ActionLog.Id(id), ActionLog.Id(rowId), ActionLog.Id(columnId), ActionLog.Text(value));
    }

    /// <summary>
    /// Shared path for row edits: refuse without a selected sheet, run the store action with the
    /// sheet id, log, then reload rows.
    /// </summary>
    private void MutateRow(string what, string rowId, Action<string> act)
    {
        if (_selectedSheetId is not { } id)
        {
            RefusedForLog(what, rowId, "no_sheet");
            return;
        }
        act(id);
        Log.Information("[워크플로/DB] {What} sheet={Sheet} row={Row}", what, ActionLog.Id(id), ActionLog.Id(rowId));
        ReloadRows();
    }

    /// <summary>
    /// Logs at information level only; callers that want the user informed show a notice
    /// themselves.
    /// </summary>
    private static void RefusedForLog(string what, string target, string reason)
        => Log.Information("[워크플로/DB] {What} 거절 reason={Reason} target={Target}", what, reason, ActionLog.Id(target));

    /// <summary>
    /// Names the new Text column after the next position: a sheet with 3 columns gets "열 4".
    /// </summary>
    public void AddColumn()
    {
        if (_selectedSheetId is not { } id || Current is not { } sheet)
        {
            RefusedForLog("열 추가", "-", "no_sheet");
            return;
        }
        _store?.AddColumn(OwnerOf(id), id, new() { Name = $"열 {sheet.Columns.Count + 1}", Type = DataSheetColumnType.Text });
        Log.Information("[워크플로/DB] 열 추가 sheet={Sheet} → 열 {N}개째", ActionLog.Id(id), sheet.Columns.Count + 1);
        ReloadRows();
    }
    /// <summary>
    /// The empty-name reason wins when both checks fail.
    /// </summary>
    public void RenameColumn(string columnId, string newName)
    {
        var name = (newName ?? "").Trim();
        if (_selectedSheetId is not { } id || name.Length == 0)
        {
            RefusedForLog("열 이름 변경", columnId, name.Length == 0 ? "empty_name" : "no_sheet");
            return;
        }
        // Null when the column is not on the current sheet, which then never counts as the same
        // name.
        var current = Current?.Columns.FirstOrDefault(c => c.Id == columnId)?.Name;
        if (current == name) { Log.Debug("[워크플로/DB] 열 이름 변경 무시 — 같은 이름 col={Col}", ActionLog.Id(columnId)); return; }
        // 예약된 이름은 열 이름으로 쓰지 않는다
        if (SheetIntegrityTool.RejectedReservedNames(new[] { name }).Count > 0)
        {
            RefusedForLog("열 이름 변경", columnId, "reserved_name");
            return;
        }
        // A false result from the store is treated as a duplicate name or a missing column.
        if (_store is not null && !_store.RenameColumn(OwnerOf(id), id, columnId, name))
        {
            RefusedForLog("열 이름 변경", columnId, "duplicate_or_missing");
            ShowNotice(WorkflowLocalizer.L("wf.db.column.duplicateName", name));
            return;
        }
        Log.Information("[워크플로/DB] 열 이름 변경 sheet={Sheet} col={Col} {Old}→{New}",
            ActionLog.Id(id), ActionLog.Id(columnId), ActionLog.Name(current), ActionLog.Name(name));
        ReloadRows();
    }

    /// <summary>열 타입을 어떤 것으로 바꿀 수 있는지 — 지금 타입에는 표식을 단다.</summary>
    public IReadOnlyList<ColumnTypeOption> ColumnTypeOptions(string columnId)
    {
        // Null when the column is not found, so no option is marked current.
        var current = Current?.Columns.FirstOrDefault(c => c.Id == columnId)?.Type;
        // Lists every column type in enum order; the key is the enum name, which ChangeColumnType
        // parses back.
        return Enum.GetValues<DataSheetColumnType>()
            .Select(t => new ColumnTypeOption(
                t.ToString(),
                WorkflowConfigEnumUI.DisplayName(t),
                current == t,
                // 메뉴에 붙는 그림표는 칸 이름표 머리말과 같은 그림을 쓴다
                WorkflowConfigEnumUI.IconName(t)))
            .ToList();
    }

    /// <summary>
    /// Parses the key with Enum.TryParse case-sensitively, as returned by ColumnTypeOptions.
    /// </summary>
    public void ChangeColumnType(string columnId, string typeKey)
    {
        if (_selectedSheetId is not { } id)
        {
            RefusedForLog("열 타입 변경", columnId, "no_sheet");
            return;
        }
        if (!Enum.TryParse<DataSheetColumnType>(typeKey, out var type))
        {
            RefusedForLog("열 타입 변경", columnId, "unknown_type");
            return;
        }
        // Read before the change, for the log.
        var old = Current?.Columns.FirstOrDefault(c => c.Id == columnId)?.Type;
        _store?.ChangeColumnType(OwnerOf(id), id, columnId, type);
        Log.Information("[워크플로/DB] 열 타입 변경 sheet={Sheet} col={Col} {Old}→{New}",
            ActionLog.Id(id), ActionLog.Id(columnId), old?.ToString() ?? "-", type);
        ReloadRows();
    }

    /// <summary>
    /// Left maps to the store's Up direction and right to Down.
    /// </summary>
    public void MoveColumn(string columnId, bool left)
    {
        if (_selectedSheetId is not { } id)
        {
            RefusedForLog("열 이동", columnId, "no_sheet");
            return;
        }
        _store?.MoveColumn(OwnerOf(id), id, columnId, left ? WorkflowDataSheetStore.MoveDirection.Up : WorkflowDataSheetStore.MoveDirection.Down);
        Log.Information("[워크플로/DB] 열 이동 sheet={Sheet} col={Col} dir={Dir}", ActionLog.Id(id), ActionLog.Id(columnId), left ? "left" : "right");
        ReloadRows();
    }
    /// <summary>
    /// Counts the rows with a non-empty value in the column so the confirmation can say how much
    /// data goes with it.
    /// </summary>
    public void RemoveColumn(string columnId)
    {
        if (_selectedSheetId is not { } id)
        {
            RefusedForLog("열 삭제", columnId, "no_sheet");
            return;
        }
        var col = Current?.Columns.FirstOrDefault(c => c.Id == columnId);
        // Zero when there is no current sheet.
        var filledCount = Current?.Rows.Count(r => !string.IsNullOrEmpty(r.Cells.GetValueOrDefault(columnId))) ?? 0;
        if (!IrreversibleConfirm.Ask("workflow.sheet.column.delete", WorkflowLocalizer.L("wf.db.h18"),
                WorkflowLocalizer.L("wf.db.alert.deleteColumnMessage", col?.Name ?? string.Empty, filledCount), WorkflowLocalizer.L("common.delete")))
            return;
        _store?.RemoveColumn(OwnerOf(id), id, columnId);
        Log.Information("[워크플로/DB] 열 삭제 sheet={Sheet} col={Col} name={Name} type={Type} 채운행={Filled}",
            ActionLog.Id(id), ActionLog.Id(columnId), ActionLog.Name(col?.Name), col?.Type.ToString() ?? "-", filledCount);
        ReloadRows();
    }

    /// <summary>
    /// The width changes only on screen, applies only to a column of the current sheet, and is
    /// raised to at least 80, so a request of 50 stores 80.
    /// </summary>
    public void SetColumnWidth(string columnId, double width)
    {
        if (Current is not { } sheet) return;
        if (sheet.Columns.All(c => c.Id != columnId))
        { Log.Debug("[워크플로/DB] 열 폭 무시 — 없는 col={Col}", ActionLog.Id(columnId)); return; }
        _columnWidths[columnId] = Math.Max(80, width);
        Log.Debug("[워크플로/DB] 열 폭(화면) sheet={Sheet} col={Col} width={Width:0}",
            ActionLog.Id(sheet.Id), ActionLog.Id(columnId), _columnWidths[columnId]);
    }

    /// <summary>가져오기/내보내기 실패를 화면에 띄운다.</summary>
    public string? NoticeText { get; private set; }

    /// <summary>알림 창으로 보인다. 넘어가려면 확인을 누른다.</summary>
    private void ShowNotice(string message) => UserPrompt.Notify(NoticeTitle, message, OkLabel);

    /// <summary>CSV 텍스트를 현재 시트에 넣는다.</summary>
    public void ImportCsv(string csvText)
    {
        // Null text is passed on as empty, which parsing then reports as empty; "-" is the file
        // tag for text that came from no file.
        if (_store is null || _selectedSheetId is not { } id)
        {
            RefusedForLog("CSV 가져오기", _selectedSheetId ?? "-", _store is null ? "no_store" : "no_sheet");
            return;
        }
        ImportCsvCore(id, csvText ?? string.Empty, "-");
    }

    /// <summary>
    /// 파일에서 읽어 넣는다 — 인코딩을 점검한다.
    /// </summary>
    /// <param name="path">화면이 대화상자에서 건넨 경로 — 파일 선택창을 다시 띄우지 않는다.</param>
    /// <param name="picked">대화상자에서 파일을 골랐는지 — 거짓이면 취소로 본다.</param>
    public bool ImportCsvFromFile(string? path, bool picked = true)
    {
        // Checks run in order: cancelled dialog, missing store or sheet, blank path, read error,
        // undecodable bytes; each failure returns false, and all but the first two set NoticeText.
        if (!picked)
        {
            Log.Information("[워크플로/DB] CSV 가져오기 → cancelled sheet={Sheet}", ActionLog.Id(_selectedSheetId));
            return false;
        }
        if (_store is null || _selectedSheetId is not { } id)
        {
            RefusedForLog("CSV 가져오기", _selectedSheetId ?? "-", _store is null ? "no_store" : "no_sheet");
            return false;
        }
        if (string.IsNullOrWhiteSpace(path))
        {
            Log.Warning("[워크플로/DB] CSV 가져오기 거절 stage=read code=no_local_path sheet={Sheet} file=- rows=0", ActionLog.Id(id));
            NoticeText = WorkflowLocalizer.L("wf.datasheet.linkedFileReadFailed", "—");
            return false;
        }
        string text;
        // Decode returns null when it cannot settle on an encoding, handled below apart from read
        // exceptions.
        try { text = CSVTableTool.Decode(File.ReadAllBytes(path)); }
        catch (Exception error)
        {
            Log.Warning(error, "[워크플로/DB] CSV 가져오기 거절 stage=read code={Code} sheet={Sheet} file={File} rows=0",
                ActionLog.Code(error), ActionLog.Id(id), ActionLog.File(path));
            // Only the file name reaches the notice, never the full path.
            NoticeText = WorkflowLocalizer.L("wf.datasheet.linkedFileReadFailed", SafeFileName(path));
            return false;
        }
        if (text is null)
        {
            Log.Warning("[워크플로/DB] CSV 가져오기 거절 stage=read code=undecodable sheet={Sheet} file={File} rows=0 — 글자 인코딩을 정하지 못함",
                ActionLog.Id(id), ActionLog.File(path));
            NoticeText = WorkflowLocalizer.L("wf.datasheet.linkedFileReadFailed", SafeFileName(path));
            return false;
        }
        return ImportCsvCore(id, text, ActionLog.File(path));
    }

    /// <summary>
    /// Parses, works out how many data rows to expect, imports, and then checks that this many rows
    /// really arrived before reporting success. Every failure sets NoticeText and returns false;
    /// success clears it.
    /// </summary>
    private bool ImportCsvCore(string sheetId, string text, string fileTag)
    {
        List<List<string>> parsed;
        try { parsed = WorkflowDataSheetStore.ParseCsv(text); }
        catch (Exception error)
        {
            Log.Warning(error, "[워크플로/DB] CSV 가져오기 거절 stage=parse code={Code} sheet={Sheet} file={File} rows=0",
                ActionLog.Code(error), ActionLog.Id(sheetId), fileTag);
            NoticeText = WorkflowLocalizer.L("wf.db.csvImport.empty");
            return false;
        }
        if (parsed.Count == 0)
        {
            Log.Information("[워크플로/DB] CSV 가져오기 거절 stage=parse code=empty sheet={Sheet} file={File} rows=0 csv={Len}자",
                ActionLog.Id(sheetId), fileTag, text.Length);
            NoticeText = WorkflowLocalizer.L("wf.db.csvImport.empty");
            return false;
        }
        // 표 위의 연산표는 자료가 아니다 — 들이는 행·돌려주는 개수에서 뺀다
        var dataStart = parsed.Count > 1 && WorkflowDataSheetStore.IsTypeMetadataRow(parsed[1]) ? 2 : 1;
        var expected = parsed.Count - dataStart;
        // 결과는 로그가 아니라 화면에서 확인할 수 있다
        HashSet<string> beforeIds;
        try
        {
            // Reloading first makes the before-snapshot reflect the store now rather than a stale
            // cache.
            ReloadRows();
            // 들이기 전에 이 시트에 있던 행 — 들인 행을 가를 유일한 근거다.
            beforeIds = new HashSet<string>((Current?.Rows ?? new()).Select(r => r.Id), StringComparer.Ordinal);
            // Both callers return early without a store, so the null-forgiving operator holds.
            _store!.ImportCsv(OwnerOf(sheetId), sheetId, text);
            // The second reload brings in the imported rows so they can be found by their new ids.
            ReloadRows();
        }
        catch (Exception error)
        {
            Log.Warning(error, "[워크플로/DB] CSV 가져오기 거절 stage=save code={Code} sheet={Sheet} file={File} rows=0/{Expected} — 시트는 그대로",
                ActionLog.Code(error), ActionLog.Id(sheetId), fileTag, expected);
            NoticeText = WorkflowLocalizer.L("wf.db.csvImport.saveFailed");
            return false;
        }
        // 들인 행으로 헤아린다 — 이 시트에 이미 있던 행(같은 이름·같은 글)과 섞이지 않는다.
        var onSheet = Current;
        // New rows are those whose ids were absent before the import.
        var imported = onSheet is null ? new List<DataSheetRow>() : onSheet.Rows.Where(r => !beforeIds.Contains(r.Id)).ToList();
        var rows = onSheet is null ? 0 : CountImportedRows(onSheet, parsed, dataStart, imported);
        // 저장되지 않은 화면을 성공으로 보이지 않는다.
        if (onSheet is null || rows < expected)
        {
            Log.Warning("[워크플로/DB] CSV 가져오기 거절 stage=save code={Code} sheet={Sheet} file={File} rows={Matched}/{Expected} 새행={New}",
                onSheet is null ? "sheet_missing" : "not_persisted",
                ActionLog.Id(sheetId), fileTag, rows, expected, imported.Count);
            NoticeText = WorkflowLocalizer.L("wf.db.csvImport.saveFailed");
            return false;
        }
        Log.Information("[워크플로/DB] CSV 가져오기 → ok sheet={Sheet} file={File} rows={Rows} cols={Cols} csv={Len}자 다른새행={Other}",
            ActionLog.Id(sheetId), fileTag, rows, onSheet.ColumnCount, text.Length, imported.Count - rows);
        NoticeText = null;
        return true;
    }

    /// <summary>들인 행으로 헤아린다 — 열 이름이 겹쳐도 같은 행을 두 번 세지 않는다.</summary>
    private static int CountImportedRows(WorkflowDataSheet sheet, List<List<string>> parsed, int dataStart, IReadOnlyList<DataSheetRow> newRows)
    {
        // Distinct header names form the comparison key; with a repeated header the rightmost
        // cell's value wins because byName is overwritten.
        var names = parsed[0].Distinct(StringComparer.Ordinal).ToList();
        var pending = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var cells in parsed.Skip(dataStart))
        {
            var byName = new Dictionary<string, string>(StringComparer.Ordinal);
            // Cells beyond the header's width are ignored.
            for (var i = 0; i < cells.Count && i < parsed[0].Count; i++) byName[parsed[0][i]] = cells[i];
            string? Value(string n) => byName.TryGetValue(n, out var v) ? v : null;
            // Values are joined with the ASCII unit separator, and a missing value becomes "\0" so
            // it differs from an empty one. Each key's count of CSV lines is kept, so duplicate
            // lines are counted, not collapsed.
            var key = string.Join("\u001F", names.Select(n => Value(n) ?? "\0"));
            pending[key] = pending.GetValueOrDefault(key) + 1;
        }
        // Each header name maps to the first sheet column with exactly that name; a name with no
        // such column yields null and makes that part of every row key "\0".
        var columnIdByName = names.ToDictionary(n => n, n => sheet.Columns.FirstOrDefault(c => c.Name == n)?.Id, StringComparer.Ordinal);
        var rows = 0;
        foreach (var r in newRows)
        {
            // Each new row consumes one pending count for its key. Two identical CSV lines and
            // three matching new rows count as 2, not 3.
            var key = string.Join("\u001F", names.Select(n => (columnIdByName[n] is { } id && r.Cells.TryGetValue(id, out var v) ? v : null) ?? "\0"));
            if (pending.TryGetValue(key, out var left) && left > 0) { pending[key] = left - 1; rows++; }
        }
        return rows;
    }

    /// <summary>
    /// Returns null without a selected sheet or store, or when the store gives nothing; the log
    /// reason names which case applied.
    /// </summary>
    public string? ExportCsv()
    {
        var id = _selectedSheetId;
        var csv = id is null ? null : _store?.ExportCsv(OwnerOf(id), id, false, true);
        if (csv is null)
            RefusedForLog("CSV 내보내기", _selectedSheetId ?? "-", _store is null ? "no_store" : _selectedSheetId is null ? "no_sheet" : "sheet_missing");
        else Log.Debug("[워크플로/DB] CSV 내보내기 시작 sheet={Sheet} csv={Len}자", ActionLog.Id(_selectedSheetId), csv.Length);
        return csv;
    }

    /// <summary>경로에 CSV를 쓴다 — 대화상자 없이, 받은 텍스트를 받은 경로에. 파일 선택은 창이 맡는다.</summary>
    public bool ExportCsvToFile(string? path, string? csv, bool picked = true)
    {
        // Read for logging only; the CSV text comes from the caller.
        var rows = Current?.RowCount ?? 0;
        if (!picked)
        {
            Log.Information("[워크플로/DB] CSV 내보내기 → cancelled sheet={Sheet} rows={Rows}", ActionLog.Id(_selectedSheetId), rows);
            return false;
        }
        if (string.IsNullOrWhiteSpace(path))
        {
            Log.Warning("[워크플로/DB] CSV 내보내기 → write_failed code=no_local_path sheet={Sheet} file=- rows={Rows} bytes=0",
                ActionLog.Id(_selectedSheetId), rows);
            NoticeText = WorkflowLocalizer.L("wf.db.csvExport.writeFailed");
            return false;
        }
        long bytes;
        try
        {
            // Null text is written as an empty table; the byte count is read back from the written
            // file.
            File.WriteAllBytes(path, CSVTableTool.EncodeForSpreadsheet(csv ?? string.Empty));
            bytes = new FileInfo(path).Length;
        }
        catch (Exception error)
        {
            Log.Warning(error, "[워크플로/DB] CSV 내보내기 → write_failed code={Code} sheet={Sheet} file={File} rows={Rows} bytes=0",
                ActionLog.Code(error), ActionLog.Id(_selectedSheetId), ActionLog.File(path), rows);
            NoticeText = WorkflowLocalizer.L("wf.db.csvExport.writeFailed");
            return false;
        }
        Log.Information("[워크플로/DB] CSV 내보내기 → ok sheet={Sheet} file={File} rows={Rows} bytes={Bytes}",
            ActionLog.Id(_selectedSheetId), ActionLog.File(path), rows, bytes);
        NoticeText = null;
        return true;
    }

    /// <summary>병합 — 저장소와 병합 훅이 있어야 한다. 없으면 비활성.</summary>
    public bool CanMerge => _store is not null && _mergeHooks is not null;

    public string MergeMenuLabel => WorkflowLocalizer.L("wf.db.merge.menu");
    public string MergeTitle => WorkflowLocalizer.L("wf.db.merge.title");
    public string MergeShowOthersLabel => WorkflowLocalizer.L("wf.db.merge.showOthers");
    public string MergeEmptyText => WorkflowLocalizer.L("wf.db.merge.empty");
    public string MergeWarnTitle => WorkflowLocalizer.L("wf.db.merge.warnTitle");
    public string MergeConfirmLabel => WorkflowLocalizer.L("wf.db.merge.confirm");

    /// <summary>서식이 다른 짝을 고르면 확인 창의 제목에 경고를 붙여 보여 준다.</summary>
    public string MergeConfirmTitle(SheetMergePlan plan) => plan.IsIdentical ? MergeTitle : MergeWarnTitle;
    public string CancelLabel => WorkflowLocalizer.L("common.cancel");
    public string NoticeTitle => WorkflowLocalizer.L("wf.db.notice.title");
    public string OkLabel => WorkflowLocalizer.L("common.ok");

    /// <summary>
    /// Falls back to an empty name when the source is not cached.
    /// </summary>
    public string MergeSubtitle(string sourceId)
        => WorkflowLocalizer.L("wf.db.merge.subtitle", _sheets.FirstOrDefault(s => s.Id == sourceId)?.Name ?? "");

    /// <summary>합칠 짝 후보 — 같은 워크플로 시트를 앞에, 그 밖의 것은 워크플로 이름을 달아 뒤에 둔다.</summary>
    public IReadOnlyList<SheetOption> MergeCandidates(string sourceId, bool includeOtherWorkflows)
    {
        // Candidates come from the whole cache, not the current scope, and never include the
        // source itself.
        if (_sheets.FirstOrDefault(s => s.Id == sourceId) is not { } source) return Array.Empty<SheetOption>();
        // Sorting a bool descending puts same-workflow sheets first, newest first within each
        // group.
        return _sheets.Where(s => s.Id != source.Id)
            .Where(s => includeOtherWorkflows || s.WorkflowId == source.WorkflowId)
            .OrderByDescending(s => s.WorkflowId == source.WorkflowId)
            .ThenByDescending(s => s.UpdatedAt)
            .Select(s => new SheetOption(s.Id, s.Name,
                WorkflowLocalizer.L("wf.db.sheetRowColumnFormat", s.RowCount, s.ColumnCount),
                false,
                IsOtherWorkflow: s.WorkflowId != source.WorkflowId, OwnerTooltip: OwnerTooltip(s.WorkflowId)))
            .ToList();
    }

    /// <summary>미리보기 — 두 시트의 열 차이를 알린다.</summary>
    public SheetMergePlan? PrepareMerge(string sourceId, string targetId)
    {
        // Null when either sheet is missing from the cache.
        if (_sheets.FirstOrDefault(s => s.Id == sourceId) is not { } source
            || _sheets.FirstOrDefault(s => s.Id == targetId) is not { } target) return null;
        var diff = SheetLifecycleTool.ComputeColumnDiff(source, target);
        var lines = new List<string>();
        if (diff.OnlyInSource.Count > 0) lines.Add(WorkflowLocalizer.L("wf.db.merge.warnOnlyIn", source.Name, string.Join(", ", diff.OnlyInSource)));
        if (diff.OnlyInTarget.Count > 0) lines.Add(WorkflowLocalizer.L("wf.db.merge.warnOnlyIn", target.Name, string.Join(", ", diff.OnlyInTarget)));
        // Identical columns get a plain confirmation; otherwise one line for each side that has
        // columns the other lacks, then a closing warning naming the source.
        var body = diff.IsIdentical
            ? WorkflowLocalizer.L("wf.db.merge.confirmBody", source.Name, target.Name)
            : string.Join("\n\n", lines.Concat(new[] { WorkflowLocalizer.L("wf.db.merge.warnFooter", source.Name) }));
        return new SheetMergePlan(diff.IsIdentical, body);
    }

    /// <summary>병합 실행. 인자는 시트 id — 화면이 다른 시트로 바뀌어도 대상을 잃지 않는다.</summary>
    public async Task<string> MergeAsync(string sourceId, string targetId, CancellationToken ct = default)
    {
        // Looked up by id in the cache at call time, so changing the visible sheet meanwhile does
        // not change the pair.
        var source = _sheets.FirstOrDefault(s => s.Id == sourceId);
        var target = _sheets.FirstOrDefault(s => s.Id == targetId);
        if (_store is null || _mergeHooks is not { } hooks || source is null || target is null)
        {
            var reason = _store is null ? "no_store" : _mergeHooks is null ? "no_hooks" : "sheet_missing";
            Log.Warning("[워크플로/DB] 시트 병합 거절 reason={Reason} source={Source} target={Target}",
                reason, ActionLog.Id(sourceId), ActionLog.Id(targetId));
            // Always returns a message rather than throwing; this one names the source id when the
            // source is missing, otherwise the target id.
            return WorkflowLocalizer.L("wf.db.merge.failed", WorkflowLocalizer.L("wf.datasheet.sheetNotFound", source is null ? sourceId : targetId));
        }
        try
        {
            // ConfigureAwait(true) returns to the captured context because the code after the
            // await reloads and changes selection state.
            var result = await SheetLifecycleTool.MergeAsync(
                source.Id, source.WorkflowId, target.Id, target.WorkflowId, _store,
                hooks.FetchAllWorkflows,
                async (wf, token) =>
                {
                    // A false persist result becomes the marker exception so the catch can tell it
                    // apart from other failures.
                    if (!await hooks.PersistWorkflow(wf, token).ConfigureAwait(false))
                        throw new InvalidOperationException(PersistFailedMarker);
                },
                (wfId, sheetId) => _store.DeleteSheet(wfId, sheetId), ct).ConfigureAwait(true);

            // Reload may have re-picked or dropped the selection, so the merged sheet is selected
            // afterwards and the row and cell selection cleared explicitly.
            Reload();
            _selectedSheetId = result.MergedSheetId;
            _selectedRowIds.Clear();
            _selectedCell = null;
            // Recovered and carried cell counts are appended only when above zero.
            var message = WorkflowLocalizer.L("wf.db.merge.done", result.MovedRowCount, result.MergedSheetName);
            if (result.RecoveredCellCount > 0)
                message += "\n" + WorkflowLocalizer.L("wf.db.merge.cellsRecovered", result.RecoveredCellCount);
            if (result.CarriedCellCount > 0)
                message += "\n" + WorkflowLocalizer.L("wf.db.merge.cellsCarried", result.CarriedCellCount);
            // Compared with this screen's workflow, not the source's.
            var crossWorkflow = target.WorkflowId != _workflowId;
            Log.Information("[워크플로/DB] 시트 병합 → ok source={Source} target={Target} rows={Rows} 추가열={Added} 재지정={Rebound} 구제={Recovered} 보존={Carried} 다른워크플로={Cross}",
                ActionLog.Id(source.Id), ActionLog.Id(target.Id), result.MovedRowCount, result.AddedColumns.Count,
                result.ReboundReferences.Count, result.RecoveredCellCount, result.CarriedCellCount, crossWorkflow);
            // 받는 시트가 다른 워크플로 것이면 그 워크플로의 문서로 함께 넘어간다
            if (crossWorkflow) hooks.OpenWorkflowDatabase?.Invoke(target.WorkflowId);
            return message;
        }
        catch (Exception error)
        {
            // Lifecycle failures log their kind; anything else logs a code from ActionLog.
            var code = error is SheetLifecycleException slx ? slx.Kind.ToString() : ActionLog.Code(error);
            Log.Warning(error, "[워크플로/DB] 시트 병합 → failed code={Code} source={Source} target={Target}",
                code, ActionLog.Id(source.Id), ActionLog.Id(target.Id));
            // A lifecycle exception shows its own message, the persist marker shows the
            // persist-failure text, and every other exception, cancellation included, shows the
            // generic error.
            var message = error is SheetLifecycleException slErr ? slErr.Message
                : error is InvalidOperationException && error.Message == PersistFailedMarker
                    ? WorkflowLocalizer.L("wf.db.merge.persistFailed") : WorkflowLocalizer.L("wf.chat.unknownError");
            return WorkflowLocalizer.L("wf.db.merge.failed", message);
        }
    }

    public string EmptyTitle => WorkflowLocalizer.L("wf.db.h25");
    public string EmptySubtitle => WorkflowLocalizer.L("wf.db.h26");
    public string EmptyCreateLabel => WorkflowLocalizer.L("wf.db.h27");
    public string EmptyImportLabel => WorkflowLocalizer.L("wf.settings.h97");
    public string ExportCsvLabel => WorkflowLocalizer.L("wf.db.h8");

    /// <summary>알림에 보일 파일 이름만 — 절대 경로는 사용자 이름을 품는다.</summary>
    private static string SafeFileName(string? path)
        => Path.GetFileName(path ?? string.Empty) is { Length: > 0 } name ? name : "—";
}
