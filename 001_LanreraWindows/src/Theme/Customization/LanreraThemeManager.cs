using Lanrera.Windows.Core;
using Lanrera.Windows.EmailControl;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Utilities;
using Serilog;

namespace Lanrera.Windows.Theme.Customization;

/// <summary>
/// 모드+악센트 모델: 표시 외형(system/light/dark)은 사용자가 고르거나 OS 다크/라이트를 따르고,
/// 악센트는 사용자 색이 있으면 그것을, 없으면 시스템 강조색을 쓴다. 설정은 theme.json 에 남는다.
/// </summary>
public sealed class LanreraThemeManager
{
    /// <summary>공유 인스턴스 — DI 없이 처음 접근할 때 만든다.</summary>
    public static LanreraThemeManager Shared => _shared ??= new LanreraThemeManager();
    /// <summary>
    /// As with the colour store, the last constructed instance replaces the shared one. The
    /// constructor does not load theme.json; Initialize does.
    /// </summary>
    private static LanreraThemeManager? _shared;

    /// <summary>환경설정 악센트 토글 — OFF 면 시스템 강조색을 따른다. 저장된 악센트 색은 값 지움 없이 보존된다 —
    /// 선호 변경이 사용자의 지정을 파괴하지 않도록.</summary>
    public bool UserAccentEnabled { get; set; } = true;

    public LanreraThemeManager(AppPaths? paths = null)
    {
        _root = paths?.RootDir ?? AppDataFolder.Root;
        _path = Path.Combine(_root, "theme.json");
        _shared = this;
    }

    /// <summary>모드·악센트가 바뀌었다 — 구독자가 외형·머티리얼을 다시 적용한다.</summary>
    public event EventHandler? ThemeChanged;

    public LanreraThemeMode Mode { get; private set; } = LanreraThemeMode.System;

    /// <summary>사용자 악센트 — <c>null</c> = 시스템 강조색을 따른다.</summary>
    public uint? AccentColor { get; private set; }

    /// <summary>지금 적용된 모드의 다크 여부.</summary>
    public bool EffectiveIsDark => Mode switch
    {
        LanreraThemeMode.Light => false,
        LanreraThemeMode.Dark => true,
        _ => ThemeTokens.IsSystemDark(),
    };

    /// <summary>모드 선택지(System, Light, Dark 순).</summary>
    public static (LanreraThemeMode Mode, string Title)[] AvailableThemes =>
    [
        (LanreraThemeMode.System, "System"),
        (LanreraThemeMode.Light, "Light"),
        (LanreraThemeMode.Dark, "Dark"),
    ];

    /// <summary>부팅 시 한 번 — theme.json 을 읽어(있으면) 적용하고, 없으면 기본 = System 으로 놓는다.</summary>
    public void Initialize()
    {
        // Guards against subscribing to AppearanceChanged twice and reloading over user changes
        // made after startup.
        if (_initialized) return;
        _initialized = true;
        Load();
        // Applies even when no file exists, so the System default and system accent are pushed to
        // the tokens at boot.
        ApplyResolved();
        SystemSignals.AppearanceChanged += OnUserPreferenceChanged;
        Log.Debug("[Theme] 초기화 — mode={Mode} dark={Dark} accent={Accent} userAccent={UserAccent} file={Path}",
            Mode, DarkForLog(Mode), AccentHexText, UserAccentEnabled, PathForLog);
    }

    /// <summary>사용자가 고른 모드 — System/Light/Dark 직접 지정.</summary>
    public void ApplyMode(LanreraThemeMode mode)
    {
        Log.Information("[Theme] 모드 적용 — {Old} → {New} (dark={Dark})", Mode, mode, DarkForLog(mode));
        // The mode is applied and ThemeChanged fires even when the mode is unchanged; each call
        // also writes theme.json.
        Mode = mode;
        ApplyResolved();
        Persist();
    }

    /// <summary>문자열(<c>system/light/dark</c>)로 모드를 고른다 — 모르는 값은 System.</summary>
    public void ApplyMode(string mode) => ApplyMode(mode?.ToLowerInvariant() switch
    {
        "light" => LanreraThemeMode.Light,
        "dark" => LanreraThemeMode.Dark,
        _ => LanreraThemeMode.System,
    });

    private void ApplyResolved()
    {
        ThemeTokens.ApplyAppearance(EffectiveIsDark);
        ApplyAccentResource();
        ThemeChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>사용자 악센트 지정 — <c>null</c> = 시스템 강조색으로 되돌린다.</summary>
    public void SetAccent(uint? color)
    {
        Log.Information("[Theme] 액센트 적용 — {Old} → {New} (userAccent={UserAccent})", AccentHexText,
            color is { } c ? LanreraColorStore.HexFromColor(c) : "(기본)", UserAccentEnabled);
        // AccentColor keeps the user's colour even while UserAccentEnabled is off, so turning the
        // toggle back on restores it.
        AccentColor = color;
        ApplyAccentResource();
        ThemeChanged?.Invoke(this, EventArgs.Empty);
        Persist();
    }

    /// <summary><c>#RRGGBB</c> hex 문자열로 악센트를 지정한다. 파싱 실패는 무시해 현재 색을 유지한다.</summary>
    public void ApplyAccent(string hex)
    {
        // On a parse failure it returns before SetAccent, so neither the event nor a disk write
        // happens.
        if (LanreraColorStore.ColorFromHex(hex) is not { } color) { Log.Warning("[Theme] 액센트 hex 파싱 실패 — {Hex} (무시, 현재 {Current} 유지)", hex, AccentHexText); return; }
        SetAccent(color);
    }

    // 로그용 표기(파일 경로·액센트 hex·다크 여부)
    private string PathForLog { get { try { return Path.GetFileName(Path.GetDirectoryName(_path)) + "/" + Path.GetFileName(_path); } catch { return "theme.json"; } } }
    private string AccentHexText => AccentColor is { } c ? LanreraColorStore.HexFromColor(c) : "(기본)";
    private static string DarkForLog(LanreraThemeMode m)
    {
        // Wrapped in try because IsSystemDark may throw, and logging must not break mode changes.
        try { return (m == LanreraThemeMode.Light ? false : m == LanreraThemeMode.Dark ? true : ThemeTokens.IsSystemDark()).ToString(); }
        catch (Exception err) { return $"?({err.GetType().Name})"; }
    }
    /// <summary>시스템 강조색으로 되돌린다.</summary>
    public void ResetAccent() => SetAccent(null);

    /// <summary>악센트 리소스 = 사용자 색(토글이 켜져 있고 지정이 있으면), 아니면 시스템 강조색.</summary>
    private void ApplyAccentResource()
        => ThemeTokens.SetAccent(UserAccentEnabled ? AccentColor : null);

    /// <summary>OS 외형이 바뀌었다 — 모드 System 일 때만 다시 적용한다.</summary>
    private void OnUserPreferenceChanged()
    {
        if (Mode != LanreraThemeMode.System) return;
        Log.Debug("[Theme] 시스템 외형 변경 — System 모드 재적용 (dark={Dark})", DarkForLog(LanreraThemeMode.System));
        // The OS signal may arrive off the UI thread. Reapplying is posted because ThemeTokens and
        // ThemeChanged subscribers touch UI resources.
        UiThread.Post(() => ApplyResolved());
    }

    // ── theme.json 영속화 ──

    private sealed class Snapshot
    {
        // 형식 — 모드 철자
        public string Mode { get; set; } = "system";
        public string? AccentHex { get; set; }
    }

    private bool _initialized;
    private readonly string _root;
    private readonly string _path;
    private GuardedJsonFile<Snapshot>? _file;

    private GuardedJsonFile<Snapshot> File_ => _file ??= new GuardedJsonFile<Snapshot>(() => _path, "[Theme]", null, null);
    private void Load()
    {
        try
        {
            var s = File_.Load();
            if (s is null) return;
            // Unknown or missing mode text falls back to System, matching ApplyMode(string).
            Mode = s.Mode?.ToLowerInvariant() switch { "light" => LanreraThemeMode.Light, "dark" => LanreraThemeMode.Dark, _ => LanreraThemeMode.System };
            AccentColor = LanreraColorStore.ColorFromHex(s.AccentHex);
        }
        catch (Exception ex) { Log.Warning(ex, "[Theme] theme.json 불러오기 실패 — {Path} (기본값 mode={Mode} 로 시작)", PathForLog, Mode); }
    }

    /// <summary>모드·악센트를 theme.json 에 저장한다 — 실패는 기록만 하고 넘어간다.</summary>
    private void Persist()
    {
        try
        {
            Directory.CreateDirectory(_root);
            // A snapshot is built once outside the save delegate. A null accent is written as
            // null, which means the system accent on reload.
            var snap = new Snapshot { Mode = Mode switch { LanreraThemeMode.Light => "light", LanreraThemeMode.Dark => "dark", _ => "system" }, AccentHex = AccentColor is { } c ? LanreraColorStore.HexFromColor(c) : null };
            // The null merge callback means a recovered disk copy is not merged back; the
            // in-memory mode and accent win.
            if (!File_.Save(() => snap, null)) return;
            Log.Debug("[Theme] theme.json 저장 — mode={Mode} accent={Accent} {Path}", snap.Mode, snap.AccentHex ?? "(기본)", PathForLog);
        }
        catch (Exception ex) { Log.Error(ex, "[Theme] theme.json 저장 실패 — {Path} mode={Mode} (다음 실행에 테마가 되돌아간다)", PathForLog, Mode); }
    }
}
