using System;
using System.Collections.Generic;
using System.Linq;
using Lanrera.Windows.Views.Workflow.Model;
using Lanrera.Windows.WorkflowEngine.Config;
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.Views.Workflow.SettingsPanels
{
    /// <summary>Builders turning the workflow's plain enums into the
    /// reusable option rows the settings panels bind to — so every choice
    /// field is wired once here instead of hand-rolled per panel.</summary>
    public static partial class NodeSettingsAssist
    {
        /// <summary>The file actions rendered as a card-selectable
        /// option group, with the value-sensitive commit (changing the
        /// action drops a destination that no longer applies).</summary>
        internal static IReadOnlyList<NodeOption> FileOrganizeActions(NodeEditContext ctx)
        {
            var cfg = ctx.Node.Config;
            // Default when unset is Move, so the card row shows a real default.
            var current = cfg.FileAction ?? FileActionType.Move;

            return Project(
                current,
                v => WorkflowConfigEnumUI.DisplayName(v),
                v => SelectFileAction(ctx, v),
                v => WorkflowConfigEnumUI.IconName(v));
        }

        /// <summary>The destination an action takes: a folder for Copy and Move, none for the rest.</summary>
        private static string FileActionKind(FileActionType type) => IsCopyOrMove(type) ? "folder" : "none";

        private static void SelectFileAction(NodeEditContext ctx, FileActionType next)
        {
            // An unset action counts as Move, the same default the cards show. Picking Move on a
            // fresh node is therefore a no-op and commits nothing.
            var old = ctx.Node.Config.FileAction ?? FileActionType.Move;
            if (next == old) return;

            ctx.Commit(cfg =>
            {
                cfg.FileAction = next;
                // A destination picked for another action doesn't apply —
                // drop it when the action's shape changes (Rename ↔ others).
                if (FileActionKind(next) != FileActionKind(old)
                    || (next == FileActionType.Rename) != (old == FileActionType.Rename))
                {
                    // The destination is kept only when both the action kind and the
                    // Rename/non-Rename split stay the same. For example, Move to Copy keeps it
                    // only if FileActionKind puts both in the same kind.
                    cfg.FileDestination = null;
                }
            });
        }

        // =====================================================================
        // ① 来源 — 取文件: the source row's label and when it points at a folder.
        // =====================================================================

        /// <summary>The pick point's caption — a source path for Local /
        /// NetworkShare, a folder path for Move / Copy, a file path otherwise.</summary>
        internal static string FileSourceLabel(NodeEditContext ctx)
        {
            // An unset action counts as Move, the same default the action cards show.
            return (ctx.Node.Config.FileAction ?? FileActionType.Move) switch
            {
                FileActionType.Move or FileActionType.Copy
                    => WorkflowLocalizer.L("wf.settings.file.folderPath"),
                _ => WorkflowLocalizer.L("wf.settings.file.filePath"),
            };
        }

        /// <summary>Move and Copy point at a folder.</summary>
        internal static bool IsFileSourceFolder(NodeEditContext ctx) =>
            (ctx.Node.Config.FileAction ?? FileActionType.Move) is FileActionType.Copy or FileActionType.Move;

        /// <summary>Whether the chosen action is Delete.</summary>
        internal static bool IsFileActionDelete(NodeEditContext ctx) =>
            ctx.Node.Config.FileAction.GetValueOrDefault() == FileActionType.Delete;

        /// <summary>The card row of load modes, each with its description.</summary>
        internal static IReadOnlyList<NodeOption> FileLoadModes(NodeEditContext ctx) =>
            Project(
                ctx.Node.Config.FileLoadMode.GetValueOrDefault(),
                v => WorkflowConfigEnumUI.DisplayName(v),
                v => ctx.Commit(cfg => cfg.FileLoadMode = v),
                v => WorkflowConfigEnumUI.IconName(v),
                v => WorkflowConfigEnumUI.Description(v));

        // =====================================================================
        // 搜索 — 搜索的方式: the places a search looks in.
        // =====================================================================

        private static List<FileSearchDir> SearchDirs(WorkflowNodeConfig c) =>
            c.FileSearchDirs is { Count: > 0 } dirs
                ? new List<FileSearchDir>(dirs)
                : new List<FileSearchDir> { FileSearchDir.Desktop, FileSearchDir.Documents, FileSearchDir.Downloads };

        /// <summary>Multi-select toggle chips for where Search looks — a search
        /// can cover several places at once.</summary>
        internal static IReadOnlyList<NodeOption> FileSearchScopes(NodeEditContext ctx)
        {
            // SearchDirs always returns a fresh list, so `chosen` can be read later without
            // aliasing the config.
            var chosen = SearchDirs(ctx.Node.Config);
            return ProjectToggles(
                chosen,
                v => WorkflowConfigEnumUI.DisplayName(v),
                (v, on) => ctx.Commit(cfg =>
                {
                    // When the node has no saved places yet, the edit starts from the defaults the
                    // chips show. Unticking Desktop from the unset state then saves Documents and
                    // Downloads, not an empty list.
                    var list = cfg.FileSearchDirs is { Count: > 0 } dirs
                        ? new List<FileSearchDir>(dirs)
                        : new List<FileSearchDir>(chosen);
                    // Adding checks for duplicates, so ticking an already-chosen place twice still
                    // stores it once. Removing drops every copy. If the list ends up empty,
                    // SearchDirs shows the three defaults again on the next read.
                    if (on)
                    { if (!list.Contains(v)) list.Add(v); }
                    else list.RemoveAll(x => x == v);
                    // A new list is assigned rather than the old one being changed. The config's
                    // previous list instance is never mutated in place.
                    cfg.FileSearchDirs = list;
                }),
                v => WorkflowConfigEnumUI.IconName(v));
        }

        /// <summary>Whether the chosen search scope includes the user's own
        /// folder — only then does the panel show a pick field for it.</summary>
        internal static bool HasCustomSearchDir(NodeEditContext ctx) =>
            SearchDirs(ctx.Node.Config).Contains(FileSearchDir.Custom);

        // =====================================================================
        // 处理 — 处理: Read mode's select method and (Multi) file-type filter.
        // =====================================================================
        internal static IReadOnlyList<NodeOption> FileSelectModes(NodeEditContext ctx) =>
            Project(
                ctx.Node.Config.FileSelectMode.GetValueOrDefault(),
                v => WorkflowConfigEnumUI.DisplayName(v),
                v => ctx.Commit(cfg => cfg.FileSelectMode = v),
                v => WorkflowConfigEnumUI.IconName(v));

        /// <summary>The file-type filter only applies in Multi mode — a single
        /// resolved target is taken as-is.</summary>
        internal static bool IsFileSelectMulti(NodeEditContext ctx) =>
            ctx.Node.Config.FileSelectMode.GetValueOrDefault() == FileSelectMode.Multi;

        /// <summary>Multi-select toggle chips for the type filter — several
        /// groups can be picked at once.</summary>
        internal static IReadOnlyList<NodeOption> FileTypeFilters(NodeEditContext ctx)
        {
            // A copy is taken so the toggle callback's fallback does not share a list with the
            // config.
            var chosen = ctx.Node.Config.FileTypeGroups is { } l
                ? new List<FileTypeGroup>(l)
                : new List<FileTypeGroup>();
            return ProjectToggles(
                chosen,
                v => WorkflowConfigEnumUI.DisplayName(v),
                (v, on) => ctx.Commit(cfg =>
                {
                    // Unlike the search places, an empty list is kept as is: `{ }` matches any
                    // non-null list, with no fallback. Only a null list is seeded from `chosen`,
                    // which is itself empty here.
                    var list = cfg.FileTypeGroups is { } g
                        ? new List<FileTypeGroup>(g)
                        : new List<FileTypeGroup>(chosen);
                    if (on)
                    {
                        if (!list.Contains(v)) list.Add(v);
                    }
                    else list.RemoveAll(x => x == v);
                    cfg.FileTypeGroups = list;
                }),
                v => WorkflowConfigEnumUI.IconName(v));
        }

        // =====================================================================
        // 网页爬取 — 获取资料: Search-vs-Direct-URL mode cards.
        // =====================================================================

        internal static IReadOnlyList<NodeOption> WebCrawlModes(NodeEditContext ctx) =>
            Project(
                ctx.Node.Config.WebCrawlMode.GetValueOrDefault(),
                v => WorkflowConfigEnumUI.DisplayName(v),
                v => ctx.Commit(cfg => cfg.WebCrawlMode = v));

        internal static bool IsWebCrawlSearch(NodeEditContext ctx) =>
            ctx.Node.Config.WebCrawlMode.GetValueOrDefault() == WebCrawlMode.Search;

        // =====================================================================
        // 网页爬取 — 内容拆分 / 输出格式: the extract-mode and output-mode
        // pickers. The matching sub-panel (AI or CSS) shows per chosen
        // extract mode.
        // =====================================================================

        /// <summary>Picking an extract mode rebuilds the panel so the matching
        /// sub-panel shows.</summary>
        internal static IReadOnlyList<NodeOption> WebExtractModes(NodeEditContext ctx) =>
            Project(
                ctx.Node.Config.WebCrawlExtractMode.GetValueOrDefault(),
                v => WorkflowConfigEnumUI.DisplayName(v),
                v => { ctx.Commit(cfg => cfg.WebCrawlExtractMode = v); ctx.Rebuild?.Invoke(); });

        internal static bool IsWebExtractAi(NodeEditContext ctx) =>
            ctx.Node.Config.WebCrawlExtractMode.GetValueOrDefault() == WebExtractMode.AiExtract;

        internal static bool IsWebExtractCss(NodeEditContext ctx) =>
            ctx.Node.Config.WebCrawlExtractMode.GetValueOrDefault() == WebExtractMode.CssSelector;

        internal static IReadOnlyList<NodeOption> WebCrawlOutputModes(NodeEditContext ctx) =>
            Project(
                ctx.Node.Config.WebCrawlOutputMode.GetValueOrDefault(),
                v => WorkflowConfigEnumUI.DisplayName(v),
                v => ctx.Commit(cfg => cfg.WebCrawlOutputMode = v));

        // =====================================================================
        // 邮件分析 — "你想看什么?" builder selects: time bucket, dimension and
        // metric.
        // =====================================================================

        internal static IReadOnlyList<NodeOption> MailAggBuckets(NodeEditContext ctx) =>
            Project(
                ctx.Node.Config.MailAggBucket ?? MailTrendBucket.Week,
                v => WorkflowConfigEnumUI.DisplayName(v),
                v => ctx.Commit(cfg => cfg.MailAggBucket = v));

        internal static IReadOnlyList<NodeOption> MailAggDimensions(NodeEditContext ctx) =>
            Project(
                ctx.Node.Config.MailAggDimension.GetValueOrDefault(),
                v => WorkflowConfigEnumUI.DisplayName(v),
                v => ctx.Commit(cfg => cfg.MailAggDimension = v));

        internal static IReadOnlyList<NodeOption> MailAggMetrics(NodeEditContext ctx) =>
            Project(
                ctx.Node.Config.MailAggMetric.GetValueOrDefault(),
                v => WorkflowConfigEnumUI.DisplayName(v),
                v => ctx.Commit(cfg => cfg.MailAggMetric = v));

        internal static IReadOnlyList<NodeOption> DocumentTypes(NodeEditContext ctx) =>
            Project(
                ctx.Node.Config.DocumentType.GetValueOrDefault(),
                v => WorkflowConfigEnumUI.DisplayName(v),
                v => ctx.Commit(cfg => cfg.DocumentType = v),
                v => WorkflowConfigEnumUI.IconName(v));

        /// <summary>
        /// 导出格式 options. Without an explicit format the current one is
        /// detected from the export path. A format that isn't supported stays
        /// available only while it is the current one.
        /// </summary>
        internal static IReadOnlyList<NodeOption> DocumentExportFormats(NodeEditContext ctx)
        {
            var cfg = ctx.Node.Config;
            // Detect from the current path so the option row tracks reality on
            // the first render; explicit format is what we set on pick.
            var current = cfg.DocumentExportFormat
                          ?? DetectExportFormat(cfg.DocumentExportPath ?? string.Empty);
            // The last predicate keeps the current format selectable even when
            // IsExportFormatSupported rejects it. A config already holding such a format still
            // shows its selected row.
            return Project(
                current,
                v => WorkflowConfigEnumUI.DisplayName(v),
                v => ctx.Commit(cfg => cfg.DocumentExportFormat = v),
                null,
                null,
                null,
                v => IsExportFormatSupported(v) || v.Equals(current));
        }

        /// <summary>Columns of the selected data sheet as options for the read
        /// filter's field dropdown; picking one sets the filter column.</summary>
        internal static IReadOnlyList<NodeOption> FilterColumnOptions(NodeEditContext ctx)
        {
            var cfg = ctx.Node.Config;
            // The first sheet whose Id matches is used. An unknown or unset DataSheetId, or a
            // sheet with no columns, yields no options.
            var sheet = ctx.Vm.AvailableDataSheets.FirstOrDefault(x => x.Id == cfg.DataSheetId);
            if (sheet is not { Columns.Count: > 0 })
            {
                return Array.Empty<NodeOption>();
            }

            // A row is selected when its Id equals the saved filter column. If the saved column no
            // longer exists, no row is selected.
            return sheet.Columns
                .Select(col => new NodeOption(
                    col.Id,
                    col.Name,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    col.Id == cfg.DataSheetReadFilterColumn,
                    () => ctx.Commit(cfg => cfg.DataSheetReadFilterColumn = col.Id)))
                .ToList();
        }

        // =====================================================================
        // 多维表格 — 列设计 / 修改列: column row projections and the column-type
        // picker.
        // =====================================================================

        private static ColumnRow Row(DataSheetColumn col) =>
            new(col.Id, col.Name,
                WorkflowConfigEnumUI.DisplayName(col.Type),
                WorkflowConfigEnumUI.IconName(col.Type),
                WorkflowConfigEnumUI.ColorHex(col.Type));

        /// <summary>The node's configured new-sheet columns, projected:
        /// name + type name + icon + colour per column.</summary>
        internal static IReadOnlyList<ColumnRow> NewSheetColumnRows(NodeEditContext ctx) =>
            (ctx.Node.Config.DataSheetNewSheetColumns ??
             new List<DataSheetColumn>()).Select(Row).ToList();

        /// <summary>Preview rows for the effective columns (<see cref="EffectiveColumns"/>).</summary>
        internal static IReadOnlyList<ColumnRow> EffectiveColumnRows(NodeEditContext ctx) =>
            EffectiveColumns(ctx).Select(Row).ToList();

        /// <summary>
        /// Type options for the add-column subpanel's 类型 field. A key that
        /// doesn't parse falls back to the type enum's default value.
        /// </summary>
        internal static IReadOnlyList<NodeOption> ColumnTypeOptions(
            string currentKey, Action<string> pick)
        {
            // Enum.TryParse is case-sensitive here and also accepts numeric strings. A key like
            // "2" resolves to that underlying value. A null or unknown key selects
            // default(DataSheetColumnType).
            var current = Enum.TryParse<DataSheetColumnType>(currentKey, out var parsed)
                              ? parsed
                              : default(DataSheetColumnType);

            return Project(
                current,
                v => WorkflowConfigEnumUI.DisplayName(v),
                v => pick.Invoke(v.ToString()),
                v => WorkflowConfigEnumUI.IconName(v));
        }

        /// <summary>
        /// This is the enum member's name, so it round-trips through Enum.TryParse in
        /// ColumnTypeOptions.
        /// </summary>
        internal static string DefaultColumnTypeKey =>
            DataSheetColumnType.Text.ToString();

    }
}
