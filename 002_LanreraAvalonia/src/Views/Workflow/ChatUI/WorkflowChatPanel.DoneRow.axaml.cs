/*
 * Builds parts of the workflow chat panel's visual tree in code. Build_18, Build_20 and Build_21
 * each return an empty StackPanel that differs only in spacing. Build_19 returns a bordered "done"
 * row whose content comes entirely from bindings to the current data context, with the border,
 * check, icon and state label all toggling an "on" class from IsDone so styles can restyle them
 * together.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Lanrera.Avalonia.Controls;
using SymbolIcon = Lanrera.Avalonia.Controls.SymbolIcon;

namespace Lanrera.Avalonia.Views.Workflow.ChatUI;

public partial class WorkflowChatPanel : UserControl
{
    private partial class XamlClosure_89
    {
        public static object Build_18(IServiceProvider provider)
        {
            var panel = new StackPanel();
            // The spacing is set at Template priority, so a local value assigned to this panel
            // later takes precedence over this 6.
            panel.SetValue(StackPanel.SpacingProperty, 6d, BindingPriority.Template);
            return panel;
        }

        public static object Build_19(IServiceProvider provider)
        {
            var doneBorder = new Border();
            doneBorder.Classes.Add("doneRow");
            // BindClass adds "on" while IsDone is true and removes it otherwise; the same binding
            // is repeated on the check, icon and label below.
            doneBorder.BindClass("on", new Binding("IsDone"), null);
            doneBorder.CornerRadius = new CornerRadius(6, 6, 6, 6);
            doneBorder.Padding = new Thickness(10, 4, 10, 4);

            var doneDock = new DockPanel();
            doneBorder.Child = doneDock;

            // Children dock left in insertion order: the check first, then the icon, and the
            // undocked stack added last fills the remaining width.
            var doneCheck = new SymbolIcon();
            doneDock.Children.Add(doneCheck);
            DockPanel.SetDock(doneCheck, Dock.Left);
            doneCheck.Classes.Add("doneMark");
            doneCheck.BindClass("on", new Binding("IsDone"), null);
            doneCheck.PointSize = 12;
            doneCheck.FallbackSize = 14;
            doneCheck.Margin = new Thickness(0, 0, 8, 0);
            doneCheck.VerticalAlignment = VerticalAlignment.Center;

            var doneIcon = new SymbolIcon();
            doneDock.Children.Add(doneIcon);
            DockPanel.SetDock(doneIcon, Dock.Left);
            doneIcon.Classes.Add("doneIcon");
            doneIcon.BindClass("on", new Binding("IsDone"), null);
            doneIcon.Bind(SymbolIcon.SymbolProperty, new Binding("DoneIconGlyph"));
            doneIcon.PointSize = 10;
            doneIcon.FallbackSize = 12;
            // A fixed width of 16 keeps the label column aligned across rows that show an icon.
            doneIcon.Width = 16;
            doneIcon.Margin = new Thickness(0, 0, 8, 0);
            doneIcon.VerticalAlignment = VerticalAlignment.Center;
            // When HasDoneIcon is false the icon is collapsed and takes no space, so the label
            // shifts left next to the check.
            doneIcon.Bind(Visual.IsVisibleProperty, new Binding("HasDoneIcon"));

            var stack = new StackPanel();
            doneDock.Children.Add(stack);
            stack.VerticalAlignment = VerticalAlignment.Center;
            stack.Spacing = 1;

            var doneTimeText = new TextBlock();
            stack.Children.Add(doneTimeText);
            doneTimeText.Classes.Add("doneLabel");
            doneTimeText.BindClass("on", new Binding("IsDone"), null);
            doneTimeText.Bind(TextBlock.TextProperty, new Binding("DoneStateText"));
            doneTimeText.FontSize = 11;

            var summaryText = new KoreanTextBlock();
            stack.Children.Add(summaryText);
            summaryText.Bind(TextBlock.TextProperty, new Binding("SummaryDone"));
            summaryText.FontSize = 9;
            summaryText.TextWrapping = TextWrapping.Wrap;
            summaryText.Opacity = 0.7;
            // The summary wraps at the row width and is shown only while HasSummaryDone is true.
            summaryText.Bind(Visual.IsVisibleProperty, new Binding("HasSummaryDone"));
            // The brush is looked up by resource key and follows changes to that resource, such as
            // a theme switch.
            summaryText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("LanreraSystemSecondaryLabelBrush"));

            return doneBorder;
        }

        public static object Build_20(IServiceProvider provider)
        {
            var panel = new StackPanel();
            // Same as Build_18, but with a spacing of 2.
            panel.SetValue(StackPanel.SpacingProperty, 2d, BindingPriority.Template);
            return panel;
        }

        public static object Build_21(IServiceProvider provider)
        {
            var panel = new StackPanel();
            // Same as Build_18, but with a spacing of 3.
            panel.SetValue(StackPanel.SpacingProperty, 3d, BindingPriority.Template);
            return panel;
        }
    }
}
