namespace Lanrera.Windows.ViewModels;

/// <summary>Which connection banner the window shows: none, offline, or the server unavailable.</summary>
public enum OfflineBannerKind
{
    None,
    Offline,
    Server,
}
