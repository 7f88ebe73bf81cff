/*
 * Wraps a WorkflowEditorView bound to the given editor view model. It raises WorkflowUpdated
 * whenever the model reports IsDirty changing to false. It listens only while the control is
 * attached to the visual tree.
 */
using System;
using System.ComponentModel;
using Avalonia.Controls;
using Lanrera.Windows.Views.Workflow.ViewModels;

namespace Lanrera.Avalonia.Views.Workflow.Views;

/// <summary>
/// Pure-Avalonia shell around the existing workflow editor VM and view.
/// </summary>
public sealed class WorkflowEditorEmbeddedView : UserControl
{
    private readonly WorkflowEditorViewModel _editor;

    public event Action? WorkflowUpdated;

    public WorkflowEditorEmbeddedView(WorkflowEditorViewModel editor)
    {
        _editor = editor;

        Content = new WorkflowEditorView
        {
            DataContext = editor
        };
    }

    protected override void OnAttachedToVisualTree(global::Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        // Removing the handler before adding it keeps exactly one subscription, even if attach
        // runs twice without a detach between.
        _editor.PropertyChanged -= OnEditorPropertyChanged;
        _editor.PropertyChanged += OnEditorPropertyChanged;
    }

    protected override void OnDetachedFromVisualTree(global::Avalonia.VisualTreeAttachmentEventArgs e)
    {
        _editor.PropertyChanged -= OnEditorPropertyChanged;
        base.OnDetachedFromVisualTree(e);
    }

    private void OnEditorPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only an IsDirty notification whose new value is false fires the event; changes to true
        // and all other properties are ignored.
        if (e.PropertyName == nameof(WorkflowEditorViewModel.IsDirty) && !_editor.IsDirty)
            WorkflowUpdated?.Invoke();
    }
}
