/*
 * Reacts to view-model property changes by queuing a UI refresh, and supplies brushes, converters
 * and a data template for markup. Which refresh steps run depends on the name of the changed
 * property.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Media;
using Avalonia.Threading;
using W = Lanrera.Windows;
using Lanrera.Windows.Views.Workflow;

namespace Lanrera.Avalonia.Views.Workflow;

public partial class WorkflowContainerView : UserControl
{
    /// <summary>
    /// The work is posted to the UI thread and runs later, so this handler can be raised from any
    /// thread.
    /// </summary>
    private void OnStateChanged(object? sender, PropertyChangedEventArgs e) => Dispatcher.UIThread.Post(() =>
    {
        switch (e.PropertyName)
        {
            case nameof(WorkflowViewModel.SelectedWorkflow):
                ChatPanel.SetHeaderTitle(Host?.SelectedWorkflow?.Name);
                RebuildWorkflows();
                UpdateMainContent();
                UpdateTopBar();
                break;
            // Only the main content and top bar change here; the workflow list is not rebuilt.
            case "ActiveEditor":
                UpdateMainContent();
                UpdateTopBar();
                break;
            // Any other name, including a null one, rebuilds the list and top bar. A change to the
            // execution count also refreshes the home view.
            default:
                RebuildWorkflows();
                UpdateTopBar();
                if (e.PropertyName == "TotalExecutionCount")
                    RefreshHomeIfShown();
                break;
        }
    });

    // The inline workflow-name editor is the text box tagged with the wfNameEdit class.
    private static bool IsNameEdit(TextBox box) => box.Classes.Contains("wfNameEdit");

    // ---- markup resources ---------------------------------------------------

    private static IBrush ShadeFaint() => new SolidColorBrush { Color = Color.FromUInt32(0x09000000u) };

    /// <summary>
    /// Each call returns a new brush. The value is ARGB with alpha first, so 0x05 gives black at
    /// about 2% opacity.
    /// </summary>
    private static IBrush ShadeSoft() => new SolidColorBrush { Color = Color.FromUInt32(0x05000000u) };

    private static IBrush ShadeStrong() => new SolidColorBrush { Color = Color.FromUInt32(0x16000000u) };

    /// <summary>
    /// These use the same alphas as the shade brushes, but in white.
    /// </summary>
    private static IBrush GlowFaint() => new SolidColorBrush { Color = Color.FromUInt32(0x09FFFFFFu) };

    private static IBrush GlowSoft() => new SolidColorBrush { Color = Color.FromUInt32(0x05FFFFFFu) };

    private static IBrush GlowStrong() => new SolidColorBrush { Color = Color.FromUInt32(0x16FFFFFFu) };

    private static ResourceKeyBrushConverter KeyBrushConverter() => new();

    private static SymbolFallbackGeometryConverter SymbolGeometryConverter() => new();

    /// <summary>
    /// An alpha of 0x59 (89 of 255) is about 35% opacity.
    /// </summary>
    private static IBrush Scrim() => new SolidColorBrush { Color = Color.FromUInt32(0x59000000u) };

    private static DataTemplate ConversationEntryTemplate() => new()
    {
        DataType = typeof(W.Views.Workflow.WorkflowContainerViewModel.ConversationEntry),
    };
}
