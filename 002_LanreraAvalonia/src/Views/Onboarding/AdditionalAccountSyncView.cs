using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Views.Onboarding;

namespace Lanrera.Avalonia.Views.Onboarding;

/// <summary>
/// Full-screen sync card for an account added after onboarding: polls the account's
/// <see cref="AdditionalAccountSyncTracker"/> every second until the first sync is done, shows the
/// success card, fades out and raises <see cref="Completed"/>.
/// </summary>
public sealed class AdditionalAccountSyncView : UserControl
{
    private readonly OnboardingStatusCard _card = new()
    {
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
    };

    private AdditionalAccountSyncTracker? _tracker;
    private DispatcherTimer? _poll;
    private bool _checking;
    private bool _finished;

    public AdditionalAccountSyncView()
    {
        Content = _card;
        Loaded += (_, _) => Start();
        Unloaded += (_, _) => Stop();
    }

    /// <summary>The address of the account whose first sync is awaited.</summary>
    public string TargetEmail { get; set; } = string.Empty;

    /// <summary>Raised once the added account's first sync is done and the card has faded out.</summary>
    public event EventHandler? Completed;

    private void Start()
    {
        if (_tracker is not null || _finished) return;
        _card.SetGlyph("envelope", 40);
        _card.ShowLoading(AppCopy.L("sync.initializingSync"), AppCopy.L("sync.downloadingHeaders"));
        _tracker = OnboardingFlow.CreateAdditionalAccountSyncTracker(TargetEmail);
        _poll = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _poll.Tick += (_, _) => _ = CheckAsync();
        _poll.Start();
        _ = CheckAsync();
    }

    private void Stop()
    {
        _poll?.Stop();
        _poll = null;
    }

    private async Task CheckAsync()
    {
        // A slow count lookup must not overlap the next tick.
        if (_checking || _finished || _tracker is null) return;
        _checking = true;
        try
        {
            if (!await _tracker.CheckAsync()) return;
            _finished = true;
            Stop();
            _card.ShowSuccess(AppCopy.L("sync.syncComplete"), AppCopy.L("sync.allHeadersDownloaded"));
            await Task.Delay(800);
            await _card.FadeOutAsync();
            Completed?.Invoke(this, EventArgs.Empty);
        }
        finally
        {
            _checking = false;
        }
    }
}
