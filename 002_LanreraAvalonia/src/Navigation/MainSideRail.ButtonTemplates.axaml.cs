/*
 * Builds in code the visual trees that serve as templates for the rail's tint button and settings
 * button. Each builder returns a 52×30 Panel root and registers its named parts in the name scope
 * it is given, so other code can find "Circle", "IconIdle" and "IconActive" by name. Values go in
 * at Template priority through SetTemplateValue. Resource-backed values go through BindResource.
 * In the settings template, the circle and the active icon start at zero opacity and carry 160 ms
 * opacity transitions, so any later change to their opacity fades in rather than jumping.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Lanrera.Avalonia.Controls;
using Lanrera.Avalonia.Platform;
using System;

namespace Lanrera.Avalonia.Navigation;

public partial class MainSideRail : UserControl
{
    private static Control BuildTintButtonTemplate(INameScope nameScope)
    {
        var root = new Panel();
        SetTemplateValue(root, Layoutable.WidthProperty, 52d);
        SetTemplateValue(root, Layoutable.HeightProperty, 30d);
        // A fully transparent brush, rather than no brush, lets pointer hit-testing cover the
        // whole 52×30 area and not just the circle and icon.
        SetTemplateValue<IBrush?>(root, Panel.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu));

        var circle = new Border { Name = "Circle" };
        root.Children.Add(circle);
        // Registering the part is what makes "Circle" findable through the template's name scope;
        // setting Name alone does not add it there.
        nameScope.Register("Circle", circle);
        SetTemplateValue(circle, Layoutable.WidthProperty, 30d);
        SetTemplateValue(circle, Layoutable.HeightProperty, 30d);
        SetTemplateValue(circle, Border.CornerRadiusProperty, new CornerRadius(15d));
        // Both the circle's opacity and its fill follow the templated RailTintButton's TintOpacity
        // and TintBrush, so the tint is driven entirely from the button's own properties.
        circle.Bind(Visual.OpacityProperty, new TemplateBinding(RailTintButton.TintOpacityProperty));
        circle.Bind(Border.BackgroundProperty, new TemplateBinding(RailTintButton.TintBrushProperty));
        CenterInTemplate(circle);

        var icon = new SymbolIcon();
        root.Children.Add(icon);
        icon.Bind(SymbolIcon.SymbolProperty, new TemplateBinding(RailTintButton.SymbolProperty));
        SetTemplateValue(icon, SymbolIcon.PointSizeProperty, 14d);
        icon.SetValue(SymbolIcon.WeightProperty, SymbolWeight.Semibold, BindingPriority.Template);
        icon.Bind(SymbolIcon.FallbackDataProperty, new TemplateBinding(RailTintButton.IconDataProperty));
        SetTemplateValue(icon, SymbolIcon.FallbackSizeProperty, 15d);
        SetTemplateValue(icon, SymbolIcon.FallbackStrokeThicknessProperty, 2.4);
        // The icon brush comes from the "RailIconBottomBrush" resource and is updated whenever
        // that resource changes.
        BindResource(icon, SymbolIcon.BrushProperty, "RailIconBottomBrush");
        CenterInTemplate(icon);

        return root;
    }

    private static Control BuildSettingsButtonTemplate(INameScope nameScope)
    {
        var root = new Panel();
        SetTemplateValue(root, Layoutable.WidthProperty, 52d);
        SetTemplateValue(root, Layoutable.HeightProperty, 30d);
        SetTemplateValue<IBrush?>(root, Panel.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu));

        // This Circle is a Panel wrapping the fill, so the animated Circle opacity and the
        // resource-driven fill opacity stay separate and multiply; for example, a fill opacity of
        // 0.8 under a Circle at 0.5 renders at 0.4.
        var circle = new Panel { Name = "Circle" };
        root.Children.Add(circle);
        nameScope.Register("Circle", circle);
        // Starts hidden; the fade-in comes from whatever later raises this opacity.
        SetTemplateValue(circle, Visual.OpacityProperty, 0d);
        SetTemplateValue<Transitions?>(circle, Animatable.TransitionsProperty, CreateOpacityTransitions());

        var fill = new Border();
        circle.Children.Add(fill);
        SetTemplateValue(fill, Layoutable.WidthProperty, 30d);
        SetTemplateValue(fill, Layoutable.HeightProperty, 30d);
        SetTemplateValue(fill, Border.CornerRadiusProperty, new CornerRadius(15d));
        BindResource(fill, Visual.OpacityProperty, "LanreraRail.SettingsActiveOpacity");
        BindResource(fill, Border.BackgroundProperty, "LanreraAccentBrush");
        CenterInTemplate(fill);

        // Idle and active icons show the same symbol stacked in one place; fading one against the
        // other swaps the idle resource brush for white without rebuilding anything.
        var iconIdle = new SymbolIcon { Name = "IconIdle" };
        root.Children.Add(iconIdle);
        nameScope.Register("IconIdle", iconIdle);
        iconIdle.Bind(SymbolIcon.SymbolProperty, new TemplateBinding(RailSettingsButton.SymbolProperty));
        SetTemplateValue(iconIdle, SymbolIcon.PointSizeProperty, 15d);
        iconIdle.SetValue(SymbolIcon.WeightProperty, SymbolWeight.Semibold, BindingPriority.Template);
        iconIdle.Bind(SymbolIcon.FallbackDataProperty, new TemplateBinding(RailSettingsButton.IconDataProperty));
        SetTemplateValue(iconIdle, SymbolIcon.FallbackSizeProperty, 16d);
        SetTemplateValue(iconIdle, SymbolIcon.FallbackStrokeThicknessProperty, 2.4);
        BindResource(iconIdle, SymbolIcon.BrushProperty, "RailIconIdleBrush");
        CenterInTemplate(iconIdle);
        SetTemplateValue<Transitions?>(iconIdle, Animatable.TransitionsProperty, CreateOpacityTransitions());

        var iconActive = new SymbolIcon { Name = "IconActive" };
        root.Children.Add(iconActive);
        nameScope.Register("IconActive", iconActive);
        iconActive.Bind(SymbolIcon.SymbolProperty, new TemplateBinding(RailSettingsButton.SymbolProperty));
        SetTemplateValue(iconActive, SymbolIcon.PointSizeProperty, 15d);
        iconActive.SetValue(SymbolIcon.WeightProperty, SymbolWeight.Semibold, BindingPriority.Template);
        iconActive.Bind(SymbolIcon.FallbackDataProperty, new TemplateBinding(RailSettingsButton.IconDataProperty));
        SetTemplateValue(iconActive, SymbolIcon.FallbackSizeProperty, 16d);
        SetTemplateValue(iconActive, SymbolIcon.FallbackStrokeThicknessProperty, 2.4);
        // Hidden at first, so only the idle icon shows until the opacity is changed elsewhere.
        SetTemplateValue(iconActive, Visual.OpacityProperty, 0d);
        SetTemplateValue<IBrush?>(iconActive, SymbolIcon.BrushProperty, new ImmutableSolidColorBrush(0xFFFFFFFFu));
        CenterInTemplate(iconActive);
        SetTemplateValue<Transitions?>(iconActive, Animatable.TransitionsProperty, CreateOpacityTransitions());

        return root;
    }

    /// <summary>
    /// Returns a new collection on each call, so every part gets its own Transitions instance
    /// instead of sharing one.
    /// </summary>
    private static Transitions CreateOpacityTransitions()
    {
        return new Transitions
        {
            new DoubleTransition
            {
                Property = Visual.OpacityProperty,
                Duration = TimeSpan.FromMilliseconds(160),
                Easing = new SineEaseInOut()
            }
        };
    }

    private static void CenterInTemplate(Control control)
    {
        SetTemplateValue(control, Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        SetTemplateValue(control, Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center);
    }

    /// <summary>
    /// GetResourceObservable resolves the key from the control's place in the tree and emits again
    /// when the resource changes, which keeps theme switches live.
    /// </summary>
    private static void BindResource(Control control, AvaloniaProperty property, string key)
    {
        control.Bind(property, control.GetResourceObservable(key), BindingPriority.Template);
    }

    /// <summary>
    /// Template priority is outranked by local values, animations and triggered styles, so those
    /// can still override the defaults set here.
    /// </summary>
    private static void SetTemplateValue<T>(AvaloniaObject target, StyledProperty<T> property, T value)
    {
        target.SetValue(property, value, BindingPriority.Template);
    }
}
