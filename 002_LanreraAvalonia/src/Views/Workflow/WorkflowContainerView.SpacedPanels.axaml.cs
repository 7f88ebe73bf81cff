/*
 * Holds two panel templates for the workflow container view, and both build the same StackPanel
 * layout with a spacing of 4.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;

namespace Lanrera.Avalonia.Views.Workflow
{
    public partial class WorkflowContainerView : UserControl
    {
        private static class SpacedPanelTemplates
        {
            /// <summary>
            /// The lambda runs on each Build call, so each host gets its own new panel instead of
            /// sharing one instance.
            /// </summary>
            public static readonly FuncTemplate<Panel?> First = new FuncTemplate<Panel?>( () => new StackPanel { Spacing = 4 } );
            public static readonly FuncTemplate<Panel?> Second = new FuncTemplate<Panel?>( () => new StackPanel { Spacing = 4 } );
        }
    }
}
