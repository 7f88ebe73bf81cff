/*
 * Runs the onboarding step that waits for the first mail sync, showing a loading card that ends in
 * success, failure or skip. On load it gets a waiter from the onboarding flow, subscribes to the
 * app's sync-completed and all-accounts-failed signals, and starts the waiter; while the waiter
 * still reports Waiting, a two-second timer polls it. Outcomes from the start, a tick, a signal,
 * retry or skip all pass through Apply. Finish drops the subscriptions and, outside preview mode,
 * tells the flow the sync is done and marks onboarding complete. In preview mode no waiter is made
 * and success plays after two seconds.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Views.Onboarding;
using System;
using System.Threading.Tasks;

namespace Lanrera.Avalonia.Views.Onboarding;

/// <summary>
/// Initial-sync onboarding step.
/// </summary>
public partial class InitialSyncView : UserControl
{
    /// <summary>
    /// Stays null in preview mode, so every handler that checks it returns at once there.
    /// </summary>
    private InitialSyncWaiter? _waiter;
    private DispatcherTimer? _poll;
    private IDisposable? _subDone;
    private IDisposable? _subFail;
    /// <summary>
    /// Keeps a timer tick from starting while the previous TickAsync is still being awaited.
    /// </summary>
    private bool _ticking;
    private bool _succeeding;
    /// <summary>
    /// Set by Finish or by unloading; once true, outcomes, retries and new polling are ignored.
    /// </summary>
    private bool _finished;
    private bool _started;

    public static readonly StyledProperty<bool> PreviewModeProperty =
        AvaloniaProperty.Register<InitialSyncView, bool>(nameof(PreviewMode), false);

    public bool PreviewMode
    {
        get => GetValue(PreviewModeProperty);
        set => SetValue(PreviewModeProperty, value);
    }

    public InitialSyncView()
    {
        InitializeComponent();
    }

    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        // Loaded can fire more than once for the same control, so the setup and subscriptions run
        // only the first time.
        if (_started) return;
        _started = true;

        Layout.SetDescription(AppCopy.L("sync.initialSync"), AppCopy.L("sync.initialDesc"), AppCopy.L("sync.initialDetail"));
        Card.SetGlyph("envelope", 40);
        Card.SetActions(BuildActions());
        Card.ShowLoading(AppCopy.L("sync.initializingSync"), AppCopy.L("sync.downloadingHeaders"));

        if (PreviewMode)
        {
            _ = PreviewCompleteAsync();
            return;
        }

        OnboardingFlow.MarkOnboardingScreen("InitialSync");
        _waiter = OnboardingFlow.CreateInitialSyncWaiter();

        // Post queues the handling on the UI thread, where the card and timer are used.
        _subDone = AppSignals.OnInitialSyncCompleted(_ =>
            Dispatcher.UIThread.Post(() => OnSignal()));
        _subFail = AppSignals.OnInitialSyncAllFailed(n =>
            Dispatcher.UIThread.Post(() => OnAllFailed(n)));

        _ = BeginAsync();
    }

    private void OnUnloaded(object? sender, RoutedEventArgs e)
    {
        // The page is made anew each time it is shown, so a page the user has left is done: a success run or a
        // wait still under way no longer ends onboarding (which would send every screen to the mail list).
        _finished = true;
        _poll?.Stop();
        _poll = null;
        _subDone?.Dispose();
        _subDone = null;
        _subFail?.Dispose();
        _subFail = null;
    }

    private OnboardingStatusCard Card => Layout.Card;

    private Control BuildActions()
    {
        var retry = new Button { Content = AppCopy.L("common.retry") };
        retry.Classes.Add("onbAction");
        retry.Classes.Add("prominent");
        retry.Click += (_, _) => OnRetry();

        var skip = new Button { Content = AppCopy.L("sync.timeout.skip") };
        skip.Classes.Add("onbAction");
        skip.Classes.Add("bordered");
        skip.Click += (_, _) => OnSkip();

        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            Children = { retry, skip },
        };
    }

    private async Task BeginAsync()
    {
        if (_waiter == null) return;
        var outcome = await _waiter.BeginAsync();
        Apply(outcome);

        // Only a waiter still Waiting gets a timer, and any earlier timer is stopped first so a
        // retry doesn't leave two polling.
        if (_waiter.State == InitialSyncOutcome.Waiting && !_finished)
        {
            _poll?.Stop();
            _poll = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            _poll.Tick += (_, _) => _ = OnTick();
            _poll.Start();
        }
    }

    private async Task OnTick()
    {
        if (_waiter is null || _ticking) return;
        _ticking = true;
        try
        {
            var outcome = await _waiter.TickAsync();
            Apply(outcome);
        }
        finally
        {
            _ticking = false;
        }
    }

    private async Task OnSignal()
    {
        if (_waiter == null) return;
        var outcome = await _waiter.OnSyncSignalAsync();
        Apply(outcome);
    }

    private void OnAllFailed(int failed)
    {
        if (_waiter == null) return;
        Apply(_waiter.OnAllAccountsFailed(failed));
    }

    private async Task OnRetry()
    {
        // A retry resets the waiter, shows loading again and asks the flow for a new sync before
        // waiting afresh.
        if (_waiter == null || _finished) return;
        _waiter.Retry();
        Card.ShowLoading(AppCopy.L("sync.initializingSync"), AppCopy.L("sync.downloadingHeaders"));
        OnboardingFlow.RequestInitialSync();
        await BeginAsync();
    }

    private void OnSkip()
    {
        if (_waiter == null) return;
        Apply(_waiter.Skip());
    }

    private void Apply(InitialSyncOutcome outcome)
    {
        // The _succeeding check stops a late Failed or Skipped from replacing the success card
        // during its delay and fade. Waiting has no case, so it leaves the card as it is.
        if (_finished || _succeeding) return;

        switch (outcome)
        {
            case InitialSyncOutcome.Completed:
                _poll?.Stop();
                _ = RunSuccessAsync();
                break;
            case InitialSyncOutcome.Failed:
                _poll?.Stop();
                Card.ShowFailed(AppCopy.L("sync.timeout.title"), AppCopy.L("sync.timeout.message"));
                break;
            case InitialSyncOutcome.Skipped:
                _poll?.Stop();
                Finish();
                break;
        }
    }

    private async Task RunSuccessAsync()
    {
        if (_finished || _succeeding) return;
        // Set before the delay, so a second Completed arriving during the one-second pause or the
        // fade starts no second run.
        _succeeding = true;

        Card.ShowSuccess(AppCopy.L("sync.syncComplete"), AppCopy.L("sync.allHeadersDownloaded"), false);
        await Task.Delay(1000);
        await Card.FadeOutAsync();
        Finish();
    }

    private void Finish()
    {
        if (_finished) return;
        _finished = true;
        _subDone?.Dispose();
        _subDone = null;
        _subFail?.Dispose();
        _subFail = null;
        // Preview mode ends here, so showing the page never completes the real onboarding flow.
        if (PreviewMode) return;
        OnboardingFlow.NotifyInitialSyncCompleted();
        OnboardingFlow.MarkCompleted();
    }

    private async Task PreviewCompleteAsync()
    {
        // Gives the loading card two seconds on screen before the success run.
        await Task.Delay(2000);
        await RunSuccessAsync();
    }
}
