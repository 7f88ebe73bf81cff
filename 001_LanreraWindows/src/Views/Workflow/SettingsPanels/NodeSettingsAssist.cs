/*
 * Backs the workflow node settings panels with four jobs. It turns enum values into clickable
 * option cards, and clicking a card commits that value through ctx.Commit. It links or unlinks an
 * external sheet file: the file's header row is read, and the config keeps only the path and the
 * seeded columns. It fills empty column mappings from an AI client or from a name heuristic, and
 * it derives data-sheet role, mode and read-scope display state from the node config. AI calls run
 * on Task.Run and hand results back through UiThread.Run before config is touched, and the linking
 * and mapping paths call ctx.Rebuild after committing so the panel redraws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Serilog;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Views.Workflow.Model;
using Lanrera.Windows.WorkflowEngine.Config;
using Lanrera.Windows.WorkflowEngine.Core;
using Lanrera.Windows.WorkflowEngine.Store;

namespace Lanrera.Windows.Views.Workflow.SettingsPanels;

public static partial class NodeSettingsAssist
{
    /// <summary>
    /// 연결 파일 첫 행(헤더) 읽기 결과 코드 — 실패는 빈 리스트로 숨기지 않고 구분해 로그에 남긴다.
    /// </summary>
    private const string HeaderReadOk = "ok";
    /// <summary>
    /// Only these two outcome codes are named here; ReadFileHeadersCore also returns the inline
    /// codes "empty" and "unsupported", which callers treat as neither success nor failure.
    /// </summary>
    private const string HeaderReadFailed = "read_failed";

    /// <summary>타입 있는 enum 을 <see cref="NodeOption"/> 카드로 — enum 이름이 곧 값.</summary>
    private static IReadOnlyList<NodeOption> Project<T>(
        T current, Func<T, string> getLabel, Action<T> setValue,
        Func<T, string>? getIcon = null, Func<T, string>? desc = null, Func<T, string>? color = null,
        Func<T, bool>? visible = null)
        where T : struct, Enum =>
        Enum.GetValues<T>()
            .Where(v => visible is null || visible(v))
            .Select(v => new NodeOption(v.ToString(), getLabel(v), getIcon?.Invoke(v) ?? string.Empty,
                desc?.Invoke(v) ?? string.Empty, color?.Invoke(v) ?? string.Empty,
                v.Equals(current), () => setValue(v))).ToList();

    /// <summary>플래그 토글 — 클릭하면 선택 여부를 뒤집는다.</summary>
    private static IReadOnlyList<NodeOption> ProjectToggles<T>(
        ICollection<T> chosen, Func<T, string> label, Action<T, bool> set, Func<T, string>? icon = null)
        where T : struct, Enum =>
        Enum.GetValues<T>()
            .Select(v => new NodeOption(v.ToString(), label(v), icon?.Invoke(v) ?? string.Empty,
                string.Empty, string.Empty, chosen.Contains(v), () => set(v, !chosen.Contains(v)))).ToList();

    /// <summary>
    /// Picks the column list the mapping UI should show, in this order: seeded columns when a file
    /// path is linked, then the columns of the available sheet whose Id matches DataSheetId, then
    /// any seeded columns, else an empty list.
    /// </summary>
    private static List<DataSheetColumn> EffectiveColumns(NodeEditContext ctx)
    {
        var cfg = ctx.Node.Config;
        // 정의 전 노드는 사용자가 정한 파일에서 읽은 헤더를 우선 — 두 경로(연결 파일 선택·경로 입력)가 같은 열을 보게.
        if (!string.IsNullOrWhiteSpace(cfg.DataSheetImportPath) && cfg.DataSheetNewSheetColumns is { Count: > 0 } sv)
            return sv;
        // Reached when no file is linked or the link produced no columns; a missing or column-less
        // sheet falls through to the seeded list.
        var sheet = ctx.Vm.AvailableDataSheets.FirstOrDefault(x => x.Id == cfg.DataSheetId);
        if (sheet?.Columns is { Count: > 0 }) return sheet.Columns;
        return cfg.DataSheetNewSheetColumns is { Count: > 0 } seeded ? seeded : [];
    }

    /// <summary>동의를 먼저 묻고, 허락되면 제안을 다시 요청 — 거절이면 빈 제안.</summary>
    private static async Task SuggestWatermarkAfterConsentAsync(string hint, Action<string> onDone)
    {
        // Runs only when SuggestWatermark found no consent; a granted prompt re-enters
        // SuggestWatermark, and a refusal completes onDone with an empty string.
        if (await ConsentPrompt.EnsureAsync(Manager.Consent.ConsentItem.AiMail))
        {
            SuggestWatermark(hint, onDone);
        }
        else
        {
            Log.Information("[워터마크] AI 추천 거절 reason=no_consent");
            onDone(string.Empty);
        }
    }

    /// <summary>
    /// Delivers one suggestion string to onDone. An empty string stands for no consent, no AI
    /// client or a failed request, so callers cannot tell these cases apart.
    /// </summary>
    internal static void SuggestWatermark(string hint, Action<string> onDone)
    {
        // 동의가 없으면 먼저 묻는다.
        if (!ConsentPrompt.IsGranted(Manager.Consent.ConsentItem.AiMail))
        {
            // Fire-and-forget: this returns at once, and onDone runs later once the consent prompt
            // settles.
            _ = SuggestWatermarkAfterConsentAsync(hint, onDone);
            return;
        }
        // 옵셔널: 실패(null/예외) → 빈 제안.
        // AppServices.Get 을 경계 안에 — DI 미초기화·비정상 바인딩이 여기서 던져도 빈 제안.
        IWorkflowAiClient? ai = null;
        // Resolving the client inside try means a host that is not set up yields an empty
        // suggestion instead of an exception in the settings UI.
        try { ai = AppServices.Get<IWorkflowAiClient>(); }
        catch (Exception ex)
        {
            Log.Debug("[워크플로/설정] 워터마크 제안 — AI 클라이언트 해석 실패(DI 호스트 미초기화) ({Kind})", ex.GetType().Name);
        }
        // With no client, onDone runs synchronously on the caller's thread, unlike the Task.Run
        // path below.
        if (ai is null) { onDone(string.Empty); return; }
        _ = Task.Run(async () =>
        {
            string suggestion;
            try { suggestion = await ai.RequestWatermarkSuggestionAsync(hint); }
            catch (Exception ex)
            {
                // 실패는 조용히(UX) — 진단로그에 사유를 남김.
                suggestion = string.Empty;
                Log.Debug("[워크플로/설정] 워터마크 제안 실패 — 빈 제안으로 ({Kind})", ex.GetType().Name);
            }
            // The callback is marshalled back through UiThread.Run, so onDone can touch UI state
            // even though the request ran on a pool thread.
            UiThread.Run(() => onDone(suggestion));
        });
    }

    /// <summary>
    /// 시트 파일의 첫 행. **실패면 빈 리스트** — 읽기 실패는 사유 코드와 함께 로그에 남긴다.
    /// </summary>
    internal static List<string> FileHeaders(string path)
    {
        // Only read_failed is logged as a warning; "empty" and "unsupported" also return an empty
        // list but log nothing.
        var read = ReadFileHeadersCore(path);
        if (read.Outcome == HeaderReadFailed)
            Log.Warning("[워크플로/설정] 연결 파일 헤더 읽기 실패 file={File} code={Code} — 컬럼 0 으로 대체",
                ActionLog.File(path), read.Code);
        return read.Headers;
    }

    /// <summary>헤더 읽기 결과(성공·실패 구분 유지).</summary>
    private static HeaderRead ReadFileHeadersCore(string path)
    {
        try
        {
            // Extension checks ignore case, so "DATA.XLSX" takes this branch.
            if (path.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase))
            {
                var result = XlsxHelper.TryReadGrid(path);
                if (result.Failed)
                    return new HeaderRead(new List<string>(), HeaderReadFailed, result.Reason ?? "xlsx");
                // Header cells are trimmed and blank ones dropped, so a first row of [" Name ",
                // "", "Email"] yields ["Name", "Email"] and later positions shift left.
                var hdr = result.Grid.Count == 0
                    ? new List<string>()
                    : result.Grid[0].Select(h => h.Trim()).Where(h => h.Length > 0).ToList();
                // An xlsx with no rows or only blank header cells is reported as "empty", not as a
                // failure.
                return new HeaderRead(hdr, hdr.Count == 0 ? "empty" : HeaderReadOk, "-");
            }

            // Any extension other than .xlsx or .csv is refused before the file is opened.
            if (!path.EndsWith(".csv", StringComparison.OrdinalIgnoreCase)) return new HeaderRead(new List<string>(), "unsupported", "ext");
            // The whole file is loaded into memory to detect its encoding; a null decode result is
            // reported as read_failed with code "encoding".
            var decoded = CSVTableTool.DecodeWithEncoding(File.ReadAllBytes(path));
            if (decoded is null) return new HeaderRead(new List<string>(), HeaderReadFailed, "encoding");
            var raw = CSVTableTool.Parse(decoded.Value.Text).Headers
                .Select(h => h.Trim()).Where(h => h.Length > 0).ToList();
            return new HeaderRead(raw, raw.Count == 0 ? "empty" : HeaderReadOk, "-");
        }
        catch (Exception ex)
        {
            // Any exception from I/O or parsing becomes read_failed, with the exception type name
            // as the code.
            return new HeaderRead(new List<string>(), HeaderReadFailed, ex.GetType().Name);
        }
    }

    /// <summary>
    /// 연결 파일 지정/교체 — 물리 파일은 사용자 소유(워크플로가 소유하지 않음)라 **참조만 저장**하고 시드 컬럼을 채운다.
    /// 시트 이름은 파일 이름으로 정한다.
    /// **선택 실패·취소·경로 없음·헤더 읽기·커밋·다시 그리기 결과가 각각 구분 로그에 남는다.** 헤더를 읽었으면 true.
    /// </summary>
    internal static bool LinkSheetFile(NodeEditContext ctx, string? path, string via,
        bool picked = true, Exception? pickError = null)
    {
        var node = WorkflowRunTrace.NodeLabel(ctx.Node);
        // The guards run in this order: picker error, cancel, blank path. Each returns false
        // before the config is touched.
        if (pickError is not null)
        {
            Log.Warning(pickError, "[워크플로/설정] 연결 파일 고르기 실패 node={Node} via={Via} code={Code} — 설정은 그대로",
                node, via, ActionLog.Code(pickError));
            return false;
        }
        if (!picked)
        {
            Log.Debug("[워크플로/설정] 연결 파일 고르기 취소 node={Node} via={Via}", node, via);
            return false;
        }
        if (string.IsNullOrWhiteSpace(path))
        {
            Log.Warning("[워크플로/설정] 연결 파일 node={Node} via={Via} file=- headers=0 → read_failed code=no_local_path — 설정은 그대로",
                node, via);
            return false;
        }

        // Headers are read before the commit, and the commit happens whatever the outcome, so a
        // failed read still stores the path with no seeded columns.
        var read = ReadFileHeadersCore(path);
        try
        {
            ctx.Commit(cfg =>
            {
                cfg.DataSheetImportPath = path;
                // The sheet name comes from the file name, so "C:\data\report.xlsx" gives
                // "report".
                cfg.DataSheetNewSheetName = Path.GetFileNameWithoutExtension(path);
                cfg.DataSheetCreateNewSheet = true;
                SeedColumnsFromHeaders(cfg, read.Headers);
            });
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[워크플로/설정] 연결 파일 node={Node} via={Via} file={File} headers={N} → commit_failed code={Code}",
                node, via, ActionLog.File(path), read.Headers.Count, ActionLog.Code(ex));
            // A failed commit returns before the outcome logs and before Rebuild, so the panel is
            // not redrawn.
            return false;
        }

        if (read.Outcome == HeaderReadOk)
            Log.Information("[워크플로/설정] 연결 파일 node={Node} via={Via} file={File} headers={N} → ok",
                node, via, ActionLog.File(path), read.Headers.Count);
        else if (read.Outcome == HeaderReadFailed)
            Log.Warning("[워크플로/설정] 연결 파일 node={Node} via={Via} file={File} headers=0 → read_failed code={Code} — 경로만 저장(컬럼 시드 없음)",
                node, via, ActionLog.File(path), read.Code);
        else
            Log.Information("[워크플로/설정] 연결 파일 node={Node} via={Via} file={File} headers=0 → {Outcome} code={Code} — 경로만 저장(컬럼 시드 없음)",
                node, via, ActionLog.File(path), read.Outcome, read.Code);
        // A redraw failure is logged but does not change the return value, because the setting is
        // already saved by this point.
        try { ctx.Rebuild?.Invoke(); }
        catch (Exception rx)
        {
            Log.Warning(rx, "[워크플로/설정] 연결 파일 node={Node} via={Via} → 설정은 저장 · 다시 그리기 실패 code={Code}",
                node, via, ActionLog.Code(rx));
        }
        // True only when at least one header was read; the "empty", "unsupported" and read_failed
        // outcomes all return false even though the path was stored.
        return read.Outcome == HeaderReadOk;
    }

    /// <summary>연결 해제 — 지워도 물리 파일은 그대로(데이터는 파일이 원본).</summary>
    internal static void UnlinkSheetFile(NodeEditContext ctx)
    {
        // Logged before clearing so the entry still shows the path and seeded-column count being
        // removed.
        Log.Information("[워크플로/설정] 연결 파일 해제 node={Node} file={File} 시드컬럼={Cols}",
            WorkflowRunTrace.NodeLabel(ctx.Node), ActionLog.File(ctx.Node.Config.DataSheetImportPath),
            ctx.Node.Config.DataSheetNewSheetColumns?.Count ?? 0);
        // Only the path and seeded columns are cleared; DataSheetNewSheetName and
        // DataSheetCreateNewSheet keep the values LinkSheetFile set.
        ctx.Commit(cfg =>
        {
            cfg.DataSheetImportPath = null;
            cfg.DataSheetNewSheetColumns = null;
        });
        ctx.Rebuild?.Invoke();
    }

    /// <summary>
    /// '알아서 설정' — 매핑이 비어 있는 열에 템플릿 제안을 채운다(AI 우선, 아니면 이름 휴리스틱).
    /// **덮어쓰기 금지**: 이미 지시가 있는 열은 그대로 둔다.
    /// </summary>
    internal static void AutoSuggestMappings(NodeEditContext ctx)
    {
        // Columns are computed on the calling thread and captured, so the background path fills
        // exactly this list even if the config changes meanwhile.
        var columns = EffectiveColumns(ctx);
        IWorkflowAiClient? ai = null;
        try { ai = AppServices.Get<IWorkflowAiClient>(); }
        catch (Exception ex)
        {
            // 옵셔널 실패라 휴리스틱으로 진행 — 원인은 로그 한 줄로 남긴다.
            Log.Debug("[워크플로/설정] 열 지시 제안 — AI 클라이언트 해석 실패(DI 호스트 미초기화) · 휴리스틱으로 ({Kind})", ex.GetType().Name);
        }

        // AI 없는 경로는 **동기** — 제안을 즉시 채운다.
        if (ai is null)
        {
            // Without a client the heuristic is applied and committed immediately, with no thread
            // hop.
            ApplyMappingSuggestions(ctx, columns, col => SuggestTemplate(col.Name));
            return;
        }

        var cfg = ctx.Node.Config;
        // The AI guideline is taken from the first non-null of these fields: write prompt, new
        // sheet name, existing sheet name. If all are null it is empty.
        var guideline = cfg.DataSheetAiWritePrompt ?? cfg.DataSheetNewSheetName ?? cfg.DataSheetName ?? string.Empty;
        var colNames = columns.Select(col => col.Name).ToList();
        // **백그라운드 — AI 호출로 설정 창 스레드를 막지 않는다.**
        _ = Task.Run(async () =>
        {
            Dictionary<string, string> suggestions;
            try
            {
                // Only the column names are sent; the AI returns a name-to-instruction dictionary.
                var mgr = new DataSheetManager(ai);
                suggestions = await mgr.SuggestColumnInstructionsAsync(colNames, guideline);
            }
            catch (Exception ex)
            {
                // 실패·미설정은 휴리스틱으로 폴백(UX) — 근거는 로그에 남긴다.
                Log.Debug("[워크플로/설정] 열 지시 AI 제안 실패 — 빈 제안으로 ({Kind})", ex.GetType().Name);
                // An empty dictionary makes every column below fall back to SuggestTemplate, so a
                // failed AI call behaves like the no-client path but one UI hop later.
                suggestions = new();
            }
            // 설정 반영은 UI 스레드에서만.
            UiThread.Run(() => ApplyMappingSuggestions(ctx, columns,
                c => suggestions.TryGetValue(c.Name, out var s) && !string.IsNullOrWhiteSpace(s)
                    ? s
                    // 제안을 못 내면 휴리스틱으로
                    : SuggestTemplate(c.Name)));
        });
    }

    /// <summary>제안(colName→template)을 매핑에 덮어쓰기 금지로 반영.</summary>
    private static void ApplyMappingSuggestions(NodeEditContext ctx, IReadOnlyList<DataSheetColumn> columns,
        Func<DataSheetColumn, string?> suggest)
    {
        ctx.Commit(cfg =>
        {
            // A null mapping list is replaced by a new one, which is written back at the end of
            // the commit.
            var mappings = cfg.DataSheetFieldMappings ?? [];
            foreach (var col in columns)
            {
                // Mappings are matched to columns by name, ignoring case; the column Id is used
                // only when a new mapping is created.
                var map = mappings.FirstOrDefault(m => string.Equals(m.ColumnName, col.Name, StringComparison.OrdinalIgnoreCase));
                // A column with a non-blank template is left alone. For example, with columns
                // "Email" (template "x") and "Memo" (no mapping), only "Memo" is offered a
                // suggestion; SuggestTemplate("Memo") returns null, so nothing is added.
                if (map is null || string.IsNullOrWhiteSpace(map.SourceTemplate))
                {
                    var s = suggest(col);
                    if (!string.IsNullOrWhiteSpace(s))
                    {
                        if (map is not null) map.SourceTemplate = s;
                        else mappings.Add(new DataSheetFieldMapping { ColumnId = col.Id, ColumnName = col.Name, SourceTemplate = s });
                    }
                }
            }
            cfg.DataSheetFieldMappings = mappings;
        });
        // Redraws once after the whole batch is committed, not once per column.
        ctx.Rebuild?.Invoke();
    }

    /// <summary>
    /// 열 이름 휴리스틱 — 헤더에 든 낱말로 문맥 토큰을 고른다. 맞는 것이 없으면 null.
    /// </summary>
    internal static string? SuggestTemplate(string header)
    {
        // Matching is by lower-cased substring, and the first group that matches wins. So "Company
        // Name" hits the domain group before the name group and returns {{발신자도메인}}.
        var h = header.ToLowerInvariant();
        // Has uses string.Contains, an ordinal substring test; lower-casing does not affect the
        // Korean and Japanese words.
        bool Has(params string[] words) => words.Any(h.Contains);
        if (Has("이메일", "email", "메일", "주소", "mail", "メール", "アドレス", "電子", "courriel", "correo", "correu")) return "{{발신자이메일}}";
        if (Has("도메인", "domain", "회사", "조직", "company", "기관", "ドメイン", "会社", "組織", "企業", "domaine", "entreprise", "société", "organisation", "dominio", "empresa", "organización", "compañía")) return "{{발신자도메인}}";
        if (Has("이름", "name", "성명", "담당", "발신", "名前", "氏名", "担当", "差出人", "送信者", "nom", "prénom", "expéditeur", "nombre", "remitente")) return "{{발신자이름}}";
        if (Has("제목", "subject", "title", "건명", "件名", "タイトル", "objet", "titre", "asunto", "título")) return "{{제목}}";
        if (Has("날짜", "date", "일자", "수신일", "등록일", "日付", "受信日", "fecha")) return "{{오늘날짜}}";
        // This group comes after the email group, so a header holding both "recipient" and "email"
        // gets {{발신자이메일}}.
        if (Has("수신", "recipient", "받는", "to", "宛先", "受信", "destinataire", "destinatario")) return "{{수신자이메일}}";
        if (Has("시간", "time", "時刻", "時間", "heure", "hora")) return "{{현재시간}}";
        return null;
    }

    /// <summary>노드의 DB 역할 — 미설정(null)이면 레거시 행별 반복 설정에 따라 Loop, 아니면 Standard.</summary>
    private static DataSheetNodeRole RoleOf(WorkflowNodeConfig c)
    {
        // An explicit role always wins over the legacy per-row flag.
        if (c.DataSheetNodeRole is { } r) return r;
        // DataSheetForEachRow set to false or null both map to Standard.
        return c.DataSheetForEachRow == true ? DataSheetNodeRole.Loop : DataSheetNodeRole.Standard;
    }

    /// <summary>역할별 라벨 리소스 키.</summary>
    private static string RoleLabelKey(DataSheetNodeRole r) => r switch
    {
        DataSheetNodeRole.Loop => "wf.settings.ds.role.loop",
        DataSheetNodeRole.Binding => "wf.settings.ds.role.binding",
        _ => "wf.settings.ds.role.standard"
    };

    /// <summary>
    /// The view holds the role name, its localized description and two flags: the first is true
    /// only for Standard, the second only for Loop. Binding sets neither.
    /// </summary>
    private static DataSheetRoleView View(DataSheetNodeRole r) => new(
        r.ToString(),
        WorkflowLocalizer.L(r switch
        {
            DataSheetNodeRole.Loop => "wf.settings.ds.role.loopDesc",
            DataSheetNodeRole.Binding => "wf.settings.ds.role.bindingDesc",
            _ => "wf.settings.ds.role.standardDesc"
        }),
        r == DataSheetNodeRole.Standard,
        r == DataSheetNodeRole.Loop);

    /// <summary>현재 역할의 표시 라벨·설명 묶음.</summary>
    internal static DataSheetRoleView EffectiveRole(NodeEditContext ctx) => View(RoleOf(ctx.Node.Config));
    /// <summary>
    /// These fixed views ignore the node config; they describe a role regardless of what is stored.
    /// </summary>
    internal static DataSheetRoleView LoopRole() => View(DataSheetNodeRole.Loop);
    internal static DataSheetRoleView BindingRole() => View(DataSheetNodeRole.Binding);

    /// <summary>DB 역할 선택지 — 고르면 역할을 설정에 반영.</summary>
    internal static IReadOnlyList<NodeOption> RoleOptions(NodeEditContext ctx) =>
        Project(RoleOf(ctx.Node.Config), v => WorkflowLocalizer.L(RoleLabelKey(v)), v => ctx.Commit(cfg => ApplyRole(cfg, v)));

    /// <summary>노드 헤더의 DB 한 줄 역할 표지 — 일반 노드는 빈 문자열.</summary>
    internal static string DataSheetRoleTag(WorkflowNode node)
    {
        var c = node.Config;
        // This reads the node's resolved role, not RoleOf. Loop gets the loop tag, and Binding
        // picks the write or read tag from DataSheetMode; any other value gives an empty string.
        return node.ResolvedDataSheetRole.GetValueOrDefault() switch
        {
            DataSheetNodeRole.Loop => WorkflowLocalizer.L("wf.module.action.subtitle.loopDbTag"),
            DataSheetNodeRole.Binding => c.DataSheetMode.GetValueOrDefault() == DataSheetMode.Write
                ? WorkflowLocalizer.L("wf.module.action.subtitle.dbWriteTag")
                : WorkflowLocalizer.L("wf.module.action.subtitle.dbTag"),
            _ => string.Empty
        };
    }

    /// <summary>
    /// 자유 형식(다중 턴) 지원 대상 — AI 작성 계열·일정·문서 노드.
    /// </summary>
    internal static bool SupportsMultiturn(NodeEditContext ctx) => ctx.Node.NodeType is
        WorkflowNodeType.ActionComposeMail or WorkflowNodeType.ActionMailSummary
        or WorkflowNodeType.ActionCalendar or WorkflowNodeType.ActionDocument;

    /// <summary>노드의 확정된 DB 역할이 Loop(루프)인지.</summary>
    internal static bool IsLoopDataSheetRole(WorkflowNode node) =>
        node.ResolvedDataSheetRole.GetValueOrDefault() == DataSheetNodeRole.Loop;

    /// <summary>
    /// The current mode is the stored value or the enum default. A click goes through ApplyMode
    /// inside a commit, and these cards also carry a colour.
    /// </summary>
    internal static IReadOnlyList<NodeOption> DataSheetModes(NodeEditContext ctx) => Project(ctx.Node.Config.DataSheetMode.GetValueOrDefault(),
        v => WorkflowConfigEnumUI.DisplayName(v),
        v => ctx.Commit(cfg => ApplyMode(cfg, v)), v => WorkflowConfigEnumUI.IconName(v),
        v => WorkflowConfigEnumUI.Description(v), v => WorkflowConfigEnumUI.ColorHex(v));

    /// <summary>역할이 읽기 모드를 강제하거나 설정이 읽기 모드인지.</summary>
    internal static bool IsReadMode(NodeEditContext ctx, DataSheetRoleView role) =>
        role.ForcesReadMode || ctx.Node.Config.DataSheetMode.GetValueOrDefault() == DataSheetMode.Read;

    /// <summary>
    /// A click writes the scope straight into the config, with no apply helper and no Rebuild.
    /// </summary>
    internal static IReadOnlyList<NodeOption> ReadScopes(NodeEditContext ctx) => Project(
        ctx.Node.Config.DataSheetReadScope.GetValueOrDefault(),
        v => WorkflowConfigEnumUI.DisplayName(v),
        v => ctx.Commit(cfg => cfg.DataSheetReadScope = v),
        v => WorkflowConfigEnumUI.IconName(v), v => WorkflowConfigEnumUI.Description(v));

    /// <summary>
    /// A null scope compares as the enum's default value.
    /// </summary>
    internal static bool IsReadScopeFiltered(NodeEditContext ctx) =>
        ctx.Node.Config.DataSheetReadScope.GetValueOrDefault() == DataSheetReadScope.Filtered;
    internal static bool IsReadScopeLatest(NodeEditContext ctx) =>
        ctx.Node.Config.DataSheetReadScope.GetValueOrDefault() == DataSheetReadScope.Latest;

    /// <summary>
    /// 쓰기 방식 선택지 — 고르면 쓰기 방식을 설정에 반영.
    /// </summary>
    internal static IReadOnlyList<NodeOption> WriteModes(NodeEditContext ctx) => Project(
        ctx.Node.Config.DataSheetWriteMode.GetValueOrDefault(),
        v => WorkflowConfigEnumUI.DisplayName(v),
        v => ctx.Commit(cfg => ApplyWriteMode(cfg, v)),
        v => WorkflowConfigEnumUI.IconName(v), v => WorkflowConfigEnumUI.Description(v));

}
