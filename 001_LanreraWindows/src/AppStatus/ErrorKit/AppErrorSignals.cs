/*
 * String keys for app-wide signals about persona sync, keychain access, header and body sync, IMAP
 * initial sync, SMTP sending, draft sending, reachability, data saves and errors, and WebSocket
 * connection. Each value is its constant's name with a lowercase first letter. Any code that
 * matches a signal by string must use exactly that casing, so refer to the constant to keep
 * senders and listeners in step.
 */
namespace Lanrera.Windows.AppStatus.ErrorKit;

public static class AppErrorSignals
{
    public const string PersonaSyncSucceeded = "personaSyncSucceeded";
    public const string PersonaSyncFailed = "personaSyncFailed";
    public const string KeychainAccessFailed = "keychainAccessFailed";
    public const string KeychainAccessRecovered = "keychainAccessRecovered";
    public const string HeaderSyncCompleted = "headerSyncCompleted";
    public const string BodySyncCompleted = "bodySyncCompleted";
    public const string SyncStateDidBecomeIdle = "syncStateDidBecomeIdle";
    public const string ImapInitialSyncSucceeded = "imapInitialSyncSucceeded";
    public const string ImapInitialSyncFailed = "imapInitialSyncFailed";
    public const string InitialHeaderSyncCompleted = "initialHeaderSyncCompleted";
    public const string SmtpSendWillStart = "smtpSendWillStart";
    public const string SmtpSendSucceeded = "smtpSendSucceeded";
    public const string SmtpSendFailed = "smtpSendFailed";
    public const string DraftSendStarted = "draftSendStarted";
    public const string NetworkReachabilityChanged = "networkReachabilityChanged";
    public const string DidSaveCoreData = "didSaveCoreData";
    public const string DidEncounterCoreDataError = "didEncounterCoreDataError";
    public const string WebSocketConnected = "webSocketConnected";
    public const string WebSocketDisconnected = "webSocketDisconnected";
}
