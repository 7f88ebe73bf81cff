using System.Text.Json;
using System.Text.Json.Serialization;
using Lanrera.Windows.Views.Workflow.Model;
using Lanrera.Windows.WorkflowEngine.Config;
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.WorkflowEngine.Mcp;

/// <summary>
/// Library-tier implementation of <see cref="IMcpWorkflowGraphSupport"/> — the only class MCP code
/// touches for graph-shape work. It wraps the same statics CanvasViewModel uses, so an agent-built
/// workflow and a hand-built one cannot drift apart in node sizing, auto-layout, or config shape.
/// </summary>
public sealed class McpWorkflowGraphSupport : IMcpWorkflowGraphSupport
{
    // -- Config merge/decode --------------------------------------------------

    /// <summary>
    /// Same options CanvasViewModel uses for the MCP config round trip. Built once (not a new instance
    /// per call) so the runtime's JsonSerializerOptions.GetTypeInfo reflection metadata cache persists
    /// across calls — this merge/decode runs once per node and the options are immutable.
    /// </summary>
    private static readonly JsonSerializerOptions ConfigJsonOptions = BuildConfigJsonOptions();

    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reads, which is why the
    /// field tables and the missing-field check use camelCase keys. WhenWritingNull keeps unset
    /// fields out of the JSON, so the merge only sees keys that hold a value.
    /// </summary>
    private static JsonSerializerOptions BuildConfigJsonOptions() => new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new AttributeAwareStringEnumConverter(JsonNamingPolicy.SnakeCaseLower) }
    };

    // The UI constructs node specs via the static WorkflowNodeTypeUI.Create so the graph canvas, the
    // inspector, and the engine all share one factory + one size shape.
    public WorkflowNode CreateNode(WorkflowNodeType nodeType, double x, double y) => WorkflowNodeTypeUI.Create(nodeType, new WorkflowPoint(x, y));

    // Mirrors CanvasViewModel.BranchLabelForOutputIndex, which delegates to the same
    // WorkflowBranchLabel.ForOutputIndex helper, so an MCP branchTo/branchFrom label can
    // never disagree with the canvas branch label the user sees.
    public string BranchLabelForOutputIndex(int index) => WorkflowBranchLabel.ForOutputIndex(index);

    // Mirrors CanvasViewModel.UpdateNodeConfig's round trip: serialize base + a new override,
    // deserialize each to a dictionary, merge override over base (override wins per key), then
    // deserialize the merged dictionary back into a config. Duplicated here because
    // UpdateNodeConfig lives on the WPF-only CanvasViewModel; there is deliberately no shared copy.
    //
    // Key-level merge keeps base fields the caller did not mention: the override only carries the
    // keys the caller actually set, so using it wholesale would drop every other base field.
    public WorkflowNodeConfig MergeConfig(WorkflowNodeConfig baseConfig, WorkflowNodeConfig overrideConfig)
    {
        // stage records how far the merge got, so the failure log can tell a serialize fault apart
        // from a decode fault.
        string stage = "serialize-base";
        // -1 in the log means the failure came before both configs were turned into dictionaries.
        int baseKeyCount = -1, overrideKeyCount = -1;
        try
        {
            var baseJson = JsonSerializer.Serialize(baseConfig, ConfigJsonOptions);
            stage = "serialize-override";
            var overrideJson = JsonSerializer.Serialize(overrideConfig, ConfigJsonOptions);
            stage = "to-dict";
            // A JSON null at the top level deserializes to null; an empty dictionary stands in so
            // the merge still runs.
            var baseDict = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(baseJson, ConfigJsonOptions) ?? new();
            var overrideDict = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(overrideJson, ConfigJsonOptions) ?? new();
            baseKeyCount = baseDict.Count;
            overrideKeyCount = overrideDict.Count;
            // Override wins per key, so base {a:1,b:2} merged with override {b:3} gives {a:1,b:3}.
            // Because nulls were never written, a null in the override cannot clear a base field.
            foreach (var (key, value) in overrideDict)
                baseDict[key] = value;
            stage = "decode-merged";
            // The merged dictionary goes back through JSON so the typed converters, snake_case
            // enums among them, run again on the combined set of keys.
            var merged = JsonSerializer.Serialize(baseDict, ConfigJsonOptions);
            var result = JsonSerializer.Deserialize<WorkflowNodeConfig>(merged, ConfigJsonOptions);
            if (result == null)
            {
                // A null from deserializing a perfectly valid dictionary is suspicious, not expected —
                // surface it rather than silently handing back the override alone.
                Serilog.Log.Warning(
                    "[MCP/GraphSupport] config 병합 결과 null — override 만 사용(기존 필드 {Base}개 유실 가능)",
                    baseKeyCount);
                // Falling back to the override drops every base-only field, which is what the
                // warning count reports.
                return overrideConfig;
            }
            return result;
        }
        catch (Exception ex)
        {
            // Keep the override-only behaviour as a fallback rather than failing the whole
            // set_node_config call — but warn, so it is known the base config was not merged in.
            Serilog.Log.Warning(
                ex,
                "[MCP/GraphSupport] config 병합 실패 stage={Stage} — override 만 사용(기존 필드 유실) base {Base}키 override {Override}키 — {Reason}",
                stage, baseKeyCount, overrideKeyCount,
                WorkflowRunTrace.Clip(WorkflowRunTrace.RedactSecretsInText(ex.Message), 200));
            // Any exception ends in this same override-only result, so a caller can't tell from
            // the return value alone that the merge failed.
            return overrideConfig;
        }
    }

    // Mirrors CanvasViewModel.TryApplyToolInputs's Args->JSON->config round trip.
    public WorkflowNodeConfig? DecodeConfig(IReadOnlyDictionary<string, object?> dict) => DecodeConfig(dict, out _);

    /// <summary>
    /// error is null on success. It is also null when the JSON deserializes to a null config, so a
    /// null return with a null error means an empty result, not a failure.
    /// </summary>
    public WorkflowNodeConfig? DecodeConfig(IReadOnlyDictionary<string, object?> dict, out string? error)
    {
        error = null;
        try
        {
            // McpJson.Sanitize runs before serialization so the loosely typed tool arguments reach
            // the serializer in a form it can write.
            return JsonSerializer.Deserialize<WorkflowNodeConfig>(JsonSerializer.Serialize(McpJson.Sanitize(dict), ConfigJsonOptions), ConfigJsonOptions);
        }
        catch (Exception ex)
        {
            // The exact reason is returned (it carries the JSON path of the offending field, e.g.
            // `labelIds`); log it too so a plain dictionary decode failure is diagnosable from the log
            // alone instead of only when something above surfaces the returned string.
            error = ex.Message;
            // Only the first 40 keys are logged, and the message is redacted and clipped to 200
            // characters, so a large or secret-bearing input can't flood the log or leak into it.
            Serilog.Log.Debug("[MCP/GraphSupport] config 디코드 실패 keys=[{Keys}] — {Reason}",
                string.Join(",", dict.Keys.Take(40)),
                WorkflowRunTrace.Clip(WorkflowRunTrace.RedactSecretsInText(ex.Message), 200));
            return null;
        }
    }

    // Mirrors CanvasViewModel.EnsureNodesAreDependencyOrdered.
    public void EnsureDependencyOrder(List<WorkflowNode> nodes) => AutoLayoutTool.EnsureDependencyOrder(nodes);

    // Mirrors CanvasViewModel.AutoArrangeNodePositions -> BuildConnections.
    public List<WorkflowConnection> BuildConnections(IReadOnlyList<WorkflowNode> nodes)
        => AutoLayoutTool.BuildConnections(nodes);

    // Mirrors CanvasViewModel.AutoArrangeNodePositions.
    public void ApplyLayout(List<WorkflowNode> nodes, IReadOnlyList<WorkflowConnection> connections)
        => AutoLayoutTool.ApplyLayout(nodes, connections);

    // Mirrors CanvasViewModel.AddNodeCompactAware's position-resolution step (the "find a free slot,
    // compact-wrapping onto a new column if needed" part) without going through the UI-bound
    // AddNode, so the caller can still stamp the engine-tier Config. `existing` must use each node's
    // engine width — pass the canonical list (Workflow.Nodes / build(...).nodes) unmodified.
    public WorkflowPoint NearestAvailablePosition(WorkflowPoint desired, IReadOnlyList<WorkflowNode> existing)
        => AutoLayoutTool.NearestAvailableCompactPosition(desired, existing, null);

    // The column-content width CanvasViewModel.get_compact_boundary_width reports in ui_state, so an
    // agent can see whether an auto-placed node caused a wrap.
    public double CompactBoundaryWidth => AutoLayoutTool.CompactBoundaryWidth;

    // -- Per-type edit contract ------------------------------------------------

    public McpNodeConfigFields ConfigFields(WorkflowNodeType nodeType)
    {
        // The tables are keyed by the raw type string, for example "action_filter", not by the
        // enum name.
        var key = nodeType.RawValue();
        // A type missing from the table gets empty lists rather than an error, the same answer as
        // a type with nothing to configure.
        var settable = WorkflowNodeConfigFieldsTable.ConfigFields.GetValueOrDefault(key) ?? Array.Empty<string>();
        var required = WorkflowNodeConfigFieldsTable.RequiredFields.GetValueOrDefault(key) ?? Array.Empty<string>();
        return new McpNodeConfigFields(settable, required);
    }

    /// <summary>
    /// Returns the required keys absent from config, in table order; an empty list means the node
    /// counts as complete.
    /// </summary>
    public IReadOnlyList<string> MissingRequiredFields(WorkflowNodeType nodeType, WorkflowNodeConfig config)
    {
        var required = WorkflowNodeConfigFieldsTable.RequiredFields.GetValueOrDefault(nodeType.RawValue());
        // Most types have no entry in RequiredFields at all, so they skip serialization and are
        // never reported as missing anything.
        if (required == null || required.Count == 0)
            return Array.Empty<string>();

        HashSet<string> present;
        try
        {
            var json = JsonSerializer.Serialize(config, ConfigJsonOptions);
            var dict = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(json, ConfigJsonOptions)
                ?? new Dictionary<string, JsonElement>();
            // Presence is key-level: a key the serializer wrote counts as set (null values are
            // omitted by WhenWritingNull).
            present = new HashSet<string>(dict.Keys, StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            // Serializing a config we just decoded should not realistically fail — but if it does,
            // fall through with nothing "present", which at worst over-reports a missing field the
            // caller can then set again. A log line per required field would be pure noise here (it
            // fires once per node per build), so one line for the whole set is enough to see it.
            Serilog.Log.Warning(ex,
                "[MCP/GraphSupport] 필수 필드 판정용 직렬화 실패 type={Type} — 필수 {N}개 전부 미설정으로 판정",
                nodeType.ToString(), required.Count);
            // When serialization fails, nothing counts as present and every required field is
            // reported missing, apart from the label exception below.
            present = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        // A classify node whose edit labels carry at least one named label counts as having its
        // mail actions set, even when mailEditActions itself was not serialized.
        if (nodeType == WorkflowNodeType.ActionMailClassify)
        {
            // This special case is checked after the try block, so it still applies when
            // serialization failed and nothing else was marked present.
            var labels = config.MailEditLabels;
            // Labels that are all null, empty or whitespace-named do not count; at least one needs
            // a real name.
            if (labels != null && labels.Count > 0 && labels.Any(l => !string.IsNullOrWhiteSpace(l?.Name)))
                present.Add("mailEditActions");
        }

        // A required key that is present but holds an empty value still counts as set; only
        // absence is reported.
        return required.Where(f => !present.Contains(f)).ToList();
    }
}

/// <summary>
/// Canonical editable-field lists per node type, mirrored from the inspector's XAML bindings — keep
/// aligned with WorkflowCanvas PropertiesPanel. Types without a real edit surface yet (mail summary
/// and three of the end-node variants) map to an empty set so an agent gets a reliable "nothing to
/// configure here" answer instead of a probe-and-fail loop or a "unknown type" error.
/// </summary>
internal static class WorkflowNodeConfigFieldsTable
{
    /// <summary>
    /// The three data-sheet node types share this single list, so changing it changes all of them.
    /// </summary>
    private static readonly IReadOnlyList<string> DataSheetFields =
    [
        "dataSheetAction", "dataSheetId", "dataSheetName", "dataSheetColumns",
        "dataSheetRowData", "dataSheetMode", "dataSheetWriteMode", "dataSheetFieldMappings",
        "dataSheetReadScope", "dataSheetReadFilterColumn", "dataSheetReadFilterValue",
        "dataSheetReadLatestCount", "dataSheetForEachRow",
        "dataSheetNodeRole", "dataSheetCreateNewSheet", "dataSheetNewSheetName", "dataSheetNewSheetColumns",
        "dataSheetImportPath"
    ];

    /// <summary>
    /// Some entries carry a parenthesised type, range and default after the field name. That text
    /// is part of the string, so an exact-match lookup on these strings needs the bare name
    /// stripped out first.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, IReadOnlyList<string>> ConfigFields = new Dictionary<string, IReadOnlyList<string>>
    {
        // Trigger configs
        ["trigger_email_address"] = ["targetEmails"],
        ["trigger_organization"] = ["targetOrganizationId", "targetOrganizationIds"],
        ["trigger_ai_inbox"] = ["aiInboxCategory", "aiInboxCategories"],
        ["trigger_schedule"] = ["triggerScheduleFrequency (hourly|daily|weekly - how often the run repeats. hourly repeats every 60 minutes and ignores the hour/minute below; weekly fires on Monday unless another weekday was picked in the app)", "triggerScheduleHour (int 0-23, default 9 - hour of day for daily/weekly)", "triggerScheduleMinute (int 0-59, default 0 - minute of the hour for daily/weekly)"],

        // Action configs
        ["action_compose_mail"] = ["aiPrompt", "emailSubjectTemplate", "emailBodyTemplate", "recipientEmails", "enableMultiturn"],
        ["action_filter"] = ["filterType", "filterAiPrompt", "filterCondition", "filterRules", "filterLogicOperator", "filterOnPassAction", "filterOnFailAction"],
        ["action_recipient_suggestion"] = ["recipientSuggestionType", "recipientSuggestionPrompt", "recipientSuggestionMaxCount", "recipientSuggestionOutputFormat", "recipientSuggestionIncludeIndividuals", "recipientSuggestionIncludeOrganizations", "recipientSuggestionPriorityCriteria"],
        ["action_mail_edit"] = ["mailEditWatermarkText (string - a source/processing watermark added to the DERIVED body. Supports the reserved time tokens {{날짜}} (date), {{시간}} (time), {{날짜시간}} (date+time) - copy them verbatim, never translate them. Leave it out for no watermark)", "mailEditWatermarkPosition (prepend|append, default prepend - put the watermark before or after the body)", "mailEditInsertTokens (optional {\"token\": \"value\"} map - every {{token}} in the body is replaced with its value)"],
        ["action_mail_classify"] = ["mailEditActions (list of {type: \"...\"} objects, applied in order to the mail that triggered the run. type values: mark_read|mark_unread|archive|unarchive|move_to_trash|mark_important|mark_spam - an entry with an unknown type is dropped (not run), so never invent one)"],
        ["action_attachment"] = ["attachmentSaveDir", "attachmentCustomPath", "attachmentExtFilter", "attachmentNamePattern", "attachmentAutoFolder", "attachmentOverwrite", "attachmentCondition", "attachmentMinSize", "attachmentMaxSize", "attachmentFilenameKeyword", "attachmentAIJudge", "attachmentAIPrompt", "attachmentIncludeInline (bool, default false - also save inline images embedded in the body)", "attachmentDownloadLinks (bool, default false - also download trusted cloud links found in the body)", "attachmentContentClassify (bool, default true - let the LLM sort each mail into a topic subfolder. Only takes effect when attachmentAutoFolder = by_content. attachmentAutoFolder values: flat|by_date|by_sender|by_sender_date|by_content)", "attachmentFolderMergeSensitivity (off|loose|normal|strict, default normal - how eagerly a suggested by_content folder snaps onto an existing folder instead of creating a new one)", "attachmentFilenameMode (pattern|ai_suggest, default pattern - pattern keeps attachmentNamePattern token substitution, ai_suggest asks the LLM for a descriptive file name. Independent of attachmentAutoFolder)"],
        ["action_calendar"] = ["calendarProvider", "calendarActionType", "calendarAiPrompt", "calendarAutoExtract", "calendarEventTitle", "calendarEventLocation", "calendarEventDescription", "calendarEventAllDay", "calendarEventDuration", "calendarSelectedCalendars"],
        ["action_file"] = ["fileAction", "filePath", "fileDestination", "fileContent", "fileSearchQuery", "fileLoadMode", "fileSearchDirs", "fileAIEnabled", "fileAIPrompt"],
        ["action_data_sheet"] = DataSheetFields,
        ["action_loop_data_sheet"] = DataSheetFields,
        ["action_binding_data_sheet"] = DataSheetFields,
        ["action_bulk_mail"] = ["draftAccountEmail (string - the linked mailbox to send from. Leave it out to inherit, in order: the account that received the triggering mail, then the end node's draftAccountEmail, then the first linked account)"],
        ["action_web_crawl"] = ["webCrawlMode", "webCrawlURLs", "webCrawlURLSheetId", "webCrawlURLColumnId", "webCrawlSelectors", "webCrawlExtractMode", "webCrawlAIPrompt", "webCrawlOutputSheetId", "webCrawlMonitorInterval", "webCrawlSearchQuery", "webCrawlMaxResults", "webCrawlDownloadFilter", "webCrawlDownloadPath", "webCrawlFollowRedirects", "webCrawlTimeout", "webCrawlUserAgent", "webCrawlCrawlDelay", "webCrawlOutputMode", "webCrawlDocFormatPrompt", "webCrawlDocType", "webCrawlDocTitle", "webCrawlDbSheetId", "webCrawlDbNewSheetName", "webCrawlDbColumnMappings"],
        ["action_mail_query"] = ["mailQueryDays", "mailQueryLimit", "mailQuerySenderFilter", "mailQueryKeyword", "mailQueryCollectMode"],
        ["action_mail_aggregate"] = ["mailAggBucket", "mailAggDimension", "mailAggMetric", "mailAggTopN"],
        ["action_document"] = ["documentType", "documentTitle", "documentContentTemplate", "documentAIGenerate", "documentAIPrompt", "documentSourceSheetId", "documentIncludeTimestamp", "documentPinned", "documentExportPath", "documentExportFormat (markdown|txt|docx - only used together with documentExportPath. When set it wins and the path extension is rewritten to match; when omitted the path extension decides the format. PDF export is unavailable - never choose it and never use a .pdf path)"],
        ["action_human_approval"] = ["approvalMode", "proposalButtonName", "proposalButtonColor", "approvalQuestion", "approvalTimeoutHours", "recipientEmails", "emailSubjectTemplate", "emailBodyTemplate", "draftAccountEmail"], // Mirrors PropertiesPanel's human-approval field set: the approve card carries its own buttonName/buttonColor/question, and the inspector exposes mode/timeout + the email-mode reply's addressing/subject/body/draft-account
        ["action_alarm"] = ["alarmTitle (string - notification title. {{placeholder}} tokens are substituted with upstream node outputs. Leave it out and the workflow name is used)", "alarmBody (string - notification body, same {{placeholder}} substitution. Leave it out and the node reports the node errors accumulated so far in this run, which is usually what an alert node should say)"],
        ["action_mail_summary"] = [], // Mirrors PropertiesPanel: node type has no config fields yet.

        // End configs
        ["end_simple"] = [],
        ["end_drafting"] = [],
        ["end_ai_proposal"] = ["proposalButtonName", "proposalButtonColor"],
        ["end_no_action"] = []
    };

    // Required fields = config keys that must be present before a graph built with these nodes
    // counts as complete (ready_to_run). Most types require nothing, so optional settings never
    // hold back an otherwise sensible graph. Keep in sync with the per-type lists above.
    public static readonly IReadOnlyDictionary<string, IReadOnlyList<string>> RequiredFields = new Dictionary<string, IReadOnlyList<string>>
    {
        ["trigger_email_address"] = [],
        ["action_compose_mail"] = [],
        ["action_filter"] = [],
        ["action_recipient_suggestion"] = [],
        ["action_mail_edit"] = [],
        ["action_mail_classify"] = ["mailEditActions"],
        ["action_calendar"] = [],
        ["action_file"] = [],
        ["action_data_sheet"] = [],
        ["action_loop_data_sheet"] = [],
        ["action_binding_data_sheet"] = [],
        ["action_bulk_mail"] = [],
        ["action_web_crawl"] = [],
        ["action_document"] = [],
        ["action_human_approval"] = [],
    };
}
