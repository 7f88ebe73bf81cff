/*
 * Backs the data sheet module card. It exposes read/write mode pills, the target sheet picker, the
 * linked file, the AI prompt and a per-column mapping table, and turns each user action into a
 * config mutation committed through the ModuleEditScope. Column headers come either from the bound
 * sheet in AvailableDataSheets or from a linked file. Linked-file headers are cached in static
 * dictionaries keyed by node id, so the cache and the column-name edit state outlive any single
 * instance of this class. PrepareCard runs after a settings change to fill those caches. Xlsx
 * headers and AI mapping suggestions are produced on background tasks and applied back on the UI
 * thread through CommitLatest, which looks the node up again by id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Views.Workflow.Model;
using Lanrera.Windows.Views.Workflow.SettingsPanels;
using Lanrera.Windows.Views.Workflow.ViewModels;
using Lanrera.Windows.WorkflowEngine.Config;
using Lanrera.Windows.WorkflowEngine.Core;
using Lanrera.Windows.WorkflowEngine.Store;
using Serilog;

namespace Lanrera.Windows.Views.Workflow.NodeUI.ModuleViews;

// DB 모듈 카드의 바인딩/저장 모드 + 컬럼 매핑 region state/로직.
// DataSheetCard 의 VM 본체.
internal sealed class DataSheetCardViewModel
{
    /// <summary>
    /// Every instance property reads through the scope on each access, so values reflect the node's
    /// config at the moment of the read rather than at construction.
    /// </summary>
    public DataSheetCardViewModel(ModuleEditScope scope) => _scope = scope;

    private readonly ModuleEditScope _scope;
    private WorkflowNode Node => _scope.Node;
    private WorkflowNodeConfig C => _scope.Node.Config;
    private WorkflowEditorViewModel Vm => _scope.Vm;

    /// <summary>
    /// A null resolved role or mode falls back to the enum's default value via GetValueOrDefault.
    /// </summary>
    private DataSheetNodeRole Role => Node.ResolvedDataSheetRole.GetValueOrDefault();
    private DataSheetMode Mode => C.DataSheetMode.GetValueOrDefault();

    /// <summary>
    /// Column names are compared case-insensitively wherever mappings are matched, so a mapping
    /// stored as "Email" still attaches to a header "email".
    /// </summary>
    private static string L(string key) => WorkflowLocalizer.L(key);
    private static bool SameName(string a, string b) =>
        string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    // ─── 설정 변경 직후 데이터 준비 ───
    // 연결 파일 헤더를 읽어 캐시하고, 대상 시트 목록을 채운 뒤 카드를 다시 그린다.
    public static void PrepareCard(WorkflowEditorViewModel vm, string nodeId, Action rebuild)
    {
        // Unknown node ids are ignored, which covers a node removed before this runs.
        var node = vm.NodeFor(nodeId);
        if (node is null) return;
        var path = (node.Config.DataSheetImportPath ?? string.Empty).Trim();
        LoadHeaders(vm, nodeId, path, seedConfig: false, rebuild);
        // The loaded flag is cleared before any reload so TargetIsDangling stays false while the
        // sheet list may be stale; with a linked file it stays cleared, since the target picker is
        // hidden then.
        _sheetsLoaded.Remove(nodeId);
        if (path.Length == 0)                          // 대상 시트 목록은 연결 파일이 없을 때만 필요하다
        {
            // The flag is set only in the reload callback, just before the card is rebuilt.
            vm.ReloadAvailableDataSheets(() => { _sheetsLoaded.Add(nodeId); rebuild(); });
        }
    }

    // 연결 파일(csv/txt/tsv)의 헤더를 캐시에 넣는다. xlsx 는 읽기가 무거워 백그라운드로,
    // csv 류는 첫 줄만 읽어 동기로 본다.
    private static void LoadHeaders(WorkflowEditorViewModel vm, string nodeId, string path,
        bool seedConfig, Action rebuild)
    {
        // A blank or missing path drops any cached headers, so EffectiveHeaders reports no columns
        // instead of those of an earlier file.
        if (path.Length == 0 || !File.Exists(path))
        {
            _fileHeaders.Remove(nodeId);
            return;
        }

        // Every extension other than .xlsx takes the synchronous path, including files with no
        // extension.
        if (!Path.GetExtension(path).Equals(".xlsx", StringComparison.OrdinalIgnoreCase))
        {
            var cheapHeaders = LinkedFileHeaderTool.ReadHeaders(path);   // csv/txt/tsv — 첫 줄만, 즉시
            _fileHeaders[nodeId] = (path, cheapHeaders);
            if (seedConfig)
                CommitLatest(vm, nodeId, rebuild, cfg => SeedLinkedColumns(cfg, cheapHeaders));
            return;
        }

        // The read runs on the thread pool; the cache write and the config commit happen only
        // inside UiThread.Run.
        _ = Task.Run(() =>
        {
            var headers = LinkedFileHeaderTool.ReadHeaders(path);
            UiThread.Run(() =>
            {
                var currentPath = (vm.NodeFor(nodeId)?.Config.DataSheetImportPath ?? string.Empty).Trim();
                // If a different file was linked while this read was running, the result is
                // dropped; e.g. linking a.xlsx then b.csv makes the late a.xlsx headers fail this
                // check against "b.csv".
                if (currentPath != path) return;
                _fileHeaders[nodeId] = (path, headers);
                // Without seeding only a redraw is needed, since EffectiveHeaders reads the cache
                // entry just written.
                if (seedConfig)
                    CommitLatest(vm, nodeId, rebuild, cfg => SeedLinkedColumns(cfg, headers));
                else
                    rebuild();
            });
        });
    }

    // 연결 파일 지정 직후, 내부 시트 기본 컬럼(결과/시간)을 헤더로 덮어쓴다
    private static void SeedLinkedColumns(WorkflowNodeConfig cfg, IReadOnlyList<string> headers)
    {
        // When a new sheet is being created its columns are left alone; otherwise the column list
        // is replaced only when the tool returns at least one column, so an empty header read
        // keeps the existing columns.
        if (cfg.DataSheetCreateNewSheet == true) return;
        var seeded = SheetIntegrityTool.LinkedFileColumns(headers, cfg.DataSheetNewSheetColumns);
        if (seeded.Count > 0) cfg.DataSheetNewSheetColumns = seeded;
    }

    // 비동기 경로용 — UI 스레드로 돌아왔을 때는 캡처해 둔 노드 대신 현재 노드를 다시 찾아 기록한다.
    private static void CommitLatest(WorkflowEditorViewModel vm, string nodeId, Action rebuild,
        Action<WorkflowNodeConfig> mutate)
    {
        // The node is looked up by id at commit time, so a node deleted in the meantime is skipped
        // and the change lands on the current config rather than on one captured before the
        // background work.
        var node = vm.NodeFor(nodeId);
        if (node is null) return;
        new ModuleEditScope(node, vm, rebuild).Commit(mutate);
    }

    // 헤더 캐시(파일 기준) + 대상 시트 로드 여부 — PrepareCard 가 채운다.
    private static readonly Dictionary<string, (string Path, IReadOnlyList<string> Headers)> _fileHeaders = new();
    /// <summary>
    /// These collections are static and keyed by node id, so every card instance shares them and
    /// they survive rebuilds; the background tasks in this class touch them only inside
    /// UiThread.Run.
    /// </summary>
    private static readonly HashSet<string> _sheetsLoaded = new();
    // 컬럼명 수정 모드(노드별) + row 별 편집 텍스트
    private static readonly HashSet<string> _editingNames = new();
    /// <summary>
    /// Outer key is the node id; the inner map goes from an original header to the text typed for
    /// it, compared ordinally.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string>> _nameEdits = new();

    public bool ShowsLoopBadge => Role == DataSheetNodeRole.Loop;
    /// <summary>
    /// A binding-role node shows the badge unless it is itself the dedicated binding node type.
    /// </summary>
    public bool ShowsBindingBadge => Role == DataSheetNodeRole.Binding
                                     && Node.NodeType != WorkflowNodeType.ActionBindingDataSheet;

    public string LoopText => L("wf.module.action.dataSheet.loopExec");
    public string BindingSymbol => IsWriteMode ? "square.and.pencil" : "eye";
    public string BindingText => L(IsWriteMode ? "wf.module.action.dataSheet.writeVertical" : "wf.module.action.dataSheet.readVertical");
    public string BindingModeHint => L("wf.module.action.dataSheet.bindingModeHint");
    public bool IsWriteMode => Mode == DataSheetMode.Write;

    /// <summary>
    /// Built anew on every read: exactly two pills, Read then Write, with the one matching the
    /// current mode marked selected and each wired to ApplyMode.
    /// </summary>
    public IReadOnlyList<NodeOption> ModePills =>
        new[] { DataSheetMode.Read, DataSheetMode.Write }
            .Select(m => new NodeOption(m.ToString(), WorkflowConfigEnumUI.DisplayName(m), WorkflowConfigEnumUI.IconName(m), string.Empty, string.Empty,
                Mode == m, () => ApplyMode(m)))
            .ToList();

    /// <summary>
    /// Mode and action are written in one commit so the stored pair is updated together; Read maps
    /// to ReadFromSheet and any other mode to SaveToSheet.
    /// </summary>
    private void ApplyMode(DataSheetMode m) => _scope.Commit(cfg =>
    {
        cfg.DataSheetMode = m;
        // A switch to write mode keeps the write mode already stored; every write mode maps to
        // SaveToSheet.
        cfg.DataSheetAction = m == DataSheetMode.Read ? DataSheetAction.ReadFromSheet
            : DataSheetAction.SaveToSheet;
    });

    // ─── 바인딩 대상 시트 + 연결 파일 (읽기/쓰기 공용) ───
    private string BoundId => (C.DataSheetId ?? string.Empty).Trim();
    /// <summary>
    /// A blank id means no binding; an id missing from the currently loaded sheet list also yields
    /// null, which TargetLabel and TargetIsDangling tell apart from an empty id.
    /// </summary>
    private WorkflowDataSheet? Bound => BoundId.Length == 0 ? null
        : Vm.AvailableDataSheets.FirstOrDefault(s => s.Id == BoundId);

    // 연결 파일을 쓰지 않을 때만 의미가 있다 — 연결 파일이 있으면 대상 시트 선택이 통째로 숨는다
    public bool ShowsTargetSheet => (C.DataSheetImportPath ?? string.Empty).Trim().Length == 0;

    public string TargetTitle => L("wf.module.action.dataSheet.targetSheet");
    /// <summary>
    /// Falls back in order: the live sheet name, the unselected text when no id is stored, the name
    /// saved at selection time, then the raw id.
    /// </summary>
    public string TargetLabel => Bound?.Name
        ?? (BoundId.Length == 0 ? L("wf.module.action.dataSheet.targetSheetUnselected") : C.DataSheetName ?? BoundId);
    public bool TargetIsBound => Bound is not null;
    /// <summary>
    /// Reported only once this node's sheet list has loaded, so a sheet that is merely not loaded
    /// yet is not shown as missing.
    /// </summary>
    public bool TargetIsDangling => _sheetsLoaded.Contains(Node.Id) && BoundId.Length > 0 && Bound is null;

    public string TargetMissingText => L("wf.module.action.dataSheet.targetSheetMissing");
    public string NoSheetsText => L("wf.module.action.dataSheet.noSheetsAvailable");

    /// <summary>
    /// Each option captures its own id and name, so the click stores the chosen sheet's id together
    /// with its name, which TargetLabel falls back to if the sheet later disappears.
    /// </summary>
    public IReadOnlyList<NodeOption> TargetChoices => Vm.AvailableDataSheets.Select(s =>
    {
        var id = s.Id;
        var name = s.Name;
        return new NodeOption(id, name, string.Empty, string.Empty, string.Empty, id == BoundId,
            () => _scope.Commit(cfg => { cfg.DataSheetId = id; cfg.DataSheetName = name; }));
    }).ToList();

    public string LinkedFileTitle => L("wf.module.action.dataSheet.linkedFile");
    public string LinkedPath => C.DataSheetImportPath ?? string.Empty;
    public bool HasLinkedFile => LinkedPath.Length > 0;
    public string LinkedFileName => Path.GetFileName(LinkedPath);
    public string LinkFilePrompt => L("wf.module.action.dataSheet.linkFilePrompt");
    public string LinkedFileHint => L("wf.module.action.dataSheet.linkedFileHint");

    // 연결 파일 지정 — csv/txt 는 헤더를 바로 읽어 컬럼을 시드하고, xlsx 는 경로만 커밋한 뒤 헤더를 백그라운드로 읽는다.
    public void LinkFile(string path)
    {
        // The trimmed path is used for the extension test, the file read and the cache entry.
        var p = path.Trim();
        var isCsv = !Path.GetExtension(p).Equals(".xlsx", StringComparison.OrdinalIgnoreCase);
        if (isCsv)
        {
            // csv/txt/tsv 는 첫 줄만 읽어 즉시 — 동기
            var exists = File.Exists(p);
            // A missing file yields an empty header list, and its cache entry is removed so no
            // earlier headers remain.
            var headers = exists ? LinkedFileHeaderTool.ReadHeaders(p) : new List<string>();
            Log.Information(
                "[워크플로/DB카드] 연결 파일 지정 node={Node} file={File} exists={Exists} headers={Headers}",
                ActionLog.Id(Node.Id), ActionLog.File(p), exists, headers.Count);
            if (exists) _fileHeaders[Node.Id] = (p, headers);
            else _fileHeaders.Remove(Node.Id);
            // The path and the seeded columns go into a single commit.
            _scope.Commit(cfg =>
            {
                cfg.DataSheetImportPath = path;
                SeedLinkedColumns(cfg, headers);
            });
        }
        else
        {
            // xlsx 는 백그라운드. 경로는 지금 커밋, 컬럼 시드는 헤더가 오면.
            var vm = Vm; var nodeId = Node.Id; Action rebuild = _scope.Rebuild;
            Log.Information("[워크플로/DB카드] 연결 파일 지정 node={Node} file={File} → 헤더는 백그라운드로", ActionLog.Id(nodeId), ActionLog.File(p));
            _scope.Commit(cfg => cfg.DataSheetImportPath = path);
            // With seedConfig true the background completion seeds the columns through
            // CommitLatest once headers arrive, or does nothing if another file has been linked by
            // then.
            LoadHeaders(vm, nodeId, p, seedConfig: true, rebuild);
        }
    }

    public void ClearLinkedFile()
    {
        Log.Information("[워크플로/DB카드] 연결 파일 해제 node={Node} file={File} 시드컬럼지움={Clear}",
            ActionLog.Id(Node.Id), ActionLog.File(C.DataSheetImportPath), C.DataSheetCreateNewSheet != true);
        _fileHeaders.Remove(Node.Id);
        // Existing field mappings are kept; only the path and, outside new-sheet mode, the seeded
        // columns are cleared.
        _scope.Commit(cfg =>
        {
            cfg.DataSheetImportPath = null;
            // 연결 파일을 떼면 시드해 둔 컬럼을 버린다
            if (cfg.DataSheetCreateNewSheet != true) cfg.DataSheetNewSheetColumns = null;
        });
    }

    // ─── AI 데이터 처리 (읽기·쓰기 공용) ───
    public string AiTitle => L(IsWriteMode ? "wf.settings.ds.aiWritePromptLabel" : "wf.settings.ds.readUseTitle");
    public string AiPlaceholder => L(IsWriteMode ? "wf.settings.ds.aiWritePromptPlaceholder" : "wf.settings.ds.readUsePlaceholder");
    public string AiPrompt => C.AiPrompt ?? string.Empty;
    public void SetAiPrompt(string text)
    {
        // Unchanged text skips the commit, so repeated calls with the same value cause no config
        // write.
        if (text == AiPrompt) return;
        _scope.Commit(cfg => cfg.AiPrompt = text);
    }

    public bool WriteGenerate => C.DataSheetWriteGenerate == true;
    public string WriteGenerateHint => L("wf.settings.ds.aiWriteHint");
    public void SetWriteGenerate(bool on)
    {
        Log.Information("[워크플로/DB카드] AI 생성 토글 node={Node} → {On}", ActionLog.Id(Node.Id), on);
        // Turning the toggle off leaves all existing mappings in place; turning it on only fills
        // blanks.
        _scope.Commit(cfg => cfg.DataSheetWriteGenerate = on);
        if (on) AutoMapColumnsAi();   // 켜는 순간 값 자동 채움
    }

    // ─── 저장 컬럼 + 필드지정 ───
    public string SaveColumnsTitle => L("wf.module.action.dataSheet.saveColumns");
    public string EditColumnNamesHelp => L("wf.module.action.dataSheet.editColumnNames");
    public string AutoAssistText => L("wf.module.action.dataSheet.autoAssist");
    public string AutoAssistHelp => L("wf.module.action.dataSheet.autoAssistHelp");
    public string MappedCountHelp => L("wf.module.action.dataSheet.mappedCountHelp");
    public string NoColumnsText => L("wf.module.action.dataSheet.noColumns");
    public string ColumnTemplatePlaceholder => L("wf.module.action.dataSheet.columnTemplatePlaceholder");

    // 연결 파일을 안 쓰는 "내부 시트" 모드
    public bool IsInternalSheetMode => (C.DataSheetImportPath ?? string.Empty).Trim().Length == 0;

    // 현재 컬럼들 — 대상 시트 또는 연결 파일의 헤더
    public IReadOnlyList<string> EffectiveHeaders
    {
        get
        {
            var path = (C.DataSheetImportPath ?? string.Empty).Trim();
            if (path.Length > 0)
                return _fileHeaders.TryGetValue(Node.Id, out var cache) && cache.Path == path ? cache.Headers : Array.Empty<string>();
            var sheet = Bound;
            // Without a linked file the bound sheet's column names are used; an unbound or
            // unloaded sheet gives an empty list.
            return sheet is null ? Array.Empty<string>() : sheet.Columns.Select(c => c.Name).ToList();
        }
    }

    /// <summary>
    /// A null list reads as a fresh empty list that is not stored back; writes go through the
    /// commit callbacks instead.
    /// </summary>
    private List<DataSheetFieldMapping> Mappings => C.DataSheetFieldMappings ?? new();

    public IReadOnlyList<DataSheetColumnMapRow> ColumnRows => EffectiveHeaders.Select(header =>
    {
        // The first mapping whose name matches case-insensitively supplies the template; a row
        // counts as mapped only when that template is non-blank after trimming.
        var tpl = Mappings.FirstOrDefault(m => SameName(m.ColumnName, header))?.SourceTemplate ?? string.Empty;
        return new DataSheetColumnMapRow(header, tpl, tpl.Trim().Length > 0,
            t => SetColumnMapping(header, t));
    }).ToList();

    // 한 줄 요약 "지정/컬럼" — 비어 있지 않은 입력칸 수
    public string? MappedCountText
    {
        get
        {
            // Counts every stored mapping with a non-blank template, whether or not its column is
            // among the current headers; e.g. 3 filled mappings and 5 headers give "3/5", and zero
            // filled gives null.
            var filled = Mappings.Count(m => m.SourceTemplate.Trim().Length > 0);
            return filled <= 0 ? null : $"{filled}/{EffectiveHeaders.Count}";
        }
    }

    /// <summary>
    /// Column ids exist only for a bound internal sheet; linked-file columns get an empty id, and
    /// so does a header not found in the sheet.
    /// </summary>
    private string ColumnIdFor(string header) => IsInternalSheetMode && Bound is { } s
        ? s.Columns.FirstOrDefault(c => SameName(c.Name, header))?.Id ?? string.Empty
        : string.Empty;

    private void SetColumnMapping(string header, string template)
    {
        var current = Mappings.FirstOrDefault(m => SameName(m.ColumnName, header))?.SourceTemplate ?? string.Empty;
        // An unchanged value skips the commit entirely.
        if (current == template) return;
        // The id is resolved before the commit closure, from the currently bound sheet.
        var columnId = ColumnIdFor(header);
        _scope.Commit(cfg =>
        {
            var list = cfg.DataSheetFieldMappings ?? new();
            var idx = list.FindIndex(m => SameName(m.ColumnName, header));
            if (idx >= 0)
            {
                // An empty template removes an existing mapping, and an empty template for an
                // unmapped header adds nothing.
                if (template.Length == 0) list.RemoveAt(idx);
                else list[idx].SourceTemplate = template;
            }
            else if (template.Length > 0)
                list.Add(new DataSheetFieldMapping { ColumnId = columnId, ColumnName = header, SourceTemplate = template });
            // The list is assigned back so a config that started with null mappings receives the
            // new list.
            cfg.DataSheetFieldMappings = list;
        });
    }

    // ── 자동 보조 ──
    public void AutoAssist()
    {
        // The AI toggle picks the strategy: with it on the AI fills blanks, otherwise keyword
        // rules do.
        var aiMode = C.DataSheetWriteGenerate == true;
        Log.Information("[워크플로/DB카드] 자동 보조 node={Node} mode={Mode} headers={Headers}",
            ActionLog.Id(Node.Id), aiMode ? "ai" : "heuristic", EffectiveHeaders.Count);
        if (aiMode) AutoMapColumnsAi();
        else AutoSuggestHeuristic();
    }

    // 비워진 컬럼에 규칙/키워드 기반 힌트 템플릿 제안 (이미 채운 건 놔둔다)
    private void AutoSuggestHeuristic()
    {
        var headers = EffectiveHeaders;
        // Distinct comes first because ToDictionary throws on duplicate keys and a file may repeat
        // a header; ids are computed outside the commit from the bound sheet.
        var ids = headers.Distinct(StringComparer.Ordinal).ToDictionary(h => h, ColumnIdFor, StringComparer.Ordinal);
        _scope.Commit(cfg =>
        {
            var list = cfg.DataSheetFieldMappings ?? new List<DataSheetFieldMapping>();
            foreach (var header in headers)
            {
                // Headers that already have a non-blank template are skipped, so filled values are
                // never overwritten; a blank existing entry is filled in place rather than
                // duplicated.
                if (list.Any(m => SameName(m.ColumnName, header) && m.SourceTemplate.Trim().Length > 0))
                    continue;
                var suggestion = NodeSettingsAssist.SuggestTemplate(header);
                // Headers with no rule-based suggestion stay unmapped.
                if (suggestion is null) continue;
                var idx = list.FindIndex(m => SameName(m.ColumnName, header));
                if (idx >= 0) list[idx].SourceTemplate = suggestion;
                else list.Add(new DataSheetFieldMapping { ColumnId = ids[header], ColumnName = header, SourceTemplate = suggestion });
            }
            cfg.DataSheetFieldMappings = list;
        });
    }

    // AI 자동 보조 — AI에게 컬럼별 소스 지정을 의뢰해 비어 있는 칸만 채운다(손댄 값 보존).
    // 카드의 지시(AiPrompt)는 추가 지침으로 함께 넘긴다.
    private void AutoMapColumnsAi()
    {
        // A snapshot list is taken so the background request and the later merge both work from
        // the same header set.
        var headers = EffectiveHeaders.ToList();
        if (headers.Count == 0)
        {
            Log.Information("[워크플로/DB카드] AI 컬럼 지시 건너뜀 reason=no_headers node={Node}", ActionLog.Id(Node.Id));
            return;
        }

        IWorkflowAiClient? ai = null;
        // A failure to resolve the service is logged at debug level and treated the same as an
        // absent client.
        try { ai = AppServices.Get<IWorkflowAiClient>(); }
        catch (Exception ex) { Log.Debug(ex, "[워크플로/DB카드] AI 클라이언트 해석 실패 — DI 미가용"); }
        if (ai is null)
        {
            Log.Warning("[워크플로/DB카드] AI 컬럼 지시 건너뜀 reason=no_ai_client node={Node}", ActionLog.Id(Node.Id));
            return;   // DI 가 없으면 조용히 넘긴다
        }

        var guideline = C.AiPrompt ?? string.Empty;

        // await 뒤에는 카드가 다시 그려졌을 수 있어 필요한 값은 미리 캡처해 둔다.
        var ids = headers.Distinct(StringComparer.Ordinal).ToDictionary(h => h, ColumnIdFor, StringComparer.Ordinal);
        var vm = Vm; var nodeId = Node.Id; Action rebuild = _scope.Rebuild;

        _ = Task.Run(async () =>
        {
            Dictionary<string, string> instr;
            // Any exception from the suggestion call becomes an empty result, which the count
            // check below turns into no change at all.
            try { instr = await new DataSheetManager(ai).SuggestColumnInstructionsAsync(headers, guideline); }
            catch (Exception ex)
            {
                Log.Warning(ex, "[워크플로/DB카드] AI 컬럼 지시 실패 code={Code} node={Node} headers={Headers}", ActionLog.Code(ex), ActionLog.Id(nodeId), headers.Count);
                instr = new Dictionary<string, string>();
            }
            Log.Information("[워크플로/DB카드] AI 컬럼 지시 node={Node} → 제안 {N}/{Total}개", ActionLog.Id(nodeId), instr.Count, headers.Count);
            if (instr.Count == 0) return;   // 제안이 없으면 아무것도 바꾸지 않는다

            // The merge runs on the UI thread against the node as it is then, not as it was when
            // the request started.
            UiThread.Run(() => CommitLatest(vm, nodeId, rebuild, cfg =>
            {
                var list = cfg.DataSheetFieldMappings ?? new List<DataSheetFieldMapping>();
                foreach (var header in headers)
                {
                    // Only headers from the snapshot are considered, so suggestions for other
                    // names are ignored; blank suggestions are skipped too.
                    if (!instr.TryGetValue(header, out var src)) continue;
                    var tpl = src.Trim();
                    if (tpl.Length == 0) continue;
                    var idx = list.FindIndex(m => SameName(m.ColumnName, header));
                    if (idx >= 0)
                    {
                        if (list[idx].SourceTemplate.Trim().Length == 0) list[idx].SourceTemplate = tpl;   // 손댄 값 보존
                    }
                    else
                    {
                        // The column id comes from the map captured before the request, not from
                        // the instance state read now.
                        list.Add(new DataSheetFieldMapping { ColumnId = ids[header], ColumnName = header, SourceTemplate = tpl });
                    }
                }
                cfg.DataSheetFieldMappings = list;
            }));
        });
    }

    // ── 컬럼명 수정 모드 ──
    public bool EditingColumnNames => _editingNames.Contains(Node.Id);
    public string ColumnNameEdit(string header)
        => _nameEdits.TryGetValue(Node.Id, out var m) && m.TryGetValue(header, out var v) ? v : header;
    public void SetColumnNameEdit(string header, string value)
    {
        // The inner map is created on first use if none exists for this node yet.
        if (!_nameEdits.TryGetValue(Node.Id, out var m)) _nameEdits[Node.Id] = m = new(StringComparer.Ordinal);
        m[header] = value;
    }

    public void ToggleColumnNameEdit()
    {
        var headers = EffectiveHeaders;
        // Leaving edit mode commits the edits; entering seeds every header with its own name and
        // redraws.
        if (EditingColumnNames) CommitColumnNameEdits(headers);
        else
        {
            var m = new Dictionary<string, string>(StringComparer.Ordinal);
            // TryAdd keeps the first entry when a header repeats, instead of throwing.
            foreach (var h in headers) m.TryAdd(h, h);
            _nameEdits[Node.Id] = m;
            _editingNames.Add(Node.Id);
            _scope.Rebuild();
        }
    }

    // 수정한 이름을 커밋 — csv/txt 연결 파일이면 첫 줄을 바꾸고 다시 읽어 캐시와 매핑을 갱신한다
    private void CommitColumnNameEdits(IReadOnlyList<string> headers)
    {
        // The editing flag is cleared first, so every exit path below also leaves edit mode.
        _editingNames.Remove(Node.Id);

        // 실제로 이름이 바뀐(그리고 다른 칸과 충돌하지 않는) 것만 모은다
        var renames = new List<(string Old, string New)>();
        var seenNew = new List<string>();
        foreach (var old in headers)
        {
            var nn = ColumnNameEdit(old).Trim();
            if (nn.Length == 0 || nn == old) continue;
            // A new name is skipped if it matches any current header or an earlier accepted new
            // name, ignoring case; e.g. headers A, B with edits A→C and B→C rename only A, and a
            // case-only change such as a→A is skipped because it matches its own header.
            if (headers.Any(x => SameName(x, nn)) || seenNew.Any(x => SameName(x, nn))) continue;
            seenNew.Add(nn);
            renames.Add((old, nn));
        }

        var linkedPath = (C.DataSheetImportPath ?? string.Empty).Trim();
        // With nothing to rename only a redraw happens.
        if (renames.Count == 0) { Log.Information("[워크플로/DB카드] 컬럼명 수정 → 변경 없음 node={Node}", ActionLog.Id(Node.Id)); _scope.Rebuild(); return; }

        // csv/txt 연결 파일이면 원본 첫 줄을 바꾼다 — 그 밖에는 아무것도 바꾸지 않는다
        var renameResult = LinkedFileHeaderTool.TryRenameCsvHeaders(linkedPath, renames);
        // Each non-success result redraws and returns before any mapping is changed; a write
        // failure also shows a toast.
        if (renameResult == LinkedFileHeaderTool.HeaderRenameResult.NotApplicable) { Log.Debug("[워크플로/DB카드] 컬럼명 수정 → 해당 없음(csv 아님) node={Node} file={File} renames={N}", ActionLog.Id(Node.Id), ActionLog.File(linkedPath), renames.Count); _scope.Rebuild(); return; }
        if (renameResult == LinkedFileHeaderTool.HeaderRenameResult.ReadFailed) { Log.Warning("[워크플로/DB카드] 컬럼명 수정 거절 reason=csv_read_failed node={Node} file={File} renames={N} (매핑 그대로)", ActionLog.Id(Node.Id), ActionLog.File(linkedPath), renames.Count); _scope.Rebuild(); return; }
        if (renameResult == LinkedFileHeaderTool.HeaderRenameResult.WriteFailed) { Log.Warning("[워크플로/DB카드] 컬럼명 수정 거절 reason=csv_write_failed node={Node} file={File} renames={N} → 토스트", ActionLog.Id(Node.Id), ActionLog.File(linkedPath), renames.Count); UserNotice.Toast(L("wf.module.action.dataSheet.renameColumnsFailed")); _scope.Rebuild(); return; }
        Log.Information("[워크플로/DB카드] 컬럼명 수정 → ok node={Node} file={File} renames={N}", ActionLog.Id(Node.Id), ActionLog.File(linkedPath), renames.Count);

        // Headers are re-read from the rewritten file rather than derived from the rename list,
        // and the cache entry is refreshed for the same path.
        var fresh = LinkedFileHeaderTool.ReadHeaders(linkedPath);
        _fileHeaders[Node.Id] = (linkedPath, fresh);

        _scope.Commit(cfg =>
        {
            var list = cfg.DataSheetFieldMappings ?? new List<DataSheetFieldMapping>();
            foreach (var (oldName, newName) in renames)
                foreach (var m in list.Where(m => SameName(m.ColumnName, oldName))) m.ColumnName = newName;   // 지정한 값은 따라온다
            cfg.DataSheetFieldMappings = list;
            // 새 이름으로 컬럼 보정
            SeedLinkedColumns(cfg, fresh);
        });
    }
}
