/*
 * Builds in code the controls for one sidebar category node: a row with an expand chevron and a
 * selectable button, and below it a list of child categories rendered with the
 * CategoryNodeTemplate resource. Bindings fall into two groups. Plain paths such as Depth,
 * IsExpanded, Name and Children read the node itself, while "Section." paths read the enclosing
 * AccountSectionHost through SectionBinding. Converters come from StaticResource, which maps each
 * key to a factory method and passes the same service provider along. Each call builds a fresh
 * tree and keeps no state between calls.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Lanrera.Avalonia.Controls;

namespace Lanrera.Avalonia.Views.MainUI.Sidebar
{
    public partial class SidebarView : UserControl
    {
        private partial class CategoryTemplates
        {
            /// <summary>
            /// The provider is not used to look up resources directly; it is only handed to the
            /// converter factories and to BuildCategoryChildrenPanel.
            /// </summary>
            public static object BuildCategoryNode(IServiceProvider param)
            {
                // The root stacks the row above the child host, 1 unit apart.
                var sectionList = new StackPanel { Spacing = 1d };

                // Row: chevron + category button
                var section = new Grid();
                // The row is added first so it appears above the children added at the end.
                sectionList.Children.Add(section);
                // The "Auto" column sizes to the chevron and "*" gives the rest of the width to
                // the row button.
                section.ColumnDefinitions = new ColumnDefinitions("Auto,*");
                // The indent is a margin on the row only, not on the root, so it does not add up
                // across nested roots; each child row gets its indent from its own Depth.
                section.Bind(Layoutable.MarginProperty, new Binding("Depth")
                {
                    Converter = StaticResource<IValueConverter>(param, "IndentConv")
                });

                // The chevron has no parameter because ToggleExpandedCommand is read from the node
                // itself.
                var chevron = new Button();
                section.Children.Add(chevron);
                Grid.SetColumn(chevron, 0);
                chevron.Classes.Add("chevron");
                chevron.Bind(Button.CommandProperty, new Binding("ToggleExpandedCommand"));
                // A leaf node hides the chevron, and a hidden control takes no layout space, so
                // the Auto column shrinks to zero.
                chevron.Bind(Visual.IsVisibleProperty, new Binding("HasChildren"));

                // Both icons share one Panel cell. Their visibility bindings are IsExpanded and
                // its negation, so exactly one shows at a time.
                var chevronPanel = new Panel();
                chevron.Content = chevronPanel;

                var chevDownIcon = new LanreraIcon();
                chevronPanel.Children.Add(chevDownIcon);
                // Binding through GetResourceObservable makes the icon follow later resource
                // changes instead of keeping the value found at build time.
                chevDownIcon.Bind(LanreraIcon.DataProperty, chevDownIcon.GetResourceObservable("LanreraIcon.ChevronDown"));
                chevDownIcon.Size = 16.4;
                chevDownIcon.StrokeThickness = 1.46;
                chevDownIcon.Bind(LanreraIcon.BrushProperty, chevDownIcon.GetResourceObservable("LanreraNavSecondaryTextBrush"));
                chevDownIcon.Bind(Visual.IsVisibleProperty, new Binding("IsExpanded"));

                var chevRightIcon = new LanreraIcon();
                chevronPanel.Children.Add(chevRightIcon);
                chevRightIcon.Bind(LanreraIcon.DataProperty, chevRightIcon.GetResourceObservable("LanreraIcon.ChevronRight"));
                chevRightIcon.Size = 16.4;
                chevRightIcon.StrokeThickness = 1.46;
                chevRightIcon.Bind(LanreraIcon.BrushProperty, chevRightIcon.GetResourceObservable("LanreraNavSecondaryTextBrush"));
                // BoolConverters.Not makes the right chevron show only while the node is
                // collapsed.
                chevRightIcon.Bind(Visual.IsVisibleProperty, new Binding("IsExpanded") { Converter = BoolConverters.Not });

                var rowButton = new Button();
                section.Children.Add(rowButton);
                Grid.SetColumn(rowButton, 1);
                rowButton.Classes.Add("navRow");
                rowButton.Classes.Add("tinted");
                // The text block below binds the same class, so selected styles can reach both the
                // button and its title.
                rowButton.BindClass("selected", new Binding("IsSelected"), null);
                // The hover and selection brushes come from the account section as ARGB values, so
                // every category under one account shares them.
                rowButton.Bind(NavRow.HoverBrushProperty, SectionBinding("Section.AccountHoverBrush", StaticResource<IValueConverter>(param, "ArgbBrushConv")));
                rowButton.Bind(NavRow.SelectionBrushProperty, SectionBinding("Section.AccountSelectionBrush", StaticResource<IValueConverter>(param, "ArgbBrushConv")));
                // The command is the section's, not the node's; the parameter below tells it which
                // category was chosen.
                rowButton.Bind(Button.CommandProperty, SectionBinding("Section.SelectFolderPathCommand"));
                // An empty binding passes the node itself, so SelectFolderPathCommand receives the
                // category, not the section.
                rowButton.Bind(Button.CommandParameterProperty, new Binding());

                // Context menu
                var contextMenu = new ContextMenu();
                // The menu's "Section." bindings depend on the logical-tree lookup in
                // SectionBinding.
                rowButton.ContextMenu = contextMenu;

                var colorItem = new MenuItem();
                contextMenu.Items.Add(colorItem);
                colorItem.Bind(MenuItem.HeaderProperty, SectionBinding("Section.CategoryColorMenu"));
                // The colour submenu is built by a converter from the section and this category's
                // Name, so its entries set this category's colour.
                colorItem.Bind(ItemsControl.ItemsSourceProperty, new MultiBinding
                {
                    Converter = StaticResource<IMultiValueConverter>(param, "MsCategoryColorMenu"),
                    Bindings = { SectionBinding("Section"), new Binding("Name") }
                });

                // This entry clears the category's colour rather than choosing one.
                var noColorItem = new MenuItem();
                contextMenu.Items.Add(noColorItem);
                noColorItem.Bind(MenuItem.HeaderProperty, SectionBinding("Section.NoColorMenu"));
                noColorItem.Bind(MenuItem.CommandProperty, SectionBinding("Section.SetLabelColorCommand"));
                // The converter pairs the section with this node's Name, giving
                // SetLabelColorCommand a single parameter that identifies the category and the
                // cleared colour.
                noColorItem.Bind(MenuItem.CommandParameterProperty, new MultiBinding
                {
                    Converter = StaticResource<IMultiValueConverter>(param, "MsCategoryNoColorParam"),
                    Bindings = { SectionBinding("Section"), new Binding("Name") }
                });

                // The separator keeps the delete entry apart from the colour entries.
                contextMenu.Items.Add(new Separator());

                var removeItem = new MenuItem();
                contextMenu.Items.Add(removeItem);
                removeItem.Bind(MenuItem.HeaderProperty, SectionBinding("Section.DeleteCategoryMenu"));
                removeItem.Bind(MenuItem.CommandProperty, SectionBinding("Section.DeleteCategoryCommand"));
                // As with the row button, the empty binding passes this category node to
                // DeleteCategoryCommand.
                removeItem.Bind(MenuItem.CommandParameterProperty, new Binding());

                // Row content: icon + title
                var rowContent = new DockPanel();
                rowButton.Content = rowContent;

                // Docked left, the icon keeps its 18-unit size and the title takes the remaining
                // width.
                var icon = new LanreraIcon();
                rowContent.Children.Add(icon);
                DockPanel.SetDock(icon, Dock.Left);
                icon.Size = 18d;
                icon.StrokeThickness = 1.4;
                icon.VerticalAlignment = VerticalAlignment.Center;
                icon.Bind(LanreraIcon.DataProperty, icon.GetResourceObservable("LanreraIcon.Nav.Tag"));
                // ColorRevision is a third input so the brush is recomputed when the section
                // changes it, even though Email and Name stay the same.
                icon.Bind(LanreraIcon.BrushProperty, new MultiBinding
                {
                    Converter = StaticResource<IMultiValueConverter>(param, "MsCategoryColorBrush"),
                    Bindings =
                    {
                        SectionBinding("Section.Email"),
                        new Binding("Name"),
                        SectionBinding("Section.ColorRevision")
                    }
                });

                // The title is the last DockPanel child, so it fills the width left after the
                // icon.
                var navText = new TextBlock();
                rowContent.Children.Add(navText);
                navText.Classes.Add("navTitle");
                navText.BindClass("selected", new Binding("IsSelected"), null);
                navText.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
                // The 9-unit left margin separates the title from the icon, and the 13-unit right
                // margin keeps it off the row edge.
                navText.Margin = new Thickness(9d, 0d, 13d, 0d);
                navText.FontSize = 13d;
                navText.Bind(TextBlock.ForegroundProperty, navText.GetResourceObservable("LanreraNavTextBrush"));
                navText.VerticalAlignment = VerticalAlignment.Center;
                // With the width fixed by the grid column, long names are cut with an ellipsis
                // instead of widening the row.
                navText.TextTrimming = TextTrimming.CharacterEllipsis;

                // Child categories
                var itemsHost = new ItemsControl();
                // The child host sits outside the indented row, so children take their indent only
                // from their own Depth.
                sectionList.Children.Add(itemsHost);
                itemsHost.Bind(ItemsControl.ItemsSourceProperty, new Binding("Children"));
                // Each child is rendered with the template under the CategoryNodeTemplate key,
                // found from this control's resources.
                itemsHost.Bind(ItemsControl.ItemTemplateProperty, itemsHost.GetResourceObservable("CategoryNodeTemplate"));
                // Collapsing the node hides all of its children at once through this single
                // binding.
                itemsHost.Bind(Visual.IsVisibleProperty, new Binding("IsExpanded"));
                // Children use the panel built by BuildCategoryChildrenPanel instead of the default ItemsControl
                // panel.
                itemsHost.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel?)BuildCategoryChildrenPanel(param));

                // The StackPanel is the template's root, holding the row and the child list.
                return sectionList;
            }

            // The deferred template is built with no service provider, so a StaticResourceExtension
            // can't resolve here; each key is made by the same factory the view registers it with.
            private static T StaticResource<T>(IServiceProvider provider, string key) => (T)(key switch
            {
                "IndentConv" => CreateIndentConverter(provider),
                "ArgbBrushConv" => CreateArgbBrushConverter(provider),
                "MsCategoryColorMenu" => CreateMsCategoryColorMenu(provider),
                "MsCategoryNoColorParam" => CreateMsCategoryNoColorParam(provider),
                "MsCategoryColorBrush" => CreateMsCategoryColorBrush(provider),
                _ => throw new ArgumentOutOfRangeException(nameof(key), key),
            });

            /// <summary>
            /// Paths starting with "Section." resolve against the nearest AccountSectionHost
            /// ancestor rather than the node's DataContext, so commands and colours are shared
            /// across all nodes of one account. The logical tree is searched, as the row's context
            /// menu sits in a popup whose visual tree never reaches the host.
            /// </summary>
            private static Binding SectionBinding(string path, IValueConverter? converter = null) =>
                new Binding(path)
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                    {
                        AncestorType = typeof(AccountSectionHost),
                        Tree = TreeType.Logical
                    },
                    Converter = converter
                };
        }
    }
}
