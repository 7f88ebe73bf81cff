/*
 * An undoable editor step that can be applied backward or forward against the editor view model.
 */
namespace Lanrera.Windows.Views.Workflow.ViewModels;

public interface IWorkflowUndoAction
{
    string Description { get; }

    void Undo(WorkflowEditorViewModel vm);

    void Redo(WorkflowEditorViewModel vm);
}
