using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Lanrera.Windows.Utilities;
using Lanrera.Windows.Views.Workflow.Model;
using Lanrera.Windows.WorkflowEngine.Executors;
using Lanrera.Windows.ViewModels;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// Execution state for a single workflow run.
/// </summary>
public sealed class WorkflowExecutionContext
{
    public string RunId { get; }
    public WorkflowDefinition Workflow { get; }
    public PermissionEnforcer PermissionEnforcer { get; }
    public string? TriggerSource { get; }
    public bool DebugMode { get; }
    /// <summary>
    /// Recorded in UTC. The {{today}}-style fields convert it to local time only when formatting.
    /// </summary>
    public DateTime StartedAt { get; } = DateTime.UtcNow;
    public string TraceId { get; } = Guid.NewGuid().ToString();

    private const string WebContentFenceTag = "untrusted_web_content";
    public const string PromptSourceComposed = "composed";
    public const string PromptSourceEdited = "edit";
    public const string PromptSourceCollectedMail = "collectedMail";
    public const string PromptSourceMailAggregate = "mailAgg";
    private const string SheetRowsFenceTag = "untrusted_sheet_rows";
    private const int SheetRowsMaxChars = 20000;

    private readonly object _lock = new();
    private Dictionary<string, WorkflowDataValue?> _dataStore = new();
    private EmailEntitySnapshot _triggerEmail;
    private readonly List<NodeExecutionEntry> _executionLog = new();
    private readonly List<string> _completedNodeIds = new();
    private WorkflowNodeType? _executingNodeType;
    private ExecutionStatus _status;
    private string? _errorMessage;
    private NodeAggregate _aggregate;

    /// <summary>
    /// REQ-WE-023 — true when this run produced at least one entity a node could not deliver under the configured failure policy
    /// (a Skip or Partial outcome). Distinct from <see cref="ExecutionStatus.Failed"/>: the run still ran to completion, so it is
    /// reported as a partial success rather than a failure. A Stop-by-error return is the Failed path, not this flag.
    /// </summary>
    private bool _runHadPartial;

    /// <summary>
    /// REQ-WE-023 — a node outcome this run did not fully verify. A send whose request was dispatched but whose reply was never
    /// confirmed is the canonical case: the mail may already be on the wire,
    /// so the run must NOT be reported as a clean success, yet it did not fail outright either. Reported as a partial success that
    /// names the unverified delivery. Distinct from <see cref="_runHadPartial"/> and <see cref="_errorMessage"/> — those fire only on a
    /// Skip/Failed policy outcome or a hard error, neither of which an unverified-but-dispatched send produces.
    /// </summary>
    private bool _runHadSendUnverified;

    /// <summary>
    /// StepPreview child context link to its parent for cancellation cascade (WEB-CRAWL-CANCEL-UI 3주차) — nullable
    /// backreference. When the user clicks an in-flight Stop button, the top-level context's
    /// _status = Failed, whereas StepPreview executors each create a child context with no backreference, so the child keeps checking
    /// IsCancelled = false and keeps issuing HTTP fetches. SetCancelParent runs at StepPreview child context creation; IsCancelled then checks the parent too.
    /// </summary>
    private WeakReference<WorkflowExecutionContext>? _cancelParent;

    /// <summary>
    /// REQ-WE (root bug of branch/loop scope loss) — distinguishes globalLayer-only mode ((1) StepPreview or legacy)
    /// from scoped mode ((2) actual Runner run). Once SeedGlobalLayer runs, current/predecessor/loop layers are used.
    /// Transition is one-way — once scoped mode starts, it does not return to false within the same run.
    /// </summary>
    private bool _useScopedMode;

    // ---- Path scope (scoped mode only) ----
    private Dictionary<string, WorkflowDataValue?> _globalLayer = new();
    private Dictionary<string, WorkflowDataValue?> _loopLayer = new();
    private Dictionary<string, WorkflowDataValue?> _predecessorLayer = new();
    private Dictionary<string, WorkflowDataValue?> _bindingLayer = new();
    private Dictionary<string, WorkflowDataValue?> _currentNodeOutput = new();
    private Dictionary<string, WorkflowDataValue?> _lastNodeOutput = new();

    // (REQ-WE-004) Global keys added directly by a node ((3) conn-eval parameter extension or legacy aggregation nodes) — MergeScopeBackInto
    // is the only path to propagate to the parent. ExportGlobalLayerAdditions + ExtendGlobalLayer.
    private readonly HashSet<string> _globalLayerAdditions = new();
    private string? _currentNodeId;

    // Why: a failed step must not read as success or as a run-stopping fault — the engine records which nodes failed and with
    // which canonical code, and every downstream node reads that record via the node_error_codes / node_has_error data keys.
    // Only the most recent code per node is kept on the keys; the full history stays on the context for the completion report.
    private readonly List<(string NodeId, NodeErrorCode Code)> _nodeErrors = new();

    /// <summary>Current node's execution deadline in UTC (REQ-WE NodeExecutionTimeout) — executors check approaching timeout via HasBudget, null if none.</summary>
    private DateTime? _nodeDeadline;

    /// <summary>(REQ-WE-037) FlatTree's card-level output — the output ledger of all already-executed nodes. nodeId → final output map.</summary>
    private readonly Dictionary<string, Dictionary<string, WorkflowDataValue?>> _nodeOutputs = new();

    /// <summary>(REQ-WE-039) Cache of each node's upstream nodes in BFS order, closest to farthest.</summary>
    private readonly Dictionary<string, List<string>> _upstreamOrderCache = new();

    /// <summary>REQ-WE-036 — per-node business-result ledger the execution page renders as the right-hand detail list. Appended by
    /// <see cref="EmitOutcome(NodeOutcome?)"/>; empty for a node that emitted nothing (the list then disables its row). Distinct from the terminal
    /// status (REQ-WE-035) and from the node error ledger (REQ-WE-023).</summary>
    private readonly List<NodeOutcome> _nodeOutcomes = new();

    public WorkflowExecutionContext(string runId, WorkflowDefinition workflow, EmailEntitySnapshot triggerEmail,
        WorkflowPermissions? permissions = null, string? triggerSource = "unknown",
        PermissionEnforcer? sharedEnforcer = null)
    {
        RunId = runId;
        Workflow = workflow;
        _triggerEmail = triggerEmail;
        // A shared enforcer takes precedence over the permissions argument, so every copy of one
        // run enforces through the same object.
        PermissionEnforcer = sharedEnforcer ?? new PermissionEnforcer(permissions ?? WorkflowPermissions.Standard);
        TriggerSource = triggerSource;
    }

    // ---- Mail info (read-only) ----
    public EmailEntitySnapshot TriggerEmail
    {
        get
        {
            lock (_lock)
            {
                // The public accessor always returns the body-redacted form. Raw body access goes
                // through PrivilegedTriggerEmail or the template path, both of which check the
                // node type.
                return _triggerEmail.RedactingBody();
            }
        }
    }
    public EmailEntitySnapshot PrivilegedTriggerEmail(WorkflowNodeType nodeType)
    {
        EmailEntitySnapshot email;
        lock (_lock) email = _triggerEmail;
        // The snapshot is taken under the lock, and redaction runs outside it so the lock is not
        // held while the copy is built.
        return nodeType.CanReadRawBody() ? email : email.RedactingBody();
    }
    public void SetExecutingNodeType(WorkflowNodeType? nodeType)
    {
        lock (_lock) _executingNodeType = nodeType;
    }
    private EmailEntitySnapshot TriggerEmailForTemplate()
    {
        lock (_lock)
        {
            if (_executingNodeType is WorkflowNodeType t && t.CanReadRawBody())
                return _triggerEmail;

            return _triggerEmail.RedactingBody();
        }
    }
    internal EmailEntitySnapshot TriggerEmailForDiagnostics()
    {
        lock (_lock) return _triggerEmail;
    }
    public void UpdateTriggerEmail(EmailEntitySnapshot email)
    {
        lock (_lock) _triggerEmail = email;
    }

    // ---- State ----
    public ExecutionStatus Status { get { lock (_lock) return _status; } }
    public bool IsCancelled
    {
        get
        {
            bool selfCancelled;
            WorkflowExecutionContext? parent = null;

            lock (_lock)
            {
                // Cancellation is read from the Failed status; there is no separate cancel flag.
                // MarkFailed therefore also cancels every linked child.
                selfCancelled = _status == ExecutionStatus.Failed;
                // If the parent has already been collected, TryGetTarget fails and only this
                // context's own status counts.
                if (_cancelParent is not null && _cancelParent.TryGetTarget(out var p))
                {
                    parent = p;
                }
            }

            // The parent is queried after this context's lock is released, so two context locks
            // are never held at once. The check walks the whole parent chain recursively, so a
            // Stop on the top-level context reaches every grandchild.
            return selfCancelled || (parent?.IsCancelled ?? false);
        }
    }

    /// <summary>StepPreview child context link to its parent for cancellation cascade (WEB-CRAWL-CANCEL-UI 3주차) — weak reference to prevent memory leak.</summary>
    public void SetCancelParent(WorkflowExecutionContext? parent)
    {
        lock (_lock)
        {
            // A weak reference lets a child outlive its parent without keeping the parent's layers
            // and logs alive. Passing null detaches the child from cascading.
            _cancelParent = parent is null ? null : new WeakReference<WorkflowExecutionContext>(parent);
        }
    }

    public void SetNodeDeadline(DateTime? deadlineUtc)
    {
        lock (_lock) _nodeDeadline = deadlineUtc;
    }

    /// <summary>Remaining execution time within current node budget — null if no deadline.</summary>
    public TimeSpan? RemainingBudget
    {
        get
        {
            DateTime? deadline;
            lock (_lock) deadline = _nodeDeadline;
            // The remaining time becomes negative once the deadline has passed. It is not clamped
            // to zero.
            return deadline is { } d ? d - DateTime.UtcNow : null;
        }
    }

    /// <summary>Whether remaining budget exceeds a safety margin like cleanup reserve — true if no deadline.</summary>
    public bool HasBudget(TimeSpan reserve)
    {
        var remaining = RemainingBudget;
        // For example, with 5 s left and a reserve of 10 s, the result is false. With no deadline
        // set, it is always true.
        return remaining is null || remaining > reserve;
    }
    public string? ErrorMessage { get { lock (_lock) return _errorMessage; } }
    public IReadOnlyList<NodeExecutionEntry> ExecutionLog { get { lock (_lock) return _executionLog.ToList(); } }
    public IReadOnlyList<string> CompletedNodeIds { get { lock (_lock) return _completedNodeIds.ToList(); } }

    public void MarkCompleted() { lock (_lock) _status = ExecutionStatus.Completed; }

    /// <summary>REQ-WE-033 — the run stopped at a human-only gate (a CaptchaBridge node waiting on the user) rather than
    /// completing, failing, or being cancelled. The caller is expected to park the run (persist it) and resume it on a later
    /// explicit user action instead of treating it as finished; until then the status reads
    /// <see cref="ExecutionStatus.Suspended"/> on this context and every parent linked to it via the cancel parent.</summary>
    public void MarkSuspended()
    {
        WorkflowExecutionContext? parent = null;
        lock (_lock)
        {
            _status = ExecutionStatus.Suspended;
            if (_cancelParent is not null && _cancelParent.TryGetTarget(out var p)) parent = p;
        }
        // Cascade upstream only, mirroring MarkRunPartial.
        parent?.MarkSuspended();
    }

    /// <summary>True once the run reached <see cref="ExecutionStatus.Suspended"/> at a human gate. A caller persists the live
    /// context at that point so the run can be re-entered later instead of restarted (REQ-WE-033).</summary>
    public bool IsSuspended { get { lock (_lock) return _status == ExecutionStatus.Suspended; } }

    /// <summary>REQ-WE-023 — records that this run produced at least one entity a node could not deliver (a Skip or Partial outcome),
    /// so the run finishes as a partial success rather than a clean one. Cascades upstream through the cancel-parent link (REQ-WE-024
    /// pattern, mirrors the cancel-flag cascade) so a flag set on a child entity-node-execution context reaches the run-scoped context
    /// <c>CompleteRun</c> reads — without this, the per-node IsolatedCopy children would each record a flag on themselves while
    /// the run's own context stayed clean, and the UI would report success on a run that actually lost entities. Cascade is upstream
    /// only: walking child→parent would mark every sibling child.
    /// </summary>
    public void MarkRunPartial()
    {
        WorkflowExecutionContext? parent = null;
        lock (_lock)
        {
            _runHadPartial = true;
            if (_cancelParent is not null && _cancelParent.TryGetTarget(out var p)) parent = p;
        }
        // Same ordering as MarkSuspended: the own flag is set under the lock, and the parent is
        // marked after the lock is released. The cascade ends at the first context that has no
        // live parent.
        parent?.MarkRunPartial();
    }

    public bool RunHadPartial { get { lock (_lock) return _runHadPartial; } }

    /// <summary>REQ-WE-023 — records that a node dispatched a send whose delivery was never confirmed, so the run must not be reported
    /// as a clean success even though it did not fail either. Cascades upstream only, mirroring <see cref="MarkRunPartial"/>: a flag set
    /// on a child entity-node-execution context reaches the run-scoped context the status policy reads.
    /// </summary>
    public void MarkRunSendUnverified()
    {
        WorkflowExecutionContext? parent = null;
        lock (_lock)
        {
            _runHadSendUnverified = true;
            if (_cancelParent is not null && _cancelParent.TryGetTarget(out var p)) parent = p;
        }
        // The upstream-only cascade means a sibling child is never flagged by another child's
        // unverified send.
        parent?.MarkRunSendUnverified();
    }

    public bool RunHadSendUnverified { get { lock (_lock) return _runHadSendUnverified; } }

    public void MarkFailed(Exception error) { lock (_lock) { _status = ExecutionStatus.Failed; _errorMessage = error.Message; } }
    public void MarkNodeCompleted(string nodeId)
    {
        // Why: completing the trigger node and then completing it again must not make downstream think it ran twice,
        // so TriggerNodeExecutor's repeated calls stay idempotent.
        lock (_lock) { if (!_completedNodeIds.Contains(nodeId)) _completedNodeIds.Add(nodeId); }
    }

    /// <summary>
    /// Resolved send sender — precedence (2026-09-28 updated): node override value (nodeOverride) > trigger
    /// mail account (TriggerEmail.AccountEmail) > end node authored account
    /// (<see cref="AuthoredSenderAccount"/>: auto_send <c>from</c> / a draft node's <c>draftAccountEmail</c>)
    /// > workflow linked mail account (the first non-blank one the fallback returns)
    /// > null (caller uses active account fallback).
    /// Reason: "how does a node know which account to send from" — the node's own designation wins, then the
    /// mail that triggered the flow (reply belongs to that mail's account), then the account the flow already
    /// declared. Prevents defaulting to the first linked account (when account A flow also includes B, A flow mail sends from B —
    /// regression reported 2026-09-28).
    /// </summary>
    public string ResolvedSenderEmail(string? nodeOverride = null, Func<IReadOnlyList<string>>? linkedEmailFallback = null)
    {
        // Precedence: node override, then the trigger mail's account, then the authored account,
        // then an End node's draft account, then the first non-blank linked account.
        if (!string.IsNullOrWhiteSpace(nodeOverride)) return nodeOverride;
        var triggerAccount = TriggerEmail.AccountEmail;
        if (!string.IsNullOrWhiteSpace(triggerAccount)) return triggerAccount;
        var authoredAccount = AuthoredSenderAccount();
        if (!string.IsNullOrWhiteSpace(authoredAccount)) return authoredAccount;
        // Only the first End-category node in definition order is considered.
        var draftNode = Workflow.Nodes.FirstOrDefault(n => n.NodeType.Category() == WorkflowNodeCategory.End);
        if (!string.IsNullOrWhiteSpace(draftNode?.Config.DraftAccountEmail))
            return draftNode.Config.DraftAccountEmail;
        var linked = linkedEmailFallback?.Invoke() ?? [];
        // When no linked entry is non-blank, FirstOrDefault yields null despite the non-nullable
        // return type. The caller then falls back to the active account.
        return linked.FirstOrDefault(e => !string.IsNullOrWhiteSpace(e))!;
    }

    /// <summary>
    /// Resolver for "authored selection" of per-node sender (AI Compose / AI Review / exec:robot_mail) —
    /// falls back to <see cref="AuthoredSenderAccount"/> for its own choice (<paramref name="nodeOwnChoice"/>) when absent, then delegates to
    /// <see cref="ResolvedSenderEmail"/>. Authoring (AI Compose/Review) and sending (Robot Mail) designating the same account yields the same
    /// result (2026-10-12 — parity regression).
    /// </summary>
    public string ResolvedAuthoringSenderEmail(string? nodeOwnChoice, Func<IReadOnlyList<string>>? linkedEmailFallback = null)
        => ResolvedSenderEmail(
            string.IsNullOrWhiteSpace(nodeOwnChoice) ? AuthoredSenderAccount() : nodeOwnChoice,
            linkedEmailFallback);

    /// <summary>
    /// Account explicitly designated by an existing node's authoring/send (authored <c>auto_send.from</c>;
    /// draft node's own <c>draftAccountEmail</c> goes on the Store route) — nullable string. Regression 2026-10-12.
    /// </summary>
    public string? AuthoredSenderAccount()
        => Retrieve("authored_sender_account") is string a && !string.IsNullOrWhiteSpace(a) ? a : null;

    /// <summary>
    /// Records the authored account for downstream reuse (<see cref="AuthoredSenderAccount"/>). Stored both as node output and directly
    /// into <c>_globalLayer</c>, so copies that inherit the global layer (<c>IsolatedPathCopy</c>/<c>IsolatedCopy</c>) see it too.
    /// </summary>
    public void StoreAuthoredSenderAccount(string? accountEmail)
    {
        // A blank account records nothing, so an earlier authored account is not overwritten by a
        // later blank one.
        if (string.IsNullOrWhiteSpace(accountEmail)) return;
        var value = accountEmail.Trim();
        Store("authored_sender_account", value);
        // The value is written twice on purpose. The store write is visible to the current node
        // and to its successors through the ledger. The global write reaches copies that inherit
        // only the global layer.
        ExtendGlobalLayer(new Dictionary<string, WorkflowDataValue?> { ["authored_sender_account"] = WorkflowDataValue.String(value) });
    }

    // ---- Data Store ----

    /// <summary>
    /// Stores a node output value. Must be a value type or immutable reference type.
    /// Scoped mode (normal run): writes to the current node output layer — invisible to other branch paths.
    /// globalLayer-only mode (StepPreview): writes to the existing shared dictionary.
    /// </summary>
    public void Store(string key, WorkflowDataValue value)
    {
        lock (_lock)
        {
            // In scoped mode the write goes only to the current node's layer. Other branch paths
            // see it only after it is finalized and flows on as predecessor or ledger output.
            if (_useScopedMode) _currentNodeOutput[key] = value;
            else _dataStore[key] = value;
        }
    }
    public void Store(string key, string value) => Store(key, WorkflowDataValue.String(value));
    public void Store(string key, int value) => Store(key, WorkflowDataValue.Int(value));
    public void Store(string key, double value) => Store(key, WorkflowDataValue.Double(value));
    public void Store(string key, bool value) => Store(key, WorkflowDataValue.Bool(value));
    public void Store(string key, IReadOnlyList<string> value) => Store(key, WorkflowDataValue.StringArray(value));
    public void Store(string key, IReadOnlyList<Dictionary<string, string>> value) => Store(key, WorkflowDataValue.DictArray(value));

    /// <summary>Fallback storage for unknown types — converts internal dictionary graph types via WorkflowDataValue.From.</summary>
    public void StoreAny(string key, object? value) => Store(key, WorkflowDataValue.From(value));

    /// <summary>Retrieve value. Must cast according to channel: (string?), (bool?), (int?), (double?), (IReadOnlyList&lt;string&gt;?), or (IReadOnlyList&lt;Dictionary&lt;string,string&gt;&gt;?).</summary>
    public object? Retrieve(string key)
    {
        // Both modes return the unwrapped value, so a caller casts by type and gets null on a
        // mismatch rather than an exception.
        lock (_lock)
            return _useScopedMode
                ? VisibleValueLocked(key)?.AnyValue
                : _dataStore.GetValueOrDefault(key)?.AnyValue;
    }
    public T? Retrieve<T>(string key) where T : class => Retrieve(key) as T;
    public WorkflowDataValue? RetrieveValue(string key)
    {
        lock (_lock)
            return _useScopedMode
                ? VisibleValueLocked(key)
                : _dataStore.GetValueOrDefault(key);
    }

    // ---- Prompt data blocks (REQ-WE-005) ----
    // Why: querying sources (web_crawl/db) output external text ({{web_content}}, {{web_title}}, {{web_url}}) by key, so
    // a downstream executor that uses these sources must append the source text to the prompt on its own — otherwise AI gets
    // only the abstract line and ignores the per-item content. Unknown keys return empty string — no-op for flows without that source.

    /// <summary>REQ-WE-005 — fenced web source text (crawled page or, failing that, the search result list) plus its title and URL.</summary>
    public string WebContentPromptBlock(int maxChars = 60000)
    {
        var primary = Retrieve("web_content") as string ?? string.Empty;
        // Fallback order: crawled content first, then document content, then the search result
        // list.
        var content = primary.Trim().Length > 0 ? primary : Retrieve("web_document_content") as string ?? string.Empty;
        if (content.Trim().Length == 0
            && Retrieve("web_results") is IReadOnlyList<Dictionary<string, string>> results && results.Count > 0)
        {
            var sb = new StringBuilder();
            for (var i = 0; i < results.Count; i++)
            {
                var item = results[i];
                var itemContent = (item.TryGetValue("content", out var c) ? c : string.Empty).Trim();
                // A result with no content is skipped, but its number is still consumed. The
                // numbers shown can therefore skip values, for example [1] then [3].
                if (itemContent.Length == 0) continue;
                // The heading is the title when the key is present, otherwise the URL, otherwise
                // empty text.
                var heading = item.TryGetValue("title", out var t) && t is not null
                    ? t
                    : item.TryGetValue("url", out var u) ? u : string.Empty;
                sb.Append('[').Append(i + 1).Append("] ").Append(heading).Append('\n');
                if (item.TryGetValue("url", out var itemUrl) && !string.IsNullOrEmpty(itemUrl))
                    sb.Append("URL: ").Append(itemUrl).Append('\n');
                // Each result is capped at 6000 characters before the whole block is fenced at
                // maxChars.
                sb.Append(TextClip.Prefix(itemContent, 6000)).Append("\n\n");
            }
            content = sb.ToString().Trim();
        }
        // The partial notice is removed before the emptiness check, so content made only of that
        // notice yields no block.
        content = WebCrawlExecutor.StrippingPartialNotice(content, this);
        var trimmed = content.Trim();
        if (trimmed.Length == 0) return string.Empty;

        var fenced = PromptSanitizer.Fence(trimmed, WebContentFenceTag, maxChars);
        // Truncation is measured on the same prefix rule the fence applies. For 70000 characters
        // against a 60000 limit, the "(source truncated)" line is added.
        var truncated = TextClip.Prefix(trimmed, maxChars).Length < trimmed.Length;
        var block = new List<string>
        {
            PromptSanitizer.DataOnlyPreambleFor(WebContentFenceTag),
            "[Web search results — use these as source data to write the content; do not invent facts]",
            fenced
        };
        if (truncated) block.Add("(source truncated)");

        var title = (Retrieve("web_title") as string)?.Trim();
        if (!string.IsNullOrEmpty(title))
            block.Add("Source title: " + PromptSanitizer.Fence(title, "web_source_title", 300));

        var url = (Retrieve("web_url") as string)?.Trim();
        if (!string.IsNullOrEmpty(url))
            block.Add("Source URL: " + PromptSanitizer.Fence(url, "web_source_url", 500));

        // The leading blank line lets a caller append the block straight after its own prompt
        // text. An empty result returns empty text instead, so nothing is appended.
        return "\n\n" + string.Join("\n", block);
    }

    /// <summary>Fenced text produced by upstream mail nodes (composed, edited, collected, aggregated). <paramref name="admit"/> limits the
    /// included sources to the given PromptSource* ids; null admits all.</summary>
    public string PredecessorContentPromptBlock(int maxChars = 60000, IReadOnlySet<string>? admit = null)
    {
        var lines = new List<string>();

        string? ReadText(string key)
        {
            var text = (Retrieve(key) as string)?.Trim();
            return string.IsNullOrEmpty(text) ? null : text;
        }

        void AddSource(string? text, string source, string tag, string? truncatedMarker = null)
        {
            if (string.IsNullOrEmpty(text)) return;
            // Sources outside the admit set are dropped before any text is added, so they leave no
            // preamble either.
            if (admit is not null && !admit.Contains(source)) return;
            lines.Add(PromptSanitizer.DataOnlyPreambleFor(tag));
            lines.Add(PromptSanitizer.Fence(text, tag, maxChars));
            // The marker is added only when the fenced text was actually cut at maxChars.
            if (TextClip.Prefix(text, maxChars).Length < text.Length)
                lines.Add(truncatedMarker ?? "(source truncated)");
        }

        AddSource(ReadText("composed_body"), PromptSourceComposed, "untrusted_composed_mail");
        AddSource(ReadText("mail_edit_body"), PromptSourceEdited, "untrusted_edited_mail");
        var collected = ReadText("collected_mail_content");
        AddSource(collected, PromptSourceCollectedMail, "untrusted_collected_mail",
            collected is null
                ? null
                : $"[...truncated {collected.Length - maxChars} of {collected.Length} characters — connect an action_mail_aggregate node to summarize large mail volumes]");
        AddSource(MailAggregatePromptText(), PromptSourceMailAggregate, "untrusted_mail_aggregate");

        return lines.Count == 0 ? string.Empty : "\n\n" + string.Join("\n", lines);
    }

    /// <summary>Mail aggregate statistics and table joined for a prompt — null when neither is present.</summary>
    public string? MailAggregatePromptText()
    {
        var parts = new[] { Retrieve("mail_agg_stats") as string, Retrieve("mail_agg_table") as string }
            .Select(t => t?.Trim())
            .Where(t => !string.IsNullOrEmpty(t))
            .ToList();
        // Statistics come before the table, separated by a blank line. Each part is trimmed, and
        // blank parts are dropped.
        return parts.Count == 0 ? null : string.Join("\n\n", parts);
    }

    /// <summary>REQ-WE-005 — the sheet rows as <c>Column=value</c> lines the AI can reason from (column_check and the quiz use them).
    /// During row iteration only the current row is emitted, resolved through the template scope.</summary>
    public string DataSheetPromptBlock(int maxRows = 50)
    {
        var headers = (Retrieve("db_headers") as IReadOnlyList<string>) ?? Array.Empty<string>();
        // During row iteration each header resolves through ResolveTemplate. The current row's
        // value is read from the scoped layers, not from db_rows.
        if (Retrieve("is_row_iteration") is bool inIteration && inIteration && headers.Count > 0)
        {
            var lines = headers.Select(h => h + "=" + ResolveTemplate("{{" + h + "}}"));
            return "\n\n" + PromptSanitizer.DataOnlyPreambleFor(SheetRowsFenceTag) + "\n" +
                "[Database row (current) — use this as source data; do not invent values]\n" +
                PromptSanitizer.Fence(string.Join(" | ", lines), SheetRowsFenceTag, SheetRowsMaxChars);
        }
        if (Retrieve("db_rows") is not IReadOnlyList<Dictionary<string, string>> rows || rows.Count == 0)
            return string.Empty;
        // Without headers, the column order follows the first row's keys. Missing cells in any row
        // render as empty text.
        IReadOnlyList<string> columns = headers.Count > 0 ? headers : rows[0].Keys.ToList();
        var take = rows.Take(maxRows).ToList();
        var lines2 = new List<string> { "Columns: " + string.Join(", ", columns) };
        for (var i = 0; i < take.Count; i++)
        {
            var row = take[i];
            lines2.Add($"Row {i + 1}: " + string.Join(" | ", columns.Select(h => h + "=" + (row.TryGetValue(h, out var v) ? v : string.Empty))));
        }
        // For example, 73 rows with maxRows 50 add the line "(+23 more rows)".
        if (rows.Count > take.Count) lines2.Add($"(+{rows.Count - take.Count} more rows)");
        var block = new List<string>
        {
            PromptSanitizer.DataOnlyPreambleFor(SheetRowsFenceTag),
            "[Database rows — use these as source data to write the content; do not invent values]",
            PromptSanitizer.Fence(string.Join("\n", lines2), SheetRowsFenceTag,
                SheetRowsMaxChars)
        };
        return "\n\n" + string.Join("\n", block);
    }

    // ---- Node error tracking (REQ-WE) ----

    /// <summary>Records the canonical codes a node reported, and republishes them on the node_* keys downstream conditions and the
    /// completion report read. Why: per-key overwrite honours the same rule as every other store key — only the latest value survives on
    /// the key; the full sequence is on the context so the run result can name every node that failed.</summary>
    public void RecordErrors(string nodeId, IReadOnlyList<NodeErrorCode> errors)
    {
        lock (_lock)
        {
            // The full history is appended under the lock. The keys below go through Store, so in
            // scoped mode they land in the current node's output layer.
            foreach (var code in errors)
                _nodeErrors.Add((nodeId, code));
        }
        Store("node_error_codes", NodeErrorFormat.Codes(errors));
        Store("node_error_alert", NodeErrorFormat.Alert(errors));
        // The keys are written even when the error list is empty, so a node with no errors resets
        // node_has_error to false for its successors.
        Store("node_has_error", errors.Count > 0);
        Store("node_error_count", errors.Count);
        // Severity is written only when MaxSeverity returns a value. Otherwise the previous
        // severity key is left as it was.
        if (NodeErrorFormat.MaxSeverity(errors) is { } worst)
            Store("node_error_severity", NodeErrorFormat.RawValue(worst));
    }

    /// <summary>Every canonical code a given node reported during the run, in recorded order — empty when the node never failed.</summary>
    public IReadOnlyList<NodeErrorCode> ErrorsOfNode(string nodeId)
    {
        lock (_lock) return _nodeErrors.Where(t => t.NodeId == nodeId).Select(t => t.Code).ToList();
    }

    /// <summary>Every failure code recorded during the run, in recorded order. Empty when nothing failed.</summary>
    public IReadOnlyList<NodeErrorCode> AllNodeErrors
    {
        get { lock (_lock) return _nodeErrors.Select(t => t.Code).ToList(); }
    }

    // ---- Node business-result ledger (REQ-WE-036) ----

    /// <summary>Records a node's post-dispatch outcome so the execution page can show, per node, what the step actually concluded — not merely
    /// whether it ran. Only the latest outcome per node is kept; the sequence is keyed by <see cref="NodeOutcome.NodeId"/>,
    /// appended per node in dispatch order. A null outcome or one with a blank node id is ignored (a node with nothing substantive to say
    /// emits nothing — the fail-soft parallel case).</summary>
    public void EmitOutcome(NodeOutcome? outcome)
    {
        // An outcome without a node id is dropped, because the ledger is keyed by node id.
        if (outcome is null || string.IsNullOrEmpty(outcome.NodeId)) return;
        lock (_lock) UpsertOutcomeLocked(outcome);
    }

    /// <summary>Convenience over <see cref="EmitOutcome(NodeOutcome?)"/> that builds the snapshot from the node and its fields, resolving the kind id.</summary>
    public void EmitOutcome(WorkflowNode node, NodeOutcomeKind kind, IReadOnlyList<NodeOutcomeField> fields)
    {
        // The raw value is tried first. If it throws, the enum name is used so the outcome is
        // still recorded and a warning is logged.
        if (node is null || string.IsNullOrEmpty(node.Id)) return;
        string kindId;
        try
        {
            kindId = node.NodeType.RawValue();
        }
        catch (Exception ex)
        {
            kindId = node.NodeType.ToString();
            Serilog.Log.Warning("[WorkflowExecutionContext] 노드 결과 — 노드 종류 raw 값을 못 구해 enum 이름으로 싣는다 type={Type} ({Kind})",
                kindId, ex.GetType().Name);
        }
        EmitOutcome(new NodeOutcome(node.Id, kindId, kind, fields ?? Array.Empty<NodeOutcomeField>()));
    }

    /// <summary>The business-result snapshots recorded so far this run, in first-dispatch order (latest body per node).</summary>
    public IReadOnlyList<NodeOutcome> NodeOutcomes
    {
        get { lock (_lock) return _nodeOutcomes.ToList(); }
    }

    /// <summary>Snapshot of the ledger for persistence alongside the execution log and data store (REQ-WE-036). Identical to
    /// <see cref="NodeOutcomes"/>; a discoverable named read used by the persistence path.</summary>
    public IReadOnlyList<NodeOutcome> ExportNodeOutcomes() => NodeOutcomes;

    /// <summary>Merges outcome snapshots captured elsewhere into this context, preserving downstream visibility for parallel child contexts.</summary>
    public void MergeNodeOutcomes(IReadOnlyList<NodeOutcome>? outcomes)
    {
        if (outcomes is null || outcomes.Count == 0) return;
        lock (_lock)
        {
            foreach (var outcome in outcomes)
                if (outcome is not null && !string.IsNullOrEmpty(outcome.NodeId))
                    UpsertOutcomeLocked(outcome);
        }
    }

    private void UpsertOutcomeLocked(NodeOutcome outcome)
    {
        // Replacing a node's outcome in place keeps that node's first-dispatch position, so the
        // list order does not change on re-emission.
        var idx = _nodeOutcomes.FindIndex(o => o.NodeId == outcome.NodeId);
        if (idx >= 0) _nodeOutcomes[idx] = outcome;
        else _nodeOutcomes.Add(outcome);
    }

    // ---- Aggregation backbone (REQ-WE-077) ----

    /// <summary>
    /// Registers a fan-out aggregation target — arms the aggregation and keeps the larger target. Ignored once sealed.
    /// </summary>
    public void AggregateBegin(int target)
    {
        lock (_lock)
        {
            if (_aggregate.Sealed) return;
            _aggregate.Engaged = true;
            // Arming keeps the larger target. Begin(3) then Begin(5) leaves 5, whereas
            // MergeAggregate adds targets together.
            _aggregate.Target = Math.Max(_aggregate.Target, target);
        }
    }

    /// <summary>Atomically overwrite the aggregation node via lock — prevents parallel iterations from interleaving Read-Modify-Write and dropping one update. No-op once sealed.</summary>
    public void Aggregate(NodeAggregateMutator mutate)
    {
        lock (_lock)
        {
            if (_aggregate.Sealed) return;
            // The mutator runs while the lock is held, so it must not call back into this
            // context's locked members.
            mutate(ref _aggregate);
        }
    }

    /// <summary>Aggregation node snapshot (success/failure/remainder).</summary>
    public NodeAggregate AggregateSnapshot { get { lock (_lock) return _aggregate; } }
    /// <summary>(data-integrity-009) Seal state — post-completion aggregation queries are no-ops.</summary>
    public bool IsAggregateSealed { get { lock (_lock) return _aggregate.Sealed; } }

    /// <summary>
    /// (REQ-WE-022 late resolution) Seal the aggregation node after the run completes —
    /// returns true only on the first seal of an armed aggregation, false on repeat or no fan-out,
    /// so the caller reports the aggregation once per run.
    /// </summary>
    public bool SealAggregate()
    {
        lock (_lock)
        {
            // Only the first seal of an armed aggregation returns true. Later calls, or a run with
            // no fan-out, return false.
            if (!_aggregate.Engaged || _aggregate.Sealed) return false;
            _aggregate.Sealed = true;
            return true;
        }
    }

    /// <summary>(REQ-WE-096) StepPreview re-execution — clear the aggregation node so the Begin→Report call sequence can be armed again
    /// without state left over from the previous run.</summary>
    public void ResetAggregate()
    {
        // Resetting to default also clears the seal, so a sealed aggregation can be armed again.
        lock (_lock) _aggregate = default;
    }

    /// <summary>Aggregation snapshot for propagation to a parent context.</summary>
    public NodeAggregate ExportAggregate() => AggregateSnapshot;

    /// <summary>Adds a child context's aggregation counts into this one. Ignored when the child never armed, or once this one is sealed.</summary>
    public void MergeAggregate(NodeAggregate other)
    {
        // A child that never armed contributes nothing, including its reason.
        if (!other.Engaged) return;
        lock (_lock)
        {
            if (_aggregate.Sealed) return;
            _aggregate.Engaged = true;
            _aggregate.Target += other.Target;
            _aggregate.Attempted += other.Attempted;
            _aggregate.Succeeded += other.Succeeded;
            _aggregate.Failed += other.Failed;
            _aggregate.Abandoned += other.Abandoned;
            // The first non-empty reason is kept, and later children's reasons are ignored.
            if (string.IsNullOrEmpty(_aggregate.Reason)) _aggregate.Reason = other.Reason;
        }
    }

    // ---- Scoped lookup & node output ledger (REQ-WE-037/039) ----

    /// <summary>Scoped-mode lookup: current output → binding → predecessor → loop → nearest upstream node output → global. Caller holds the lock.</summary>
    private WorkflowDataValue? VisibleValueLocked(string key)
    {
        // The order gives the node's own fresh writes precedence over everything it inherited. A
        // key stored earlier in the same node is read back unchanged.
        if (_currentNodeOutput.TryGetValue(key, out var current)) return current;
        if (_bindingLayer.TryGetValue(key, out var bound)) return bound;
        if (_predecessorLayer.TryGetValue(key, out var predecessor)) return predecessor;
        if (_loopLayer.TryGetValue(key, out var loop)) return loop;
        // An upstream node's output sits after the loop layer and before the global layer. A value
        // a nearer node produced therefore shadows the baseline seeded at the start of the run.
        if (UpstreamPullLocked(key) is { } upstream) return upstream;
        return _globalLayer.TryGetValue(key, out var global) ? global : null;
    }

    public void SetCurrentNode(string? nodeId)
    {
        lock (_lock) _currentNodeId = nodeId;
    }

    public void RecordNodeOutput(string nodeId, IReadOnlyDictionary<string, WorkflowDataValue?> output)
    {
        if (string.IsNullOrEmpty(nodeId)) return;
        // The output is copied, so the ledger does not change if the caller mutates its dictionary
        // later.
        lock (_lock) _nodeOutputs[nodeId] = new Dictionary<string, WorkflowDataValue?>(output);
    }

    public void MergeNodeOutputs(IReadOnlyDictionary<string, Dictionary<string, WorkflowDataValue?>> outputs)
    {
        lock (_lock)
        {
            foreach (var (nodeId, output) in outputs)
                _nodeOutputs[nodeId] = new Dictionary<string, WorkflowDataValue?>(output);
        }
    }

    public Dictionary<string, Dictionary<string, WorkflowDataValue?>> NodeOutputsSnapshot()
    {
        lock (_lock)
            return _nodeOutputs.ToDictionary(kv => kv.Key, kv => new Dictionary<string, WorkflowDataValue?>(kv.Value));
    }

    /// <summary>Upstream node ids of <paramref name="nodeId"/> in BFS order, closest first. Caller holds the lock.</summary>
    private List<string> UpstreamOrderLocked(string nodeId)
    {
        // The order is computed once per node id and reused for the life of this context. It
        // reflects the connections that existed at the first lookup.
        if (_upstreamOrderCache.TryGetValue(nodeId, out var cached)) return cached;

        var incoming = new Dictionary<string, List<string>>();
        foreach (var connection in Workflow.Connections)
        {
            if (!incoming.TryGetValue(connection.ToNodeId, out var sources))
                incoming[connection.ToNodeId] = sources = new List<string>();
            sources.Add(connection.FromNodeId);
        }

        var order = new List<string>();
        // The start node is marked visited up front, so a loop back to it never lists the node as
        // its own upstream.
        var visited = new HashSet<string> { nodeId };
        var frontier = incoming.TryGetValue(nodeId, out var direct) ? new List<string>(direct) : new List<string>();
        while (frontier.Count > 0)
        {
            var next = new List<string>();
            foreach (var id in frontier)
            {
                // The visited set stops cycles and diamonds. If D has inputs B and C, and both
                // come from A, the result is [B, C, A], with A listed once.
                if (!visited.Add(id)) continue;
                order.Add(id);
                // Parents are appended in connection order, so at equal distance the connection
                // listed first wins the lookup.
                if (incoming.TryGetValue(id, out var parents)) next.AddRange(parents);
            }
            frontier = next;
        }

        _upstreamOrderCache[nodeId] = order;
        return order;
    }

    /// <summary>Value of <paramref name="key"/> from the nearest upstream node that produced it. Caller holds the lock.</summary>
    private WorkflowDataValue? UpstreamPullLocked(string key)
    {
        // Without a current node id there is no position in the graph, so no upstream output is
        // consulted and lookup falls through to the global layer.
        if (_currentNodeId is not { Length: > 0 } nodeId) return null;
        foreach (var upstreamId in UpstreamOrderLocked(nodeId))
            if (_nodeOutputs.TryGetValue(upstreamId, out var output) && output.TryGetValue(key, out var value))
                return value;
        return null;
    }

    // ---- (REQ-WE-005) Parallel child context thread safety ----
    // Why: In branch handling (RunInner), the node queue and this context dictionary are touched from both the main thread and
    // background tasks running isolated copies per node, so scoped snapshots are propagated between contexts through these pairs.

    /// <summary>(REQ-WE-004) Snapshot of global keys directly added by nodes after GlobalLayer — for promoting into parent during branch reconciliation.</summary>
    public Dictionary<string, WorkflowDataValue?> ExportGlobalLayerAdditions()
    {
        lock (_lock)
        {
            var d = new Dictionary<string, WorkflowDataValue?>();
            // A tracked key is exported only if it still exists in the global layer. A later
            // restore can drop it, and it then goes nowhere.
            foreach (var k in _globalLayerAdditions) if (_globalLayer.TryGetValue(k, out var v)) d[k] = v;
            return d;
        }
    }

    // ---- Path scope (node behavior spec v2 §8 root bug fix — after Start, walks by path value rather than shared dictionary) ----

    /// <summary>(REQ-WE-004) Whether we are in <i>scoped mode</i> of an actual Runner run — false in StepPreview(globalLayer-only mode).</summary>
    public bool IsScopedMode { get { lock (_lock) return _useScopedMode; } }

    /// <summary>
    /// (REQ-WE-015·014) At each node start: current output layer → BindingLayer (self-reference) → predecessors (single predecessor =
    /// that output / multiple = merged — closest wins) → nearest loop overlay → inherited upstream → global. Clear the
    /// current output layer. <paramref name="bindingOutput"/> is the currently resolved node's own <c>bindingInputs</c> —
    /// the sole visibility path for the Parallel(async) branch where the predecessor exists only in the global layer (REQ-WE-015 case C-b).
    /// </summary>
    public void EnterNodeScope(Dictionary<string, WorkflowDataValue?> predecessorOutput, Dictionary<string, WorkflowDataValue?> bindingOutput)
    {
        lock (_lock)
        {
            // The layers are held as passed, not copied. A later change to the caller's
            // dictionaries is visible through this context.
            _predecessorLayer = predecessorOutput;
            _bindingLayer = bindingOutput;
            // Each node starts with an empty output layer, so nothing a previous node stored reads
            // as this node's own output.
            _currentNodeOutput = new();
        }
    }

    /// <summary>
    /// (REQ-WE-014) On success, node output finalizes as new output and flows to successors — failure: scope has no place
    /// to go and is thrown into failure/error path. Return value used for QueueProcessed event log, etc.
    /// </summary>
    public Dictionary<string, WorkflowDataValue?> ExitNodeScope()
    {
        lock (_lock)
        {
            var finalized = _currentNodeOutput;
            // The finalized layer is handed out by reference and also kept as the last output.
            // LastNodeOutput returns a copy, so callers of that method cannot alter it.
            _lastNodeOutput = finalized;
            _currentNodeOutput = new();
            _predecessorLayer = new();
            // Predecessor and binding layers are cleared on exit, so the next node sees nothing
            // until EnterNodeScope sets its own.
            _bindingLayer = new();
            return finalized;
        }
    }

    /// <summary>(REQ-WE-014) Merge multiple predecessors' final outputs into a successor's predecessor layer — same key: closest (last) wins.</summary>
    public static Dictionary<string, WorkflowDataValue?> MergePredecessorOutputs(IEnumerable<Dictionary<string, WorkflowDataValue?>> outputs)
    {
        var merged = new Dictionary<string, WorkflowDataValue?>();
        foreach (var output in outputs)
            foreach (var kv in output)
                merged[kv.Key] = kv.Value;
        return merged;
    }

    /// <summary>(REQ-WE-012) Discard the predecessor layer for a filter branch whose stem output had 0 survivors.</summary>
    public void ClearPredecessorForFilterBranch()
    {
        // Only the predecessor layer is cleared. The loop, binding and global layers still apply
        // to the filter branch.
        lock (_lock) _predecessorLayer = new();
    }

    /// <summary>Overlay of nearest loop unit (If iteration block/Loop per-item) — layer 4.</summary>
    public void SetLoopLayer(Dictionary<string, WorkflowDataValue?> overlay)
    {
        lock (_lock) _loopLayer = overlay;
    }

    /// <summary>Successor connection evaluation — last finalized output (consumed as TriggerSnapshot on the engine side after ExitNodeScope).</summary>
    public Dictionary<string, WorkflowDataValue?> LastNodeOutput()
    {
        lock (_lock) return new(_lastNodeOutput);
    }

    /// <summary>globalLayer snapshot — base copy for IsolatedCopy/IsolatedPathCopy.</summary>
    public Dictionary<string, WorkflowDataValue?> GlobalLayerSnapshot()
    {
        lock (_lock) return new(_globalLayer);
    }

    // ---- Snapshot / restore ----

    /// <summary>Isolated copy for parallel execution — child root_trigger receives the same mail, but store reads/writes are isolated.</summary>
    public WorkflowExecutionContext IsolatedCopy(Dictionary<string, WorkflowDataValue?> baseSnapshot, Dictionary<string, WorkflowDataValue?> overlay)
    {
        EmailEntitySnapshot email;
        lock (_lock) email = _triggerEmail;
        // The enforcer instance is passed through, so the copy shares permission state with this
        // context instead of starting from fresh permissions.
        var copy = new WorkflowExecutionContext(RunId, Workflow, email, PermissionEnforcer.CurrentPermissions, TriggerSource, PermissionEnforcer);
        if (IsScopedMode)
        {
            // (REQ-WE-004 global definition) baseSnapshot is the global layer at the time of branch call — preserves current root/global variables.
            // overlay (current scope including predecessor/loop) follows _loopLayer since there is no way to distinguish which layer it came from.
            copy.SeedGlobalLayer(baseSnapshot);
            // The overlay is copied, so later changes to the caller's dictionary do not leak into
            // the child's loop layer.
            copy.SetLoopLayer(new(overlay));
        }
        else
        {
            // In shared-dictionary mode the overlay keys overwrite the base keys. For base
            // {a=1,b=2} and overlay {b=3}, the child sees {a=1,b=3}.
            var data = new Dictionary<string, WorkflowDataValue?>(baseSnapshot);
            foreach (var kv in overlay) data[kv.Key] = kv.Value;
            copy.RestoreDataStore(data);
        }
        // (REQ-WE-037) node output ledger also shared.
        copy.MergeNodeOutputs(NodeOutputsSnapshot());
        return copy;
    }

    /// <summary>Copy for one branch path — the current visible data plus the predecessor output become its global layer, and cancellation cascades from this context.</summary>
    public WorkflowExecutionContext IsolatedPathCopy(IReadOnlyDictionary<string, WorkflowDataValue?> predecessor)
    {
        // The visible view is flattened and the predecessor keys are written over it. The child's
        // global layer therefore already holds every value this node could see.
        var data = DataStoreSnapshot();
        foreach (var kv in predecessor) data[kv.Key] = kv.Value;
        EmailEntitySnapshot email;
        lock (_lock) email = _triggerEmail;
        var copy = new WorkflowExecutionContext(RunId, Workflow, email, PermissionEnforcer.CurrentPermissions, TriggerSource, PermissionEnforcer);
        // Seeding puts the child into scoped mode even when this context is in shared-dictionary
        // mode.
        copy.SeedGlobalLayer(data);
        // Only path copies link back for cancellation and for the partial and suspended cascades.
        // An IsolatedCopy has no cancel parent unless the caller sets one.
        copy.SetCancelParent(this);
        return copy;
    }

    /// <summary>Dictionary snapshot — used for branch call evaluation under lock.</summary>
    public Dictionary<string, WorkflowDataValue?> DataStoreSnapshot()
    {
        lock (_lock)
        {
            // Shared-dictionary mode has no layers, so the snapshot is a flat copy of the single
            // store.
            if (!_useScopedMode) return new(_dataStore);
            // Scoped mode — GlobalLayer, then upstream node outputs from farthest to nearest, then loop, predecessor, binding
            // and current node output layers; later layers win.
            var d = new Dictionary<string, WorkflowDataValue?>(_globalLayer);
            if (_currentNodeId is { Length: > 0 } executingId)
            {
                var upstream = UpstreamOrderLocked(executingId);
                // The loop runs from the farthest upstream node to the nearest, so a nearer node's
                // output overwrites a farther one's. This matches VisibleValueLocked, which
                // returns the nearest producer first.
                for (var i = upstream.Count - 1; i >= 0; i--)
                    if (_nodeOutputs.TryGetValue(upstream[i], out var nodeOutput))
                        foreach (var kv in nodeOutput) d[kv.Key] = kv.Value;
            }
            foreach (var kv in _loopLayer) d[kv.Key] = kv.Value;
            foreach (var kv in _predecessorLayer) d[kv.Key] = kv.Value;
            foreach (var kv in _bindingLayer) d[kv.Key] = kv.Value;
            foreach (var kv in _currentNodeOutput) d[kv.Key] = kv.Value;
            return d;
        }
    }

    /// <summary>Restore (overwrite current) _dataStore from snapshot — sync after a parallel child execution completes.
    /// In scoped mode, the snapshot replaces the global layer and the other layers are cleared.</summary>
    public void RestoreDataStore(Dictionary<string, WorkflowDataValue?> snapshot)
    {
        lock (_lock)
        {
            if (_useScopedMode)
            {
                // In scoped mode, restoring replaces the global baseline and drops every per-node
                // layer. The current node starts again from the restored data alone.
                _globalLayer = new(snapshot);
                _loopLayer = new();
                _predecessorLayer = new();
                _bindingLayer = new();
                _currentNodeOutput = new();
            }
            else
            {
                _dataStore = new(snapshot);
            }
        }
    }

    /// <summary>Overwrite layer 1 (global) by replacing the global layer holder at once — used for per-card baseline at iteration start and down-stream context inheritance.</summary>
    public void SeedGlobalLayer(Dictionary<string, WorkflowDataValue?> data)
    {
        lock (_lock)
        {
            _globalLayer = new(data);
            // There is no path back to false, so after one seed this context stays scoped for the
            // rest of its life.
            _useScopedMode = true;
        }
    }

    /// <summary>
    /// (REQ-WE-004) Overwrite/add global keys — entry point for node (3) connection evaluation and loop iteration completion outputs.
    /// Track additions separately for parent promotion via ExportGlobalLayerAdditions.
    /// </summary>
    public void ExtendGlobalLayer(IReadOnlyDictionary<string, WorkflowDataValue?> extra)
    {
        lock (_lock)
        {
            foreach (var kv in extra)
            {
                _globalLayer[kv.Key] = kv.Value;
                // Keys are only ever added to the tracking set. A key overwritten several times is
                // still exported once, with its latest value.
                _globalLayerAdditions.Add(kv.Key);
            }
        }
    }

    // ---- Templates & Connections ----

    /// <summary>
    /// Resolves {{placeholder}} in template.
    /// - Scoped mode: current output → binding → predecessor → loop → inherited upstream → global lookup (REQ-WE-014).
    /// - globalLayer-only mode: direct lookup against shared _dataStore.
    /// - Placeholders that differ from a known key only in spaces resolve to that key.
    /// </summary>
    public string ResolveTemplate(string template)
    {
        // Fast path: with no "{{" there is nothing to substitute. This also skips building the
        // trigger map and the data snapshot.
        if (!template.Contains("{{"))
            return template;

        // First collect substituted pairs into a dictionary, then a single pass replaces while preserving
        // non-matching residues. Placeholders without definitions are left for the engine-side lint.
        var replacements = new Dictionary<string, string>();

        // Whether the body is redacted depends on the node type last set through
        // SetExecutingNodeType. The same template can therefore resolve differently for a node
        // that may read the raw body.
        var triggerEmail = TriggerEmailForTemplate();
        // Full mail text includes subject, sender, date, body — AI compose etc. read from here.
        var fullMailText = BuildFullMailText(triggerEmail);
        // Trigger fields are exposed under the keys listed in WorkflowTriggerKeys.
        var triggerValues = new Dictionary<WorkflowTriggerField, string?>
        {
            [WorkflowTriggerField.FullMail] = fullMailText,
            // The stored subject is the list form "**Title** - snippet"; the field gives its title, as the mail list does.
            [WorkflowTriggerField.Subject] = triggerEmail.Subject is null ? null : MailRowDisplay.SplitSubject(triggerEmail.Subject).Title,
            [WorkflowTriggerField.Body] = triggerEmail.BodyHtml ?? triggerEmail.BodyPlainText,
            [WorkflowTriggerField.BodyText] = triggerEmail.BodyPlainText,
            [WorkflowTriggerField.Summary] = RedactedSummary.IsRedacted(triggerEmail.AiSummary) ? null : triggerEmail.AiSummary,
            [WorkflowTriggerField.ReceivedDate] = triggerEmail.Timestamp is { } r ? FormatDate(r) : null,
            [WorkflowTriggerField.ReceivedTime] = triggerEmail.Timestamp is { } s ? FormatTime(s) : null,
            [WorkflowTriggerField.MailId] = triggerEmail.Id,
            [WorkflowTriggerField.SenderEmail] = triggerEmail.Email,
            [WorkflowTriggerField.SenderName] = triggerEmail.Sender,
            [WorkflowTriggerField.SenderDomain] = triggerEmail.SenderDomain,
            [WorkflowTriggerField.SenderDisplay] = triggerEmail.Sender ?? triggerEmail.Email,
            [WorkflowTriggerField.RecipientEmail] = triggerEmail.AccountEmail,
            [WorkflowTriggerField.RecipientName] = triggerEmail.AccountEmail,
            [WorkflowTriggerField.Cc] = triggerEmail.ToRecipients,
            [WorkflowTriggerField.Bcc] = null,
            [WorkflowTriggerField.AllRecipients] = triggerEmail.ToRecipients,
            [WorkflowTriggerField.CleanSubject] = triggerEmail.CleanSubject,
            [WorkflowTriggerField.Today] = FormatDate(StartedAt),
            [WorkflowTriggerField.CurrentTime] = FormatTime(StartedAt),
            [WorkflowTriggerField.CurrentDateTime] = FormatDateTime(StartedAt),
            [WorkflowTriggerField.MyEmail] = triggerEmail.AccountEmail,
            [WorkflowTriggerField.MyName] = triggerEmail.AccountEmail,
            [WorkflowTriggerField.AttachmentNames] = string.Join(", ", triggerEmail.AttachmentNames),
            [WorkflowTriggerField.AttachmentCount] = triggerEmail.AttachmentCount.ToString(CultureInfo.InvariantCulture),
            [WorkflowTriggerField.HasAttachment] = triggerEmail.HasAttachment ? "true" : "false"
        };
        foreach (var (key, field) in WorkflowTriggerKeys.KeyToField)
        {
            // Trigger fields whose value is null get no entry, so their placeholder can still be
            // filled later by a store key of the same name. If nothing fills it, it stays literal.
            if (triggerValues.TryGetValue(field, out var val) && val is not null)
                replacements["{{" + key + "}}"] = val;
        }

        // In scoped mode the snapshot is the merged view of all layers, with later layers winning.
        // It is therefore the same view that Retrieve sees for the current node.
        var data = DataStoreSnapshot();

        // exec:mail_context keys are always substituted — an absent key becomes empty text instead of a literal placeholder.
        foreach (var key in ContextPlaceholders)
        {
            var placeholder = "{{" + key + "}}";
            // These keys are written unconditionally, so they override a trigger field of the same
            // name. An absent key substitutes empty text instead of leaving "{{...}}" for the lint
            // pass to flag.
            replacements[placeholder] = data.TryGetValue(key, out var val) ? val.StringValue : string.Empty;
        }

        // exec:mail_context keys are localized; directly written English mirror names for AI prompts also work — the left one only substitutes with existing values.
        foreach (var (english, korean) in EnglishContextAliases)
        {
            var placeholder = "{{" + english + "}}";
            // An English alias never replaces a placeholder already mapped by a trigger field or a
            // context key. A missing localized value still yields empty text, like the context
            // keys above.
            if (!replacements.ContainsKey(placeholder))
                replacements[placeholder] = data.TryGetValue(korean, out var val) ? val.StringValue : string.Empty;
        }

        // Store simple keys — only those not already filled in by trigger fields.
        foreach (var kv in data)
        {
            var placeholder = "{{" + kv.Key + "}}";
            // Store keys fill only names still unmapped. A trigger field such as subject therefore
            // wins over a store key with the same name.
            if (!replacements.ContainsKey(placeholder)) replacements[placeholder] = kv.Value.StringValue;
        }
        // Localized names mapped to internal store ids.
        foreach (var (localized, internalId) in WorkflowNodeOutputSchema.LocalizedKeyToInternal)
        {
            var placeholder = "{{" + localized + "}}";
            // A localized name substitutes only when its internal id holds a value. Otherwise the
            // placeholder stays literal and remains visible to the lint pass.
            if (!replacements.ContainsKey(placeholder) && data.TryGetValue(internalId, out var val))
                replacements[placeholder] = val.StringValue;
        }

        // (FEEDBACK-MERGED-2026-08-23-027) Space variants (spec v2 §13) — a placeholder that matches a known key once spaces
        // are removed takes that key's value.
        foreach (Match m in PlaceholderRegex.Matches(template))
        {
            var full = m.Value;
            // Exact matches were filled earlier and are not re-resolved here. The
            // space-insensitive comparison is only a fallback for placeholders no earlier pass
            // produced.
            if (replacements.ContainsKey(full)) continue;
            var inner = m.Groups[1].Value.Replace(" ", string.Empty);
            foreach (var kv in replacements)
            {
                // Every replacement key was built as "{{" + name + "}}", so the range strips
                // exactly the two braces on each side. For "{{ sender name }}" against
                // "{{sendername}}", both sides reduce to "sendername" and match.
                var knownInner = kv.Key[2..^2].Replace(" ", string.Empty);
                // The break must stay right after the write. Adding a key to the dictionary being
                // enumerated would make the next MoveNext throw. Leaving the loop at once also
                // means the first matching known key wins.
                if (knownInner == inner) { replacements[full] = kv.Value; break; }
            }
        }

        // (REQ-WE-078) Single scan of template → build output — a substituted value containing {{...}} is never
        // recombined with an adjacent literal into a new placeholder, as a string.Replace chain could do.
        return SinglePassReplace(template, replacements);
    }

    /// <summary>(REQ-WE-078) Single scan of template → build output (described in the body of ResolveTemplate).
    /// Unmapped {{...}} stays as is (the pre-Send lint pass (spec v2 §13.6) checks the literal form).</summary>
    private static string SinglePassReplace(string input, IReadOnlyDictionary<string, string> replacements)
    {
        // With an empty map every placeholder would be emitted unchanged anyway, so the input is
        // returned as it is.
        if (replacements.Count == 0 || !input.Contains("{{")) return input;

        var sb = new StringBuilder(input.Length);
        var i = 0;
        while (i < input.Length)
        {
            // Only when encountering {{ — search for the matching }}. If none exists, characters are emitted literally.
            if (input[i] == '{' && i + 1 < input.Length && input[i + 1] == '{')
            {
                // The nearest "}}" after the opening pair closes the placeholder. For "{{a{{b}}"
                // the inner text is "a{{b", which normally has no mapping and is emitted
                // unchanged.
                var close = input.IndexOf("}}", i + 2, StringComparison.Ordinal);
                if (close >= 0)
                {
                    // The lookup key is rebuilt from the exact text between the braces, spaces
                    // included. "{{ subject }}" is therefore looked up as "{{ subject }}" and not
                    // as "{{subject}}". Only the space-variant pass in ResolveTemplate makes such
                    // spaced forms resolvable, by adding them to the map under their literal text.
                    var placeholder = "{{" + input.Substring(i + 2, close - (i + 2)) + "}}";
                    sb.Append(replacements.TryGetValue(placeholder, out var v) ? v : placeholder);
                    // The scan resumes after the closing braces, so substituted text is never
                    // scanned again. If a stored value is "{{x}}", it is emitted as-is. It cannot
                    // join with a following literal "}}" or a preceding "{{" to form a new
                    // placeholder.
                    i = close + 2;
                    continue;
                }
            }
            // A lone "{" or a "{{" with no closing pair anywhere later is copied one character at
            // a time. Unterminated text therefore passes through unchanged.
            sb.Append(input[i]);
            i++;
        }
        return sb.ToString();
    }

    /// <summary>Single builder for full mail text (spec v2 §4.1) used for {{fullMail}} substitution.</summary>
    private static string BuildFullMailText(EmailEntitySnapshot email)
    {
        var parts = new List<string>
        {
            "Subject: " + (email.Subject ?? "(none)"),
            $"From: {email.Sender ?? string.Empty} <{email.Email ?? string.Empty}>",
            "To: " + (email.AccountEmail ?? string.Empty)
        };
        if (email.Timestamp is { } dt)
            parts.Add("Date: " + FormatDateTime(dt));
        if (email.ToRecipients is { } cc) parts.Add("Cc: " + cc);
        parts.Add("---");
        // The body is taken from the AI-facing text, so any redaction applied to the snapshot
        // passed in carries into {{fullMail}}.
        parts.Add(email.BodyTextForAi ?? "(no body)");
        return string.Join("\n", parts);
    }

    /// <summary>First node connected to output 0 of <paramref name="node"/>, or null.</summary>
    public WorkflowNode? NextNode(WorkflowNode node)
    {
        // Only output 0 is followed, and only its first connection in list order. Other
        // connections on that output are ignored here.
        var targetId = Workflow.Connections.FirstOrDefault(c => c.FromNodeId == node.Id && c.FromOutputIndex == 0)?.ToNodeId;
        return targetId is null ? null : Workflow.Nodes.FirstOrDefault(n => n.Id == targetId);
    }

    /// <summary>Every node connected to the given output of <paramref name="node"/>.</summary>
    public List<WorkflowNode> AllNextNodes(WorkflowNode node, int outputIndex = 0)
        => Workflow.Connections
            .Where(c => c.FromNodeId == node.Id && c.FromOutputIndex == outputIndex)
            .Select(c => c.ToNodeId)
            .Select(id => Workflow.Nodes.FirstOrDefault(n => n.Id == id))
            .Where(n => n is not null)
            .Cast<WorkflowNode>()
            .ToList();

    /// <summary>Number of connections into input 0 of <paramref name="node"/>.</summary>
    public int InputConnectionCount(WorkflowNode node)
        => Workflow.Connections.Count(c => c.ToNodeId == node.Id && c.ToInputIndex == 0);

    /// <summary>First node connected to the given output of <paramref name="node"/>, or null.</summary>
    public WorkflowNode? BranchTarget(WorkflowNode node, int outputIndex)
    {
        // When an output has several connections, the first in connection list order is chosen.
        var targetId = Workflow.Connections.FirstOrDefault(c => c.FromNodeId == node.Id && c.FromOutputIndex == outputIndex)?.ToNodeId;
        return targetId is null ? null : Workflow.Nodes.FirstOrDefault(n => n.Id == targetId);
    }

    /// <summary>Every node connected to any output of <paramref name="node"/>, ordered by output index.</summary>
    public List<WorkflowNode> AllBranchTargets(WorkflowNode node)
        => Workflow.Connections
            .Where(c => c.FromNodeId == node.Id)
            .OrderBy(c => c.FromOutputIndex)
            .Select(c => Workflow.Nodes.FirstOrDefault(n => n.Id == c.ToNodeId))
            .Where(n => n is not null)
            .Cast<WorkflowNode>()
            .ToList();

    // ---- Execution log ----

    public void LogNodeStart(WorkflowNode node)
    {
        var entry = new NodeExecutionEntry
        {
            NodeId = node.Id,
            NodeType = node.NodeType,
            StartedAt = DateTime.UtcNow,
            Result = NodeExecutionEntry.EntryResult.Running
        };
        lock (_lock) _executionLog.Add(entry);
    }

    public void LogNodeSuccess(string nodeId)
    {
        lock (_lock)
        {
            // The latest entry for the node is updated, so a node that ran more than once has only
            // its most recent attempt completed.
            var entry = _executionLog.LastOrDefault(e => e.NodeId == nodeId);
            if (entry is null) return;
            entry.CompletedAt = DateTime.UtcNow;
            entry.Result = NodeExecutionEntry.EntryResult.Success;
        }
    }

    /// <summary>Adds entries recorded by a child context that are not already in this log.</summary>
    public void MergeExecutionLog(IReadOnlyList<NodeExecutionEntry> entries)
    {
        if (entries.Count == 0) return;
        lock (_lock)
        {
            foreach (var entry in entries)
                if (!_executionLog.Contains(entry)) _executionLog.Add(entry);
        }
    }

    public void LogNodeFailure(string nodeId, Exception error)
    {
        lock (_lock)
        {
            var entry = _executionLog.LastOrDefault(e => e.NodeId == nodeId);
            if (entry is null) return;
            entry.CompletedAt = DateTime.UtcNow;
            entry.Result = NodeExecutionEntry.EntryResult.Failed;
            entry.ErrorMessage = error.Message;
        }
    }

    /// <summary>
    /// Spaces are allowed inside the braces, so "{{ web_content }}" also counts as using web
    /// content.
    /// </summary>
    private static readonly Regex WebPlaceholderPattern = new(
        @"\{\{\s*web_(content|document_content)\s*\}\}",
        RegexOptions.Compiled);

    public static bool HasWebContentPlaceholder(string? prompt)
        => !string.IsNullOrEmpty(prompt) && WebPlaceholderPattern.IsMatch(prompt);


    /// <summary>exec:mail_context keys — export node write + template substitution shared reference.</summary>
    private static readonly string[] ContextPlaceholders =
    [
        "전체메일보관함", "전체받은메일", "전체보낸메일", "답장메일", "포워딩메일", "공유메일", "임시저장메일",
        "스레드기록", "스레드전체", "발신자대화기록", "최근답장", "최근발송", "조직이름", "조직도메인",
        "조직대화기록", "연관연락처", "상위발신자", "카테고리비중", "기간받은메일", "기간보낸메일", "조회기간"
    ];

    /// <summary>English mirror of exec:mail_context localized keys (spec v2 §13) — store keys stay localized to avoid regressing existing flows; English variants accepted only in lint and substitution.</summary>
    private static readonly IReadOnlyDictionary<string, string> EnglishContextAliases = new Dictionary<string, string>
    {
        ["all_mail_archive"] = "전체메일보관함",
        ["received_mails"] = "전체받은메일",
        ["sent_mails"] = "전체보낸메일",
        ["replied_mails"] = "답장메일",
        ["forwarded_mails"] = "포워딩메일",
        ["shared_mails"] = "공유메일",
        ["draft_mails"] = "임시저장메일",
        ["thread_history"] = "스레드기록",
        ["thread_full"] = "스레드전체",
        ["sender_history"] = "발신자대화기록",
        ["recent_replies"] = "최근답장",
        ["recent_sent"] = "최근발송",
        ["org_name"] = "조직이름",
        ["org_domain"] = "조직도메인",
        ["org_history"] = "조직대화기록",
        ["related_contacts"] = "연관연락처",
        ["top_senders"] = "상위발신자",
        ["category_breakdown"] = "카테고리비중",
        ["period_received"] = "기간받은메일",
        ["period_sent"] = "기간보낸메일",
        ["report_period"] = "조회기간"
    };

    /// <summary>
    /// The capture takes everything up to the first "}", including spaces. The space-variant pass
    /// depends on that.
    /// </summary>
    public static readonly Regex PlaceholderRegex = new(@"\{\{([^}]+)\}\}", RegexOptions.Compiled);

    /// <summary>Post-resolution leftover pattern — no {{ }} literal containment. Shared single regex for lint, Sanitize.</summary>
    public static readonly Regex LeftoverPlaceholderRegex = new(@"\{\{[^{}]*\}\}", RegexOptions.Compiled);

    // ---- Formatting ----

    /// <summary><c>yyyy-MM-dd</c> — consumed by calendar query parameters and response matching, so it stays language-agnostic (REQ-WE-RULE-071).</summary>
    private static string FormatDate(DateTime date) => date.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    private static string FormatTime(DateTime date) => date.ToLocalTime().ToString("HH:mm:ss", CultureInfo.InvariantCulture);
    private static string FormatDateTime(DateTime date) => date.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

    public enum ExecutionStatus { Running, Completed, Failed, Suspended }
}
