/*
 * Builds two node settings editors. One chooses target organisations through a free-text field and
 * a checkable list; the other chooses the account a draft is sent from. Each editor keeps a local
 * Rebuild that clears its StackPanel and recreates the rows from the node config and the view
 * model's available lists. Every edit goes through ctx.Commit.
 */
using Lanrera.Windows.Views.Workflow.SettingsPanels;
using Lanrera.Windows.Views.Workflow.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;

namespace Lanrera.Avalonia.Views.Workflow.SettingsPanels;

/// <summary>
/// Builds the per-node-type settings controls for the workflow node settings panel.
/// </summary>
public static partial class NodeSettingsPanelFactory
{
    // ========================================================================
    // Email receiver(s)
    // ========================================================================

    private static Control BuildEmailReceiver(NodeEditContext ctx, Action rebuild)
    {
        ctx.AddNodeLabel(null,"wf.targetOrgLabel", Lanrera.Windows.Views.Workflow.SettingsPanels.WorkflowLocalizer.L("wf.targetOrgOptional"));
        var orgBox = NodeSettingsBuilder.TextArea(ctx.Node.Config.TargetOrganizationId, "", Lanrera.Windows.Views.Workflow.SettingsPanels.WorkflowLocalizer.L("wf.orgNamePlaceholder"));
        // The free-text id is a separate config field from the checked list below, and the two are
        // committed independently.
        ctx.AddInput(orgBox,
            text => ctx.Commit(cfg => cfg.TargetOrganizationId = NodeSettingsBuilder.NullIfEmpty(text)));

        var listHost = new StackPanel();
        void Rebuild()
        {
            listHost.Children.Clear();
            // A missing list counts as empty, and the set collapses duplicate ids before each row
            // checks its membership.
            var selected = new HashSet<string>(ctx.Node.Config.TargetOrganizationIds ?? new List<string>());
            foreach (var org in ctx.Vm.AvailableOrganizations)
            {
                bool isSelected = selected.Contains(org.Id);
                listHost.Children.Add(OrgCheckableRow(org, isSelected, () =>
                {
                    // The toggle works on a copy, so the committed value is a new list. The editor
                    // then rebuilds from the config, so the checked state of every row follows the
                    // commit.
                    var current = ctx.Node.Config.TargetOrganizationIds?.ToList() ?? new List<string>();
                    if (current.Contains(org.Id)) current.Remove(org.Id);
                    else current.Add(org.Id);
                    ctx.Commit(cfg => cfg.TargetOrganizationIds = current);
                    Rebuild();
                }));
            }
        }
        // Initial fill; later fills come only from the toggle callback.
        Rebuild();
        ctx.AddNodeLabel(listHost,"wf.availableOrgsLabel", Lanrera.Windows.Views.Workflow.SettingsPanels.WorkflowLocalizer.L("wf.availableOrgsHint"));
        return listHost;
    }

    // ========================================================================
    // Sender account
    // ========================================================================

    private static Control BuildSenderAccount(NodeEditContext ctx, Action rebuild)
    {
        var listHost = new StackPanel();
        void Rebuild()
        {
            listHost.Children.Clear();
            var current = ctx.Node.Config.DraftAccountEmail;
            foreach (var email in ctx.Vm.AvailableEmails)
            {
                var captured = email;
                // Each account becomes a card that is marked selected when it exactly equals the
                // stored address. Choosing a card commits that address without calling the local
                // Rebuild.
                listHost.Children.Add(NodeSettingsBuilder.SelectableOptionCard(
                    "paperplane.fill", captured, "",
                    current == captured,
                    SenderAccentHex, ctx,
                    () => ctx.Commit(cfg => cfg.DraftAccountEmail = captured)));
            }
            // A stored address that is not among the available ones stays visible as a warning row
            // naming it. Null or whitespace-only addresses count as unset and add no row.
            if (!string.IsNullOrWhiteSpace(current) && !ctx.Vm.AvailableEmails.Contains(current))
            {
                listHost.Children.Add(SenderAccountLockedRow(
                    Lanrera.Windows.Views.Workflow.SettingsPanels.WorkflowLocalizer.L("wf.senderAccountMissing", current),
                    "exclamationmark.triangle.fill"));
            }
        }
        Rebuild();
        ctx.AddNodeLabel(listHost,"wf.senderAccountLabel", Lanrera.Windows.Views.Workflow.SettingsPanels.WorkflowLocalizer.L("wf.senderAccountHint"));
        return listHost;
    }
}
