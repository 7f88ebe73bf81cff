/*
 * Opens or closes any Control through the attached IsExpanded flag. A static handler reacts to
 * each change, a per-control flag makes the first change snap into place, and a shared opacity
 * transition fades every later change. Deferred steps re-check IsExpanded because it may flip
 * again while they wait.
 */
using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;

namespace Lanrera.Avalonia.Views.MainUI.Sidebar;

/// <summary>
/// 내용 높이를 측정하지 않고 행을 접었다 편다 — opacity 페이드(0.18s) 후 <c>IsVisible</c> 전환.
/// 펼칠 때는 먼저 보이게 한 뒤 다음 렌더에서 페이드 인, 접을 때는 페이드 아웃이 끝나면 숨김.
/// 초기 로드(첫 평가)는 애니메이션 없이 스냅.
/// </summary>
public static class AnimatedExpand
{
    public static readonly AttachedProperty<bool> IsExpandedProperty =
        AvaloniaProperty.RegisterAttached<Control, bool>("IsExpanded", typeof(AnimatedExpand));

    public static void SetIsExpanded(Control c, bool v) => c.SetValue(IsExpandedProperty, v);
    public static bool GetIsExpanded(Control c) => c.GetValue(IsExpandedProperty);

    /// <summary>
    /// Shared by the transition and the collapse timer, so the control is hidden only after the
    /// fade-out has had time to finish.
    /// </summary>
    private static readonly TimeSpan FadeDuration = TimeSpan.FromSeconds(0.18);

    /// <summary>첫 평가 여부 — 초기 로드는 애니메이션 없이 바로 적용.</summary>
    private static readonly AttachedProperty<bool> InitializedProperty =
        AvaloniaProperty.RegisterAttached<Control, bool>("Initialized", typeof(AnimatedExpand));

    static AnimatedExpand()
    {
        IsExpandedProperty.Changed.AddClassHandler<Control>(OnIsExpandedChanged);
    }

    private static void OnIsExpandedChanged(Control el, AvaloniaPropertyChangedEventArgs e)
    {
        var expand = e.GetNewValue<bool>();

        // Read before it is set, so only the first change seen on each control snaps.
        bool init = !el.GetValue(InitializedProperty);
        el.SetValue(InitializedProperty, true);
        if (init)
        {
            // Installed even on the snap path so that later changes already have a transition to
            // animate.
            EnsureFade(el);
            el.Opacity = expand ? 1 : 0;
            el.IsVisible = expand;
            return;
        }

        EnsureFade(el);
        if (expand)
        {
            el.IsVisible = true;
            el.Opacity = 0;

            // Deferred to render priority so that opacity 0 is applied first and the fade starts
            // from 0. The step is skipped if the row was collapsed in the meantime.
            Dispatcher.UIThread.Post(() =>
            {
                if (GetIsExpanded(el))
                {
                    el.Opacity = 1;
                }
            }, DispatcherPriority.Render);
        }
        else
        {
            el.Opacity = 0;
            // Hides the control only if it is still collapsed when the timer fires, so a quick
            // re-expand is not cut off.
            DispatcherTimer.RunOnce(() =>
            {
                if (!GetIsExpanded(el))
                {
                    el.IsVisible = false;
                }
            }, FadeDuration);
        }
    }

    private static void EnsureFade(Control el)
    {
        // Existing non-empty Transitions are kept unchanged.
        if (el.Transitions is { Count: > 0 })
        {
            return;
        }

        el.Transitions = new Transitions
        {
            new DoubleTransition
            {
                Property = Visual.OpacityProperty,
                Duration = FadeDuration,
                Easing = new SineEaseInOut(),
            },
        };
    }
}
