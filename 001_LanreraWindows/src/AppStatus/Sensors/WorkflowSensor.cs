/*
 * Turns workflow, agent and sync outcomes into sensor events. Each method builds a
 * string-to-string tag map and makes one SensorHub call: Escalate at Error level for failures,
 * Resolve at Info for successes and lifecycle notes, and Raise for sync migration and partial-sync
 * reports. An exception never goes into the tags as it is: ReasonOf reduces it to its type name
 * plus PIIRedactor's shaped text under "reason". Caller extraTags are copied in after the method's
 * own keys. Several methods also record a TelemetryRuntime insight before the SensorHub call.
 */
namespace Lanrera.Windows.AppStatus.Sensors;

using Lanrera.Windows.AppStatus.ErrorKit;

public static class WorkflowSensor
{
    /// <summary>
    /// Builds the "reason" tag value: the exception's runtime type name, one space, then the text
    /// PIIRedactor.ShapeException returns for the same exception.
    /// </summary>
    internal static string ReasonOf(Exception error) =>
        error.GetType().Name + " " + PIIRedactor.ShapeException(error);

    /// <summary>
    /// Resolves WorkflowExecutionFailed, the same code ExecutionFailed escalates, so success is
    /// reported against that code; the workflow_execution/success insight pairs with
    /// ExecutionFailed's failure insight.
    /// </summary>
    public static void ExecutionResolved(string module, string op, Dictionary<string, string>? extraTags = null)
    {
        TelemetryRuntime.RecordInsight("workflow_execution", "success");
        var tags = new Dictionary<string, string> { ["op"] = op };
        // extraTags are written after "op", so an "op" key in extraTags replaces the op argument;
        // the same ordering holds in every method that merges extraTags.
        if (extraTags != null)
            foreach (var (k, v) in extraTags) tags[k] = v;
        SensorHub.Resolve(ErrorCode.WorkflowExecutionFailed, "Workflow", module, "ExecutionResolved",
            ErrorLevel.Info, extraTags: tags);
    }

    /// <summary>
    /// Escalates the same WorkflowDataCorrupted code as FieldCorrupted, but without extraTags; the
    /// two are told apart by the function name and by the "op" versus "field" tag.
    /// </summary>
    public static void DataCorrupted(string module, string op, Exception? error = null)
    {
        var tags = new Dictionary<string, string> { ["op"] = op };
        if (error != null) tags["reason"] = ReasonOf(error);
        SensorHub.Escalate(ErrorCode.WorkflowDataCorrupted, "Workflow", module, "DataCorrupted",
            ErrorLevel.Error, error, extraTags: tags);
    }

    public static void FieldCorrupted(string module, string field, Exception? error = null,
        Dictionary<string, string>? extraTags = null)
    {
        var tags = new Dictionary<string, string> { ["field"] = field };
        if (error != null) tags["reason"] = ReasonOf(error);
        if (extraTags != null)
            foreach (var (k, v) in extraTags) tags[k] = v;
        // Uses the ErrorContext overload with only module and function set, rather than the
        // separate area, module and function arguments most methods here pass.
        SensorHub.Escalate(ErrorCode.WorkflowDataCorrupted, new ErrorContext(module: module, function: "FieldCorrupted"),
            ErrorLevel.Error, error, tags);
    }

    public static void ExecutionFailed(string module, string op, Exception? error = null,
        Dictionary<string, string>? extraTags = null)
    {
        TelemetryRuntime.RecordInsight("workflow_execution", "failure");
        var tags = new Dictionary<string, string> { ["op"] = op };
        if (error != null) tags["reason"] = ReasonOf(error);
        if (extraTags != null)
            foreach (var (k, v) in extraTags) tags[k] = v;
        SensorHub.Escalate(ErrorCode.WorkflowExecutionFailed, "Workflow", module, "ExecutionFailed",
            ErrorLevel.Error, error, extraTags: tags);
    }

    public static void DecodeFailed(string module, string stage, Exception? error = null)
    {
        // The "stage" tag holds the caller's free text, not an ErrorStage value.
        var tags = new Dictionary<string, string> { ["stage"] = stage };
        if (error != null) tags["reason"] = ReasonOf(error);
        SensorHub.Escalate(ErrorCode.JsonDecodeFailed, new ErrorContext(module: module, function: "DecodeFailed"),
            ErrorLevel.Error, error, tags);
    }

    public static void AttachmentSaveFailed(string module, Exception? error = null)
    {
        // With no error this map stays empty. The context fixes screen as "-" and function as
        // "execute", whatever the caller is.
        var tags = new Dictionary<string, string>();
        if (error != null) tags["reason"] = ReasonOf(error);
        SensorHub.Escalate(ErrorCode.AppAttachmentSaveError, new ErrorContext(screen: "-", module: module, function: "execute"),
            ErrorLevel.Error, error, tags);
    }

    public static void McpToolFailed(string module, string op, Exception? error = null,
        Dictionary<string, string>? extraTags = null)
    {
        var tags = new Dictionary<string, string> { ["op"] = op };
        if (error != null) tags["reason"] = ReasonOf(error);
        if (extraTags != null)
            foreach (var (k, v) in extraTags) tags[k] = v;
        SensorHub.Escalate(ErrorCode.WorkflowMcpToolFailed, "Workflow", module, "McpToolFailed",
            ErrorLevel.Error, error, extraTags: tags);
    }

    public static void TriggerFailed(string module, string op, Exception? error = null,
        Dictionary<string, string>? extraTags = null)
    {
        var tags = new Dictionary<string, string> { ["op"] = op };
        if (error != null) tags["reason"] = ReasonOf(error);
        if (extraTags != null)
            foreach (var (k, v) in extraTags) tags[k] = v;
        SensorHub.Escalate(ErrorCode.WorkflowTriggerFailed, "Workflow", module, "TriggerFailed",
            ErrorLevel.Error, error, extraTags: tags);
    }

    public static void DatasheetCorrupted(string module, string op, Exception? error = null)
    {
        var tags = new Dictionary<string, string> { ["op"] = op };
        if (error != null) tags["reason"] = ReasonOf(error);
        SensorHub.Escalate(ErrorCode.WorkflowDatasheetCorrupted, "Workflow", module, "DatasheetCorrupted",
            ErrorLevel.Error, error, extraTags: tags);
    }

    public static void ComposeFailed(string module, string op, Exception? error = null)
    {
        var tags = new Dictionary<string, string> { ["op"] = op };
        if (error != null) tags["reason"] = ReasonOf(error);
        SensorHub.Escalate(ErrorCode.WorkflowComposeFailed, "Workflow", module, "ComposeFailed",
            ErrorLevel.Error, error, extraTags: tags);
    }

    /// <summary>
    /// The reason comes in as caller text and is stored without ReasonOf or redaction, and no
    /// exception is passed to Escalate.
    /// </summary>
    public static void AgentGenerationFailed(string module, string toolName, string reason)
    {
        var tags = new Dictionary<string, string>
        {
            ["tool_name"] = toolName,
            ["reason"] = reason
        };
        SensorHub.Escalate(ErrorCode.WorkflowAgentGenerationFailed, "Workflow", module, "AgentGenerationFailed",
            ErrorLevel.Error, extraTags: tags);
    }

    /// <summary>
    /// Reports under WorkflowAgentGenerationFailed, the same code as AgentGenerationFailed,
    /// separated by the function name "AgentSessionFailed". failures must not be null, because
    /// FirstOrDefault and Count are called on it directly.
    /// </summary>
    public static void AgentSessionFailed(
        string module,
        string reason,
        IReadOnlyList<MCPToolFailureRecord> failures,
        int iterations,
        int durationMs,
        string? agentTurnId)
    {
        // An empty failures list gives "-" for both first and last, an empty summary and a
        // failure_count of "0".
        var first = failures.FirstOrDefault()?.ToolName ?? "-";
        var last = failures.LastOrDefault()?.ToolName ?? "-";
        // Only the first three failures go into the summary, each reason shaped by
        // PIIRedactor.ShapeReason. For example, failures A, B, C and D give "A:r1 | B:r2 | C:r3"
        // while failure_count is "4". The joined text is then cut to 300 characters by
        // TextClip.Prefix.
        var summary = string.Join(
            " | ",
            failures
                .Take(3)
                .Select(f => f.ToolName + ":" + PIIRedactor.ShapeReason(f.Reason)));

        var tags = new Dictionary<string, string>
        {
            ["reason"] = reason,
            ["failure_count"] = failures.Count.ToString(),
            ["iterations"] = iterations.ToString(),
            ["duration_ms"] = durationMs.ToString(),
            ["first_failure_tool"] = first,
            ["last_failure_tool"] = last,
            ["failure_summary"] = Lanrera.Windows.Utilities.TextClip.Prefix(summary, 300)
        };

        // agent_turn_id is left out entirely when null rather than stored as an empty value.
        if (agentTurnId != null)
            tags["agent_turn_id"] = agentTurnId;

        SensorHub.Escalate(ErrorCode.WorkflowAgentGenerationFailed, "Workflow", module, "AgentSessionFailed",
            ErrorLevel.Error, extraTags: tags);
    }

    public static void AgentChatSession(string module, string op, Dictionary<string, string>? extraTags = null)
    {
        var tags = new Dictionary<string, string> { ["op"] = op };
        if (extraTags != null)
            foreach (var (k, v) in extraTags) tags[k] = v;

        // Reads duration_ms from extraTags, not from the merged map. A null map, a missing key or
        // non-numeric text records 0; "1250" records 1250.
        var durationMs = int.TryParse(extraTags?.GetValueOrDefault("duration_ms"), out var d) ? d : 0;
        TelemetryRuntime.RecordInsight("agent_chat_session", op, durationMs);
        // The chat-length insight is recorded only when op is exactly "session_complete" and
        // message_count parses as an int.
        if (op == "session_complete" && extraTags != null && int.TryParse(extraTags.GetValueOrDefault("message_count"), out var count))
            TelemetryRuntime.RecordInsight("agent_chat_length", "per_session", count);

        SensorHub.Resolve(ErrorCode.WorkflowAgentChatSession, "Workflow", module, "AgentChatSession",
            ErrorLevel.Info, extraTags: tags);
    }

    /// <summary>
    /// Agent chat 生命周期事件。不写消息正文。
    /// </summary>
    public static void AgentConversationLifecycle(
        string op,
        string origin,
        int? messageCount = null,
        bool hasWorkflowId = false,
        string module = "WorkflowConversationStore")
    {
        // bool.ToString gives "True" or "False", so it is lowered to "true" or "false".
        var tags = new Dictionary<string, string>
        {
            ["op"] = op,
            ["origin"] = origin,
            ["has_workflow_id"] = hasWorkflowId.ToString().ToLowerInvariant()
        };
        // message_count is added only when a value was given, so a null count and a zero count
        // differ: null leaves the key out, while 0 gives "0".
        if (messageCount is { } mc) tags["message_count"] = mc.ToString();

        TelemetryRuntime.RecordInsight("agent_conversation_lifecycle", op);
        SensorHub.Resolve(ErrorCode.WorkflowAgentConversationLifecycle, "Workflow", module,
            "AgentConversationLifecycle", ErrorLevel.Info, extraTags: tags);
    }

    // ── Sync sensors ──
    public static void SyncFailed(string op, string reason, Exception? error = null)
    {
        // Takes the reason as caller text instead of deriving it from error, and fixes the module
        // as "WorkflowSync" for every sync sensor.
        var tags = new Dictionary<string, string> { ["op"] = op, ["reason"] = reason };
        SensorHub.Escalate(ErrorCode.WorkflowSyncFailed, "Workflow", "WorkflowSync", "SyncFailed",
            ErrorLevel.Error, error, extraTags: tags);
    }

    public static void SyncMigrationDone(int count)
    {
        var tags = new Dictionary<string, string> { ["count"] = count.ToString() };
        // Uses Raise rather than Escalate or Resolve, at Info level, with the migrated count as a
        // decimal string.
        SensorHub.Raise(ErrorCode.WorkflowSyncMigrationDone, "Workflow", "WorkflowSync", "SyncMigrationDone",
            ErrorLevel.Info, extraTags: tags);
    }

    public static void SyncPartial(string op, int dropped, int total)
    {
        var tags = new Dictionary<string, string>
        {
            ["op"] = op,
            ["dropped"] = dropped.ToString(),
            ["total"] = total.ToString()
        };
        // Raised at Warn level with dropped and total stored as the decimal strings given; for
        // example, 2 of 10 dropped gives "2" and "10".
        SensorHub.Raise(ErrorCode.WorkflowSyncPartial, "Workflow", "WorkflowSync", "SyncPartial",
            ErrorLevel.Warn, extraTags: tags);
    }
}
