/*
 * Supplies the option lists, labels and flags that the node settings panels show for mail range,
 * calendar conflicts, recipient suggestions, filter modes, watermarks, calendar providers,
 * attachment handling and file actions. Each picker reads the current value from ctx.Node.Config
 * and hands it to Project along with a label function and an apply action that writes the chosen
 * value back through ctx.Commit. Pickers whose value is read by another helper here, such as
 * IsFolderRuleByContent or IsFilenameModeAiSuggest, also call ctx.Rebuild after the commit so the
 * panel is rebuilt from the new value. Many config fields are nullable, so readers substitute a
 * default and an unset config still has a current value to mark.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lanrera.Windows.Views.Workflow.Model;
using Lanrera.Windows.WorkflowEngine.Config;
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.Views.Workflow.SettingsPanels;

/// <summary>Pickers and assist strips for node settings.</summary>
public static partial class NodeSettingsAssist
{
    internal static IReadOnlyList<NodeOption> MailQueryRangeModes(NodeEditContext ctx) =>
        Project(ctx.Node.Config.MailQueryRangeMode.GetValueOrDefault(), v => WorkflowConfigEnumUI.DisplayName(v),
            v =>
            {
                ctx.Commit(cfg => cfg.MailQueryRangeMode = v);
                // Rebuild is optional and runs only after Commit, so the rebuilt panel reads the
                // new range mode rather than the old one.
                ctx.Rebuild?.Invoke();
            });

    /// <summary>
    /// The picker hides KeepNew, and Normalize maps a stored KeepNew to KeepBoth, so the current
    /// value always matches one of the visible options.
    /// </summary>
    internal static IReadOnlyList<NodeOption> CalendarConflictPolicies(NodeEditContext ctx) =>
        Project(Normalize(ctx.Node.Config.CalendarConflictPolicy), v => WorkflowConfigEnumUI.DisplayName(v),
            v =>
            {
                ctx.Commit(cfg => cfg.CalendarConflictPolicy = v);
                ctx.Rebuild?.Invoke();
            }, v => WorkflowConfigEnumUI.IconName(v),
            visible: v => v != CalendarConflictPolicy.KeepNew);

    internal static string CalendarConflictDescription(NodeEditContext ctx) =>
        WorkflowConfigEnumUI.Description(Normalize(ctx.Node.Config.CalendarConflictPolicy));

    /// <summary>
    /// A null policy becomes the enum's default through GetValueOrDefault, and KeepNew is shown as
    /// KeepBoth. For example, a config holding KeepNew marks KeepBoth as selected and shows
    /// KeepBoth's description.
    /// </summary>
    private static CalendarConflictPolicy Normalize(CalendarConflictPolicy? v) =>
        v.GetValueOrDefault() == CalendarConflictPolicy.KeepNew ? CalendarConflictPolicy.KeepBoth : v.GetValueOrDefault();

    /// <summary>
    /// These options do not call Rebuild. A description function is passed so each mode can carry
    /// its own explanation.
    /// </summary>
    internal static IReadOnlyList<NodeOption> RecipientModes(NodeEditContext ctx) =>
        Project(ctx.Node.Config.RecipientSuggestionMode.GetValueOrDefault(),
            v => WorkflowConfigEnumUI.DisplayName(v),
            v => ctx.Commit(cfg => cfg.RecipientSuggestionMode = v),
            v => WorkflowConfigEnumUI.IconName(v), v => WorkflowConfigEnumUI.Description(v));

    internal static string RecipientModeDescription(NodeEditContext ctx) =>
        WorkflowConfigEnumUI.Description(ctx.Node.Config.RecipientSuggestionMode.GetValueOrDefault());

    /// <summary>
    /// Reduces FilterMode and FilterRepeatKind to one of three keys. Any mode other than If counts
    /// as repeating, and only an explicit Count gives "repeatCount". For example, FilterMode For
    /// with a null FilterRepeatKind gives "repeatCondition".
    /// </summary>
    private static string FilterModeKey(NodeEditContext ctx)
    {
        var cfg = ctx.Node.Config;
        if (cfg.FilterMode.GetValueOrDefault() == WorkflowEngine.Config.FilterMode.If) return "if";
        return cfg.FilterRepeatKind.GetValueOrDefault() != FilterRepeatKind.Count ? "repeatCondition" : "repeatCount";
    }

    internal static IReadOnlyList<NodeOption> FilterModes(NodeEditContext ctx)
    {
        var cur = FilterModeKey(ctx);
        var color = WorkflowNodeTypeUI.ColorHex(ctx.Node.NodeType);
        // The option keys must match the strings returned by FilterModeKey, because FilterSubtitle
        // and FilterIsRepeatCount compare against the same literals.
        return new[]
        {
            new NodeOption("if", "IF", "arrow.triangle.branch", string.Empty, color, IsSelected: cur == "if",
                Apply: () => ctx.Commit(cfg =>
                {
                    cfg.FilterMode = WorkflowEngine.Config.FilterMode.If;
                    // The repeat kind is cleared so that a later switch back to a repeat mode sets
                    // it fresh.
                    cfg.FilterRepeatKind = null;
                })),
            new NodeOption("repeatCondition", WorkflowLocalizer.L("wf.module.filter.repeatMode"),
                "arrow.triangle.2.circlepath", string.Empty, color, IsSelected: cur == "repeatCondition", Apply: () => ctx.Commit(cfg =>
                {
                    cfg.FilterMode = WorkflowEngine.Config.FilterMode.For;
                    cfg.FilterRepeatKind = FilterRepeatKind.Condition;
                })),
            new NodeOption("repeatCount", WorkflowLocalizer.L("wf.module.filter.repeatCountMode"),
                "arrow.triangle.2.circlepath", "N", color, IsSelected: cur == "repeatCount", Apply: () => ctx.Commit(cfg =>
                {
                    cfg.FilterMode = WorkflowEngine.Config.FilterMode.For;
                    cfg.FilterRepeatKind = FilterRepeatKind.Count;
                    // ??= keeps an existing loop count and writes 1 only when none is stored,
                    // which matches the default used by FilterLoopCount.
                    cfg.FilterLoopCount ??= 1;
                }))
        };
    }

    internal static string FilterSubtitle(NodeEditContext ctx) => FilterModeKey(ctx) switch
    {
        "repeatCondition" => WorkflowLocalizer.L("wf.module.filter.subtitleRepeatCondition"),
        "repeatCount" => WorkflowLocalizer.L("wf.module.filter.subtitleRepeatCount"),
        _ => WorkflowLocalizer.L("wf.module.filter.subtitleIf")
    };

    internal static bool FilterIsRepeatCount(NodeEditContext ctx) => FilterModeKey(ctx) == "repeatCount";

    /// <summary>
    /// A label from EdgeLabelTool takes priority. Otherwise branch 0 gets the true label and every
    /// other index gets the false label.
    /// </summary>
    internal static string FilterBranchLabel(NodeEditContext ctx, int branchIndex) =>
        EdgeLabelTool.ForFilter(ctx.Node.Config, branchIndex) ?? WorkflowLocalizer.L(branchIndex == 0 ? "wf.module.filter.branchTrue" : "wf.module.filter.branchFalse");

    internal static IReadOnlyList<NodeOption> FilterLogicOperatorsShort(NodeEditContext ctx) =>
        Project(ctx.Node.Config.FilterLogicOperator.GetValueOrDefault(),
            v => v == WorkflowEngine.Config.FilterLogicOperator.Or ? "OR" : "AND",
            v => ctx.Commit(cfg => cfg.FilterLogicOperator = v));

    internal static int FilterLoopCount(NodeEditContext ctx) => ctx.Node.Config.FilterLoopCount ?? 1;

    internal static void SetFilterLoopCount(NodeEditContext ctx, int value) =>
        ctx.Commit(cfg => cfg.FilterLoopCount = Math.Max(1, Math.Min(value, 9999)));

    internal static IReadOnlyList<NodeOption> WatermarkPositions(NodeEditContext ctx) =>
        Project(ctx.Node.Config.MailEditWatermarkPosition.GetValueOrDefault(), v => WorkflowConfigEnumUI.DisplayName(v),
            v => ctx.Commit(cfg => cfg.MailEditWatermarkPosition = v));

    /// <summary>
    /// Returns true when any incoming connection starts at an ActionRecipientSuggestion node. A
    /// connection whose source id matches no node yields null and is not counted.
    /// </summary>
    internal static bool HasRecipientSuggestionInput(NodeEditContext ctx) =>
        ctx.Vm.Connections.Any(cn => cn.ToNodeId == ctx.Node.Id
            && ctx.Vm.Nodes.FirstOrDefault(n => n.Id == cn.FromNodeId)?.NodeType == WorkflowNodeType.ActionRecipientSuggestion);

    internal static IReadOnlyList<NodeOption> CalendarProviders(NodeEditContext ctx) =>
        Project(ctx.Node.Config.CalendarProvider ?? CalendarProvider.Google,
            v => WorkflowConfigEnumUI.DisplayName(v),
            v => ctx.Commit(cfg => cfg.CalendarProvider = v),
            v => WorkflowConfigEnumUI.IconName(v));

    internal static IReadOnlyList<NodeOption> AttachmentConditions(NodeEditContext ctx) =>
        Project(ctx.Node.Config.AttachmentCondition.GetValueOrDefault(),
            v => WorkflowConfigEnumUI.DisplayName(v),
            v =>
            {
                ctx.Commit(cfg => cfg.AttachmentCondition = v);
                ctx.Rebuild?.Invoke();
            }, v => WorkflowConfigEnumUI.IconName(v));

    /// <summary>
    /// An unset directory is treated as Downloads, in the same way as AttachmentCustomDir and
    /// IsAttachmentSaveDirCustom.
    /// </summary>
    internal static IReadOnlyList<NodeOption> AttachmentSaveDirs(NodeEditContext ctx) =>
        Project(ctx.Node.Config.AttachmentSaveDir ?? FileSearchDir.Downloads,
            v => WorkflowConfigEnumUI.DisplayName(v),
            v =>
            {
                ctx.Commit(cfg => cfg.AttachmentSaveDir = v);
                ctx.Rebuild?.Invoke();
            },
            v => WorkflowConfigEnumUI.IconName(v),
            visible: v => v is not (FileSearchDir.Home or FileSearchDir.Custom));

    /// <summary>
    /// This option is selected when the resolved directory is Custom. Its Apply only switches the
    /// mode and leaves AttachmentCustomPath as it is.
    /// </summary>
    internal static NodeOption AttachmentCustomDir(NodeEditContext ctx) =>
        new("custom", WorkflowLocalizer.L("wf.module.action.attachment.customLocation"),
            WorkflowConfigEnumUI.IconName(FileSearchDir.Custom), string.Empty,
            WorkflowNodeTypeUI.ColorHex(ctx.Node.NodeType),
            IsSelected: (ctx.Node.Config.AttachmentSaveDir ?? FileSearchDir.Downloads) == FileSearchDir.Custom,
            Apply: () =>
            {
                ctx.Commit(cfg => cfg.AttachmentSaveDir = FileSearchDir.Custom);
                ctx.Rebuild?.Invoke();
            });

    /// <summary>
    /// The mode and the path are written in a single commit, so a stored path always comes with the
    /// Custom mode.
    /// </summary>
    internal static void SetAttachmentCustomPath(NodeEditContext ctx, string path) =>
        ctx.Commit(cfg =>
        {
            cfg.AttachmentSaveDir = FileSearchDir.Custom;
            cfg.AttachmentCustomPath = path;
        });

    internal static bool IsAttachmentSaveDirCustom(NodeEditContext ctx) =>
        (ctx.Node.Config.AttachmentSaveDir ?? FileSearchDir.Downloads) == FileSearchDir.Custom;

    internal static IReadOnlyList<NodeOption> AttachmentFolderRules(NodeEditContext ctx) =>
        Project(ctx.Node.Config.AttachmentAutoFolder.GetValueOrDefault(),
            v => WorkflowConfigEnumUI.DisplayName(v),
            v =>
            {
                // IsFolderRuleByContent reads this value, so the panel is rebuilt after the rule
                // changes.
                ctx.Commit(cfg => cfg.AttachmentAutoFolder = v);
                ctx.Rebuild?.Invoke();
            });

    internal static bool IsFolderRuleByContent(NodeEditContext ctx) =>
        ctx.Node.Config.AttachmentAutoFolder.GetValueOrDefault() == AttachmentFolderRule.ByContent;

    /// <summary>
    /// An unset sensitivity is shown as Normal.
    /// </summary>
    internal static IReadOnlyList<NodeOption> FolderMergeSensitivities(NodeEditContext ctx) =>
        Project(ctx.Node.Config.AttachmentFolderMergeSensitivity ?? AttachmentFolderMergeSensitivity.Normal,
            v => WorkflowConfigEnumUI.DisplayName(v),
            v => ctx.Commit(cfg => cfg.AttachmentFolderMergeSensitivity = v));

    internal static IReadOnlyList<NodeOption> AttachmentFilenameModes(NodeEditContext ctx) =>
        Project(ctx.Node.Config.AttachmentFilenameMode.GetValueOrDefault(),
            v => WorkflowConfigEnumUI.DisplayName(v),
            v =>
            {
                // IsFilenameModeAiSuggest reads this value, so the panel is rebuilt after the mode
                // changes.
                ctx.Commit(cfg => cfg.AttachmentFilenameMode = v);
                ctx.Rebuild?.Invoke();
            });

    internal static bool IsFilenameModeAiSuggest(NodeEditContext ctx) =>
        ctx.Node.Config.AttachmentFilenameMode.GetValueOrDefault() == AttachmentFilenameMode.AiSuggest;

    /// <summary>
    /// Setting Copy makes FileAction non-null, which puts the node in organize mode according to
    /// IsFileOrganize. Unlike SetFileOrganizeMode, this does not clear FilePath or FileDestination.
    /// </summary>
    internal static void UseDirectFileMode(NodeEditContext ctx) =>
        ctx.Commit(cfg => cfg.FileAction = FileActionType.Copy);

    internal static IReadOnlyList<NodeOption> FileActions(NodeEditContext ctx) =>
        Project(ctx.Node.Config.FileAction.GetValueOrDefault(), v => WorkflowConfigEnumUI.DisplayName(v),
            v => ctx.Commit(cfg => cfg.FileAction = v), v => WorkflowConfigEnumUI.IconName(v));

    /// <summary>
    /// Copy and Move together count as a transfer. An unset action is compared through its enum
    /// default.
    /// </summary>
    internal static bool IsFileActionTransfer(NodeEditContext ctx)
    {
        var a = ctx.Node.Config.FileAction.GetValueOrDefault();
        return a == FileActionType.Copy || a == FileActionType.Move;
    }

    internal static bool IsFileActionListDir(NodeEditContext ctx) =>
        ctx.Node.Config.FileAction.GetValueOrDefault() == FileActionType.ListDir;

    internal static bool IsFileActionRename(NodeEditContext ctx) =>
        ctx.Node.Config.FileAction.GetValueOrDefault() == FileActionType.Rename;

    internal static bool IsFileActionCreateDir(NodeEditContext ctx) =>
        ctx.Node.Config.FileAction.GetValueOrDefault() == FileActionType.CreateDir;

    /// <summary>
    /// The selection comes from whether FileAction is set, not from any separate mode field.
    /// Neither option has an icon, badge or color.
    /// </summary>
    internal static IReadOnlyList<NodeOption> FileModes(NodeEditContext ctx)
    {
        var organize = IsFileOrganize(ctx);
        return new[]
        {
            new NodeOption("find", WorkflowLocalizer.L("wf.module.action.file.modeFind"), string.Empty, string.Empty, string.Empty, IsSelected: !organize,
                Apply: () => SetFileOrganizeMode(ctx, false)),
            new NodeOption("organize", WorkflowLocalizer.L("wf.module.action.file.modeOrganize"), string.Empty, string.Empty, string.Empty, IsSelected: organize,
                Apply: () => SetFileOrganizeMode(ctx, true))
        };
    }

    /// <summary>Organize mode holds a file action; find mode leaves it unset.</summary>
    internal static bool IsFileOrganize(NodeEditContext ctx) => ctx.Node.Config.FileAction is not null;

    internal static void SetFileOrganizeMode(NodeEditContext ctx, bool organize)
    {
        // Returning early when the mode is unchanged keeps a repeat click from clearing the stored
        // paths.
        if (organize == IsFileOrganize(ctx)) return;
        ctx.Commit(cfg =>
        {
            // Organize mode starts with Move, and find mode unsets the action. Both paths clear
            // FilePath and FileDestination so values entered in one mode do not carry over into
            // the other.
            cfg.FileAction = organize ? FileActionType.Move : null;
            cfg.FilePath = null;
            cfg.FileDestination = null;
        });
    }
}
