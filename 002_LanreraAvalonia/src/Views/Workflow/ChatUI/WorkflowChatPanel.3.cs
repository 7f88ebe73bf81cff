/*
 * Builds four detached control trees, each from an IServiceProvider, and returns the root as
 * object. Two of them are bare panels, a StackPanel and a WrapPanel, that carry only spacing
 * values set at Template priority. The other two are small layouts: a DockPanel that shows one of
 * two icons beside a line of text, and a two-column Grid that shows a label beside one of two
 * value texts that take turns being visible. Every builder follows the same order: create a
 * context, open the root's ISupportInitialize scope, build and attach the children while keeping
 * the context's parent stack and target property in step with the object being configured, then
 * close the scopes innermost first and return the root. Compiled INPC property bindings and
 * dynamic resource lookups supply the bound values, so text, visibility and colors keep following
 * the data object and the active resources after the tree is built.
 */
namespace Lanrera.Avalonia.Views.Workflow.ChatUI;
public partial class WorkflowChatPanel : global::Avalonia.Controls.UserControl
{
    private partial class XamlClosure_89
    {
        /// <summary>
        /// Produces a StackPanel whose only setting is a 6-unit Spacing between children. The value
        /// is written with BindingPriority.Template, so a local value set on the panel later
        /// outranks it instead of being overwritten by it.
        /// </summary>
        public static object Build_25(global::System.IServiceProvider param0)
        {
            CompiledAvaloniaXaml.XamlIlContext.Context<global::Lanrera.Avalonia.Views.Workflow.ChatUI.WorkflowChatPanel> xamlIlContext = CreateContext(param0);
            xamlIlContext.IntermediateRoot = (new global::Avalonia.Controls.StackPanel());
            object intermediateRoot = xamlIlContext.IntermediateRoot;
            var obj1 = (global::System.ComponentModel.ISupportInitialize)intermediateRoot;
            // The Spacing write sits between BeginInit and EndInit, so the panel finishes its
            // initialization only after the value is in place.
            obj1.BeginInit();
            var obj2 = (global::Avalonia.Controls.StackPanel)intermediateRoot;
            obj2.SetValue(global::Avalonia.Controls.StackPanel.SpacingProperty, 6d, global::Avalonia.Data.BindingPriority.Template);
            obj1.EndInit();
            return intermediateRoot;
        }
        /// <summary>
        /// Lays out a message row: a DockPanel with two 14-unit icons docked left and a text block
        /// that takes the remaining width. Both icons' IsVisible bindings read the same rsh
        /// property, one directly and one negated, so for a boolean value exactly one icon appears.
        /// A collapsed icon takes no space, so the text always starts 20 units from the left edge:
        /// the 14 width plus the 6 right margin of whichever icon is shown.
        /// </summary>
        public static object Build_26(global::System.IServiceProvider param0)
        {
            // The context made here also serves as the service provider passed to every markup
            // extension's ProvideValue below. It holds the parent stack and the current target
            // property that those extensions read.
            CompiledAvaloniaXaml.XamlIlContext.Context<global::Lanrera.Avalonia.Views.Workflow.ChatUI.WorkflowChatPanel> xamlIlContext = CreateContext(param0);
            xamlIlContext.IntermediateRoot = (new global::Avalonia.Controls.DockPanel());
            object rootInstance1 = xamlIlContext.IntermediateRoot;
            var obj1 = (global::System.ComponentModel.ISupportInitialize)rootInstance1;
            obj1.BeginInit();
            var rootInstanceTyped1 = (global::Avalonia.Controls.DockPanel)rootInstance1;
            // The DockPanel is pushed as the parent before any child is created. Every later
            // PushParent has a matching PopParent, and the last pop for this panel comes just
            // before the root's EndInit.
            xamlIlContext.PushParent((object)rootInstanceTyped1);
            object rootInstance2 = rootInstance1;
            // These aliases refer to the same root object. The children are attached through the
            // typed alias, and the init scope is closed through the untyped one.
            var rootInstanceTyped2 = rootInstanceTyped1;

            // Each child is added to the panel's Children right after its BeginInit and before its
            // properties are set, so it is already in the tree while its bindings are created.
            var personIcon = new global::Lanrera.Avalonia.Controls.SymbolIcon();
            ((global::System.ComponentModel.ISupportInitialize)personIcon).BeginInit();
            (((global::Avalonia.Controls.Panel)rootInstanceTyped2).Children).Add((global::Avalonia.Controls.Control)personIcon);
            // Pushing the icon makes it the current parent for the markup extensions resolved
            // below, including the extension for the brush built for it.
            xamlIlContext.PushParent((object)personIcon);
            // Symbol takes a name string. The two icons in this row differ only in this string,
            // their visibility condition and the source of their brush.
            personIcon.Symbol = "person.fill";
            global::Avalonia.Controls.DockPanel.SetDock((global::Avalonia.Controls.Control)personIcon, global::Avalonia.Controls.Dock.Left);
            // Both icons use the same PointSize and FallbackSize. The fixed Width of 14 keeps the
            // text aligned the same way whichever icon is shown.
            personIcon.PointSize = 8d;
            personIcon.FallbackSize = 10d;
            ((global::Avalonia.Layout.Layoutable)personIcon).Width = 14d;
            ((global::Avalonia.Layout.Layoutable)personIcon).Margin = new global::Avalonia.Thickness(0.0, 2.0, 6.0, 0.0);
            ((global::Avalonia.Layout.Layoutable)personIcon).VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Top;
            // IsVisible is bound to the rsh property through an INPC accessor, so the icon shows
            // while that value is true and updates when the data object raises PropertyChanged for
            // it.
            var obj3 = global::Avalonia.Visual.IsVisibleProperty;
            var bindingExtension1 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension((new global::Avalonia.Data.CompiledBindingPathBuilder()).Property(CompiledAvaloniaXaml.XamlIlHelpers.rsh(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build());
            var xamlIlContext20 = xamlIlContext;
            // ProvideTargetProperty is set only for the duration of ProvideValue, so the extension
            // knows which property it is producing a value for. It is cleared right afterwards so
            // it cannot carry over into the next extension call.
            xamlIlContext.ProvideTargetProperty = global::Avalonia.Visual.IsVisibleProperty;
            var obj4 = ((global::Avalonia.Data.BindingBase)bindingExtension1.ProvideValue((global::System.IServiceProvider)xamlIlContext20));
            xamlIlContext.ProvideTargetProperty = null;
            ((global::Avalonia.AvaloniaObject)personIcon).Bind((global::Avalonia.AvaloniaProperty)obj3, obj4);
            // The person icon gets its own SolidColorBrush whose Color is bound to the
            // LanreraBrandBlue resource. That resource must therefore hold a Color, not a brush,
            // unlike the brush resources bound elsewhere in these templates.
            var personBrush = new global::Avalonia.Media.SolidColorBrush();
            // The brush is a new object created here, so each person icon built by this method
            // owns its own brush, and that brush's Color follows the resource.
            xamlIlContext.PushParent((object)personBrush);
            var obj6 = global::Avalonia.Media.SolidColorBrush.ColorProperty;
            // DynamicResourceExtension looks the key up through the tree and keeps the bound value
            // current when the resource changes, for example when the theme switches.
            var bindingExtension2 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("LanreraBrandBlue");
            var xamlIlContext44 = xamlIlContext;
            xamlIlContext.ProvideTargetProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
            var obj7 = ((global::Avalonia.Data.BindingBase)bindingExtension2.ProvideValue((global::System.IServiceProvider)xamlIlContext44));
            xamlIlContext.ProvideTargetProperty = null;
            ((global::Avalonia.AvaloniaObject)personBrush).Bind((global::Avalonia.AvaloniaProperty)obj6, obj7);
            // Popping the brush makes the icon the current parent again before the brush is
            // assigned to the icon's Brush property.
            xamlIlContext.PopParent();
            personIcon.Brush = personBrush;
            // This pop closes the icon's parent scope. The icon's EndInit follows only after it
            // has both its visibility binding and its brush.
            xamlIlContext.PopParent();
            ((global::System.ComponentModel.ISupportInitialize)personIcon).EndInit();

            var sparklesIcon = new global::Lanrera.Avalonia.Controls.SymbolIcon();
            ((global::System.ComponentModel.ISupportInitialize)sparklesIcon).BeginInit();
            (((global::Avalonia.Controls.Panel)rootInstanceTyped2).Children).Add((global::Avalonia.Controls.Control)sparklesIcon);
            xamlIlContext.PushParent((object)sparklesIcon);
            sparklesIcon.Symbol = "sparkles";
            global::Avalonia.Controls.DockPanel.SetDock((global::Avalonia.Controls.Control)sparklesIcon, global::Avalonia.Controls.Dock.Left);
            sparklesIcon.PointSize = 8d;
            sparklesIcon.FallbackSize = 10d;
            ((global::Avalonia.Layout.Layoutable)sparklesIcon).Width = 14d;
            ((global::Avalonia.Layout.Layoutable)sparklesIcon).Margin = new global::Avalonia.Thickness(0.0, 2.0, 6.0, 0.0);
            ((global::Avalonia.Layout.Layoutable)sparklesIcon).VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Top;
            var obj9 = global::Avalonia.Visual.IsVisibleProperty;
            // Not() inverts the rsh value before it reaches IsVisible. With rsh true the person
            // icon shows and this one collapses; with rsh false it is the other way round. For
            // boolean values the two icons are never visible together.
            var bindingExtension3 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension((new global::Avalonia.Data.CompiledBindingPathBuilder()).Not().Property(CompiledAvaloniaXaml.XamlIlHelpers.rsh(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build());
            var xamlIlContext99 = xamlIlContext;
            xamlIlContext.ProvideTargetProperty = global::Avalonia.Visual.IsVisibleProperty;
            var obj10 = ((global::Avalonia.Data.BindingBase)bindingExtension3.ProvideValue((global::System.IServiceProvider)xamlIlContext99));
            xamlIlContext.ProvideTargetProperty = null;
            ((global::Avalonia.AvaloniaObject)sparklesIcon).Bind((global::Avalonia.AvaloniaProperty)obj9, obj10);
            var obj11 = global::Lanrera.Avalonia.Controls.SymbolIcon.BrushProperty;
            // The sparkles icon binds BrushProperty directly to a brush resource, so
            // LanreraSemanticAccentBrush must be a brush. This differs from the person icon, which
            // wraps a Color resource.
            var bindingExtension4 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("LanreraSemanticAccentBrush");
            var xamlIlContext143 = xamlIlContext;
            xamlIlContext.ProvideTargetProperty = global::Lanrera.Avalonia.Controls.SymbolIcon.BrushProperty;
            var obj12 = ((global::Avalonia.Data.BindingBase)bindingExtension4.ProvideValue((global::System.IServiceProvider)xamlIlContext143));
            xamlIlContext.ProvideTargetProperty = null;
            ((global::Avalonia.AvaloniaObject)sparklesIcon).Bind((global::Avalonia.AvaloniaProperty)obj11, obj12);
            xamlIlContext.PopParent();
            ((global::System.ComponentModel.ISupportInitialize)sparklesIcon).EndInit();

            // The message text is the last child and has no Dock value. Because DockPanel fills
            // with its last child by default, the text takes all the width to the right of the
            // visible icon.
            var messageTextBlock = new global::Lanrera.Avalonia.Controls.KoreanTextBlock();
            ((global::System.ComponentModel.ISupportInitialize)messageTextBlock).BeginInit();
            (((global::Avalonia.Controls.Panel)rootInstanceTyped2).Children).Add((global::Avalonia.Controls.Control)messageTextBlock);
            xamlIlContext.PushParent((object)messageTextBlock);
            var obj14 = global::Avalonia.Controls.TextBlock.TextProperty;
            // The message text comes from the rsk property of the data object.
            var bindingExtension5 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension((new global::Avalonia.Data.CompiledBindingPathBuilder()).Property(CompiledAvaloniaXaml.XamlIlHelpers.rsk(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build());
            var xamlIlContext169 = xamlIlContext;
            xamlIlContext.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.TextProperty;
            var obj15 = ((global::Avalonia.Data.BindingBase)bindingExtension5.ProvideValue((global::System.IServiceProvider)xamlIlContext169));
            xamlIlContext.ProvideTargetProperty = null;
            ((global::Avalonia.AvaloniaObject)messageTextBlock).Bind((global::Avalonia.AvaloniaProperty)obj14, obj15);
            // Together, the 10.5 size, wrapping, MaxLines 4 and CharacterEllipsis limit the
            // message to four wrapped lines. Text beyond that is cut at a character and ends in an
            // ellipsis, so the row does not keep growing.
            messageTextBlock.FontSize = 10.5d;
            messageTextBlock.TextWrapping = global::Avalonia.Media.TextWrapping.Wrap;
            messageTextBlock.MaxLines = 4;
            messageTextBlock.TextTrimming = global::Avalonia.Media.TextTrimming.CharacterEllipsis;
            ((global::Avalonia.Visual)messageTextBlock).Opacity = 0.8d;
            // The 0.8 Opacity set just above dims the whole block on top of this foreground brush.
            // The message therefore looks fainter than the same brush on the value text in
            // Build_28.
            var obj16 = global::Avalonia.Controls.TextBlock.ForegroundProperty;
            var bindingExtension6 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("LanreraSystemLabelBrush");
            var xamlIlContext193 = xamlIlContext;
            xamlIlContext.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.ForegroundProperty;
            var obj17 = ((global::Avalonia.Data.BindingBase)bindingExtension6.ProvideValue((global::System.IServiceProvider)xamlIlContext193));
            xamlIlContext.ProvideTargetProperty = null;
            ((global::Avalonia.AvaloniaObject)messageTextBlock).Bind((global::Avalonia.AvaloniaProperty)obj16, obj17);
            xamlIlContext.PopParent();
            ((global::System.ComponentModel.ISupportInitialize)messageTextBlock).EndInit();
            // Popping the DockPanel removes the last entry this method pushed onto the parent
            // stack, before the root's EndInit. The root therefore finishes initialization after
            // all three children.
            xamlIlContext.PopParent();
            ((global::System.ComponentModel.ISupportInitialize)rootInstance2).EndInit();
            // The returned root is the same object stored as IntermediateRoot; callers receive it
            // typed as object.
            return rootInstance1;
        }
        /// <summary>
        /// Produces a WrapPanel with an 8-unit gap between items on a line and an 8-unit gap
        /// between wrapped lines. Both values are written at Template priority, like the StackPanel
        /// spacing in Build_25.
        /// </summary>
        public static object Build_27(global::System.IServiceProvider param0)
        {
            CompiledAvaloniaXaml.XamlIlContext.Context<global::Lanrera.Avalonia.Views.Workflow.ChatUI.WorkflowChatPanel> xamlIlContext = CreateContext(param0);
            xamlIlContext.IntermediateRoot = (new global::Avalonia.Controls.WrapPanel());
            object intermediateRoot = xamlIlContext.IntermediateRoot;
            var obj1 = (global::System.ComponentModel.ISupportInitialize)intermediateRoot;
            obj1.BeginInit();
            var obj2 = (global::Avalonia.Controls.WrapPanel)intermediateRoot;
            obj2.SetValue(global::Avalonia.Controls.WrapPanel.ItemSpacingProperty, 8d, global::Avalonia.Data.BindingPriority.Template);
            obj2.SetValue(global::Avalonia.Controls.WrapPanel.LineSpacingProperty, 8d, global::Avalonia.Data.BindingPriority.Template);
            obj1.EndInit();
            return intermediateRoot;
        }
        /// <summary>
        /// Lays out a label-and-value row in a two-column Grid. Column 0 holds the label. Column 1
        /// holds two text blocks that are bound to the same ruv text and differ only in styling.
        /// Their IsVisible bindings read ruy, one of them negated, so for a boolean value only one
        /// is shown. For example, with ruy true the orange SemiBold block shows and the plain one
        /// collapses; with ruy false it is the other way round.
        /// </summary>
        public static object Build_28(global::System.IServiceProvider param0)
        {
            CompiledAvaloniaXaml.XamlIlContext.Context<global::Lanrera.Avalonia.Views.Workflow.ChatUI.WorkflowChatPanel> xamlIlContext = CreateContext(param0);
            xamlIlContext.IntermediateRoot = (new global::Avalonia.Controls.Grid());
            object rootInstance1 = xamlIlContext.IntermediateRoot;
            var obj1 = (global::System.ComponentModel.ISupportInitialize)rootInstance1;
            obj1.BeginInit();
            var rootInstanceTyped1 = (global::Avalonia.Controls.Grid)rootInstance1;
            xamlIlContext.PushParent((object)rootInstanceTyped1);
            object rootInstance2 = rootInstance1;
            var rootInstanceTyped2 = rootInstanceTyped1;
            var rootInstanceTyped3 = rootInstanceTyped1;
            // The columns are Auto, then Star: column 0 sizes to the label and column 1 takes what
            // is left, with the value wrapping inside that width. Capacity is set to 2 before the
            // two Adds, so the list holds exactly these two definitions without growing.
            var obj2 = new global::Avalonia.Controls.ColumnDefinitions();
            ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.ColumnDefinition>)obj2).Capacity = (2);
            ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.ColumnDefinition>)obj2).Add((new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(0.0, global::Avalonia.Controls.GridUnitType.Auto))));
            ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.ColumnDefinition>)obj2).Add((new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(1.0, global::Avalonia.Controls.GridUnitType.Star))));
            // Assigning the collection replaces the Grid's column definitions as a whole. The
            // margin set next adds 1 unit above and below the row.
            rootInstanceTyped3.ColumnDefinitions = obj2;
            ((global::Avalonia.Layout.Layoutable)rootInstanceTyped2).Margin = new global::Avalonia.Thickness(0.0, 1.0, 0.0, 1.0);

            // The label is a plain TextBlock, while both value blocks use KoreanTextBlock.
            var labelTextBlock = new global::Avalonia.Controls.TextBlock();
            ((global::System.ComponentModel.ISupportInitialize)labelTextBlock).BeginInit();
            (((global::Avalonia.Controls.Panel)rootInstanceTyped2).Children).Add((global::Avalonia.Controls.Control)labelTextBlock);
            xamlIlContext.PushParent((object)labelTextBlock);
            global::Avalonia.Controls.Grid.SetColumn((global::Avalonia.Controls.Control)labelTextBlock, 0);
            var obj3 = global::Avalonia.Controls.TextBlock.TextProperty;
            // The label text comes from the ruq property.
            var bindingExtension1 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension((new global::Avalonia.Data.CompiledBindingPathBuilder()).Property(CompiledAvaloniaXaml.XamlIlHelpers.ruq(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build());
            var xamlIlContext29 = xamlIlContext;
            xamlIlContext.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.TextProperty;
            var obj4 = ((global::Avalonia.Data.BindingBase)bindingExtension1.ProvideValue((global::System.IServiceProvider)xamlIlContext29));
            xamlIlContext.ProvideTargetProperty = null;
            ((global::Avalonia.AvaloniaObject)labelTextBlock).Bind((global::Avalonia.AvaloniaProperty)obj3, obj4);
            var obj5 = global::Avalonia.Visual.IsVisibleProperty;
            // The label's IsVisible follows rus. When rus is false, the collapsed label adds
            // nothing to the Auto column, the column shrinks to zero width, and the value starts
            // at the row's left edge. When the label is visible, its MinWidth of 64 plus its
            // 8-unit right margin put the value at least 72 units in.
            var bindingExtension2 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension((new global::Avalonia.Data.CompiledBindingPathBuilder()).Property(CompiledAvaloniaXaml.XamlIlHelpers.rus(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build());
            var xamlIlContext43 = xamlIlContext;
            xamlIlContext.ProvideTargetProperty = global::Avalonia.Visual.IsVisibleProperty;
            var obj6 = ((global::Avalonia.Data.BindingBase)bindingExtension2.ProvideValue((global::System.IServiceProvider)xamlIlContext43));
            xamlIlContext.ProvideTargetProperty = null;
            ((global::Avalonia.AvaloniaObject)labelTextBlock).Bind((global::Avalonia.AvaloniaProperty)obj5, obj6);
            labelTextBlock.FontSize = 11d;
            ((global::Avalonia.Layout.Layoutable)labelTextBlock).MinWidth = 64d;
            ((global::Avalonia.Layout.Layoutable)labelTextBlock).Margin = new global::Avalonia.Thickness(0.0, 0.0, 8.0, 0.0);
            var obj7 = global::Avalonia.Controls.TextBlock.ForegroundProperty;
            // The label uses the secondary label brush, which sets it apart from the value blocks:
            // one of them uses LanreraSystemLabelBrush and the other an orange brush.
            var bindingExtension3 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("LanreraSystemSecondaryLabelBrush");
            var xamlIlContext67 = xamlIlContext;
            xamlIlContext.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.ForegroundProperty;
            var obj8 = ((global::Avalonia.Data.BindingBase)bindingExtension3.ProvideValue((global::System.IServiceProvider)xamlIlContext67));
            xamlIlContext.ProvideTargetProperty = null;
            ((global::Avalonia.AvaloniaObject)labelTextBlock).Bind((global::Avalonia.AvaloniaProperty)obj7, obj8);
            xamlIlContext.PopParent();
            ((global::System.ComponentModel.ISupportInitialize)labelTextBlock).EndInit();

            var valueTextBlock = new global::Lanrera.Avalonia.Controls.KoreanTextBlock();
            ((global::System.ComponentModel.ISupportInitialize)valueTextBlock).BeginInit();
            (((global::Avalonia.Controls.Panel)rootInstanceTyped2).Children).Add((global::Avalonia.Controls.Control)valueTextBlock);
            xamlIlContext.PushParent((object)valueTextBlock);
            // Both value blocks are placed in column 1 and so share the same cell. Only their
            // opposite visibility bindings keep them from drawing on top of each other.
            global::Avalonia.Controls.Grid.SetColumn((global::Avalonia.Controls.Control)valueTextBlock, 1);
            var obj9 = global::Avalonia.Controls.TextBlock.TextProperty;
            // The plain value reads its text from ruv. The highlighted block below binds the same
            // path, so switching ruy changes the styling without changing the text shown.
            var bindingExtension4 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension((new global::Avalonia.Data.CompiledBindingPathBuilder()).Property(CompiledAvaloniaXaml.XamlIlHelpers.ruv(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build());
            var xamlIlContext113 = xamlIlContext;
            xamlIlContext.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.TextProperty;
            var obj10 = ((global::Avalonia.Data.BindingBase)bindingExtension4.ProvideValue((global::System.IServiceProvider)xamlIlContext113));
            xamlIlContext.ProvideTargetProperty = null;
            ((global::Avalonia.AvaloniaObject)valueTextBlock).Bind((global::Avalonia.AvaloniaProperty)obj9, obj10);
            var obj11 = global::Avalonia.Visual.IsVisibleProperty;
            // Not() makes this plain block visible when ruy is false.
            var bindingExtension5 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension((new global::Avalonia.Data.CompiledBindingPathBuilder()).Not().Property(CompiledAvaloniaXaml.XamlIlHelpers.ruy(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build());
            var xamlIlContext141 = xamlIlContext;
            xamlIlContext.ProvideTargetProperty = global::Avalonia.Visual.IsVisibleProperty;
            var obj12 = ((global::Avalonia.Data.BindingBase)bindingExtension5.ProvideValue((global::System.IServiceProvider)xamlIlContext141));
            xamlIlContext.ProvideTargetProperty = null;
            ((global::Avalonia.AvaloniaObject)valueTextBlock).Bind((global::Avalonia.AvaloniaProperty)obj11, obj12);
            // The value uses the same 11 size as the label. Unlike the message text in Build_26,
            // it has no MaxLines or trimming, so a long value wraps and makes the row taller.
            valueTextBlock.FontSize = 11d;
            valueTextBlock.TextWrapping = global::Avalonia.Media.TextWrapping.Wrap;
            var obj13 = global::Avalonia.Controls.TextBlock.ForegroundProperty;
            var bindingExtension6 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("LanreraSystemLabelBrush");
            var xamlIlContext155 = xamlIlContext;
            xamlIlContext.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.ForegroundProperty;
            var obj14 = ((global::Avalonia.Data.BindingBase)bindingExtension6.ProvideValue((global::System.IServiceProvider)xamlIlContext155));
            xamlIlContext.ProvideTargetProperty = null;
            ((global::Avalonia.AvaloniaObject)valueTextBlock).Bind((global::Avalonia.AvaloniaProperty)obj13, obj14);
            xamlIlContext.PopParent();
            ((global::System.ComponentModel.ISupportInitialize)valueTextBlock).EndInit();

            var highlightedValueTextBlock = new global::Lanrera.Avalonia.Controls.KoreanTextBlock();
            ((global::System.ComponentModel.ISupportInitialize)highlightedValueTextBlock).BeginInit();
            (((global::Avalonia.Controls.Panel)rootInstanceTyped2).Children).Add((global::Avalonia.Controls.Control)highlightedValueTextBlock);
            xamlIlContext.PushParent((object)highlightedValueTextBlock);
            // Placed in the same cell as the plain value block; which of the two shows is decided
            // by ruy alone.
            global::Avalonia.Controls.Grid.SetColumn((global::Avalonia.Controls.Control)highlightedValueTextBlock, 1);
            var obj15 = global::Avalonia.Controls.TextBlock.TextProperty;
            var bindingExtension7 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension((new global::Avalonia.Data.CompiledBindingPathBuilder()).Property(CompiledAvaloniaXaml.XamlIlHelpers.ruv(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build());
            var xamlIlContext177 = xamlIlContext;
            xamlIlContext.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.TextProperty;
            var obj16 = ((global::Avalonia.Data.BindingBase)bindingExtension7.ProvideValue((global::System.IServiceProvider)xamlIlContext177));
            xamlIlContext.ProvideTargetProperty = null;
            ((global::Avalonia.AvaloniaObject)highlightedValueTextBlock).Bind((global::Avalonia.AvaloniaProperty)obj15, obj16);
            var obj17 = global::Avalonia.Visual.IsVisibleProperty;
            // Without Not(), this block shows when ruy is true, which is exactly the opposite
            // condition of the plain value block.
            var bindingExtension8 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension((new global::Avalonia.Data.CompiledBindingPathBuilder()).Property(CompiledAvaloniaXaml.XamlIlHelpers.ruy(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build());
            var xamlIlContext210 = xamlIlContext;
            xamlIlContext.ProvideTargetProperty = global::Avalonia.Visual.IsVisibleProperty;
            var obj18 = ((global::Avalonia.Data.BindingBase)bindingExtension8.ProvideValue((global::System.IServiceProvider)xamlIlContext210));
            xamlIlContext.ProvideTargetProperty = null;
            ((global::Avalonia.AvaloniaObject)highlightedValueTextBlock).Bind((global::Avalonia.AvaloniaProperty)obj17, obj18);
            highlightedValueTextBlock.FontSize = 11d;
            // The highlighted value is set apart only by SemiBold weight and the
            // LanreraSystemOrangeBrush foreground. Its size and wrapping match the plain value.
            highlightedValueTextBlock.FontWeight = global::Avalonia.Media.FontWeight.SemiBold;
            highlightedValueTextBlock.TextWrapping = global::Avalonia.Media.TextWrapping.Wrap;
            var obj19 = global::Avalonia.Controls.TextBlock.ForegroundProperty;
            var bindingExtension9 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("LanreraSystemOrangeBrush");
            var xamlIlContext224 = xamlIlContext;
            xamlIlContext.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.ForegroundProperty;
            var obj20 = ((global::Avalonia.Data.BindingBase)bindingExtension9.ProvideValue((global::System.IServiceProvider)xamlIlContext224));
            xamlIlContext.ProvideTargetProperty = null;
            ((global::Avalonia.AvaloniaObject)highlightedValueTextBlock).Bind((global::Avalonia.AvaloniaProperty)obj19, obj20);
            xamlIlContext.PopParent();
            ((global::System.ComponentModel.ISupportInitialize)highlightedValueTextBlock).EndInit();
            // This final pop balances the Grid push. Every child's EndInit has already run, so the
            // Grid finishes initialization last.
            xamlIlContext.PopParent();
            ((global::System.ComponentModel.ISupportInitialize)rootInstance2).EndInit();
            // The Grid is returned typed as object, like the roots of the other builders.
            return rootInstance1;
        }
    }
}
