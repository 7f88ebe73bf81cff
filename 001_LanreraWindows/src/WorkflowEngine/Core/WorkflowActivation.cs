/*
 * Turns a workflow on or off, saves it through a caller-supplied delegate, and rolls the in-memory
 * state back when saving fails. The async and sync entry points share one flow. Begin snapshots
 * the flag and the preserved JSON, validates only when switching on, then applies the change. The
 * save runs next, and Finish decides the outcome and restores the snapshot on failure. The log
 * helpers turn validation issues into a short, bounded text.
 */
using Serilog;

namespace Lanrera.Windows.WorkflowEngine.Core;

public static class WorkflowActivation
{
  public static async Task<WorkflowActivationResult> SetEnabledAsync(
    WorkflowDefinition workflow,
    bool enabled,
    Func<WorkflowDefinition, CancellationToken, Task<bool>> save,
    string origin,
    CancellationToken ct = default)
  {
    (bool, string) prev;
    // A non-null result (Blocked or Unchanged) ends the call before the save delegate runs.
    var blocked = Begin(workflow, enabled, origin, out prev);
    if (blocked is not null) return blocked;
    bool ok;
    try { ok = await save(workflow, ct).ConfigureAwait(false); }
    catch (OperationCanceledException) { (workflow.IsEnabled, workflow.UnknownWireFieldsJson) = prev; throw; }
    catch (Exception ex) { Log.Warning(ex, "[WorkflowActivation] 저장 예외 origin={Origin} wf={Id}", origin, workflow.Id); ok = false; }
    return Finish(workflow, enabled, origin, prev, ok);
  }

  /// <summary>
  /// Synchronous twin of SetEnabledAsync with the same Begin, save, Finish sequence.
  /// </summary>
  public static WorkflowActivationResult SetEnabled(
    WorkflowDefinition workflow,
    bool enabled,
    Func<WorkflowDefinition, bool> save,
    string origin)
  {
    (bool, string) prev;
    var blocked = Begin(workflow, enabled, origin, out prev);
    if (blocked is not null) return blocked;
    bool ok;
    try { ok = save(workflow); }
    catch (OperationCanceledException) { (workflow.IsEnabled, workflow.UnknownWireFieldsJson) = prev; throw; }
    catch (Exception ex) { Log.Warning(ex, "[WorkflowActivation] 저장 예외 origin={Origin} wf={Id}", origin, workflow.Id); ok = false; }
    return Finish(workflow, enabled, origin, prev, ok);
  }

  private static WorkflowActivationResult? Begin(
    WorkflowDefinition workflow, bool enabled, string origin, out (bool, string) prev)
  {
    // Both fields are captured because WorkflowAgentFields.SetEnabled may rewrite the activation
    // history inside UnknownWireFieldsJson as well as the flag.
    prev = (workflow.IsEnabled, workflow.UnknownWireFieldsJson);
    // Validation runs only on an off-to-on switch. Turning off, or enabling an already enabled
    // workflow, is never blocked.
    if (enabled && !workflow.IsEnabled)
    {
      var errors = WorkflowValidator.Errors(workflow);
      if (errors.Count > 0)
      {
        Log.Warning("[WorkflowActivation] 켜기 차단 origin={Origin} wf={Id} — 검증 실패 {Count}건: {Codes}",
          origin, workflow.Id, errors.Count, IssueCodesForLog(workflow, errors));
        return new WorkflowActivationResult(WorkflowActivationOutcome.Blocked, errors);
      }
    }
    // Mutates the workflow in place. It returns true only when the activation history was written.
    bool prevHistory = WorkflowAgentFields.SetEnabled(workflow, enabled);
    // A history seed written while the workflow was already enabled still counts as a change, so
    // it gets saved.
    if (workflow.IsEnabled == prev.Item1 && !prevHistory)
      return new WorkflowActivationResult(WorkflowActivationOutcome.Unchanged, Array.Empty<ValidationIssue>());
    return null;
  }

  private static WorkflowActivationResult Finish(
    WorkflowDefinition workflow, bool enabled, string origin, (bool, string) prev, bool saved)
  {
    if (!saved)
    {
      (workflow.IsEnabled, workflow.UnknownWireFieldsJson) = prev;
      Log.Warning("[WorkflowActivation] 저장 실패 — 켜짐 · 이력 되돌림 origin={Origin} wf={Id} 요청={Enabled} 되돌린 값={Prev}",
        origin, workflow.Id, enabled, prev.Item1);
      return new WorkflowActivationResult(WorkflowActivationOutcome.SaveFailed, Array.Empty<ValidationIssue>());
    }
    return new WorkflowActivationResult(WorkflowActivationOutcome.Changed, Array.Empty<ValidationIssue>());
  }

  /// <summary>
  /// Example: with 12 issues, the first 10 are joined with " / " as "[kind#short] key:field",
  /// followed by a suffix counting the 2 left out. Any exception yields "?" so logging never
  /// throws.
  /// </summary>
  public static string IssueCodesForLog(WorkflowDefinition workflow, IReadOnlyList<ValidationIssue> issues)
  {
    try
    {
      var s = string.Join(" / ",
        issues.Take(10).Select(i =>
          "[" + NodeKindIdForLog(workflow, i.NodeId) + "] " + IssueKeyForLog(i)));
      return issues.Count > 10 ? $"{s} … {issues.Count - 10}개 더" : s;
    }
    catch (Exception ex) { Log.Debug("[WorkflowActivation] 검증 코드 못 만듦 ({Kind})", ex.GetType().Name); return "?"; }
  }

  private static string NodeKindIdForLog(WorkflowDefinition workflow, string? nodeId)
  {
    if (string.IsNullOrEmpty(nodeId)) return "-";
    // An issue whose node is not in the workflow logs "?" as its kind but still shows the
    // shortened id.
    var n = workflow.Nodes.FirstOrDefault(n => n.Id == nodeId);
    return (n?.NodeType.RawValue() ?? "?") + "#" + WorkflowRunTrace.RunShort(nodeId);
  }

  internal static string IssueKeyForLog(ValidationIssue i)
  {
    // A missing message key logs as "-". The field is appended after ":" only when present.
    var key = string.IsNullOrEmpty(i.MessageKey) ? "-" : i.MessageKey!;
    return string.IsNullOrEmpty(i.Field) ? key : key + ":" + i.Field;
  }
}
