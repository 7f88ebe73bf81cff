/*
 * Decides whether an approved tool call can be remembered and builds the values it is matched on,
 * and turns a finished call into an approval outcome. `For` drops tools that are never remembered.
 * Mail card previews take their fields from the card, workflow tools need the workflow summary,
 * and other tools use canonicalized arguments. Any gap or failure returns null, so nothing is
 * stored. `ApprovalOutcomeTool` maps a result to Done, Unknown or Failed, and treats any sign that
 * the action may already have happened as Unknown.
 */
using System.Diagnostics.CodeAnalysis;
using Lanrera.Windows.EmailLogic;
using Lanrera.Windows.Utilities;
using Serilog;

namespace Lanrera.Windows.WorkflowEngine.Mcp;

/// <summary>승인 판정 결과 — 판정·지문·종류와 바뀐 칸.</summary>
public sealed record ApprovalCheck(
    ApprovalVerdict Verdict,
    string Fingerprint,
    ApprovalKind Kind,
    IReadOnlyList<ApprovalField> Changed)
{
    /// <summary>
    /// A check with verdict None, no fingerprint and no changed fields, keeping only the kind.
    /// </summary>
    public static ApprovalCheck Unjudged(ApprovalKind kind) => new(ApprovalVerdict.None, string.Empty, kind, Array.Empty<ApprovalField>());
}

/// <summary>승인 카드에 보일 힌트 — 바뀐 칸과 이미 실행되었는지 여부.</summary>
public sealed record ApprovalCardHint(
    IReadOnlyList<ApprovalField> Changed,
    bool AlreadyDone);

/// <summary>확정으로 건네지는 승인 표 — 지문과 종류.</summary>
public sealed record ApprovalTicket(string Fingerprint, ApprovalKind Kind);

/// <summary>도구 호출에서 승인 표를 만든다. null 이면 기억하지 않는다.</summary>
internal static class ApprovalValuesTool
{
    /// <summary>
    /// Tools in this set go through `FromWorkflow`, and `ReadsOutward` reports membership in the
    /// same set.
    /// </summary>
    private static readonly HashSet<string> WorkflowTools = new(["toggle_workflow", "finalize_workflow", "execute_workflow", "re_execute_workflow"], StringComparer.Ordinal);

    internal static bool ReadsOutward(string toolName) => WorkflowTools.Contains(toolName);

    private static readonly HashSet<string> NeverRemembered = new(["import_workflow", "import_csv_to_sheet", "send_webhook"], StringComparer.Ordinal);

    /// <summary>null = 기록하지 않는다. import_workflow·import_csv_to_sheet·send_webhook 은 기억하지 않고, 메일 카드는 카드의 표가 없으면, 워크플로는 대상 요약이 없으면, 인자는 정규화하지 못하면 빠진다.</summary>
    internal static ApprovalValues? For(string toolName, IMcpTool tool, IReadOnlyDictionary<string, object?> args, MailConfirmCard? card, WorkflowOutwardSummary? outward)
    {
        if (NeverRemembered.Contains(toolName)) return null;
        if (tool is IMcpMailCardPreview)
        {
            var fields = card?.ApprovalFieldsOrNull();
            if (fields is null) return null;
            // Only a delete from a manage card is RetryOnly; every other mail card kind is
            // ToolOnly.
            var kind = card!.Kind == MailCardKind.Manage && card.Action == MailManageAction.Delete ? ApprovalKind.RetryOnly : ApprovalKind.ToolOnly;
            return new ApprovalValues(toolName, kind, card.ApprovalScope, fields);
        }
        if (WorkflowTools.Contains(toolName)) return FromWorkflow(toolName, tool, args, outward);
        return FromArguments(toolName, tool, args);
    }

    private static ApprovalValues? FromWorkflow(string toolName, IMcpTool tool, IReadOnlyDictionary<string, object?> args, WorkflowOutwardSummary? outward)
    {
        // A workflow approval is keyed on both the workflow id and its definition fingerprint, so
        // missing either one stores nothing.
        if (outward is null || outward.Unavailable || string.IsNullOrEmpty(outward.WorkflowId) || string.IsNullOrEmpty(outward.DefinitionFingerprint)) return null;
        // Both spellings of the workflow id are removed because the id is already recorded as the
        // Target field, so it is not also part of Arguments.
        var trimmed = args.Where(kv => kv.Key is not ("workflow_id" or "workflowId")).ToDictionary(kv => kv.Key, kv => kv.Value);
        // Required parameters are ignored here, unlike `FromArguments`.
        var canonical = CanonicalArgs(toolName, tool, trimmed, requiredAware: false);
        if (canonical is null) return null;
        return new ApprovalValues(toolName, ApprovalKind.Workflow, outward.WorkflowId, new[]
        {
            new KeyValuePair<ApprovalField, string>(ApprovalField.Target, outward.WorkflowId),
            new KeyValuePair<ApprovalField, string>(ApprovalField.Definition, outward.DefinitionFingerprint),
            new KeyValuePair<ApprovalField, string>(ApprovalField.Arguments, canonical),
        });
    }

    private static ApprovalValues? FromArguments(string toolName, IMcpTool tool, IReadOnlyDictionary<string, object?> args)
    {
        var canonical = CanonicalArgs(toolName, tool, args, requiredAware: true);
        if (canonical is null) return null;
        // With no confirm target in the arguments, the target falls back to an empty string.
        var target = McpClient.ConfirmTargetForCard(args) ?? string.Empty;
        return new ApprovalValues(toolName, ApprovalKind.RetryOnly, target, new[] { new KeyValuePair<ApprovalField, string>(ApprovalField.Arguments, canonical) });
    }

    private static string? CanonicalArgs(string toolName, IMcpTool tool, IReadOnlyDictionary<string, object?> args, bool requiredAware)
    {
        try
        {
            var schemaKeys = tool.ParameterSchema.Keys.ToHashSet(StringComparer.Ordinal);
            // `DedupKey` gets the required-key set only when `requiredAware` is true; otherwise it
            // gets null.
            var required = requiredAware ? tool.ParameterSchema.Where(kv => kv.Value.Required).Select(kv => kv.Key).ToHashSet(StringComparer.Ordinal) : null;
            return HeavyToolDedupTool.DedupKey(toolName, args, schemaKeys, required);
        }
        catch (Exception ex)
        {
            // Only the exception type name is logged, not its message, and the call is then not
            // remembered.
            Log.Warning("[승인기억] 인자를 정규화하지 못함 — 기억하지 않는다 tool={Tool} kind={Kind}", toolName, ex.GetType().Name);
            return null;
        }
    }
}

/// <summary>검증된 MCP 결과를 승인 기억의 결과 상태로 옮긴다.</summary>
internal static class ApprovalOutcomeTool
{
    internal static ApprovalOutcome Of(McpToolResult result, Exception? thrown)
    {
        // Success wins even if an exception was also passed.
        if (result.Success) return ApprovalOutcome.Done;
        // 체인 깊은 곳의 오류까지 본다 — 도구 디스패치가 래핑하면 OperationUnknownException 의 검증된 판정이 가려진다.
        for (Exception? current = thrown; current is not null; current = current.InnerException)
            if (ExternalCreateGate.OfException(current) == CreateFailure.Unknown) return ApprovalOutcome.Unknown;
        // This check looks only at the outermost exception, not its inner chain.
        if (thrown is not null && MailTransportException.IsSendUnverified(thrown)) return ApprovalOutcome.Unknown;
        // 폴백 — 전달 메일의 발송 확인 실패 문구나 compose 발송 미확인 신호도 결과를 알 수 없음으로 본다.
        if (result.Error is { } error && error.Contains("Could not confirm the forward was sent (no server reply after the message was transmitted). It may already have been delivered — do not retry; check the Sent folder first.", StringComparison.Ordinal))
            return ApprovalOutcome.Unknown;
        // The flag must be a boxed boolean true; a string "true" or a missing key falls through to
        // Failed.
        if (result.Data is IReadOnlyDictionary<string, object?> data && data.TryGetValue("compose_send_unconfirmed", out var unconfirmed) && unconfirmed is true)
            return ApprovalOutcome.Unknown;
        // Failed is reached only when no Unknown signal was found in the exception chain, the
        // error text or the data flag.
        return ApprovalOutcome.Failed;
    }
}
