/*
 * Declares, for each workflow node type, the named outputs it publishes, and maps the localized
 * names users type as placeholders back to internal variable keys. PublicOutputKeys is the one
 * source for both jobs. AllLocalizedPlaceholders expands it for a single node.
 * LocalizedKeyToInternal builds a global map by passing it dummy nodes that cover each node type
 * the switch lists and each calendar variant. Localized names come from a statically configured
 * localization manager plus a table of superseded translations, each also in its straight and
 * curly apostrophe spellings. The global map is cached under a lock and is rebuilt only after
 * InvalidateCache, which Configure calls.
 */
using Lanrera.Windows.Utilities;
using Lanrera.Windows.WorkflowEngine.Config;

namespace Lanrera.Windows.WorkflowEngine.Core;

// One visible output in the per-node contract: the localized key shown in the
// palette ("wf.calendarOutput.createdSchedule") paired with the internal key
// written into the variable dictionary ("calendar_event_title").
public readonly record struct NodeOutputKey(string LocalizationKey, string InternalKey);

// Per-node-type output declaration: which outputs each action node publishes,
// and how localized placeholder names map back to internal variable keys.
public static class WorkflowNodeOutputSchema
{
    /// <summary>
    /// Null until Configure runs. While it is null no current translations are found, and only
    /// legacy translations count as localized names.
    /// </summary>
    private static LocalizationManager? _localization;
    /// <summary>
    /// Lazily built map from localized name to internal key; InvalidateCache sets it back to null.
    /// </summary>
    private static Dictionary<string, string>? _cachedLocalizedMap;

    // Supplies the localization manager so the localized→internal map can
    // translate against every supported culture.
    public static void Configure(LocalizationManager manager)
    {
        _localization = manager;
        // Clearing the cache makes the next read rebuild the map against the new manager.
        InvalidateCache();
    }

    /// <summary>
    /// Types not listed fall to the empty list. ActionCalendar's list depends on its config, while
    /// ActionCalendarPropose uses the fixed commit list.
    /// </summary>
    public static IReadOnlyList<NodeOutputKey> PublicOutputKeys(WorkflowNode node) =>
        node.NodeType switch
        {
            WorkflowNodeType.ActionCalendar => CalendarOutputKeys(node),
            WorkflowNodeType.ActionCalendarPropose => CalendarCommitOutputKeys,

            WorkflowNodeType.ActionComposeMail => [
                new("wf.composeOutput.subject", "composed_subject"),
                new("wf.composeOutput.body", "composed_body"),
                new("wf.composeOutput.recipients", "composed_recipients"),
            ],

            WorkflowNodeType.ActionDocument => [
                new("wf.documentOutput.title", "document_title"),
                new("wf.documentOutput.content", "document_content"),
                new("wf.documentOutput.id", "document_id"),
                new("wf.documentOutput.exportPath", "document_export_path"),
                new("wf.documentOutput.exportFormat", "document_export_format"),
            ],

            WorkflowNodeType.ActionWebCrawl => [
                new("wf.webOutput.content", "web_content"),
                new("wf.webOutput.title", "web_title"),
                new("wf.webOutput.url", "web_url"),
            ],

            WorkflowNodeType.ActionAPIRequest => [
                new("wf.apiOutput.body", "api_response_body"),
                new("wf.apiOutput.json", "api_response_json"),
                new("wf.apiOutput.status", "api_status_code"),
            ],

            WorkflowNodeType.ActionFile => [
                new("wf.fileOutput.path", "file_result_path"),
                new("wf.fileOutput.paths", "file_result_paths"),
                new("wf.fileOutput.result", "file_action_result"),
                new("wf.fileOutput.list", "file_list"),
                new("wf.fileOutput.count", "file_list_count"),
                new("wf.fileOutput.aiResult", "file_ai_result"),
            ],

            WorkflowNodeType.ActionAttachment => [
                new("wf.attachmentOutput.dir", "attachment_save_dir"),
                new("wf.attachmentOutput.count", "attachment_saved_count"),
                new("wf.attachmentOutput.files", "attachment_saved_files"),
                new("wf.attachmentOutput.linkCount", "attachment_link_download_count"),
            ],

            WorkflowNodeType.ActionRecipientSuggestion => [
                new("wf.recipientOutput.list", "suggested_recipients_formatted"),
                new("wf.recipientOutput.count", "suggested_recipients_count"),
            ],

            WorkflowNodeType.ActionMailEdit => [
                new("wf.mailEditOutput.body", "mail_edit_body"),
                new("wf.mailEditOutput.bodyHTML", "mail_edit_body_html"),
            ],

            WorkflowNodeType.ActionMailClassify => [
                new("wf.mailEditOutput.actions", "mail_edit_actions"),
                new("wf.mailEditOutput.labels", "mail_edit_labels"),
            ],

            WorkflowNodeType.ActionBulkMail => [
                new("wf.bulkMailOutput.sentCount", "bulk_mail_sent_count"),
                new("wf.bulkMailOutput.failCount", "bulk_mail_fail_count"),
            ],

            WorkflowNodeType.ActionMailQuery => [
                new("wf.mailQueryOutput.content", "collected_mail_content"),
                new("wf.mailQueryOutput.rows", "mail_rows"),
                new("wf.mailQueryOutput.count", "collected_mail_count"),
            ],

            WorkflowNodeType.ActionMailAggregate => [
                new("wf.mailAggOutput.table", "mail_agg_table"),
                new("wf.mailAggOutput.stats", "mail_agg_stats"),
                new("wf.mailAggOutput.count", "mail_agg_count"),
                new("wf.mailAggOutput.rows", "mail_agg_rows")
            ],

            WorkflowNodeType.ActionMailSummary => [
                new("wf.module.action.signal.summary.name", "summary"),
                new("wf.module.action.signal.receivedDate.name", "received_date"),
                new("wf.module.action.signal.schedules.name", "schedules"),
                new("wf.module.action.signal.attachments.name", "attachments"),
                new("wf.module.action.signal.replyRequests.name", "reply_requests"),
                new("wf.module.action.signal.actionItems.name", "action_items"),
                new("wf.module.action.signal.recipientHints.name", "recipient_hints"),
                new("wf.module.action.signal.entities.name", "entities")
            ],

            _ => Array.Empty<NodeOutputKey>(),
        };

    // DataSheet-family nodes also publish a set of keys per configured column,
    // followed by the reserved DataSheet output keys.
    public static IReadOnlyList<string> DataSheetColumnKeys(
        WorkflowNode node,
        IReadOnlyDictionary<string, List<string>>? sheets = null)
    {
        // Non-DataSheet nodes get an empty list, without even the reserved keys.
        if (!node.NodeType.IsDataSheetFamily()) return [];

        WorkflowNodeConfig cfg = node.Config;

        // Three column sources, in priority order: the explicitly picked
        // existing-sheet columns, the new-sheet column list, or the columns
        // supplied for the selected sheet.
        IEnumerable<string>? names =
            cfg.DataSheetColumns is { Count: > 0 } existing
                ? existing.Select(c => c.Name)
                : cfg.DataSheetNewSheetColumns is { Count: > 0 } fresh
                    ? fresh.Select(c => c.Name)
                    : cfg.DataSheetId is { } sheetId && sheets?.TryGetValue(sheetId, out List<string>? cols) == true
                        ? cols.AsEnumerable()
                        : null;

        // A DataSheetId with no entry in sheets, or a null sheets argument, leaves names null when
        // neither column list is set.
        List<string> keys = [];
        if (names is not null)
        {
            foreach (string raw in names)
            {
                // Blank names are skipped and the rest are trimmed; duplicates are not removed.
                // Example: column " Amount " yields Amount, sheet_Amount, sheet_Amount_list,
                // sheet_Amount_count, sheet_first_Amount and first_Amount.
                if (string.IsNullOrWhiteSpace(raw)) continue;
                string col = raw.Trim();
                keys.Add(col);
                keys.Add($"sheet_{col}");
                keys.Add($"sheet_{col}_list");
                keys.Add($"sheet_{col}_count");
                keys.Add($"sheet_first_{col}");
                keys.Add($"first_{col}");
            }
        }

        // The reserved keys always follow the column keys, so a node with no resolvable columns
        // still returns them.
        keys.AddRange(WorkflowReservedKeys.DataSheetOutputKeys);
        return keys;
    }

    public static HashSet<string> AllLocalizedPlaceholders(WorkflowNode node)
    {
        // Both the variable-dictionary key and every accepted localized name
        // of each output the node publishes.
        HashSet<string> placeholders = new(StringComparer.Ordinal);

        // The ordinal set drops the duplicates that apostrophe variants and shared translations
        // produce.
        foreach (NodeOutputKey key in PublicOutputKeys(node))
        {
            placeholders.Add(key.InternalKey);
            foreach (string localized in AcceptedPlaceholders(key.LocalizationKey))
            {
                placeholders.Add(localized);
            }
        }
        return placeholders;
    }

    // The spelling plus its straight/curly apostrophe alternatives, so a
    // translation written with a curly ’ (U+2019) is also found in text that
    // carries a straight quote, and vice versa.
    internal static IReadOnlyList<string> ApostropheVariants(string s)
    {
        // A string with neither apostrophe form comes back unchanged as a single entry.
        if (!s.Contains('’', StringComparison.Ordinal) && !s.Contains('\'', StringComparison.Ordinal))
        {
            return [s];
        }

        // Each replacement rewrites every apostrophe into one form. A string mixing both forms
        // therefore gives three distinct spellings, while a string with only one form repeats
        // itself once. Example: "l'x" gives "l'x", "l'x" and "l’x".
        return
        [
            s,
            s.Replace("’", "'", StringComparison.Ordinal),
            s.Replace("'", "’", StringComparison.Ordinal),
        ];
    }

    /// <summary>
    /// When currentValues is given it replaces the lookup through the localization manager. Legacy
    /// values are appended after it either way, and the result may contain duplicates.
    /// </summary>
    internal static IReadOnlyList<string> AcceptedPlaceholders(
        string localizationKey,
        IReadOnlyList<string>? currentValues = null)
    {
        List<string> accepted = [];
        foreach (string value in currentValues ?? LocalizedValues(localizationKey))
        {
            accepted.AddRange(ApostropheVariants(value));
        }

        // Earlier translations remain accepted placeholders so workflows that
        // stored them as literal text keep resolving.
        if (LegacyLocalizedValues.TryGetValue(localizationKey, out string[]? legacy))
        {
            foreach (string value in legacy)
            {
                accepted.AddRange(ApostropheVariants(value));
            }
        }

        return accepted;
    }

    // Superseded translations by localization key.
    internal static readonly IReadOnlyDictionary<string, string[]> LegacyLocalizedValues =
        new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            ["wf.module.action.signal.receivedDate.name"] = ["수신일"],
            ["wf.composeOutput.recipients"] = ["宛先"],
            ["wf.module.action.signal.recipientHints.name"] = ["宛先ヒント"],
            ["wf.fileOutput.list"] = ["Liste de fichiers"],
            ["wf.fileOutput.path"] = ["Chemin de fichier", "Ruta de archivo"],
            ["wf.fileOutput.count"] = ["Cantidad de archivos"],
        };

    /// <summary>
    /// Used for ActionCalendarPropose. Its title and start entries share localization and internal
    /// keys with the calendar create outputs, so both map a name to the same key.
    /// </summary>
    private static readonly NodeOutputKey[] CalendarCommitOutputKeys =
    [
        new("wf.calendarOutput.eventId", "calendar_event_id"),
        new("wf.calendarOutput.createdSchedule", "calendar_event_title"),
        new("wf.calendarOutput.scheduleTime", "calendar_event_start"),
        new("wf.calendarOutput.created", "calendar_event_created"),
        new("wf.calendarOutput.skipReason", "calendar_skip_reason"),
    ];

    // Built once and kept until InvalidateCache is called.
    public static IReadOnlyDictionary<string, string> LocalizedKeyToInternal
    {
        get
        {
            // Holding the lock while building stops two first reads from each building a map and
            // stops a read from interleaving with InvalidateCache.
            lock (_cacheLock)
            {
                // A caller keeps the map it received even after invalidation; only later reads see
                // the rebuilt one.
                return _cachedLocalizedMap ??= BuildLocalizedMap();
            }
        }
    }

    public static void InvalidateCache()
    {
        lock (_cacheLock)
        {
            _cachedLocalizedMap = null;
        }
    }

    /// <summary>
    /// A null action type becomes the enum's default value before the switch, and any action type
    /// other than the two create kinds publishes only the availability text. Example: CreateEvent
    /// with the busy flag unset and modification allowed yields title, start, modified before/after
    /// and modified reason, four keys. BusyBasedSchedule adds the busy analysis even without the
    /// flag.
    /// </summary>
    private static IReadOnlyList<NodeOutputKey> CalendarOutputKeys(WorkflowNode node) =>
        node.Config.CalendarActionType.GetValueOrDefault() switch
        {
            CalendarActionType.CreateEvent or CalendarActionType.BusyBasedSchedule =>
            [
                new("wf.calendarOutput.createdSchedule", "calendar_event_title"),
                new("wf.calendarOutput.scheduleTime", "calendar_event_start"),
                .. (node.Config.CalendarBusyBasedSchedule == true ||
                    node.Config.CalendarActionType.GetValueOrDefault() == CalendarActionType.BusyBasedSchedule
                        ? new NodeOutputKey[] { new("wf.calendarOutput.busyAnalysis", "busyness_summary") }
                        : Array.Empty<NodeOutputKey>()),
                .. (node.Config.CalendarAllowModifyExisting == true
                    ? new NodeOutputKey[]
                      {
                        new("wf.calendarOutput.modifiedBeforeAfter", "calendar_modified_existing_before_after"),
                        new("wf.calendarOutput.modifiedReason", "calendar_modified_existing_reason"),
                      }
                    : Array.Empty<NodeOutputKey>()),
            ],

            _ =>
            [
                new("wf.calendarOutput.availableTime", "availability_text"),
            ],
        };

    private static readonly object _cacheLock = new();

    private static IReadOnlyList<string> LocalizedValues(string localizationKey)
    {
        // A missing manager and an empty result both give an empty list.
        IReadOnlyList<string>? values = _localization?.AllValues(localizationKey);
        return values is { Count: > 0 } ? values : Array.Empty<string>();
    }

    private static Dictionary<string, string> BuildLocalizedMap()
    {
        Dictionary<string, string> map = new(StringComparer.Ordinal);

        // Calendar outputs vary with config, so one dummy per variant registers every calendar
        // key: availability, plain create, busy-based create, create with modification, and the
        // busy-based action type.
        AddMappings(DummyNode(WorkflowNodeType.ActionCalendar, CalendarActionType.CheckAvailability), map);
        AddMappings(DummyNode(WorkflowNodeType.ActionCalendar, CalendarActionType.CreateEvent, busyBased: false), map);
        AddMappings(DummyNode(WorkflowNodeType.ActionCalendar, CalendarActionType.CreateEvent, busyBased: true), map);
        AddMappings(DummyNode(WorkflowNodeType.ActionCalendar, CalendarActionType.CreateEvent, busyBased: false, allowModify: true), map);
        AddMappings(DummyNode(WorkflowNodeType.ActionCalendar, CalendarActionType.BusyBasedSchedule), map);
        // Calendar variants are registered first, so they take precedence over any later type
        // whose translation collides with theirs.
        foreach (WorkflowNodeType t in new[]
        {
            WorkflowNodeType.ActionComposeMail, WorkflowNodeType.ActionDocument, WorkflowNodeType.ActionWebCrawl,
            WorkflowNodeType.ActionAPIRequest, WorkflowNodeType.ActionFile, WorkflowNodeType.ActionAttachment,
            WorkflowNodeType.ActionRecipientSuggestion, WorkflowNodeType.ActionMailEdit, WorkflowNodeType.ActionMailClassify,
            WorkflowNodeType.ActionBulkMail, WorkflowNodeType.ActionMailQuery, WorkflowNodeType.ActionMailSummary, WorkflowNodeType.ActionMailAggregate,
            WorkflowNodeType.ActionCalendarPropose,
        })
        {
            AddMappings(DummyNode(t), map);
        }

        return map;
    }

    private static void AddMappings(WorkflowNode node, Dictionary<string, string> map)
    {
        foreach (NodeOutputKey key in PublicOutputKeys(node))
        {
            foreach (string localized in AcceptedPlaceholders(key.LocalizationKey))
            {
                // The first mapping wins: a name already present keeps its internal key, so a
                // translation shared by two outputs resolves to whichever was registered earlier.
                if (!map.ContainsKey(localized))
                {
                    map[localized] = key.InternalKey;
                }
            }
        }
    }

    /// <summary>
    /// Builds a minimal node carrying only the calendar settings PublicOutputKeys reads. Here it is
    /// only passed to AddMappings to list output keys.
    /// </summary>
    private static WorkflowNode DummyNode(
        WorkflowNodeType type,
        CalendarActionType? calendarAction = null,
        bool? busyBased = null,
        bool? allowModify = null)
    {
        WorkflowNodeConfig cfg = new()
        {
            CalendarActionType = calendarAction,
            CalendarBusyBasedSchedule = busyBased,
            CalendarAllowModifyExisting = allowModify,
        };
        return new WorkflowNode(type, string.Empty)
        {
            Id = "schema-dummy",
            Config = cfg
        };
    }
}
