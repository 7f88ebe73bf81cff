/*
 * Keeps a small JSON record of whether the user should be logged in, and checks it at startup
 * against whether a cached token exists. RecordLogin and RecordLogout write the record on
 * background tasks. ValidateOnStartup reads it synchronously. All three go through _ioLock, so
 * reads and writes never overlap. If the record says logged in but no cached token exists, a
 * warning is escalated and the record is rewritten as an unexpected logout.
 */
using System;
using System.IO;
using System.Threading.Tasks;

using Lanrera.Windows.AppStatus.Sensors;
using Lanrera.Windows.Utilities;

using Serilog;

namespace Lanrera.Windows.AppStatus;

public sealed class AuthLifecycleTracker
{
    public static readonly AuthLifecycleTracker Shared = new();

    private readonly object _ioLock = new();

    private AuthLifecycleTracker() { }

    private static string StateFileUrl =>
        Path.Combine(TelemetryRuntime.AppSupportRoot, "auth_lifecycle.json");

    /// <summary>
    /// When skipIfReconciliationScheduled is true, it returns before reading the file, so no check
    /// or rewrite happens on that launch.
    /// </summary>
    public void ValidateOnStartup(bool skipIfReconciliationScheduled = false)
    {
        if (skipIfReconciliationScheduled) {
            Log.Verbose("🔎 [AuthLifecycle] validateOnStartup 유보 — 백그라운드 세션 정합 예약 상태");
            return;
        }

        lock (_ioLock) {
            var state = ReadStateUnsafe();
            // Null covers a missing file and also an unreadable or unparsable one, because
            // ReadStateUnsafe swallows every error; in each case the check is skipped.
            if (state is null) {
                return; // 첫 실행 또는 본 트래커 도입 이전 erase 케이스
            }

            // 캐시 검사. expectedState="logged_in" & 캐시 토큰 없음 → 키체인 손실 가능성.
            bool hasCachedToken = TelemetryRuntime.HasValidCachedToken;
            if (state.ExpectedState == "logged_in" && !hasCachedToken) {
                SensorHub.Escalate(
                    ErrorCode.X_UnexpectedLogout, "Launch",
                    "AuthLifecycleTracker", "ValidateOnStartup", ErrorLevel.Warning,
                    extraTags: new() {
                        ["expected_state"] = state.ExpectedState,
                        ["actual_state"] = "logged_out",
                        ["last_login_at"] = state.LastLoginAt?.ToString("o") ?? "-",
                        ["reason"] = "예상은 로그인 상태인데 실제로 토큰 없음 — 키체인 손실 가능성"
                    });

                // Rewriting the record as logged_out stops the next startup from reporting the
                // same loss again; LastLoginAt is left unchanged.
                state.ExpectedState = "logged_out";
                state.LastLogoutAt = DateTime.UtcNow;
                state.LastLogoutSource = "unexpected";
                WriteStateUnsafe(state);
            }
        }
    }

    public void RecordLogin()
    {
        _ = Task.Run(() => {
            lock (_ioLock) {
                try { _ = Directory.CreateDirectory(Path.GetDirectoryName(StateFileUrl)!); } catch { }
                // A login replaces the whole record, so earlier logout time and source are
                // dropped.
                WriteStateUnsafe(new State {
                    Version = 1,
                    ExpectedState = "logged_in",
                    LastLoginAt = DateTime.UtcNow
                });
            }
        });
    }

    public void RecordLogout(AuthSessionSensor.LogoutSource source)
    {
        _ = Task.Run(() => {
            lock (_ioLock) {
                // If no readable record exists, a fresh version-1 record is started so the logout
                // is still recorded.
                var state = ReadStateUnsafe() ?? new State { Version = 1, ExpectedState = "logged_out" };
                state.ExpectedState = "logged_out";
                state.LastLogoutAt = DateTime.UtcNow;
                state.LastLogoutSource = source.Wire();
                WriteStateUnsafe(state);
            }
        });
    }

    /// <summary>
    /// Every caller holds _ioLock; this method takes no lock itself.
    /// </summary>
    private static State? ReadStateUnsafe()
    {
        try {
            if (!File.Exists(StateFileUrl)) return null;
            string raw = File.ReadAllText(StateFileUrl);
            return System.Text.Json.JsonSerializer.Deserialize<State>(raw);
        } catch {
            return null;
        }
    }

    /// <summary>
    /// A failed write is only logged; nothing retries it until the next RecordLogin, RecordLogout
    /// or startup rewrite.
    /// </summary>
    private static void WriteStateUnsafe(State state)
    {
        try {
            // 원자적 쓰기. 갱신본 저장 실패 시 옛 파일이 온전히 남아 다음 기록이 다시 쓴다 — 원본 삭제 금지
            AtomicFile.WriteAllText(StateFileUrl, System.Text.Json.JsonSerializer.Serialize(state));
        } catch (Exception e) {
            Log.Debug("[AuthLifecycle] 상태 파일 저장 실패 — 다음 기록이 다시 쓴다 code={Code}", e.GetType().Name);
        }
    }

    private sealed class State
    {
        /// <summary>
        /// The JSON names are fixed by attribute, so renaming a property does not change the file
        /// format.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("version")]
        public int Version { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("expectedState")]
        public string ExpectedState { get; set; } = "logged_out";

        [System.Text.Json.Serialization.JsonPropertyName("lastLoginAt")]
        public DateTime? LastLoginAt { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("lastLogoutAt")]
        public DateTime? LastLogoutAt { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("lastLogoutSource")]
        public string? LastLogoutSource { get; set; }
    }
}
