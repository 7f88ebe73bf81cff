/*
 * Builds, in code rather than markup, the control tree for one row of the workflow list.
 * BuildWorkflowRow assembles three parts: a header, a warning line, and a details block that shows
 * only for the selected item. It calls the static factories below for repeated pieces: mode
 * badges, stat columns and symbol icons. Every piece is tied to the row item through three small
 * helpers, which bind a property to a path, toggle a style class from a boolean path, or follow a
 * named resource. Clicks, key presses and text edits go to the class's handlers, which read the
 * workflow's Id from each sender's Tag.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Lanrera.Avalonia.Controls;
using Lanrera.Avalonia.Platform;

namespace Lanrera.Avalonia.Views.Workflow
{
    public partial class WorkflowContainerView : UserControl
    {
        /// <summary>
        /// Builds the visual tree of one workflow list row in code. The returned Border gets its
        /// DataContext from the list item, and all bindings inside it resolve against that item.
        /// Every interactive element carries the row's Id in Tag so the shared handlers can
        /// tell which workflow was acted on.
        /// </summary>
        private Control BuildWorkflowRow()
        {
            var row = new Border();
            row.Classes.Add("wfRow");
            // The row's "on" class follows IsSelected, so styles that select on wfRow.on can mark
            // the selected row; the details block further down is shown by the same flag.
            BindWorkflowRowClass(row, "on", "IsSelected");

            var rowStack = new StackPanel();
            row.Child = rowStack;

            // Header: selectable row, inline name editor and hover delete button.
            var header = new Panel();
            // A Panel stacks its children in one cell, drawn in the order they are added. The row
            // button is at the back, the hidden name editor is over it, and the hover delete
            // button is on top. Where they overlap, the delete button and the editor, once
            // visible, take the pointer before the row button does.
            rowStack.Children.Add(header);

            var rowButton = new Button();
            rowButton.Classes.Add("plain");
            // Tag is the only link from a click to its workflow; the same Id binding repeats on
            // every element whose handler needs to know which row it came from.
            BindWorkflowRowValue(rowButton, Control.TagProperty, "Id");
            rowButton.Click += OnWorkflowRowClick;
            header.Children.Add(rowButton);

            // Right-clicking the row button opens this menu. Its toggle and delete items use their
            // own handlers, separate from the OnWorkflowToggle and OnWorkflowDelete handlers wired
            // to the buttons.
            var contextMenu = new ContextMenu();
            rowButton.ContextMenu = contextMenu;

            var toggleMenuItem = new MenuItem();
            // The toggle item's header text comes from the row item, while the delete item's
            // header is a fixed string.
            BindWorkflowRowValue(toggleMenuItem, MenuItem.HeaderProperty, "ToggleMenuHeader");
            BindWorkflowRowValue(toggleMenuItem, Control.TagProperty, "Id");
            toggleMenuItem.Click += OnWorkflowToggleMenu;
            contextMenu.Items.Add(toggleMenuItem);

            contextMenu.Items.Add(new Separator());

            var deleteMenuItem = new MenuItem();
            BindWorkflowRowValue(deleteMenuItem, Control.TagProperty, "Id");
            deleteMenuItem.Click += OnWorkflowDeleteMenu;
            deleteMenuItem.Header = WorkflowCopy.Delete;
            contextMenu.Items.Add(deleteMenuItem);

            // A DockPanel lays out children in the order added, and by default its last child
            // fills what is left. So the dot docks left, the count docks right, and the name,
            // added last, takes the space between and is trimmed with an ellipsis when it runs
            // out.
            var headerDock = new DockPanel { Margin = new Thickness(9, 6, 9, 6) };
            rowButton.Content = headerDock;

            var stateDot = new Border { Margin = new Thickness(0, 0, 8, 0) };
            DockPanel.SetDock(stateDot, Dock.Left);
            stateDot.Classes.Add("stateDot");
            BindWorkflowRowClass(stateDot, "on", "IsActive");
            headerDock.Children.Add(stateDot);

            var stepCount = new TextBlock
            {
                FontSize = 10,
                FontWeight = FontWeight.Medium,
                VerticalAlignment = VerticalAlignment.Center,
                Opacity = 0.5
            };
            DockPanel.SetDock(stepCount, Dock.Right);
            BindWorkflowRowValue(stepCount, TextBlock.TextProperty, "StepCountText");
            BindWorkflowRowResource(stepCount, TextBlock.FontFamilyProperty, "LanreraFontMonoFamily");
            BindWorkflowRowResource(stepCount, TextBlock.ForegroundProperty, "LanreraSystemSecondaryLabelBrush");
            // The count is hidden when HasStepCount is false, which lets the name stretch to the
            // right edge.
            BindWorkflowRowValue(stepCount, Visual.IsVisibleProperty, "HasStepCount");
            headerDock.Children.Add(stepCount);

            var name = new TextBlock
            {
                FontSize = ChatDividerHit,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            name.Classes.Add("wfName");
            BindWorkflowRowValue(name, TextBlock.TextProperty, "Name");
            BindWorkflowRowValue(name, Control.TagProperty, "Id");
            // PointerPressed bubbles from its source upward, so this handler on the TextBlock sees
            // a press on the name before the enclosing row button does.
            name.PointerPressed += OnWorkflowNamePointerPressed;
            BindWorkflowRowResource(name, TextBlock.ForegroundProperty, "LanreraSystemLabelBrush");
            headerDock.Children.Add(name);

            // The editor starts hidden and has no Text binding. It is placed in the header panel
            // rather than in headerDock, so when shown it covers the whole header, not just the
            // name's slot.
            var nameEdit = new TextBox
            {
                IsVisible = false,
                PlaceholderText = WorkflowCopy.NameField
            };
            nameEdit.Classes.Add("wfNameEdit");
            nameEdit.Classes.Add("plainFill");
            nameEdit.Classes.Add("macPlaceholder");
            BindWorkflowRowValue(nameEdit, Control.TagProperty, "Id");
            // Its KeyDown and TextChanged handlers find the workflow through the Tag bound just
            // above, like the other handlers.
            nameEdit.KeyDown += OnWorkflowNameEditKeyDown;
            nameEdit.TextChanged += OnWorkflowNameEditChanged;
            header.Children.Add(nameEdit);

            var hoverDelete = new Button
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 5, 0)
            };
            hoverDelete.Classes.Add("plain");
            hoverDelete.Classes.Add("wfHoverDelete");
            // The hover delete button and the details delete button share OnWorkflowDelete, so
            // both paths act the same for a given Id.
            BindWorkflowRowValue(hoverDelete, Control.TagProperty, "Id");
            hoverDelete.Click += OnWorkflowDelete;
            header.Children.Add(hoverDelete);

            // A transparent background, unlike a null one, makes the whole 20 by 20 area respond
            // to the pointer, not only the 9-point icon drawn inside it.
            var hoverDeleteArea = new Panel
            {
                Width = 20,
                Height = 20,
                Background = Brushes.Transparent
            };
            hoverDelete.Content = hoverDeleteArea;

            var hoverDeleteIcon = CreateWorkflowRowSymbol("xmark", 9, 9, "LanreraSystemSecondaryLabelBrush");
            hoverDeleteIcon.Weight = SymbolWeight.Medium;
            hoverDeleteIcon.HorizontalAlignment = HorizontalAlignment.Center;
            hoverDeleteIcon.Opacity = 0.4;
            hoverDeleteArea.Children.Add(hoverDeleteIcon);

            // Warning line.
            var warning = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
                Margin = new Thickness(24, 0, 9, 6)
            };
            // The warning line sits under the header for any row whose HasWarning is true,
            // selected or not. Its left margin of 24 indents it past the header's left padding of
            // 9.
            BindWorkflowRowValue(warning, Visual.IsVisibleProperty, "HasWarning");
            rowStack.Children.Add(warning);

            var warningIcon = CreateWorkflowRowSymbol("exclamationmark.triangle.fill", 9, 10, "LanreraSystemOrangeBrush");
            warningIcon.VerticalAlignment = VerticalAlignment.Top;
            warningIcon.Margin = new Thickness(0, 2, 0, 0);
            warning.Children.Add(warningIcon);

            // A MaxWidth of 190 makes long warning text wrap onto extra lines of 13 pixels each
            // rather than widen the row.
            var warningText = new KoreanTextBlock
            {
                FontSize = 10,
                FontWeight = FontWeight.Medium,
                LineHeight = 13,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 190
            };
            BindWorkflowRowValue(warningText, TextBlock.TextProperty, "WarningText");
            BindWorkflowRowResource(warningText, TextBlock.ForegroundProperty, "LanreraSystemOrangeBrush");
            warning.Children.Add(warningText);

            // Details shown for the selected row.
            var details = new StackPanel
            {
                Margin = new Thickness(9, 0, 9, 7),
                Spacing = 8
            };
            // This is bound to the same IsSelected as the row's class, so only the selected row
            // expands to show badges, stats and actions.
            BindWorkflowRowValue(details, Visual.IsVisibleProperty, "IsSelected");
            rowStack.Children.Add(details);

            // The three badges share one cell of a Panel, and each shows only while its mode flag
            // is true. All three display the same ModeLabel text, differing only in symbol and
            // tint.
            var modeBadges = new Panel { HorizontalAlignment = HorizontalAlignment.Left };
            modeBadges.Children.Add(CreateWorkflowModeBadge("IsAutoMode", "bolt.fill", "LanreraSystemGreenBrush"));
            modeBadges.Children.Add(CreateWorkflowModeBadge("IsBranchMode", "arrow.triangle.branch", "LanreraSystemTealBrush"));
            modeBadges.Children.Add(CreateWorkflowModeBadge("IsApprovalMode", "person.badge.clock", "LanreraSystemOrangeBrush"));
            details.Children.Add(modeBadges);

            // Columns 0, 2 and 4 split the width equally as star columns, while columns 1 and 3
            // are fixed gaps of ChatDividerHit pixels, so stats are placed only in even columns.
            var stats = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(1, GridUnitType.Star),
                    new ColumnDefinition(ChatDividerHit, GridUnitType.Pixel),
                    new ColumnDefinition(1, GridUnitType.Star),
                    new ColumnDefinition(ChatDividerHit, GridUnitType.Pixel),
                    new ColumnDefinition(1, GridUnitType.Star)
                }
            };
            // Passing null for the visibility path gives the run count and the failure count no
            // visibility binding of their own.
            stats.Children.Add(CreateWorkflowStat(0, null, "play.circle.fill", "LanreraSystemGreenBrush", WorkflowCopy.StatExecution, "RunCountText"));
            // Three stats share column 2, and each appears only under its mode flag. The middle
            // cell therefore shows the success rate in auto mode and the approval rate in branch
            // or approval mode; the last two differ only in tint.
            stats.Children.Add(CreateWorkflowStat(2, "IsAutoMode", "checkmark.circle.fill", "LanreraSystemBlueBrush", WorkflowCopy.StatSuccess, "SuccessRateText"));
            stats.Children.Add(CreateWorkflowStat(2, "IsBranchMode", "hand.thumbsup.fill", "LanreraSystemTealBrush", WorkflowCopy.StatApprovalRate, "ApprovalRateText"));
            stats.Children.Add(CreateWorkflowStat(2, "IsApprovalMode", "hand.thumbsup.fill", "LanreraSystemOrangeBrush", WorkflowCopy.StatApprovalRate, "ApprovalRateText"));
            stats.Children.Add(CreateWorkflowStat(4, null, "xmark.circle.fill", "LanreraSystemRedBrush", WorkflowCopy.StatFailure, "FailureCountText"));
            details.Children.Add(stats);

            var nodeSummary = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 3
            };
            nodeSummary.Children.Add(CreateWorkflowRowSymbol("circle.grid.2x2", 9, 10, "LanreraSystemSecondaryLabelBrush"));
            var nodeSummaryText = new TextBlock
            {
                FontSize = 10,
                LineHeight = 13,
                VerticalAlignment = VerticalAlignment.Center
            };
            BindWorkflowRowValue(nodeSummaryText, TextBlock.TextProperty, "NodeSummaryText");
            BindWorkflowRowResource(nodeSummaryText, TextBlock.ForegroundProperty, "LanreraSystemSecondaryLabelBrush");
            nodeSummary.Children.Add(nodeSummaryText);
            details.Children.Add(nodeSummary);

            var separator = new Border
            {
                Height = 1,
                Margin = new Thickness(0, 2, 0, 2)
            };
            BindWorkflowRowResource(separator, Border.BackgroundProperty, "LanreraWorkspaceSeparatorBrush");
            details.Children.Add(separator);

            // The delete button is docked right and added first, so the toggle button, added last,
            // fills the rest of the dock. Its Left alignment keeps it sized to its content instead
            // of stretching.
            var actions = new DockPanel();
            details.Children.Add(actions);

            var deleteButton = new Button();
            DockPanel.SetDock(deleteButton, Dock.Right);
            deleteButton.Classes.Add("plain");
            BindWorkflowRowValue(deleteButton, Control.TagProperty, "Id");
            deleteButton.Click += OnWorkflowDelete;
            actions.Children.Add(deleteButton);

            var deleteContent = new Panel();
            deleteButton.Content = deleteContent;

            // The tinted fill sits behind the label in the same Panel cell. The 0.06 opacity is
            // set on the Border alone, so it fades only the background, and the label's own
            // opacity of 0.7 stays separate.
            var deleteFill = new Border
            {
                CornerRadius = new CornerRadius(10.5),
                Opacity = 0.06
            };
            BindWorkflowRowResource(deleteFill, Border.BackgroundProperty, "LanreraDestructiveBrush");
            deleteContent.Children.Add(deleteFill);

            var deleteLabel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 3,
                Margin = new Thickness(8, 4, 8, 4),
                Opacity = 0.7
            };
            deleteLabel.Children.Add(CreateWorkflowRowSymbol("trash", 9, 10, "LanreraDestructiveBrush"));
            var deleteText = new TextBlock
            {
                Text = WorkflowCopy.Delete,
                FontSize = 10,
                FontWeight = FontWeight.Medium,
                LineHeight = 13,
                VerticalAlignment = VerticalAlignment.Center
            };
            BindWorkflowRowResource(deleteText, TextBlock.ForegroundProperty, "LanreraDestructiveBrush");
            deleteLabel.Children.Add(deleteText);
            deleteContent.Children.Add(deleteLabel);

            var toggleButton = new Button { HorizontalAlignment = HorizontalAlignment.Left };
            toggleButton.Classes.Add("plain");
            BindWorkflowRowValue(toggleButton, Control.TagProperty, "Id");
            toggleButton.Click += OnWorkflowToggle;
            actions.Children.Add(toggleButton);

            var toggleContent = new Panel();
            toggleButton.Content = toggleContent;

            // The fill, the dot and the label text all toggle the "on" class from IsActive, so
            // styles can recolor the whole control when the workflow is switched on or off. The
            // label wording itself comes from ToggleLabel.
            var toggleFill = new Border { CornerRadius = new CornerRadius(10.5) };
            toggleFill.Classes.Add("wfToggleFill");
            BindWorkflowRowClass(toggleFill, "on", "IsActive");
            toggleContent.Children.Add(toggleFill);

            var toggleLabel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
                Margin = new Thickness(8, 4, 8, 4)
            };
            toggleContent.Children.Add(toggleLabel);

            var toggleDot = new Border();
            toggleDot.Classes.Add("stateDot");
            BindWorkflowRowClass(toggleDot, "on", "IsActive");
            toggleLabel.Children.Add(toggleDot);

            var toggleText = new TextBlock
            {
                FontSize = 10,
                FontWeight = FontWeight.Medium,
                LineHeight = 13,
                VerticalAlignment = VerticalAlignment.Center
            };
            BindWorkflowRowValue(toggleText, TextBlock.TextProperty, "ToggleLabel");
            toggleText.Classes.Add("wfToggleText");
            BindWorkflowRowClass(toggleText, "on", "IsActive");
            toggleLabel.Children.Add(toggleText);

            return row;
        }

        /// <summary>
        /// Builds one mode badge: a rounded fill, tinted by brushKey at 10 percent opacity, behind
        /// a symbol and the item's ModeLabel. The whole badge shows only while the boolean at
        /// visiblePath is true. The same brushKey colors the fill, icon and text, so one key sets
        /// the badge's hue.
        /// </summary>
        private static Panel CreateWorkflowModeBadge(string visiblePath, string symbol, string brushKey)
        {
            var badge = new Panel();
            BindWorkflowRowValue(badge, Visual.IsVisibleProperty, visiblePath);

            var fill = new Border
            {
                CornerRadius = new CornerRadius(9.5),
                Opacity = 0.1
            };
            BindWorkflowRowResource(fill, Border.BackgroundProperty, brushKey);
            badge.Children.Add(fill);

            var content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 5,
                Margin = new Thickness(8, 3, 8, 3)
            };
            content.Children.Add(CreateWorkflowRowSymbol(symbol, 9, 10, brushKey));

            var label = new TextBlock
            {
                FontSize = 10,
                FontWeight = FontWeight.Medium,
                LineHeight = 13,
                VerticalAlignment = VerticalAlignment.Center
            };
            BindWorkflowRowValue(label, TextBlock.TextProperty, "ModeLabel");
            BindWorkflowRowResource(label, TextBlock.ForegroundProperty, brushKey);
            content.Children.Add(label);

            badge.Children.Add(content);
            return badge;
        }

        /// <summary>
        /// Builds one stat column: a small symbol and a fixed caption above a bold value bound to
        /// valuePath. Grid.SetColumn places it in the given column of the stats grid. A null
        /// visiblePath skips the visibility binding; otherwise the stat shows only while that path
        /// is true.
        /// </summary>
        private static StackPanel CreateWorkflowStat(int column, string? visiblePath, string symbol, string brushKey, string caption, string valuePath)
        {
            var stat = new StackPanel { Spacing = 2 };
            Grid.SetColumn(stat, column);
            if (visiblePath != null)
                BindWorkflowRowValue(stat, Visual.IsVisibleProperty, visiblePath);

            var captionRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 2
            };
            captionRow.Children.Add(CreateWorkflowRowSymbol(symbol, 8, 9, brushKey));

            var captionText = new TextBlock
            {
                Text = caption,
                FontSize = 9,
                LineHeight = 11
            };
            BindWorkflowRowResource(captionText, TextBlock.ForegroundProperty, "LanreraSystemSecondaryLabelBrush");
            captionRow.Children.Add(captionText);
            stat.Children.Add(captionRow);

            var value = new TextBlock
            {
                FontSize = 13,
                FontWeight = FontWeight.Bold,
                LineHeight = 16
            };
            BindWorkflowRowValue(value, TextBlock.TextProperty, valuePath);
            BindWorkflowRowResource(value, TextBlock.ForegroundProperty, "LanreraSystemLabelBrush");
            stat.Children.Add(value);

            return stat;
        }

        /// <summary>
        /// Creates a vertically centered SymbolIcon with the given point and fallback sizes. Its
        /// brush is bound to a resource, so the icon's color follows that resource rather than a
        /// fixed brush.
        /// </summary>
        private static SymbolIcon CreateWorkflowRowSymbol(string symbol, double pointSize, double fallbackSize, string brushKey)
        {
            var icon = new SymbolIcon
            {
                Symbol = symbol,
                PointSize = pointSize,
                FallbackSize = fallbackSize,
                VerticalAlignment = VerticalAlignment.Center
            };
            BindWorkflowRowResource(icon, SymbolIcon.BrushProperty, brushKey);
            return icon;
        }

        /// <summary>
        /// A Binding with only a path and no source resolves against the target's DataContext,
        /// which every control in the row inherits from the list item. With no mode given, the
        /// property's default binding mode applies.
        /// </summary>
        private static void BindWorkflowRowValue(Control target, AvaloniaProperty property, string path)
        {
            target.Bind(property, new Binding(path));
        }

        /// <summary>
        /// BindClass adds className to the control's classes while the bound value is true and
        /// removes it when false, letting styles select on it; the null argument passes no anchor.
        /// </summary>
        private static void BindWorkflowRowClass(Control target, string className, string path)
        {
            target.BindClass(className, new Binding(path), null);
        }

        /// <summary>
        /// GetResourceObservable looks the key up from the control's place in the tree and pushes a
        /// new value when the resource changes or the control moves. Brushes and fonts therefore
        /// follow resource updates, such as a theme switch, without rebuilding the row.
        /// </summary>
        private static void BindWorkflowRowResource(Control target, AvaloniaProperty property, string key)
        {
            target.Bind(property, target.GetResourceObservable(key));
        }
    }
}
