/*
 * Checks before a run that every {{key}} placeholder in each node's configuration text can be
 * filled. Validate walks the nodes and gathers the non-empty text fields from ScannableTexts. It
 * pulls the keys out with the regex and passes each occurrence to Classify. Classify also gets the
 * key set that the node's ancestors produce and a flag for whether the trigger mail can supply the
 * key. Suggestion reuses the same ancestor search, widened with the trigger and loader keys, to
 * offer a replacement for an unknown key. Each call builds its own maps, so nothing carries over
 * between calls.
 */
using System.Text.RegularExpressions;
using Lanrera.Windows.WorkflowEngine.Config;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// 플레이스홀더(<c>{{키}}</c>) 정적 검문소 — 실행 전에 각 노드 설정 텍스트의 키를 모아,
/// 트리거가 채울 수 없거나 상류 노드가 만들지 않는 키를 오류로 보고한다.
/// 상류 노드 출력 키 집합은 <see cref="WorkflowNodeOutputSchema"/> 에서 얻는다.
/// </summary>
public static partial class WorkflowPlaceholderValidator
{
    private const string CalendarTriggerIdPrefix = "calendar-";

    // `{{` 와 `}}` 사이의 중괄호 없는 내용을 키로 잡는다.
    private static readonly Regex PlaceholderRegex = new(@"\{\{([^{}]+)\}\}", RegexOptions.Compiled);

    /// <summary>
    /// Returns one Error issue for each placeholder that cannot be filled, in node order and then
    /// field order. The same key used twice in one node yields two issues, and an empty list means
    /// every key passed.
    /// </summary>
    public static List<ValidationIssue> Validate(
        WorkflowDefinition workflow,
        EmailEntitySnapshot triggerEmail,
        IReadOnlyDictionary<string, List<string>>? dataSheetColumns = null)
    {
        // A synthetic id means there is no real mail, so each trigger key is judged against what
        // the snapshot holds. With a real mail, every trigger key counts as fillable.
        var syntheticEmailId = EmailEntitySnapshot.HasSyntheticIdPrefix(triggerEmail.Id);
        var columns = dataSheetColumns ?? new Dictionary<string, List<string>>();
        // The cache uses ordinal comparison on the node id, so a repeated node id reuses the set
        // computed when that id first appeared.
        var upstreamKeyCache = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        var issues = new List<ValidationIssue>();

        foreach (var node in workflow.Nodes)
        {
            if (!upstreamKeyCache.TryGetValue(node.Id, out var upstreamOutputKeys))
            {
                upstreamOutputKeys = ComputeUpstreamOutputKeys(node, workflow, columns);
                upstreamKeyCache[node.Id] = upstreamOutputKeys;
            }
            foreach (var occurrence in ExtractPlaceholderOccurrences(node))
            {
                // For a key that is not a trigger key, this is true either way, and Classify then
                // decides by the upstream set.
                var triggerCanProvide = !syntheticEmailId || SyntheticSnapshotCarries(triggerEmail, occurrence.Key);
                var issue = Classify(occurrence, node.Id, node.Name, triggerCanProvide, upstreamOutputKeys);
                if (issue != null)
                    issues.Add(issue);
            }
        }

        return issues;
    }

    /// <summary>알 수 없는 키와 포함 관계인 상류·트리거·데이터 노드 키 중 가장 긴 것. 없으면 null.</summary>
    public static string? Suggestion(
        string key,
        WorkflowNode node,
        WorkflowDefinition workflow,
        IReadOnlyDictionary<string, List<string>>? dataSheetColumns = null)
    {
        // Matching ignores case because both sides are lowercased. An empty key gives no
        // suggestion.
        var normalizedKey = key.ToLowerInvariant();
        if (normalizedKey.Length == 0) return null;

        var upstreamOutputKeys = ComputeUpstreamOutputKeys(node, workflow, dataSheetColumns ?? new Dictionary<string, List<string>>());
        // The candidates are the upstream outputs plus every trigger key and loader key, whether
        // or not this run's trigger could fill them.
        upstreamOutputKeys.UnionWith(WorkflowTriggerKeys.AllPlaceholderKeys);
        upstreamOutputKeys.UnionWith(WorkflowReservedKeys.DataNodeLoaderKeys);

        string? best = null;
        var bestScore = -1;
        foreach (var candidate in upstreamOutputKeys)
        {
            var candidateNormalized = candidate.ToLowerInvariant();
            if (candidateNormalized == normalizedKey) continue;
            if (!candidateNormalized.Contains(normalizedKey, StringComparison.Ordinal)
                && !normalizedKey.Contains(candidateNormalized, StringComparison.Ordinal)) continue;
            // 포함 관계(한쪽이 다른 쪽의 부분열)만 제안하고, 둘 중 긴 쪽 길이가 가장 큰 후보를 고른다.
            var score = Math.Max(normalizedKey.Length, candidateNormalized.Length);
            // Example: key "title" against "web_document_title" scores 18 and beats any shorter
            // containing candidate. When scores are equal, the first candidate enumerated wins,
            // and HashSet order is not defined.
            if (score > bestScore) { best = candidate; bestScore = score; }
        }
        return best;
    }

    /// <summary>BFS 역방향 — 대상 노드로 이어지는 상류 노드들이 만드는 키를 모은다. 대상에 도달하지 않는 노드는 포함하지 않는다.</summary>
    private static HashSet<string> ComputeUpstreamOutputKeys(WorkflowNode target, WorkflowDefinition workflow, IReadOnlyDictionary<string, List<string>> dataSheetColumns)
    {
        // Maps each node id to the ids wired into it. Parallel connections add the same source
        // more than once.
        var incoming = new Dictionary<string, List<string>>();
        foreach (var conn in workflow.Connections)
        {
            if (!incoming.TryGetValue(conn.ToNodeId, out var sources)) incoming[conn.ToNodeId] = sources = new List<string>();
            sources.Add(conn.FromNodeId);
        }
        // ToDictionary throws if two nodes share an id, and the public callers here do not catch
        // it.
        var nodeById = workflow.Nodes.ToDictionary(n => n.Id, n => n);

        var keys = new HashSet<string>(StringComparer.Ordinal);
        // Starting with the target marked as visited stops a cycle back to it from adding the
        // target's own outputs.
        var visited = new HashSet<string> { target.Id };
        var queue = new Queue<string>(incoming.GetValueOrDefault(target.Id) ?? new List<string>());
        while (queue.Count > 0)
        {
            var id = queue.Dequeue();
            // A node can be queued more than once before it is dequeued, so this check is what
            // actually stops it from being processed twice.
            if (!visited.Add(id)) continue;
            // A connection from an id with no matching node is dropped here, and that id's own
            // sources are not followed.
            if (!nodeById.TryGetValue(id, out var node)) continue;

            keys.UnionWith(WorkflowNodeOutputSchema.AllLocalizedPlaceholders(node));
            // Web crawl nodes always add these two keys on top of whatever their schema lists.
            if (node.NodeType == WorkflowNodeType.ActionWebCrawl)
            {
                keys.Add("web_document_content");
                keys.Add("web_document_title");
            }
            // Sheet column keys for this node are looked up in the caller's column map, which is
            // empty when none was given.
            keys.UnionWith(WorkflowNodeOutputSchema.DataSheetColumnKeys(node, dataSheetColumns));

            // Following sources of sources reaches every ancestor, so a key produced two hops up
            // still counts.
            foreach (var src in incoming.GetValueOrDefault(id) ?? new List<string>())
            {
                if (!visited.Contains(src)) queue.Enqueue(src);
            }
        }

        // 공백을 뺀 변형 키도 허용한다.
        var spacelessKeys = keys
            .Select(k => k.Replace(" ", string.Empty))
            .Where(noSpace => !keys.Contains(noSpace))
            .ToList();
        // Example: an upstream key "due date" also admits "duedate". A key with no spaces maps to
        // itself and is filtered out above.
        keys.UnionWith(spacelessKeys);
        return keys;
    }

    /// <summary>
    /// The checks run in a fixed order and the first match decides: context-independent keys,
    /// loader keys, trigger keys, upstream keys, then the upstream form with spaces stripped.
    /// Returns null when the key can be filled.
    /// </summary>
    private static ValidationIssue? Classify(
        PlaceholderOccurrence occurrence,
        string nodeId,
        string? nodeName,
        bool triggerCanProvide,
        HashSet<string> upstreamKeys)
    {
        var key = occurrence.Key;
        var fieldLabel = occurrence.FieldLabel;
        if (WorkflowTriggerKeys.ContextIndependentKeys.Contains(key)) return null;
        if (WorkflowReservedKeys.DataNodeLoaderKeys.Contains(key)) return null;

        var triggerKeySet = WorkflowTriggerKeys.AllPlaceholderKeys;
        // A trigger key is judged only by the trigger flag, even when an upstream node also
        // produces it.
        if (triggerKeySet.Contains(key))
        {
            if (triggerCanProvide) return null;
            return new ValidationIssue
            {
                NodeId = nodeId, NodeName = nodeName, Severity = ValidationIssue.SeverityLevel.Error,
                Message = $"This run has no email trigger data, so the {{{{{key}}}}} variable cannot be filled (field: {fieldLabel}). Run it via an email trigger or remove the variable.",
                Field = fieldLabel, MessageKey = "wf.validation.placeholder.noTriggerData", MessageArgs = [key, fieldLabel]
            };
        }

        if (upstreamKeys.Contains(key)) return null;

        // Example: "due date" passes when an upstream node makes "duedate". The reverse case is
        // covered by the spaceless variants added in ComputeUpstreamOutputKeys.
        var stripped = key.Replace(" ", string.Empty);
        if (stripped != key && upstreamKeys.Contains(stripped)) return null;

        // Any key that reaches this point is reported as unknown. The five braces on each side of
        // the interpolation print the key wrapped in {{ }}.
        return new ValidationIssue
        {
            NodeId = nodeId, NodeName = nodeName, Severity = ValidationIssue.SeverityLevel.Error,
            Message = $"An unknown variable {{{{{key}}}}} is used (field: {fieldLabel}). Check the list of trigger/data-node keys.",
            Field = fieldLabel, MessageKey = "wf.validation.placeholder.unknownVariable", MessageArgs = [key, fieldLabel]
        };
    }

    private static List<PlaceholderOccurrence> ExtractPlaceholderOccurrences(WorkflowNode node)
    {
        var occurrences = new List<PlaceholderOccurrence>();
        foreach (var (fieldLabel, text) in ScannableTexts(node.Config))
        {
            foreach (var key in ExtractPlaceholderKeys(text))
                occurrences.Add(new PlaceholderOccurrence(key, fieldLabel));
        }
        return occurrences;
    }

    /// <summary>
    /// Collects each configuration text that may hold placeholders, with a readable English label.
    /// Null or empty values are left out.
    /// </summary>
    private static List<(string FieldLabel, string Text)> ScannableTexts(WorkflowNodeConfig c)
    {
        var fields = new List<(string, string)>();

        void add(string label, string? value)
        {
            if (!string.IsNullOrEmpty(value)) fields.Add((label, value));
        }

        add("Calendar event title", c.CalendarEventTitle);
        add("Calendar event location", c.CalendarEventLocation);
        add("Calendar event description", c.CalendarEventDescription);
        add("Calendar AI prompt", c.CalendarAiPrompt);
        add("Event template", c.EventTemplate);
        add("AI prompt", c.AiPrompt);
        add("Filter condition", c.FilterCondition);
        add("Filter AI prompt", c.FilterAiPrompt);
        add("Email subject template", c.EmailSubjectTemplate);
        add("Email body template", c.EmailBodyTemplate);
        add("Proposal button name", c.ProposalButtonName);
        add("Attachment save path", c.AttachmentCustomPath);
        add("Attachment name pattern", c.AttachmentNamePattern);
        add("Attachment keyword", c.AttachmentFilenameKeyword);
        add("Attachment AI prompt", c.AttachmentAiPrompt);
        add("File path", c.FilePath);
        add("File destination", c.FileDestination);
        add("File content", c.FileContent);
        add("File search query", c.FileSearchQuery);
        add("File AI prompt", c.FileAiPrompt);
        add("Scheduler wait condition", c.SchedulerWaitCondition);
        add("Scheduler wait sender", c.SchedulerWaitSender);
        add("Scheduler wait subject keyword", c.SchedulerWaitSubjectKeyword);
        add("Recipient suggestion prompt", c.RecipientSuggestionPrompt);
        add("Data sheet filter column", c.DataSheetReadFilterColumn);
        add("Data sheet filter value", c.DataSheetReadFilterValue);
        add("New sheet name", c.DataSheetNewSheetName);
        add("Web crawl search query", c.WebCrawlSearchQuery);
        add("Web crawl AI prompt", c.WebCrawlAiPrompt);
        add("Web crawl download path", c.WebCrawlDownloadPath);
        add("Web crawl document format prompt", c.WebCrawlDocFormatPrompt);
        add("Web crawl document title", c.WebCrawlDocTitle);
        add("Web crawl new sheet name", c.WebCrawlDbNewSheetName);
        add("Document title", c.DocumentTitle);
        add("Document body template", c.DocumentContentTemplate);
        add("Document AI prompt", c.DocumentAiPrompt);
        add("Document export path", c.DocumentExportPath);
        add("Approval question", c.ApprovalQuestion);

        // List entries get labels that count from 1, so the first choice reads "#1".
        var choices = c.ApprovalChoices;
        if (choices != null)
        {
            for (var i = 0; i < choices.Count; i++)
                add($"Approval choice #{i + 1}", choices[i]);
        }

        var recipients = c.RecipientEmails;
        if (recipients != null)
        {
            for (var i = 0; i < recipients.Count; i++)
                add($"Recipient #{i + 1}", recipients[i]);
        }

        var rules = c.FilterRules;
        if (rules != null)
        {
            for (var i = 0; i < rules.Count; i++)
            {
                // Disabled filter rules are not scanned, so a placeholder inside one never
                // produces an issue.
                if (rules[i].IsEnabled)
                    add($"Filter rule #{i + 1} comparison value", rules[i].Value);
            }
        }

        var rowData = c.DataSheetRowData;
        if (rowData != null)
        {
            // Each row value is labelled with its column name. Only the values are scanned, never
            // the column names.
            foreach (var (column, value) in rowData)
                add("Sheet row data [" + column + "]", value);
        }

        return fields;
    }

    private static List<string> ExtractPlaceholderKeys(string text)
    {
        if (!text.Contains("{{", StringComparison.Ordinal)) return new List<string>();
        var keys = new List<string>();
        foreach (Match match in PlaceholderRegex.Matches(text))
        {
            // Whitespace inside the braces is trimmed, so "{{ name }}" gives "name". A match made
            // only of spaces trims to empty and is dropped.
            var key = match.Groups[1].Value.Trim();
            if (key.Length > 0) keys.Add(key);
        }
        return keys;
    }

    private readonly record struct PlaceholderOccurrence(string Key, string FieldLabel);

    /// <summary>
    /// Whether a synthetic trigger snapshot (a schedule or manual run, no real mail) can fill the key:
    /// clock keys always, mail keys only when the snapshot holds that value. A key that is not a
    /// trigger key is left to the upstream check.
    /// </summary>
    private static bool SyntheticSnapshotCarries(EmailEntitySnapshot snapshot, string key)
    {
        if (!WorkflowTriggerKeys.KeyToField.TryGetValue(key, out var field)) return true;
        static bool Has(string? v) => !string.IsNullOrWhiteSpace(v);
        // Any trigger field not named in these cases falls to false, so a synthetic run treats it
        // as unfillable.
        return field switch
        {
            WorkflowTriggerField.Today or WorkflowTriggerField.CurrentTime or WorkflowTriggerField.CurrentDateTime => true,
            WorkflowTriggerField.MyEmail or WorkflowTriggerField.MyName => Has(snapshot.AccountEmail),
            WorkflowTriggerField.Subject or WorkflowTriggerField.CleanSubject => Has(snapshot.Subject),
            WorkflowTriggerField.FullMail or WorkflowTriggerField.Body or WorkflowTriggerField.BodyText =>
                Has(snapshot.BodyPlainText) || Has(snapshot.BodyHtml),
            WorkflowTriggerField.Summary => Has(snapshot.AiSummary),
            WorkflowTriggerField.ReceivedDate or WorkflowTriggerField.ReceivedTime => snapshot.Timestamp.HasValue,
            WorkflowTriggerField.SenderEmail or WorkflowTriggerField.SenderDomain => Has(snapshot.Email),
            WorkflowTriggerField.SenderName or WorkflowTriggerField.SenderDisplay => Has(snapshot.Sender) || Has(snapshot.Email),
            WorkflowTriggerField.RecipientEmail or WorkflowTriggerField.AllRecipients => Has(snapshot.ToRecipients),
            WorkflowTriggerField.AttachmentNames => snapshot.AttachmentNames.Count > 0,
            _ => false,
        };
    }
}
