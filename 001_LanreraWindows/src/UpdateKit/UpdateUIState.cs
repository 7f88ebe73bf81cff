/*
 * Mirrors an UpdateOrchestrator's phase, message and install-ready flag as bindable properties. It
 * copies them once at construction and again whenever the orchestrator raises a matching
 * PropertyChanged. Install requests go back to the orchestrator, and retry requests go to the
 * shared check gate.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Lanrera.Windows.UpdateKit;

public sealed partial class UpdateUIState : ObservableObject
{
    [ObservableProperty] private UpdateOrchestrator.UpdatePhase _phase;
    [ObservableProperty] private string _message = "Waiting…";
    [ObservableProperty] private bool _canInstallNow;

    /// <summary>
    /// Derived from Phase and CanInstallNow. ReadyToInstall maps to "readyToInstall" only while
    /// CanInstallNow is true and to "none" otherwise.
    /// </summary>
    public string BannerKey => Phase switch
    {
        UpdateOrchestrator.UpdatePhase.Failed => "failed",
        UpdateOrchestrator.UpdatePhase.Succeeded => "upToDate",
        UpdateOrchestrator.UpdatePhase.ReadyToInstall when CanInstallNow => "readyToInstall",
        _ => "none"
    };

    private readonly UpdateOrchestrator _orchestrator;

    public UpdateUIState(UpdateOrchestrator orchestrator)
    {
        _orchestrator = orchestrator;
        Phase = orchestrator.Phase;
        Message = orchestrator.Message;
        CanInstallNow = orchestrator.CanInstallNow;
        orchestrator.PropertyChanged += (_, e) =>
        {
            switch (e.PropertyName)
            {
                case nameof(UpdateOrchestrator.Phase): Phase = _orchestrator.Phase; break;
                case nameof(UpdateOrchestrator.Message): Message = _orchestrator.Message; break;
                case nameof(UpdateOrchestrator.CanInstallNow): CanInstallNow = _orchestrator.CanInstallNow; break;
            }
        };
    }

    public void InstallNow() => _orchestrator.TriggerInstallNow();

    public void RequestRetry()
    {
        // If the shared gate has not been created yet, the retry is silently dropped.
        UpdateCheckGate.Shared?.Enqueue(UpdateTrigger.Retry);
    }
}
