using System.Collections.Concurrent;
using System.Text.Json;
using Lanrera.Windows.WorkflowEngine.Config;
using Lanrera.Windows.WorkflowEngine.Core;
using Lanrera.Windows.Views.Calendar;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Views.Workflow.Model;

namespace Lanrera.Windows.Views.Workflow.SettingsPanels;

// ================================================================
// Shared building blocks for the per-node settings panels —
// option projections and the calendar account/chip records.
// ================================================================
public static partial class NodeSettingsAssist
{
    // ---------------- shared option projections ----------------

    internal static IReadOnlyList<NodeOption> RecipientSuggestionTypes(NodeEditContext ctx) =>
        Project(ctx.Node.Config.RecipientSuggestionType.GetValueOrDefault(),
                WorkflowConfigEnumUI.DisplayName,
                v => ctx.Commit(cfg => cfg.RecipientSuggestionType = v));

    /// <summary>
    /// When no criterion is stored, the enum's default value is shown as selected. Each option's
    /// action commits only this one field.
    /// </summary>
    internal static IReadOnlyList<NodeOption> RecipientPriorityCriterias(NodeEditContext ctx) =>
        Project(ctx.Node.Config.RecipientSuggestionPriorityCriteria.GetValueOrDefault(),
                WorkflowConfigEnumUI.DisplayName,
                v => ctx.Commit(cfg => cfg.RecipientSuggestionPriorityCriteria = v));

    /// <summary>
    /// When no format is stored, NameAndEmail is shown as the current pick; nothing is written
    /// until the user chooses one.
    /// </summary>
    internal static IReadOnlyList<NodeOption> RecipientOutputFormats(NodeEditContext ctx) =>
        Project(ctx.Node.Config.RecipientSuggestionOutputFormat ?? RecipientOutputFormat.NameAndEmail,
                WorkflowConfigEnumUI.DisplayName,
                v => ctx.Commit(cfg => cfg.RecipientSuggestionOutputFormat = v));

    // Which "compose a mail" method is configured.
    internal static bool IsComposeAiMode(NodeEditContext ctx) =>
        (ctx.Node.Config.ComposeMailMode ?? ComposeMailMode.Ai) == ComposeMailMode.Ai;

    // TRUE = AI-generated; FALSE = insert a finished mail.
    internal static void SetComposeAiMode(NodeEditContext ctx, bool ai)
        => ctx.Commit(cfg => cfg.ComposeMailMode = ai
            ? ComposeMailMode.Ai
            : ComposeMailMode.Manual);

    /// <summary>
    /// When ApprovalMode is unset, the selection shown falls back to the enum's default value;
    /// picking a mode commits it first, then rebuilds the panel so the new section sees the stored
    /// mode.
    /// </summary>
    internal static IReadOnlyList<NodeOption> ApprovalModes(NodeEditContext ctx) =>
        Project(ctx.Node.Config.ApprovalMode.GetValueOrDefault(),
                WorkflowConfigEnumUI.DisplayName,
                v =>
                {
                    ctx.Commit(cfg => cfg.ApprovalMode = v);
                    // Mode change swaps which field section is shown — repaint this panel.
                    ctx.Rebuild?.Invoke();
                });

    /// <summary>
    /// An unset ApprovalMode counts as the enum's default, so it is draft review only if
    /// DraftReview is that default.
    /// </summary>
    internal static bool IsDraftReviewMode(NodeEditContext ctx) =>
        ctx.Node.Config.ApprovalMode.GetValueOrDefault() == HumanApprovalMode.DraftReview;

    // ---------------- shared calendar account/calendar fields ----------------

    // Per-node watcher guard: keeps a second subscription to the same
    // account collection from stacking handlers.
    private static readonly HashSet<string> _calendarWatchers =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Only Copy and Move qualify; every other FileActionType, including any added later, returns
    /// false.
    /// </summary>
    internal static bool IsCopyOrMove(FileActionType type) =>
        type is FileActionType.Copy or FileActionType.Move;

    // One account's calendars, each as a selectable chip with its toggle action.
    internal sealed record CalendarAccountGroup(string Account, IReadOnlyList<CalendarChip> Calendars);
    /// <summary>
    /// Toggle is an action held by the chip, so a chip built before a commit keeps the IsSelected
    /// it was created with.
    /// </summary>
    internal sealed record CalendarChip(string CalendarId, string Name, string ColorHex,
                                        bool IsSelected, Action Toggle);

    // ---------------- shared mail-bot targeting + header helpers ----------------

    // Headers read back together with the outcome text and its code.
    private readonly record struct HeaderRead(List<string> Headers, string Outcome, string Code);

    /// <summary>
    /// IsConsumedByNext marks whether the following node reads this signal.
    /// </summary>
    public sealed record MailSummarySignalRow(string Name, string Icon, string Desc, bool IsConsumedByNext);
}
