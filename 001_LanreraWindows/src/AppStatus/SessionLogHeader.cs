using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Lanrera.Windows.Manager.Networking;
using Lanrera.Windows.ViewModels;

namespace Lanrera.Windows.AppStatus;

/// <summary>
/// 일반 로그 첫 줄 — 세션 머리표. 버그 리포트의 첫 질문 "버전·OS·언어·같은 실행인가" 를
/// 로그만으로 답하고, 앱 버전이 바뀐 기동에는 <b>변경점 줄</b>을 함께 찍는다.
///
/// 값은 전부 식별 수준 — 질의·본문·키는 들어가지 않고, 사용자
/// 식별자는 LogPrivacy.Pseudonym 가명으로 다룬다.
/// </summary>
public static class SessionLogHeader
{
    /// <summary>마지막으로 기동한 버전 기억. 위치는
    /// AppDataFolder.Root 바로 아래.</summary>
    public const string VersionFileName = "last-app-version.txt";

    private static int _written;
    // 세션당 정확히 1줄 — 종료 경로가 여러 번 불려도 중복되지 않는다.
    private static int _ended;
    // 가동 시간의 기준 — Write() 가 머리표를 찍는 시점의 Stopwatch 타임스탬프
    // (없으면 프로세스 기동 시각으로 대신한다).
    private static long _startedTs;
    private static string? _lastAccounts;

    /// <summary>앱 버전 — 엔트리 어셈블리의 InformationalVersion(커밋 해시는 8자리까지만 남긴다).</summary>
    public static string AppVersion => InformationalVersion(Assembly.GetEntryAssembly()
                                        ?? typeof(SessionLogHeader).Assembly);

    /// <summary>맨 처음 로그 줄로 세션 머리표를 쓴다 — 프로세스당 1번. 변경점 줄도 여기서
    /// 판정해 쓴다. 어떤 실패도 앱을 막지 않는다(로그 경로 불능이면 조용히 건너뜀).</summary>
    public static void Write()
    {
        // Only the first call goes on; later calls return without logging anything.
        if (Interlocked.Exchange(ref _written, 1) == 1) return;
        // 머리표가 찍히는 시각 = 가동 시간의 0 기준.
        Interlocked.CompareExchange(ref _startedTs, System.Diagnostics.Stopwatch.GetTimestamp(), 0);
        try { Serilog.Log.Information("[세션] 시작 — {Header}", Describe()); } catch { }
        try
        {
            // 버전 기록 파일은 AppDataFolder.Root 바로 아래에 둔다.
            string stampPath = Path.Combine(AppDataFolder.Root, VersionFileName);
            (string prev, string cur)? change = DetectVersionChange(stampPath, AppVersion);
            // A change line is written only when the stored version differs, including on the
            // first launch, where it reads "처음".
            if (change is { } c) Serilog.Log.Information(
                "[변경] 앱 버전 {Prev} → {Cur}", c.prev, c.cur);
        }
        catch { /* 진단 보조물 */ }
    }

    /// <summary>머리표 본문(항목들을 · 로 이은 한 줄 — 시각·등급은 로거가 이미 붙인다).</summary>
    public static string Describe()
    {
        Assembly? asm = Assembly.GetEntryAssembly();
        // 엔진(이 라이브러리) 버전은 앱 버전과 따로 찍는다.
        Assembly engineAsm = typeof(SessionLogHeader).Assembly;
        TimeZoneInfo tz = TimeZoneInfo.Local;
        // The offset is taken for the current moment, so it follows daylight saving time; for
        // example, -5 hours shows as UTC-05:00.
        TimeSpan offset = tz.GetUtcOffset(DateTime.Now);
        string sign = offset < TimeSpan.Zero ? "-" : "+";
        return string.Join(" · ",
            $"앱 {asm?.GetName().Name ?? "-"} {InformationalVersion(asm)}",
            $"엔진 {InformationalVersion(engineAsm)}",
            $"OS {RuntimeInformation.OSDescription} {RuntimeInformation.OSArchitecture}",
            $".NET {Environment.Version}",
            $"언어 {CultureInfo.CurrentUICulture.Name}/서식 {CultureInfo.CurrentCulture.Name}",
            $"시간대 {tz.Id}(UTC{sign}{offset.Duration():hh\\:mm})",
            "데이터 " + AppDataFolder.FolderName,
            "서버 " + ServerHost(),
            // 설치=머신, 앱 세션=프로세스, 사용자=로그인 주체.
            "설치 " + Safe(static () => AppErrorObservability.TelemetryInstallId),
            "앱 세션 " + Safe(static () => AppErrorObservability.TelemetryAppSessionId),
            "사용자 " + UserTag(),
            $"pid {Environment.ProcessId}");
    }

    /// <summary>
    /// 세션 끝 줄 — 한 세션당 정확히 <b>1줄</b>. 종료 줄이 없으면 크래시·강제종료로 볼 수 있다.
    /// 사유(reason)는 호출부가 넘긴다(예: quit·dispose). 가동 시간을 넘기지 않으면
    /// <see cref="Uptime"/>으로 잰다. 미전송 스팬 수도 함께 찍는다.
    /// </summary>
    public static void WriteEnd(string reason, TimeSpan? uptime = null)
    {
        // Once the first call has set the flag, no later reason or uptime can change the end line.
        if (Interlocked.Exchange(ref _ended, 1) == 1) return;
        try { Serilog.Log.Information("[세션] 끝 — {End}", DescribeEnd(reason, uptime ?? Uptime(), AppErrorSender.PendingSpanCount)); }
        catch { /* 끄는 길 */ }
    }

    /// <summary>종료 줄 본문. 예: <c>가동 47분 3초 · 사유 quit · 미전송 span 0</c>.
    /// 사유는 ASCII 영숫자·'-'·'_' 로 된 앞부분 최대 32자만 남긴다(호출부가 임의 문자열을
    /// 넘겨도 로그에는 걸러진 값만 실린다).</summary>
    internal static string DescribeEnd(string reason, TimeSpan uptime, int pendingSpans)
    {
        // Keeps characters only up to the first one that is not allowed; for example, "quit now"
        // becomes "quit", and a reason that starts with a space-free symbol becomes "-".
        string safeReason = new((reason ?? string.Empty).Trim()
            .TakeWhile(static c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_')
            .Take(32).ToArray());
        return $"가동 {FormatUptime(uptime)} · 사유 {(safeReason.Length == 0 ? "-" : safeReason)} · 미전송 span {Math.Max(0, pendingSpans)}";
    }

    /// <summary>가동 시간 표시 — 60초 미만은 초, 1시간 미만은 분·초, 1일 미만은 시·분,
    /// 그 이상은 일·시(초는 표시하지 않는다).</summary>
    internal static string FormatUptime(TimeSpan t)
    {
        if (t < TimeSpan.Zero) t = TimeSpan.Zero;
        // 59.9 seconds shows as "59초". 3700 seconds shows as "1분 40초" only while under an hour;
        // 3700 seconds itself shows as "1시간 1분".
        if (t.TotalMinutes < 1) return $"{(int)t.TotalSeconds}초";
        if (t.TotalHours < 1) return $"{t.Minutes}분 {t.Seconds}초";
        if (t.TotalDays < 1) return $"{(int)t.TotalHours}시간 {t.Minutes}분";
        return $"{(int)t.TotalDays}일 {t.Hours}시간";
    }

    /// <summary>세션 가동 시간 — Write() 이후 Stopwatch 경과, 없으면 프로세스 기동 시각부터,
    /// 그것도 실패하면 0.</summary>
    private static TimeSpan Uptime()
    {
        long s = Interlocked.Read(ref _startedTs);
        if (s != 0) return System.Diagnostics.Stopwatch.GetElapsedTime(s);
        // This is used when WriteEnd runs before Write. It uses local wall-clock time, so it is
        // affected by clock changes.
        try { return DateTime.Now - System.Diagnostics.Process.GetCurrentProcess().StartTime; }
        catch { return TimeSpan.Zero; }
    }

    /// <summary>
    /// 연결 계정 요약 줄 — 요약이 직전과 <b>달라질 때만</b> 찍는다. 같은 목록이면 건너뛴다.
    /// 주소는 로그에 들어가지 않는다 — 종류별 개수만.
    /// </summary>
    public static void WriteAccounts(IEnumerable<string> providers)
    {
        try
        {
            string line = DescribeAccounts(providers);
            // The comparison and the update happen together under the lock, so two callers with
            // the same summary cannot both log it.
            lock (AccountsGate)
            {
                if (line == _lastAccounts) return;
                _lastAccounts = line;
            }
            Serilog.Log.Information("[세션] 계정 — {Accounts} · 사용자 {User}", line, UserTag());
        }
        catch { /* 끄는 길 */ }
    }

    /// <summary>
    /// 계정 요약 본문 — "Gmail 1 · Outlook 0 · IMAP 2" 꼴로 항상 세 칸 모두(0도 표시).
    /// google/gmail 과 microsoft/outlook 외의 공급자는 모두 IMAP 칸에 센다.
    /// 식별자는 다루지 않고 개수만 남긴다.
    /// </summary>
    public static string DescribeAccounts(IEnumerable<string> providers)
    {
        int gmail = 0, outlook = 0, other = 0;
        foreach (string p in providers)
        {
            // A null provider name is counted in the IMAP column.
            switch ((p ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "google": case "gmail": gmail++; break;
                case "microsoft": case "outlook": outlook++; break;
                default: other++; break;   // 그 밖의 공급자는 전부 IMAP 칸
            }
        }
        return $"Gmail {gmail} · Outlook {outlook} · IMAP {other}";
    }

    // 같은 목록 판정과 갱신을 원자적으로 묶는 잠금.
    private static readonly object AccountsGate = new();

    /// <summary>
    /// 버전 변경 판정 — <paramref name="path"/>에 저장된 직전 버전과 <paramref name="current"/>가
    /// 다를 때만 (prev, cur)를 돌려주고 파일을 현재 버전으로 갱신한다. 파일이 없거나 비어
    /// 있으면 prev 는 "처음". 다운그레이드도 변경으로 본다. 실패하면 null.
    /// </summary>
    public static (string prev, string cur)? DetectVersionChange(string path, string current)
    {
        try
        {
            string? prev = File.Exists(path) ? File.ReadAllText(path).Trim() : null;
            // Version strings are compared exactly, so a downgrade counts as a change too.
            if (prev == current) return null;

            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            Utilities.AtomicFile.WriteAllText(path, current);
            return (string.IsNullOrEmpty(prev) ? "처음" : prev, current);
        }
        catch { return null; }   // 진단 보조물 — 손상된 경로/권한이어도 앱을 막지 않는다
    }

    /// <summary>
    /// InformationalVersion 의 <c>+</c> 뒤 빌드 메타(커밋 해시)는 8자리까지만 남긴다.
    /// 특성이 없으면 AssemblyVersion, 그것도 없으면 "-".
    /// </summary>
    private static string InformationalVersion(Assembly? asm)
    {
        if (asm is null) return "-";
        string? v = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (string.IsNullOrEmpty(v)) return asm.GetName().Version?.ToString() ?? "-";
        int plus = v.IndexOf('+');
        // "1.2.3+abcdef0123" becomes "1.2.3+abcdef01"; a hash of 8 characters or fewer is kept
        // unchanged.
        if (plus < 0 || v.Length - plus - 1 <= 8) return v;
        return v.Substring(0, plus + 1 + 8);
    }

    private static string ServerHost()
        => Safe(static () => Uri.TryCreate(TelemetryRuntime.BaseUrl ?? ApiClient.ResolveBaseUrl(),
                         UriKind.Absolute, out Uri? u) ? u!.Host : "-");

    /// <summary>로그인 사용자 지문 — TelemetryRuntime.UserIdHash 를 LogPrivacy.Pseudonym
    /// 가명으로 줄인다. 로그인하지 않았으면 "-".</summary>
    private static string UserTag()
        => Safe(() => TelemetryRuntime.UserIdHash is { Length: > 0 } uid
            ? LogPrivacy.Pseudonym(uid)
            : "-");

    /// <summary>식별자 호출 예외 흡수 — 예외가 나면 "-" 를 돌려준다(세션 시작을 막지 않는다).</summary>
    private static string Safe(Func<string> f)
    {
        try { return f(); } catch { return "-"; }
    }
}
