/*
 * Carries out workflow mailbox edits through an optional IWorkflowMailboxCommands. When the
 * commands object is missing, the mail change is skipped. PerformAsync applies one edit action
 * and, for MarkRead, may also record a read through the tracker. The label methods tidy names
 * before use and return a label result for no labels, for missing commands, or from the commands.
 */
using System.Threading;
using System.Threading.Tasks;
using Lanrera.Windows.Insights;
using Lanrera.Windows.WorkflowEngine.Config;

namespace Lanrera.Windows.WorkflowEngine.Executors;

/// <summary>メール書込みツール。</summary>
public static class MailboxTool
{
    /// <summary>メール操作を<see cref="IWorkflowMailboxCommands"/>へ委ね、既読化時は読み取りトラッキングを記録する。</summary>
    public static async Task<string> PerformAsync(
        MailEditActionType action,
        string emailId,
        IWorkflowMailboxCommands? commands,
        string? readTrackingId = null,
        string? accountEmail = null,
        ReadTrackingRecorder? readTracking = null,
        string readTrackingSource = "workflow",
        CancellationToken ct = default)
    {
        // With no commands the edit is skipped, but the action name is still returned and MarkRead
        // tracking can still be recorded.
        if (commands != null)
        {
            await commands.ApplyAsync(emailId, action, ct).ConfigureAwait(false);
        }

        // Reads are recorded only for MarkRead and only when the tracker, tracking id and
        // account are all given; otherwise recording is skipped silently.
        if (action == MailEditActionType.MarkRead
            && readTracking != null
            && !string.IsNullOrEmpty(readTrackingId)
            && !string.IsNullOrEmpty(accountEmail))
        {
            await readTracking.RecordAsync(
                readTrackingId,
                accountEmail,
                readTrackingSource,
                ct).ConfigureAwait(false);
        }

        // The returned value is just the enum name, for example "MarkRead", whether or not the
        // edit was applied.
        return action.ToString();
    }

    /// <summary>前後空白を除き、空と同名（大文字小文字無視）の重複を除いたラベル名一覧を返す。</summary>
    public static IReadOnlyList<string> NormalizeLabelNames(IEnumerable<string>? names)
    {
        if (names == null)
        {
            return Array.Empty<string>();
        }
        // Matching ignores case and the first spelling wins. For example, [" Work ", "work", null,
        // ""] becomes ["Work"].
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<string>();
        foreach (string raw in names)
        {
            string n = raw?.Trim() ?? string.Empty;
            if (n.Length > 0 && seen.Add(n))
            {
                result.Add(n);
            }
        }
        return result;
    }

    /// <summary>ラベルを付与する。ラベルが空なら空結果、コマンド未指定なら全件スキップの結果を返す。</summary>
    public static async Task<WorkflowLabelApplyResult> AddLabelsAsync(
        IReadOnlyList<string> labels,
        string emailId,
        IWorkflowMailboxCommands? commands,
        CancellationToken ct = default)
    {
        // The empty check comes first, so an empty label list returns Empty even when no commands
        // are given.
        if (labels.Count == 0)
        {
            return WorkflowLabelApplyResult.Empty;
        }
        if (commands == null)
        {
            return WorkflowLabelApplyResult.SkippedAll(labels);
        }
        return await commands.AddLabelsAsync(emailId, labels, ct).ConfigureAwait(false);
    }
}
