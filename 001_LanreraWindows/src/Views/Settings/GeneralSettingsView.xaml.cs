/*
 * Backs the general settings screen. It loads preferences from a JSON file under the app data root
 * into observable properties with localized labels, and writes the whole file back after each user
 * change. Static `*Setting` getters read the same file on their own and cache each value in static
 * nullable fields; `Load` and the change handlers overwrite those fields, so other readers see the
 * latest value without reading the file again. A `_loading` flag stops logging, side effects and
 * saving while values come from disk or from outside state (theme suggestion manager, auto-launch,
 * telemetry consent). A legacy telemetry key in this file is migrated out under a lock before
 * loads and saves, and the diagnostic-mode status is refreshed by a one-minute timer while that
 * mode is on.
 */
using System.Text.Json;
using Lanrera.Windows.EmailControl;
using Lanrera.Windows.ViewModels;
using System.Collections.ObjectModel;
using System.IO;
using Lanrera.Windows.AppStatus;
using Lanrera.Windows.Theme.Customization;
using Lanrera.Windows.Utilities;
using Serilog;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Lanrera.Windows.Views.Settings;

public sealed partial class GeneralSettingsViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    /// <summary>
    /// Resolved once when the type is initialized and may be null; `L` then returns the key itself,
    /// so labels show raw keys instead of failing.
    /// </summary>
    private static readonly LocalizationManager? Loc = AppServices.Get<Lanrera.Windows.Utilities.LocalizationManager>();
    private static string L(string key) => Loc?.L(key) ?? key;

    /// <summary>
    /// True while code fills properties from stored or outside state. Every generated
    /// Changing/Changed hook checks it to skip `LogChange`, `Save` and side effects, so a reload
    /// never writes itself back or loops.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Static, so they are shared by every instance and every static reader. Null means the file
    /// has not been read yet; `Load` and the Changed hooks overwrite them.
    /// </summary>
    private static bool? _autoMarkCache;
    private static bool? _closeBehaviorCache;
    private static bool? _quitOnLastWindowClosedCache;
    private static bool? _quitWarningShownCache;
    private static bool? _workflowSyncCache;
    private static bool? _aiDraftEnabledCache;

    private static string CurrentAppLanguageCode =>
        Loc == null
            ? LocalizationManager.SystemDefaultLanguageCode()
            : LocalizationManager.LanguageCode(Loc.CurrentLanguage);

    /// <summary>
    /// Each label is looked up on every get; the `LanguageDidChange` handler in the constructor
    /// raises PropertyChanged with an empty name, so bindings re-read all of them.
    /// </summary>
    public string ThemeLabelText => L("general.theme");
    public string ThemeLightText => L("general.appearance.light");
    public string ThemeDarkText => L("general.appearance.dark");
    public string ThemeAutoText => L("general.appearance.auto");
    public string AccentColorText => L("general.accentColor");
    public string AccentColorDescText => L("general.accentColorDesc");
    public string ThemeSuggestionText => L("general.themeSuggestion");
    public string ThemeSuggestionDescText => L("general.themeSuggestionDesc");
    public string ThemeAlarmText => L("general.themeAlarm");
    public string ThemeAlarmDescText => L("general.themeAlarmDesc");
    public string LanguageText => L("general.language");
    public string AutoMarkAsReadText => L("general.autoMarkAsReadInPreview");
    public string AutoMarkAsReadDescText => L("general.autoMarkAsReadInPreviewDesc");
    public string TelemetryText => L("general.telemetry");
    public string TelemetryDescText => L("general.telemetryDesc");
    public string AutoLaunchText => L("general.autoLaunch");
    public string AutoLaunchDescText => L("general.autoLaunchDesc");
    public string CloseBehaviorText => L("general.closeBehavior");
    public string CloseBehaviorDescText => L("general.closeBehaviorDesc");
    public string WorkflowSyncText => L("general.workflowSync");
    public string WorkflowSyncDescText => L("general.workflowSyncDesc");

    /// <summary>
    /// The first value is the code that `OnLanguageChanged` hands to
    /// `LocalizationManager.CodeToLanguage`.
    /// </summary>
    public IReadOnlyList<LanguageOption> Languages { get; } =
    [
        new("ko", "🇰🇷 한국어"),
        new("en", "🇺🇸 English"),
        new("ja", "🇯🇵 日本語"),
        new("fr", "🇫🇷 Français"),
        new("es", "🇪🇸 Español"),
    ];
    public ObservableCollection<AccentSwatch> AccentPalette { get; } = [];

    public IRelayCommand<AccentSwatch> SelectAccentCommand { get; }
    /// <summary>
    /// Has no backing field; `OnThemeSuggestionEnabledChanged` raises its notification by hand.
    /// </summary>
    public bool ManualThemeEnabled => !ThemeSuggestionEnabled;

    public GeneralSettingsViewModel()
    {
        // A null swatch is ignored. Setting `SelectedAccentHex` runs its Changed hook, which
        // updates swatch marks, applies the accent and saves.
        SelectAccentCommand = new RelayCommand<AccentSwatch>(s =>
        {
            if (s is not null) SelectedAccentHex = s.Hex;
        });
        // The palette must exist before `Load`: loading `SelectedAccentHex` calls
        // `SyncSwatchSelection` even while `_loading` is set, and an empty palette would leave
        // nothing marked.
        foreach (var hex in LanreraColorStore.Palette) AccentPalette.Add(new AccentSwatch(hex));
        Load();
        TelemetryRuntime.ConsentChanged += OnConsentChangedElsewhere;
        // Runs after `Load`, so the theme suggestion manager's flags replace the ones read from
        // the file.
        SyncSuggestionFromManager();
        SyncAutoLaunchFromRegistry();
        // Needed when no file exists or the stored hex equals the initializer, because then the
        // Changed hook never fired.
        SyncSwatchSelection();
        // While suggestions are on, the manual appearance is not forced at startup.
        if (!ThemeSuggestionEnabled) ApplyAppearance();
        var loc = Loc;
        if (loc != null)
            loc.LanguageDidChange += (_, _) => OnPropertyChanged(string.Empty);
        Lanrera.Windows.ViewModels.DiagnosticMode.Changed += OnDiagnosticModeChanged;
        // Starts the status timer if diagnostic mode was already on before this view model was
        // created.
        if (DiagnosticOn()) RaiseDiagnosticProps();
    }

    private void SyncSuggestionFromManager()
    {
        // Without `_loading`, the Changed hooks would write the same values back into the manager
        // and save the file.
        _loading = true;
        try
        {
            ThemeSuggestionEnabled = ThemeSuggestionManager.Shared.IsEnabled;
            ThemeAlarmEnabled = ThemeSuggestionManager.Shared.IsAlarmEnabled;
        }
        finally { _loading = false; }
    }

    // 다른 창에서 동의 칸을 바꿨을 때 이 화면의 토글도 그 상태에 맞게 내려온다.
    private void OnConsentChangedElsewhere(bool granted)
    {
        // An equal value needs no update. `_loading` keeps `OnTelemetryConsentedChanged` from
        // writing consent back or purging data.
        if (TelemetryConsented == granted) return;
        _loading = true;
        try
        {
            TelemetryConsented = granted;
        }
        finally { _loading = false; }
    }

    private void ApplyAppearance() => LanreraThemeManager.Shared.ApplyMode(AppearanceMode);

    private void SyncSwatchSelection()
    {
        // Case-insensitive, so a stored lowercase hex still marks the matching swatch.
        foreach (var s in AccentPalette)
            s.IsSelected = string.Equals(s.Hex, SelectedAccentHex, StringComparison.OrdinalIgnoreCase);
    }

    private void ApplyAccent() => LanreraThemeManager.Shared.ApplyAccent(SelectedAccentHex);

    /// <summary>
    /// Re-reads the real registration under `_loading`, so the Changed hook does not try to set it
    /// again.
    /// </summary>
    public void RefreshAutoLaunchState() => SyncAutoLaunchFromRegistry();

    private void SyncAutoLaunchFromRegistry()
    {
        _loading = true;
        try { AutoLaunchEnabled = IsAutoLaunchRegistered(); }
        finally { _loading = false; }
    }

    private static bool IsAutoLaunchRegistered() => AutoLaunch.IsEnabled;

    /// <summary>
    /// Used only for log text. A failing read becomes "?(ExceptionType)" so that the warning itself
    /// can still be written.
    /// </summary>
    private static string AutoLaunchStateForLog()
    {
        try
        {
            return IsAutoLaunchRegistered().ToString();
        }
        catch (Exception ex)
        {
            return $"?({ex.GetType().Name})";
        }
    }

    private static bool SetAutoLaunch(bool enabled) => AutoLaunch.TrySet(enabled);

    private static string PrefPath => Path.Combine(AppDataFolder.Root, "general-settings.json");

    /// <summary>
    /// Cache hit returns at once. Otherwise the whole file is read and deserialized; a missing file
    /// or a null result gives false. On an exception the default is logged and still cached, so the
    /// file is not retried until `Load` or a Changed hook overwrites the cache.
    /// </summary>
    public static bool QuitWarningShownSetting
    {
        get
        {
            if (_quitWarningShownCache is { } q) return q;
            var value = false;
            try
            {
                if (File.Exists(PrefPath))
                    value = JsonSerializer.Deserialize<Dto>(File.ReadAllText(PrefPath))?.QuitWarningShown ?? false;
            }
            catch (Exception ex) { LogReadFailure(ex, nameof(QuitWarningShown), value); }
            _quitWarningShownCache = value;
            return value;
        }
    }

    public static bool CloseBehaviorAskEveryTimeSetting
    {
        get
        {
            if (_closeBehaviorCache is { } b) return b;
            // Defaults to true: without a file, the app asks on every close.
            var value = true;
            try
            {
                if (File.Exists(PrefPath))
                    value = JsonSerializer.Deserialize<Dto>(File.ReadAllText(PrefPath))?.CloseBehaviorAskEveryTime ?? true;
            }
            catch (Exception ex) { LogReadFailure(ex, nameof(CloseBehaviorAskEveryTime), value); }
            _closeBehaviorCache = value;
            return value;
        }
    }

    public static bool QuitOnLastWindowClosedSetting
    {
        get
        {
            if (_quitOnLastWindowClosedCache is { } q) return q;
            var value = false;
            try
            {
                // Read errors are caught here; parse errors are absorbed inside
                // `ResolveQuitOnClose`.
                if (File.Exists(PrefPath))
                    value = ResolveQuitOnClose(File.ReadAllText(PrefPath));
            }
            catch (Exception ex) { LogReadFailure(ex, nameof(QuitOnLastWindowClosed), value); }
            _quitOnLastWindowClosedCache = value;
            return value;
        }
    }

    /// <summary>
    /// Pure function of the raw text. Blank text, JSON `null` or invalid JSON all give false.
    /// Example: `{"CloseBehaviorAskEveryTime":false}` has no QuitOnLastWindowClosed key, so it
    /// returns !false = true; with `"QuitOnLastWindowClosed":false` added, it returns false.
    /// </summary>
    internal static bool ResolveQuitOnClose(string rawJson)
    {
        if (string.IsNullOrWhiteSpace(rawJson)) return false;
        try
        {
            var dto = JsonSerializer.Deserialize<Dto>(rawJson);
            if (dto is null) return false;
            // Ordinal substring test on the raw text, not a key lookup. A file without the newer
            // key gets its value from the older close-behavior flag.
            return rawJson.Contains("\"QuitOnLastWindowClosed\"", StringComparison.Ordinal)
                ? dto.QuitOnLastWindowClosed
                : !dto.CloseBehaviorAskEveryTime;
        }
        catch
        {
            return false;
        }
    }

    public static bool AutoMarkAsReadInPreviewSetting
    {
        get
        {
            if (_autoMarkCache is { } c) return c;
            var value = false;
            try
            {
                if (File.Exists(PrefPath))
                    value = JsonSerializer.Deserialize<Dto>(File.ReadAllText(PrefPath))?.AutoMarkAsReadInPreview ?? false;
            }
            catch (Exception ex) { LogReadFailure(ex, nameof(AutoMarkAsReadInPreview), value); }
            _autoMarkCache = value;
            return value;
        }
    }

    /// <summary>
    /// Not cached: reads the file on every call. Null covers a missing file, a blank or absent
    /// value, and a read failure.
    /// </summary>
    public static string? LanguageSetting
    {
        get
        {
            try
            {
                if (File.Exists(PrefPath))
                {
                    var saved = JsonSerializer.Deserialize<Dto>(File.ReadAllText(PrefPath))?.Language;
                    if (!string.IsNullOrWhiteSpace(saved))
                        return saved;
                }
            }
            catch (Exception ex) { LogReadFailure(ex, nameof(Language), "(시스템 로케일)"); }
            return null;
        }
    }

    public static bool WorkflowSyncEnabledSetting
    {
        get
        {
            if (_workflowSyncCache is { } w) return w;
            // Defaults to true, matching the `Dto` initializer.
            var value = true;
            try
            {
                if (File.Exists(PrefPath))
                    value = JsonSerializer.Deserialize<Dto>(File.ReadAllText(PrefPath))?.WorkflowSyncEnabled ?? true;
            }
            catch (Exception ex) { LogReadFailure(ex, nameof(WorkflowSyncEnabled), value); }
            _workflowSyncCache = value;
            return value;
        }
    }

    /// <summary>
    /// No instance property backs this; only this getter fills its cache.
    /// </summary>
    public static bool AiDraftEnabledSetting
    {
        get
        {
            if (_aiDraftEnabledCache is { } v) return v;
            var value = false;
            try
            {
                if (File.Exists(PrefPath))
                    value = JsonSerializer.Deserialize<Dto>(File.ReadAllText(PrefPath))?.AiDraftEnabled ?? false;
            }
            catch (Exception ex) { LogReadFailure(ex, nameof(AiDraftEnabledSetting), value); }
            _aiDraftEnabledCache = value;
            return value;
        }
    }

    /// <summary>
    /// Not cached; each get asks `TelemetryRuntime`.
    /// </summary>
    public static bool TelemetryConsentedSetting => Lanrera.Windows.AppStatus.TelemetryRuntime.ReadOnboardingConsent();

    /// <summary>
    /// The lock serializes migration. The flag is set only once the file is confirmed free of the
    /// key, so later calls return at once.
    /// </summary>
    private static readonly object TelemetryMigrateGate = new();
    private static bool _telemetryLegacyMigrated;
    private const string LegacyTelemetryKey = "TelemetryConsented";

    /// <summary>
    /// Returns false only when the legacy value was false and writing false to the consent store
    /// failed; the key then stays in the file for a later try. `Save` uses this result: false
    /// writes `TelemetryConsented = false` back so the "off" value survives the rewrite, and true
    /// gives null, which the `Dto` omits.
    /// </summary>
    public static bool MigrateLegacyTelemetryConsent()
    {
        lock (TelemetryMigrateGate)
        {
            if (_telemetryLegacyMigrated) return true;
            try
            {
                if (!File.Exists(PrefPath))
                {
                    _telemetryLegacyMigrated = true;
                    return true;
                }
                // Non-object JSON, or no legacy key, means there is nothing to migrate. Invalid
                // JSON throws into the outer catch, which leaves the flag unset so the next call
                // tries again.
                if (JsonNode.Parse(File.ReadAllText(PrefPath)) is not JsonObject obj ||
                    !obj.ContainsKey(LegacyTelemetryKey))
                {
                    _telemetryLegacyMigrated = true;
                    return true;
                }
                // True or false when the value is a JSON bool, null otherwise. Example:
                // `"TelemetryConsented":"yes"` gives null, so no consent is written and the key is
                // only removed; only false is carried over.
                var legacy = (obj[LegacyTelemetryKey] as JsonValue)?.TryGetValue<bool>(out var b) == true ? b : (bool?)null;
                if (legacy == false)
                {
                    try { TelemetryRuntime.WriteConsent(false); }
                    catch (Exception exTel) { Log.Warning("[GeneralSettings] 동의 옛 칸 이관 실패 — 「끔」 을 동의 파일에 못 씀 · 옛 칸을 지킨다(다음에 다시) code={Code}", exTel.GetType().Name); return false; }
                }
                // Other keys stay in the `JsonObject`, so the rewrite keeps every other setting.
                obj.Remove(LegacyTelemetryKey);
                try { AtomicFile.WriteAllText(PrefPath, obj.ToJsonString()); }
                catch (Exception ex)
                {
                    Log.Warning("[GeneralSettings] 동의 옛 칸 빼기 실패 — 다음에 다시 legacy={Legacy} code={Code}", legacy?.ToString() ?? "?", ex.GetType().Name);
                    // Consent may already be written, so true is returned; the flag stays unset
                    // and the removal is retried on the next call.
                    return true;
                }
                // Re-reads the file to check: -1 means it could not be read, 1 means the key is
                // still there, 0 means it is gone. Only 0 marks the migration done.
                var left = -1;
                try
                {
                    left = (JsonNode.Parse(File.ReadAllText(PrefPath)) as JsonObject)?.ContainsKey(LegacyTelemetryKey) == true ? 1 : 0;
                }
                catch (Exception exRead)
                {
                    Log.Debug("[GeneralSettings] 동의 옛 칸 점검 읽기 실패 code={Code}", exRead.GetType().Name);
                }
                if (left == 0)
                    Log.Information("[GeneralSettings] 동의 옛 칸 이관 — legacy={Legacy} → 동의 한 값(telemetry-consent.json) · 옛 칸 0",
                        legacy?.ToString() ?? "?");
                else
                    Log.Warning("[GeneralSettings] 동의 옛 칸 이관 점검 — 옛 칸 남음={Left}(-1 = 다시 못 읽음) · 다음에 다시", left);
                _telemetryLegacyMigrated = left == 0;
                return true;
            }
            catch (Exception ex)
            {
                // Read or parse failures leave the file unchanged. Returning true makes `Save`
                // omit the consent field.
                Log.Warning("[GeneralSettings] 동의 옛 칸 이관 건너뜀 — 설정 파일을 못 읽음(그대로 둔다) code={Code} {Path}",
                    ex.GetType().Name, PrefPathForLog);
                return true;
            }
        }
    }

    private GuardedJsonFile<Dto>? _prefFile;
    /// <summary>
    /// Created lazily. The path is passed as a delegate, so `PrefPath`, which can throw, is not
    /// evaluated here.
    /// </summary>
    private GuardedJsonFile<Dto> PrefFile =>
        _prefFile ??= new GuardedJsonFile<Dto>(() => PrefPath, "[GeneralSettings]", null, " — 기본값으로 시작(설정은 파일에 그대로)");

    /// <summary>
    /// Migration runs first so the legacy key is gone before the file is read. With a file, fields
    /// come from the `Dto`; with none, appearance follows the system dark state and language
    /// follows the app's current language, and other fields keep their initializers. `Save` also
    /// calls this again through its reload callback.
    /// </summary>
    private void Load()
    {
        MigrateLegacyTelemetryConsent();
        _loading = true;
        try
        {
            if (File.Exists(PrefPath))
            {
                // A null result skips the assignments, leaving in-memory defaults.
                var dto = PrefFile.Load();
                if (dto is not null)
                {
                    AppearanceMode = dto.AppearanceMode ?? "dark";
                    ThemeSuggestionEnabled = dto.ThemeSuggestionEnabled;
                    ThemeAlarmEnabled = dto.ThemeAlarmEnabled;
                    Language = dto.Language ?? CurrentAppLanguageCode;
                    AutoMarkAsReadInPreview = dto.AutoMarkAsReadInPreview;
                    CloseBehaviorAskEveryTime = dto.CloseBehaviorAskEveryTime;
                    // Goes through the static getter instead of the `Dto`, so older files get the
                    // derived value; a cache filled earlier wins over the file.
                    QuitOnLastWindowClosed = QuitOnLastWindowClosedSetting;
                    QuitWarningShown = dto.QuitWarningShown;
                    WorkflowSyncEnabled = dto.WorkflowSyncEnabled;
                    SelectedAccentHex = dto.AccentHex ?? "#0A84FF";
                }
            }
            else
            {
                AppearanceMode = ThemeTokens.IsSystemDark() ? "dark" : "light";
                Language = CurrentAppLanguageCode;
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[GeneralSettings] 일반 설정 불러오기 실패 — {Path} (기본값/부분값으로 시작)", PrefPathForLog);
        }
        finally
        {
            // In `finally` so consent is set even when reading the file throws, and still under
            // `_loading`, so there is no write-back or purge.
            TelemetryConsented = Lanrera.Windows.AppStatus.TelemetryRuntime.ReadOnboardingConsent();
            _loading = false;
        }
        // Brings the static caches in line with what was just loaded, so static readers match the
        // screen.
        _autoMarkCache = AutoMarkAsReadInPreview;
        _closeBehaviorCache = CloseBehaviorAskEveryTime;
        _quitOnLastWindowClosedCache = QuitOnLastWindowClosed;
        _quitWarningShownCache = QuitWarningShown;
        _workflowSyncCache = WorkflowSyncEnabled;
        // The accent is applied only when it differs from the built-in default hex.
        if (!string.Equals(SelectedAccentHex, "#0A84FF", StringComparison.OrdinalIgnoreCase))
            ApplyAccent();
    }

    /// <summary>
    /// Rewrites the whole file from current properties. A true result from `PrefFile.Save` is
    /// logged at Debug; any exception is logged as an error, and in-memory values stay as they are.
    /// </summary>
    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PrefPath)!);
            // The `Dto` is built inside a lambda, so `MigrateLegacyTelemetryConsent` runs whenever
            // `PrefFile` invokes it. The second callback logs and re-runs `Load`, replacing
            // in-memory values with the file's.
            if (PrefFile.Save(() => new Dto
            {
                AppearanceMode = AppearanceMode,
                ThemeSuggestionEnabled = ThemeSuggestionEnabled,
                ThemeAlarmEnabled = ThemeAlarmEnabled,
                Language = Language,
                TelemetryConsented = MigrateLegacyTelemetryConsent() ? (bool?)null : false,
                AutoMarkAsReadInPreview = AutoMarkAsReadInPreview,
                CloseBehaviorAskEveryTime = CloseBehaviorAskEveryTime,
                QuitOnLastWindowClosed = QuitOnLastWindowClosed,
                QuitWarningShown = QuitWarningShown,
                WorkflowSyncEnabled = WorkflowSyncEnabled,
                AccentHex = SelectedAccentHex
            }, _ => { Log.Warning("[GeneralSettings] 못 읽던 설정 파일이 다시 읽혔다 — 디스크 값을 따른다(보류 중 바꾼 값은 남지 않는다) chg={Change}", _lastChange); Load(); }))
                Log.Debug("[GeneralSettings] 일반 설정 저장됨 — chg={Change} {Path}", _lastChange, PrefPathForLog);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[GeneralSettings] 일반 설정 저장 실패 — chg={Change} {Path} (방금 바꾼 설정이 다음 실행에 남지 않는다)", _lastChange, PrefPathForLog);
        }
    }

    /// <summary>
    /// Static and shared. `_lastChange` holds a label such as "Language#3" that ties a change log
    /// line to the save or consent lines after it; the counter uses `Interlocked` for its
    /// increment.
    /// </summary>
    private static int _changeSeq;
    private static string _lastChange = "-";

    /// <summary>
    /// Swallows every exception, so logging can never break a property setter.
    /// </summary>
    private static void LogChange(string key, object? oldValue, object? newValue)
    {
        try
        {
            _lastChange = $"{key}#{Interlocked.Increment(ref _changeSeq)}";
            Log.Information("[GeneralSettings] 설정 변경 — chg={Change} {Key}: {Old} → {New} (file={Path})",
                _lastChange, key, oldValue, newValue, PrefPathForLog);
        }
        catch { }
    }

    private static void LogReadFailure(Exception ex, string key, object? fallback)
    {
        try { Log.Warning(ex, "[GeneralSettings] 설정 읽기 실패 — {Key} (기본값 {Fallback} 사용) {Path}", key, fallback, PrefPathForLog); }
        catch { }
    }

    // PrefPath 는 실행쪽 데이터 루트를 받지 않으면 예외가 나므로 로깅 계산에서 안전하게 감싼다.
    private static string PrefPathForLog
    {
        get
        {
            // Reads `PrefPath` only to test whether it throws; the returned texts are fixed
            // placeholders, not the real path.
            try { _ = PrefPath; return "<데이터 루트>/general-settings.json"; }
            catch { return "general-settings.json (데이터 루트 없음)"; }
        }
    }

    public string DiagnosticModeText => L("general.diagnosticMode");
    public string DiagnosticModeDescText => L("general.diagnosticModeDesc");

    /// <summary>
    /// No backing field; the getter reads the live mode. An equal value does nothing. `UntilUtc` is
    /// read in its own try, so a failed read still lets the change be logged with "-".
    /// `RaiseDiagnosticProps` runs even after a failed switch, so the toggle snaps back to the real
    /// state.
    /// </summary>
    public bool DiagnosticModeEnabled
    {
        get => DiagnosticOn();
        set
        {
            if (value == DiagnosticOn()) return;
            try
            {
                if (value) DiagnosticMode.Enable();
                else DiagnosticMode.Disable();
                DateTime? until = null;
                try { until = DiagnosticMode.UntilUtc; } catch { }
                _lastChange = $"{nameof(DiagnosticModeEnabled)}#{Interlocked.Increment(ref _changeSeq)}";
                Log.Information("[GeneralSettings] 진단 모드 {State} — chg={Change} 끝={Until} (사용자 동작 · 켜진 동안 내용 조각·Debug 기록)",
                    value ? "켬" : "끔", _lastChange, until?.ToString("o", System.Globalization.CultureInfo.InvariantCulture) ?? "-");
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[GeneralSettings] 진단 모드 전환 실패 — 요청={Requested}", value);
            }
            RaiseDiagnosticProps();
        }
    }

    // 상태 줄 — 켬일 때만 보임(보이는 건 켜진 상태뿐).
    public bool DiagnosticModeStatusVisible => DiagnosticOn();
    /// <summary>
    /// Example: an end time 1 h 30 min ahead gives hours 1 and minutes 30. A past end time is
    /// clamped to zero, giving 0 and 0. A null `UntilUtc` or any exception gives an empty string.
    /// </summary>
    public string DiagnosticModeStatusText
    {
        get
        {
            try
            {
                DateTime until;
                var atSet = DiagnosticMode.UntilUtc;
                if (atSet is { } set) until = set;
                else return string.Empty;
                var left = until - DateTime.UtcNow;
                if (left < TimeSpan.Zero) left = TimeSpan.Zero;
                // "g" is the short date and time pattern in the UI culture, shown in local time.
                var stamp = until.ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentUICulture);
                return LF("general.diagnosticModeRemaining", stamp, (int)left.TotalHours, left.Minutes);
            }
            catch
            {
                return string.Empty;
            }
        }
    }

    /// <summary>
    /// The flag argument is not used; the properties are recomputed from `DiagnosticOn()`, and the
    /// refresh is sent to the UI thread through `UiThread.RunOrPost`.
    /// </summary>
    private void OnDiagnosticModeChanged(bool on)
    {
        try { UiThread.RunOrPost(RaiseDiagnosticProps); } catch { }
    }

    /// <summary>
    /// Exists only while diagnostic mode is on.
    /// </summary>
    private IUiTimer? _diagnosticTimer;

    private void RaiseDiagnosticProps()
    {
        OnPropertyChanged(nameof(DiagnosticModeEnabled));
        OnPropertyChanged(nameof(DiagnosticModeStatusVisible));
        OnPropertyChanged(nameof(DiagnosticModeStatusText));
        if (DiagnosticOn())
        {
            // `??=` keeps repeated calls from stacking timers. The callback checks the mode again,
            // because the timer can tick after the mode has ended but before the timer is
            // disposed.
            _diagnosticTimer ??= UiTimer.Every(TimeSpan.FromMinutes(1), () =>
            {
                if (DiagnosticOn()) OnPropertyChanged(nameof(DiagnosticModeStatusText));
            });
        }
        else
        {
            _diagnosticTimer?.Dispose();
            _diagnosticTimer = null;
        }
    }

    /// <summary>
    /// Any exception reads as off.
    /// </summary>
    private static bool DiagnosticOn()
    {
        try { return DiagnosticMode.IsOn; } catch { return false; }
    }

    /// <summary>
    /// Like `L` but formats with arguments; without `Loc`, it returns the bare key and drops the
    /// arguments.
    /// </summary>
    private static string LF(string key, params object[] args) => Loc?.L(key, args) ?? key;

    public string ProblemReportText => L("problemReport.entry");
    public string ProblemReportDescText => L("problemReport.entryDesc");
    public string ProblemReportButtonText => L("problemReport.entryButton");

    /// <summary>
    /// The toolkit generates a public property for each field, and its setter runs `OnXChanging`
    /// before assignment and `OnXChanged` after, only when the value differs. The initializers are
    /// the defaults when no file exists.
    /// </summary>
    [ObservableProperty] private string _appearanceMode = "dark";
    [ObservableProperty] private bool _themeSuggestionEnabled;
    [ObservableProperty] private bool _themeAlarmEnabled;
    [ObservableProperty] private string _language = "ko";
    [ObservableProperty] private bool _telemetryConsented = true;
    [ObservableProperty] private bool _autoMarkAsReadInPreview;
    [ObservableProperty] private bool _autoLaunchEnabled;
    [ObservableProperty] private bool _closeBehaviorAskEveryTime = true;
    [ObservableProperty] private bool _quitOnLastWindowClosed;
    [ObservableProperty] private bool _quitWarningShown;
    [ObservableProperty] private bool _workflowSyncEnabled = true;
    [ObservableProperty] private string _selectedAccentHex = "#0A84FF";

    partial void OnAppearanceModeChanging(string value)
    {
        // Runs before assignment, so the getter still returns the old value for the "old → new"
        // log line.
        if (!_loading) LogChange(nameof(AppearanceMode), AppearanceMode, value);
    }

    partial void OnAppearanceModeChanged(string value)
    {
        // The appearance is applied first, then saved.
        if (_loading) return;
        ApplyAppearance();
        Save();
    }

    partial void OnThemeSuggestionEnabledChanging(bool value)
    {
        if (!_loading) LogChange(nameof(ThemeSuggestionEnabled), ThemeSuggestionEnabled, value);
    }

    partial void OnThemeSuggestionEnabledChanged(bool value)
    {
        // Raised before the `_loading` check, so the manual controls stay in step even during
        // loads.
        OnPropertyChanged(nameof(ManualThemeEnabled));
        if (_loading) return;
        ThemeSuggestionManager.Shared.IsEnabled = value;
        // Turning suggestions off reapplies the manually chosen appearance.
        if (!value) ApplyAppearance();
        Save();
    }

    partial void OnThemeAlarmEnabledChanging(bool value)
    {
        if (!_loading) LogChange(nameof(ThemeAlarmEnabled), ThemeAlarmEnabled, value);
    }

    partial void OnThemeAlarmEnabledChanged(bool value)
    {
        if (_loading) return;
        ThemeSuggestionManager.Shared.IsAlarmEnabled = value;
        Save();
    }

    partial void OnLanguageChanging(string value)
    {
        if (!_loading) LogChange(nameof(Language), Language, value);
    }

    partial void OnLanguageChanged(string value)
    {
        if (_loading) return;
        var loc = Loc;
        // A blank code leaves the UI language unchanged but is still saved.
        if (loc is not null && !string.IsNullOrWhiteSpace(value))
            loc.CurrentLanguage = LocalizationManager.CodeToLanguage(value);
        Save();
    }

    partial void OnTelemetryConsentedChanging(bool value)
    {
        if (!_loading) LogChange("TelemetryConsented", TelemetryConsented, value);
    }

    /// <summary>
    /// Consent is written to `TelemetryRuntime`, not to this file. If the write fails, the toggle
    /// is reset under `_loading` to the value read back, and `value` takes that value, so the purge
    /// follows the real state. Example: turning it off fails and the read gives true, so the toggle
    /// goes back on and nothing is purged.
    /// </summary>
    partial void OnTelemetryConsentedChanged(bool value)
    {
        if (_loading) return;
        try
        {
            Lanrera.Windows.AppStatus.TelemetryRuntime.WriteConsent(value);
            Log.Debug("[GeneralSettings] 사용 데이터 동의 저장됨 — chg={Change} granted={Granted}", _lastChange, value);
        }
        catch (Exception ex)
        {
            var actual = Lanrera.Windows.AppStatus.TelemetryRuntime.ReadOnboardingConsent();
            Log.Warning("[GeneralSettings] 사용 데이터 동의 저장 실패 — chg={Change} granted={Granted} code={Code} · 토글을 실제 값 {Actual} 로 되돌린다", _lastChange, value, ex.GetType().Name, actual);
            _loading = true;
            try { TelemetryConsented = actual; }
            finally { _loading = false; }
            value = actual;
        }
        if (!value)
        {
            AppErrorSender.PurgeSpans();
            AppErrorSender.PurgeDeviceLogs();
        }
    }

    partial void OnAutoMarkAsReadInPreviewChanging(bool value)
    {
        if (!_loading) LogChange(nameof(AutoMarkAsReadInPreview), AutoMarkAsReadInPreview, value);
    }

    partial void OnAutoMarkAsReadInPreviewChanged(bool value)
    {
        // The cache is updated before the `_loading` check, so static readers see the new value at
        // once.
        _autoMarkCache = value;
        if (!_loading) Save();
    }

    partial void OnAutoLaunchEnabledChanging(bool value)
    {
        if (!_loading) LogChange(nameof(AutoLaunchEnabled), AutoLaunchEnabled, value);
    }

    partial void OnAutoLaunchEnabledChanged(bool value)
    {
        // Nothing is saved to the JSON file; the real state lives with `AutoLaunch`.
        if (_loading) return;
        var ok = SetAutoLaunch(value);
        // 쓰기 실패/실제 상태와 다르면 토글을 실제 상태로 되돌려 거짓 상태가 남지 않게 한다(깊은 방어).
        if (!ok || IsAutoLaunchRegistered() != value)
        {
            // `AutoLaunchStateForLog` guards the extra read so the warning can still be written if
            // the read throws.
            Log.Warning("[GeneralSettings] 자동 시작 설정 실패 — chg={Change} 요청={Requested} 실제={Actual} TrySet={Ok} (토글을 실제 상태로 되돌림)", _lastChange, value, AutoLaunchStateForLog(), ok);
            _loading = true;
            try { AutoLaunchEnabled = IsAutoLaunchRegistered(); }
            finally { _loading = false; }
        }
    }

    partial void OnCloseBehaviorAskEveryTimeChanging(bool value)
    {
        if (!_loading) LogChange(nameof(CloseBehaviorAskEveryTime), CloseBehaviorAskEveryTime, value);
    }

    partial void OnCloseBehaviorAskEveryTimeChanged(bool value)
    {
        _closeBehaviorCache = value;
        if (!_loading) Save();
    }

    partial void OnQuitOnLastWindowClosedChanging(bool value)
    {
        if (!_loading) LogChange(nameof(QuitOnLastWindowClosed), QuitOnLastWindowClosed, value);
    }

    partial void OnQuitOnLastWindowClosedChanged(bool value)
    {
        _quitOnLastWindowClosedCache = value;
        if (!_loading) Save();
    }

    /// <summary>
    /// There is no Changing hook for this property, so `LogChange` is not called for it.
    /// </summary>
    partial void OnQuitWarningShownChanged(bool value)
    {
        _quitWarningShownCache = value;
        if (!_loading) Save();
    }

    partial void OnWorkflowSyncEnabledChanging(bool value)
    {
        if (!_loading) LogChange(nameof(WorkflowSyncEnabled), WorkflowSyncEnabled, value);
    }

    partial void OnWorkflowSyncEnabledChanged(bool value)
    {
        _workflowSyncCache = value;
        if (!_loading) Save();
        // Turned back on: what was held while it was off goes to the server now.
        if (value && !_loading) _ = AppServices.Get<WorkflowEngine.Store.WorkflowSyncService>()?.RetryPendingAsync();
    }

    partial void OnSelectedAccentHexChanging(string value)
    {
        if (!_loading) LogChange(nameof(SelectedAccentHex), SelectedAccentHex, value);
    }

    partial void OnSelectedAccentHexChanged(string value)
    {
        // Swatch marks follow the value even during loads.
        SyncSwatchSelection();
        if (_loading) return;
        ApplyAccent();
        Save();
    }

    /// <summary>
    /// JSON shape of the settings file; no naming policy is passed to the serializer calls here, so
    /// keys match these property names.
    /// </summary>
    private sealed class Dto
    {
        public string? AppearanceMode { get; set; }
        public bool ThemeSuggestionEnabled { get; set; }
        public bool ThemeAlarmEnabled { get; set; }
        public string? Language { get; set; }
        /// <summary>
        /// Null is left out when writing, so the field appears only when `Save` must keep a legacy
        /// "off" value.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public bool? TelemetryConsented { get; set; }
        public bool AutoMarkAsReadInPreview { get; set; }
        public bool QuitOnLastWindowClosed { get; set; }
        public bool QuitWarningShown { get; set; }
        public bool AiDraftEnabled { get; set; }
        public string? AccentHex { get; set; }
        /// <summary>
        /// True when the key is absent from the file, so older files keep these defaults.
        /// </summary>
        public bool CloseBehaviorAskEveryTime { get; set; } = true;
        public bool WorkflowSyncEnabled { get; set; } = true;
    }
}
