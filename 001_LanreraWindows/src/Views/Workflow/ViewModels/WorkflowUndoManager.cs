namespace Lanrera.Windows.Views.Workflow.ViewModels;

/// <summary>
/// The editor's undo history: a new edit clears the redo side; Undo moves the newest edit over to
/// Redo and back.
/// </summary>
public sealed class WorkflowUndoManager
{
    private readonly Stack<IWorkflowUndoAction> _undo = new();
    private readonly Stack<IWorkflowUndoAction> _redo = new();

    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;

    public void Push(IWorkflowUndoAction action)
    {
        _undo.Push(action);
        _redo.Clear();
    }

    public void Undo(WorkflowEditorViewModel vm)
    {
        if (!_undo.TryPop(out var action)) return;
        action.Undo(vm);
        _redo.Push(action);
    }

    public void Redo(WorkflowEditorViewModel vm)
    {
        if (!_redo.TryPop(out var action)) return;
        action.Redo(vm);
        _undo.Push(action);
    }
}
