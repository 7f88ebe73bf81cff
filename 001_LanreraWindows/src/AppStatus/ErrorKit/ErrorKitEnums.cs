namespace Lanrera.Windows.AppStatus.ErrorKit;

/// <summary>
/// Combination of online/offline with a valid or invalid session.
/// </summary>
public enum AppModeQuadrant
{
    OnlineValid,
    OnlineInvalid,
    OfflineValid,
    OfflineInvalid,
}

public enum ErrorUISurface
{
    Toast,
    Overlay,
    Modal,
    None,
}
