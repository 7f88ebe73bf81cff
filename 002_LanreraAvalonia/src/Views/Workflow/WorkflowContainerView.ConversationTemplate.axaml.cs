using System;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Markup.Xaml.Templates;
using Lanrera.Windows.Views.Workflow;

namespace Lanrera.Avalonia.Views.Workflow;

public partial class WorkflowContainerView : UserControl
{
    /// <summary>
    /// Supplies a template that applies only to conversation entries, so other item types in the
    /// same list fall through to other templates.
    /// </summary>
    private DataTemplate CreateConversationEntryTemplate()
    {
        // Each use calls BuildConversationRow again with a new NameScope, so entries
        // never share controls or element names.
        return new DataTemplate
        {
            DataType = typeof(WorkflowContainerViewModel.ConversationEntry),
            Content = new Func<IServiceProvider?, object?>(provider =>
                new TemplateResult<Control>(BuildConversationRow(), new NameScope()))
        };
    }
}
