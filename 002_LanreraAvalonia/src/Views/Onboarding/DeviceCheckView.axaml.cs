/*
 * Runs a one-time device check on load: it shows a loading card, asks OnboardingFlow whether this
 * is the first device, keeps the loading state for at least three seconds, then shows success,
 * fades out and passes the result on. Preview mode skips the query, the screen marking and the
 * final handoff, and treats the device as first.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using System.Threading.Tasks;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Views.Onboarding;
using Serilog;

namespace Lanrera.Avalonia.Views.Onboarding;

public partial class DeviceCheckView : UserControl
{
    public static readonly StyledProperty<bool> PreviewModeProperty =
        AvaloniaProperty.Register<DeviceCheckView, bool>(nameof(PreviewMode));

    /// <summary>
    /// Makes OnLoaded start the check only once, even if the view loads again.
    /// </summary>
    private bool _started;

    public bool PreviewMode
    {
        get => GetValue(PreviewModeProperty);
        set => SetValue(PreviewModeProperty, value);
    }

    public DeviceCheckView()
    {
        InitializeComponent();
    }

    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        if (_started)
            return;
        _started = true;

        if (!PreviewMode)
            OnboardingFlow.MarkOnboardingScreen("DeviceCheck");
        Card.SetGlyph("laptopcomputer", 40);
        Card.ShowLoading(AppCopy.L("device.checkingDevice"), AppCopy.L("device.verifyingInfo"));
        _ = CheckDeviceAsync();
    }

    private async Task CheckDeviceAsync()
    {
        DateTime startTime = DateTime.UtcNow;

        bool? isFirst = PreviewMode ? true : await QueryIsFirstDeviceAsync();

        double elapsed = (DateTime.UtcNow - startTime).TotalSeconds;
        // Pads loading to a three-second minimum. For example, a 1.2 s query leaves a 1.8 s delay,
        // and a query of 3 s or more adds none.
        double remainingDelay = 3 - elapsed;
        if (remainingDelay > 0)
            await Task.Delay(TimeSpan.FromSeconds(remainingDelay));

        Card.ShowSuccess(
            AppCopy.L("device.verifyComplete"),
            OnboardingFlow.DeviceCheckSuccessSubtitle(isFirst));
        await Task.Delay(800);
        await Card.FadeOutAsync();

        if (PreviewMode)
            return;

        await OnboardingFlow.FinishDeviceCheckAsync(isFirst);
    }

    private static async Task<bool?> QueryIsFirstDeviceAsync()
    {
        try
        {
            return await OnboardingFlow.IsFirstDeviceAsync();
        }
        catch (Exception ex)
        {
            OnboardingFlow.ReportLoginFailure(nameof(DeviceCheckView), "Onboarding", ex);
            // A null result marks the outcome as unknown for the subtitle and
            // FinishDeviceCheckAsync, and keeps the exception inside this fire-and-forget task.
            return null;
        }
    }
}
