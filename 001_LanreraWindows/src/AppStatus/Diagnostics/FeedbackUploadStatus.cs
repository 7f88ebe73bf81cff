namespace Lanrera.Windows.AppStatus.Diagnostics;

/// <summary>
/// Categorised result of a feedback upload.
/// </summary>
public enum FeedbackUploadStatus
{
    /// <summary>
    /// Value zero, so a default or uninitialised status reads as Success.
    /// </summary>
    Success,

    BadRequest,

    TooLarge,

    RateLimit,

    Server,

    Network,

    LocalCap,

    Unknown
}
