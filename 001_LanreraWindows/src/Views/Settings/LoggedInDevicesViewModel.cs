/*
 * Loads the account's active device sessions from a client obtained through a factory, projects
 * each session into a display row, and offers commands to force-logout one row or every other
 * device. Every load and revoke asks the factory for a client first and does nothing useful
 * without one. Each revoke sets Busy, which greys out both revoke commands, clears old messages,
 * maps the outcome to a notice or an error, and then reloads the list. `_sessions` caches the last
 * successful response so that a language switch can relabel the rows without another request.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lanrera.Windows.Manager.Auth;
using Lanrera.Windows.Utilities;
using Lanrera.Windows.ViewModels;
using Serilog;

namespace Lanrera.Windows.Views.Settings;

/// <summary>
/// 이 계정으로 지금 로그인돼 있는 기기 — <c>web/src/pages/settings/LoggedInDevicesPage.tsx</c>
/// (`devices.*`) 패리티. 활성 세션을 내보내며, 한 행씩 강제 로그아웃할 수
/// 있다. 지금 쓰는 기기의 행은 강제 로그아웃할 수 없다 —
/// 그건 로그아웃이다.
/// </summary>
public sealed partial class LoggedInDevicesViewModel : ObservableObject
{
    /// <summary>
    /// Called at the start of every operation, so each call may see a different client or none. A
    /// null result empties the list on load and makes both revokes return silently.
    /// </summary>
    private readonly Func<DeviceSessionsClient?> _client;
    /// <summary>
    /// Generation counter for overlapping loads. If load A takes generation 1 and load B takes
    /// generation 2 before A's response arrives, A sees 1 ≠ 2 and drops its result.
    /// </summary>
    private int _loadGen;

    public ObservableCollection<LoggedInDeviceRow> Devices { get; } = new();

    /// <summary>
    /// Stays false until the first load finishes, so IsEmpty cannot report an empty list before
    /// anything has been fetched.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsEmpty))] private bool _loaded;
    /// <summary>
    /// Busy re-evaluates both revoke commands, so neither can start while a request is in flight.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(RevokeOthersCommand))]
    [NotifyCanExecuteChangedFor(nameof(RevokeCommand))]
    private bool _busy;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasError))] private string? _errorText;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasNotice))] private string? _noticeText;

    private static LocalizationManager? Loc => AppServices.Get<LocalizationManager>();

    private static string L(string key) => Loc?.L(key) ?? key;

    private static string L(string key, params object[] args) => Loc?.L(key, args) ?? key;

    /// <summary>
    /// 마지막 조회 응답 — 언어 전환 때 재조회 없이 목록을 다시 그린다.
    /// </summary>
    private IReadOnlyList<DeviceSession> _sessions = Array.Empty<DeviceSession>();

    public bool HasError => ErrorText is not null;
    public bool HasNotice => NoticeText is not null;
    /// <summary>
    /// Derived from Devices and raises no change notification of its own. ApplyRows raises it
    /// explicitly.
    /// </summary>
    public bool HasOthers => Devices.Any(d => !d.IsCurrent);

    /// <summary>조회한 목록이 비었는지 — 본인 외 기기가 없으면 이 그대로다.</summary>
    public bool IsEmpty => Loaded && !HasOthers;

    public string TitleText => L("devices.title");

    public string DescText => L("devices.desc");

    public string ThisDeviceText => L("devices.thisDevice");

    public string RevokeText => L("devices.revoke");

    /// <summary>비우기 버튼 라벨 — `devices.logoutOthers`.</summary>
    public string LogoutOthersText => L("devices.logoutOthers");

    /// <summary>빈 상태 문구 — `devices.empty`.</summary>
    public string EmptyText => L("devices.empty");

    public IAsyncRelayCommand LoadCommand { get; }
    public IAsyncRelayCommand<LoggedInDeviceRow> RevokeCommand { get; }
    public IAsyncRelayCommand RevokeOthersCommand { get; }
    public IRelayCommand DismissCommand { get; }

    public LoggedInDevicesViewModel(Func<DeviceSessionsClient?> client)
    {
        _client = client;
        LoadCommand = new AsyncRelayCommand(LoadAsync);
        RevokeCommand = new AsyncRelayCommand<LoggedInDeviceRow>(
            RevokeAsync, row => row is { IsCurrent: false } && !Busy);
        RevokeOthersCommand = new AsyncRelayCommand(RevokeOthersAsync, () => HasOthers && !Busy);
        DismissCommand = new RelayCommand(() =>
        {
            ErrorText = null;
            NoticeText = null;
        });

        // 재구성 없이 다시 그린다 — 마지막 조회(`_sessions`)를 표적삼아 라벨을 갈아 끼운다.
        if (Loc is { } loc) loc.LanguageDidChange += (_, _) => NotifyLanguageChanged();
    }

    public async Task LoadAsync()
    {
        var gen = ++_loadGen;
        var client = _client();
        if (client is null)
        {
            Log.Warning("[기기목록] 클라이언트 없음 — 목록을 비운다");
            _sessions = Array.Empty<DeviceSession>();
            ApplyRows(Array.Empty<LoggedInDeviceRow>(), loaded: true);
            return;
        }

        var list = await client.ListAsync();
        // A newer load has started in the meantime, so this response is stale and is discarded.
        if (gen != _loadGen) return;
        if (!list.Ok)
        {
            // The success path below never clears ErrorText, so an error set by a revoke survives
            // the reload that follows it.
            ErrorText = L("devices.loadFailed");
            _sessions = Array.Empty<DeviceSession>();
            ApplyRows(Array.Empty<LoggedInDeviceRow>(), loaded: true);
            return;
        }

        _sessions = list.Devices;
        ApplyRows(_sessions.Select(Project).ToList(), loaded: true);
    }

    /// <summary>
    /// 기기 한 대를 강제 로그아웃한다. 이미 내려간 행이면 알림만 띄운다 — 그 행은 옛
    /// 스냅샷에서 본 것이고, 결과는 목표에 도달한 것이다.
    /// </summary>
    private async Task RevokeAsync(LoggedInDeviceRow? row)
    {
        // Repeats the command's can-execute guard for calls that bypass the command.
        if (row is null || row.IsCurrent) return;
        var client = _client();
        if (client is null) return;
        Busy = true;
        ErrorText = null;
        NoticeText = null;
        try
        {
            var result = await client.RevokeAsync(row.Id);
            switch (result.Outcome)
            {
                case DeviceRevokeOutcome.Done:
                    break;
                case DeviceRevokeOutcome.NotFound:
                    NoticeText = L("devices.alreadyGone");
                    break;
                default:
                    ErrorText = RevokeFailureText(result.Outcome);
                    break;
            }
        }
        finally { Busy = false; }

        // Reloads after every outcome, including NotFound, so a row that is already gone drops out
        // of the list.
        await LoadAsync();
    }

    /// <summary>
    /// 지금 쓰는 기기를 빼고 모두 로그아웃한다.
    /// 되돌릴 수 없으니 먼저 묻는다.
    /// </summary>
    private async Task RevokeOthersAsync()
    {
        var client = _client();
        if (client is null) return;
        // If the user declines, nothing is changed and no request is sent.
        if (!IrreversibleConfirm.Ask("settings.devices.logoutOthers",
                L("devices.logoutOthersConfirmTitle"), L("devices.logoutOthersConfirmMessage"),
                L("devices.logoutOthers"))) return;

        Busy = true;
        ErrorText = null;
        NoticeText = null;
        try
        {
            var result = await client.RevokeOthersAsync();
            if (result.Outcome == DeviceRevokeOutcome.Done)
                NoticeText = L("devices.logoutOthersDone", result.Revoked);
            else
                ErrorText = RevokeFailureText(result.Outcome);
        }
        finally { Busy = false; }

        await LoadAsync();
    }

    /// <summary>
    /// Only CurrentDevice and Offline get their own text. Every other outcome falls back to the
    /// generic failure message.
    /// </summary>
    private static string RevokeFailureText(DeviceRevokeOutcome outcome) => outcome switch
    {
        DeviceRevokeOutcome.CurrentDevice => L("devices.revokeCurrent"),
        DeviceRevokeOutcome.Offline => L("devices.revokeOffline"),
        _ => L("devices.revokeFailed"),
    };

    private void ApplyRows(IReadOnlyList<LoggedInDeviceRow> rows, bool loaded)
    {
        // Replaces the whole collection rather than diffing, so watchers see a clear followed by
        // one add per row.
        Devices.Clear();
        foreach (var row in rows) Devices.Add(row);
        Loaded = loaded;
        OnPropertyChanged(nameof(HasOthers));
        OnPropertyChanged(nameof(IsEmpty));
        // 다른 기기 행이 목록을 드나들며 비우기 버튼의 사용 가능 여부가 바뀐다 —
        // 명시적으로 다시 물어본다.
        RevokeOthersCommand.NotifyCanExecuteChanged();
    }

    private void NotifyLanguageChanged()
    {
        OnPropertyChanged(nameof(TitleText));
        OnPropertyChanged(nameof(DescText));
        OnPropertyChanged(nameof(ThisDeviceText));
        OnPropertyChanged(nameof(RevokeText));
        OnPropertyChanged(nameof(LogoutOthersText));
        OnPropertyChanged(nameof(EmptyText));
        // An empty cache has no rows to relabel. Loaded is passed through unchanged, so
        // relabelling never flips the loaded state.
        if (_sessions.Count > 0) ApplyRows(_sessions.Select(Project).ToList(), Loaded);
    }

    /// <summary>세션 한 줄 → 목록 행 (`LoggedInDevicesPage.tsx` 패리티).</summary>
    internal static LoggedInDeviceRow Project(DeviceSession d)
    {
        // The OS value must match one of these lowercase strings exactly. Any other value,
        // including null, shows the unknown label.
        var title = d.Os switch
        {
            "macos" => L("devices.os.macos"),
            "windows" => L("devices.os.windows"),
            "linux" => L("devices.os.linux"),
            _ => L("devices.os.unknown"),
        };

        // A known time is converted to local time and formatted with the invariant culture as
        // year-month-day hour:minute, giving the same digits in every UI language. A missing time
        // gets its own label.
        var detail = d.LastUsed is { } at
            ? L("devices.lastUsed", at.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture))
            : L("devices.lastUsedUnknown");

        // Id and IsCurrent are copied straight from the session. The row keeps Id so a revoke can
        // target it and IsCurrent to block revoking this device.
        return new LoggedInDeviceRow(d.Id, title, detail, d.IsCurrent);
    }
}

/// <summary>목록 한 줄 (`LoggedInDevicesPage.tsx` 패리티).</summary>
public sealed record LoggedInDeviceRow(string Id, string Title, string Detail, bool IsCurrent);
