using Avalonia.Controls;
using Avalonia.Controls.Templates;

namespace Lanrera.Avalonia.Views.Workflow
{
    public partial class WorkflowContainerView : UserControl
    {
        private static class SpacedPanelTemplates
        {
            public static readonly FuncTemplate<Panel?> First = new FuncTemplate<Panel?>( () => new StackPanel { Spacing = 4 } );
            public static readonly FuncTemplate<Panel?> Second = new FuncTemplate<Panel?>( () => new StackPanel { Spacing = 4 } );
        }

        #region enums
        private enum MainTab
        {
            Canvas = 0,
            Database = 1,
            Documents = 2
        }
        private enum SidebarTab
        {
            Conversations = 0,
            Workflows = 1
        }
        #endregion
    }
}
