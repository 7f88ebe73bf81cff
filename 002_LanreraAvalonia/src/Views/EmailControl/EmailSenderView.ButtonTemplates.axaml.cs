/*
 * Builds the visual trees for the view's button looks in code, each as a method with the
 * (TemplatedControl, INameScope) to Control shape that Avalonia's FuncControlTemplate takes. Every
 * builder wraps a ContentPresenter, often inside a Border, and uses TemplateBinding to tie the
 * presenter's Content, and usually Background or Padding, to the templated control. Most builders
 * also register their named parts in the supplied scope. Fixed looks such as corner radius and
 * content alignment are set at Template priority, so a local value can still replace them. Two
 * shared helpers do the content binding and the centering.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Lanrera.Avalonia.Views.EmailControl;

public partial class EmailSenderView : UserControl
{
    /// <summary>
    /// Shows the templated control's Content inside the presenter; without this binding each button
    /// would render with no content.
    /// </summary>
    private static void BindContent(ContentPresenter presenter)
    {
        presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
    }

    /// <summary>
    /// Centers content on both axes at Template priority, so a local alignment value on the
    /// presenter still wins over these.
    /// </summary>
    private static void CenterContent(ContentPresenter presenter)
    {
        presenter.SetValue(ContentPresenter.HorizontalContentAlignmentProperty, HorizontalAlignment.Center, BindingPriority.Template);
        presenter.SetValue(ContentPresenter.VerticalContentAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);
    }

    /// <summary>
    /// Rounded box whose Background and Padding follow the control, with the content centered
    /// inside the padding. With radius 20, a control 40 units tall gets fully round ends.
    /// </summary>
    private static Control BuildPillTemplate(TemplatedControl parent, INameScope scope)
    {
        var box = new Border { Name = "PillBox" };
        // Registering under the same string as Name lets lookups in this scope find the part; each
        // name is registered once per template scope, because two elements under one name in a
        // scope is an error.
        scope.Register("PillBox", box);
        box.SetValue(Border.CornerRadiusProperty, new CornerRadius(20), BindingPriority.Template);
        box.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
        box.Bind(Decorator.PaddingProperty, new TemplateBinding(TemplatedControl.PaddingProperty));

        var presenter = new ContentPresenter { Name = "PillPresenter" };
        box.Child = presenter;
        scope.Register("PillPresenter", presenter);
        BindContent(presenter);
        CenterContent(presenter);
        return box;
    }

    /// <summary>
    /// Bare presenter that paints the control's Background itself; content is centered only
    /// vertically, so horizontal placement follows the presenter's own setting.
    /// </summary>
    private static Control BuildAccountTemplate(TemplatedControl parent, INameScope scope)
    {
        var presenter = new ContentPresenter { Name = "AccountPresenter" };
        scope.Register("AccountPresenter", presenter);
        presenter.Bind(ContentPresenter.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
        BindContent(presenter);
        presenter.SetValue(ContentPresenter.VerticalContentAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);
        return presenter;
    }

    /// <summary>
    /// Same as the pill but with radius 8 and no Padding binding, so the content is centered over
    /// the whole box.
    /// </summary>
    private static Control BuildAddTemplate(TemplatedControl parent, INameScope scope)
    {
        var box = new Border { Name = "AddBox" };
        scope.Register("AddBox", box);
        box.SetValue(Border.CornerRadiusProperty, new CornerRadius(8), BindingPriority.Template);
        box.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));

        var presenter = new ContentPresenter { Name = "AddPresenter" };
        box.Child = presenter;
        scope.Register("AddPresenter", presenter);
        BindContent(presenter);
        CenterContent(presenter);
        return box;
    }

    /// <summary>
    /// Places the border and the presenter side by side in a Panel instead of nesting them, so the
    /// bound BorderThickness does not inset the content; the presenter is added second and draws on
    /// top.
    /// </summary>
    private static Control BuildCcTemplate(TemplatedControl parent, INameScope scope)
    {
        var panel = new Panel();

        var box = new Border { Name = "CcBox" };
        panel.Children.Add(box);
        scope.Register("CcBox", box);
        // The negative margin makes the border half a unit larger than the panel on every side;
        // for example, a panel 100 wide gets a border 101 wide.
        box.SetValue(Layoutable.MarginProperty, new Thickness(-0.5), BindingPriority.Template);
        box.SetValue(Border.CornerRadiusProperty, new CornerRadius(6.5), BindingPriority.Template);
        // CenterBorder fills the background out to the middle of the stroke rather than to its
        // outer edge.
        box.SetValue(Border.BackgroundSizingProperty, BackgroundSizing.CenterBorder, BindingPriority.Template);
        box.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
        box.Bind(Border.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty));
        box.Bind(Border.BorderThicknessProperty, new TemplateBinding(TemplatedControl.BorderThicknessProperty));

        var presenter = new ContentPresenter { Name = "CcPresenter" };
        panel.Children.Add(presenter);
        scope.Register("CcPresenter", presenter);
        BindContent(presenter);
        CenterContent(presenter);
        return panel;
    }

    /// <summary>
    /// No centering is applied here, so the content uses the presenter's default alignment inside
    /// the padded box.
    /// </summary>
    private static Control BuildMoreTemplate(TemplatedControl parent, INameScope scope)
    {
        var box = new Border { Name = "MoreBox" };
        scope.Register("MoreBox", box);
        box.SetValue(Border.CornerRadiusProperty, new CornerRadius(6), BindingPriority.Template);
        box.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
        box.Bind(Decorator.PaddingProperty, new TemplateBinding(TemplatedControl.PaddingProperty));

        var presenter = new ContentPresenter { Name = "MorePresenter" };
        box.Child = presenter;
        scope.Register("MorePresenter", presenter);
        BindContent(presenter);
        return box;
    }

    /// <summary>
    /// Radius 999 is larger than half the height of any ordinary button, so the ends come out fully
    /// round. Nothing is registered, so no part of this template can be found by name.
    /// </summary>
    private static Control BuildRoundTemplate(TemplatedControl parent, INameScope scope)
    {
        var box = new Border();
        box.SetValue(Border.CornerRadiusProperty, new CornerRadius(999), BindingPriority.Template);
        box.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
        box.Bind(Decorator.PaddingProperty, new TemplateBinding(TemplatedControl.PaddingProperty));

        var presenter = new ContentPresenter();
        box.Child = presenter;
        BindContent(presenter);
        return box;
    }

    /// <summary>
    /// Presenter-only template: the presenter paints the control's Background and the content keeps
    /// its default alignment.
    /// </summary>
    private static Control BuildChipRemoveTemplate(TemplatedControl parent, INameScope scope)
    {
        var presenter = new ContentPresenter { Name = "ChipXPresenter" };
        scope.Register("ChipXPresenter", presenter);
        presenter.Bind(ContentPresenter.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
        BindContent(presenter);
        return presenter;
    }

    /// <summary>
    /// Padding goes on the presenter itself, and horizontal Stretch lets the header content span
    /// the full width while staying vertically centered.
    /// </summary>
    private static Control BuildSectionHeadTemplate(TemplatedControl parent, INameScope scope)
    {
        var presenter = new ContentPresenter { Name = "SectionHeadPresenter" };
        scope.Register("SectionHeadPresenter", presenter);
        presenter.Bind(ContentPresenter.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
        presenter.Bind(ContentPresenter.PaddingProperty, new TemplateBinding(TemplatedControl.PaddingProperty));
        BindContent(presenter);
        presenter.SetValue(ContentPresenter.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch, BindingPriority.Template);
        presenter.SetValue(ContentPresenter.VerticalContentAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);
        return presenter;
    }

    /// <summary>
    /// Rounded box like the add template but with radius 10; the content is centered and there is
    /// no padding binding.
    /// </summary>
    private static Control BuildTileTemplate(TemplatedControl parent, INameScope scope)
    {
        var box = new Border { Name = "TileBox" };
        scope.Register("TileBox", box);
        box.SetValue(Border.CornerRadiusProperty, new CornerRadius(10), BindingPriority.Template);
        box.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));

        var presenter = new ContentPresenter { Name = "TilePresenter" };
        box.Child = presenter;
        scope.Register("TilePresenter", presenter);
        BindContent(presenter);
        CenterContent(presenter);
        return box;
    }

    /// <summary>
    /// Same structure as the chip remove template, under its own part name.
    /// </summary>
    private static Control BuildAttachRemoveTemplate(TemplatedControl parent, INameScope scope)
    {
        var presenter = new ContentPresenter { Name = "AttachXPresenter" };
        scope.Register("AttachXPresenter", presenter);
        presenter.Bind(ContentPresenter.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
        BindContent(presenter);
        return presenter;
    }

    /// <summary>
    /// Same setup as the account template: the presenter paints the Background, and content is
    /// centered only vertically.
    /// </summary>
    private static Control BuildPlainChipTemplate(TemplatedControl parent, INameScope scope)
    {
        var presenter = new ContentPresenter { Name = "PlainChipPresenter" };
        scope.Register("PlainChipPresenter", presenter);
        presenter.Bind(ContentPresenter.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
        BindContent(presenter);
        presenter.SetValue(ContentPresenter.VerticalContentAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);
        return presenter;
    }
}
