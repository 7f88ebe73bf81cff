/*
 * Code-behind for a user control whose layout comes from its AXAML markup.
 */
using Avalonia.Controls;

namespace Lanrera.Avalonia.Views.Workflow;

public partial class WorkflowEditorView : UserControl
{
    public WorkflowEditorView()
    {
        // Loads the markup-defined content; without this call the control stays empty.
        InitializeComponent();
    }
}
