namespace Lanrera.Windows.Views.EmailControl;

/// <summary>What closing the sender window did with the unsent mail.</summary>
public enum EmailSenderExitDecision
{
    Saved,
    Discarded,
    Canceled,
}
