/*
 * Builds, in code, the control tree for one node of the sidebar's Gmail label tree and wires its
 * bindings. The node's DataContext is the label node itself, which supplies Depth, HasChildren,
 * IsExpanded, IsSelected, DisplayName, FullPath and Children. Section-level brushes, menu texts
 * and commands come from the enclosing AccountSectionHost through SectionBinding. Converters are
 * looked up by resource key on this view when the node is built. Child nodes are rendered through
 * the "GmailLabelNodeTemplate" resource, so the tree nests as deep as the data's Children go.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Lanrera.Avalonia.Controls;

namespace Lanrera.Avalonia.Views.MainUI.Sidebar;

public partial class SidebarView : UserControl
{
    /// <summary>
    /// One node of the label tree: a chevron that toggles the node, the label row itself
    /// (with its colour/rename/delete context menu) and, when expanded, the child labels
    /// rendered with the same "GmailLabelNodeTemplate".
    /// </summary>
    private Control BuildGmailLabelNode()
    {
        // The row comes first and the children list second, so an expanded node's children appear
        // directly beneath it.
        var root = new StackPanel { Spacing = 1 };

        // Column 0 is a fixed 14 px slot for the chevron, and the label button takes the remaining
        // width.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("14,*") };
        root.Children.Add(row);
        // The indent goes on the row rather than on root because child nodes sit inside this root.
        // Each child's row applies its own Depth-based margin, so indents do not add up across
        // levels.
        row.Bind(Layoutable.MarginProperty, new Binding("Depth") { Converter = FindConverter("IndentConv") });

        var chevron = new Button();
        row.Children.Add(chevron);
        Grid.SetColumn(chevron, 0);
        chevron.Classes.Add("chevron");
        chevron.Bind(Button.CommandProperty, SectionBinding("Section.ToggleLabelExpandCommand"));
        // An empty Binding passes the node itself as the parameter, so the section's command knows
        // which label to toggle.
        chevron.Bind(Button.CommandParameterProperty, new Binding());
        // Leaves hide the chevron, but column 0 keeps its 14 px, so leaf labels stay aligned with
        // their siblings.
        chevron.Bind(Visual.IsVisibleProperty, new Binding("HasChildren"));

        // Both chevrons share one cell of this Panel, and their opposite IsExpanded bindings keep
        // exactly one of them visible.
        var chevronIcons = new Panel();
        chevron.Content = chevronIcons;

        var chevronDown = new LanreraIcon();
        chevronIcons.Children.Add(chevronDown);
        BindResource(chevronDown, LanreraIcon.DataProperty, "LanreraIcon.ChevronDown");
        chevronDown.Size = 16.4;
        chevronDown.StrokeThickness = 1.46;
        BindResource(chevronDown, LanreraIcon.BrushProperty, "LanreraNavSecondaryTextBrush");
        chevronDown.Bind(Visual.IsVisibleProperty, new Binding("IsExpanded"));

        var chevronRight = new LanreraIcon();
        chevronIcons.Children.Add(chevronRight);
        BindResource(chevronRight, LanreraIcon.DataProperty, "LanreraIcon.ChevronRight");
        chevronRight.Size = 16.4;
        chevronRight.StrokeThickness = 1.46;
        BindResource(chevronRight, LanreraIcon.BrushProperty, "LanreraNavSecondaryTextBrush");
        // The leading "!" negates the bound value, so this icon shows only while the node is
        // collapsed.
        chevronRight.Bind(Visual.IsVisibleProperty, new Binding("!IsExpanded"));

        var labelRow = new Button();
        row.Children.Add(labelRow);
        Grid.SetColumn(labelRow, 1);
        labelRow.Margin = new Thickness(2, 0, 0, 0);
        labelRow.Classes.Add("navRow");
        labelRow.Classes.Add("tinted");
        // The "selected" style class is added while IsSelected is true and removed when it becomes
        // false.
        labelRow.BindClass("selected", new Binding("IsSelected"), null);
        var hoverBrush = SectionBinding("Section.AccountHoverBrush");
        // The section exposes the hover colour as a raw value, so the ArgbBrushConv resource turns
        // it into a brush before it reaches NavRow.
        hoverBrush.Converter = FindConverter("ArgbBrushConv");
        labelRow.Bind(NavRow.HoverBrushProperty, hoverBrush);
        var selectionBrush = SectionBinding("Section.AccountSelectionBrush");
        selectionBrush.Converter = FindConverter("ArgbBrushConv");
        labelRow.Bind(NavRow.SelectionBrushProperty, selectionBrush);
        // Clicking the label passes the node to the section's SelectFolderPathCommand.
        labelRow.Bind(Button.CommandProperty, SectionBinding("Section.SelectFolderPathCommand"));
        labelRow.Bind(Button.CommandParameterProperty, new Binding());

        var menu = new ContextMenu();
        labelRow.ContextMenu = menu;

        var colorItem = new MenuItem();
        menu.Items.Add(colorItem);
        colorItem.Bind(MenuItem.HeaderProperty, SectionBinding("Section.LabelColorMenu"));
        // The colour submenu is built by a converter from the section and this node's FullPath, so
        // its items depend on both.
        colorItem.Bind(ItemsControl.ItemsSourceProperty, SectionLabelBinding("GmailColorMenu"));

        // "No colour" runs the same SetLabelColorCommand as a colour choice. Its parameter is
        // built by a converter from the section and this label's FullPath.
        var clearColorItem = new MenuItem();
        menu.Items.Add(clearColorItem);
        clearColorItem.Bind(MenuItem.HeaderProperty, SectionBinding("Section.NoColorMenu"));
        clearColorItem.Bind(MenuItem.CommandProperty, SectionBinding("Section.SetLabelColorCommand"));
        clearColorItem.Bind(MenuItem.CommandParameterProperty, SectionLabelBinding("GmailNoColorParam"));

        menu.Items.Add(new Separator());

        var renameItem = new MenuItem();
        menu.Items.Add(renameItem);
        renameItem.Bind(MenuItem.HeaderProperty, SectionBinding("Section.RenameHeader"));
        renameItem.Bind(MenuItem.CommandProperty, SectionBinding("Section.RenameCommand"));
        renameItem.Bind(MenuItem.CommandParameterProperty, new Binding());

        menu.Items.Add(new Separator());

        var deleteItem = new MenuItem();
        menu.Items.Add(deleteItem);
        deleteItem.Bind(MenuItem.HeaderProperty, SectionBinding("Section.DeleteLabelMenu"));
        deleteItem.Bind(MenuItem.CommandProperty, SectionBinding("Section.DeleteLabelCommand"));
        deleteItem.Bind(MenuItem.CommandParameterProperty, new Binding());
        // Delete is offered only for leaf labels, so a label that still has children cannot be
        // deleted from this menu.
        deleteItem.Bind(Visual.IsVisibleProperty, new Binding("!HasChildren"));

        var content = new DockPanel();
        labelRow.Content = content;

        // The tag and folder icons overlap in this Panel. HasChildren decides which one shows, and
        // both are tinted with the label's colour.
        var labelIcons = new Panel();
        content.Children.Add(labelIcons);
        DockPanel.SetDock(labelIcons, Dock.Left);
        labelIcons.VerticalAlignment = VerticalAlignment.Center;

        var tagIcon = new LanreraIcon { Size = 18, StrokeThickness = 1.4 };
        labelIcons.Children.Add(tagIcon);
        tagIcon.Bind(Visual.IsVisibleProperty, new Binding("!HasChildren"));
        BindResource(tagIcon, LanreraIcon.DataProperty, "LanreraIcon.Nav.Tag");
        tagIcon.Bind(LanreraIcon.BrushProperty, LabelColorBinding());

        var folderIcon = new LanreraIcon { Size = 18, StrokeThickness = 1.4 };
        labelIcons.Children.Add(folderIcon);
        folderIcon.Bind(Visual.IsVisibleProperty, new Binding("HasChildren"));
        BindResource(folderIcon, LanreraIcon.DataProperty, "LanreraIcon.Nav.Folder");
        folderIcon.Bind(LanreraIcon.BrushProperty, LabelColorBinding());

        var title = new TextBlock();
        content.Children.Add(title);
        title.Classes.Add("navTitle");
        title.BindClass("selected", new Binding("IsSelected"), null);
        title.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        title.Margin = new Thickness(9, 0, 13, 0);
        title.FontSize = 13;
        BindResource(title, TextBlock.ForegroundProperty, "LanreraNavTextBrush");
        title.VerticalAlignment = VerticalAlignment.Center;
        // Long label names are cut with an ellipsis instead of widening the sidebar.
        title.TextTrimming = TextTrimming.CharacterEllipsis;

        var children = new ItemsControl();
        root.Children.Add(children);
        children.Bind(ItemsControl.ItemsSourceProperty, new Binding("Children"));
        // Each child uses the same template resource, which is what lets the tree recurse.
        BindResource(children, ItemsControl.ItemTemplateProperty, "GmailLabelNodeTemplate");
        // Collapsing only hides the child list; its ItemsSource stays bound.
        children.Bind(Visual.IsVisibleProperty, new Binding("IsExpanded"));
        children.ItemsPanel = new FuncTemplate<Panel?>(BuildChildrenPanel);

        return root;
    }

    /// <summary>
    /// The row's DataContext is the label node, so section-level state and commands are reached
    /// through the nearest AccountSectionHost ancestor rather than through the node itself. The
    /// logical tree is searched, as the row's context menu sits in a popup whose visual tree never
    /// reaches the host.
    /// </summary>
    private static Binding SectionBinding(string path) => new(path)
    {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(AccountSectionHost), Tree = TreeType.Logical }
    };

    /// <summary>Multi-binding of the owning section and this node's label path, fed to the given converter.</summary>
    private MultiBinding SectionLabelBinding(string converterKey)
    {
        // If the key does not resolve to a multi-value converter, Converter is null.
        var binding = new MultiBinding { Converter = FindMultiConverter(converterKey) };
        binding.Bindings.Add(SectionBinding("Section"));
        binding.Bindings.Add(new Binding("FullPath"));
        return binding;
    }

    private MultiBinding LabelColorBinding()
    {
        var binding = new MultiBinding { Converter = FindMultiConverter("GmailLabelColorBrush") };
        binding.Bindings.Add(SectionBinding("Section.Email"));
        binding.Bindings.Add(new Binding("FullPath"));
        // ColorRevision is passed only so the brush is recomputed when it changes; the converter
        // reads the colour from the account's Email and the label's FullPath.
        binding.Bindings.Add(SectionBinding("Section.ColorRevision"));
        return binding;
    }

    /// <summary>
    /// FindResource searches from this view upward. When the key is missing or names something that
    /// is not an IValueConverter, `as` yields null.
    /// </summary>
    private IValueConverter? FindConverter(string key) => this.FindResource(key) as IValueConverter;

    private IMultiValueConverter? FindMultiConverter(string key) => this.FindResource(key) as IMultiValueConverter;
}
