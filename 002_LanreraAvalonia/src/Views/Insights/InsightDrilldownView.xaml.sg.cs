/*
 * Builds a vertical panel with a divider, a note, and three tables, each under an icon-and-title
 * heading. Every table is a header grid of bound column titles over an ItemsControl, which gets
 * its item template from resources. Local helper functions share the build context and the root
 * panel. Add and Close bracket each child's initialisation and its place on the context's parent
 * stack, so every Add must be matched by a Close in reverse order. Texts and visibility use
 * compiled property-path bindings, brushes and icons use dynamic resources, and row templates use
 * static resources.
 */
using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data.Core;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using CompiledAvaloniaXaml;
using Lanrera.Avalonia.Controls;

#pragma warning disable 1105, 1591, 1573, 0219, 0114
namespace Lanrera.Avalonia.Views.Insights
{
    public partial class InsightDrilldownView : global::Avalonia.Controls.UserControl
    {
        private partial class XamlClosure_30
        {
            /// <summary>
            /// Returns the fully initialised root panel; the service provider supplies the context
            /// that markup extensions resolve against.
            /// </summary>
            public static object Build_35(global::System.IServiceProvider serviceProvider)
            {
                var context = CreateContext(serviceProvider);
                context.IntermediateRoot = new StackPanel();
                object root = context.IntermediateRoot;
                ((ISupportInitialize)root).BeginInit();
                var panel = (StackPanel)root;
                // The root stays on the parent stack until the final PopParent, so extensions can
                // see it as an ancestor.
                context.PushParent(panel);
                panel.Margin = new Thickness(0, 8, 0, 0);

                var divider = Add(panel, new Border());
                divider.Height = 1;
                BindResource(divider, Border.BackgroundProperty, "LanreraDividerBrush");
                divider.Margin = new Thickness(0, 8, 0, 8);
                Close(divider);

                // Each heading title path starts at the data context; the later ones go one step
                // deeper through the same first property.
                AddSectionHead("LanreraIcon.Sf.PersonFill", BindingPath(XamlIlHelpers.lwf()));
                AddSectionHead("LanreraIcon.Sf.TrayFullFill", BindingPath(XamlIlHelpers.lwh(), XamlIlHelpers.lux()));

                var note = Add(panel, new TextBlock());
                BindPath(note, TextBlock.TextProperty, BindingPath(XamlIlHelpers.lwh(), XamlIlHelpers.luz()));
                note.FontSize = 11;
                BindResource(note, TextBlock.ForegroundProperty, "LanreraSystemSecondaryLabelBrush");
                // The note is bound to this property directly, while the inbox header below uses
                // its negation, so at most one of the two is visible.
                BindPath(note, Visual.IsVisibleProperty, BindingPath(XamlIlHelpers.lwj()));
                Close(note);

                // For six columns, the first star column takes the remaining width and the other
                // five get fixed widths 45, 45, 50, 45 and 60; six titles follow so that each
                // column gets one header.
                var inboxHeader = OpenHeaderGrid("*,45,45,50,45,60");
                BindPath(inboxHeader, Visual.IsVisibleProperty,
                    new global::Avalonia.Data.CompiledBindingPathBuilder().Not().Property(XamlIlHelpers.lwj(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor));
                AddColumnHeaders(inboxHeader, XamlIlHelpers.lvd(), XamlIlHelpers.lvf(), XamlIlHelpers.lvh(), XamlIlHelpers.lvj(), XamlIlHelpers.lvl(), XamlIlHelpers.lvn());
                Close(inboxHeader);
                // The list sits directly under its header grid in the panel, as a sibling rather
                // than inside the grid.
                AddList(XamlIlHelpers.lwl(), "InboxRowTemplate");

                AddSectionHead("LanreraIcon.Sf.Clock", BindingPath(XamlIlHelpers.lwh(), XamlIlHelpers.lvr()));
                var hourHeader = OpenHeaderGrid("*,55,55,55,60");
                AddColumnHeaders(hourHeader, XamlIlHelpers.lvt(), XamlIlHelpers.lvf(), XamlIlHelpers.lvh(), XamlIlHelpers.lvl(), XamlIlHelpers.lvn());
                Close(hourHeader);
                AddList(XamlIlHelpers.lwn(), "ActivityHourRowTemplate");

                AddSectionHead("LanreraIcon.Calendar", BindingPath(XamlIlHelpers.lwh(), XamlIlHelpers.lvx()));
                var dayHeader = OpenHeaderGrid("*,55,55,55");
                AddColumnHeaders(dayHeader, XamlIlHelpers.lvz(), XamlIlHelpers.lvf(), XamlIlHelpers.lvh(), XamlIlHelpers.lvl());
                Close(dayHeader);
                AddList(XamlIlHelpers.lwp(), "ActivityRowTemplate");

                // This pops the root pushed at the start; the stack is balanced only if every Add
                // above was closed.
                context.PopParent();
                ((ISupportInitialize)root).EndInit();
                return root;

                // Begins initialisation and pushes the child as the current parent; the caller
                // must later call Close on the same child.
                T Add<T>(Panel parent, T child) where T : Control
                {
                    ((ISupportInitialize)child).BeginInit();
                    parent.Children.Add(child);
                    context.PushParent(child);
                    return child;
                }

                // Pops before EndInit, reversing the order of Add.
                void Close(Control child)
                {
                    context.PopParent();
                    ((ISupportInitialize)child).EndInit();
                }

                // Chains each property as an INPC accessor step, so the binding updates when any
                // object along the path raises a change notification; with no properties the path
                // is empty.
                global::Avalonia.Data.CompiledBindingPathBuilder BindingPath(params IPropertyInfo[] properties)
                {
                    var builder = new global::Avalonia.Data.CompiledBindingPathBuilder();
                    foreach (var property in properties)
                        builder = builder.Property(property, global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor);
                    return builder;
                }

                void BindPath(AvaloniaObject target, AvaloniaProperty property, global::Avalonia.Data.CompiledBindingPathBuilder path)
                {
                    var extension = new CompiledBindingExtension(path.Build());
                    context.ProvideTargetProperty = property;
                    var binding = extension.ProvideValue(context);
                    // The target property is cleared after each resolve so that the shared context
                    // does not carry it into the next extension call.
                    context.ProvideTargetProperty = null;
                    target.Bind(property, binding);
                }

                // A dynamic resource binding follows later changes to the keyed resource, such as
                // a theme brush being replaced.
                void BindResource(AvaloniaObject target, AvaloniaProperty property, string key)
                {
                    var extension = new DynamicResourceExtension((object)key);
                    context.ProvideTargetProperty = property;
                    var binding = extension.ProvideValue(context);
                    context.ProvideTargetProperty = null;
                    target.Bind(property, binding);
                }

                // Adds the icon and then the title into a styled horizontal-or-vertical head panel
                // (orientation comes from the class styling); both children are closed before the
                // head itself.
                void AddSectionHead(string iconKey, global::Avalonia.Data.CompiledBindingPathBuilder titlePath)
                {
                    var head = Add(panel, new StackPanel());
                    head.Classes.Add("drillSectionHead");

                    var icon = Add(head, new LanreraIcon());
                    BindResource(icon, LanreraIcon.DataProperty, iconKey);
                    icon.Size = 15;
                    BindResource(icon, LanreraIcon.BrushProperty, "LanreraAccentBrush");
                    icon.VerticalAlignment = VerticalAlignment.Center;
                    Close(icon);

                    var title = Add(head, new TextBlock());
                    BindPath(title, TextBlock.TextProperty, titlePath);
                    title.Classes.Add("drillSectionTitle");
                    title.Margin = new Thickness(0, 0, 0, 0);
                    title.VerticalAlignment = VerticalAlignment.Center;
                    Close(title);

                    Close(head);
                }

                Grid OpenHeaderGrid(string columns)
                {
                    var grid = Add(panel, new Grid());
                    grid.Margin = new Thickness(0, 0, 0, 2);
                    // The column string is parsed into definitions; the count has to match the
                    // number of headers, or extra headers stack in the last column.
                    grid.ColumnDefinitions = new ColumnDefinitions(columns);
                    return grid;
                }

                void AddColumnHeaders(Grid grid, params IPropertyInfo[] titles)
                {
                    for (var column = 0; column < titles.Length; column++)
                    {
                        var header = Add(grid, new TextBlock());
                        Grid.SetColumn(header, column);
                        // Each header's text comes from the same first path step as the section
                        // titles, followed by the property for that column.
                        BindPath(header, TextBlock.TextProperty, BindingPath(XamlIlHelpers.lwh(), titles[column]));
                        header.Classes.Add("drillColHeader");
                        // Only column 0 is explicitly left-aligned; the other columns keep
                        // whatever alignment the class styling or defaults give.
                        if (column == 0)
                            header.TextAlignment = TextAlignment.Left;
                        Close(header);
                    }
                }

                // Binds the item source by path, then resolves the template once through a static
                // resource lookup at build time.
                void AddList(IPropertyInfo source, string templateKey)
                {
                    var list = Add(panel, new ItemsControl());
                    BindPath(list, ItemsControl.ItemsSourceProperty, BindingPath(source));
                    var template = new StaticResourceExtension((object)templateKey);
                    context.ProvideTargetProperty = ItemsControl.ItemTemplateProperty;
                    var value = template.ProvideValue(context);
                    context.ProvideTargetProperty = null;
                    // The cast throws if the keyed resource exists but is not a data template.
                    list.ItemTemplate = (IDataTemplate)value;
                    Close(list);
                }
            }
        }
    }
}
#pragma warning restore 1105, 1591, 1573, 0219, 0114
