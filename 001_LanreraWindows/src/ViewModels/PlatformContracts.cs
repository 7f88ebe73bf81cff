using System.Reactive.Concurrency;

namespace Lanrera.Windows.ViewModels;

// The platform seams the core calls through its static entry points (AppWindow, UiThread,
// UiTimer, AutoLaunch, NetworkProbe, ...). The desktop shell implements them and hands them in
// with Use(...) at start-up.

/// <summary>The app window as the core sees it.</summary>
public interface IAppShell
{
    bool HasWindow { get; }
    void BringToFront();
    /// <summary>Opens a file of the unpacked app bundle; null when it is not there.</summary>
    Stream? OpenAsset(string relativePath);
}

/// <summary>Launch at login.</summary>
public interface IAutoLaunch
{
    bool IsEnabled { get; }
    bool TrySet(bool enabled);
}

/// <summary>Commits the edit of the focused input field.</summary>
public interface IUiFocus
{
    void FlushPendingEdits();
}

/// <summary>How far the network reaches, as the OS reports it.</summary>
public enum NetworkReach
{
    Unknown,
    Unreachable,
    LocalAccess,
    ReachableNoProbe,
    Internet,
}

public interface INetworkProbe
{
    event Action? Changed;
    NetworkReach Query();
}

public interface IRegionSettings
{
    DayOfWeek FirstDayOfWeek { get; }
}

public interface IScreenSettings
{
    int WheelScrollLines { get; }
    bool ReduceMotion { get; }
}

public interface IThemeTokens
{
    bool TryColor(string key, out uint argb);
    void SetAccent(uint? argb);
    void ApplyAppearance(bool dark);
    bool IsSystemDark();
}

public enum SystemPowerChange
{
    Suspend,
    Resumed,
}

public enum SystemSessionChange
{
    Lock,
    Unlock,
    Logoff,
    Logon,
}

public interface ISystemSignals
{
    event Action<SystemPowerChange>? PowerChanged;
    event Action<SystemSessionChange>? SessionChanged;
    event Action? AppearanceChanged;
}

/// <summary>The UI thread's dispatcher.</summary>
public interface IUiDispatcher
{
    bool HasUi { get; }
    bool IsOnUiThread { get; }
    void Invoke(Action action);
    T Invoke<T>(Func<T> func);
    void Post(Action action);
    void PostIdle(Action action);
    Task PostBackgroundAsync(Action action);
    Task PostAsync(Action action);
    bool InvokeWithTimeout(Action action, int timeoutMs, out Exception failure);
    IScheduler Scheduler { get; }
    bool RequestShutdown(Action onShutdownFailed);
}

/// <summary>The device's credential store.</summary>
public interface ISecretVault
{
    VaultEntry? Retrieve(string resource, string userName);
    IReadOnlyList<VaultEntry> FindAllByResource(string resource);
    IReadOnlyList<VaultEntry> RetrieveAll();
    void Add(string resource, string userName, string password);
    void Remove(string resource, string userName);
}

/// <summary>A timer whose tick runs on the UI thread.</summary>
public interface IUiTimer : IDisposable
{
    TimeSpan Interval { get; set; }
    void Start();
    void Stop();
}

public interface IUiTimerFactory
{
    IUiTimer Create(TimeSpan interval, Action tick);
}

/// <summary>The faces the PDF renderer embeds.</summary>
public enum PdfFontFace
{
    Text,
    TextBold,
    Kanji,
    KanjiBold,
}

/// <summary>Font bytes for the PDF renderer; null when the face is not available.</summary>
public interface IPdfFontSource
{
    byte[]? GetFont(PdfFontFace face);
}
