#pragma warning disable 1591

namespace Lanrera.Avalonia.Views.Workflow {
    using System;
    using global::Avalonia;
    using global::Avalonia.Controls;
    using global::Avalonia.Controls.Presenters;
    using global::Avalonia.Data;
    using global::Avalonia.Markup.Xaml;
    using global::Avalonia.Markup.Xaml.MarkupExtensions;
    using global::Lanrera.Avalonia.Controls;
    
    
    public partial class WorkflowContainerView : global::Avalonia.Controls.UserControl {
        
        private partial class XamlClosure_92 {
            
            public static object Build_19(global::System.IServiceProvider prov) {
                CompiledAvaloniaXaml.XamlIlContext.Context<WorkflowContainerView> __avaloniaXamlIlContext = CreateContext(prov);
                __avaloniaXamlIlContext.IntermediateRoot = new global::Avalonia.Controls.Grid();
                System.ComponentModel.ISupportInitialize _ = (System.ComponentModel.ISupportInitialize)(__avaloniaXamlIlContext.IntermediateRoot);
                _.BeginInit();
                global::Avalonia.Controls.Grid __rootAsGrid = (global::Avalonia.Controls.Grid)__avaloniaXamlIlContext.IntermediateRoot;
                #pragma warning disable 618
                __avaloniaXamlIlContext.PushParent(__rootAsGrid);
                #pragma warning restore 618
                global::System.Object __topDown = __avaloniaXamlIlContext.IntermediateRoot;
                global::Avalonia.Controls.Grid __gridTd = __rootAsGrid;
                global::Avalonia.Controls.Grid __parentGridTd = __gridTd;
                global::Avalonia.Controls.ColumnDefinitions __colDefs_93 = new global::Avalonia.Controls.ColumnDefinitions();
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.ColumnDefinition>)__colDefs_93).Capacity = 4;
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.ColumnDefinition>)__colDefs_93).Add(new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(0, global::Avalonia.Controls.GridUnitType.Auto)));
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.ColumnDefinition>)__colDefs_93).Add(new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(1, global::Avalonia.Controls.GridUnitType.Star)));
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.ColumnDefinition>)__colDefs_93).Add(new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(0, global::Avalonia.Controls.GridUnitType.Auto)));
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.ColumnDefinition>)__colDefs_93).Add(new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(0, global::Avalonia.Controls.GridUnitType.Auto)));
                __parentGridTd.ColumnDefinitions = __colDefs_93;
                ((global::Avalonia.Layout.Layoutable)__parentGridTd).Margin = new global::Avalonia.Thickness(10, 5, 10, 5);
                global::Avalonia.Controls.Controls __children_94 = ((global::Avalonia.Controls.Panel)__gridTd).Children;
                global::Lanrera.Avalonia.Controls.SymbolIcon __symtd_95 = new global::Lanrera.Avalonia.Controls.SymbolIcon();
                global::Lanrera.Avalonia.Controls.SymbolIcon __parent_95_td = __symtd_95;
                ((System.ComponentModel.ISupportInitialize)__symtd_95).BeginInit();
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)__children_94).Add((global::Avalonia.Controls.Control)__symtd_95);
                #pragma warning disable 618
                __avaloniaXamlIlContext.PushParent(__parent_95_td);
                #pragma warning restore 618
                global::Avalonia.Controls.Grid.SetColumn((global::Avalonia.Controls.Control)__symtd_95, 0);
                global::Lanrera.Avalonia.Controls.SymbolIcon __icon_96_td = __symtd_95;
                global::Lanrera.Avalonia.Controls.SymbolIcon __parent_96_td = __symtd_95;
                global::Avalonia.StyledProperty<string> __owl51 = global::Lanrera.Avalonia.Controls.SymbolIcon.SymbolProperty;
                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension __owl52;
                __owl52 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.rxi(), new global::System.Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
                #pragma warning disable 618
                __avaloniaXamlIlContext.ProvideTargetProperty = global::Lanrera.Avalonia.Controls.SymbolIcon.SymbolProperty;
                global::Avalonia.Data.CompiledBinding __owld53;
                __owld53 = __owl52.ProvideValue(__avaloniaXamlIlContext);
                #pragma warning restore 618
                #pragma warning disable 618
                __avaloniaXamlIlContext.ProvideTargetProperty = null;
                #pragma warning restore 618
                ((global::Avalonia.AvaloniaObject)__parent_96_td).Bind(__owl51, __owld53);
                __icon_96_td.PointSize = 9;
                ((global::Avalonia.Layout.Layoutable)__icon_96_td).VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center;
                global::Lanrera.Avalonia.Controls.SymbolIcon __icon_97_td = __symtd_95;
                global::Lanrera.Avalonia.Controls.SymbolIcon __parent_97_td = __symtd_95;
                global::Avalonia.StyledProperty<global::Avalonia.Media.IBrush> __owl54 = global::Lanrera.Avalonia.Controls.SymbolIcon.BrushProperty;
                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension owl55 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.rxl(), new global::System.Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension __owl56 = owl55;
                #pragma warning disable 618
                __avaloniaXamlIlContext.PushParent(__owl56);
                #pragma warning restore 618
                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension __owl57 = __owl56;
                global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension __owl58;
                __owl58 = new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension("ResKeyBrushConv");
                #pragma warning disable 618
                __avaloniaXamlIlContext.ProvideTargetProperty = global::CompiledAvaloniaXaml.XamlIlHelpers.jmr();
                object __owl55;
                __owl55 = __owl58.ProvideValue(__avaloniaXamlIlContext);
                #pragma warning restore 618
                #pragma warning disable 618
                __avaloniaXamlIlContext.ProvideTargetProperty = null;
                #pragma warning restore 618
                __owl57.Converter = (global::Avalonia.Data.Converters.IValueConverter)__owl55;
                #pragma warning disable 618
                __avaloniaXamlIlContext.PopParent();
                #pragma warning restore 618
                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension __owl59 = owl55;
                #pragma warning disable 618
                __avaloniaXamlIlContext.ProvideTargetProperty = global::Lanrera.Avalonia.Controls.SymbolIcon.BrushProperty;
                global::Avalonia.Data.CompiledBinding __owl510;
                __owl510 = __owl59.ProvideValue(__avaloniaXamlIlContext);
                #pragma warning restore 618
                #pragma warning disable 618
                __avaloniaXamlIlContext.ProvideTargetProperty = null;
                #pragma warning restore 618
                ((global::Avalonia.AvaloniaObject)__parent_97_td).Bind(__owl54, __owl510);
                global::Lanrera.Avalonia.Controls.SymbolIcon __icon_98_td = __symtd_95;
                global::Lanrera.Avalonia.Controls.SymbolIcon __parent_98_td = __symtd_95;
                global::Avalonia.StyledProperty<global::Avalonia.Media.Geometry> __owl511 = global::Lanrera.Avalonia.Controls.SymbolIcon.FallbackDataProperty;
                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension __owl512;
                __owl512 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.rxi(), new global::System.Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
                __owl56 = __owl512;
                #pragma warning disable 618
                __avaloniaXamlIlContext.PushParent(__owl56);
                #pragma warning restore 618
                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension __owl513 = __owl56;
                global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension __owl514;
                __owl514 = new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension("SymbolFallbackConv");
                #pragma warning disable 618
                __avaloniaXamlIlContext.ProvideTargetProperty = global::CompiledAvaloniaXaml.XamlIlHelpers.jmr();
                object __owl514Value = __owl514.ProvideValue(__avaloniaXamlIlContext);
                #pragma warning restore 618
                #pragma warning disable 618
                __avaloniaXamlIlContext.ProvideTargetProperty = null;
                #pragma warning restore 618
                __owl513.Converter = (global::Avalonia.Data.Converters.IValueConverter)__owl514Value;
                #pragma warning disable 618
                __avaloniaXamlIlContext.PopParent();
                #pragma warning restore 618
                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension __owl515 = __owl56;
                #pragma warning disable 618
                __avaloniaXamlIlContext.ProvideTargetProperty = global::Lanrera.Avalonia.Controls.SymbolIcon.FallbackDataProperty;
                global::Avalonia.Data.CompiledBinding __owl516;
                __owl516 = __owl515.ProvideValue(__avaloniaXamlIlContext);
                #pragma warning restore 618
                #pragma warning disable 618
                __avaloniaXamlIlContext.ProvideTargetProperty = null;
                #pragma warning restore 618
                ((global::Avalonia.AvaloniaObject)__parent_98_td).Bind(__owl511, __owl516);
                __icon_98_td.FallbackSize = 9;
                #pragma warning disable 618
                __avaloniaXamlIlContext.PopParent();
                #pragma warning restore 618
                ((System.ComponentModel.ISupportInitialize)__symtd_95).EndInit();
                global::Avalonia.Controls.Controls __children_99 = ((global::Avalonia.Controls.Panel)__gridTd).Children;
                global::Avalonia.Controls.TextBlock __txttd_100 = new global::Avalonia.Controls.TextBlock();
                global::Avalonia.Controls.TextBlock __parent_100_td = __txttd_100;
                ((System.ComponentModel.ISupportInitialize)__txttd_100).BeginInit();
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)__children_99).Add((global::Avalonia.Controls.Control)__txttd_100);
                #pragma warning disable 618
                __avaloniaXamlIlContext.PushParent(__parent_100_td);
                #pragma warning restore 618
                global::Avalonia.Controls.Grid.SetColumn((global::Avalonia.Controls.Control)__txttd_100, 1);
                ((global::Avalonia.Layout.Layoutable)__parent_100_td).Margin = new global::Avalonia.Thickness(8, 0, 0, 0);
                global::Avalonia.Controls.TextBlock __txt_101_td = __txttd_100;
                global::Avalonia.Controls.TextBlock __parent_101_td = __txttd_100;
                global::Avalonia.StyledProperty<string> __owl517 = global::Avalonia.Controls.TextBlock.TextProperty;
                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension __owl518;
                __owl518 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.rxc(), new global::System.Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
                #pragma warning disable 618
                __avaloniaXamlIlContext.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.TextProperty;
                global::Avalonia.Data.CompiledBinding __owld519;
                __owld519 = __owl518.ProvideValue(__avaloniaXamlIlContext);
                #pragma warning restore 618
                #pragma warning disable 618
                __avaloniaXamlIlContext.ProvideTargetProperty = null;
                #pragma warning restore 618
                ((global::Avalonia.AvaloniaObject)__parent_101_td).Bind(__owl517, __owld519);
                __txt_101_td.FontSize = 11;
                __txt_101_td.LineHeight = 14;
                __txt_101_td.MaxLines = 1;
                __txt_101_td.TextTrimming = global::Avalonia.Media.TextTrimming.CharacterEllipsis;
                ((global::Avalonia.Layout.Layoutable)__txt_101_td).VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center;
                global::Avalonia.Controls.TextBlock __txt_102_td = __txttd_100;
                global::Avalonia.Controls.TextBlock __parent_102_td = __txttd_100;
                global::Avalonia.StyledProperty<global::Avalonia.Media.IBrush> __owl520 = global::Avalonia.Controls.TextBlock.ForegroundProperty;
                global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension owl521 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("LanreraNavTextBrush");
                #pragma warning disable 618
                __avaloniaXamlIlContext.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.ForegroundProperty;
                global::Avalonia.Data.BindingBase __owl522;
                __owl522 = owl521.ProvideValue(__avaloniaXamlIlContext);
                #pragma warning restore 618
                #pragma warning disable 618
                __avaloniaXamlIlContext.ProvideTargetProperty = null;
                #pragma warning restore 618
                ((global::Avalonia.AvaloniaObject)__parent_102_td).Bind(__owl520, __owl522);
                #pragma warning disable 618
                __avaloniaXamlIlContext.PopParent();
                #pragma warning restore 618
                ((System.ComponentModel.ISupportInitialize)__txttd_100).EndInit();
                global::Avalonia.Controls.Controls __children_103 = ((global::Avalonia.Controls.Panel)__gridTd).Children;
                global::Avalonia.Controls.Shapes.Ellipse __ellipsestd_104 = new global::Avalonia.Controls.Shapes.Ellipse();
                global::Avalonia.Controls.Shapes.Ellipse __parent_104_td = __ellipsestd_104;
                ((System.ComponentModel.ISupportInitialize)__ellipsestd_104).BeginInit();
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)__children_103).Add((global::Avalonia.Controls.Control)__ellipsestd_104);
                #pragma warning disable 618
                __avaloniaXamlIlContext.PushParent(__parent_104_td);
                #pragma warning restore 618
                global::Avalonia.Controls.Grid.SetColumn((global::Avalonia.Controls.Control)__ellipsestd_104, 2);
                ((global::Avalonia.Layout.Layoutable)__parent_104_td).Width = 5;
                ((global::Avalonia.Layout.Layoutable)__parent_104_td).Height = 5;
                ((global::Avalonia.Layout.Layoutable)__parent_104_td).Margin = new global::Avalonia.Thickness(8, 0, 0, 0);
                ((global::Avalonia.Layout.Layoutable)__parent_104_td).VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center;
                global::Avalonia.Controls.Shapes.Ellipse __ellipses_105_td = __ellipsestd_104;
                global::Avalonia.Controls.Shapes.Ellipse __parent_105_td = __ellipsestd_104;
                global::Avalonia.StyledProperty<bool> __owl523 = global::Avalonia.Visual.IsVisibleProperty;
                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension __owl524;
                __owl524 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.rxo(), new global::System.Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
                #pragma warning disable 618
                __avaloniaXamlIlContext.ProvideTargetProperty = global::Avalonia.Visual.IsVisibleProperty;
                global::Avalonia.Data.CompiledBinding __owld525;
                __owld525 = __owl524.ProvideValue(__avaloniaXamlIlContext);
                #pragma warning restore 618
                #pragma warning disable 618
                __avaloniaXamlIlContext.ProvideTargetProperty = null;
                #pragma warning restore 618
                ((global::Avalonia.AvaloniaObject)__parent_105_td).Bind(__owl523, __owld525);
                global::Avalonia.Controls.Shapes.Ellipse __ellipses_106_td = __ellipsestd_104;
                global::Avalonia.Controls.Shapes.Ellipse __parent_106_td = __ellipsestd_104;
                global::Avalonia.StyledProperty<global::Avalonia.Media.IBrush> __owl526 = global::Avalonia.Controls.Shapes.Shape.FillProperty;
                global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension owl527 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("LanreraAccentColorBrush");
                #pragma warning disable 618
                __avaloniaXamlIlContext.ProvideTargetProperty = global::Avalonia.Controls.Shapes.Shape.FillProperty;
                global::Avalonia.Data.BindingBase __owl528;
                __owl528 = owl527.ProvideValue(__avaloniaXamlIlContext);
                #pragma warning restore 618
                #pragma warning disable 618
                __avaloniaXamlIlContext.ProvideTargetProperty = null;
                #pragma warning restore 618
                ((global::Avalonia.AvaloniaObject)__parent_106_td).Bind(__owl526, __owl528);
                #pragma warning disable 618
                __avaloniaXamlIlContext.PopParent();
                #pragma warning restore 618
                ((System.ComponentModel.ISupportInitialize)__ellipsestd_104).EndInit();
                global::Avalonia.Controls.Controls __children_107 = ((global::Avalonia.Controls.Panel)__gridTd).Children;
                global::Avalonia.Controls.TextBlock __txttd_108 = new global::Avalonia.Controls.TextBlock();
                global::Avalonia.Controls.TextBlock __parent_108_td = __txttd_108;
                ((System.ComponentModel.ISupportInitialize)__txttd_108).BeginInit();
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)__children_107).Add((global::Avalonia.Controls.Control)__txttd_108);
                #pragma warning disable 618
                __avaloniaXamlIlContext.PushParent(__parent_108_td);
                #pragma warning restore 618
                global::Avalonia.Controls.Grid.SetColumn((global::Avalonia.Controls.Control)__txttd_108, 3);
                ((global::Avalonia.Layout.Layoutable)__parent_108_td).Margin = new global::Avalonia.Thickness(8, 0, 0, 0);
                global::Avalonia.Controls.TextBlock __txt_109_td = __txttd_108;
                global::Avalonia.Controls.TextBlock __parent_109_td = __txttd_108;
                global::Avalonia.StyledProperty<string> __owl529 = global::Avalonia.Controls.TextBlock.TextProperty;
                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension __owl530;
                __owl530 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.rxf(), new global::System.Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
                #pragma warning disable 618
                __avaloniaXamlIlContext.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.TextProperty;
                global::Avalonia.Data.CompiledBinding __owld531;
                __owld531 = __owl530.ProvideValue(__avaloniaXamlIlContext);
                #pragma warning restore 618
                #pragma warning disable 618
                __avaloniaXamlIlContext.ProvideTargetProperty = null;
                #pragma warning restore 618
                ((global::Avalonia.AvaloniaObject)__parent_109_td).Bind(__owl529, __owld531);
                __txt_109_td.FontSize = 9;
                __txt_109_td.LineHeight = 11;
                ((global::Avalonia.Layout.Layoutable)__txt_109_td).VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center;
                global::Avalonia.Controls.TextBlock __txt_110_td = __txttd_108;
                global::Avalonia.Controls.TextBlock __parent_110_td = __txttd_108;
                global::Avalonia.StyledProperty<global::Avalonia.Media.IBrush> __owl532 = global::Avalonia.Controls.TextBlock.ForegroundProperty;
                global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension owl533 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("LanreraNavSecondaryTextBrush");
                #pragma warning disable 618
                __avaloniaXamlIlContext.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.ForegroundProperty;
                global::Avalonia.Data.BindingBase __owl534;
                __owl534 = owl533.ProvideValue(__avaloniaXamlIlContext);
                #pragma warning restore 618
                #pragma warning disable 618
                __avaloniaXamlIlContext.ProvideTargetProperty = null;
                #pragma warning restore 618
                ((global::Avalonia.AvaloniaObject)__parent_110_td).Bind(__owl532, __owl534);
                #pragma warning disable 618
                __avaloniaXamlIlContext.PopParent();
                #pragma warning restore 618
                ((System.ComponentModel.ISupportInitialize)__txttd_108).EndInit();
                #pragma warning disable 618
                __avaloniaXamlIlContext.PopParent();
                #pragma warning restore 618
                ((System.ComponentModel.ISupportInitialize)__topDown).EndInit();
                return __topDown;
            }
            
            public static object Build_20(global::System.IServiceProvider prov) {
                CompiledAvaloniaXaml.XamlIlContext.Context<WorkflowContainerView> __avaloniaXamlIlContext = CreateContext(prov);
                __avaloniaXamlIlContext.IntermediateRoot = new global::Avalonia.Controls.Presenters.ContentPresenter();
                System.ComponentModel.ISupportInitialize _ = (System.ComponentModel.ISupportInitialize)(__avaloniaXamlIlContext.IntermediateRoot);
                _.BeginInit();
                ((global::Avalonia.StyledElement)__avaloniaXamlIlContext.IntermediateRoot).Name = "HomeBtnPresenter";
                __avaloniaXamlIlContext.AvaloniaNameScope.Register("HomeBtnPresenter", __avaloniaXamlIlContext.IntermediateRoot);
                global::Avalonia.Controls.Presenters.ContentPresenter __presenter_280 = (global::Avalonia.Controls.Presenters.ContentPresenter)(__avaloniaXamlIlContext.IntermediateRoot);
                global::Avalonia.Controls.Presenters.ContentPresenter __parent_280 = __presenter_280;
                global::System.Object __o_281 = __presenter_280;
                ((global::Avalonia.AvaloniaObject)__parent_280).Bind(global::Avalonia.Controls.Presenters.ContentPresenter.BackgroundProperty, new global::Avalonia.Data.TemplateBinding(global::Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty).ProvideValue());
                CompiledAvaloniaXaml.XamlDynamicSetters.sbu(__parent_280, global::Avalonia.Data.BindingPriority.Template, new global::Avalonia.Data.TemplateBinding(global::Avalonia.Controls.ContentControl.ContentProperty).ProvideValue());
                ((global::Avalonia.AvaloniaObject)__parent_280).Bind(global::Avalonia.Controls.Presenters.ContentPresenter.PaddingProperty, new global::Avalonia.Data.TemplateBinding(global::Avalonia.Controls.Primitives.TemplatedControl.PaddingProperty).ProvideValue());
                (__parent_280).SetValue(global::Avalonia.Controls.Presenters.ContentPresenter.HorizontalContentAlignmentProperty, global::Avalonia.Layout.HorizontalAlignment.Stretch, global::Avalonia.Data.BindingPriority.Template);
                (__parent_280).SetValue(global::Avalonia.Controls.Presenters.ContentPresenter.VerticalContentAlignmentProperty, global::Avalonia.Layout.VerticalAlignment.Stretch, global::Avalonia.Data.BindingPriority.Template);
                ((System.ComponentModel.ISupportInitialize)__o_281).EndInit();
                return __o_281;
            }
        }
    }
}

#pragma warning restore 1591
