namespace Lanrera.Windows.Views.MainUI.Compose;

/// <summary>The user's answer when a compose window with changes is closed; None closes a clean window.</summary>
public enum ComposeCloseDecision
{
    None,
    Save,
    Discard,
    Cancel,
}
