using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using System;

namespace Lanrera.Avalonia.Views.MainUI.Sidebar;

/// <summary>
/// <see cref="TextBlock"/> 값(카운트 등)이 바뀔 때 slide+fade 한 번.
/// <see cref="Transitions"/> 가 없으면 2개(<see cref="Visual.OpacityProperty"/> ease 0.30s +
/// <see cref="Visual.RenderTransformProperty"/> ease 0.30s)를 등록하고, 값 변경 순간만 일시 해제해
/// opacity 0 + translateY(4px) 로 옮긴 뒤 다시 붙여 제자리로 애니메이션.
/// 첫 값은 rest state 로 간주해서 transition 무, 후속 변경마다 1회 방출.
/// </summary>
public static class CountRoll
{
    /// <summary>
    /// Per-TextBlock flag marking that the first text has arrived, so the initial value shows
    /// without animation.
    /// </summary>
    private static readonly AttachedProperty<bool> SeenProperty =
        AvaloniaProperty.RegisterAttached<TextBlock, bool>("Seen", typeof(CountRoll), false);
    public static readonly AttachedProperty<bool> EnabledProperty =
        AvaloniaProperty.RegisterAttached<TextBlock, bool>("Enabled", typeof(CountRoll), false);

    static CountRoll()
    {
        EnabledProperty.Changed.AddClassHandler<TextBlock>(OnEnabledChanged);
    }

    public static void SetEnabled(TextBlock t, bool v) => t.SetValue(EnabledProperty, v);
    public static bool GetEnabled(TextBlock t) => t.GetValue(EnabledProperty);

    private static void OnEnabledChanged(TextBlock text, AvaloniaPropertyChangedEventArgs e)
    {
        // Always detach first so toggling Enabled on repeatedly never stacks a second handler.
        text.PropertyChanged -= OnTextBlockPropertyChanged;
        if (e.NewValue is bool enabled && enabled)
        {
            text.PropertyChanged += OnTextBlockPropertyChanged;
        }
    }

    private static void OnTextBlockPropertyChanged(
        object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property != TextBlock.TextProperty || sender is not TextBlock text)
        {
            return;
        }

        // The first Text change is the rest state: mark it seen and skip the animation.
        if (!text.GetValue(SeenProperty))
        {
            text.SetValue(SeenProperty, true);
            return;
        }

        // 트랜지션을 잠시 떼고 opacity 0 + translateY(4px) 로 즉시 옮긴 뒤, 다시 붙여 제자리로 애니메이션.
        if (text.Transitions == null)
        {
            // Transitions are created only when none exist, so any transitions set from outside
            // are kept and reused instead.
            text.Transitions = new Transitions
            {
                new DoubleTransition { Property = Visual.OpacityProperty, Duration = TimeSpan.FromMilliseconds(300), Easing = new SineEaseInOut() },
                new TransformOperationsTransition { Property = Visual.RenderTransformProperty, Duration = TimeSpan.FromMilliseconds(300), Easing = new SineEaseInOut() },
            };
        }
        var tmp = text.Transitions;
        // Detaching the transitions makes the jump to opacity 0 and 4px down instant; with them
        // attached the reset itself would animate.
        text.Transitions = null;
        text.Opacity = 0.0;
        text.RenderTransform = TransformOperations.Parse("translateY(4px)");
        // Reattach before setting the final values so only the move back to opacity 1 and 0px is
        // animated over 300ms.
        text.Transitions = tmp;

        text.Opacity = 1.0;
        text.RenderTransform = TransformOperations.Parse("translateY(0px)");
    }
}
