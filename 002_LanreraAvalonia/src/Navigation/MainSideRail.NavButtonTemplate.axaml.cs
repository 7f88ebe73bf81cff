/*
 * Builds, in code, the visual tree that a rail navigation button uses as its template, returning a
 * 52 by 44 panel with stacked layers. Later children of a Panel draw on top, so the order runs: a
 * blurred glow, the idle circle, a tint circle, the active circle, then the idle, hover and active
 * icons. Only the idle circle and idle icon start visible. The others start at opacity 0 and fade
 * through a shared opacity transition, so styles can switch states by changing opacity on the
 * named parts.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Lanrera.Avalonia.Controls;
using Lanrera.Avalonia.Platform;
using System;

namespace Lanrera.Avalonia.Navigation;

public partial class MainSideRail : UserControl
{
    private partial class NavButtonTemplate
    {
        public static object Build(IServiceProvider serviceProvider)
        {
            // When the provider has no name scope, registration is skipped and the parts cannot be
            // found by name.
            var nameScope = serviceProvider.GetService(typeof(INameScope)) as INameScope;

            // Each call returns a new collection, so every part gets its own transition: 1,600,000
            // ticks of 100 ns each is 160 ms.
            Transitions OpacityFade() => new Transitions
            {
                new DoubleTransition
                {
                    Property = Visual.OpacityProperty,
                    Duration = TimeSpan.FromTicks(1600000L),
                    Easing = new SineEaseInOut(),
                }
            };

            // A corner radius of 17 is half of the 34 side, which makes the border a full circle
            // centred in the panel.
            Border CreateCircle(string name)
            {
                var circle = new Border { Name = name };
                nameScope?.Register(name, circle);
                // Template priority ranks below local values and style triggers, so selector-based
                // styles can still override these defaults such as the opacity.
                circle.SetValue(Layoutable.WidthProperty, 34d, BindingPriority.Template);
                circle.SetValue(Layoutable.HeightProperty, 34d, BindingPriority.Template);
                circle.SetValue(Border.CornerRadiusProperty, new CornerRadius(17d, 17d, 17d, 17d), BindingPriority.Template);
                circle.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center, BindingPriority.Template);
                circle.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);
                circle.SetValue(Animatable.TransitionsProperty, OpacityFade(), BindingPriority.Template);
                return circle;
            }

            // The symbol and the Fallback* values come from the templated button through template
            // bindings, so every icon layer shows the same glyph and differs only in brush and
            // opacity.
            SymbolIcon CreateIcon(string name)
            {
                var icon = new SymbolIcon { Name = name };
                nameScope?.Register(name, icon);
                icon.Bind(SymbolIcon.SymbolProperty, new TemplateBinding(RailNavButton.SymbolProperty));
                icon.SetValue(SymbolIcon.PointSizeProperty, 15d, BindingPriority.Template);
                icon.SetValue(SymbolIcon.WeightProperty, SymbolWeight.Semibold, BindingPriority.Template);
                icon.Bind(SymbolIcon.FallbackDataProperty, new TemplateBinding(RailNavButton.IconDataProperty));
                icon.Bind(SymbolIcon.FallbackSizeProperty, new TemplateBinding(RailNavButton.IconSizeProperty));
                icon.Bind(SymbolIcon.FallbackStrokeThicknessProperty, new TemplateBinding(RailNavButton.IconStrokeProperty));
                icon.Bind(SymbolIcon.FallbackFilledProperty, new TemplateBinding(RailNavButton.IconFilledProperty));
                icon.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center, BindingPriority.Template);
                icon.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);
                icon.SetValue(Animatable.TransitionsProperty, OpacityFade(), BindingPriority.Template);
                return icon;
            }

            var root = new Panel();
            root.SetValue(Layoutable.WidthProperty, 52d, BindingPriority.Template);
            root.SetValue(Layoutable.HeightProperty, 44d, BindingPriority.Template);
            // A fully transparent but non-null background keeps the whole 52 by 44 area
            // hit-testable for pointer input.
            root.SetValue(Panel.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu), BindingPriority.Template);

            var activeGlow = CreateCircle("ActiveGlow");
            activeGlow.SetValue(Visual.OpacityProperty, 0d, BindingPriority.Template);
            // The 2-pixel top margin moves the glow down relative to the other circles.
            activeGlow.SetValue(Layoutable.MarginProperty, new Thickness(0d, 2d, 0d, 0d), BindingPriority.Template);
            // The glow does not take pointer input, so hits go to the panel.
            activeGlow.SetValue(InputElement.IsHitTestVisibleProperty, false, BindingPriority.Template);
            activeGlow.Bind(Border.BackgroundProperty, new TemplateBinding(RailNavButton.HoverIconBrushProperty));
            var glowBlur = new BlurEffect();
            // The blur radius reuses NativeNavTopGap from the enclosing class.
            glowBlur.SetValue(BlurEffect.RadiusProperty, NativeNavTopGap, BindingPriority.Template);
            activeGlow.SetValue(Visual.EffectProperty, glowBlur, BindingPriority.Template);
            root.Children.Add(activeGlow);

            var idleCircle = CreateCircle("IdleCircle");
            // A resource observable re-applies the brush whenever the resource lookup changes, for
            // example after a theme switch.
            idleCircle.Bind(Border.BackgroundProperty, idleCircle.GetResourceObservable("RailIdleCircleBrush"), BindingPriority.Template);
            root.Children.Add(idleCircle);

            var tintCircle = CreateCircle("TintCircle");
            tintCircle.SetValue(Visual.OpacityProperty, 0d, BindingPriority.Template);
            tintCircle.Bind(Border.BackgroundProperty, new TemplateBinding(RailNavButton.TintBrushProperty));
            root.Children.Add(tintCircle);

            var activeCircle = CreateCircle("ActiveCircle");
            activeCircle.SetValue(Visual.OpacityProperty, 0d, BindingPriority.Template);
            activeCircle.Bind(Border.BackgroundProperty, new TemplateBinding(RailNavButton.ActiveBrushProperty));
            root.Children.Add(activeCircle);

            var iconIdle = CreateIcon("IconIdle");
            iconIdle.Bind(SymbolIcon.BrushProperty, iconIdle.GetResourceObservable("RailIconIdleBrush"), BindingPriority.Template);
            root.Children.Add(iconIdle);

            var iconHover = CreateIcon("IconHover");
            iconHover.SetValue(Visual.OpacityProperty, 0d, BindingPriority.Template);
            iconHover.Bind(SymbolIcon.BrushProperty, new TemplateBinding(RailNavButton.HoverIconBrushProperty));
            root.Children.Add(iconHover);

            var iconActive = CreateIcon("IconActive");
            iconActive.SetValue(Visual.OpacityProperty, 0d, BindingPriority.Template);
            // Opaque white for the active icon, drawn over the active circle's brush.
            iconActive.SetValue(SymbolIcon.BrushProperty, new ImmutableSolidColorBrush(0xFFFFFFFFu), BindingPriority.Template);
            root.Children.Add(iconActive);

            return root;
        }
    }
}
