/*
 * Static sensors that turn auth, session, token, calendar, canvas, deep-link and draft events into
 * SensorHub reports. Each method fills in screen, module and function, builds a tag dictionary,
 * and then calls one of three methods: Raise for expected or interim stages, Escalate for
 * failures, or Resolve to close a code once things recover. AuthSessionSensor links the stages of
 * a login, session-validation or logout flow through correlation ids kept in lock-guarded static
 * fields, so a start or attempt call should come before its matching success or failure call.
 * Repeated session-validation failures and missing session tokens are latched, so that a streak
 * escalates once; the latch is cleared on recovery or after ten minutes. Account identifiers are
 * redacted by PIIRedactor or hashed by TelemetryRuntime before they become tags.
 */
using System;
using System.Collections.Generic;

namespace Lanrera.Windows.AppStatus.Sensors
{
    // ─────────────────────────────────────────────
    // AuthSessionSensor
    // ─────────────────────────────────────────────
    public static class AuthSessionSensor
    {
        // MARK: - Private Helpers
        private static string NormalizedScreen(string? screen)
        {
            // An explicit screen argument wins, then the current screen name, then "Launch".
            // Because `??` only replaces null, an empty screen argument skips the current screen
            // and becomes "Launch". Null with current "Inbox" gives "Inbox".
            var s = TelemetryRuntime.CurrentScreenName ?? "Launch";
            var resolved = screen ?? (string.IsNullOrEmpty(s) ? "Launch" : s);
            return string.IsNullOrEmpty(resolved) ? "Launch" : resolved;
        }

        private static string NormalizedModule(string module)
        {
            // Surrounding whitespace is dropped so that " Mail " and "Mail" key the same login
            // flow. A module that is empty or only whitespace falls back to "Auth".
            var trimmed = module.Trim();
            return string.IsNullOrEmpty(trimmed) ? "Auth" : trimmed;
        }

        // 로그인 흐름(시도 → 성공/실패)에 붙이는 corrId.
        private static readonly Dictionary<string, string> _loginCorrelations = new Dictionary<string, string>();

        /// <summary>
        /// The id is the module, "#login#", and the first 8 of the 32 hex digits of a new GUID in
        /// "N" format. It overwrites any earlier id for the module, so a new attempt replaces the
        /// older flow.
        /// </summary>
        private static string StartLoginCorrelation(string module)
        {
            var c = $"{module}#login#{Guid.NewGuid().ToString("N").Substring(0, 8)}";
            lock (Lk) { _loginCorrelations[module] = c; }
            return c;
        }

        /// <summary>
        /// Returns the id stored by the last attempt for this module. With no prior attempt, it
        /// makes a fresh id that is not stored, so that success or failure report shows up
        /// unlinked.
        /// </summary>
        private static string LoginCorrelation(string module)
        {
            lock (Lk)
            {
                if (_loginCorrelations.TryGetValue(module, out var c)) return c;
            }
            return $"{module}#login#{Guid.NewGuid().ToString("N").Substring(0, 8)}";
        }

        // 세션 검증 전용 corrId.
        private static string? _sessionValidationCorrelation;

        /// <summary>
        /// Each validation start replaces the current id, so every polling cycle gets its own
        /// correlation.
        /// </summary>
        private static string StartSessionValidationCorrelation()
        {
            var c = $"auth.sessionValidation#{Guid.NewGuid().ToString("N").Substring(0, 8)}";
            lock (Lk) { _sessionValidationCorrelation = c; }
            return c;
        }

        /// <summary>
        /// Success and failure calls read the id through this getter.
        /// </summary>
        private static string SessionValidationCorrelation
        {
            get
            {
                lock (Lk)
                {
                    // If no start was recorded, an id is created and stored under the lock. Later
                    // success or failure calls then share it until the next start replaces it.
                    return _sessionValidationCorrelation ??=
                        $"auth.sessionValidation#{Guid.NewGuid().ToString("N").Substring(0, 8)}";
                }
            }
        }

        /// <summary>
        /// Only UserAction counts as expected; the other sources raise the logout start and success
        /// reports to Warning.
        /// </summary>
        public enum LogoutSource { UserAction, ServerForced, TokenExpired, SessionInvalid, AccountDeleted }

        /// <summary>
        /// One lock guards all mutable static state in this class: the login map, the correlation
        /// fields and the validation-failure latch.
        /// </summary>
        private static readonly object Lk = new object();
        /// <summary>
        /// Set by the first failure of a streak. While it is set, later failures are only Raised at
        /// Info level.
        /// </summary>
        private static bool _sessionValidationFailureLatched;
        private static DateTime? _sessionValidationFailureLatchedAt;
        /// <summary>
        /// The latch expires this long after it was set, not after the latest failure, because
        /// repeated failures do not refresh the timestamp.
        /// </summary>
        private static readonly TimeSpan SessionValidationFailureLatchTTL = TimeSpan.FromMinutes(10);

        // 로그아웃 한 번의 흐름(시작 → 성공/실패) correlation.
        private static string? _pendingLogoutCorrelation;

        /// <summary>
        /// Replaces any pending id. If two logouts overlap, the next success or failure consumes
        /// the later start's id.
        /// </summary>
        private static string StartLogoutCorrelation()
        {
            var c = $"auth.logout#{Guid.NewGuid().ToString("N").Substring(0, 8)}";
            lock (Lk) { _pendingLogoutCorrelation = c; }
            return c;
        }

        /// <summary>
        /// Take-and-clear, so each started logout is closed by at most one success or failure. A
        /// second finish, or one with no start, gets an "orphan-" id.
        /// </summary>
        private static string ConsumeLogoutCorrelation()
        {
            lock (Lk)
            {
                if (_pendingLogoutCorrelation is { } pending)
                {
                    _pendingLogoutCorrelation = null;
                    return pending;
                }
            }
            return $"auth.logout#orphan-{Guid.NewGuid().ToString("N").Substring(0, 8)}";
        }

        // MARK: - Login
        public static void LoginAttempt(string module, string screen)
        {
            // The module is normalized once and used both as the correlation key and as the
            // reported module, so success and failure can find this attempt's id.
            var m = NormalizedModule(module);
            // 사전 등록 .loginAttempt 는 정상 시행에서도 항상 발화되므로 Raise 로 박음.
            SensorHub.Raise(
                ErrorCode.LoginAttempt,
                screen: NormalizedScreen(screen),
                module: m,
                function: nameof(LoginAttempt),
                level: ErrorLevel.Info,
                correlationId: StartLoginCorrelation(m),
                extraTags: new Dictionary<string, string> { { "stage", "attempt" } });
        }

        /// <summary>
        /// Resolves the LoginAttempt code under the id that LoginAttempt stored for the same
        /// normalized module.
        /// </summary>
        public static void LoginSuccess(string module, string screen)
        {
            var m = NormalizedModule(module);
            // 성공 자체는 에러가 아니므로 Resolve.
            SensorHub.Resolve(
                ErrorCode.LoginAttempt,
                screen: NormalizedScreen(screen),
                module: m,
                function: nameof(LoginSuccess),
                level: ErrorLevel.Info,
                correlationId: LoginCorrelation(m),
                extraTags: new Dictionary<string, string> { { "stage", "success" } });
        }

        public static void LoginFailure(string module, string screen, Exception error)
        {
            // A failure escalates the same LoginAttempt code at Error, carrying the exception and
            // the attempt's correlation id.
            var m = NormalizedModule(module);
            SensorHub.Escalate(
                ErrorCode.LoginAttempt,
                screen: NormalizedScreen(screen),
                module: m,
                function: nameof(LoginFailure),
                level: ErrorLevel.Error,
                error: error,
                correlationId: LoginCorrelation(m),
                extraTags: new Dictionary<string, string> { { "stage", "failure" } });
        }

        // MARK: - Session Validation
        public static void SessionValidationStarted(string screen)
        {
            // 세션 검증 자체가 주기적이므로 한 시도 = 한 correlation
            SensorHub.Raise(
                ErrorCode.SessionValidationFailure,
                screen: NormalizedScreen(screen),
                module: "Auth/Session",
                function: nameof(SessionValidationStarted),
                level: ErrorLevel.Info,
                correlationId: StartSessionValidationCorrelation(),
                extraTags: new Dictionary<string, string> { { "stage", "started" } });
        }

        public static void SessionValidationSuccess(string screen)
        {
            // The latch is cleared before resolving, so the next failure after a success escalates
            // again.
            lock (Lk)
            {
                _sessionValidationFailureLatched = false;
                _sessionValidationFailureLatchedAt = null;
            }
            // Closes SessionValidationFailure under the current cycle's correlation id.
            SensorHub.Resolve(
                ErrorCode.SessionValidationFailure,
                screen: NormalizedScreen(screen),
                module: "Auth/Session",
                function: nameof(SessionValidationSuccess),
                level: ErrorLevel.Info,
                correlationId: SessionValidationCorrelation,
                extraTags: new Dictionary<string, string> { { "stage", "success" } });
        }

        public static void SessionValidationFailure(string screen, Exception error)
        {
            // 폴링 루프: 끊김(스트릭) 진입 시 1회만 Escalate, 이후 Raise.
            // SessionValidationSuccess 에서 초기화되며, TTL(10분) 경과 시 자동 만료도 체크.
            bool alreadyLatched;
            // Order inside the lock: expire a stale latch, read the flag, then set it if it was
            // clear. Example: a failure at 12:00 escalates and latches; one at 12:05 is only
            // Raised; one at 12:11 finds the latch 11 minutes old, clears it, escalates, and
            // re-latches at 12:11.
            lock (Lk)
            {
                if (_sessionValidationFailureLatchedAt is { } latchedAt)
                {
                    if (DateTime.UtcNow - latchedAt > SessionValidationFailureLatchTTL)
                    {
                        _sessionValidationFailureLatched = false;
                        _sessionValidationFailureLatchedAt = null;
                    }
                }
                // The decision is made inside the lock, so when failures run at the same time,
                // only one of them sees an unlatched state and escalates.
                alreadyLatched = _sessionValidationFailureLatched;
                if (!alreadyLatched)
                {
                    _sessionValidationFailureLatched = true;
                    _sessionValidationFailureLatchedAt = DateTime.UtcNow;
                }
            }

            // Repeats within a streak are reported at Info with a "latched" tag and without the
            // exception.
            if (alreadyLatched)
            {
                SensorHub.Raise(
                    ErrorCode.SessionValidationFailure,
                    screen: NormalizedScreen(screen),
                    module: "Auth/Session",
                    function: nameof(SessionValidationFailure),
                    level: ErrorLevel.Info,
                    correlationId: SessionValidationCorrelation,
                    extraTags: new Dictionary<string, string>
                    {
                        { "stage", "failure" },
                        { "latched", "true" }
                    });
                return;
            }

            // The first failure of a streak is the only one escalated at Error with the exception
            // attached.
            SensorHub.Escalate(
                ErrorCode.SessionValidationFailure,
                screen: NormalizedScreen(screen),
                module: "Auth/Session",
                function: nameof(SessionValidationFailure),
                level: ErrorLevel.Error,
                error: error,
                correlationId: SessionValidationCorrelation,
                extraTags: new Dictionary<string, string> { { "stage", "failure" } });
        }

        // MARK: - Logout
        public static void LogoutStarted(string screen, LogoutSource source = LogoutSource.UserAction)
        {
            // A new id is started here and handed to whichever logout success or failure comes
            // next.
            var corr = StartLogoutCorrelation();
            // Forced or automatic logouts are flagged as Warning even when they succeed.
            var level = source.IsUnexpected() ? ErrorLevel.Warning : ErrorLevel.Info;
            SensorHub.Raise(
                ErrorCode.LogoutInvalidated,
                screen: NormalizedScreen(screen),
                module: "Auth/Logout",
                function: nameof(LogoutStarted),
                level: level,
                correlationId: corr,
                extraTags: new Dictionary<string, string>
                {
                    { "stage", "started" }, { "source", source.Wire() }
                });
        }

        public static void LogoutSuccess(string screen, LogoutSource source = LogoutSource.UserAction)
        {
            // Success consumes the pending id, so a later finish cannot reuse it.
            var corr = ConsumeLogoutCorrelation();
            var level = source.IsUnexpected() ? ErrorLevel.Warning : ErrorLevel.Info;
            SensorHub.Resolve(
                ErrorCode.LogoutInvalidated,
                screen: NormalizedScreen(screen),
                module: "Auth/Logout",
                function: nameof(LogoutSuccess),
                level: level,
                correlationId: corr,
                extraTags: new Dictionary<string, string>
                {
                    { "stage", "success" }, { "source", source.Wire() }
                });
        }

        public static void LogoutFailure(string screen, Exception error, LogoutSource source = LogoutSource.UserAction)
        {
            // A failure is always reported at Error, whatever the source.
            var corr = ConsumeLogoutCorrelation();
            SensorHub.Escalate(
                ErrorCode.LogoutInvalidated,
                screen: NormalizedScreen(screen),
                module: "Auth/Logout",
                function: nameof(LogoutFailure),
                level: ErrorLevel.Error,
                error: error,
                correlationId: corr,
                extraTags: new Dictionary<string, string>
                {
                    { "stage", "failure" }, { "source", source.Wire() }
                });
        }
    }

    public static class LogoutSourceExtensions
    {
        /// <summary>
        /// Maps each source to its lowerCamel tag value. The discard arm covers AccountDeleted and
        /// also any undefined enum value cast from an integer.
        /// </summary>
        public static string Wire(this AuthSessionSensor.LogoutSource s) => s switch
        {
            AuthSessionSensor.LogoutSource.UserAction => "userAction",
            AuthSessionSensor.LogoutSource.ServerForced => "serverForced",
            AuthSessionSensor.LogoutSource.TokenExpired => "tokenExpired",
            AuthSessionSensor.LogoutSource.SessionInvalid => "sessionInvalid",
            _ => "accountDeleted"
        };

        /// <summary>
        /// Anything other than a user action counts as unexpected.
        /// </summary>
        public static bool IsUnexpected(this AuthSessionSensor.LogoutSource s) => s != AuthSessionSensor.LogoutSource.UserAction;
    }

    // ─────────────────────────────────────────────
    // AuthTokenSensor
    // ─────────────────────────────────────────────
    public static class AuthTokenSensor
    {
        /// <summary>
        /// This lock is separate from AuthSessionSensor's, so the token latch and the
        /// session-validation latch never block each other.
        /// </summary>
        private static readonly object Lk = new object();
        /// <summary>
        /// The missing-session-token latch expires 10 minutes after it was set. A latched call
        /// inside that window emits nothing at all.
        /// </summary>
        private static readonly TimeSpan SessionTokenNilLatchTTL = TimeSpan.FromMinutes(10);
        private static bool _sessionTokenNilLatched;
        private static DateTime? _sessionTokenNilLatchedAt;

        // macOS AccessTokenManager.notifyTokenRefreshed() 포팅.
        // SessionTokenNil latch 해제 telemetry. 다음 번 같은 원인의 실패가 콘솔에 다시 보고됨.
        public static void NotifyTokenRefreshed()
        {
            // A refresh only produces a Resolve if a missing-token report is currently latched.
            ReleaseSessionTokenNilLatch("세션 토큰 복구", nameof(NotifyTokenRefreshed));
        }

        /// <summary>
        /// Reads shared latch state, so the caller must already hold Lk. Returns false when nothing
        /// has been latched.
        /// </summary>
        private static bool IsSessionTokenNilLatchStale()
        {
            if (_sessionTokenNilLatchedAt is { } at)
                return DateTime.UtcNow - at > SessionTokenNilLatchTTL;
            return false;
        }

        /// <summary>
        /// Clears the latch under the lock, then reports outside it, so the hub call never runs
        /// while Lk is held.
        /// </summary>
        private static void ReleaseSessionTokenNilLatch(string reason, string function)
        {
            lock (Lk)
            {
                // With no latch set there is nothing to close, so a refresh without an earlier
                // missing-token report is silent.
                if (!_sessionTokenNilLatched) return;
                _sessionTokenNilLatched = false;
                _sessionTokenNilLatchedAt = null;
            }
            // The current screen name is passed as is, possibly null.
            var screen = TelemetryRuntime.CurrentScreenName;
            SensorHub.Resolve(
                ErrorCode.NoSession,
                screen: screen,
                module: "AccessTokenManager",
                function: function,
                level: ErrorLevel.Info,
                extraTags: new Dictionary<string, string>
                {
                    { "reason", reason },
                });
        }

        /// <summary>
        /// A null hash becomes "", and callers test for empty to leave out the accountIdHash tag.
        /// </summary>
        private static string Hash(string? email) =>
            TelemetryRuntime.ComputeAccountHash(email) ?? "";

        /// <summary>
        /// Escalates SessionValidationFailure rather than NoSession, with no latch. Every call
        /// reports, and no account tags are added.
        /// </summary>
        public static void EmptyEmail(string function, string tokenType = "access")
        {
            var screen = TelemetryRuntime.CurrentScreenName;
            SensorHub.Escalate(
                ErrorCode.SessionValidationFailure,
                screen: screen,
                module: "AccessTokenManager",
                function: function,
                level: ErrorLevel.Error,
                extraTags: new Dictionary<string, string>
                {
                    { "reason", "이메일 주소 없음" },
                    { "tokenType", tokenType },
                });
        }

        public static void SessionTokenNil(string function, string? accountRef = null, string tokenType = "access")
        {
            // Uses the same expire-read-set latch pattern as session validation, but a latched
            // repeat returns without any report instead of a Raise.
            lock (Lk)
            {
                if (IsSessionTokenNilLatchStale())
                {
                    _sessionTokenNilLatched = false;
                    _sessionTokenNilLatchedAt = null;
                }
                // Already latched and still fresh, so this occurrence is dropped.
                if (_sessionTokenNilLatched) return;
                _sessionTokenNilLatched = true;
                _sessionTokenNilLatchedAt = DateTime.UtcNow;
            }
            var screen = TelemetryRuntime.CurrentScreenName;
            var tags = new Dictionary<string, string>
            {
                { "reason", "세션 토큰 없음" },
                { "tokenType", tokenType },
            };
            // Only the redacted form of the account reference is tagged; the hash is computed from
            // the raw value.
            if (accountRef != null) tags["accountRef"] = PIIRedactor.NormalizedAccountRef(accountRef);
            var hash = Hash(accountRef);
            if (!string.IsNullOrEmpty(hash)) tags["accountIdHash"] = hash;

            SensorHub.Escalate(
                ErrorCode.NoSession,
                screen: screen,
                module: "AccessTokenManager",
                function: function,
                level: ErrorLevel.Error,
                extraTags: tags);
        }

        /// <summary>
        /// Not latched: every missing-token match escalates TokenNotFound, and accountRef is
        /// required here.
        /// </summary>
        public static void NoMatchingToken(string function, string accountRef)
        {
            var screen = TelemetryRuntime.CurrentScreenName;
            var tags = new Dictionary<string, string>
            {
                { "reason", "일치하는 토큰 없음" },
                { "accountRef", PIIRedactor.NormalizedAccountRef(accountRef) },
            };
            var hash = Hash(accountRef);
            if (!string.IsNullOrEmpty(hash)) tags["accountIdHash"] = hash;

            SensorHub.Escalate(
                ErrorCode.TokenNotFound,
                screen: screen,
                module: "AccessTokenManager",
                function: function,
                level: ErrorLevel.Error,
                extraTags: tags);
        }

        /// <summary>
        /// Shares the NoSession code with SessionTokenNil but bypasses its latch, so every refresh
        /// failure escalates.
        /// </summary>
        public static void SessionRefreshFailed(string function, string? accountRef = null)
        {
            var screen = TelemetryRuntime.CurrentScreenName;
            var tags = new Dictionary<string, string> { { "reason", "세션 갱신 실패" } };
            if (accountRef != null) tags["accountRef"] = PIIRedactor.NormalizedAccountRef(accountRef);
            var hash = Hash(accountRef);
            if (!string.IsNullOrEmpty(hash)) tags["accountIdHash"] = hash;

            SensorHub.Escalate(
                ErrorCode.NoSession,
                screen: screen,
                module: "AccessTokenManager",
                function: function,
                level: ErrorLevel.Error,
                extraTags: tags);
        }

        /// <summary>
        /// The endpoint is tagged so the failed URL build can be traced to a request path.
        /// </summary>
        public static void UrlCreationFailed(string function, string endpoint)
        {
            var screen = TelemetryRuntime.CurrentScreenName;
            SensorHub.Escalate(
                ErrorCode.AuthRequestSend,
                screen: screen,
                module: "AccessTokenManager",
                function: function,
                level: ErrorLevel.Error,
                extraTags: new Dictionary<string, string> { { "reason", "URL 생성 실패" }, { "endpoint", endpoint } });
        }

        public static void RequestFailed(
            string function, string endpoint, Exception error,
            string? accountRef = null, bool isRetry = false, bool willRetry = false)
        {
            var screen = TelemetryRuntime.CurrentScreenName;
            var tags = new Dictionary<string, string>
            {
                { "reason", "서버 요청 실패" }, { "endpoint", endpoint }
            };
            if (accountRef != null) tags["accountRef"] = PIIRedactor.NormalizedAccountRef(accountRef);
            var hash = Hash(accountRef);
            if (!string.IsNullOrEmpty(hash)) tags["accountIdHash"] = hash;
            // Example: a first attempt fails with a retry pending (isRetry false, willRetry true),
            // which gives a Warning Raise tagged will_retry. When the retry also fails (isRetry
            // true, willRetry false), it escalates at Error tagged retry.
            if (isRetry) tags["retry"] = "true";
            if (willRetry) tags["will_retry"] = "true";

            // Only a failure with no further retry escalates; interim failures stay at Warning
            // level.
            if (willRetry)
            {
                SensorHub.Raise(
                    ErrorCode.AuthRequestSend,
                    screen: screen,
                    module: "AccessTokenManager",
                    function: function,
                    level: ErrorLevel.Warning,
                    error: error,
                    extraTags: tags);
            }
            else
            {
                SensorHub.Escalate(
                    ErrorCode.AuthRequestSend,
                    screen: screen,
                    module: "AccessTokenManager",
                    function: function,
                    level: ErrorLevel.Error,
                    error: error,
                    extraTags: tags);
            }
        }

        public static void ExpiresAtParseFailed(
            string function, string raw, string? accountRef = null, bool isRetry = false)
        {
            var screen = TelemetryRuntime.CurrentScreenName;
            // The unparsed expiry value is sent verbatim in the "raw" tag.
            var tags = new Dictionary<string, string> { { "reason", "만료 시각 파싱 실패" }, { "raw", raw } };
            if (accountRef != null) tags["accountRef"] = PIIRedactor.NormalizedAccountRef(accountRef);
            var hash = Hash(accountRef);
            if (!string.IsNullOrEmpty(hash)) tags["accountIdHash"] = hash;
            if (isRetry) tags["retry"] = "true";
            SensorHub.Escalate(
                ErrorCode.DecodeFailed,
                screen: screen,
                module: "AccessTokenManager",
                function: function,
                level: ErrorLevel.Error,
                extraTags: tags);
        }

        public static void HttpErrorStatus(
            string function, string endpoint, int statusCode,
            string? accountRef = null, bool isRetry = false, bool willRetry = false)
        {
            var screen = TelemetryRuntime.CurrentScreenName;
            // The status code goes in as decimal text. The retry branches mirror RequestFailed,
            // but no exception is attached.
            var tags = new Dictionary<string, string>
            {
                { "reason", "HTTP 비정상 응답" }, { "endpoint", endpoint }, { "status", statusCode.ToString() }
            };
            if (accountRef != null) tags["accountRef"] = PIIRedactor.NormalizedAccountRef(accountRef);
            var hash = Hash(accountRef);
            if (!string.IsNullOrEmpty(hash)) tags["accountIdHash"] = hash;
            if (isRetry) tags["retry"] = "true";
            if (willRetry) tags["will_retry"] = "true";

            // Same split as RequestFailed: a retry still pending gives a Warning Raise, and a
            // final status escalates.
            if (willRetry)
            {
                SensorHub.Raise(
                    ErrorCode.AuthRequestSend,
                    screen: screen,
                    module: "AccessTokenManager",
                    function: function,
                    level: ErrorLevel.Warning,
                    extraTags: tags);
            }
            else
            {
                SensorHub.Escalate(
                    ErrorCode.AuthRequestSend,
                    screen: screen,
                    module: "AccessTokenManager",
                    function: function,
                    level: ErrorLevel.Error,
                    extraTags: tags);
            }
        }

        public static void ReauthRequired(
            string function, string provider, string? email, string endpoint = "/email/access")
        {
            var screen = TelemetryRuntime.CurrentScreenName;
            // The email is never tagged directly; it appears only as its hash, and only when
            // hashing yields a value.
            var tags = new Dictionary<string, string> { { "endpoint", endpoint }, { "provider", provider } };
            var hash = Hash(email);
            if (!string.IsNullOrEmpty(hash)) tags["accountIdHash"] = hash;

            SensorHub.Escalate(
                ErrorCode.AuthReauthRequired,
                screen: screen,
                module: "AccessTokenManager",
                function: function,
                level: ErrorLevel.Error,
                extraTags: tags);
        }

        public static void JsonDecodeFailed(
            string function, string endpoint, Exception error,
            string? accountRef = null, int? statusCode = null, bool isRetry = false)
        {
            var screen = TelemetryRuntime.CurrentScreenName;
            var tags = new Dictionary<string, string> { { "endpoint", endpoint } };
            // The normalized reference is stored under the key "account" here, not "accountRef".
            if (accountRef != null) tags["account"] = PIIRedactor.NormalizedAccountRef(accountRef);
            var hash = Hash(accountRef);
            if (!string.IsNullOrEmpty(hash)) tags["accountIdHash"] = hash;
            // The status tag is added only when the caller supplied a code.
            if (statusCode is { } sc) tags["status"] = sc.ToString();
            if (isRetry) tags["retry"] = "true";

            SensorHub.Escalate(
                ErrorCode.DecodeFailed,
                screen: screen,
                module: "AccessTokenManager",
                function: function,
                level: ErrorLevel.Error,
                error: error,
                extraTags: tags);
        }

        // 엔벨로프 디코드 실패(accessToken 파싱 등).
        // endpoint 는 실제 요청 경로(tags["endpoint"]).
        // stage 는 선택: accessTokenParseFailed 등.
        public static void DecodeFailed(
            string module, string function, string endpoint,
            Exception? error = null, string? stage = null)
        {
            var screen = TelemetryRuntime.CurrentScreenName;
            var tags = new Dictionary<string, string>();
            // An empty endpoint leaves out the tag entirely rather than sending an empty value.
            if (!string.IsNullOrEmpty(endpoint)) tags["endpoint"] = endpoint;
            if (stage != null) tags["stage"] = stage;

            // A missing current screen is reported as "-".
            SensorHub.Escalate(
                ErrorCode.DecodeFailed,
                screen: string.IsNullOrEmpty(screen) ? "-" : screen,
                module: module,
                function: function,
                level: ErrorLevel.Error,
                error: error,
                extraTags: tags);
        }

        public static void SessionRestored(string function)
        {
            // Closes SessionRestored with a fixed "-" screen and no tags.
            SensorHub.Resolve(
                ErrorCode.SessionRestored,
                screen: "-",
                module: "SessionManager",
                function: function,
                level: ErrorLevel.Info);
        }
    }

    // ─────────────────────────────────────────────
    // CalendarSensor
    // ─────────────────────────────────────────────
    public static class CalendarSensor
    {
        // 일정 동기화 복구(성공) — applyResult 등 부수 API 복구
        public static void SyncResolved(string module, string op, string? provider = null)
        {
            // Calendar reports always use the fixed "Calendar" screen and an empty function name;
            // the provider tag is added only when supplied.
            var tags = new Dictionary<string, string> { { "op", op } };
            if (provider != null) tags["provider"] = provider;

            // Resolves CalendarSyncFailed, closing a failure opened by SyncFailed.
            SensorHub.Resolve(
                ErrorCode.CalendarSyncFailed,
                screen: "Calendar",
                module: module,
                function: "",
                level: ErrorLevel.Info,
                extraTags: tags);
        }

        // 일정 동기화 실패 — applyResult 등 부수 API 실패
        public static void SyncFailed(string module, string op, string? provider = null)
        {
            var tags = new Dictionary<string, string> { { "op", op } };
            if (provider != null) tags["provider"] = provider;

            // Opens the CalendarSyncFailed code that SyncResolved later closes.
            SensorHub.Escalate(
                ErrorCode.CalendarSyncFailed,
                screen: "Calendar",
                module: module,
                function: "",
                level: ErrorLevel.Error,
                extraTags: tags);
        }

        // 동기화 대상 없음.
        public static void SyncNotFound(string module, string op, string? provider = null)
        {
            // A missing sync target uses its own CalendarSyncNotFound code at Info level, so it
            // neither opens nor closes CalendarSyncFailed.
            var tags = new Dictionary<string, string> { { "op", op }, { "reason", "not_found" } };
            if (provider != null) tags["provider"] = provider;

            SensorHub.Raise(
                ErrorCode.CalendarSyncNotFound,
                screen: "Calendar",
                module: module,
                function: "",
                level: ErrorLevel.Info,
                extraTags: tags);
        }

        /// <summary>
        /// Uses the ErrorContext overload with fixed context values and reports at Warning rather
        /// than Error.
        /// </summary>
        public static void PermissionDenied()
        {
            // 권한 거부는 사용자 시스템 설정 문제.
            SensorHub.Escalate(
                ErrorCode.AppCalendarPermissionDenied,
                new ErrorContext(
                    screen: "-",
                    module: "CalendarExecutor",
                    function: "requestCalendarAccess"),
                ErrorLevel.Warning);
        }
    }

    // ─────────────────────────────────────────────
    // CanvasSensor
    // Canvas 부수 API 성공/실패 분기
    // ─────────────────────────────────────────────
    public static class CanvasSensor
    {
        /// <summary>
        /// Resolve and Failed share CanvasApiFailed and the "NetworkCanvas" screen, differing only
        /// in method and level; "op" says which call it was.
        /// </summary>
        public static void Resolved(string module, string op)
        {
            SensorHub.Resolve(
                ErrorCode.CanvasApiFailed,
                screen: "NetworkCanvas",
                module: module,
                function: "",
                level: ErrorLevel.Info,
                extraTags: new Dictionary<string, string> { { "op", op } });
        }

        /// <summary>
        /// Opens the CanvasApiFailed code that Resolved closes.
        /// </summary>
        public static void Failed(string module, string op)
        {
            SensorHub.Escalate(
                ErrorCode.CanvasApiFailed,
                screen: "NetworkCanvas",
                module: module,
                function: "",
                level: ErrorLevel.Error,
                extraTags: new Dictionary<string, string> { { "op", op } });
        }
    }

    // ─────────────────────────────────────────────
    // DeepLinkSensor
    // ─────────────────────────────────────────────
    public static class DeepLinkSensor
    {
        public static void Failed(string reason, Dictionary<string, string>? extraTags = null)
        {
            // "reason" is written first, so a caller-supplied "reason" in extraTags overwrites the
            // reason argument.
            var tags = new Dictionary<string, string> { { "reason", reason } };
            // Caller tags are copied in by key, so a duplicate key keeps the caller's value.
            if (extraTags != null)
                foreach (var (k, v) in extraTags) tags[k] = v;

            SensorHub.Escalate(
                ErrorCode.DeeplinkFailed,
                new ErrorContext(
                    screen: "DeepLink",
                    module: "DeepLinkManager",
                    function: "handle"),
                ErrorLevel.Error,
                tags: tags);
        }
    }

    // ─────────────────────────────────────────────
    // DraftSensor  (serviceCode == 88, 89 — 메일 컨테이너 서비스)
    // NetworkDraftSave / NetworkSendMail 도메인 telemetry.swift 미러.
    // ─────────────────────────────────────────────
    public static class DraftSensor
    {
        // 코드88 — macOS `NetworkDraftSave.saveFailed` 미러.
        public static void SaveFailed(string module, string op, string? accountEmail = null)
        {
            var tags = new Dictionary<string, string> { { "op", op } };
            // The account email is hashed directly; a null or empty hash leaves the tag out, and
            // the raw email is never sent.
            var hash = TelemetryRuntime.ComputeAccountHash(accountEmail);
            if (!string.IsNullOrEmpty(hash)) tags["accountIdHash"] = hash;

            // Code 88: draft save failures escalate at Error with the fixed "Sender" screen.
            SensorHub.Escalate(
                ErrorCode.SenderDraftSaveFailed,
                screen: "Sender",
                module: module,
                function: "",
                level: ErrorLevel.Error,
                extraTags: tags);
        }

        // 코드89 — macOS `NetworkSendMail.sendMailFailed, op:.sendMessageFailed` 미러.
        public static void UploadFailed(string module, string op, string? accountEmail = null)
        {
            var tags = new Dictionary<string, string> { { "op", op } };
            // Same hashing as SaveFailed, reported under the upload-failure code 89.
            var hash = TelemetryRuntime.ComputeAccountHash(accountEmail);
            if (!string.IsNullOrEmpty(hash)) tags["accountIdHash"] = hash;

            SensorHub.Escalate(
                ErrorCode.SenderMailUploadFailed,
                screen: "Sender",
                module: module,
                function: "",
                level: ErrorLevel.Error,
                extraTags: tags);
        }
    }
}
