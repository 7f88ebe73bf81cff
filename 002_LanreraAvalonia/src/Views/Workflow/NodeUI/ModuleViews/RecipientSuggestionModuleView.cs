/*
 * Builds the editor card for a recipient-suggestion workflow node. Build hands BuildCard to
 * ModuleHost.Create as the card factory, and BuildCard receives a ModuleEditScope for the node.
 * From that scope it assembles a header with a delete action, a body of three tagged parts (input
 * mode, prompt, target options) and an output preview, each built by its own helper. Edits go back
 * through the scope: mode pills run the mode's Apply action, the prompt editor, preset chips and
 * filter checkboxes call Commit with a config mutation, and the stepper calls
 * SetRecipientMaxCount.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Lanrera.Avalonia.Controls;
using Lanrera.Avalonia.Platform;
using Lanrera.Avalonia.Views.Workflow.Components;
using Lanrera.Avalonia.Views.Workflow.SettingsPanels;
using Lanrera.Windows.Views.Workflow.NodeUI.ModuleViews;
using Lanrera.Windows.Views.Workflow.SettingsPanels;
using Lanrera.Windows.Views.Workflow.ViewModels;

using WinWorkflowLocalizer = Lanrera.Windows.Views.Workflow.SettingsPanels.WorkflowLocalizer;

namespace Lanrera.Avalonia.Views.Workflow.NodeUI.ModuleViews;

/// <summary>
/// Recipient suggestion card built on <see cref="ModuleCardChrome"/> +
/// <see cref="ModuleCardBits"/> (header tile with a delete button, a segmented
/// <em>input mode</em> control, a prompt card with optional-pill + preset
/// chips wrapping a <see cref="DataNodeInput"/> editor, a "target" row carrying
/// the <em>maximum count</em> stepper and the individual/organization filters,
/// and an output card).
/// </summary>
internal static class RecipientSuggestionModuleView
{
    /// <summary>
    /// Entry point for the node canvas; the scope and selection flag that BuildCard needs come from
    /// ModuleHost.Create.
    /// </summary>
    public static Control Build(string nodeId, WorkflowEditorViewModel vm, bool isSelected) =>
        ModuleHost.Create(nodeId, vm, isSelected, BuildCard);

    private static Control BuildCard(ModuleEditScope scope, bool isSelected)
    {
        var node = scope.Node;
        // The accent hex is computed once and threaded into every section, so the header, selected
        // segment, chips and output tags all share one colour.
        var accent = ModuleCardChrome.AccentHex(scope);
        // The delete callback captures node.Id at build time and forwards it to the view model's
        // DeleteNode.
        var header = ModuleCardChrome.HeaderStrong(
            scope.TypeSymbol, scope.TypeName, accent,
            WinWorkflowLocalizer.L("wf.module.recipient.aiSmartSubtitle"),
            () => scope.Vm.DeleteNode(node.Id));
        var body = new StackPanel { Margin = new Thickness(10), Spacing = 10 };
        // Each part is wrapped by ModuleCardBits.Part with its own key under the
        // actionRecipientSuggestion prefix; the three keys must stay distinct.
        body.Children.Add(ModuleCardBits.Part(InputModeSection(scope, accent), "actionRecipientSuggestion.mode"));
        body.Children.Add(ModuleCardBits.Part(PromptSection(scope, accent), "actionRecipientSuggestion.prompt"));
        body.Children.Add(ModuleCardBits.Part(TargetAndOptions(scope), "actionRecipientSuggestion.target"));
        var output = ModuleCardChrome.OutputContainer(accent, OutputPreview(scope, accent), new Thickness(10));
        // The size key combines the workflow id with the node id, so the same node id in different
        // workflows yields different keys.
        return ModuleCardChrome.Card(accent, isSelected, header, body, output,
            ModuleCardChrome.SizeKey(scope.Vm.Workflow.Id, node.Id));
    }

    /// <summary>
    /// Segmented input-mode selector with the selected mode's description underneath.
    /// </summary>
    private static Control InputModeSection(ModuleEditScope ctx, string accent)
    {
        var section = new StackPanel { Spacing = 4 };
        var modes = ctx.RecipientModes;
        // Columns are star, a 4-pixel gutter, then star, so two modes share the width equally:
        // mode index 0 lands in column 0 and index 1 in column 2 (i * 2), skipping the gutter.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,4,*") };
        for (var i = 0; i < modes.Count; i++)
        {
            var mode = modes[i];
            // One brush colours both the icon and the label: the accent for the selected mode, the
            // secondary label brush for the rest.
            var seg = mode.IsSelected ? NodeSettingsBuilder.HexBrush(accent) : NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush");
            var content = new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = 4,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            };
            content.Children.Add(new SymbolIcon
            {
                Symbol = mode.Icon, PointSize = 10, Weight = SymbolWeight.Semibold,
                FallbackData = ModuleCardChrome.Fallback(mode.Icon), FallbackSize = 12, Brush = seg,
                VerticalAlignment = VerticalAlignment.Center,
            });
            content.Children.Add(new TextBlock
            {
                Text = mode.Label, FontSize = 10, FontWeight = FontWeight.Medium, Foreground = seg,
                VerticalAlignment = VerticalAlignment.Center,
            });
            // A selected pill gets the accent at alpha 38; unselected pills get the label brush
            // tinted at 0.04, so only one pill stands out when only one mode is selected.
            var pill = new Border
            {
                Padding = new Thickness(0, 6), CornerRadius = new CornerRadius(6),
                Background = mode.IsSelected
                    ? NodeSettingsBuilder.HexBrush(ModuleCardChrome.WithAlpha(accent, 38))
                    : ModuleCardBits.Tint(NodeSettingsBuilder.Brush("LanreraSystemLabelBrush"), 0.04),
                Cursor = NodeSettingsBuilder.Hand, Child = content,
            };
            // The handler captures this iteration's Apply delegate, so tapping a pill runs that
            // mode's own action rather than another's.
            var pick = mode.Apply;
            pill.Tapped += (_, _) => pick();
            Grid.SetColumn(pill, i * 2);
            row.Children.Add(pill);
        }
        section.Children.Add(row);
        // Only one description is shown, the scope's RecipientModeDescription, not one per mode.
        section.Children.Add(new KoreanTextBlock
        {
            Text = ctx.RecipientModeDescription, FontSize = 9, LineHeight = 11, Opacity = 0.8,
            Foreground = NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush"), TextWrapping = TextWrapping.Wrap,
        });
        return section;
    }

    /// <summary>Prompt-based criteria with an "optional" pill and tappable preset chips.</summary>
    private static Control PromptSection(ModuleEditScope ctx, string accent)
    {
        var node = ctx.Node;
        var cfg = node.Config;
        var section = new StackPanel();

        // The pill is docked right and added before the title, so the title, as the last DockPanel
        // child, fills the remaining width.
        var optionalPill = new Border
        {
            CornerRadius = new CornerRadius(8), Padding = new Thickness(6, 2), Background = ModuleCardChrome.FillTertiary(),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = WinWorkflowLocalizer.L("wf.module.recipient.optional"), FontSize = 8,
                Foreground = NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush"), Opacity = 0.6,
            },
        };
        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
        DockPanel.SetDock(optionalPill, Dock.Right);
        header.Children.Add(optionalPill);
        header.Children.Add(new TextBlock
        {
            Text = WinWorkflowLocalizer.L("wf.module.recipient.criteriaPrompt"), FontSize = 10, FontWeight = FontWeight.SemiBold,
            Foreground = NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush"), VerticalAlignment = VerticalAlignment.Center,
        });
        section.Children.Add(header);

        // The editor starts from the stored prompt, or an empty string when it is null. Committed
        // text passes through NullIfEmpty before it is stored. Inside the Commit lambda, cfg is
        // the argument that Commit passes in, not the outer local.
        section.Children.Add(DataNodeInput.Attach(ModuleCardBits.DataNodeEditor(
            NodeSettingsBuilder.MultilineCommit(cfg.RecipientSuggestionPrompt ?? "",
                text => ctx.Commit(cfg => cfg.RecipientSuggestionPrompt = NodeSettingsBuilder.NullIfEmpty(text)), 50,
                WinWorkflowLocalizer.L("wf.module.recipient.promptPlaceholder")),
            fontSize: 12)));

        // Preset chips: one tap fills the prompt.
        var chips = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        // Each chip pairs a short localized label with a longer localized preset text. A tap
        // overwrites the whole prompt with the preset, without going through NullIfEmpty.
        PromptChip(WinWorkflowLocalizer.L("wf.module.recipient.chipExpert"), WinWorkflowLocalizer.L("wf.module.recipient.presetExpert"));
        PromptChip(WinWorkflowLocalizer.L("wf.module.recipient.chipDecisionMaker"), WinWorkflowLocalizer.L("wf.module.recipient.presetDecisionMaker"));
        PromptChip(WinWorkflowLocalizer.L("wf.module.recipient.chipPreviousOwner"), WinWorkflowLocalizer.L("wf.module.recipient.presetPreviousOwner"));
        section.Children.Add(chips);
        return section;

        // This local function hides the static PromptChip method of the same name, so the call
        // inside it must be qualified with the class name to reach the static builder.
        void PromptChip(string label, string prompt) =>
            chips.Children.Add(RecipientSuggestionModuleView.PromptChip(label, accent, () => ctx.Commit(cfg => cfg.RecipientSuggestionPrompt = prompt)));
    }

    /// <summary>Tappable accent-tinted chip.</summary>
    private static Control PromptChip(string text, string accent, System.Action onClick)
    {
        // The chip background uses the accent at alpha 26, lighter than the 38 used for a selected
        // mode segment.
        var chip = new Border
        {
            CornerRadius = new CornerRadius(10), Padding = new Thickness(10, 5), Margin = new Thickness(0, 0, 6, 4),
            Background = NodeSettingsBuilder.HexBrush(ModuleCardChrome.WithAlpha(accent, 26)),
            Cursor = NodeSettingsBuilder.Hand,
            Child = new TextBlock
            {
                Text = text, FontSize = 9, FontWeight = FontWeight.Medium,
                Foreground = NodeSettingsBuilder.HexBrush(accent),
            },
        };
        // Every tap invokes onClick again; there is no debounce or selected state on the chip.
        chip.Tapped += (_, _) => onClick();
        return chip;
    }

    /// <summary>Target row with the maximum-count stepper and individual/organization filters.</summary>
    private static Control TargetAndOptions(ModuleEditScope ctx)
    {
        var cfg = ctx.Node.Config;
        var target = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };

        var countGroup = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        countGroup.Children.Add(new TextBlock
        {
            Text = WinWorkflowLocalizer.L("wf.module.recipient.max"), FontSize = 9,
            Foreground = NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush"),
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0),
        });
        // cur is read once when the card is built. The stepper sends cur + 1 or cur - 1, so with
        // cur = 5 a plus tap requests 6. A second plus tap on the same built card requests 6
        // again. No bounds are checked here.
        var cur = ctx.RecipientMaxCount;
        countGroup.Children.Add(new TextBlock
        {
            Text = WinWorkflowLocalizer.L("wf.module.recipient.countSuffix", cur), FontSize = 10, FontWeight = FontWeight.Medium,
            Foreground = NodeSettingsBuilder.Brush("LanreraSystemLabelBrush"), VerticalAlignment = VerticalAlignment.Center,
            MinWidth = 28, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 0, 6, 0),
        });
        countGroup.Children.Add(ModuleCardBits.Stepper(() => ctx.SetRecipientMaxCount(cur + 1), () => ctx.SetRecipientMaxCount(cur - 1)));
        // The count group is docked right and added first, so filtersGroup, added last, takes the
        // remaining width on the left.
        DockPanel.SetDock(countGroup, Dock.Right);
        target.Children.Add(countGroup);

        var filtersGroup = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        filtersGroup.Children.Add(new TextBlock
        {
            Text = WinWorkflowLocalizer.L("wf.module.recipient.target"), FontSize = 9, FontWeight = FontWeight.SemiBold,
            Foreground = NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush"),
            Width = 30, VerticalAlignment = VerticalAlignment.Center,
        });
        // A null config value shows as checked, because ?? true makes both filters default to
        // included. A click commits the new value through the scope.
        filtersGroup.Children.Add(CheckItem("person.fill", WinWorkflowLocalizer.L("wf.module.recipient.individual"),
            cfg.RecipientSuggestionIncludeIndividuals ?? true,
            v => ctx.Commit(c => c.RecipientSuggestionIncludeIndividuals = v)));
        filtersGroup.Children.Add(CheckItem("building.2", WinWorkflowLocalizer.L("wf.module.recipient.organization"),
            cfg.RecipientSuggestionIncludeOrganizations ?? true,
            v => ctx.Commit(c => c.RecipientSuggestionIncludeOrganizations = v)));
        target.Children.Add(filtersGroup);
        return target;
    }

    private static Control CheckItem(string sfSymbol, string label, bool current, System.Action<bool> commit)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        content.Children.Add(new SymbolIcon
        {
            Symbol = sfSymbol, Weight = SymbolWeight.Semibold,
            FallbackData = ModuleCardChrome.Fallback(sfSymbol), FallbackSize = 12, PointSize = 10,
            Margin = new Thickness(0, 0, 3, 0), VerticalAlignment = VerticalAlignment.Center,
            Brush = NodeSettingsBuilder.Brush("LanreraSystemLabelBrush"),
        });
        content.Children.Add(new TextBlock
        {
            Text = label, FontSize = 10, VerticalAlignment = VerticalAlignment.Center,
            Foreground = NodeSettingsBuilder.Brush("LanreraSystemLabelBrush"),
        });
        // IsChecked is set in the initializer before the handler is attached, so building the card
        // does not fire a commit.
        var cb = new CheckBox
        {
            IsChecked = current, Content = content, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 0, 0), MinHeight = 0,
        };
        // IsChecked is nullable; comparing with true turns an indeterminate null into false before
        // committing.
        cb.IsCheckedChanged += (_, _) => commit(cb.IsChecked == true);
        return cb;
    }

    /// <summary>Output card previewing the recipient list shape this configuration produces.</summary>
    private static Control OutputPreview(ModuleEditScope ctx, string accent)
    {
        // The filters are read through NodeSettingsAssist from ctx.Inner rather than from the raw
        // config values used by the checkboxes.
        var includesIndividuals = NodeSettingsAssist.RecipientIncludesIndividuals(ctx.Inner);
        var includesOrganizations = NodeSettingsAssist.RecipientIncludesOrganizations(ctx.Inner);

        var card = new StackPanel();
        card.Children.Add(ModuleCardChrome.OutputHeaderRow(accent, null));

        var tags = ModuleCardChrome.TagWrap();
        // There are four outcomes. Both filters on gives separate individual and organization
        // tags. Only one on gives a single "recommended" tag for that kind; individuals use the
        // person.2.fill icon. Neither on shows the localized select-target hint, for example after
        // both checkboxes are cleared.
        if (includesIndividuals && includesOrganizations)
        {
            tags.Children.Add(ModuleCardChrome.OutputFieldTag("person.fill", WinWorkflowLocalizer.L("wf.outputTag.individual"), accent));
            tags.Children.Add(ModuleCardChrome.OutputFieldTag("building.2.fill", WinWorkflowLocalizer.L("wf.outputTag.organization"), accent));
        }
        else if (includesIndividuals)
        {
            tags.Children.Add(ModuleCardChrome.OutputFieldTag("person.2.fill", WinWorkflowLocalizer.L("wf.outputTag.recommendedIndividual"), accent));
        }
        else if (includesOrganizations)
        {
            tags.Children.Add(ModuleCardChrome.OutputFieldTag("building.2.fill", WinWorkflowLocalizer.L("wf.outputTag.recommendedOrganization"), accent));
        }
        else
        {
            tags.Children.Add(new TextBlock
            {
                Text = WinWorkflowLocalizer.L("wf.selectTarget"), FontSize = 10,
                Foreground = NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush"),
            });
        }
        card.Children.Add(tags);
        return card;
    }
}
