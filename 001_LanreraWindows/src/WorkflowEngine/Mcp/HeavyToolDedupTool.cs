using System.Text.Json;
using Lanrera.Windows.WorkflowEngine.Mcp;

namespace Lanrera.Windows.WorkflowEngine.Mcp;

/// <summary>
/// Dedup fingerprint for the agentic loop: the same heavy tool called again with the
/// same arguments is answered from the earlier result instead of re-running (prompt
/// §7.5 — an execute_workflow file-write that runs twice duplicates a user-visible,
/// already-approved artifact).
/// </summary>
public static class HeavyToolDedupTool
{
    /// <summary>Tools that re-run a heavy operation when called.</summary>
    public static readonly HashSet<string> HeavyToolNames = new()
    {
        "execute_workflow",
        "re_execute_workflow",
        "send_bulk_mail",
        "search_emails",
        "get_mail_overview",
        "get_email_by_id",
        "get_mail_details"
    };

    /// <summary>
    /// Write tools safe to dedupe on (name + args): same name+args = same result, so a
    /// repeat Executes at most once — it adds whole-result blocks to Prompt B every
    /// repeat (reportgen 2026-05-11: 2×, +29 306 ch). Deliberately EXCLUDES
    /// send_bulk_mail: re-sending is a user-confirmed action the user may
    /// genuinely request after a failure.
    /// </summary>
    public static readonly HashSet<string> IdempotentWriteToolNames = new()
    {
        "create_data_sheet",
        "create_document",
        "create_calendar_event",
        // Workflow lifecycle writes — each emits a state event, so a repeat is pure
        // Prompt-B bloat; toggle_workflow x4 / delete_workflow x2 per turn was measured.
        "finalize_workflow",
        "toggle_workflow",
        "delete_workflow",
        "set_schedule",
        // Append-only writes with header-collision guard — a repeat only doubles a column.
        "add_sheet_column",
        "import_csv_to_sheet",
        // Draft creation is an IMAP APPEND — a per-call network round trip (measured: 7
        // avg 1838 ms, ~13 s/turn). save_as_draft rides along on send_email/forward_email/
        // draft_reply, so the model's draft-then-save habit collapses to a cheap local copy.
        "send_email",
        "forward_email",
        "send_webhook",
        // Draft-only email tools — never send, so a repeat is pure redundancy (another
        // IMAP APPEND). Added after a 375 s 503 turn.
        "draft_email",
        "draft_reply"
    };

    /// <summary>
    /// Order-insensitive fingerprint of (tool name, args).
    /// </summary>
    /// <param name="schemaKeys">
    /// Key domain of the schema (the `properties` you send the model).
    /// When present, args are scoped to it: keys are matched exactly, then ignoring
    /// underscores and case.
    /// </param>
    /// <param name="requiredKeys">
    /// Schema `required`. When a schema is given and none of these map — a call denied for
    /// omitting its required key — the FULL args are kept: surviving it is the point of
    /// scoping, because a tool that rejects its own call produces no result to reuse.
    /// </param>
    public static string DedupKey(string toolName, IReadOnlyDictionary<string, object> args, IReadOnlyCollection<string>? schemaKeys = null, IReadOnlyCollection<string>? requiredKeys = null)
    {
        // Without a schema the raw args are fingerprinted as given, so an unknown or misspelled
        // key changes the key and defeats the dedupe.
        var scoped = schemaKeys == null ? args : ScopeToSchema(args, schemaKeys, requiredKeys);

        // OrderBy(ordinal) + a sanitize-only serialize: deterministic without JsonNode'
        // whole-tree clone per call (O(turns^2) over a heavy-helping turn).
        var ordered = scoped.OrderBy(kv => kv.Key, StringComparer.Ordinal)
                            .ToDictionary(kv => kv.Key, kv => kv.Value);
        // Keys are sorted ordinally before serializing, so {b:1,a:2} and {a:2,b:1} both give
        // "search_emails:{"a":2,"b":1}".
        return toolName + ":" + JsonSerializer.Serialize(McpJson.Sanitize(ordered), (JsonSerializerOptions?)null);
    }

    /// <summary>Exact keys first, then a match that ignores underscores and case — so a
    /// model writing the key slightly differently still matches the cached result.</summary>
    static IReadOnlyDictionary<string, object> ScopeToSchema(IReadOnlyDictionary<string, object> args, IReadOnlyCollection<string> schemaKeys, IReadOnlyCollection<string>? requiredKeys)
    {
        // Ordinal match: "Query" and "query" are different keys in this pass and only meet again
        // in the normalized pass.
        var schema = new HashSet<string>(schemaKeys, StringComparer.Ordinal);

        // When two schema keys collide once underscores are dropped, the first one wins.
        var normalized = new Dictionary<string, string>(StringComparer.Ordinal);
        // Iteration order of schemaKeys decides which key wins a collision, so a reordered schema
        // can change the fingerprint.
        foreach (var key in schemaKeys)
        {
            var norm = NormalizeKey(key);
            if (!normalized.ContainsKey(norm))
            {
                normalized[norm] = key;
            }
        }

        var scoped = new Dictionary<string, object>(StringComparer.Ordinal);
        // Exact-name pass runs first so an exact key always beats a near-spelled variant mapped to
        // the same schema key.
        foreach (var kv in args)
        {
            if (schema.Contains(kv.Key))
            {
                scoped[kv.Key] = kv.Value;
            }
        }

        foreach (var kv in args)
        {
            // A normalized alias is dropped when its schema key is already filled, e.g.
            // "Account_Id" is ignored if "accountId" was given exactly.
            if (!schema.Contains(kv.Key) && normalized.TryGetValue(NormalizeKey(kv.Key), out var schemaKey) && !scoped.ContainsKey(schemaKey))
            {
                scoped[schemaKey] = kv.Value;
            }
        }

        // Mapping any one required key is enough; the rest may still be missing.
        if (requiredKeys is { Count: > 0 })
        {
            var hasRequired = false;
            foreach (var key in requiredKeys)
            {
                if (scoped.ContainsKey(key))
                {
                    hasRequired = true;
                    break;
                }
            }

            // Nothing mapped — keep the full args so the required-key denial repeats verbatim.
            if (!hasRequired)
            {
                // Unscoped args here keep off-schema keys, so two denied calls only share a
                // fingerprint when every argument matches.
                return args;
            }
        }

        return scoped;
    }

    /// <summary>
    /// "account_id", "AccountId" and "accountid" all normalize to "accountid".
    /// </summary>
    static string NormalizeKey(string key) => key.Replace("_", string.Empty).ToLowerInvariant();

    /// <summary>Block re-running a heavy tool once it has succeeded — its result is already in history.</summary>
    public static bool ShouldBlock(int previousCount) => previousCount >= 1;

    /// <summary>
    /// Hint for the model when a heavy read repeats; it steers toward changed arguments instead of
    /// a retry.
    /// </summary>
    public static string BlockedHint(string toolName)
        => $"This tool ({toolName}) has already been run with the same arguments. Do not request the same result again — use the result you already have, or call it with different arguments (different keyword, account, time range, etc.).";

    /// <summary>
    /// Hint for a repeated successful write; it names the duplicate and points to the earlier
    /// result in history.
    /// </summary>
    public static string AlreadySucceededHint(string toolName)
        => $"[BLOCKED: duplicate_call] `{toolName}` already ran successfully in this turn with the same arguments, and its result is in the history above. Do NOT call it again — reuse that result and move on to the next required step, or answer the user in text. Calling it again would repeat a write the user has already approved.";
}
