/*
 * Drives a logout progress screen from a LogoutProcessingViewModel. Bind hooks the model's
 * PropertyChanged, rebuilds the info cards from its Cards list and sets the progress fill. Later
 * Progress and StepText changes are run on the UI thread, and step changes crossfade the old text
 * out while the new text fades in. Each card is built in code as a glass-style row with an icon
 * circle and two lines of text, and slides in once added. The binding is dropped when the
 * DataContext changes to something else or the view leaves the visual tree.
 */
using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Threading;
using Lanrera.Avalonia.Controls;
using Lanrera.Avalonia.Platform;
using Lanrera.Windows.Views.Onboarding;

namespace Lanrera.Avalonia.Views.Onboarding;

public partial class LogoutProcessingView : UserControl
{
    /// <summary>
    /// Fill width at full progress; a fraction of 0.25 gives a 75-pixel fill.
    /// </summary>
    private const double ProgressBarWidth = 300;

    private LogoutProcessingViewModel? _vm;
    /// <summary>
    /// Text currently on screen, kept as the outgoing text for the next crossfade; null means there
    /// is nothing to fade from.
    /// </summary>
    private string? _shownStep;

    /// <summary>
    /// Ease-out cubic-bezier curve shared by both card entrance transitions.
    /// </summary>
    private static readonly SplineEasing SwiftEaseOut = new(new KeySpline(0, 0, 0.58, 1));

    public LogoutProcessingView()
    {
        InitializeComponent();
        // Any non-matching DataContext binds null, which unsubscribes and clears the cards.
        DataContextChanged += (_, _) => Bind(DataContext as LogoutProcessingViewModel);
        DetachedFromVisualTree += (_, _) => Bind(null);
    }

    private void Bind(LogoutProcessingViewModel? vm)
    {
        // Rebinding the same model would subscribe twice and duplicate the cards, so it is
        // skipped.
        if (ReferenceEquals(vm, _vm))
            return;

        if (_vm is not null)
            _vm.PropertyChanged -= OnVmPropertyChanged;

        _vm = vm;
        // Cards are cleared before the null check so a detached view keeps no stale cards, and the
        // shown step is reset to the new model's text so the first change crossfades from it.
        CardsHost.Children.Clear();
        _shownStep = _vm?.StepText;

        if (_vm is null)
            return;

        _vm.PropertyChanged += OnVmPropertyChanged;
        BuildInfoCards(_vm);
        SetProgress(_vm.Progress);
    }

    private void OnVmPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Captured locally so the posted action uses the model that raised the event even if Bind
        // swaps _vm before the action runs.
        var vm = _vm;
        if (vm is null) return;
        Action? apply = e.PropertyName switch
        {
            nameof(LogoutProcessingViewModel.Progress) => () => SetProgress(vm.Progress),
            nameof(LogoutProcessingViewModel.StepText) => () => CrossfadeStep(vm.StepText),
            _ => null,
        };
        if (apply is null) return;
        // On the UI thread the change applies at once; from any other thread it is queued, since
        // controls may only be touched on the UI thread.
        if (Dispatcher.UIThread.CheckAccess())
            apply();
        else
            Dispatcher.UIThread.Post(apply);
    }

    private void SetProgress(double fraction)
    {
        // Out-of-range values are pinned: 1.4 gives 300 pixels and -0.2 gives 0.
        fraction = Math.Clamp(fraction, 0.0, 1.0);
        ProgressFill.Width = ProgressBarWidth * fraction;
    }

    private void CrossfadeStep(string next)
    {
        var prev = _shownStep;
        _shownStep = next;
        // No crossfade for the first value or an unchanged one.
        if (prev is null || prev == next)
            return;

        StepTextOut.Text = prev;
        Restart(StepTextOut, 1, 0);
        Restart(StepText, 0, 1);
    }

    private static void Restart(Visual v, double from, double to)
    {
        // Transitions are removed so the jump to the start opacity is instant, then restored so
        // setting the end opacity animates from the start value.
        var t = v.Transitions;
        v.Transitions = null;
        v.Opacity = from;
        v.Transitions = t;
        v.Opacity = to;
    }

    private void BuildInfoCards(LogoutProcessingViewModel vm)
    {
        foreach (var card in vm.Cards)
            AddCard(card);
    }

    private void AddCard(LogoutInfoCard info)
    {
        // Icon circle: symbol with fallback geometry.
        var circleBg = new Ellipse { Fill = new SolidColorBrush(Color.FromArgb(38, 255, 255, 255)) };
        // Fallback geometry is filled or stroked at 2 pixels depending on the card's flag.
        var icon = new SymbolIcon
        {
            Symbol = info.Symbol,
            PointSize = 18,
            Weight = SymbolWeight.Medium,
            Brush = new SolidColorBrush(Color.FromArgb(230, 255, 255, 255)),
            FallbackData = TryIcon(info.FallbackIcon),
            FallbackSize = 18,
            FallbackFilled = info.FallbackFilled,
            FallbackStrokeThickness = info.FallbackFilled ? 0 : 2,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var circle = new Grid { Width = 44, Height = 44, VerticalAlignment = VerticalAlignment.Center };
        circle.Children.Add(circleBg);
        circle.Children.Add(icon);

        // Text column.
        var text = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(16, 0, 0, 0),
            Spacing = 4,
        };
        text.Children.Add(new TextBlock
        {
            Text = info.Title,
            FontSize = 14,
            FontWeight = FontWeight.SemiBold,
            Foreground = Brushes.White,
        });
        text.Children.Add(new KoreanTextBlock
        {
            Text = info.Description,
            FontSize = 12,
            Foreground = new SolidColorBrush(Color.FromArgb(179, 255, 255, 255)),
            TextWrapping = TextWrapping.Wrap,
        });

        // The circle is docked left and the text column, added last, takes the remaining width.
        var row = new DockPanel { Margin = new Thickness(16) };
        DockPanel.SetDock(circle, Dock.Left);
        row.Children.Add(circle);
        row.Children.Add(text);

        // Glass card: diagonal gradient fill + hairline border.
        var card = new Border
        {
            CornerRadius = new CornerRadius(12),
            Background = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
                GradientStops =
                {
                    new GradientStop(Color.FromArgb(38, 255, 255, 255), 0),
                    new GradientStop(Color.FromArgb(13, 255, 255, 255), 1),
                },
            },
            Child = new Border
            {
                CornerRadius = new CornerRadius(12),
                Background = new SolidColorBrush(Color.FromArgb(26, 255, 255, 255)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(51, 255, 255, 255)),
                BorderThickness = new Thickness(1),
                Child = row,
            },
        };

        // Entrance: fade + rise from 10px below.
        var animated = new Border
        {
            Child = card,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Opacity = 0,
            RenderTransform = TransformOperations.Parse("translateY(10px)"),
            Transitions = new Transitions
            {
                new DoubleTransition
                {
                    // Opacity and transform both run 500 ms after a 100 ms delay, so fade and rise
                    // stay in step.
                    Property = Visual.OpacityProperty,
                    Duration = TimeSpan.FromMilliseconds(500),
                    Delay = TimeSpan.FromMilliseconds(100),
                    Easing = SwiftEaseOut,
                },
                new TransformOperationsTransition
                {
                    Property = Visual.RenderTransformProperty,
                    Duration = TimeSpan.FromMilliseconds(500),
                    Delay = TimeSpan.FromMilliseconds(100),
                    Easing = SwiftEaseOut,
                },
            },
        };
        CardsHost.Children.Add(animated);

        // Kick off the entrance on the next layout pass so transitions start from the "before" state.
        Dispatcher.UIThread.Post(() =>
        {
            animated.Opacity = 1;
            animated.RenderTransform = TransformOperations.Parse("translateY(0px)");
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// Looks the key up under the current theme variant; a missing resource or one that is not a
    /// Geometry yields null.
    /// </summary>
    private global::Avalonia.Media.Geometry? TryIcon(string key) =>
        this.TryFindResource(key, ActualThemeVariant, out var v) ? v as global::Avalonia.Media.Geometry : null;
}
