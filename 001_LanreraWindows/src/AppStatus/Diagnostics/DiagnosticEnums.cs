/*
 * Status and kind enums for building, uploading and deleting diagnostic bundles and feedback.
 * DiagnosticUploadStatus repeats every FeedbackUploadStatus member in the same order and adds
 * BundleMissing last, so shared members also share underlying values; for example, Timeout is 10
 * in both.
 */
namespace Lanrera.Windows.AppStatus.Diagnostics;

public enum DiagnosticAttachmentKind
{
    ScreenCapture,
    Image,
}

/// <summary>
/// ComposeFailed and WriteFailed also appear in DiagnosticBundleStatus, but in a different
/// position, so the two enums cannot be converted by number: ComposeFailed is 9 here and 1 there.
/// </summary>
public enum DiagnosticAutoDecision
{
    Made,
    NoCrash,
    Handled,
    TooOld,
    NoUserTag,
    NoCrashUserTag,
    OtherUser,
    AlreadyMade,
    DailyCap,
    ComposeFailed,
    WriteFailed,
    MarkFailed,
}

public enum DiagnosticBundleStatus
{
    Ok,
    ComposeFailed,
    WriteFailed,
    NotFound,
    ExportFailed,
}

public enum DiagnosticDeleteStatus
{
    Deleted,
    NotYours,
    StorageUnavailable,
    Unauthorized,
    Rejected,
    ServerError,
    NetworkError,
    Timeout,
    Cancelled,
}

public enum DiagnosticEntryKind
{
    Manifest,
    State,
    Description,
    Workflow,
    Log,
    OrgTrace,
    Attachment,
}

public enum DiagnosticImageCheck
{
    Ok,
    Empty,
    TooLarge,
    NotImage,
}

public enum DiagnosticLogPolicy
{
    Window,
    WindowTruncated,
}

public enum DiagnosticReportOrigin
{
    Settings,
    ErrorBanner,
    Feedback,
    Crash,
    ErrorStorm,
}

public enum DiagnosticUploadStatus
{
    Stored,
    TooLarge,
    DailyLimit,
    RateLimited,
    StorageUnavailable,
    Unauthorized,
    Rejected,
    ServerError,
    BadResponse,
    NetworkError,
    Timeout,
    Cancelled,
    BundleMissing,
}

public enum FeedbackUploadStatus
{
    Stored,
    TooLarge,
    DailyLimit,
    RateLimited,
    StorageUnavailable,
    Unauthorized,
    Rejected,
    ServerError,
    BadResponse,
    NetworkError,
    Timeout,
    Cancelled,
}
