/*
 * Shared visual pieces for the persona sidebar are built in code and kept in static readonly
 * fields, so each template and converter is created once and shared by every instance of the view.
 * Each FuncControlTemplate lambda runs whenever a templated control applies it. It builds a small
 * visual tree, registers the named parts in the supplied name scope, and forwards the control's
 * Background, Padding, Content and alignment through TemplateBindings. Fixed values are set at
 * Template priority, so styles or local values on a part can still override them. The constructor
 * only loads the view's markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using AvaloniaColor = Avalonia.Media.Color;
using Avalonia.Media;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.DependencyInjection;

namespace Lanrera.Avalonia.Views.EmailControl;

public partial class PersonaSidebarView : UserControl
{
    /// <summary>
    /// Because the fields are static, one instance of each converter serves every sidebar view.
    /// </summary>
    private static readonly IValueConverter TemplateFieldBadge = new TemplateFieldBadgeConverter();
    private static readonly IValueConverter TemplateHasFields = new TemplateHasFieldsConverter();
    private static readonly IValueConverter InverseBoolean = new InverseBooleanConverter();
    private static readonly IValueConverter StringNotEmpty = new StringNotEmptyConverter();
    private static readonly IMultiValueConverter NameOrFallback = new NameOrFallbackConverter();

    /// <summary>
    /// The plus button is a box with a corner radius of 7 that takes the control's Background, with
    /// its content centred both ways. The control's Padding is not forwarded here, so the content
    /// sits directly inside the box.
    /// </summary>
    private static readonly FuncControlTemplate PlusTemplate = new FuncControlTemplate((parent, scope) =>
    {
        var plusBox = new Border { Name = "PlusBox" };
        // The part is registered under the same name it carries, so lookups by the name PlusBox in
        // this template scope find it.
        scope.Register("PlusBox", plusBox);
        plusBox.SetValue(Border.CornerRadiusProperty, new CornerRadius(7), BindingPriority.Template);
        plusBox.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));

        var plusPresenter = new ContentPresenter { Name = "PlusPresenter" };
        plusBox.Child = plusPresenter;
        scope.Register("PlusPresenter", plusPresenter);
        plusPresenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
        plusPresenter.SetValue(ContentPresenter.HorizontalContentAlignmentProperty, HorizontalAlignment.Center, BindingPriority.Template);
        plusPresenter.SetValue(ContentPresenter.VerticalContentAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);
        return plusBox;
    });

    /// <summary>
    /// The menu row has no border. A single presenter carries the background, padding, content and
    /// horizontal alignment, and vertical alignment is pinned to the centre.
    /// </summary>
    private static readonly FuncControlTemplate MenuRowTemplate = new FuncControlTemplate((parent, scope) =>
    {
        var menuRowPresenter = new ContentPresenter { Name = "MenuRowPresenter" };
        scope.Register("MenuRowPresenter", menuRowPresenter);
        menuRowPresenter.Bind(ContentPresenter.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
        menuRowPresenter.Bind(ContentPresenter.PaddingProperty, new TemplateBinding(TemplatedControl.PaddingProperty));
        menuRowPresenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
        menuRowPresenter.Bind(ContentPresenter.HorizontalContentAlignmentProperty, new TemplateBinding(ContentControl.HorizontalContentAlignmentProperty));
        menuRowPresenter.SetValue(ContentPresenter.VerticalContentAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);
        return menuRowPresenter;
    });

    /// <summary>
    /// The capsule uses a corner radius of 999, larger than any ordinary half-height, so the ends
    /// are drawn fully rounded. Unlike the menu row, Padding here is applied by the Border around
    /// the presenter.
    /// </summary>
    private static readonly FuncControlTemplate CapsuleTemplate = new FuncControlTemplate((parent, scope) =>
    {
        var capsuleBox = new Border { Name = "CapsuleBox" };
        scope.Register("CapsuleBox", capsuleBox);
        capsuleBox.SetValue(Border.CornerRadiusProperty, new CornerRadius(999), BindingPriority.Template);
        capsuleBox.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
        capsuleBox.Bind(Decorator.PaddingProperty, new TemplateBinding(TemplatedControl.PaddingProperty));

        var capsulePresenter = new ContentPresenter { Name = "CapsulePresenter" };
        capsuleBox.Child = capsulePresenter;
        scope.Register("CapsulePresenter", capsulePresenter);
        capsulePresenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
        capsulePresenter.SetValue(ContentPresenter.HorizontalContentAlignmentProperty, HorizontalAlignment.Center, BindingPriority.Template);
        capsulePresenter.SetValue(ContentPresenter.VerticalContentAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);
        return capsuleBox;
    });

    /// <summary>
    /// A Panel overlays its children in one cell. The border is added first, so it renders behind
    /// the presenter.
    /// </summary>
    private static readonly FuncControlTemplate RowTemplate = new FuncControlTemplate((parent, scope) =>
    {
        var panel = new Panel();

        var rowBox = new Border { Name = "RowBox" };
        panel.Children.Add(rowBox);
        scope.Register("RowBox", rowBox);
        // The -0.5 margin grows the box by half a unit on each side. Combined with CenterBorder
        // sizing, this lets the background fill reach the middle of the stroke.
        rowBox.SetValue(Layoutable.MarginProperty, new Thickness(-0.5), BindingPriority.Template);
        rowBox.SetValue(Border.CornerRadiusProperty, new CornerRadius(9.5), BindingPriority.Template);
        rowBox.SetValue(Border.BackgroundSizingProperty, BackgroundSizing.CenterBorder, BindingPriority.Template);
        rowBox.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
        rowBox.Bind(Border.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty));
        rowBox.Bind(Border.BorderThicknessProperty, new TemplateBinding(TemplatedControl.BorderThicknessProperty));

        // The presenter is a sibling of the border, not its child. Border thickness therefore does
        // not push the content inward, and only Padding sets the inset.
        var rowPresenter = new ContentPresenter { Name = "RowPresenter" };
        panel.Children.Add(rowPresenter);
        scope.Register("RowPresenter", rowPresenter);
        rowPresenter.Bind(ContentPresenter.PaddingProperty, new TemplateBinding(TemplatedControl.PaddingProperty));
        rowPresenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
        rowPresenter.Bind(ContentPresenter.HorizontalContentAlignmentProperty, new TemplateBinding(ContentControl.HorizontalContentAlignmentProperty));
        // Top alignment makes multi-line content start at the top edge of the row, not float in
        // its middle.
        rowPresenter.SetValue(ContentPresenter.VerticalContentAlignmentProperty, VerticalAlignment.Top, BindingPriority.Template);
        return panel;
    });

    /// <summary>
    /// Each call returns a new StackPanel, since every items host needs its own panel. The panel
    /// places 8 units of space between consecutive items.
    /// </summary>
    private static readonly FuncTemplate<Panel?> SpacedItemsPanel = new FuncTemplate<Panel?>(() =>
    {
        var stackPanel = new StackPanel();
        stackPanel.SetValue(StackPanel.SpacingProperty, 8d, BindingPriority.Template);
        return stackPanel;
    });

    public PersonaSidebarView()
    {
        InitializeComponent();
    }
}
