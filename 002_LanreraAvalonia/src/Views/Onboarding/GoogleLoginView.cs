using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Views.Onboarding;

namespace Lanrera.Avalonia.Views.Onboarding;

/// <summary>
/// Onboarding page 0: the sign-in page. Each provider button starts the browser sign-in; the flow
/// moves on when the login completes, and a failed start shows its reason under the buttons.
/// In <see cref="PreviewMode"/> no sign-in starts: the waiting state shows for 1.2 s and clears.
/// </summary>
public sealed class GoogleLoginView : UserControl
{
    public static readonly StyledProperty<bool> PreviewModeProperty =
        AvaloniaProperty.Register<GoogleLoginView, bool>(nameof(PreviewMode));

    private readonly Button _google;
    private readonly Button _microsoft;
    private readonly TextBlock _status;
    private bool _pending;
    private IDisposable? _signals;

    public bool PreviewMode
    {
        get => GetValue(PreviewModeProperty);
        set => SetValue(PreviewModeProperty, value);
    }

    public GoogleLoginView()
    {
        _google = new Button { Content = AppCopy.L("onboard.googleIntegration"), HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Center };
        _microsoft = new Button { Content = AppCopy.L("onboard.microsoftIntegration"), HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Center };
        _status = new TextBlock { Text = AppCopy.L("onboard.pleaseSignIn"), TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center };
        _google.Click += async (_, _) => await SignInAsync(LoginProvider.Google);
        _microsoft.Click += async (_, _) => await SignInAsync(LoginProvider.Microsoft);

        Content = new StackPanel
        {
            Width = 320,
            Spacing = 12,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { _status, _google, _microsoft },
        };
        Loaded += (_, _) => { if (!PreviewMode) OnboardingFlow.MarkOnboardingScreen("Login"); };
        // The browser sign-in ends in the deep-link exchange: a completed login moves the flow on,
        // a failed one shows its reason under the buttons.
        AttachedToVisualTree += (_, _) =>
        {
            if (PreviewMode || _signals is not null) return;
            _signals = new System.Reactive.Disposables.CompositeDisposable(
                AppSignals.OnLoginCompleted(_ => OnboardingFlow.NotifyLoginCompleted()),
                AppSignals.OnLoginFailed(reason => _status.Text = OnboardingFlow.LoginFailCardText(reason)));
        };
        DetachedFromVisualTree += (_, _) => { _signals?.Dispose(); _signals = null; };
    }

    private async Task SignInAsync(LoginProvider provider)
    {
        // Repeat clicks are ignored while a start is in flight.
        if (_pending) return;
        _pending = true;
        _google.IsEnabled = _microsoft.IsEnabled = false;
        try
        {
            if (PreviewMode)
            {
                await Task.Delay(1200);
                return;
            }
            var outcome = await OnboardingFlow.StartLoginDetailedAsync(provider, forEmailLinking: false,
                module: "Onboarding", screen: "Onboarding/Login", reportFailure: true);
            _status.Text = outcome.Started
                ? AppCopy.L("onboard.pleaseSignIn")
                : OnboardingFlow.LoginFailCardText(outcome.ReasonCode);
        }
        finally
        {
            _pending = false;
            _google.IsEnabled = _microsoft.IsEnabled = true;
        }
    }
}
