/*
 * Finds the workflow view model for this editor by walking up the parent chain, starting with the
 * view itself.
 */
using System.Collections.Concurrent;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Rendering.Composition;
using Lanrera.Avalonia.Controls;
using Lanrera.Windows.Services;
using Lanrera.Windows.Views.Workflow;

namespace Lanrera.Avalonia.Views.Workflow;

public partial class WorkflowEditorView : UserControl
{
    private WorkflowViewModel? FindHostViewModel()
    {
        for (StyledElement? p = this; p is not null; p = p.Parent)
        {
            // The nearest matching ancestor wins, and a container's Host is returned instead of
            // searching further up.
            if (p is Control && p.DataContext is WorkflowViewModel vm) return vm;
            if (p is Control && p.DataContext is WorkflowContainerViewModel cvm) return cvm.Host;
        }
        return null;
    }
}
