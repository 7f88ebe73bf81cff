/*
 * Fills the panel's resource dictionary with brushes and value converters under string keys, and
 * registers a template that builds views for ToolCallCard items.
 */
using System.Collections.ObjectModel;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Media;
using Lanrera.Avalonia.Views.Insights.Charts;
using Lanrera.Windows.Views.Workflow.ViewModels;

namespace Lanrera.Avalonia.Views.Workflow.ChatUI;

public partial class WorkflowChatPanel : UserControl
{
    private sealed class ChatRowList : ObservableCollection<ChatMessageRow>
    {
        /// <summary>
        /// Writing to the inner Items list skips SetItem, so no CollectionChanged event fires and
        /// bound views keep showing the old row.
        /// </summary>
        public void SetQuietly(int index, ChatMessageRow row) => Items[index] = row;
    }

    private void AddChatResources()
    {
        Resources["AmberTextBrush"] = new SolidColorBrush { Color = Color.FromUInt32(0xFF786A0D) };
        Resources["AmberAccentBrush"] = new SolidColorBrush { Color = Color.FromUInt32(0xFFE6CC1A) };
        Resources["ResourceKeyBrushConverter"] = new ResourceKeyBrushConverter();
        Resources["ChatBodyTextConverter"] = new ChatBodyTextConverter();
        Resources["ChatBodyVisibleConverter"] = new ChatBodyVisibleConverter();
        Resources["KeepAllConverter"] = new KeepAllConverter();
        Resources["CountNotZeroConverter"] = new CountNotZeroConverter();
        Resources["LocFormatConverter"] = new LocFormatConverter();
        Resources["StringEqualsConverter"] = new StringEqualsConverter();

        // Templates match by type, so each ToolCallCard shown as content in this panel gets its
        // view from BuildToolCallCardView; the name-scope argument is ignored.
        DataTemplates.Add(new FuncDataTemplate<ToolCallCard>((card, _) => BuildToolCallCardView(card)));
    }
}
