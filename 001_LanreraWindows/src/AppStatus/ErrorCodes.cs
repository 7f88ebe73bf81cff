/*
 * Maps each ErrorCode to the string form that Wire returns, and holds the data for one reported
 * event. Wire looks a code up in WireMap and falls back to the enum name. IsSyncNoise singles out
 * one code. An ErrorEvent joins a code with a stage, a level, an ErrorContext of optional
 * where-and-who fields, string tags and an optional exception. It fills in an empty context and an
 * empty tag dictionary when none is given, and ErrorContext.Clone gives a copy whose fields can be
 * changed on their own.
 */
using System;
using System.Collections.Generic;
namespace Lanrera.Windows.AppStatus
{
    public static class ErrorCodes
    {
        /// <summary>
        /// Filled with indexer assignments, so a code listed twice keeps its last string instead of
        /// throwing. Wire returns these strings exactly as written. They mix separator styles:
        /// snake_case, camelCase, extra dots, and three persona codes with no dot at all. Each
        /// entry therefore has to be edited as an exact string; Perf, for instance, comes out as
        /// "perf.metric".
        /// </summary>
        private static readonly Dictionary<ErrorCode, string> WireMap = new()
        {
            [ErrorCode.NetworkOffline] = "network.offline",
            [ErrorCode.NetworkOnline] = "network.online",
            [ErrorCode.NetworkFlapping] = "network.flapping",
            [ErrorCode.NetworkRequestFailed] = "network.request_failed",
            [ErrorCode.NetworkServerError] = "network.server_error",
            [ErrorCode.SyncDisconnected] = "sync.disconnected",
            [ErrorCode.WebSocketDisconnected] = "webSocket.disconnected",
            [ErrorCode.WebSocketConnectFailed] = "webSocket.connectFailed",
            [ErrorCode.WebSocketAuthFailed] = "webSocket.authFailed",
            [ErrorCode.IdleStarted] = "idle.started",
            [ErrorCode.IdleStopped] = "idle.stopped",
            [ErrorCode.IdleConnectionFailed] = "idle.connectionFailed",
            [ErrorCode.IdleReconnected] = "idle.reconnected",
            [ErrorCode.IdleAuthenticationFailed] = "idle.authenticationFailed",
            [ErrorCode.IdleTimeout] = "idle.timeout",
            [ErrorCode.IdleRateLimited] = "idle.rateLimited",
            [ErrorCode.IdleNewMailDetected] = "idle.newMailDetected",
            [ErrorCode.IdleFetchFailed] = "idle.fetchFailed",
            [ErrorCode.IdleUidValidityChanged] = "idle.uidValidityChanged",
            [ErrorCode.OutboxFlush] = "outbox.flush",
            [ErrorCode.InboxLoad] = "inbox.load",
            [ErrorCode.TelemetryFlush] = "telemetry.flush",
            [ErrorCode.PersistenceSaveFailed] = "persistence.save_failed",
            [ErrorCode.PersistenceWalCheckpointFailed] = "persistence.wal_checkpoint_failed",
            [ErrorCode.PersistenceMergeConflictDetected] = "persistence.merge_conflict_detected",
            [ErrorCode.PersistenceBodyDuplicateDetected] = "persistence.bodyDuplicateDetected",
            [ErrorCode.PersistenceBodyRecovered] = "persistence.bodyRecovered",
            [ErrorCode.PersistenceBodyReconciled] = "persistence.bodyReconciled",
            [ErrorCode.AppAttachmentSaveError] = "app.attachmentSaveError",
            [ErrorCode.AppInvalidEmailEntity] = "app.invalidEmailEntity",
            [ErrorCode.AppContextAccessFailure] = "app.contextAccessFailure",
            [ErrorCode.AppSaveFailure] = "app.saveFailure",
            [ErrorCode.AppPersistenceNilAccess] = "app.persistenceNilAccess",
            [ErrorCode.AppPersistenceInitError] = "app.persistenceInitError",
            [ErrorCode.AppInitDuplicate] = "app.init.duplicate",
            [ErrorCode.AppLog] = "app.log",
            [ErrorCode.Perf] = "perf.metric",
            [ErrorCode.UserAction] = "user.action",
            [ErrorCode.UserActionFailed] = "user.action_failed",
            [ErrorCode.ApiCallStart] = "api.call_start",
            [ErrorCode.ApiCallFinish] = "api.call_finish",
            [ErrorCode.AppEmailSendFailureOrDuplicate] = "app.emailSendFailureOrDuplicate",
            [ErrorCode.AppUnexpectedError] = "app.unexpectedError",
            [ErrorCode.AppNotificationPermissionDenied] = "app.notificationPermissionDenied",
            [ErrorCode.AppCalendarPermissionDenied] = "app.calendarPermissionDenied",
            [ErrorCode.SessionInvalid] = "session.invalid",
            [ErrorCode.AccountTokenInvalid] = "account.token.invalid",
            [ErrorCode.SessionRestored] = "session.restored",
            [ErrorCode.SessionStart] = "session.start",
            [ErrorCode.SessionEnd] = "session.end",
            [ErrorCode.SessionForeground] = "session.foreground",
            [ErrorCode.SessionBackground] = "session.background",
            [ErrorCode.AuthLoginFlow] = "auth.loginFlow",
            [ErrorCode.AuthSessionValidation] = "auth.sessionValidation",
            [ErrorCode.AuthLogoutFlow] = "auth.logout",
            [ErrorCode.AuthUnexpectedLogout] = "auth.unexpected_logout",
            [ErrorCode.AuthReauthRequired] = "auth.reauth_required",
            [ErrorCode.UiEmailAccountSyncMismatch] = "ui.emailAccountSyncMismatch",
            [ErrorCode.UiKeychainAccessError] = "ui.keychainAccessError",
            [ErrorCode.UiLogoutError] = "ui.logoutError",
            [ErrorCode.UiInitialScreenMissing] = "ui.initialScreenMissing",
            [ErrorCode.UiStateTransferMismatch] = "ui.stateTransferMismatch",
            [ErrorCode.UiInvalidInboxSelectionState] = "ui.invalidInboxSelectionState",
            [ErrorCode.UiCorruptedEmailBody] = "ui.corruptedEmailBody",
            [ErrorCode.UiAiPromptInjectionViaUI] = "ui.aiPromptInjectionViaUI",
            [ErrorCode.UiDetailRender] = "ui.detail_render",
            [ErrorCode.UiBodyFetchForeground] = "ui.body_fetch_foreground",
            [ErrorCode.UiRapidCommandOverlap] = "ui.rapidCommandOverlap",
            [ErrorCode.UiPaginationIntervalMismatch] = "ui.paginationIntervalMismatch",
            [ErrorCode.ScreenEnter] = "screen.enter",
            [ErrorCode.LayoutChanged] = "layout.changed",
            [ErrorCode.JsonDecodeFailed] = "json.decode_failed",
            [ErrorCode.JsonSerializeFailed] = "json.serialize_failed",
            [ErrorCode.StreamThreadFetchFailed] = "stream.thread_fetch_failed",
            [ErrorCode.SyncStateCorrupted] = "sync.state_corrupted",
            [ErrorCode.WorkflowDataCorrupted] = "workflow.data_corrupted",
            [ErrorCode.PersonaBootstrapFailed] = "persona_bootstrap_failed",
            [ErrorCode.PersonaNetworkError] = "persona_network_error",
            [ErrorCode.PersonaPolicyNotAccepted] = "persona_policy_not_accepted",
            [ErrorCode.AutoaiTriggered] = "autoai.triggered",
            [ErrorCode.AutoaiSkipped] = "autoai.skipped",
            [ErrorCode.AutoaiSyncSuccess] = "autoai.sync_success",
            [ErrorCode.AutoaiSyncFailed] = "autoai.sync_failed",
            [ErrorCode.AutoaiTokenMissing] = "autoai.token_missing",
            [ErrorCode.AutoaiDataFieldFailed] = "autoai.data_field_failed",
            [ErrorCode.CanvasFailed] = "canvas.failed",
            [ErrorCode.DeeplinkFailed] = "deeplink.failed",
            [ErrorCode.AiCategorizationFailed] = "ai.categorization_failed",
            [ErrorCode.DraftSaveFailed] = "draft.save_failed",
            [ErrorCode.DraftUploadFailed] = "draft.upload_failed",
            [ErrorCode.UpdateFailed] = "update.failed",
            [ErrorCode.InsightCreationFailed] = "insight.creation_failed",
            [ErrorCode.InsightCalculationFailed] = "insight.calculation_failed",
            [ErrorCode.InsightExportFailed] = "insight.export_failed",
            [ErrorCode.InsightReadTrackingFailed] = "insight.read_tracking_failed",
            [ErrorCode.InsightUploadFailed] = "insight.upload_failed",
            [ErrorCode.CalendarSyncFailed] = "calendar.sync_failed",
            [ErrorCode.CalendarNotFound] = "calendar.not_found",
            [ErrorCode.WorkflowExecutionFailed] = "workflow.execution_failed",
            [ErrorCode.WorksheetFailed] = "worksheet.failed",
            [ErrorCode.ImapSyncFailed] = "imap.sync_failed",
            [ErrorCode.MailboxCommandFailed] = "mailbox.command_failed",
            [ErrorCode.SmtpSendFailed] = "smtp.send_failed",
            [ErrorCode.EmailParseFailed] = "email.parse_failed",
            [ErrorCode.OptimisticInsertFailed] = "optimistic.insert_failed",
            [ErrorCode.PersistenceFetchFailed] = "persistence.fetch_failed",
            [ErrorCode.McpToolCall] = "mcp.tool_call",
            [ErrorCode.McpLlmTurn] = "mcp.llm_turn",
            [ErrorCode.LlmCall] = "llm.call",
            [ErrorCode.AppCrash] = "app.crash",
            [ErrorCode.WorkflowMcpToolFailed] = "workflow.mcp_tool_failed",
            [ErrorCode.WorkflowBulkMailFailed] = "workflow.bulk_mail_failed",
            [ErrorCode.WorkflowTriggerFailed] = "workflow.trigger_failed",
            [ErrorCode.WorkflowDatasheetCorrupted] = "workflow.datasheet_corrupted",
            [ErrorCode.WorkflowComposeFailed] = "workflow.compose_failed",
            [ErrorCode.WorkflowSyncFailed] = "workflow.sync_failed",
            [ErrorCode.WorkflowMigrationDone] = "workflow.migration_done",
            [ErrorCode.WorkflowSyncPartial] = "workflow.sync_partial",
            [ErrorCode.McpToolResultFailed] = "mcp.tool_result_failed",
            [ErrorCode.AgentGenerationFailed] = "agent.generation_failed",
            [ErrorCode.AgentChatSession] = "agent.chat_session",
            [ErrorCode.AgentCancelled] = "agent.cancelled",
            [ErrorCode.AgentError] = "agent.error",
            [ErrorCode.AgentConversationLifecycle] = "agent.conversation_lifecycle",
            [ErrorCode.AgentResourceCreated] = "agent.resource_created",
            [ErrorCode.AgentAskUserAnswered] = "agent.ask_user_answered",
            [ErrorCode.AgentUserMessageSent] = "agent.user_message_sent",
            [ErrorCode.AiCallFailed] = "ai.call_failed",
            [ErrorCode.AiCheckFailed] = "ai.check_failed",
            [ErrorCode.AiCheckSummary] = "ai.check_summary",
        };
        /// <summary>
        /// A code with no entry falls back to its enum member name, so every code yields a non-null
        /// string. AuthLogoutFlow maps to "auth.logout", while a member absent from WireMap would
        /// come back as its own identifier.
        /// </summary>
        public static string Wire(this ErrorCode code) => WireMap.TryGetValue(code, out var w) ? w : code.ToString();
        /// <summary>
        /// True for SyncDisconnected alone; every other code, including WebSocketDisconnected and
        /// SyncStateCorrupted, returns false.
        /// </summary>
        public static bool IsSyncNoise(this ErrorCode code) => code == ErrorCode.SyncDisconnected;
    }
    /// <summary>
    /// Mutable bag of optional fields describing where and for whom an event happened. Any property
    /// may stay null, and nothing in this class checks them.
    /// </summary>
    public sealed class ErrorContext
    {
        public string Screen { get; set; }
        public string Module { get; set; }
        public string Function { get; set; }
        public string File { get; set; }
        public int? Line { get; set; }
        public string DeviceModel { get; set; }
        public string OsVersion { get; set; }
        public string AppVersion { get; set; }
        public string NetworkStatus { get; set; }
        public string CorrelationId { get; set; }
        /// <summary>
        /// Holds whatever string the caller passes; no hashing happens in this class, and
        /// AccountIdHash is the same.
        /// </summary>
        public string UserIdHash { get; set; }
        public string AccountIdHash { get; set; }
        public string Inbox { get; set; }
        public string Pagination { get; set; }
        /// <summary>
        /// Null when no retry count was given, as opposed to zero retries.
        /// </summary>
        public int? RetryCount { get; set; }
        /// <summary>
        /// Every parameter defaults to null, so callers name only the fields they know. For
        /// example, new ErrorContext(screen: "Inbox") leaves the other fourteen properties null.
        /// </summary>
        public ErrorContext(string screen = null, string module = null, string function = null,
            string file = null, int? line = null, string deviceModel = null, string osVersion = null,
            string appVersion = null, string networkStatus = null, string correlationId = null,
            string userIdHash = null, string accountIdHash = null, string inbox = null,
            string pagination = null, int? retryCount = null)
        {
            Screen = screen; Module = module; Function = function; File = file; Line = line;
            DeviceModel = deviceModel; OsVersion = osVersion; AppVersion = appVersion;
            NetworkStatus = networkStatus; CorrelationId = correlationId; UserIdHash = userIdHash;
            AccountIdHash = accountIdHash; Inbox = inbox; Pagination = pagination; RetryCount = retryCount;
        }
        /// <summary>
        /// MemberwiseClone copies every field. Since each field is a string or an int?, setting a
        /// property on the copy leaves the original unchanged, so one base context can be cloned
        /// and adjusted per event without the change leaking back.
        /// </summary>
        public ErrorContext Clone() => (ErrorContext)MemberwiseClone();
    }
    /// <summary>
    /// All properties are get-only after construction, though the Context object and the Tags
    /// dictionary they point to can still be changed.
    /// </summary>
    public sealed class ErrorEvent
    {
        public ErrorCode Code { get; }
        public ErrorStage Stage { get; }
        public ErrorLevel Level { get; }
        public ErrorContext Context { get; }
        public Dictionary<string, string> Tags { get; }
        public Exception Error { get; }
        public ErrorEvent(ErrorCode code, ErrorStage stage, ErrorLevel level = ErrorLevel.Warning,
            ErrorContext context = null, Dictionary<string, string> tags = null, Exception error = null)
        {
            // A null context becomes a fresh empty ErrorContext, so readers can use Context.Screen
            // and the like without a null check. Level is Warning when the caller omits it.
            Code = code; Stage = stage; Level = level; Context = context ?? new ErrorContext();
            // A null tag set becomes an empty dictionary. A non-null one is stored by reference,
            // so later changes to the caller's dictionary show through Tags. Error stays null when
            // no exception is given.
            Tags = tags ?? new(); Error = error;
        }
    }
}
