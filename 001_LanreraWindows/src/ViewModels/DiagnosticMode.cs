namespace Lanrera.Windows.ViewModels;

using System.IO;
using System.Text.Json;
using Lanrera.Windows.Utilities;

/// <summary>
/// 진단 모드 — 정해진 기간 동안 켜 두는 전역 진단 스위치.
/// 만료 시각(UntilUtc)을 로컬 파일에 UTC 로 저장하므로 앱을 다시 시작해도 유지된다.
/// </summary>
public static partial class DiagnosticMode
{
    /// <summary>기본 유지 기간. 보존 정책의 device.logs_detail 값(기본 24시간)을 따른다.</summary>
    public static readonly TimeSpan DefaultDuration = RetentionPolicy.Keep("device.logs_detail", TimeSpan.FromHours(24));

    public const string FileName = "diagnostic-mode.json";

    static readonly object Gate = new();
    // 테스트 전용 오버라이드. AsyncLocal 이라 실행 흐름 단위로만 적용되어 병렬 테스트끼리 간섭하지 않는다.
    // 반환값을 Dispose 하면 이전 값으로 되돌린다.
    internal static IDisposable OverrideForTests(bool on) {
        // The previous value, possibly null for no override, is restored on Dispose, so nested
        // overrides unwind in order.
        var prev = TestOverride.Value;
        TestOverride.Value = on;
        return new Restore(prev);
    }

    private sealed class Restore : IDisposable {
        private readonly bool? _previous;

        public Restore(bool? previous) => _previous = previous;

        public void Dispose() => TestOverride.Value = _previous;
    }

    /// <summary>실행 흐름별 테스트 오버라이드 값.</summary>
    static readonly AsyncLocal<bool?> TestOverride = new();
    static DateTime? _untilUtc;
    static bool _loaded;

    /// <summary>모드가 바뀌면 발생한다.</summary>
    public static event Action<bool>? Changed;

    /// <summary>
    /// Reading IsOn first lets expiry be applied before the stored value is returned.
    /// </summary>
    public static DateTime? UntilUtc {
        get {
            // 만료 여부 갱신
            var _ = IsOn;
            lock (Gate) return _untilUtc;
        }
    }

    /// <summary>
    /// 진단 모드가 켜져 있는가. 만료 시각이 지났으면 여기서 끄고(파일 정리) Changed(false) 를 낸다.
    /// 테스트 오버라이드가 있으면 그 값을 돌려준다.
    /// </summary>
    public static bool IsOn {
        get {
            if (TestOverride.Value is { } forced) return forced;
            bool expired;
            lock (Gate) {
                EnsureLoaded();
                if (_untilUtc is not { } until) return false;
                expired = until <= DateTime.UtcNow;
                if (!expired) return true;
                _untilUtc = null;
                Persist();
            }
            Raise(false);
            return false;
        }
    }

    /// <summary>진단 모드를 끈다.</summary>
    public static void Disable() {
        bool wasOn;
        lock (Gate) {
            EnsureLoaded();
            wasOn = _untilUtc is not null;
            _untilUtc = null;
            Persist();
        }
        if (wasOn) Raise(false);
    }

    /// <summary>진단 모드를 켠다. 기간이 없거나 0 이하이면 DefaultDuration 을 쓴다.</summary>
    public static void Enable(TimeSpan? duration = null) {
        // A zero or negative duration counts as absent; for example, TimeSpan.Zero gives
        // DefaultDuration.
        var dur = duration is { } d && d > TimeSpan.Zero ? d : DefaultDuration;
        lock (Gate) {
            // The file is loaded before overwriting so _loaded is set and a later load cannot
            // replace the new value.
            EnsureLoaded();
            _untilUtc = DateTime.UtcNow.Add(dur);
            Persist();
        }
        // Changed is raised outside the lock so subscribers cannot block or deadlock on Gate.
        Raise(true);
    }

    private static string? FilePath() {
        try { return Path.Combine(AppDataFolder.Root, FileName); }
        catch { return null; }
    }

    private static void EnsureLoaded() {
        // The flag is set before reading, so a failed or missing file is never retried during this
        // run.
        if (_loaded) return;
        _loaded = true;
        try {
            var path = FilePath();
            if (path == null || !File.Exists(path)) return;
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            if (doc.RootElement.TryGetProperty("untilUtc", out var el)
                && el.TryGetDateTime(out var until))
                _untilUtc = DateTime.SpecifyKind(until, DateTimeKind.Utc);
        } catch { /* 손상된 파일 → 꺼진 상태로 */ _untilUtc = null; }
    }

    private static (bool Ok, string? Code) Persist() {
        try {
            var path = FilePath();
            // Without a resolvable app data folder, nothing is stored and the call still reports
            // success.
            if (path == null) return (true, null);
            if (_untilUtc is { } until) {
                // 라운드트립(ISO 8601) 형식으로 저장.
                var json = JsonSerializer.Serialize(new { untilUtc = until.ToString("o") });
                AtomicFile.WriteAllText(path, json);
                return (true, null);
            }
            // Turning off deletes the file; if deletion fails, an epoch timestamp is written
            // instead so the next load sees an already expired time.
            if (File.Exists(path))
                try { File.Delete(path); return (true, null); }
                catch {
                    var json = JsonSerializer.Serialize(new { untilUtc = DateTime.UnixEpoch.ToString("o") });
                    try { AtomicFile.WriteAllText(path, json); }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { File.WriteAllText(path, json); }
                    return (true, null);
                }
            return (true, null);
        } catch (Exception ex) {
            return (false, ex.GetType().Name);
        }
    }

    private static void Raise(bool on) {
        try { Changed?.Invoke(on); } catch { /* 구독자 오류는 무시한다 */ }
    }
}
