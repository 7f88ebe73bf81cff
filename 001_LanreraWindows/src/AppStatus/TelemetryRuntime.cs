using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Lanrera.Windows.AppStatus.ErrorKit;
using Lanrera.Windows.Manager.Networking;
using Lanrera.Windows.Utilities;
using Lanrera.Windows.ViewModels;
using Serilog;

namespace Lanrera.Windows.AppStatus;

/// <summary>
/// 텔레메트리 송신부가 앱의 라이브 상태에 접근하기 위한 프로바이더 레지스트리.
/// 호스트가 각 프로바이더를 주입하고, 주입되지 않은 값은 기본값으로 읽힌다.
/// </summary>
public static class TelemetryRuntime {
    public static Func<string>? CurrentScreenNameProvider { get; set; }
    public static Func<bool>? IsOnlineProvider { get; set; }
    public static Func<bool>? IsSessionValidProvider { get; set; }
    public static Func<bool>? HasAttemptedSignInProvider { get; set; }
    public static Func<bool>? EverHadSessionProvider { get; set; }
    public static Func<Guid?>? CurrentLoginAttemptIdProvider { get; set; }
    public static Func<int>? OnboardingCurrentPageProvider { get; set; }
    public static Func<bool>? HasReachedAIPersonaProvider { get; set; }

    /// <summary>로그인 진행 중 여부.</summary>
    public static Func<bool>? IsLoginPhaseProvider { get; set; }
    public static Func<string>? AccountIdHashProvider { get; set; }
    public static Func<string>? UserIdHashProvider { get; set; }

    /// 사용자 등급 (기본 "free").
    public static Func<string>? AccountTierProvider { get; set; }

    /// 로그인된 계정 수.
    public static Func<int>? AccountCountProvider { get; set; }

    /// 연결된 로그인 제공자 문자열.
    public static Func<string>? AccountProvidersProvider { get; set; }
    public static Func<string, string>? ComputeAccountIdHash { get; set; }
    public static Func<string>? SessionTokenProvider { get; set; }
    public static Func<bool>? HasValidCachedTokenProvider { get; set; }
    public static Func<bool>? TelemetryConsentGrantedProvider { get; set; }
    public static Func<string>? BaseUrlProvider { get; set; }
    public static Func<string>? DeviceModelProvider { get; set; }
    public static Func<string>? TelemetryEnvironmentProvider { get; set; }
    public static Func<string>? AppSupportRootProvider { get; set; }
    public static Action<string, List<Dictionary<string, object>>>? RequestOneTimeSend { get; set; }

    /// <summary>Insight recorder injected by the host — caller passes
    /// (eventType, subType, durationMs).</summary>
    public static Action<string, string, int>? InsightRecord { get; set; }

    /// <summary>Forward an insight event to the host recorder (silent no-op
    /// when no recorder is injected).</summary>
    public static void RecordInsight(string eventType, string subType, int durationMs = 0) =>
        InsightRecord?.Invoke(eventType, subType, durationMs);

    /// <summary>에러를 표준 UI로 노출시키는 프레젠터 — 호스트가 주입.</summary>
    public static Action<ErrorUIPresentation>? PresentError { get; set; }

    /// <summary>열린 모달을 닫는 동작 — 호스트가 주입. nullable.</summary>
    public static Action? DismissModal { get; set; }

    /// 마지막으로 발생한 에러 코드. nullable.
    public static ErrorCode? LastErrorCode { get; set; }

    /// <summary>최근 방문 화면 스냅샷 — 호스트가 주입한다.</summary>
    public static Func<IReadOnlyList<ScreenVisit>>? ScreenHistoryProvider { get; set; }

    public static IReadOnlyList<ScreenVisit> ScreenHistory {
        get {
            try {
                // Both a null provider and a null result become an empty list, and a throwing
                // provider is caught, so callers can enumerate this without guarding.
                return ScreenHistoryProvider?.Invoke() ?? Array.Empty<ScreenVisit>();
            } catch {
                return Array.Empty<ScreenVisit>();
            }
        }
    }

    /// <summary>
    /// Every getter below falls back to a fixed default when its provider is unset, so readers
    /// never need a null check on the delegate itself. A provider that throws still propagates,
    /// except where a getter catches it.
    /// </summary>
    public static string CurrentScreenName => CurrentScreenNameProvider?.Invoke() ?? "-";
    /// <summary>
    /// Online and session validity default to true, so an uninjected host is treated as connected
    /// rather than reporting a spurious offline state.
    /// </summary>
    public static bool IsOnline => IsOnlineProvider?.Invoke() ?? true;
    public static bool IsSessionValid => IsSessionValidProvider?.Invoke() ?? true;
    public static bool HasAttemptedSignIn => HasAttemptedSignInProvider?.Invoke() ?? false;
    public static bool EverHadSession => EverHadSessionProvider?.Invoke() ?? false;
    public static Guid? CurrentLoginAttemptId => CurrentLoginAttemptIdProvider?.Invoke();
    public static int OnboardingCurrentPage => OnboardingCurrentPageProvider?.Invoke() ?? 0;
    public static bool HasReachedAIPersona => HasReachedAIPersonaProvider?.Invoke() ?? false;
    public static bool IsLoginPhase => IsLoginPhaseProvider?.Invoke() ?? false;
    public static string? AccountIdHash => AccountIdHashProvider?.Invoke();
    public static string? UserIdHash => UserIdHashProvider?.Invoke();
    public static string AccountTier => AccountTierProvider?.Invoke() ?? "free";
    public static int AccountCount => AccountCountProvider?.Invoke() ?? 0;
    public static string AccountProviders => AccountProvidersProvider?.Invoke() ?? "";
    public static string? ComputeAccountHash(string email) =>
        ComputeAccountIdHash?.Invoke(email);
    public static string? SessionTokenSync => SessionTokenProvider?.Invoke();
    public static bool HasValidCachedToken => HasValidCachedTokenProvider?.Invoke() ?? false;
    /// <summary>
    /// Consent defaults to false: with no provider injected, TelemetryConsentAlert will still
    /// prompt.
    /// </summary>
    public static bool TelemetryConsentGranted => TelemetryConsentGrantedProvider?.Invoke() ?? false;

    /// <summary>
    /// 온보딩 단계의 텔레메트리 동의 값을 UI 상태와 독립적으로 파일에서 읽는다.
    /// 동의 파일은 최초 실행에서 없을 수 있으므로 그때는 기본 수집 허용.
    /// </summary>
    public static bool ReadOnboardingConsent() {
        try {
            var path = ConsentFilePath;
            // A missing file counts as consent, but an unreadable one counts as refusal; the catch
            // below returns false.
            if (!File.Exists(path)) {
                // 최초 실행 — 아직 동의 파일이 없으면 기본 수집 허용.
                return true;
            }
            string raw = File.ReadAllText(path).Trim();
            // The file holds Unix seconds. Any positive number is consent, and "0", text or a
            // negative value is refusal. For example "1700000000" gives true and "0" gives false.
            return double.TryParse(raw, out double unix) && unix > 0;
        } catch {
            return false;
        }
    }

    public static string ConsentFilePath =>
        Path.Combine(AppDataFolder.Root, "telemetry-consent.json");

    /// <summary>
    /// 텔레메트리 동의 값 변경 알림. <see cref="WriteConsent"/>에서 파일 쓰기를 마친 뒤 발생한다.
    /// </summary>
    public static event Action<bool>? ConsentChanged;

    /// <summary>
    /// 텔레메트리 동의 값(동의 시각의 유닉스 초, 거부 시 0)을 <see cref="ConsentFilePath"/>
    /// 에 기록한 뒤 <see cref="ConsentChanged"/> 를 알린다.</summary>
    public static void WriteConsent(bool granted) {
        // Refusal is stored as 0 so that ReadOnboardingConsent's "> 0" test reads it back as
        // false.
        long unix = granted ? DateTimeOffset.UtcNow.ToUnixTimeSeconds() : 0;
        // The write happens before the event, and a write failure throws out of here with no event
        // raised. Listeners therefore only ever see values that were saved.
        AtomicFile.WriteAllText(ConsentFilePath, unix.ToString(CultureInfo.InvariantCulture));
        try {
            // A throwing listener is logged, not rethrown, because the value is already on disk.
            ConsentChanged?.Invoke(granted);
        } catch (Exception ex) {
            Log.Warning(
                "[Telemetry] 동의 바뀜 알림 처리 실패 — 값은 저장됐다 code={Code}", ex.GetType().Name);
        }
    }

    public static string? BaseUrl => BaseUrlProvider?.Invoke();

    /// <summary>진단 <c>device_model</c> — 원본 PC 이름이 들어갈 수 있으므로
    /// <see cref="SanitizeDeviceModel"/> 를 거친 값만 내보낸다.</summary>
    public static string? DeviceModel {
        get {
            try {
                // Any throw from the provider or the sanitizer yields null, which means the field
                // is not sent at all.
                return SanitizeDeviceModel(DeviceModelProvider?.Invoke());
            } catch {
                return null;
            }
        }
    }

    /// <summary>
    /// One leading alphanumeric plus up to 47 allowed characters makes 1 to 48 in total. A leading
    /// space or punctuation is rejected.
    /// </summary>
    private static readonly Regex DeviceModelRx =
        new("^[A-Za-z0-9][A-Za-z0-9 ,._()\\-]{0,47}$", RegexOptions.CultureInvariant);

    /// <summary>진단 <c>device_model</c> 정화.<br />
    /// 통과: 공란 아님 + 허용 문자(영숫자/공백/<c>,._()-</c>) + 1~48자 + 사용자명(최소 4자)·머신명 정확 일치/부분 포함 아님.<br />
    /// 실패 시 null(필드 비배출).</summary>
    internal static string? SanitizeDeviceModel(string? raw) {
        try {
            var value = raw?.Trim();
            if (string.IsNullOrEmpty(value) || !DeviceModelRx.IsMatch(value)) {
                return null;
            }
            // "의 " is compared ordinally and "'s " ignoring case, so "Kim's Laptop" is dropped as
            // well as "KIM'S LAPTOP".
            if (value.Contains("의 ", StringComparison.Ordinal) ||
                    value.Contains("'s ", StringComparison.OrdinalIgnoreCase)) {
                // `<사용자명>의 <모델>`/`<이름>'s <모델>` 형태의 기본 컴퓨터 이름은
                // 사용자명을 담고 있으므로 모델명으로 보지 않는다.
                return null;
            }
            string? machine = null;
            string? user = null;
            try { machine = Environment.MachineName; }
            catch { /* 읽지 못하면 비교를 건너뛴다 */ }
            try { user = Environment.UserName; }
            catch { /* 읽지 못하면 비교를 건너뛴다 */ }
            // The machine name must match exactly, not as a substring, so a model name that merely
            // contains a short machine name survives.
            if (!string.IsNullOrEmpty(machine) && string.Equals(value, machine, StringComparison.OrdinalIgnoreCase)) {
                return null;
            }
            // Substring match at 4 or more characters: with user "alex", "Alex-PC 15" is dropped.
            // A 3-letter name like "asu" would otherwise erase "ASUS".
            if (user != null && user.Length >= 4 && value.Contains(user, StringComparison.OrdinalIgnoreCase)) {
                // 짧은 사용자명은 흔한 모델명을 지우지 않도록 일부러 비교하지 않는다.
                return null;
            }
            return value;
        } catch {
            return null;
        }
    }

    public static string TelemetryEnvironment =>
        TelemetryEnvironmentProvider?.Invoke() ?? ServerEndpoints.EnvironmentName;

    public static string AppSupportRoot => AppSupportRootProvider?.Invoke() ?? AppDataFolder.Root;

}
