namespace Lanrera.Windows.ViewModels;

/// <summary>The outbox's send state as the activity chip shows it.</summary>
public enum SendIndicatorKind
{
    Idle,
    Sending,
    Sent,
    Failed,
}
