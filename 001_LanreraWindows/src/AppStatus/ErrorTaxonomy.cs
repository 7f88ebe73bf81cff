/*
 * Builds, once and on first access, a table that gives each listed ErrorCode a parent group, an
 * owner, a severity word, a Korean and an English message, string tags, suppress conditions and a
 * priority. Rows are made with Row and T. A final pass in BuildTable then replaces every row's
 * priority: a code in OverridePriority takes that value, a row whose priority tag reads like "P0"
 * takes that, and the rest follow their severity. SeverityScore and the two guide lookups read the
 * finished table and return fixed defaults for codes with no row. ErrorPolicy.GetTier reads the
 * tags to spot analytics rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lanrera.Windows.AppStatus
{
    public static class ErrorTaxonomy
    {
        /// <summary>
        /// Null until Table is first read; after that it holds the built table.
        /// </summary>
        private static IReadOnlyDictionary<ErrorCode, TaxonomyRow>? _table;

        /// <summary>
        /// Turns a flat key, value, key, value list into a dictionary:
        /// T("ui","toast","specificity","2") gives {ui: toast, specificity: 2}. A trailing key with
        /// no value is dropped, and a repeated key keeps its last value. Values are not split, so
        /// "module,function" stays one string.
        /// </summary>
        private static Dictionary<string, string> T(params string[] kv)
        {
            var d = new Dictionary<string, string>();
            for (int i = 0; i + 1 < kv.Length; i += 2) d[kv[i]] = kv[i + 1];
            return d;
        }

        /// <summary>
        /// Only forwards its arguments. The priority given here is not the final one, because
        /// BuildTable assigns a new Priority to every row before returning.
        /// </summary>
        private static TaxonomyRow Row(ErrorCode code, ErrorParentGroup parent, string owner, string severity,
            string ko, string en, Dictionary<string, string> tags, Priority priority,
            IEnumerable<SuppressCondition>? suppress = null)
            => new(code, parent, owner, severity, ko, en, tags, priority, suppress);

        /// <summary>
        /// The ??= builds the table on the first read and reuses it on every read after that.
        /// </summary>
        public static IReadOnlyDictionary<ErrorCode, TaxonomyRow> Table => _table ??= BuildTable();

        private static Dictionary<ErrorCode, TaxonomyRow> BuildTable()
        {
            // Filled by indexer, so listing a code twice silently keeps the later row.
            var t = new Dictionary<ErrorCode, TaxonomyRow>();

            // Network group
            t[ErrorCode.NetworkOffline] = Row(ErrorCode.NetworkOffline, ErrorParentGroup.Network, "infra", "high",
                "오프라인 상태입니다. 네트워크 연결을 확인하세요.", "You’re offline. Please check your internet connection.",
                T("priority", "max", "ui", "toast", "preempt", "true", "specificity", "1", "required", "module,function,screen,correlationId"), Priority.P2);
            // The "priority","max" tag here and on NetworkOffline has no effect. Both codes are in
            // OverridePriority, and "max" would fail the P-prefix check anyway. NetworkOnline ends
            // at P2.
            t[ErrorCode.NetworkOnline] = Row(ErrorCode.NetworkOnline, ErrorParentGroup.Network, "infra", "low",
                "네트워크가 복구되었습니다.", "Back online.",
                T("priority", "max", "ui", "toast", "preempt", "true", "specificity", "1", "required", "module,function,screen,correlationId"), Priority.P2);
            // Ends at P1 through OverridePriority, not at the P2 passed here.
            t[ErrorCode.NetworkFlapping] = Row(ErrorCode.NetworkFlapping, ErrorParentGroup.Network, "infra", "medium",
                "네트워크 연결이 불안정합니다.", "Your connection is unstable.",
                T("ui", "toast", "specificity", "2"), Priority.P2);
            // Carries the Offline suppress condition, as NetworkServerError does. OverridePriority
            // lifts it to P1.
            t[ErrorCode.NetworkRequestFailed] = Row(ErrorCode.NetworkRequestFailed, ErrorParentGroup.Network, "infra", "medium",
                "요청에 실패했습니다. 잠시 후 다시 시도해 주세요.", "Request failed. Please try again.",
                T("ui", "toast", "specificity", "2", "required", "module,function,screen,correlationId"), Priority.P2,
                new[]{SuppressCondition.Offline});
            // Severity "high" alone would give P0; the override holds it at P1.
            t[ErrorCode.NetworkServerError] = Row(ErrorCode.NetworkServerError, ErrorParentGroup.Network, "infra", "high",
                "서버 오류가 발생했습니다. 잠시 후 다시 시도해 주세요.", "Server error. Please try again later.",
                T("ui", "toast", "specificity", "2", "required", "module,function,screen,correlationId"), Priority.P2,
                new[]{SuppressCondition.Offline});
            // ApiCallStart and ApiCallFinish stay at P2 through the override. The finish row's
            // "keys" tag adds status and duration_ms to call_id.
            t[ErrorCode.ApiCallStart] = Row(ErrorCode.ApiCallStart, ErrorParentGroup.Network, "infra", "low",
                "API 호출을 시작했습니다.", "API call started.",
                T("ui", "none", "specificity", "2", "required", "module,function,endpoint", "keys", "call_id"), Priority.P2);
            // With no analytics tag and not in T1Codes, both API call rows fall into GetTier's T2
            // unless their level is Error or Fatal or their stage is Failed.
            t[ErrorCode.ApiCallFinish] = Row(ErrorCode.ApiCallFinish, ErrorParentGroup.Network, "infra", "low",
                "API 호출이 완료되었습니다.", "API call finished.",
                T("ui", "none", "specificity", "2", "required", "module,function,endpoint", "keys", "call_id,status,duration_ms"), Priority.P2);

            // Persistence / saving
            t[ErrorCode.PersistenceSaveFailed] = Row(ErrorCode.PersistenceSaveFailed, ErrorParentGroup.Persistence, "storage", "high",
                "저장 실패가 감지되었습니다.", "We couldn’t save your changes. Please try again.",
                T("ui", "none", "specificity", "4", "required", "module,function,screen,correlationId"), Priority.P2);
            // The override sets P3. No severity maps to P3 by default, so every P3 row in this
            // table gets it from OverridePriority.
            t[ErrorCode.PersistenceMergeConflictDetected] = Row(ErrorCode.PersistenceMergeConflictDetected, ErrorParentGroup.Persistence, "storage", "low",
                "병렬 저장 중 merge 충돌이 감지되었습니다(데이터는 안전).", "Merge conflict detected during parallel save (data preserved).",
                T("ui", "none", "specificity", "3", "required", "module,function,screen,correlationId,accountIdHash"), Priority.P3);
            // The override of P2 keeps this medium row below the P1 that DefaultPriority would
            // give.
            t[ErrorCode.PersistenceBodyDuplicateDetected] = Row(ErrorCode.PersistenceBodyDuplicateDetected, ErrorParentGroup.Persistence, "storage", "medium",
                "본문 데이터 그릇이 중복 생성될 뻔한 상황이 감지되었습니다.", "Duplicate email body container creation was detected.",
                T("ui", "none", "specificity", "4", "required", "module,function,screen,correlationId,accountIdHash,email_id,path"), Priority.P2);
            // BodyRecovered and BodyReconciled below are both overridden to P3.
            t[ErrorCode.PersistenceBodyRecovered] = Row(ErrorCode.PersistenceBodyRecovered, ErrorParentGroup.Persistence, "storage", "low",
                "본문 그릇이 stale view 가드로 재연결되었습니다(데이터는 안전).", "Email body container was re-linked via stale-view guard (data preserved).",
                T("ui", "none", "specificity", "3", "required", "module,function,screen,correlationId,accountIdHash,email_id"), Priority.P3);
            t[ErrorCode.PersistenceBodyReconciled] = Row(ErrorCode.PersistenceBodyReconciled, ErrorParentGroup.Persistence, "storage", "low",
                "기존 본문 그릇 중복 잔재가 정리되었습니다(데이터는 안전).", "Stale duplicate email body containers were reconciled (data preserved).",
                T("ui", "none", "specificity", "3", "required", "module,function,screen,correlationId,accountIdHash"), Priority.P3);

            // App-level signals
            t[ErrorCode.AppNotificationPermissionDenied] = Row(ErrorCode.AppNotificationPermissionDenied, ErrorParentGroup.App, "remind", "medium",
                "알림 권한이 거부되었습니다.", "Notification permission denied.",
                T("ui", "toast"), Priority.P2);
            // Medium severity would already give P1, the same value OverridePriority sets for both
            // permission rows.
            t[ErrorCode.AppCalendarPermissionDenied] = Row(ErrorCode.AppCalendarPermissionDenied, ErrorParentGroup.App, "remind", "medium",
                "캘린더 권한이 거부되었습니다.", "Calendar access denied.",
                T("ui", "toast"), Priority.P2);
            // Filed under the Persistence group although the code name starts with App, as are the
            // five rows after it. The override and the severity both give P0.
            t[ErrorCode.AppPersistenceInitError] = Row(ErrorCode.AppPersistenceInitError, ErrorParentGroup.Persistence, "storage", "high",
                "데이터베이스 초기화에 실패했습니다. 다시 시도하거나 종료하세요.", "Database failed to initialize. Retry or Quit.",
                T("ui", "toast", "specificity", "1", "required", "module,function,screen,correlationId", "buttons", "Retry|Quit", "mask", "email,token,body"), Priority.P2);
            // No override: severity "low" gives P2, matching the value passed.
            t[ErrorCode.AppAttachmentSaveError] = Row(ErrorCode.AppAttachmentSaveError, ErrorParentGroup.Persistence, "storage", "low",
                "일부 첨부파일을 저장하지 못했습니다. 저장 위치의 공간 · 권한을 확인하세요.", "Some attachments couldn't be saved. Check the free space and permissions of the save location.",
                T("ui", "toast", "specificity", "1", "required", "module,function,screen,correlationId"), Priority.P2);
            // Low severity gives P2. The "mask" tag lists email, token and body, as on several
            // rows below.
            t[ErrorCode.AppInvalidEmailEntity] = Row(ErrorCode.AppInvalidEmailEntity, ErrorParentGroup.Persistence, "storage", "low",
                "이 이메일을 표시할 수 없습니다. 목록을 새로고침합니다.", "That email couldn't be shown. Refreshing list…",
                T("ui", "toast", "specificity", "2", "required", "module,function,screen,correlationId", "mask", "email,token,body"), Priority.P2);
            // Low severity and no override give P2.
            t[ErrorCode.AppContextAccessFailure] = Row(ErrorCode.AppContextAccessFailure, ErrorParentGroup.Persistence, "storage", "low",
                "일시적으로 사용할 수 없습니다. 다시 시도합니다.", "Temporarily unavailable. We’ll try again.",
                T("ui", "toast", "specificity", "3", "required", "module,function,screen,correlationId"), Priority.P2);
            // Medium severity lifts this to P1 in the final pass, though P2 is passed.
            t[ErrorCode.AppSaveFailure] = Row(ErrorCode.AppSaveFailure, ErrorParentGroup.Persistence, "storage", "medium",
                "저장에 실패했습니다. 자동 재시도 중…", "We couldn't save. Retrying automatically…",
                T("ui", "toast", "specificity", "4", "required", "module,function,screen,correlationId", "buttons", "View Queue|Close", "mask", "email,token,body"), Priority.P2);
            // The override gives P0, and severity "high" agrees. The "buttons" tag holds one label
            // here and pipe-separated labels elsewhere, such as "Retry|Quit".
            t[ErrorCode.AppPersistenceNilAccess] = Row(ErrorCode.AppPersistenceNilAccess, ErrorParentGroup.Persistence, "storage", "high",
                "데이터 접근 문제가 발생했습니다. 홈으로 돌아갑니다.", "Temporary data access issue. Returning to Home.",
                T("ui", "toast", "specificity", "5", "required", "module,function,screen,correlationId", "buttons", "OK", "mask", "email,token,body"), Priority.P2);

            // Session/Auth
            t[ErrorCode.SessionInvalid] = Row(ErrorCode.SessionInvalid, ErrorParentGroup.Session, "auth", "medium",
                "세션이 만료되었습니다.", "Your session has expired. Please sign in again.",
                T("ui", "toast", "specificity", "2", "required", "module,function,screen,correlationId"), Priority.P2);
            // Not overridden: severity "medium" gives P1, which equals the P1 passed.
            t[ErrorCode.AccountTokenInvalid] = Row(ErrorCode.AccountTokenInvalid, ErrorParentGroup.Session, "auth", "medium",
                "메일 계정 인증이 만료되어 일부 동기화가 중단됐습니다. 설정에서 계정을 다시 연결해 주세요.",
                "A mail account needs reconnection — some syncing is paused. Please re-link it in Settings.",
                T("ui", "toast", "specificity", "2", "required", "module,function"), Priority.P1);
            // The override gives P1, but Delivery.ResolveRules checks this code's own
            // OverrideByCode entry first. It therefore gets the event-log-only rules instead of
            // the P1 toast rules.
            t[ErrorCode.SessionRestored] = Row(ErrorCode.SessionRestored, ErrorParentGroup.Session, "auth", "low",
                "세션이 복구되었습니다.", "Session restored.",
                T("ui", "toast", "specificity", "1", "required", "module,function,screen,correlationId"), Priority.P2);
            // SessionStart and the next three session rows are passed P1. With severity "low" and
            // no override they end at P2. Their analytics tag makes GetTier return T1 at any
            // level.
            t[ErrorCode.SessionStart] = Row(ErrorCode.SessionStart, ErrorParentGroup.Session, "app", "low",
                "앱이 시작되었습니다 (cold start).", "App launched (cold start).",
                T("ui", "none", "specificity", "1", "analytics", "usage"), Priority.P1);
            t[ErrorCode.SessionEnd] = Row(ErrorCode.SessionEnd, ErrorParentGroup.Session, "app", "low",
                "앱이 정상 종료됩니다.", "App is terminating gracefully.",
                T("ui", "none", "specificity", "1", "analytics", "usage"), Priority.P1);
            t[ErrorCode.SessionForeground] = Row(ErrorCode.SessionForeground, ErrorParentGroup.Session, "app", "low",
                "앱이 포그라운드로 전환되었습니다.", "App entered foreground.",
                T("ui", "none", "specificity", "1", "analytics", "usage"), Priority.P1);
            t[ErrorCode.SessionBackground] = Row(ErrorCode.SessionBackground, ErrorParentGroup.Session, "app", "low",
                "앱이 백그라운드로 전환되었습니다.", "App entered background.",
                T("ui", "none", "specificity", "1", "analytics", "usage"), Priority.P1);
            // Medium severity gives P1; the analytics tag puts the row in T1.
            t[ErrorCode.AuthLoginFlow] = Row(ErrorCode.AuthLoginFlow, ErrorParentGroup.Session, "auth", "medium",
                "로그인 흐름 이벤트.", "Login flow event.",
                T("ui", "none", "specificity", "1", "required", "module,function,screen,correlationId", "analytics", "usage"), Priority.P2);
            // Same shape as AuthLoginFlow but without the analytics tag, and not in T1Codes.
            // GetTier gives it T2 unless its level or stage says otherwise; its priority is P1
            // from medium severity.
            t[ErrorCode.AuthSessionValidation] = Row(ErrorCode.AuthSessionValidation, ErrorParentGroup.Session, "auth", "medium",
                "세션 유효성 검사 이벤트.", "Session validation event.",
                T("ui", "none", "specificity", "1", "required", "module,function,screen,correlationId"), Priority.P2);
            // Low severity gives P2. Its wire string is "auth.logout", without a flow suffix.
            t[ErrorCode.AuthLogoutFlow] = Row(ErrorCode.AuthLogoutFlow, ErrorParentGroup.Session, "auth", "low",
                "로그아웃 흐름 이벤트.", "Logout flow event.",
                T("ui", "none", "specificity", "1", "required", "module,function,screen,correlationId", "analytics", "usage"), Priority.P2);
            // Severity "high" makes this P0 although P1 is passed; the same holds for
            // AuthReauthRequired below.
            t[ErrorCode.AuthUnexpectedLogout] = Row(ErrorCode.AuthUnexpectedLogout, ErrorParentGroup.Session, "auth", "high",
                "사용자 명시 로그아웃 없이 세션이 사라진 상태가 감지됨.", "Detected logout state without explicit user action.",
                T("ui", "none", "specificity", "2", "required", "module,function,screen"), Priority.P1);
            t[ErrorCode.AuthReauthRequired] = Row(ErrorCode.AuthReauthRequired, ErrorParentGroup.Session, "auth", "high",
                "계정 연동이 만료되었습니다. 다시 로그인해 주세요.", "Account connection expired. Please re-sign in.",
                T("ui", "none", "specificity", "4", "required", "module,function,screen,correlationId", "mask", "email,token,body"), Priority.P1);

            // UI / account sync
            t[ErrorCode.UiEmailAccountSyncMismatch] = Row(ErrorCode.UiEmailAccountSyncMismatch, ErrorParentGroup.Session, "auth", "medium",
                "메일함을 다시 동기화합니다…", "Resyncing your mailbox…",
                T("ui", "toast", "specificity", "1", "required", "module,function,screen,correlationId"), Priority.P2);
            // High severity with no override gives P0.
            t[ErrorCode.UiKeychainAccessError] = Row(ErrorCode.UiKeychainAccessError, ErrorParentGroup.Session, "auth", "high",
                "계정 정보를 불러오지 못했습니다. 다시 로그인해 주세요.", "We couldn’t load your account info. Please log in again.",
                T("ui", "toast", "specificity", "4", "required", "module,function,screen,correlationId", "buttons", "Log In", "mask", "email,token,body"), Priority.P2);
            // Medium severity gives P1.
            t[ErrorCode.UiLogoutError] = Row(ErrorCode.UiLogoutError, ErrorParentGroup.Session, "auth", "medium",
                "로그아웃에 실패했습니다. 다시 시도하시겠어요?", "Logout failed. Try again?",
                T("ui", "toast", "specificity", "1", "required", "module,function,screen,correlationId", "buttons", "Retry|Close", "mask", "email,token,body"), Priority.P2);

            // Sync / infra
            t[ErrorCode.SyncDisconnected] = Row(ErrorCode.SyncDisconnected, ErrorParentGroup.Sync, "mail", "medium",
                "동기화 연결이 끊어졌습니다. 자동 재시도 중…", "Sync connection lost. Retrying…",
                T("ui", "toast", "specificity", "1", "required", "module,function,screen,correlationId"), Priority.P2,
                new[]{SuppressCondition.Offline, SuppressCondition.SessionInvalid});
            // Medium severity lifts this from the passed P2 to P1.
            t[ErrorCode.WebSocketDisconnected] = Row(ErrorCode.WebSocketDisconnected, ErrorParentGroup.Sync, "infra", "medium",
                "웹소켓 연결이 끊어졌습니다.", "WebSocket disconnected.",
                T("ui", "toast", "specificity", "2", "required", "module,function,screen,correlationId"), Priority.P2);
            // High severity gives P0. It carries the same Offline and SessionInvalid suppress
            // conditions as SyncDisconnected.
            t[ErrorCode.WebSocketConnectFailed] = Row(ErrorCode.WebSocketConnectFailed, ErrorParentGroup.Sync, "infra", "high",
                "웹소켓 연결에 실패했습니다.", "WebSocket connection failed.",
                T("ui", "toast", "specificity", "2", "required", "module,function,screen"), Priority.P2,
                new[]{SuppressCondition.Offline, SuppressCondition.SessionInvalid});
            // Grouped under Session, unlike the other WebSocket rows, which are under Sync. High
            // severity gives P0.
            t[ErrorCode.WebSocketAuthFailed] = Row(ErrorCode.WebSocketAuthFailed, ErrorParentGroup.Session, "infra", "high",
                "웹소켓 인증에 실패했습니다.", "WebSocket authentication failed.",
                T("ui", "toast", "specificity", "2", "required", "module,function,screen"), Priority.P2,
                new[]{SuppressCondition.SessionInvalid});

            // App / Debug / UX
            t[ErrorCode.AppInitDuplicate] = Row(ErrorCode.AppInitDuplicate, ErrorParentGroup.App, "core", "high",
                "앱이 이미 실행 중입니다. 기존 창으로 전환합니다.", "The app is already running. Switching to the existing window.",
                T("ui", "toast", "specificity", "1"), Priority.P2);
            // The override sets P3. Its analytics tag still makes it T1 in GetTier, because the
            // tier check never looks at priority.
            t[ErrorCode.AppLog] = Row(ErrorCode.AppLog, ErrorParentGroup.App, "core", "low",
                "앱 로그: %{message}", "Log: %{message}",
                T("ui", "none", "analytics", "usage", "keys", "action,resource,verb,popup_id?,duration_ms?,user_id_hash?,account_id_hash?"), Priority.P2);
            // Severity "low" gives P2, not the P3 passed. GetTier checks only that an "analytics"
            // key exists, so the value "perf" counts the same as "usage".
            t[ErrorCode.Perf] = Row(ErrorCode.Perf, ErrorParentGroup.App, "observability", "low",
                "성능 지표 로그입니다.", "Performance metric log.",
                T("ui", "none", "analytics", "perf", "required", "module,function", "keys", "cache_hits?,cache_misses?,window_size?,refreshed_last?,cycle_duration_ms?"), Priority.P3);
            // Low severity gives P2; the analytics tag gives T1.
            t[ErrorCode.AiCheckSummary] = Row(ErrorCode.AiCheckSummary, ErrorParentGroup.App, "ai", "low",
                "AI 검사 요약(개수).", "AI check summary (counts).",
                T("ui", "none", "specificity", "1", "required", "module,function", "keys", "ai_window_min,ai_pass,ai_fail,ai_skip,ai_checks,ai_fail_causes,ai_guides", "analytics", "usage"), Priority.P2);
            // The override gives P2; the analytics tag gives T1.
            t[ErrorCode.UserAction] = Row(ErrorCode.UserAction, ErrorParentGroup.App, "usage", "low",
                "사용자 액션이 완료되었습니다.", "User action completed.",
                T("ui", "none", "specificity", "1", "required", "module,function,screen,correlationId", "analytics", "usage"), Priority.P2);
            // The override gives P1. With no analytics tag, its T1 tier at non-error levels comes
            // only from ErrorPolicy's T1Codes set.
            t[ErrorCode.UserActionFailed] = Row(ErrorCode.UserActionFailed, ErrorParentGroup.App, "usage", "medium",
                "사용자 액션이 실패했습니다.", "User action failed.",
                T("ui", "toast", "specificity", "1", "required", "module,function,screen,correlationId"), Priority.P2);
            // High severity would give P0; the override holds it at P1.
            t[ErrorCode.AppUnexpectedError] = Row(ErrorCode.AppUnexpectedError, ErrorParentGroup.App, "core", "high",
                "알 수 없는 오류가 발생했습니다.", "An unexpected error occurred.",
                T("ui", "toast", "specificity", "1", "required", "module,function,screen,correlationId", "buttons", "OK|Quit", "mask", "email,token,body"), Priority.P2);
            // The override gives P2, and the analytics tag makes it T1.
            t[ErrorCode.ScreenEnter] = Row(ErrorCode.ScreenEnter, ErrorParentGroup.Ui, "ui", "low",
                "화면 진입: %{screen}", "Entered screen: %{screen}",
                T("ui", "none", "specificity", "1", "required", "module,function,screen,correlationId", "yields", "duration_ms", "analytics", "usage"), Priority.P2);
            // The override gives P2. Its "required" tag lists mode next to module, function and
            // screen.
            t[ErrorCode.LayoutChanged] = Row(ErrorCode.LayoutChanged, ErrorParentGroup.Ui, "ui", "low",
                "레이아웃 모드 변경: %{mode}", "Layout mode changed: %{mode}",
                T("ui", "none", "specificity", "4", "required", "module,function,screen,mode", "yields", "prev_mode,prev_dwell_ms", "analytics", "usage"), Priority.P2);
            // The override gives P1 while its "ui" tag says "modal". The P1 entry in
            // Delivery.ByPriority has AlertStyle "toast"; the two are separate values, and neither
            // is derived from the other.
            t[ErrorCode.UiInitialScreenMissing] = Row(ErrorCode.UiInitialScreenMissing, ErrorParentGroup.Ui, "routing", "high",
                "앱 첫 화면을 불러오지 못했습니다. 앱을 다시 시작하거나 로그인 화면으로 돌아갑니다.", "Couldn’t load the initial screen. Restart the app or return to sign-in.",
                T("quadrant", "launchInvalid", "ui", "modal", "phase", "launch", "required", "module,function,screen,correlationId"), Priority.P1);
            // Medium severity gives P1.
            t[ErrorCode.UiStateTransferMismatch] = Row(ErrorCode.UiStateTransferMismatch, ErrorParentGroup.Ui, "routing", "medium",
                "상태가 일치하지 않아 새로고침합니다.", "State mismatch. Refreshing…",
                T("ui", "toast", "specificity", "1", "required", "module,function,screen,correlationId"), Priority.P2);
            // Low severity gives P2.
            t[ErrorCode.UiInvalidInboxSelectionState] = Row(ErrorCode.UiInvalidInboxSelectionState, ErrorParentGroup.Ui, "routing", "low",
                "인박스를 기본값으로 재설정했습니다.", "Inbox reset to default.",
                T("ui", "toast", "specificity", "4", "required", "module,function,screen,correlationId"), Priority.P2);
            // Medium severity gives P1.
            t[ErrorCode.UiCorruptedEmailBody] = Row(ErrorCode.UiCorruptedEmailBody, ErrorParentGroup.Ui, "render", "medium",
                "손상된 본문을 감지해 단순 보기로 대체했습니다.", "We showed a simplified version of this email.",
                T("ui", "toast", "renderer", "simple", "specificity", "1", "required", "module,function,screen,correlationId"), Priority.P2);
            // High severity gives P0.
            t[ErrorCode.UiAiPromptInjectionViaUI] = Row(ErrorCode.UiAiPromptInjectionViaUI, ErrorParentGroup.Ui, "security", "high",
                "위험한 프롬프트를 차단했습니다.", "We blocked a risky prompt.",
                T("ui", "toast", "safety", "true", "specificity", "2", "required", "module,function,screen,correlationId"), Priority.P2);
            // Low severity gives P2. The "ui" tag is "metric" on this row and the next.
            t[ErrorCode.UiDetailRender] = Row(ErrorCode.UiDetailRender, ErrorParentGroup.Ui, "render", "low",
                "이메일 상세 화면 구성을 완료했습니다.", "Initialized email detail layout.",
                T("ui", "metric", "specificity", "4", "required", "module,function,screen,correlationId,body_state"), Priority.P2);
            // Medium severity gives P1.
            t[ErrorCode.UiBodyFetchForeground] = Row(ErrorCode.UiBodyFetchForeground, ErrorParentGroup.Ui, "render", "medium",
                "상세 화면에서 이메일 본문을 내려받는 중 오류가 발생했습니다.", "We couldn’t load this email body in the detail view.",
                T("ui", "metric", "specificity", "2", "required", "module,function,screen,correlationId,body_state", "fetch", "foreground"), Priority.P2);
            // The override gives P1, and Delivery.OverrideByCode fixes its rules to the toast set
            // whatever priority is passed to ResolveRules.
            t[ErrorCode.UiRapidCommandOverlap] = Row(ErrorCode.UiRapidCommandOverlap, ErrorParentGroup.Ui, "ui", "medium",
                "이전 작업을 처리 중입니다. 잠시만 기다려주세요.", "Hold on—processing your previous action.",
                T("ui", "toast", "rateLimited", "true", "specificity", "1", "required", "module,function,screen,correlationId"), Priority.P2);
            // High severity gives P0, which selects the modal rules in Delivery.ByPriority.
            t[ErrorCode.AppEmailSendFailureOrDuplicate] = Row(ErrorCode.AppEmailSendFailureOrDuplicate, ErrorParentGroup.App, "outbox", "high",
                "이메일 전송 실패 또는 중복 시도를 감지했습니다. 중복을 방지합니다.", "Failed to send email or duplicate detected. We’ll prevent repeats.",
                T("ui", "toast", "dedup", "true", "sendError", "true", "specificity", "2", "required", "module,function,screen,correlationId"), Priority.P2);
            // The override gives P1. Like UiRapidCommandOverlap, it has its own toast entry in
            // Delivery.OverrideByCode.
            t[ErrorCode.UiPaginationIntervalMismatch] = Row(ErrorCode.UiPaginationIntervalMismatch, ErrorParentGroup.Ui, "routing", "low",
                "기본 페이지 구간으로 표시합니다.", "Showing default page range.",
                T("ui", "toast", "isToast", "true", "specificity", "1", "required", "module,function,screen,correlationId"), Priority.P2);
            // Medium severity gives P1, and the analytics tag gives T1. It carries the Offline and
            // SessionInvalid suppress conditions.
            t[ErrorCode.OutboxFlush] = Row(ErrorCode.OutboxFlush, ErrorParentGroup.App, "outbox", "medium",
                "아웃박스 전송 중…", "Sending queued items…",
                T("ui", "none", "outboxPending", "true", "retryCount", "true", "specificity", "1", "analytics", "usage"), Priority.P2,
                new[]{SuppressCondition.Offline, SuppressCondition.SessionInvalid});

            // IMAP / IDLE
            t[ErrorCode.IdleNewMailDetected] = Row(ErrorCode.IdleNewMailDetected, ErrorParentGroup.Network, "imap", "low",
                "IDLE 상태에서 새 메일이 감지되었습니다.", "New mail detected during IDLE.",
                T("ui", "none", "specificity", "1", "required", "module,function", "keys", "email,newMailCount,totalCount"), Priority.P3);
            // High severity makes this P0, above the P1 passed.
            t[ErrorCode.IdleAuthenticationFailed] = Row(ErrorCode.IdleAuthenticationFailed, ErrorParentGroup.Network, "imap", "high",
                "IDLE 연결 중 인증에 실패했습니다.", "IDLE authentication failed.",
                T("ui", "toast", "specificity", "2", "required", "module,function", "keys", "email,folder"), Priority.P1,
                new[]{SuppressCondition.SessionInvalid});
            // Medium severity gives P1. IDLE codes such as IdleTimeout or IdleStarted have no row
            // at all, so SeverityScore gives 1 and GuideKo and GuideEn return null for them.
            t[ErrorCode.IdleFetchFailed] = Row(ErrorCode.IdleFetchFailed, ErrorParentGroup.Network, "imap", "medium",
                "IDLE 수신 중 메일 가져오기에 실패했습니다.", "Failed to fetch mail during IDLE.",
                T("ui", "none", "specificity", "2", "required", "module,function", "keys", "email,folder,requested_uids"), Priority.P2);

            // General Network (Generic JSON / Sync states)
            t[ErrorCode.JsonDecodeFailed] = Row(ErrorCode.JsonDecodeFailed, ErrorParentGroup.App, "infra", "medium",
                "JSON 디코딩에 실패했습니다.", "JSON decoding failed.",
                T("ui", "none", "specificity", "2", "required", "module,function", "keys", "endpoint,stage"), Priority.P2,
                new[]{SuppressCondition.Offline});
            // The override of P2 keeps both JSON rows below the P1 that their medium severity
            // would give.
            t[ErrorCode.JsonSerializeFailed] = Row(ErrorCode.JsonSerializeFailed, ErrorParentGroup.App, "infra", "medium",
                "JSON 직렬화에 실패했습니다.", "JSON serialization failed.",
                T("ui", "none", "specificity", "2", "required", "module,function", "keys", "endpoint,stage"), Priority.P2);
            // High severity, held at P1 by the override, as are the two corrupted-data rows after
            // it.
            t[ErrorCode.StreamThreadFetchFailed] = Row(ErrorCode.StreamThreadFetchFailed, ErrorParentGroup.Ui, "email", "high",
                "스레드 메일 가져오기에 실패했습니다.", "Failed to fetch thread members.",
                T("ui", "none", "specificity", "2", "required", "module,function,screen"), Priority.P1);
            t[ErrorCode.SyncStateCorrupted] = Row(ErrorCode.SyncStateCorrupted, ErrorParentGroup.App, "sync", "high",
                "동기화 상태 데이터가 손상되었습니다.", "Sync state data is corrupted.",
                T("ui", "none", "specificity", "2", "required", "module,function", "keys", "endpoint"), Priority.P1);
            // The override gives P1. This is the only row in its block whose "ui" tag is "toast".
            t[ErrorCode.WorkflowDataCorrupted] = Row(ErrorCode.WorkflowDataCorrupted, ErrorParentGroup.App, "workflow", "high",
                "워크플로우 데이터가 손상되었습니다.", "Workflow data is corrupted.",
                T("ui", "toast", "specificity", "2", "required", "module,function", "keys", "endpoint,field"), Priority.P1);

            // Inbox Load
            t[ErrorCode.InboxLoad] = Row(ErrorCode.InboxLoad, ErrorParentGroup.Ui, "mainui", "low",
                "인박스 이메일 목록을 로딩 중입니다.", "Loading inbox email list…",
                T("ui", "none", "inbox_type", "true", "email_count", "true", "duration_ms", "true", "specificity", "1", "analytics", "usage"), Priority.P3);

            // Telemetry
            t[ErrorCode.TelemetryFlush] = Row(ErrorCode.TelemetryFlush, ErrorParentGroup.App, "telemetry", "low",
                "로그 전송 플러시 상태.", "Telemetry flush status.",
                T("ui", "none", "specificity", "1", "required", "module,function", "keys", "result,count"), Priority.P2);

            // Persona
            t[ErrorCode.PersonaBootstrapFailed] = Row(ErrorCode.PersonaBootstrapFailed, ErrorParentGroup.Ui, "ai", "medium",
                "페르소나 초기화에 실패했습니다.", "Persona bootstrap failed.",
                T("ui", "toast", "specificity", "2", "required", "module,function,screen,correlationId"), Priority.P2);
            // Grouped under Network, unlike its two persona neighbours; medium severity gives P1.
            t[ErrorCode.PersonaNetworkError] = Row(ErrorCode.PersonaNetworkError, ErrorParentGroup.Network, "ai", "medium",
                "페르소나 네트워크 오류.", "Persona network error.",
                T("ui", "toast", "specificity", "2", "required", "module,function,screen,correlationId"), Priority.P2);
            // Low severity gives P2.
            t[ErrorCode.PersonaPolicyNotAccepted] = Row(ErrorCode.PersonaPolicyNotAccepted, ErrorParentGroup.App, "ai", "low",
                "정책 동의가 필요합니다.", "Policy acceptance required.",
                T("ui", "toast", "specificity", "1", "required", "module,function,screen,correlationId"), Priority.P2);

            // AutoAI
            t[ErrorCode.AutoaiTriggered] = Row(ErrorCode.AutoaiTriggered, ErrorParentGroup.Sync, "ai", "low",
                "Auto AI 처리를 시작했습니다.", "Auto AI processing started.",
                T("ui", "none", "specificity", "1", "required", "module,function,correlationId", "keys", "accountRef,emailCount", "analytics", "usage"), Priority.P3);
            // Low severity turns the passed P3 into P2, as it does for AutoaiTriggered and
            // AutoaiSyncSuccess.
            t[ErrorCode.AutoaiSkipped] = Row(ErrorCode.AutoaiSkipped, ErrorParentGroup.Sync, "ai", "low",
                "Auto AI 처리를 건너뛰었습니다.", "Auto AI processing skipped.",
                T("ui", "none", "specificity", "1", "required", "module,function", "keys", "reason,accountRef", "analytics", "usage"), Priority.P3);
            // Unlike the two rows above, this one has no analytics tag, so it is T2 at non-error
            // levels.
            t[ErrorCode.AutoaiSyncSuccess] = Row(ErrorCode.AutoaiSyncSuccess, ErrorParentGroup.Sync, "ai", "low",
                "Auto AI 전송 성공.", "Auto AI sync succeeded.",
                T("ui", "none", "specificity", "1", "required", "module,function,correlationId", "keys", "email_id"), Priority.P3);
            // Medium severity gives P1. It carries the Offline and SessionInvalid suppress
            // conditions.
            t[ErrorCode.AutoaiSyncFailed] = Row(ErrorCode.AutoaiSyncFailed, ErrorParentGroup.Sync, "ai", "medium",
                "Auto AI 전송에 실패했습니다.", "Auto AI sync failed.",
                T("ui", "none", "specificity", "2", "required", "module,function,correlationId", "keys", "email_id,status_code"), Priority.P2,
                new[]{SuppressCondition.Offline, SuppressCondition.SessionInvalid});
            // High severity gives P0. It carries only the SessionInvalid suppress condition.
            t[ErrorCode.AutoaiTokenMissing] = Row(ErrorCode.AutoaiTokenMissing, ErrorParentGroup.Session, "ai", "high",
                "Auto AI 세션 토큰이 없습니다. 다시 로그인해주세요.", "Auto AI session token missing. Please sign in again.",
                T("ui", "none", "specificity", "2", "required", "module,function,correlationId"), Priority.P1,
                new[]{SuppressCondition.SessionInvalid});
            // Medium severity gives P1.
            t[ErrorCode.AutoaiDataFieldFailed] = Row(ErrorCode.AutoaiDataFieldFailed, ErrorParentGroup.Sync, "ai", "medium",
                "Auto AI 데이터 생성에 실패했습니다.", "Auto AI data field creation failed.",
                T("ui", "none", "specificity", "2", "required", "module,function,correlationId", "keys", "email_id"), Priority.P2);

            // Other actions / Components
            t[ErrorCode.CanvasFailed] = Row(ErrorCode.CanvasFailed, ErrorParentGroup.Ui, "canvas", "medium",
                "네트워크 캔버스에서 오류가 발생했습니다.", "Network canvas encountered an error.",
                T("ui", "NetworkCanvas", "specificity", "2", "required", "module,function"), Priority.P2);
            // High severity gives P0, above the P1 passed.
            t[ErrorCode.DeeplinkFailed] = Row(ErrorCode.DeeplinkFailed, ErrorParentGroup.Session, "auth", "high",
                "딥링크 처리에 실패했습니다.", "Deep link processing failed.",
                T("ui", "none", "specificity", "2", "required", "module,function"), Priority.P1);
            // High severity gives P0. From here on, the "ui" tag often holds a name such as
            // "AIOnboarding" rather than toast, none or modal.
            t[ErrorCode.AiCategorizationFailed] = Row(ErrorCode.AiCategorizationFailed, ErrorParentGroup.App, "ai", "high",
                "AI 온보딩 이메일 분류에 실패했습니다.", "AI onboarding email categorization failed.",
                T("ui", "AIOnboarding", "specificity", "2", "required", "module,function"), Priority.P1);
            // Medium severity gives P1 here and on the draft upload row.
            t[ErrorCode.DraftSaveFailed] = Row(ErrorCode.DraftSaveFailed, ErrorParentGroup.Persistence, "draft", "medium",
                "Draft 저장에 실패했습니다.", "Draft save failed.",
                T("ui", "Sender", "specificity", "2", "required", "module,function"), Priority.P2);
            t[ErrorCode.DraftUploadFailed] = Row(ErrorCode.DraftUploadFailed, ErrorParentGroup.Sync, "draft", "medium",
                "Draft IMAP 업로드에 실패했습니다.", "Draft IMAP upload failed.",
                T("ui", "Sender", "specificity", "2", "required", "module,function"), Priority.P2);
            // High severity gives P0.
            t[ErrorCode.UpdateFailed] = Row(ErrorCode.UpdateFailed, ErrorParentGroup.App, "update", "high",
                "앱 업데이트에 실패했습니다.", "App update failed.",
                T("ui", "Update", "specificity", "2", "required", "module,function"), Priority.P1);
            // High severity gives P0, as it does for InsightUploadFailed.
            t[ErrorCode.InsightCreationFailed] = Row(ErrorCode.InsightCreationFailed, ErrorParentGroup.App, "insight", "high",
                "인사이트 생성에 실패했습니다.", "Insight creation failed.",
                T("ui", "Insights", "specificity", "2", "required", "module,function,screen"), Priority.P1);
            // Medium severity gives P1, as it does for the export row.
            t[ErrorCode.InsightCalculationFailed] = Row(ErrorCode.InsightCalculationFailed, ErrorParentGroup.App, "insight", "medium",
                "인사이트 계산에 실패했습니다.", "Insight calculation failed.",
                T("ui", "Insights", "specificity", "2", "required", "module,function,screen"), Priority.P2);
            t[ErrorCode.InsightExportFailed] = Row(ErrorCode.InsightExportFailed, ErrorParentGroup.App, "insight", "medium",
                "인사이트 내보내기에 실패했습니다.", "Insight export failed.",
                T("ui", "Insights", "specificity", "2", "required", "module,function,screen"), Priority.P2);
            // Low severity turns the passed P3 into P2.
            t[ErrorCode.InsightReadTrackingFailed] = Row(ErrorCode.InsightReadTrackingFailed, ErrorParentGroup.Persistence, "insight", "low",
                "읽음 추적 기록에 실패했습니다.", "Read tracking record failed.",
                T("ui", "none", "specificity", "3", "required", "module,function"), Priority.P3);
            t[ErrorCode.InsightUploadFailed] = Row(ErrorCode.InsightUploadFailed, ErrorParentGroup.App, "insight", "high",
                "인사이트 서버 업로드에 실패했습니다.", "Insight server upload failed.",
                T("ui", "Insights", "specificity", "2", "required", "module,function,screen"), Priority.P1);
            // Medium severity gives P1.
            t[ErrorCode.CalendarSyncFailed] = Row(ErrorCode.CalendarSyncFailed, ErrorParentGroup.Sync, "calendar", "medium",
                "캘린더 동기화에 실패했습니다.", "Calendar sync failed.",
                T("ui", "Calendar", "specificity", "2", "required", "module,function"), Priority.P2);
            // Low severity gives P2, not the P3 passed.
            t[ErrorCode.CalendarNotFound] = Row(ErrorCode.CalendarNotFound, ErrorParentGroup.Sync, "calendar", "low",
                "캘린더를 찾을 수 없습니다 (404).", "Calendar not found (404).",
                T("ui", "Calendar", "specificity", "2", "required", "module,function"), Priority.P3);
            // High severity gives P0.
            t[ErrorCode.WorkflowExecutionFailed] = Row(ErrorCode.WorkflowExecutionFailed, ErrorParentGroup.App, "workflow", "high",
                "워크플로우 실행에 실패했습니다.", "Workflow execution failed.",
                T("ui", "Workflow", "specificity", "2", "required", "module,function"), Priority.P1);
            // Medium severity gives P1.
            t[ErrorCode.WorksheetFailed] = Row(ErrorCode.WorksheetFailed, ErrorParentGroup.Persistence, "worksheet", "medium",
                "WorkSheet 노트 처리에 실패했습니다.", "WorkSheet note operation failed.",
                T("ui", "WorkSheet", "specificity", "2", "required", "module,function"), Priority.P2);
            // High severity gives P0. It carries the Offline and SessionInvalid suppress
            // conditions, as SmtpSendFailed does.
            t[ErrorCode.ImapSyncFailed] = Row(ErrorCode.ImapSyncFailed, ErrorParentGroup.Sync, "imap", "high",
                "IMAP 동기화에 실패했습니다.", "IMAP sync failed.",
                T("ui", "none", "specificity", "2", "required", "module,function"), Priority.P1,
                new[]{SuppressCondition.Offline, SuppressCondition.SessionInvalid});
            // Medium severity gives P1. Its "required" tag adds op.
            t[ErrorCode.MailboxCommandFailed] = Row(ErrorCode.MailboxCommandFailed, ErrorParentGroup.Persistence, "mailbox", "medium",
                "메일박스 명령 처리에 실패했습니다.", "Mailbox command failed.",
                T("ui", "EmailControl", "specificity", "2", "required", "module,function,op"), Priority.P2);
            // High severity gives P0.
            t[ErrorCode.SmtpSendFailed] = Row(ErrorCode.SmtpSendFailed, ErrorParentGroup.Network, "outbox", "high",
                "SMTP 이메일 전송에 실패했습니다.", "SMTP email delivery failed.",
                T("ui", "none", "specificity", "2", "required", "module,function", "keys", "op,retry_count,is_permanent"), Priority.P1,
                new[]{SuppressCondition.Offline, SuppressCondition.SessionInvalid});
            // Medium severity gives P1.
            t[ErrorCode.EmailParseFailed] = Row(ErrorCode.EmailParseFailed, ErrorParentGroup.Persistence, "email", "medium",
                "이메일 본문 파싱에 실패했습니다.", "Email body parsing failed.",
                T("ui", "none", "specificity", "2", "required", "module,function", "keys", "op,email_id"), Priority.P2);
            // High severity gives P0.
            t[ErrorCode.OptimisticInsertFailed] = Row(ErrorCode.OptimisticInsertFailed, ErrorParentGroup.Persistence, "outbox", "high",
                "전송 이메일 임시 저장에 실패했습니다.", "Optimistic sent email insertion failed.",
                T("ui", "none", "specificity", "2", "required", "module,function", "keys", "op"), Priority.P1);
            // Medium severity gives P1, as it does for the next row.
            t[ErrorCode.PersistenceFetchFailed] = Row(ErrorCode.PersistenceFetchFailed, ErrorParentGroup.Persistence, "core_data", "medium",
                "CoreData 조회에 실패했습니다.", "CoreData fetch query failed.",
                T("ui", "none", "specificity", "2", "required", "module,function", "keys", "op"), Priority.P2);
            t[ErrorCode.PersistenceWalCheckpointFailed] = Row(ErrorCode.PersistenceWalCheckpointFailed, ErrorParentGroup.Persistence, "core_data", "medium",
                "SQLite WAL 배수(체크포인트)에 실패했습니다.", "SQLite WAL checkpoint drain failed.",
                T("ui", "none", "specificity", "2", "required", "module,function", "keys", "op,status,count"), Priority.P2);
            // Low severity gives P2. Both its analytics tag and its place in T1Codes put it in T1.
            t[ErrorCode.McpToolCall] = Row(ErrorCode.McpToolCall, ErrorParentGroup.App, "ai", "low",
                "MCP 에이전트 도구가 호출되었습니다.", "MCP agent tool invoked.",
                T("ui", "none", "specificity", "1", "required", "module,function", "keys", "tool_name,tool_category,duration_ms,status,error,params_keys,result_size,result_success,args_account_set,args_date_set,args_sender_set", "analytics", "usage"), Priority.P2);
            // Low severity gives P2, and the analytics tag gives T1. The long "keys" value stays
            // one comma-separated string, because T does not split it.
            t[ErrorCode.McpLlmTurn] = Row(ErrorCode.McpLlmTurn, ErrorParentGroup.App, "ai", "low",
                "MCP 에이전트 LLM 턴이 종료되었습니다.", "MCP agent LLM turn ended.",
                T("ui", "none", "specificity", "1", "required", "module,function", "keys", "has_tool_calls,tool_calls_count,has_text_response,plan_step_index,plan_total_steps,step_status,expected_tools,auto_retry_count,plan_tool_categories,user_msg_has_account_keyword,user_msg_has_date_keyword,user_msg_has_attachment_keyword,user_msg_has_recipient_suggest_keyword", "analytics", "usage"), Priority.P2);
            // Low severity gives P2, and the analytics tag gives T1.
            t[ErrorCode.AgentUserMessageSent] = Row(ErrorCode.AgentUserMessageSent, ErrorParentGroup.App, "ai", "low",
                "사용자가 에이전트 채팅에 메시지를 보냈습니다.", "User sent a message to the agent chat.",
                T("ui", "none", "specificity", "1", "required", "module,function", "keys", "msg_length,user_msg_has_account_keyword,user_msg_has_date_keyword,user_msg_has_attachment_keyword,user_msg_has_recipient_suggest_keyword,user_msg_has_at_symbol", "analytics", "usage"), Priority.P2);
            // Low severity gives P2, and the analytics tag gives T1.
            t[ErrorCode.LlmCall] = Row(ErrorCode.LlmCall, ErrorParentGroup.App, "ai", "low",
                "LLM 호출이 완료되었습니다.", "LLM call completed.",
                T("ui", "none", "specificity", "1", "required", "module,function", "keys", "model,prompt_tokens,completion_tokens,duration_ms", "analytics", "usage"), Priority.P2);
            // High severity gives P0, equal to the value passed. P0 is the ByPriority entry with
            // AlertStyle "modal".
            t[ErrorCode.AppCrash] = Row(ErrorCode.AppCrash, ErrorParentGroup.App, "app", "high",
                "이전 세션에서 앱이 비정상 종료되었습니다.", "A crash occurred in the previous session.",
                T("ui", "none", "specificity", "2", "required", "module,function", "keys", "crash_type,signal,exception_name,exception_reason,callstack_short,uptime_seconds,memory_mb,thread_name"), Priority.P0);
            // This row and the next seven workflow rows are all in OverridePriority, so their
            // severity words have no effect on priority.
            t[ErrorCode.WorkflowMcpToolFailed] = Row(ErrorCode.WorkflowMcpToolFailed, ErrorParentGroup.App, "workflow", "medium",
                "MCP 워크플로우 도구 실행에 실패했습니다.", "MCP workflow tool execution failed.",
                T("ui", "Workflow", "specificity", "2", "required", "module,function,op"), Priority.P2);
            // The override gives P1 where high severity would give P0; WorkflowTriggerFailed is
            // the same.
            t[ErrorCode.WorkflowBulkMailFailed] = Row(ErrorCode.WorkflowBulkMailFailed, ErrorParentGroup.App, "workflow", "high",
                "워크플로우 메일 발송 노드 실행에 실패했습니다.", "Workflow bulk mail send failed.",
                T("ui", "Workflow", "specificity", "2", "required", "module,function,op"), Priority.P1);
            t[ErrorCode.WorkflowTriggerFailed] = Row(ErrorCode.WorkflowTriggerFailed, ErrorParentGroup.App, "workflow", "high",
                "워크플로우 트리거 처리에 실패했습니다.", "Workflow trigger dispatch failed.",
                T("ui", "Workflow", "specificity", "2", "required", "module,function,op"), Priority.P1);
            // The override gives P2 for this medium row.
            t[ErrorCode.WorkflowDatasheetCorrupted] = Row(ErrorCode.WorkflowDatasheetCorrupted, ErrorParentGroup.Persistence, "workflow", "medium",
                "워크플로우 데이터시트가 손상되었습니다.", "Workflow datasheet data is corrupted.",
                T("ui", "Workflow", "specificity", "2", "required", "module,function,op"), Priority.P2);
            t[ErrorCode.WorkflowComposeFailed] = Row(ErrorCode.WorkflowComposeFailed, ErrorParentGroup.App, "workflow", "medium",
                "워크플로우 AI 작문에 실패했습니다.", "Workflow AI composition failed.",
                T("ui", "Workflow", "specificity", "2", "required", "module,function"), Priority.P2);
            // The override gives P2. Its analytics tag gives T1, as it does for the migration and
            // partial-sync rows after it.
            t[ErrorCode.WorkflowSyncFailed] = Row(ErrorCode.WorkflowSyncFailed, ErrorParentGroup.Sync, "workflow", "low",
                "워크플로우 서버 동기화에 실패했습니다(재시도 예정).", "Workflow server sync failed (will retry).",
                T("ui", "none", "specificity", "1", "required", "module,function,op", "keys", "op,reason", "analytics", "usage"), Priority.P2);
            t[ErrorCode.WorkflowMigrationDone] = Row(ErrorCode.WorkflowMigrationDone, ErrorParentGroup.Sync, "workflow", "low",
                "기존 워크플로를 서버로 1회 마이그레이션했습니다.", "Migrated existing workflows to the server (one-time).",
                T("ui", "none", "specificity", "1", "required", "module,function", "keys", "count", "analytics", "usage"), Priority.P2);
            // The override gives P2 although severity "medium" would give P1.
            t[ErrorCode.WorkflowSyncPartial] = Row(ErrorCode.WorkflowSyncPartial, ErrorParentGroup.Sync, "workflow", "medium",
                "일부 워크플로를 불러오지 못해 목록에서 빠졌습니다(나머지 복원).", "Some workflows could not be loaded and are missing from the list (rest restored).",
                T("ui", "Workflow", "specificity", "1", "required", "module,function,op", "keys", "op,dropped,total", "analytics", "usage"), Priority.P2);

            // Agent request lifecycle
            t[ErrorCode.AgentCancelled] = Row(ErrorCode.AgentCancelled, ErrorParentGroup.App, "ai", "low",
                "사용자가 에이전트 요청을 취소했습니다.", "User cancelled the agent request.",
                T("ui", "none", "specificity", "1", "required", "module,function", "keys", "endpoint,cancel_source,duration_ms,retryCount", "analytics", "usage"), Priority.P3);
            // Medium severity gives P1, equal to what is passed. The "ui" tag is "Workflow" here
            // too.
            t[ErrorCode.AgentError] = Row(ErrorCode.AgentError, ErrorParentGroup.App, "ai", "medium",
                "에이전트 요청 처리에 실패했습니다.", "Agent request failed.",
                T("ui", "Workflow", "specificity", "2", "required", "module,function", "keys", "endpoint,status_code,error,duration_ms"), Priority.P1);
            // Low severity turns the passed P3 into P2, as it does for AgentCancelled and the two
            // rows after this one.
            t[ErrorCode.AgentConversationLifecycle] = Row(ErrorCode.AgentConversationLifecycle, ErrorParentGroup.App, "ai", "low",
                "에이전트 대화 생명주기 이벤트가 발생했습니다.", "Agent conversation lifecycle event.",
                T("ui", "none", "specificity", "1", "required", "module,function,op", "keys", "op,origin,message_count,has_workflow_id", "analytics", "usage"), Priority.P3);
            t[ErrorCode.AgentResourceCreated] = Row(ErrorCode.AgentResourceCreated, ErrorParentGroup.App, "ai", "low",
                "에이전트가 리소스를 생성했습니다.", "Agent created a resource.",
                T("ui", "none", "specificity", "1", "required", "module,function", "keys", "resource_type,origin_tool,count", "analytics", "usage"), Priority.P3);
            t[ErrorCode.AgentAskUserAnswered] = Row(ErrorCode.AgentAskUserAnswered, ErrorParentGroup.App, "ai", "low",
                "ask_user 응답이 수락되었습니다.", "ask_user response accepted.",
                T("ui", "none", "specificity", "1", "required", "module,function", "keys", "question_type,choices_count,cancelled,selected_count", "analytics", "usage"), Priority.P3);

            // 원격 app_error_taxonomy DB 레퍼런스 Priority 일괄 반영.
            foreach (var code in new List<ErrorCode>(t.Keys))
            {
                var r = t[code];
                Priority p;
                // OverridePriority wins first. Next comes a "priority" tag that parses as a
                // Priority and starts with an upper-case P, so "P3" is taken but "p3", "3" and
                // "max" fall through. Last comes the severity default. For example, SessionStart
                // has no override, no P tag and severity "low", so it becomes P2 although P1 was
                // passed to Row.
                if (OverridePriority.TryGetValue(code, out var rp))
                    p = rp;
                else if (r.Tags.TryGetValue("priority", out var pt) && Enum.TryParse<Priority>(pt, true, out var explicitP) && pt.Length > 1 && pt[0] == 'P')
                    p = explicitP;
                else
                    p = DefaultPriority(r.Severity);
                // Runs for every key, so whatever priority Row received is replaced.
                r.Priority = p;
            }
            return t;
        }

        /// <summary>
        /// Only "high" and "medium" are recognised. "low", any other word, or null gives P2, and P3
        /// is never a default.
        /// </summary>
        private static Priority DefaultPriority(string severity) => severity switch
        {
            "high" => Priority.P0,
            "medium" => Priority.P1,
            _ => Priority.P2,
        };

        public static void BootstrapPrioritiesIfNeeded() { }

        /// <summary>
        /// Same three-way split as DefaultPriority: high scores 9, medium 5, anything else 1, and a
        /// code with no row also scores 1.
        /// </summary>
        public static int SeverityScore(ErrorCode code)
        {
            if (!Table.TryGetValue(code, out var r)) return 1;
            return r.Severity switch
            {
                "high" => 9,
                "medium" => 5,
                _ => 1,
            };
        }

        /// <summary>
        /// Returns null only when the code has no row; GuideEn below works the same way.
        /// </summary>
        public static string? GuideKo(ErrorCode code)
        {
            if (!Table.TryGetValue(code, out var r)) return null;
            return r.GuideKo;
        }

        public static string? GuideEn(ErrorCode code)
        {
            if (!Table.TryGetValue(code, out var r)) return null;
            return r.GuideEn;
        }

        /// <summary>원격 app_error_taxonomy DB 레퍼런스 Priority. 테이블 기본값에 반영된다</summary>
        public static IReadOnlyDictionary<ErrorCode, Priority> OverridePriority { get; } = new Dictionary<ErrorCode, Priority>
        {
            [ErrorCode.SessionInvalid] = Priority.P0,
            [ErrorCode.SessionRestored] = Priority.P1,
            [ErrorCode.NetworkOffline] = Priority.P1,
            [ErrorCode.NetworkFlapping] = Priority.P1,
            [ErrorCode.NetworkServerError] = Priority.P1,
            [ErrorCode.NetworkRequestFailed] = Priority.P1,
            [ErrorCode.NetworkOnline] = Priority.P2,
            [ErrorCode.PersistenceSaveFailed] = Priority.P1,
            [ErrorCode.PersistenceMergeConflictDetected] = Priority.P3,
            [ErrorCode.PersistenceBodyDuplicateDetected] = Priority.P2,
            [ErrorCode.PersistenceBodyRecovered] = Priority.P3,
            [ErrorCode.PersistenceBodyReconciled] = Priority.P3,
            [ErrorCode.AppPersistenceInitError] = Priority.P0,
            [ErrorCode.AppPersistenceNilAccess] = Priority.P0,
            [ErrorCode.ScreenEnter] = Priority.P2,
            [ErrorCode.LayoutChanged] = Priority.P2,
            [ErrorCode.UserAction] = Priority.P2,
            [ErrorCode.UserActionFailed] = Priority.P1,
            [ErrorCode.UiRapidCommandOverlap] = Priority.P1,
            [ErrorCode.UiPaginationIntervalMismatch] = Priority.P1,
            [ErrorCode.UiInitialScreenMissing] = Priority.P1,
            [ErrorCode.ApiCallStart] = Priority.P2,
            [ErrorCode.ApiCallFinish] = Priority.P2,
            [ErrorCode.AppUnexpectedError] = Priority.P1,
            [ErrorCode.AppLog] = Priority.P3,
            [ErrorCode.AppNotificationPermissionDenied] = Priority.P1,
            [ErrorCode.AppCalendarPermissionDenied] = Priority.P1,
            [ErrorCode.JsonDecodeFailed] = Priority.P2,
            [ErrorCode.JsonSerializeFailed] = Priority.P2,
            [ErrorCode.StreamThreadFetchFailed] = Priority.P1,
            [ErrorCode.SyncStateCorrupted] = Priority.P1,
            [ErrorCode.WorkflowDataCorrupted] = Priority.P1,
            [ErrorCode.WorkflowMcpToolFailed] = Priority.P2,
            [ErrorCode.WorkflowBulkMailFailed] = Priority.P1,
            [ErrorCode.WorkflowTriggerFailed] = Priority.P1,
            [ErrorCode.WorkflowDatasheetCorrupted] = Priority.P2,
            [ErrorCode.WorkflowComposeFailed] = Priority.P2,
            [ErrorCode.WorkflowSyncFailed] = Priority.P2,
            [ErrorCode.WorkflowMigrationDone] = Priority.P2,
            [ErrorCode.WorkflowSyncPartial] = Priority.P2,
        };
    }
}
