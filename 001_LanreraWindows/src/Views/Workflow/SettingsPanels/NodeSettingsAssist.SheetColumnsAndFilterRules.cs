/*
 * Builds editing data for the settings panels of several workflow node kinds: data sheet columns
 * and field mappings, web crawl selectors, document export format checks, filter rules, and API
 * trigger method and auth. Each helper reads current values from ctx.Node.Config and makes changes
 * by passing ctx.Commit a lambda that mutates the config it is handed. Helpers whose change alters
 * which controls appear then call ctx.Rebuild when it is set. Row builders capture a list index
 * and re-check it against the committed list inside every commit, so a row whose item is gone
 * commits no change instead of throwing. SeedColumnsFromHeaders is the one helper that mutates a
 * config directly without committing.
 */
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Views.Workflow.Model;
using Lanrera.Windows.WorkflowEngine.Config;
using Lanrera.Windows.WorkflowEngine.Executors;

namespace Lanrera.Windows.Views.Workflow.SettingsPanels;

/// <summary>
/// Per-node-type select option builders.
///
/// Each builder takes <see cref="NodeEditContext"/> and returns <c>NodeOption</c>s with a
/// commit lambda already wired.
/// </summary>
public static partial class NodeSettingsAssist
{
    // ----- DataSheet ----------------------------------------------------

    internal static void AddNewSheetColumn(NodeEditContext ctx, string name, string typeKey)
    {
        // Blank or whitespace-only names commit nothing; a name that is kept is stored trimmed.
        if (string.IsNullOrWhiteSpace(name)) return;
        // An unrecognised typeKey falls back to the enum's default value instead of failing.
        var type = Enum.TryParse<WorkflowEngine.Config.DataSheetColumnType>(typeKey, out var t)
            ? t : default;
        ctx.Commit(cfg =>
        {
            // A null column list is replaced by a new one, which is assigned back below so the
            // added column is actually stored on the config.
            var list = cfg.DataSheetNewSheetColumns ?? [];
            list.Add(new DataSheetColumn { Name = name.Trim(), Type = type });
            cfg.DataSheetNewSheetColumns = list;
        });
    }

    /// <summary>
    /// Also drops every field mapping that points at the removed column, so no mapping keeps a
    /// dangling ColumnId. An unknown id removes nothing from either list.
    /// </summary>
    internal static void DeleteNewSheetColumn(NodeEditContext ctx, string columnId)
    {
        ctx.Commit(cfg =>
        {
            cfg.DataSheetNewSheetColumns?.RemoveAll(x => x.Id == columnId);
            cfg.DataSheetFieldMappings?.RemoveAll(m => m.ColumnId == columnId);
        });
    }

    /// <summary>
    /// Mutates only <c>cfg</c> (the live editing config) — does not Commit to workspace.
    /// </summary>
    internal static void SeedColumnsFromHeaders(WorkflowNodeConfig cfg, IReadOnlyList<string> headers)
    {
        // An empty header list leaves the existing columns as they are instead of clearing them.
        if (headers.Count == 0) return;
        // Collects existing column ids by name, ignoring case, in list order; same-named columns
        // queue several ids so each can be reused once.
        var reusable = new Dictionary<string, Queue<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var c in cfg.DataSheetNewSheetColumns ?? [])
        {
            if (!reusable.TryGetValue(c.Name, out var ids)) { ids = new Queue<string>(); reusable[c.Name] = ids; }
            ids.Enqueue(c.Id);
        }
        // Replaces every column with one Text column per header, reusing an old id when a
        // same-named column existed, so mappings keyed by that id stay attached. For example, old
        // columns "Name"(a) and "name"(b) with headers ["NAME", "Name", "Email"] give ids a, b,
        // and a fresh id for Email. Previous column types are not carried over.
        cfg.DataSheetNewSheetColumns = headers.Select(h =>
        {
            var col = new DataSheetColumn { Name = h, Type = WorkflowEngine.Config.DataSheetColumnType.Text };
            if (reusable.TryGetValue(h, out var ids) && ids.Count > 0) col.Id = ids.Dequeue();
            return col;
        }).ToList();
    }

    /// <summary>
    /// Returns an empty string when there is no mapping list or no mapping for this column.
    /// </summary>
    internal static string MappingTemplate(NodeEditContext ctx, string columnId) =>
        ctx.Node.Config.DataSheetFieldMappings?.FirstOrDefault(m => m.ColumnId == columnId)?.SourceTemplate ?? string.Empty;

    internal static void SetMappingTemplate(NodeEditContext ctx, string columnId, string columnName, string text)
    {
        ctx.Commit(cfg =>
        {
            var list = cfg.DataSheetFieldMappings ?? [];
            // An existing mapping only gets its template replaced and keeps its stored ColumnName;
            // columnName is recorded only when a new mapping is created.
            var existing = list.FirstOrDefault(x => x.ColumnId == columnId);
            if (existing is not null) existing.SourceTemplate = text;
            else list.Add(new DataSheetFieldMapping { ColumnId = columnId, ColumnName = columnName, SourceTemplate = text });
            cfg.DataSheetFieldMappings = list;
        });
    }

    // ----- Web Crawler --------------------------------------------------

    /// <summary>
    /// Snapshot per-row tuples for the CrawlSelectorRowView. Each row's setters
    /// re-resolve the selector by index at commit time.
    /// </summary>
    internal static IReadOnlyList<CrawlSelectorRow> WebCrawlSelectorRows(NodeEditContext ctx)
    {
        // Name and Selector are snapshotted here; later edits are not reflected until the rows are
        // built again.
        var list = ctx.Node.Config.WebCrawlSelectors ?? [];
        var result = new List<CrawlSelectorRow>(list.Count);
        for (var i = 0; i < list.Count; i++)
        {
            // A for loop shares one variable across iterations, so each row's lambdas need this
            // per-iteration copy to keep their own position.
            var index = i;
            result.Add(new CrawlSelectorRow(
                list[index].Name,
                list[index].Selector,
                v => ctx.Commit(cfg =>
                {
                    // The bounds check runs against the list in the config being committed, not
                    // the snapshot this row was built from.
                    var ls = cfg.WebCrawlSelectors; if (ls is not null && index < ls.Count) ls[index].Name = v;
                }),
                v => ctx.Commit(cfg =>
                {
                    var ls = cfg.WebCrawlSelectors; if (ls is not null && index < ls.Count) ls[index].Selector = v;
                }),
                () => ctx.Commit(cfg =>
                {
                    // After RemoveAt, later selectors move down one position while rows already
                    // built keep their old indexes.
                    var ls = cfg.WebCrawlSelectors; if (ls is not null && index < ls.Count) ls.RemoveAt(index);
                })
            ));
        }
        return result;
    }

    internal static void AddWebCrawlSelector(NodeEditContext ctx)
    {
        ctx.Commit(cfg =>
        {
            // Same null-to-new-list pattern as the column helpers, assigned back so the new
            // selector is stored.
            var list = cfg.WebCrawlSelectors ?? [];
            list.Add(new CrawlSelector());
            cfg.WebCrawlSelectors = list;
        });
    }

    // ----- DocumentExport destination format badge helpers --------------

    private static WorkflowDocumentExportFormat DetectExportFormat(string path) =>
        DocumentExportTool.DetectFormat(path);

    private static bool IsExportFormatSupported(WorkflowDocumentExportFormat format)
    {
        // Counts as having a PDF font source only when a provider exists and it resolves an
        // IPdfFontSource; a null provider means none.
        var hasPdfFontSource = AppServices.Provider?.GetService(typeof(IPdfFontSource)) is not null;
        return DocumentExportTool.IsFormatSupported(format, hasPdfFontSource);
    }

    // ----- Filter -------------------------------------------------------

    private static WorkflowEngine.Config.FilterType CurrentFilterType(NodeEditContext ctx) =>
        ctx.Node.Config.FilterType ?? WorkflowEngine.Config.FilterType.Rules;

    internal static System.Collections.Generic.IReadOnlyList<NodeOption> FilterTypes(NodeEditContext ctx)
    {
        // A null FilterType is treated as Rules, via CurrentFilterType.
        var current = CurrentFilterType(ctx);
        return Project<WorkflowEngine.Config.FilterType>(current,
            v => WorkflowConfigEnumUI.DisplayName(v),
            v =>
            {
                ctx.Commit(cfg => cfg.FilterType = v);
                // Rebuild so the panel re-reads the new type, for example through HasRuleFilter
                // and HasAiFilter.
                ctx.Rebuild?.Invoke();
            },
            null, null, null, null);
    }

    internal static bool HasRuleFilter(NodeEditContext ctx)
    {
        // Hybrid counts as both kinds: Rules makes only this true, Ai makes only HasAiFilter true,
        // Hybrid makes both true.
        var current = CurrentFilterType(ctx);
        return current is WorkflowEngine.Config.FilterType.Rules or WorkflowEngine.Config.FilterType.Hybrid;
    }

    internal static bool HasAiFilter(NodeEditContext ctx)
    {
        var current = CurrentFilterType(ctx);
        return current is WorkflowEngine.Config.FilterType.Ai or WorkflowEngine.Config.FilterType.Hybrid;
    }

    internal static System.Collections.Generic.IReadOnlyList<NodeOption> FilterLogicOperators(NodeEditContext ctx)
    {
        // A null operator shows as the enum's default value; picking one commits without a
        // rebuild.
        var current = ctx.Node.Config.FilterLogicOperator.GetValueOrDefault();
        return Project<WorkflowEngine.Config.FilterLogicOperator>(current,
            v => WorkflowConfigEnumUI.DisplayName(v),
            v => ctx.Commit(cfg => cfg.FilterLogicOperator = v),
            null, null, null, null);
    }

    /// <summary>
    /// Zero when the rule list is null.
    /// </summary>
    internal static int FilterRuleCount(NodeEditContext ctx) => ctx.Node.Config.FilterRules?.Count ?? 0;

    internal static void AddFilterRule(NodeEditContext ctx)
    {
        ctx.Commit(cfg =>
        {
            // Unlike AddEmptyFilterRule, which stores new FilterRule() with the type's own
            // defaults, this sets field, condition and value explicitly.
            var list = cfg.FilterRules ?? [];
            // Default to a fresh "subject contains ''" rule.
            list.Add(new FilterRule
            {
                Field = WorkflowEngine.Config.FilterField.Subject,
                Condition = WorkflowEngine.Config.FilterCondition.Contains,
                Value = ""
            });
            cfg.FilterRules = list;
        });
    }

    /// <summary>Toggles AI/Rules paradigm. "Rules+AI" collapses to Hybrid; no
    /// selection collapses to Rules (the safest default).</summary>
    internal static void SetFilterMode(NodeEditContext ctx, bool ai, bool rules)
    {
        // ai and rules gives Hybrid, ai alone gives Ai, rules alone or neither gives Rules. Unlike
        // FilterTypes, this does not call Rebuild.
        var target = ai && rules ? WorkflowEngine.Config.FilterType.Hybrid
                   : ai          ? WorkflowEngine.Config.FilterType.Ai
                                 : WorkflowEngine.Config.FilterType.Rules;
        ctx.Commit(cfg => cfg.FilterType = target);
    }

    /// <summary>Short uppercase form (AND/OR) of the logic operator.</summary>
    internal static string FilterLogicShortName(NodeEditContext ctx) =>
        ctx.Node.Config.FilterLogicOperator.GetValueOrDefault() ==
            WorkflowEngine.Config.FilterLogicOperator.Or ? "OR" : "AND";

    internal static void AddEmptyFilterRule(NodeEditContext ctx)
    {
        ctx.Commit(cfg =>
        {
            var list = cfg.FilterRules ?? [];
            list.Add(new FilterRule());
            cfg.FilterRules = list;
        });
    }

    internal static FilterRuleRowView FilterRuleAt(NodeEditContext ctx, int index)
    {
        var rules = ctx.Node.Config.FilterRules ?? [];
        // index must be valid for the current rule list; a null list becomes empty, so any index
        // then throws.
        var rule = rules[index];
        // Changing the field keeps the current condition only when the new field still offers it;
        // otherwise it switches to that field's first available condition.
        var fields = Project<WorkflowEngine.Config.FilterField>(rule.Field,
            v => WorkflowConfigEnumUI.DisplayName(v),
            v =>
            {
                ctx.Commit(cfg =>
                {
                    var ls = cfg.FilterRules; if (ls is null || index >= ls.Count) return;
                    ls[index].Field = v;
                    if (!WorkflowConfigEnumUI.AvailableConditions(v).Contains(ls[index].Condition))
                        ls[index].Condition = WorkflowConfigEnumUI.AvailableConditions(v).First();
                });
                ctx.Rebuild?.Invoke(); // rebuild so conditions list refreshes
            },
            FilterFieldIcon, null, null, null);
        // The condition choices come from the field as it was when this row was built; each
        // option's key is the condition's ToString().
        var conditions = WorkflowConfigEnumUI.AvailableConditions(rule.Field).Select(cond =>
            new NodeOption(
                cond.ToString(),
                WorkflowConfigEnumUI.DisplayName(cond),
                "",
                "",
                "",
                IsSelected: cond.Equals(rule.Condition),
                Apply: () =>
                {
                    ctx.Commit(cfg =>
                    {
                        var ls = cfg.FilterRules;
                        if (ls is not null && index < ls.Count) ls[index].Condition = cond;
                    });
                    // Rebuild because whether a value box is needed (RequiresValue below) depends
                    // on the condition.
                    ctx.Rebuild?.Invoke();
                })).ToList();
        return new FilterRuleRowView(
            fields, conditions,
            RequiresValue: WorkflowConfigEnumUI.RequiresValue(rule.Condition),
            Value: rule.Value,
            SetValue: text => ctx.Commit(cfg =>
            {
                // Value edits commit without a rebuild, so typing does not recreate the row.
                var ls = cfg.FilterRules;
                if (ls is not null && index < ls.Count) ls[index].Value = text;
            }),
            Delete: () =>
            {
                ctx.Commit(cfg =>
                {
                    var ls = cfg.FilterRules;
                    if (ls is not null && index < ls.Count) ls.RemoveAt(index);
                });
                // Rebuild after removal because the following rules have moved down one index.
                ctx.Rebuild?.Invoke();
            },
            IsEnabled: rule.IsEnabled,
            ToggleEnabled: () => ctx.Commit(cfg =>
            {
                var ls = cfg.FilterRules;
                // Flips the flag stored in the committed config, not the IsEnabled value captured
                // for display.
                if (ls is not null && index < ls.Count) ls[index].IsEnabled = !ls[index].IsEnabled;
            }));
    }

    /// <summary>
    /// A null pass action is shown as the enum's default value.
    /// </summary>
    internal static System.Collections.Generic.IReadOnlyList<NodeOption> FilterPassActions(NodeEditContext ctx) =>
        Project<WorkflowEngine.Config.FilterPassAction>(
            ctx.Node.Config.FilterOnPassAction.GetValueOrDefault(),
            v => WorkflowConfigEnumUI.DisplayName(v),
            v => ctx.Commit(cfg => cfg.FilterOnPassAction = v),
            null, null, null, null);

    /// <summary>
    /// A null fail action is shown as the enum's default value.
    /// </summary>
    internal static System.Collections.Generic.IReadOnlyList<NodeOption> FilterFailActions(NodeEditContext ctx) =>
        Project<WorkflowEngine.Config.FilterFailAction>(
            ctx.Node.Config.FilterOnFailAction.GetValueOrDefault(),
            v => WorkflowConfigEnumUI.DisplayName(v),
            v => ctx.Commit(cfg => cfg.FilterOnFailAction = v),
            null, null, null, null);

    /// <summary>
    /// Any field not listed falls back to the generic filter icon.
    /// </summary>
    private static string FilterFieldIcon(FilterField v) => v switch
    {
        FilterField.Subject        => "text.justify.left",
        FilterField.Body           => "doc.text",
        FilterField.SenderEmail    => "envelope",
        FilterField.SenderName     => "person",
        FilterField.SenderDomain   => "globe",
        FilterField.RecipientEmail => "person.2",
        FilterField.CcEmail        => "person.3",
        FilterField.HasAttachment  => "paperclip",
        FilterField.AttachmentName => "doc.fill",
        FilterField.MailDate       => "calendar",
        FilterField.ThreadCount    => "bubble.left.and.bubble.right",
        FilterField.IsReply        => "arrowshape.turn.up.left",
        FilterField.IsForward      => "arrowshape.turn.up.right",
        _                          => "line.3.horizontal.decrease",
    };

    // ----- Api Trigger --------------------------------------------------

    internal static string ApiMethodColorHex(WorkflowEngine.Config.ApiHttpMethod v) => v switch
    {
        WorkflowEngine.Config.ApiHttpMethod.Get    => "#34C759", // System Green
        WorkflowEngine.Config.ApiHttpMethod.Post   => "#0088FF", // System Blue
        WorkflowEngine.Config.ApiHttpMethod.Put    => "#FF8D28", // System Orange
        WorkflowEngine.Config.ApiHttpMethod.Patch  => "#CB30E0", // System Purple
        WorkflowEngine.Config.ApiHttpMethod.Delete => "#FF383C", // System Red
        _ => "#8E8E93"                                             // System Gray
    };

    /// <summary>
    /// Resource brush keys matching the colours in ApiMethodColorHex; any unlisted method maps to
    /// gray.
    /// </summary>
    internal static string ApiMethodBrushKey(WorkflowEngine.Config.ApiHttpMethod v) => v switch
    {
        WorkflowEngine.Config.ApiHttpMethod.Get    => "LanreraSystemGreenBrush",
        WorkflowEngine.Config.ApiHttpMethod.Post   => "LanreraSystemBlueBrush",
        WorkflowEngine.Config.ApiHttpMethod.Put    => "LanreraSystemOrangeBrush",
        WorkflowEngine.Config.ApiHttpMethod.Patch  => "LanreraSystemPurpleBrush",
        WorkflowEngine.Config.ApiHttpMethod.Delete => "LanreraSystemRedBrush",
        _                                          => "LanreraSystemGrayBrush"
    };

    /// <summary>
    /// A null ApiMethod resolves to the enum's default value before the key is chosen.
    /// </summary>
    internal static string ApiMethodBrushKey(NodeEditContext ctx) =>
        ApiMethodBrushKey(ctx.Node.Config.ApiMethod.GetValueOrDefault());

    /// <summary>
    /// ApiMethodColorHex is passed in the colour-selector slot of Project, so each method option
    /// carries its colour.
    /// </summary>
    internal static IReadOnlyList<NodeOption> ApiMethods(NodeEditContext ctx) =>
        Project<WorkflowEngine.Config.ApiHttpMethod>(
            ctx.Node.Config.ApiMethod.GetValueOrDefault(),
            v => WorkflowConfigEnumUI.DisplayName(v),
            v => ctx.Commit(cfg => cfg.ApiMethod = v),
            null, null, ApiMethodColorHex, null);

    internal static System.Collections.Generic.IReadOnlyList<NodeOption> ApiAuthTypes(NodeEditContext ctx)
    {
        var current = ctx.Node.Config.ApiAuthType.GetValueOrDefault();
        return Project<WorkflowEngine.Config.ApiAuthType>(current,
            v => WorkflowConfigEnumUI.DisplayName(v),
            v =>
            {
                // Changing the auth type rebuilds the panel, while changing the HTTP method does
                // not.
                ctx.Commit(cfg => cfg.ApiAuthType = v);
                ctx.Rebuild?.Invoke();
            },
            v => WorkflowConfigEnumUI.IconName(v),
            null, null, null);
    }
}
