/*
 * Keeps the client's session token: at construction it restores the token from an encrypted file
 * chosen by server host, then validates it against /auth/session, stores rotated tokens and
 * schedules a refresh five minutes before the JWT expiry. Validation from the refresh timer,
 * forced refreshes, account restore and device-link login all share one in-flight slot, so only
 * one /auth/session request from these paths runs at a time. A 401 is sorted by its body into
 * three cases: a request that carried no credential, an account-gone signal that needs two
 * "deleted" answers 30 seconds apart before data is wiped, and an ordinary session end that is
 * handled once per token. Mutable state sits behind _lock, and one-shot flags are swapped with
 * Interlocked. Results reach the rest of the app as EventBus messages and through hooks that the
 * owner sets after construction.
 */
using System.IO;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Lanrera.Windows.Core;
using Lanrera.Windows.Manager.Networking;
using Lanrera.Windows.Logger;
using AppErrorSender = Lanrera.Windows.AppStatus.AppErrorSender;
using Lanrera.Windows.ViewModels;

namespace Lanrera.Windows.Manager.Auth;

/// <summary>
/// Implements IDisposable only to stop the refresh timer. Dispose leaves the token, the files and
/// the hooks as they are.
/// </summary>
public sealed class SessionTokenManager : IDisposable
{
    private readonly ApiClient _api;
    private readonly EventBus _bus;
    private readonly AuthLogger _log;
    /// <summary>
    /// Guards the token, cache, expiry, deletion state, refresh source, in-flight validation and
    /// both login-token collections. Hooks and HTTP calls run outside it.
    /// </summary>
    private readonly object _lock = new();
    private readonly Utilities.ISecretProtector _secrets;
    /// <summary>
    /// Null while signed out. Only SetToken, TryLoad and ClearToken write it.
    /// </summary>
    private string _token;
    private TokenSource _source;
    /// <summary>
    /// True from SetToken or TryLoad until ClearToken, with no server check. ValidateCoreAsync uses
    /// it to treat a device-link 401 as a stale link instead of ending the session.
    /// </summary>
    private bool _hasValidCachedToken;
    /// <summary>
    /// The single /auth/session task currently running, or null. A continuation clears it only
    /// while it still refers to that same task, so a newer validation is never erased.
    /// </summary>
    private Task<UserSessionDto> _inFlightValidation;
    // 딥링크 1회용 방어: 서버가 판정한 로그인 토큰(지문)은 다시 처리하지 않는다.
    private readonly HashSet<string> _consumedLoginTokens =
        new(StringComparer.Ordinal);
    // 같은 토큰을 처리하는 중인 시도.
    private readonly Dictionary<string, Task> _loginTokenAttempts =
        new(StringComparer.Ordinal);
    /// <summary>
    /// The user from the last successful validation. Any 401, takeover or new token drops it, so
    /// the next ValidateSessionAsync goes to the server.
    /// </summary>
    private UserSessionDto _cachedUser;
    /// <summary>
    /// UTC time the cached user was stored. It is compared with SessionCacheTtl.
    /// </summary>
    private DateTimeOffset _cachedUserAt;
    /// <summary>
    /// Taken from the session envelope. A missing or non-positive value is stored as 0.
    /// </summary>
    private int _accountDeletionGraceDays;
    /// <summary>
    /// Non-null means the signed-in account is pending deletion. This token is kept only for the
    /// restore request and is never made the current session token.
    /// </summary>
    private string _deletionPendingToken;
    private DateTimeOffset? _deletionPurgeAfter;
    /// <summary>
    /// The check is strict: a user cached 29 seconds ago is returned from memory, while one cached
    /// 30 seconds ago is fetched again.
    /// </summary>
    private static readonly TimeSpan SessionCacheTtl = TimeSpan.FromSeconds(30);
    private bool _autoRefreshEnabled;
    /// <summary>
    /// The JWT exp claim of the current token. It is null for tokens that are not JWTs or have no
    /// exp, and then ScheduleRefresh and RefreshIfNeededAsync do nothing.
    /// </summary>
    private DateTimeOffset? _cachedExpiration;
    /// <summary>
    /// Cancels the pending refresh loop. Each ScheduleRefresh cancels the previous source and
    /// creates a new one, so one loop is live at a time.
    /// </summary>
    private CancellationTokenSource _refreshCts;
    /// <summary>
    /// How far before expiry a refresh starts. With exp 60 minutes away, the refresh waits 55
    /// minutes.
    /// </summary>
    private static readonly TimeSpan RefreshBuffer = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Web defaults read camelCase JSON with case-insensitive property names into SessionEnvelope.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// The per-host token file from PersistPathFor, fixed for this instance's lifetime.
    /// </summary>
    private readonly string _persistPath;
    /// <summary>
    /// The purpose label passed to the protector, "session-token:" plus the host. A blob protected
    /// for one host does not open with another host's label.
    /// </summary>
    private readonly string _persistPurpose;
    /// <summary>
    /// 0 when idle and 1 while an account-gone check runs. CompareExchange lets only one check
    /// start.
    /// </summary>
    private int _goneCheckRunning;
    /// <summary>
    /// The wait between the first and second account-status queries. Both must say deleted before a
    /// wipe.
    /// </summary>
    private static readonly TimeSpan AccountGoneConfirmGap = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Created on first use of PendingLogouts.
    /// </summary>
    private PendingServerLogoutStore? _pendingLogouts;

    /// <summary>
    /// Sent on every /auth/session request with the value from DeviceOsKind.
    /// </summary>
    internal const string DeviceOsHeader = "X-Lanrera-Device-OS";

    /// <summary>
    /// The store's file sits in the same folder as the token slots, but its name does not match
    /// "session-token*.txt", so DeleteOtherTokenSlots leaves it in place.
    /// </summary>
    internal PendingServerLogoutStore PendingLogouts =>
        _pendingLogouts ??= new PendingServerLogoutStore(
            Path.Combine(AppDataFolder.Root, "pending-server-logout.json"), _secrets);

    // Picks each server host its own token file, so a session never crosses environments.
    private static string PersistPathFor(string? host)
    {
        // Each letter or digit is lowercased and every other character becomes '-'. For example
        // "Api.Test.local" gives "api-test-local", and a null or blank host gives "unknown".
        var slug = string.IsNullOrWhiteSpace(host)
            ? "unknown"
            : new string(host.Select(c => char.IsLetterOrDigit(c) ? char.ToLowerInvariant(c) : '-').ToArray());
        // For the example host the file is session-token.api-test-local.txt. Every slot matches
        // the pattern that DeleteOtherTokenSlots removes.
        return Path.Combine(AppDataFolder.Root, $"session-token.{slug}.txt");
    }

    /// <summary>
    /// The shared file name with no host suffix. MigrateLegacySlot moves it and
    /// DeleteOtherTokenSlots removes it.
    /// </summary>
    private static string LegacyPersistPath => Path.Combine(AppDataFolder.Root, "session-token.txt");

    /// <summary>
    /// Order matters here. The slot path must exist before MigrateLegacySlot can move a file into
    /// it, and migration runs before TryLoad so that a moved token is restored in the same run.
    /// </summary>
    public SessionTokenManager(ApiClient api, EventBus bus, AuthLogger log, Utilities.ISecretProtector secrets)
    {
        _api = api;
        _bus = bus;
        _log = log;
        _secrets = secrets;
        string? host = null;
        // If the base URL cannot be resolved or parsed, host stays null, and the slot and purpose
        // both fall back to "unknown".
        try
        {
            host = new Uri(ApiClient.ResolveBaseUrl()).Host;
        }
        catch
        {
        }
        // Fixed here, so a base URL that changes later does not move this instance to another
        // slot.
        _persistPath = PersistPathFor(host);
        // The label binds the encrypted blob to this host. TryLoad tries this label first and
        // falls back to an unlabeled read.
        _persistPurpose = "session-token:" + (host ?? "unknown");
        _log.Info("Session token slot = {Path} (host={Host})", Path.GetFileName(_persistPath), host ?? "(unknown)");
        MigrateLegacySlot();
        TryLoad();
    }

    // Moves the single legacy token file into this environment's slot, or drops it when the
    // slot already exists.
    private void MigrateLegacySlot()
    {
        try
        {
            var legacy = LegacyPersistPath;
            if (!File.Exists(legacy))
                return;
            // An existing slot takes precedence. The shared file is deleted without merging, so
            // its token is lost.
            if (File.Exists(_persistPath))
            {
                File.Delete(legacy);
                _log.Info("Session token legacy file removed — per-environment slot already exists");
                return;
            }
            // The target directory may not exist yet on first run, and File.Move would fail
            // without it.
            Directory.CreateDirectory(Path.GetDirectoryName(_persistPath)!);
            // The bytes are moved as written. If they were protected without this slot's label,
            // TryLoad reads them through its unlabeled fallback and persists them again.
            File.Move(legacy, _persistPath);
            _log.Info("Session token migrated to per-environment slot: {File}", Path.GetFileName(_persistPath));
        }
        catch (Exception ex)
        {
            // A failure is only logged. TryLoad still runs on whatever file the slot holds.
            _log.Warn("Session token slot migration failed: {Err}", ex.Message);
        }
    }

    /// <summary>
    /// Set by ValidateCoreAsync once any HTTP status comes back from /auth/session, including a 401
    /// or 5xx. A network failure leaves it false, and nothing sets it back to false.
    /// </summary>
    public bool InitialRestoreComplete { get; private set; }
    public string CurrentToken
    {
        get { lock (_lock) return _token; }
    }

    public string CurrentDeviceId
    {
        get
        {
            var t = CurrentToken;
            // The token's device_id claim is decoded on every read. The result is null when signed
            // out or when the claim is missing or unreadable.
            return string.IsNullOrEmpty(t) ? null : ExtractDeviceId(t);
        }
    }

    public int AccountDeletionGraceDays
    {
        get { lock (_lock) return _accountDeletionGraceDays; }
    }

    public bool IsAccountDeletionPending
    {
        // True from EnterDeletionPending until a restore succeeds, TakeDeletionPendingToken runs,
        // or ClearToken runs.
        get { lock (_lock) return _deletionPendingToken is not null; }
    }

    public DateTimeOffset? AccountDeletionPurgeAfter
    {
        get { lock (_lock) return _deletionPurgeAfter; }
    }

    // Soft teardown hook: clears auth state while staying in the current page and
    // notifying the user. Used for WS-4005 takeover and session expiry. The parameter is
    // the reason key ("ws_taken_over" or "<origin>_401").
    public Func<string, Task> SoftTeardownHook { get; set; }

    // 계정 소멸이 확인된 뒤의 정리 훅(true = 완료 · false 면 풀 청소 라우팅으로). 미배선이면 풀 청소가 폴백이다.
    public Func<string, Task<bool>> AccountGoneTeardownHook { get; set; }

    // 로그인 주인 훅: (user_id, email) → Continue(주인 그대로) | Switched(다른 계정으로 넘어갔다) |
    // Hold(판정 못 했다 — 새 세션을 넣지 않는다). 미배선이면 Continue 로 건너뛴다.
    public Func<string, string, Task<LoginOwnerOutcome>> LoginOwnerHook { get; set; }

    // 401 몸통 detail.code 가 ACCOUNT_GONE 이면 계정 소멸 신호다.
    internal static bool IsAccountGone(string body)
    {
        if (string.IsNullOrWhiteSpace(body))
            return false;
        try
        {
            using var doc = JsonDocument.Parse(body);
            // Only an object detail with a string code matches. {"detail":{"code":"ACCOUNT_GONE"}}
            // is true, while {"detail":"ACCOUNT_GONE"} is false. Comparison is ordinal and
            // case-sensitive.
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("detail", out var detail)
                && detail.ValueKind == JsonValueKind.Object
                && detail.TryGetProperty("code", out var code)
                && code.ValueKind == JsonValueKind.String
                && string.Equals(code.GetString(), "ACCOUNT_GONE", StringComparison.Ordinal);
        }
        catch (JsonException)
        {
            return false; // not JSON = no ACCOUNT_GONE
        }
    }

    // 토큰 없이 나간 요청이 받는 401("Not authenticated" 몸통)은 세션을 끝내는 신호가 아니다 —
    // 처음부터 토큰이 없었으니 끝낼 세션도 없다.
    internal static bool IsNoCredential401(string body)
    {
        if (string.IsNullOrWhiteSpace(body))
            return false;
        try
        {
            using var doc = JsonDocument.Parse(body);
            // This matches only a string detail that equals "Not authenticated" exactly.
            // {"detail":{"code":"..."}} is false, as is any other capitalisation.
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("detail", out var detail)
                && detail.ValueKind == JsonValueKind.String
                && string.Equals(detail.GetString(), "Not authenticated", StringComparison.Ordinal);
        }
        catch (JsonException)
        {
            return false; // not JSON = no credential marker
        }
    }

    // 세션이 끝난 이유의 401 몸통 표식 — SESSION_IDLE · SESSION_MAX_AGE · SESSION_REUSED.
    // 표식이 없는 401 은 null.
    internal static string SessionEndCode(string body)
    {
        if (string.IsNullOrWhiteSpace(body))
            return null;
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind != JsonValueKind.Object
                || !doc.RootElement.TryGetProperty("detail", out var detail)
                || detail.ValueKind != JsonValueKind.Object
                || !detail.TryGetProperty("code", out var code)
                || code.ValueKind != JsonValueKind.String)
                return null;
            var text = code.GetString();
            // Any other code, ACCOUNT_GONE included, gives null. HandleSession401Async therefore
            // logs endCode "-" for an account-gone body.
            return text is "SESSION_IDLE" or "SESSION_MAX_AGE" or "SESSION_REUSED" ? text : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public async Task EndTakenOverSessionAsync()
    {
        // A signed-out client has nothing to end. This also means a takeover arriving after
        // ClearToken is ignored.
        if (string.IsNullOrEmpty(CurrentToken))
        {
            _log.Info("[세션/자리] WS 4005 — 이미 로그아웃 상태라 끝낼 세션 없음");
            return;
        }
        // 같은 세션의 끝내기가 동시에 들어오면 첫 정리자만 진행한다.
        if (Interlocked.Exchange(ref _takenOverEnding, 1) == 1)
            return;
        // Refresh stops first, so the timer cannot send /auth/session with the taken-over token
        // while the logout is under way. The token itself is not cleared here; that is left to the
        // teardown hook or to the SessionExpired listeners.
        try
        {
            _log.Warn("[세션/자리] 다른 곳에서 이 로그인을 쓰는 중(WS 4005) — 서버 로그아웃 뒤 소프트 정리");
            StopAutoRefresh();
            // 서버가 이 토큰을 더는 받지 않도록 명시적으로 로그아웃한다. 5초 안에 실패해도
            // 아래 소프트 정리를 늦추지 않는다.
            var logoutStatus = 0;
            try
            {
                // The 5-second source limits only this DELETE. A status of 0 means no response
                // came back, and the catch has already logged why.
                using var http = _api.CreateClient();
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                using var req = new HttpRequestMessage(
                    HttpMethod.Delete, "/auth/logout?reason=ws_taken_over");
                using var resp = await http.SendAsync(req, cts.Token);
                logoutStatus = (int)resp.StatusCode;
            }
            catch (Exception ex)
            {
                _log.Warn("[세션/자리] 서버 로그아웃 실패 — 세션은 이 기기에서 끝낸다 kind={Kind}",
                    ex.GetType().Name);
            }
            // A 204 logs at info level, a 403 logs as a refusal, and 0 logs nothing more. Local
            // teardown goes ahead in every case.
            if (logoutStatus is >= 200 and < 300)
                _log.Info("[세션/자리] 서버 로그아웃 status={Code}", logoutStatus);
            else if (logoutStatus != 0)
                _log.Warn("[세션/자리] 서버 로그아웃 거절 status={Code} — 세션은 이 기기에서 끝낸다", logoutStatus);
            // Clear cached user so next display() doesn't show stale profile.
            lock (_lock) _cachedUser = null;
            // The reason notice goes out before teardown, so listeners know why the session ended
            // before the UI changes.
            _bus.Publish(new SessionEndNotice("WS_TAKEN_OVER"));

            // The hook is read once into a local, so a concurrent reassignment cannot swap it
            // between the null check and the call.
            var hook = SoftTeardownHook;
            if (hook is not null)
            {
                try
                {
                    await hook("ws_taken_over");
                }
                catch (Exception ex)
                {
                    _log.Warn("Soft teardown hook failed, falling back to SessionExpired: {Err}", ex.GetType().Name);
                    // A failing hook falls back to the same non-full reset as a missing hook, so
                    // the session still ends.
                    _bus.Publish(new SessionExpired(FullReset: false));
                }
            }
            else
            {
                _bus.Publish(new SessionExpired(FullReset: false));
            }
        }
        catch (Exception ex)
        {
            _log.Warn("[세션/자리] 세션 끝내기 실패 kind={Kind}", ex.GetType().Name);
        }
        finally
        {
            // The flag is reset in finally, so a later takeover of a new session can run this path
            // again even if this one threw.
            Interlocked.Exchange(ref _takenOverEnding, 0);
        }
    }

    public string GetTokenSync()
    {
        // Same value as CurrentToken.
        lock (_lock) return _token;
    }

    public bool HasValidCachedToken
    {
        get { lock (_lock) return _hasValidCachedToken; }
    }

    public void SetToken(string token, TokenSource source)
    {
        // A null or blank token is ignored without a log, and the previous token and state stay as
        // they were.
        if (string.IsNullOrWhiteSpace(token))
            return;

        lock (_lock)
        {
            _token = token;
            _source = source;
            _hasValidCachedToken = true;
            _cachedUser = null;
            // A token that is not a JWT gives a null expiration, so the ScheduleRefresh call below
            // returns without starting a timer.
            _cachedExpiration = ExtractExpiration(token);
        }

        // 새 토큰이 들어오면 다음 끝남을 다시 한 번으로 센다.
        Interlocked.Exchange(ref _sessionEndHandled, 0);

        // Only DeepLink raises the handoff flag. RestoreAccountDeletionAsync also passes DeepLink,
        // so an account restore raises it too, while Restore and Refresh never do.
        if (source == TokenSource.DeepLink)
            Interlocked.Exchange(ref _loginHandoffPending, 1);

        // The in-memory token is already active, even when writing the file fails. A false result
        // only means the next app start will need a new login.
        var persisted = Persist(token);
        _log.Info(
            "Session token set (source={Source}, len={Len}, persisted={Persisted})",
            source,
            token.Length,
            persisted
        );
        // Reschedules for the new expiry only when refresh is already on. Otherwise refresh stays
        // off until StartAutoRefresh.
        if (_autoRefreshEnabled)
            ScheduleRefresh();
        // Tells the error reporter and the token sensor that their copy of the token is out of
        // date.
        AppErrorSender.InvalidateCachedToken();
        Lanrera.Windows.AppStatus.Sensors.AuthTokenSensor.NotifyTokenRefreshed();
    }
    /// <summary>
    /// 0 while idle and 1 while EndTakenOverSessionAsync runs. It keeps concurrent WS 4005 signals
    /// to a single teardown.
    /// </summary>
    private int _takenOverEnding;

    // 세션 끝이 이미 처리됐는지(0=아직 · 1=이미) — 여러 경로가 같은 401 을 보아도 한 번으로 센다.
    private int _sessionEndHandled;

    // 딥링크로 토큰이 들어왔을 때 true — 소비는 한 번(ConsumeLoginHandoff).
    private int _loginHandoffPending;
    /// <summary>
    /// The first call after a DeepLink SetToken returns true; later calls return false until the
    /// next DeepLink token. ClearToken also resets it.
    /// </summary>
    public bool ConsumeLoginHandoff()
        => Interlocked.Exchange(ref _loginHandoffPending, 0) == 1;

    // 로그인 주인 훅이 다른 계정으로 넘어갔다고(Switched) 판정했을 때 true — 소비는 한 번(ConsumeAccountSwitchRestart).
    private int _accountSwitchRestartPending;
    /// <summary>
    /// Raised by ValidateCoreAsync when the owner hook answers Switched, and cleared by the first
    /// read or by ClearToken.
    /// </summary>
    public bool ConsumeAccountSwitchRestart()
        => Interlocked.Exchange(ref _accountSwitchRestartPending, 0) == 1;

    // 진행 중인 세션 확인(토큰 회전 포함)이 끝날 때까지 기다린다. 진행 중인 것이 없으면 즉시 지난다.
    public Task WaitForPendingRotationAsync()
    {
        // Returns the shared task itself, or a completed task when none is running.
        // ValidateCoreAsync catches its own errors, so awaiting it does not throw from the request
        // path.
        lock (_lock)
            return _inFlightValidation ?? Task.CompletedTask;
    }

    // Try the device-link token against the current server. A 2xx or 401 answer marks the
    // token as handled; any 5xx / network failure preserves the current session and the
    // caller leaves the link token in the queue for retry.
    public async Task AcceptLoginTokenAsync(string linkToken, CancellationToken ct = default)
    {
        // A blank link is dropped without being recorded as consumed or attempted.
        if (string.IsNullOrWhiteSpace(linkToken))
            return;
        // The fingerprint keys both collections, so the raw link token is never stored in them.
        var mark = LoginTokenFingerprint(linkToken);
        // 같은 링크는 한 번만 탄다: 이미 처리한 토큰이거나 같은 토큰을 처리하는 중이면 무시한다.
        Task existing;
        TaskCompletionSource? attempt;
        // Checking and registering under one lock makes a concurrent call with the same link see
        // the first caller's attempt and leave.
        lock (_lock)
        {
            if (_consumedLoginTokens.Contains(mark))
            {
                _log.Info("로그인 링크 무시 — 이미 처리한 토큰(같은 링크가 다시 왔다)");
                return;
            }
            if (_loginTokenAttempts.TryGetValue(mark, out existing))
            {
                // attempt is null only on this path, which returns before the try block. The
                // attempt! in finally therefore always has a value.
                attempt = null;
            }
            else
            {
                attempt = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                _loginTokenAttempts[mark] = attempt.Task;
                existing = null;
            }
        }
        if (existing is not null)
        {
            _log.Info("로그인 링크 무시 — 같은 토큰을 처리하는 중");
            return;
        }
        // Lets ValidateCoreAsync hand back the HTTP status from an async method. It stays 0 when
        // the request fails before a response arrives.
        var status = new StrongBox<int>();
        try
        {
            // Serialize against connect-time validation (AuthenticatedWebSocketClient.ValidateSessionAsync):
            // if that's already validating in-process, wait for it instead of firing a second
            // /auth/session that could race the server's session-token rotation.
            Task<UserSessionDto> inFlight;
            Task<UserSessionDto> joinedOrOwned;
            // When another validation holds the slot, this waits for it to finish and tries again.
            // The link token is then sent only on a request of its own, never merged into someone
            // else's.
            while (true)
            {
                joinedOrOwned = null;
                lock (_lock)
                {
                    inFlight = _inFlightValidation;
                    if (inFlight is null)
                    {
                        // Runs while _lock is held. The synchronous part of ValidateCoreAsync, up
                        // to its first await, re-enters the same Monitor lock without blocking.
                        joinedOrOwned = ValidateCoreAsync(ct, linkToken, status);
                        _inFlightValidation = joinedOrOwned;
                        // The continuation frees the slot only while it still holds this task, the
                        // same rule ValidateSessionAsync uses.
                        joinedOrOwned.ContinueWith(_ =>
                        {
                            lock (_lock)
                            {
                                if (ReferenceEquals(_inFlightValidation, _))
                                    _inFlightValidation = null;
                            }
                        }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
                    }
                }
                if (joinedOrOwned is not null) break;
                // We were the loser of a race — wait for the other validation to finish and re-check.
                try { await inFlight.ConfigureAwait(false); }
                catch { }
            }
            // Waits for this caller's own validation. Its result is not needed here; the outcome
            // arrives through status and the side effects of ValidateCoreAsync.
            await joinedOrOwned.ConfigureAwait(false);
            // 서버가 판정한 링크(2xx · 401)는 기억해 두어 같은 토큰을 다시 처리하지 않는다.
            var consume = status.Value is (>= 200 and < 300) or 401;
            // A 200 or a 401 marks the link as used, so the same link is ignored from then on. A
            // 503, or 0 after a network failure, leaves it unmarked so it can be retried.
            if (consume)
            {
                lock (_lock)
                    _consumedLoginTokens.Add(mark);
            }
        }
        finally
        {
            lock (_lock)
            {
                // The attempt is removed whatever the outcome, so a failed try does not block a
                // later retry of the same link.
                _loginTokenAttempts.Remove(mark);
            }
            attempt!.TrySetResult();
        }
    }

    // 딥링크 1회용 방어의 토큰 지문(SHA-256 앞 16바이트의 16진 문자열).
    private static string LoginTokenFingerprint(string token)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token)), 0, 16);

    // 옛 단일 파일과 모든 환경 슬롯의 토큰 파일을 지운다.
    private void DeleteOtherTokenSlots()
    {
        try
        {
            // The glob also matches the current slot. ClearToken deletes that file on its own
            // first, so here it is usually already gone.
            var dir = AppDataFolder.Root;
            if (!Directory.Exists(dir))
                return;
            var removed = 0;
            foreach (var file in Directory.GetFiles(dir, "session-token*.txt"))
            {
                var name = Path.GetFileName(file);
                // The glob "session-token*.txt" could match a name like "session-tokenX.txt". This
                // check keeps only the unsuffixed file and the host slots.
                if (name == "session-token.txt"
                    || name.StartsWith("session-token.", StringComparison.Ordinal))
                {
                    try
                    {
                        // A file that cannot be deleted is logged and skipped, and the loop goes
                        // on with the rest.
                        File.Delete(file);
                        removed++;
                    }
                    catch (Exception ex)
                    {
                        _log.Warn("[Session] 다른 자리 토큰 파일 삭제 실패 kind={Kind}", ex.GetType().Name);
                    }
                }
            }
            if (removed > 0)
                _log.Info("[Session] 다른 자리 토큰 파일 정리 count={Count}", removed);
        }
        catch (Exception ex)
        {
            _log.Warn("[Session] 다른 자리 토큰 파일 목록 실패 kind={Kind}", ex.GetType().Name);
        }
    }

    public void ClearToken()
    {
        // Refresh stops before the token is cleared, so a running loop cannot validate the token
        // while it is being cleared. The one-shot flags are dropped so no pending handoff or
        // restart survives a logout.
        StopAutoRefresh();
        Interlocked.Exchange(ref _loginHandoffPending, 0);
        Interlocked.Exchange(ref _accountSwitchRestartPending, 0);
        // All in-memory session and deletion state is reset together. The _sessionEndHandled flag
        // and the consumed link fingerprints are left as they are.
        lock (_lock)
        {
            _token = null;
            _source = TokenSource.None;
            _hasValidCachedToken = false;
            _cachedUser = null;
            _cachedExpiration = null;
            _accountDeletionGraceDays = 0;
            _deletionPendingToken = null;
            _deletionPurgeAfter = null;
        }
        try
        {
            // The current slot is removed first so it is logged with its HResult. A failure means
            // the token may come back on the next start.
            if (File.Exists(_persistPath))
                File.Delete(_persistPath);
        }
        catch (Exception ex)
        {
            _log.Warn("[Session] 세션 토큰 파일 삭제 실패 kind={Kind} hresult={HResult} — 다음 실행에 복원될 수 있다",
                ex.GetType().Name, HResultForLog(ex));
        }

        // Clears every host's slot as well as this one, so signing out here also removes tokens
        // stored for other environments.
        DeleteOtherTokenSlots();
        AppErrorSender.InvalidateCachedToken();
    }

    // forceRefresh=true: 30초 캐시를 건너뛴다. 진행 중인 확인이 있으면 그것을 함께 기다린다.
    internal Task<UserSessionDto> ValidateSessionAsync(bool forceRefresh = false, CancellationToken ct = default)
    {
        // The whole decision happens under one lock, so two callers cannot both start a request. A
        // forced refresh skips the cache but still joins a running validation, which may be a
        // device-link login and can return that login's user.
        lock (_lock)
        {
            // Fast path: cached session, not stale, and not forcing a refresh.
            if (!forceRefresh && _cachedUser is not null
                && DateTimeOffset.UtcNow - _cachedUserAt < SessionCacheTtl)
            {
                return Task.FromResult(_cachedUser);
            }

            // Coalesce: if a validation is already in flight, await it instead of
            // firing a second request (prevents server-side session-token-rotation race).
            if (_inFlightValidation is not null)
                return _inFlightValidation;

            // Only the first caller's token can cancel the request. Callers that join later get
            // the shared task, and their own tokens have no effect on it.
            var task = ValidateCoreAsync(ct);
            _inFlightValidation = task;
            task.ContinueWith(_ =>
            {
                lock (_lock)
                    if (ReferenceEquals(_inFlightValidation, _))
                        _inFlightValidation = null;
            }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            return task;
        }
    }

    // 401 몸통에 따라 갈라진다:
    // - 토큰 없이 나간 요청의 'Not authenticated' → 로그만 남기고 세션을 끝내지 않는다
    // - ACCOUNT_GONE → 곧바로 지우지 않고 계정 상태를 확인한다
    // - 그 외는 서버 표식(있으면)을 SessionEndNotice 로 알리고 세션을 한 번만 끝낸다
    private async Task HandleSession401Async(string origin, string body)
    {
        if (IsNoCredential401(body))
        {
            _log.Warn("Session validation 401 — 토큰 없이 나간 요청 · 세션을 끝내지 않는다 origin={Origin} hasToken={HasToken}",
                origin, !string.IsNullOrEmpty(CurrentToken));
            return;
        }
        var accountGone = IsAccountGone(body);
        var endCode = SessionEndCode(body);
        _log.Warn("Session validation 401 — origin={Origin} accountGone={Gone} endCode={EndCode} body={BodyShape}",
            origin, accountGone, endCode ?? "-", BodyKeysForLog(body));
        // Refresh stops and the cache is dropped before branching, so even the account-gone check
        // starts with refresh off. A KeepSession verdict turns refresh back on.
        StopAutoRefresh();
        lock (_lock)
            _cachedUser = null;
        if (accountGone)
        {
            // The account-gone path returns before the once-only flag is set. A later ordinary 401
            // on the same token can still end the session.
            StartAccountGoneCheck(origin); // 진행 중이면 합침 — 새로 지우지 않는다
            return;
        }
        // 여러 경로가 같은 죽은 세션을 들켜도 끝냄은 한 번이다.
        if (Interlocked.Exchange(ref _sessionEndHandled, 1) == 1)
        {
            _log.Info("세션 끝 401 중복 — 이미 처리했다 origin={Origin} endCode={EndCode}", origin, endCode ?? "-");
            return;
        }
        // Only SetToken resets the flag. After one session end, any further 401 is only logged
        // until a new token arrives.
        if (endCode is not null)
            _bus.Publish(new SessionEndNotice(endCode));
        try { AppStatus.Sensors.AuthSessionSensor.SessionValidationFailure(null, new Exception("Session validation 401 — " + origin)); } catch { }
        var soft = SoftTeardownHook;
        if (soft is not null)
        {
            try
            {
                // The reason key is the origin plus "_401", such as "session_401", "verify_401" or
                // "deeplink_401".
                soft(origin + "_401");
            }
            catch (Exception ex)
            {
                _log.Warn("Soft teardown hook failed, falling back to SessionExpired: {Err}", ex.Message);
                _bus.Publish(new SessionExpired(FullReset: false));
            }
        }
        else
        {
            _bus.Publish(new SessionExpired(FullReset: false));
        }
    }

    // 서버 계정 상태(status: active|deleted|...) — 응답이 없거나 읽을 수 없으면 Unknown.
    internal enum AccountStatus { Active, Deleted, Unknown }

    // 확인 결과: 지우기 · 세션 유지 · 유지하고 나중에 다시 묻기.
    internal enum AccountGoneVerdict { Wipe, KeepSession, KeepAndRecheck }

    // ACCOUNT_GONE 401 을 받아도 곧바로 지우지 않고 서버에 계정 상태를 묻는다 — 진행 중이면 합친다.
    private void StartAccountGoneCheck(string origin)
    {
        // Only the call that moves the flag from 0 to 1 starts a check. Others arriving during the
        // check only log.
        if (Interlocked.CompareExchange(ref _goneCheckRunning, 1, 0) != 0)
        {
            _log.Info("[계정확인] 이미 확인 중 — 합침 origin={Origin}", origin);
            return;
        }
        // The token is captured now. ConfirmAccountGoneAsync stops as soon as the current token
        // differs, so a new login is never wiped.
        var token = CurrentToken; // 확인 중 토큰이 바뀌면(다른 계정 로그인·로그아웃) 멈추고 건드리지 않는다
        // Runs in the background, so the 401 handler returns at once instead of waiting 30 seconds
        // or more for the confirmation.
        Task.Run(async () =>
        {
            try
            {
                await ConfirmAccountGoneAsync(origin, token).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _log.Warn("[계정확인] 확인 중 예외 — 데이터는 그대로 둔다 origin={Origin} kind={Kind}", origin, ex.GetType().Name);
            }
            finally
            {
                // Cleared in finally, so a later ACCOUNT_GONE 401 can start a new check even after
                // an exception.
                Interlocked.Exchange(ref _goneCheckRunning, 0);
            }
        });
    }

    // 첫 묻기가 deleted 면 30초 뒤 한 번 더 묻고, 둘 다 deleted 일 때만 지운다.
    // active 면 세션을 유지하고, 모르면 데이터를 그대로 두고 간격을 늘려 다시 묻는다.
    private async Task ConfirmAccountGoneAsync(string origin, string? token)
    {
        var attempt = 0;
        while (true)
        {
            // A null token, meaning the client was already signed out when the 401 arrived, stops
            // the check before any query.
            if (string.IsNullOrEmpty(token) || !string.Equals(CurrentToken, token, StringComparison.Ordinal))
            {
                _log.Info("[계정확인] 토큰이 바뀌었다(다른 로그인 · 로그아웃) — 확인을 멈추고 지우지 않는다 origin={Origin} attempt={Attempt}",
                    origin, attempt);
                // From attempt 1 on, a pending notice with true was published earlier, so false is
                // sent to clear it.
                if (attempt > 0)
                    _bus.Publish(new AccountCheckPending(false));
                return;
            }
            var first = await QueryAccountStatusAsync(token).ConfigureAwait(false);
            AccountStatus? second;
            second = null;
            // The second query happens only after a first "deleted" and only if the token is
            // unchanged after the 30-second gap. Otherwise second stays null.
            if (first == AccountStatus.Deleted)
            {
                await Task.Delay(AccountGoneConfirmGap).ConfigureAwait(false);
                if (string.Equals(CurrentToken, token, StringComparison.Ordinal))
                    second = await QueryAccountStatusAsync(token).ConfigureAwait(false);
            }
            // Deleted then Deleted gives Wipe, and Deleted then Active gives KeepSession. Deleted
            // then Unknown, Unknown with no second query, or Deleted with no second query after a
            // token change all give KeepAndRecheck.
            var verdict = DecideAccountGone(first, second);
            _log.Warn("[계정확인] origin={Origin} attempt={Attempt} first={First} second={Second} verdict={Verdict}",
                origin, attempt, first, second?.ToString() ?? "-", verdict);
            // True only for a recheck verdict. Wipe and KeepSession both publish false.
            _bus.Publish(new AccountCheckPending(verdict == AccountGoneVerdict.KeepAndRecheck));
            if (verdict == AccountGoneVerdict.Wipe)
            {
                // 지우기 직전에 토큰이 다시 바뀌었는지(다른 계정 로그인·로그아웃) 본다.
                if (!string.Equals(CurrentToken, token, StringComparison.Ordinal))
                {
                    _log.Info("[계정확인] 지우기 직전 토큰이 바뀌었다 — 지우지 않는다 origin={Origin}", origin);
                    return;
                }
                await RunAccountGoneWipeAsync(origin).ConfigureAwait(false);
                return;
            }
            if (verdict == AccountGoneVerdict.KeepSession)
            {
                // Turns back on the refresh that HandleSession401Async stopped. The session is
                // kept without any other change.
                StartAutoRefresh();
                return;
            }
            // The wait grows with each round: 1 minute before attempt 1, 5 before 2, 15 before 3,
            // 30 before 4, then 60 for every later round. No limit is placed on the number of
            // rounds.
            var delay = AccountGoneRecheckDelay(attempt);
            _log.Info("[계정확인] 모름 — 데이터를 그대로 두고 {Minutes}분 뒤 다시 묻는다 origin={Origin}", (int)delay.TotalMinutes, origin);
            await Task.Delay(delay).ConfigureAwait(false);
            attempt++;
        }
    }

    private async Task<AccountStatus> QueryAccountStatusAsync(string token)
    {
        try
        {
            using var http = _api.CreateClient();
            using var req = new HttpRequestMessage(HttpMethod.Get, "/auth/account-status");
            // Sends the token captured when the check began, not whatever token is current.
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var resp = await http.SendAsync(req).ConfigureAwait(false);
            var code = (int)resp.StatusCode;
            var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            var status = ParseAccountStatus(code, body);
            if (status == AccountStatus.Unknown)
                _log.Info("[계정확인] 응답 status={Code} body={BodyShape} → 모름", code, BodyKeysForLog(body));
            return status;
        }
        catch (Exception ex)
        {
            _log.Info("[계정확인] 묻기 실패 → 모름 kind={Kind}", ex.GetType().Name);
            return AccountStatus.Unknown;
        }
    }

    // 2xx 몸통의 status 만 읽는다: "active" · "deleted", 그 외와 비-2xx 는 Unknown.
    internal static AccountStatus ParseAccountStatus(int httpCode, string body)
    {
        // A 401 or 500 from the status endpoint gives Unknown, never Deleted, so a failed query
        // cannot lead to a wipe.
        if (httpCode is < 200 or >= 300 || string.IsNullOrWhiteSpace(body))
            return AccountStatus.Unknown;
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("status", out var status)
                && status.ValueKind == JsonValueKind.String)
            {
                // Matching is exact and case-sensitive: "Deleted" or "inactive" give Unknown.
                return status.GetString() switch
                {
                    "active" => AccountStatus.Active,
                    "deleted" => AccountStatus.Deleted,
                    _ => AccountStatus.Unknown,
                };
            }
        }
        catch (JsonException ex)
        {
            Serilog.Log.Debug("[계정확인] 응답이 JSON 이 아니다 → 모름 kind={Kind}", ex.GetType().Name);
        }
        return AccountStatus.Unknown;
    }

    /// <summary>
    /// Active in either answer wins. Only two Deleted answers give Wipe; any other pair, including
    /// a null second answer, gives KeepAndRecheck.
    /// </summary>
    internal static AccountGoneVerdict DecideAccountGone(
        AccountStatus first, AccountStatus? second)
        => first == AccountStatus.Active || second == AccountStatus.Active
            ? AccountGoneVerdict.KeepSession // 살아 있음 — 세션으로 돌아간다
            : first == AccountStatus.Deleted && second == AccountStatus.Deleted
                ? AccountGoneVerdict.Wipe // 소멸 이중 확인만 지운다
                : AccountGoneVerdict.KeepAndRecheck; // 조회 실패 · 모를 상태 — 지우지 않는다

    // 다시 묻기 간격: 1분 · 5분 · 15분 · 30분 · 60분(상한).
    internal static TimeSpan AccountGoneRecheckDelay(int attempt)
    {
        // A negative attempt is treated like 0 and gives 1 minute. Any value from 4 upward gives
        // the 60-minute cap.
        TimeSpan baseDelay = attempt switch
        {
            <= 0 => TimeSpan.FromMinutes(1),
            1 => TimeSpan.FromMinutes(5),
            2 => TimeSpan.FromMinutes(15),
            3 => TimeSpan.FromMinutes(30),
            _ => TimeSpan.FromMinutes(60)
        };
        return baseDelay;
    }

    // 계정 소멸이 확인됐을 때 정리 훅에 맡기고, 건너뛰었거나 실패하면 풀 청소로 라우팅한다.
    private async Task RunAccountGoneWipeAsync(string origin)
    {
        // Whether the hook returns false or throws, the fallback is the same: clear the token and
        // request a full reset. No hook at all takes the same path.
        var hook = AccountGoneTeardownHook;
        if (hook is not null)
        {
            try
            {
                if (!await hook(origin + "_401_account_gone"))
                {
                    _log.Warn("Account-gone wipe skipped (concurrent logout) — full-reset 라우팅 폴백");
                    ClearToken();
                    _bus.Publish(new SessionExpired(FullReset: true));
                }
            }
            catch (Exception ex)
            {
                _log.Warn("Account-gone teardown hook failed — full-reset 라우팅 폴백: {Err}", ex.Message);
                ClearToken();
                _bus.Publish(new SessionExpired(FullReset: true));
            }
        }
        else
        {
            ClearToken();
            _bus.Publish(new SessionExpired(FullReset: true));
        }
    }

    // Probes the server to detect a stale session. Network errors are treated as transient;
    // a 401 goes through the same 401 handling as session validation.
    public async Task VerifySessionAsync(CancellationToken ct = default)
    {
        // A signed-out client sends nothing. A 2xx or another non-401 status is only logged.
        if (string.IsNullOrEmpty(CurrentToken))
            return;

        int code;
        string body;
        try
        {
            using var http = _api.CreateClient();
            // This request does not go through the in-flight slot, so it can run alongside a
            // /auth/session validation.
            using var resp = await http.GetAsync("/auth/session/verify", ct);
            code = (int)resp.StatusCode;
            body = await resp.Content.ReadAsStringAsync(ct);
        }
        catch (Exception ex)
        {
            _log.Warn("Session verify network error (transient, no logout): {Err}", ex.Message);
            return;
        }

        if (code is >= 200 and < 300)
            _log.Debug("[verify게이트] /auth/session/verify 응답 status={Code}", code);
        else
            _log.Warn("[verify게이트] /auth/session/verify 응답 status={Code}", code);

        // A 401 goes through the same branching as validation, with origin "verify".
        if (code == 401)
            await HandleSession401Async("verify", body);
    }

    private async Task<UserSessionDto> ValidateCoreAsync(
        CancellationToken ct,
        string? linkToken = null,
        StrongBox<int> status = null)
    {
        try
        {
            // A link-token validation goes ahead even when signed out. A plain validation with no
            // token publishes SessionExpired and returns null at once.
            if (linkToken is null && string.IsNullOrEmpty(CurrentToken))
            {
                _log.Warn("Session validation skipped — no token");
                _bus.Publish(new SessionExpired(FullReset: false));
                return null;
            }
            int code;
            string body;
            try
            {
                using var http = _api.CreateClient();
                using var req = new HttpRequestMessage(HttpMethod.Get, "/auth/session");
                // TryAddWithoutValidation adds the header value without HttpClient's format
                // checks.
                req.Headers.TryAddWithoutValidation(
                    DeviceOsHeader, DeviceOsKind(RuntimeInformation.OSDescription));
                // Only link logins set Authorization here. For a plain validation this method
                // attaches no header and relies on the client from _api.
                if (linkToken is not null)
                    req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", linkToken);
                using var resp = await http.SendAsync(req, ct);
                code = (int)resp.StatusCode;
                body = await resp.Content.ReadAsStringAsync(ct);
            }
            catch (Exception ex)
            {
                _log.Warn("Session validation network error (transient, no logout): {Err}", ex.Message);
                // A cancelled request returns null quietly. Any other network failure tells
                // listeners that validation was put off.
                if (!ct.IsCancellationRequested)
                    _bus.Publish(new SessionValidationDeferred());
                return null;
            }

            // The status is recorded before branching, so AcceptLoginTokenAsync sees a 401 even
            // when it is treated as a stale link.
            if (status is not null)
                status.Value = code;
            InitialRestoreComplete = true;
            // 이미 세션이 있을 때 링크 토큰의 401 은 옛 링크다 — 현재 세션은 그대로 둔다.
            if (code == 401)
            {
                // A link 401 while a session exists is dropped and the session is kept. A link 401
                // while signed out goes to HandleSession401Async with origin "deeplink".
                if (linkToken is not null && HasValidCachedToken)
                {
                    _log.Warn("로그인 링크 토큰 401 — 옛 링크로 보고 버린다(현재 세션 유지, 로그아웃 안 함)");
                    return null;
                }
                await HandleSession401Async(linkToken is null ? "session" : "deeplink", body);
                return null;
            }
            // Codes of 500 and above are checked before the general range. A 503 publishes
            // ServerUnavailable, while a 404 or 403 is only logged with the body's shape.
            if (code >= 500)
            {
                _log.Warn("Session validation server error {Code} (transient, no logout)", code);
                _bus.Publish(new ServerUnavailable(code));
                return null;
            }
            if (code < 200 || code >= 300)
            {
                _log.Warn("Session validation HTTP {Code} (no logout): {BodyShape}", code, BodyKeysForLog(body));
                return null;
            }

            SessionEnvelope envelope;
            try
            {
                envelope = JsonSerializer.Deserialize<SessionEnvelope>(body, JsonOpts);
            }
            catch (Exception ex)
            {
                _log.Warn("Session validation decode failed: {Err}", ex.Message);
                return null;
            }
            var deletion = envelope?.AccountDeletion;
            // The state must equal "pending" exactly. This returns before SetToken, so the pending
            // token is never made current or persisted, and no user is cached.
            if (deletion is not null && deletion.State == "pending")
            {
                EnterDeletionPending(envelope.User?.SessionToken, linkToken, deletion.PurgeAfter);
                return null;
            }
            var user = envelope?.User;
            // A 2xx without a user or email leaves the token and cache unchanged.
            if (user is null || string.IsNullOrEmpty(user.Email))
            {
                _log.Warn("Session validation 200 but no user in body");
                return null;
            }
            // 로그인 주인: 이 기기 주인을 판정하지 못하면 새 세션을 넣지 않는다.
            var ownerOutcome = await RunLoginOwnerHookAsync(user.UserId, user.Email);
            if (ownerOutcome == LoginOwnerOutcome.Hold)
            {
                _log.Warn("[기기주인] 새 세션을 넣지 않음 — 이 기기 주인을 판정하지 못했다(다음 세션 확인 · 다시 로그인이 다시 본다) linkLogin={Link}",
                    linkToken != null);
                _bus.Publish(new LoginHeldForOwnerCheck());
                return null;
            }
            var switched = ownerOutcome == LoginOwnerOutcome.Switched;
            if (linkToken is not null)
            {
                // A link login stores the rotated token when the server sends one, and the link
                // token itself otherwise. A SetToken call here raises the handoff flag and resets
                // the once-only session-end flag.
                SetToken(string.IsNullOrEmpty(user.SessionToken) ? linkToken : user.SessionToken,
                    TokenSource.DeepLink);
            }
            else if (!string.IsNullOrEmpty(user.SessionToken))
            {
                // A routine validation without a rotated token keeps the current token and leaves
                // the session-end flag set.
                SetToken(user.SessionToken, TokenSource.Refresh);
            }
            // Raised only after the new token is in, so ConsumeAccountSwitchRestart reports a
            // switch that actually took effect.
            if (switched)
                Interlocked.Exchange(ref _accountSwitchRestartPending, 1);
            var grace = envelope?.AccountDeletionGraceDays;
            // A grace value of 14 is stored as 14, while null, 0 or -3 are stored as 0.
            var graceDays = grace is > 0 ? grace.Value : 0;
            lock (_lock)
            {
                _cachedUser = user;
                _cachedUserAt = DateTimeOffset.UtcNow;
                _accountDeletionGraceDays = graceDays;
            }
            _log.Info("User session fetched — {Email} (token rotated={Rotated})",
                user.Email, !string.IsNullOrEmpty(user.SessionToken));
            // Does nothing if refresh is already on. A rotated token has already rescheduled
            // through SetToken.
            StartAutoRefresh();
            try { AppStatus.Sensors.AuthSessionSensor.SessionValidationSuccess(null); } catch { }
            // 로그아웃 teardown 진행 중에는 로그인 기록을 건너뛴다 — 늦게 온 세션 2xx 가
            // logged_out 을 되덮지 않게.
            var loggingOut = false;
            // Reading the flag is guarded so a failure there cannot cancel a successful
            // validation.
            try { loggingOut = AppErrorSender.IsLoggingOut; } catch { }
            if (loggingOut)
            {
                _log.Info("AuthLifecycle RecordLogin 생략 — 로그아웃 teardown 진행 중 (세션 2xx 가 logged_out 을 되덮지 않게)");
            }
            else
            {
                try
                {
                    AppStatus.AuthLifecycleTracker.Shared.RecordLogin();
                    AppStatus.Sensors.AuthSessionSensor.LoginSuccess("SessionTokenManager", null);
                }
                catch { }
            }
            // Published on every successful validation, including timer refreshes, not only on the
            // first login.
            _bus.Publish(new LoginCompleted(user.Email));
            return user;
        }
        catch (Exception ex)
        {
            // Any other exception becomes null, so callers waiting on the shared task see no
            // fault.
            _log.Error(ex, "Session validation failed");
            return null;
        }
    }

    // 계정 삭제 대기: 복구에 쓸 토큰을 잡아 두고 계정 데이터 폴더를 닫는다.
    private void EnterDeletionPending(string? rotatedToken, string? linkToken, string? purgeAfterText)
    {
        // The rotated token is preferred over the link token. With neither, pending state is not
        // entered and nothing else changes, because ValidateCoreAsync returns null either way.
        var pendingToken = string.IsNullOrEmpty(rotatedToken) ? linkToken : rotatedToken;
        if (string.IsNullOrEmpty(pendingToken))
        {
            _log.Warn("[삭제대기] 세션 응답에 토큰이 없다 — 들어가지 않는다 fromLink={FromLink}", linkToken != null);
            return;
        }
        var purgeAfter = ParsePurgeAfter(purgeAfterText);
        lock (_lock)
        {
            _deletionPendingToken = pendingToken;
            _deletionPurgeAfter = purgeAfter;
        }
        // The account data folder is closed while deletion is pending. A successful restore
        // publishes AccountDeletionCancelled for listeners to react to.
        AccountDataFolder.Close("account_deletion_pending", null);
        _log.Info("[삭제대기] 로그인한 계정이 삭제 대기 중 — 기능 잠금 · 복구와 로그아웃만 hasDate={HasDate}", purgeAfter.HasValue);
        _bus.Publish(new AccountDeletionPending(purgeAfter));
    }

    // 읽지 못하는 시각은 null.
    internal static DateTimeOffset? ParsePurgeAfter(string? text)
        => DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var parsed)
            ? parsed
            : null;

    // 삭제 대기 토큰을 꺼내고 대기 상태를 비운다.
    internal string TakeDeletionPendingToken()
    {
        lock (_lock)
        {
            // Returns null when nothing is pending. After this, IsAccountDeletionPending is false
            // and a restore returns SessionEnded.
            var t = _deletionPendingToken;
            _deletionPendingToken = null;
            _deletionPurgeAfter = null;
            return t;
        }
    }

    // 복구: POST /auth/account-deletion/restore 를 삭제 대기 토큰으로 보낸다.
    public async Task<AccountRestoreOutcome> RestoreAccountDeletionAsync(
        CancellationToken ct = default)
    {
        string? pendingToken;
        // The token is read under the lock, but the request is sent outside it, so a concurrent
        // TakeDeletionPendingToken does not stop a request already under way.
        lock (_lock)
            pendingToken = _deletionPendingToken;
        if (pendingToken is null)
        {
            _log.Warn("[삭제대기] 복구 건너뜀 — 삭제 대기 세션이 없다");
            return AccountRestoreOutcome.SessionEnded;
        }
        int code;
        string body;
        try
        {
            using var http = _api.CreateClient();
            using var req = new HttpRequestMessage(HttpMethod.Post, "/auth/account-deletion/restore");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", pendingToken);
            using var resp = await http.SendAsync(req, ct);
            code = (int)resp.StatusCode;
            body = await resp.Content.ReadAsStringAsync(ct);
        }
        catch (Exception ex)
        {
            _log.Warn("[삭제대기] 복구 요청 실패 — 대기 세션 유지 kind={Kind}", ex.GetType().Name);
            return AccountRestoreOutcome.Transient;
        }
        // The response decides the outcome; see ClassifyRestore. Only Restored yields a new
        // session token.
        var outcome = ClassifyRestore(code, body, out var sessionToken);
        _log.Info("[삭제대기] 복구 응답 status={Status} outcome={Outcome} hasToken={HasToken}", code, outcome, sessionToken != null);
        // Every result other than Restored, including SessionEnded and Deleting, keeps the pending
        // token; the caller decides what to do next.
        if (outcome != AccountRestoreOutcome.Restored)
            return outcome;
        lock (_lock)
        {
            _deletionPendingToken = null;
            _deletionPurgeAfter = null;
        }
        // 복구 응답의 새 토큰을 넣고 세션을 다시 확인한다.
        SetToken(sessionToken!, TokenSource.DeepLink);
        // The new token is made current with source DeepLink, which raises the handoff flag, and
        // then checked with a forced refresh that skips the cache. The catch is a guard;
        // ValidateCoreAsync handles its own failures.
        try { await ValidateSessionAsync(true, ct); } catch (Exception ex)
        {
            _log.Warn("[삭제대기] 복구 뒤 세션 확인 실패 — 자동 갱신이 다시 본다 kind={Kind}", ex.GetType().Name);
        }
        StartAutoRefresh();
        _bus.Publish(new AccountDeletionCancelled());
        return AccountRestoreOutcome.Restored;
    }

    // 세션 요청 헤더에 싣는 기기 OS 종류.
    internal static string DeviceOsKind(string osDescription)
    {
        // Only the start of the description is tested, except for Linux and Ubuntu, which are
        // matched anywhere in it: a distribution names itself first ("Debian GNU/Linux 12").
        // A null description gives "other".
        var d = (osDescription ?? string.Empty).Trim();
        // The tests run in order, so a description starting with "Darwin" that also mentions Linux
        // still gives "macos".
        if (d.StartsWith("Darwin", StringComparison.OrdinalIgnoreCase)
            || d.StartsWith("macOS", StringComparison.OrdinalIgnoreCase)) return "macos";
        // A Windows description must start with "Microsoft Windows". A description merely
        // containing "Windows" falls through to the Linux test or to "other".
        if (d.StartsWith("Microsoft Windows", StringComparison.OrdinalIgnoreCase)) return "windows";
        if (d.Contains("Linux", StringComparison.OrdinalIgnoreCase)
            || d.Contains("Ubuntu", StringComparison.OrdinalIgnoreCase)) return "linux";
        return "other";
    }

    // 복구 응답 분류.
    internal static AccountRestoreOutcome ClassifyRestore(int status, string body, out string? sessionToken)
    {
        // 2xx with a non-empty session_token gives Restored, and any other 2xx gives Transient.
        // 401 gives Deleting when ACCOUNT_GONE and SessionEnded otherwise. 409 gives Deleting when
        // ACCOUNT_DELETING and SessionEnded otherwise. Every other status gives Transient.
        sessionToken = null;
        if (status is >= 200 and < 300)
        {
            try
            {
                // A null body is parsed as an empty string, which throws JsonException and ends up
                // as Transient.
                using var doc = JsonDocument.Parse(body ?? string.Empty);
                if (doc.RootElement.ValueKind == JsonValueKind.Object
                    && doc.RootElement.TryGetProperty("session_token", out var tok)
                    && tok.ValueKind == JsonValueKind.String
                    && !string.IsNullOrEmpty(tok.GetString()))
                {
                    sessionToken = tok.GetString();
                    return AccountRestoreOutcome.Restored;
                }
            }
            catch (JsonException ex)
            {
                Serilog.Log.Debug("[삭제대기] 복구 응답이 JSON 이 아니다 kind={Kind}", ex.GetType().Name);
            }
            return AccountRestoreOutcome.Transient; // 토큰 없는 2xx — 대기 유지
        }
        if (status == 401)
            return IsAccountGone(body) ? AccountRestoreOutcome.Deleting : AccountRestoreOutcome.SessionEnded;
        if (status == 409)
        {
            var code = DetailCode(body);
            if (code == "ACCOUNT_DELETING")
                return AccountRestoreOutcome.Deleting;
            return AccountRestoreOutcome.SessionEnded;
        }
        return AccountRestoreOutcome.Transient;
    }

    private static string DetailCode(string body)
    {
        // Reads the same detail.code shape as IsAccountGone but returns the code text, or null
        // when the shape differs.
        if (string.IsNullOrWhiteSpace(body))
            return null;
        try
        {
            using var doc = JsonDocument.Parse(body);
            return doc.RootElement.ValueKind == JsonValueKind.Object
                   && doc.RootElement.TryGetProperty("detail", out var detail)
                   && detail.ValueKind == JsonValueKind.Object
                   && detail.TryGetProperty("code", out var code)
                   && code.ValueKind == JsonValueKind.String
                ? code.GetString()
                : null;
        }
        catch (JsonException ex)
        {
            Serilog.Log.Debug("[삭제대기] 오류 몸통이 JSON 이 아니다 kind={Kind}", ex.GetType().Name);
            return null;
        }
    }

    /// <summary>
    /// A forced validation whose user result is dropped. Callers learn the outcome only through
    /// events and state.
    /// </summary>
    public Task RefreshSessionAsync(CancellationToken ct = default)
        => ValidateSessionAsync(forceRefresh: true, ct);

    // 로그인 주인 훅 실행: 훅이 없거나 user_id 가 없으면 Continue, 훅 예외는 Hold(새 세션을 넣지 않는다).
    private async Task<LoginOwnerOutcome> RunLoginOwnerHookAsync(string? userId, string? email)
    {
        // No hook or no user_id means Continue. Only an exception from the hook gives Hold, and
        // then the new session is not stored.
        var hook = LoginOwnerHook;
        if (hook is null)
            return LoginOwnerOutcome.Continue;
        if (string.IsNullOrWhiteSpace(userId))
        {
            _log.Warn("[기기주인] 세션 응답에 user_id 없음 — 이 기기 데이터의 주인 확인 건너뜀(로그인은 이어 간다)");
            return LoginOwnerOutcome.Continue;
        }
        try
        {
            return await hook(userId, email ?? string.Empty);
        }
        catch (Exception ex)
        {
            _log.Warn("[기기주인] 주인 확인 실패 — 새 세션을 넣지 않는다 kind={Kind}", ex.GetType().Name);
            return LoginOwnerOutcome.Hold;
        }
    }

    public void StartAutoRefresh()
    {
        // Calling it twice is harmless: a second call returns at once. ScheduleRefresh runs after
        // the lock is released and starts nothing while the expiry is unknown.
        lock (_lock)
        {
            if (_autoRefreshEnabled)
                return;
            _autoRefreshEnabled = true;
        }
        _log.Info("Session auto-refresh started");
        ScheduleRefresh();
    }

    // 복귀 때: 만료가 5분 안으로 다가왔거나 지났으면 지금 갱신하고, 아니면 갱신을 다시 예약한다.
    // 자동 갱신이 꺼졌거나 만료 시각을 모르면 건너뛴다.
    public async Task RefreshIfNeededAsync(CancellationToken ct = default)
    {
        DateTimeOffset expiry;
        lock (_lock)
        {
            if (!_autoRefreshEnabled || _cachedExpiration is not { } t) { _log.Debug("복귀 세션 갱신 건너뜀 — 자동 갱신 꺼짐 또는 만료 시각 모름 autoRefresh={Auto}", _autoRefreshEnabled); return; }
            expiry = t;
        }
        // With exp 4 minutes away, this validates now. With exp 20 minutes away, it reschedules to
        // fire in 15 minutes.
        if (expiry - RefreshBuffer <= DateTimeOffset.UtcNow)
        {
            _log.Info("복귀 — 세션 토큰 만료 임박, 지금 갱신");
            await ValidateSessionAsync(forceRefresh: true, ct);
        }
        else
        {
            ScheduleRefresh();
        }
    }

    public void StopAutoRefresh()
    {
        lock (_lock)
        {
            // Does nothing when already off. Cancelling makes the loop's Task.Delay throw
            // OperationCanceledException, which the loop swallows.
            if (!_autoRefreshEnabled) return;
            _autoRefreshEnabled = false;
            _refreshCts?.Cancel();
            _refreshCts = null;
        }
        _log.Info("Session auto-refresh stopped");
    }

    private void ScheduleRefresh()
    {
        TimeSpan delay;
        CancellationToken token;
        lock (_lock)
        {
            // Returns when refresh is off or the expiry is unknown. Otherwise it cancels the
            // previous loop before creating a new source, so one timer is live.
            if (!_autoRefreshEnabled || _cachedExpiration is null) return;
            _refreshCts?.Cancel();
            _refreshCts = new CancellationTokenSource();
            token = _refreshCts.Token;
            // With exp 60 minutes away the delay is 55 minutes. With exp 3 minutes away it is
            // negative, so it is clamped to zero and the refresh runs at once.
            delay = _cachedExpiration.Value - RefreshBuffer - DateTimeOffset.UtcNow;
            if (delay < TimeSpan.Zero) delay = TimeSpan.Zero;
        }
        _ = Task.Run(async () =>
        {
            try
            {
                if (delay > TimeSpan.Zero)
                    await Task.Delay(delay, token);
                // A null result, from a network failure, 5xx, Hold or a missing user, is retried
                // every 60 seconds until a user comes back or refresh stops.
                while (!token.IsCancellationRequested && _autoRefreshEnabled)
                {
                    var refreshed = await ValidateSessionAsync(true, token);
                    // A successful refresh with a rotated token calls SetToken, which cancels this
                    // loop's source and starts a new loop for the new expiry.
                    if (refreshed is not null || token.IsCancellationRequested || !_autoRefreshEnabled)
                        break;
                    await Task.Delay(TimeSpan.FromSeconds(60), token);
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { _log.Warn("Session auto-refresh tick failed: {Err}", ex.Message); }
        });
    }

    private static DateTimeOffset? ExtractExpiration(string jwt)
    {
        try
        {
            // The payload is the second dot-separated segment. A string with no dot gives null.
            var parts = jwt.Split('.');
            if (parts.Length < 2) return null;
            // Converts base64url to standard base64 and restores the padding. A payload of length
            // 10 gets "==", and length 11 gets "=". A length that leaves remainder 1 makes
            // FromBase64String throw, which gives null.
            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            switch (payload.Length % 4) { case 2: payload += "=="; break; case 3: payload += "="; break; }
            using var doc = JsonDocument.Parse(Convert.FromBase64String(payload));
            // exp must be an integer count of Unix seconds. A fractional or string exp fails
            // TryGetInt64 and gives null.
            if (doc.RootElement.TryGetProperty("exp", out var exp) && exp.TryGetInt64(out var epoch))
                return DateTimeOffset.FromUnixTimeSeconds(epoch);
        }
        catch { /* not a JWT or not exp-bearing */ }
        return null;
    }

    // JWT 본문의 기기 번호(클레임 device_id). 읽지 못하면 null.
    internal static string? ExtractDeviceId(string jwt)
    {
        try
        {
            // Decodes the payload the same way as ExtractExpiration.
            var parts = jwt.Split('.');
            if (parts.Length < 2) return null;
            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            switch (payload.Length % 4) { case 2: payload += "=="; break; case 3: payload += "="; break; }
            using var doc = JsonDocument.Parse(Convert.FromBase64String(payload));
            if (doc.RootElement.TryGetProperty("device_id", out var id)
                && id.ValueKind == JsonValueKind.String)
            {
                var text = id.GetString();
                // An empty device_id counts as missing, and so does a device_id that is not a
                // string.
                return string.IsNullOrEmpty(text) ? null : text;
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Debug("[Session] 토큰 기기 번호 읽기 실패 → 모름 kind={Kind}", ex.GetType().Name);
        }
        return null;
    }

    // JWT 본문의 계정(클레임 sub). 읽지 못하거나 비어 있으면 null.
    internal static string? ExtractSubject(string jwt)
    {
        try
        {
            // Decodes the payload the same way as ExtractExpiration.
            var parts = jwt.Split('.');
            if (parts.Length < 2) return null;
            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            switch (payload.Length % 4) { case 2: payload += "=="; break; case 3: payload += "="; break; }
            using var doc = JsonDocument.Parse(Convert.FromBase64String(payload));
            if (doc.RootElement.TryGetProperty("sub", out var sub)
                && sub.ValueKind == JsonValueKind.String)
            {
                var text = sub.GetString();
                // A blank sub such as "  " counts as missing.
                return string.IsNullOrWhiteSpace(text) ? null : text;
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Debug("[Session] 토큰 계정(sub) 읽기 실패 → 모름 kind={Kind}", ex.GetType().Name);
        }
        return null;
    }

    private void TryLoad()
    {
        try
        {
            // A missing or empty file leaves the client signed out without a warning.
            if (!File.Exists(_persistPath))
                return;
            var bytes = File.ReadAllBytes(_persistPath);
            if (bytes.Length == 0) return;

            // Primary path: this slot's own purpose label.
            string token;
            var migrated = false;
            // The first attempt uses this slot's purpose label. Only if it fails is the unlabeled
            // read tried.
            if (_secrets.TryUnprotect(bytes, _persistPurpose, out var plain) && plain is not null)
            {
                token = Encoding.UTF8.GetString(plain).Trim();
            }
            // Legacy-blob migration: a blob protected without this slot's purpose label is read
            // without a label and accepted only if it looks like a session token.
            else if (_secrets.TryUnprotect(bytes, out var legacy)
                && legacy is not null
                && LooksLikeSessionToken(Encoding.UTF8.GetString(legacy).Trim()))
            {
                // The unlabeled read is accepted only when the text passes LooksLikeSessionToken.
                // The migrated flag makes the token get written again below with the label.
                token = Encoding.UTF8.GetString(legacy).Trim();
                migrated = true;
            }
            else
            {
                _log.Warn("Session token file unreadable (not a protected blob for this slot) — ignored len={Len}", bytes.Length);
                return;
            }
            // Decrypted content that trims to empty is ignored.
            if (string.IsNullOrEmpty(token)) return;
            // State is set directly rather than through SetToken. Nothing is persisted except for
            // migration, the handoff flag is untouched, and no refresh starts until
            // StartAutoRefresh is called.
            lock (_lock)
            {
                _token = token;
                _source = TokenSource.Restore;
                _hasValidCachedToken = true;
                _cachedExpiration = ExtractExpiration(token);
            }
            _log.Info("Session token restored from disk (len={Len}, legacyBlobMigrated={Migrated})", token.Length, migrated);

            // Re-persist with this slot's own purpose label once the legacy blob was read.
            if (migrated)
            {
                // Writing the token again protects it with this slot's label, so the next start
                // takes the first branch.
                Persist(token);
            }
        }
        catch (Exception ex)
        {
            _log.Warn("[Session] 세션 토큰 복원 실패 kind={Kind} hresult={HResult} — 로그인 필요", ex.GetType().Name, HResultForLog(ex));
        }
    }

    // Guard the legacy read so we never materialize an arbitrary file as a token:
    // a session JWT is ASCII base64url segments joined by '.', bounded in size.
    private static bool LooksLikeSessionToken(string text)
    {
        // The limit is 16384 characters and at least one dot is required. "abc.def" passes, while
        // "abc def" fails on the space and "abcdef" fails for lacking a dot.
        if (string.IsNullOrEmpty(text) || text.Length > 16 * 1024) return false;
        if (!text.Contains('.')) return false;
        foreach (var c in text)
        {
            var ok = (c is >= 'A' and <= 'Z') || (c is >= 'a' and <= 'z') || (c is >= '0' and <= '9')
                     || c is '-' or '_' or '.' or '=' or '+' or '/';
            if (!ok) return false;
        }
        return true;
    }

    // Returns whether the token was written; the stage label tells a write failure apart
    // from a protect failure.
    private bool Persist(string token)
    {
        // stage starts as "write", so a failure in CreateDirectory is also logged as "write".
        var stage = "write";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_persistPath)!);
            stage = "protect";
            // Protection uses the same purpose label that TryLoad tries first.
            var protectedBytes = _secrets.Protect(Encoding.UTF8.GetBytes(token), _persistPurpose);
            stage = "write";
            // AtomicFile writes the whole blob in one operation.
            Lanrera.Windows.Utilities.AtomicFile.WriteAllBytes(_persistPath, protectedBytes);
            return true;
        }
        catch (Exception ex)
        {
            _log.Warn("[Session] 세션 토큰 저장 실패 stage={Stage} kind={Kind} hresult={HResult} — 다음 실행 재로그인 필요", stage, ex.GetType().Name, HResultForLog(ex));
            return false;
        }
    }

    private static string HResultForLog(Exception ex)
        => "0x" + ex.HResult.ToString("X8", CultureInfo.InvariantCulture);

    // 값을 싣지 않는 몸통 모양 묘사: 칸 이름과 종류만(최대 8칸, 하위 객체는 칸 이름 최대 8개).
    internal static string BodyKeysForLog(string body)
    {
        // The output holds only key names and kinds, never values.
        // {"detail":{"code":"X","msg":"y"},"ok":true} gives "len=43
        // keys=detail{code,msg},ok:bool".
        if (string.IsNullOrEmpty(body))
            return "len=0";
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            // A non-object root reports only its length and kind, for example "len=2 json=arr" for
            // "[]".
            if (root.ValueKind != JsonValueKind.Object)
                return $"len={body.Length} json={KindTag(root.ValueKind)}";
            var items = new List<string>();
            foreach (var p in root.EnumerateObject())
            {
                // Once eight entries are listed, a ninth key adds "…" and stops the listing.
                if (items.Count >= 8) { items.Add("…"); break; }
                if (p.Value.ValueKind == JsonValueKind.Object)
                {
                    // Only names of nested keys are kept, at most eight, with no marker when more
                    // are cut off. Their values and deeper levels are not shown.
                    var subs = p.Value.EnumerateObject().Select(c => jps(c.Name)).Take(8);
                    items.Add(jps(p.Name) + "{" + string.Join(",", subs) + "}");
                }
                else
                {
                    items.Add(jps(p.Name) + ":" + KindTag(p.Value.ValueKind));
                }
            }
            return $"len={body.Length} keys={string.Join(",", items)}";
        }
        catch
        {
            // Any parse failure reports only the length, so the raw body never reaches the log.
            return $"len={body.Length} non-json";
        }
    }

    /// <summary>
    /// Undefined and any other kind map to "?".
    /// </summary>
    private static string KindTag(JsonValueKind k) => k switch
    {
        JsonValueKind.String => "str",
        JsonValueKind.Number => "num",
        JsonValueKind.True or JsonValueKind.False => "bool",
        JsonValueKind.Null => "null",
        JsonValueKind.Array => "arr",
        JsonValueKind.Object => "obj",
        _ => "?",
    };

    // 칸 이름은 짧은 ASCII 식별자일 때만 그대로, 아니면 "?".
    internal static string jps(string k)
        => k.Length is > 0 and <= 40
           && k.All(ch => char.IsAsciiLetterOrDigit(ch) || ch == '_' || ch == '-' || ch == '.')
            ? k : "?";

    public void Dispose()
    {
        // Stops the timer the same way StopAutoRefresh does, but under the lock and without
        // logging. The token, files and hooks stay.
        lock (_lock)
        {
            _refreshCts?.Cancel();
            _refreshCts = null;
            _autoRefreshEnabled = false;
        }
    }

    /// <summary>
    /// None means signed out, and Restore means loaded from disk. DeepLink covers link logins and
    /// account restores, and Refresh covers tokens rotated during validation.
    /// </summary>
    public enum TokenSource
    {
        None,
        DeepLink,
        Restore,
        Refresh,
    }
}
