/*
 * Auth and account enums covering feature permissions, account restore, auth flow events and
 * phases, data export, device revocation, login and OAuth outcomes, mail credential checks, logout
 * triggers, tutorial actions and unlink results.
 */
namespace Lanrera.Windows.Manager.Auth;

public enum AccountFeature
{
    Files,
    Calendar,
}

public enum AccountRestoreOutcome
{
    Restored,
    Deleting,
    SessionEnded,
    Transient,
}

public enum AuthFlowEvent
{
    DidCompleteLogin,
    DidCheckDeviceFirst,
    DidCheckDeviceReturning,
    DidIntegrateAccount,
    DidAcceptPolicy,
    DidCompleteInitialSync,
}

/// <summary>
/// The phases are declared from Login at 0 to Completed at 5, so a numeric comparison follows this
/// order.
/// </summary>
public enum AuthPhase
{
    Login,
    DeviceCheck,
    EmailIntegration,
    SecurityPolicy,
    InitialSync,
    Completed,
}

/// <summary>
/// Ok is 0, which is the default; the remaining members continue up to Unknown at 18.
/// </summary>
public enum DataExportOutcome
{
    Ok,
    WrongCode,
    CodeLocked,
    CodeExpired,
    Cooldown,
    CodeDailyLimit,
    DailyLimit,
    InProgress,
    Busy,
    SendFailed,
    NoLoginAddress,
    DeletionPending,
    Incomplete,
    WriteFailed,
    Failed,
    Offline,
    Sent,
    RateLimited,
    Unknown,
}

public enum DeviceRevokeOutcome
{
    Done,
    NotFound,
    CurrentDevice,
    Rejected,
    Failed,
    Offline,
}

/// <summary>
/// Unknown is 0, so an unset state reads as Unknown rather than Granted or Missing.
/// </summary>
public enum FeaturePermissionState
{
    Unknown,
    Granted,
    Missing,
}

public enum LoginOwnerOutcome
{
    Continue,
    Switched,
    Hold,
}

public enum LoginScenario
{
    NormalReturn,
    FirstLogin,
    ReLogin,
    TokenExpired,
}

public enum LoginUrlFailure
{
    SessionExpired,
    RateLimited,
    Offline,
    Timeout,
    Server,
    MalformedResponse,
    UnsupportedProvider,
    UrlConstruction,
    BrowserOpenFailed,
}

public enum LogoutTrigger
{
    UserAction,
    ServerForced,
}

public enum MailAuthVerdict
{
    Skipped,
    Recoverable,
    Marked,
}

/// <summary>
/// None is 0, which is the default failure value.
/// </summary>
public enum MailCredentialFailure
{
    None,
    Authentication,
    Connection,
    Unknown,
    Canceled,
}

public enum MailCredentialStage
{
    Imap,
    Smtp,
}

/// <summary>
/// The login username is either the full email address or only its local part.
/// </summary>
public enum MailLoginUsernameRule
{
    FullEmail,
    LocalPart,
}

public enum OAuthFinishOutcome
{
    Ok,
    NoFlight,
    Busy,
    Rejected,
    SessionExpired,
    Transient,
}

public enum PermissionEscalationStep
{
    FirstDenial,
    Escalate,
}

public enum TutorialUIAction
{
    OpenMainUI,
    OpenSettings,
    OpenNetwork,
    OpenAgent,
    OpenOther,
}

public enum UnlinkResult
{
    Done,
    Skipped,
    ServerFailed,
    LocalPartial,
}
