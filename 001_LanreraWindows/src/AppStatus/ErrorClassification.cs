/*
 * Enums that classify errors by kind, level, parent group, stage, priority and suppression
 * condition.
 */
namespace Lanrera.Windows.AppStatus;

public enum ErrorKind
{
    Network,
    Timeout,
    Auth,
    Permission,
    NotFound,
    RateLimit,
    BadResponse,
    BadFormat,
    Cancelled,
    Unknown,
}

public enum ErrorLevel
{
    Info,
    Warning,
    Error,
    Fatal,
    /// <summary>An error that keeps recurring until its cause is fixed.</summary>
    Persistent,
    /// <summary>
    /// Warn is an alias that shares Warning's value of 1, so the two compare equal.
    /// </summary>
    Warn = Warning,
}

public enum ErrorParentGroup
{
    App,
    Network,
    Persistence,
    Session,
    Sync,
    Ui,
    Other,
}

public enum ErrorStage
{
    Started,
    Succeeded,
    Failed,
    Detected,
    Occurred,
}

public enum Priority
{
    P0,
    P1,
    P2,
    P3,
}

public enum SuppressCondition
{
    Offline,
    SessionInvalid,
}
