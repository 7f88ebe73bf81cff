using System.Diagnostics.CodeAnalysis;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Runtime.InteropServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lanrera.Windows.Core;
using Lanrera.Windows.Manager;
using Lanrera.Windows.Manager.Auth;
using Lanrera.Windows.Utilities;

namespace Lanrera.Windows.Views.Settings;

/// <summary>
/// 직접 만들어 추가하는 커스텀 연동 마법사 뷰모델.
/// 한 화면에 정보를 쌓아 올리지 않고, 한 화면에 한 번의 판단만 요구한다.
///
///   입구(Chooser) ─┬─ 내 도메인 사용 ─┬─ 도메인 입력 ──▶ 등록 중 ──▶ DNS 안내 ──▶ (검증) ──▶ 메일함 생성 · 연동 ──▶ 성공
///                  │                  └─ 서버 정보 ──▶ 연결 중 ──▶ 성공
///                  ├─ Gmail ──▶ 앱 비밀번호 ──▶ 연결 중 ──▶ 성공
///                  └─ 다른 메일 ──▶ 서비스 선택 ──▶ 비밀번호 ──▶ 연결 중 ──▶ 성공
/// </summary>
public sealed partial class CustomEmailWizardViewModel : ObservableObject
{
    readonly UserManager _users;
    readonly HostingApiClient _hosting;
    readonly EventBus _bus;
    readonly Lanrera.Windows.Logger.AppLogger _log;
    // IMAP·SMTP 로그인을 실제로 해 보는 검증기다 — 주소·비밀번호·서버 형식만 보고
    // 연결됨이라고 판단하지 않게 한다. 생성자에서 선택 인수이며, 없으면 검증 없이 저장한다.
    readonly MailCredentialVerifier? _verifier;
    // DNS 안내 화면의 "검증하고 계속"이 진행 중인지.
    [ObservableProperty] private bool _dnsVerifying;
    // 직전 검증이 실패했는지 — 안내 바로 위 재시도 배너가 이 프로퍼티에 붙는다.
    [ObservableProperty] private bool _dnsVerifyFailed;
    // 직전 재판정에서 소유권은 확인되고 DKIM만 남았는지 — 안내 문장이 갈린다.
    [ObservableProperty] private bool _dnsOwnershipConfirmed;
    int _copySeq;

    // ── 완료·취소 시 호출할 콜백(호스트 창이 지정) ──────────
    public Action? OnFinished { get; set; }
    public Action? OnCancel { get; set; }
    /// <summary>사업장 관리자가 연 마법사면 org 클레임으로 도메인을 귀속시킨다. 개인이 연 마법사는 null.</summary>
    public string? OrgId { get; set; }

    [ObservableProperty] private WizardStep _step;
    [ObservableProperty] private string _connectedEmail = string.Empty;
    [ObservableProperty] private string _errorMessage = string.Empty;

    // ── 공급자 선택 · 펼침 상태 ─────────────────────────────────
    [ObservableProperty] private EmailPreset? _selectedPreset;
    [ObservableProperty] private bool _showAppPasswordHelp;
    [ObservableProperty] private bool _showAdvanced;

    // ── STEP 1 공급자 카드 ─────────────────────────────────────
    public IReadOnlyList<EmailPreset> Presets { get; } = new List<EmailPreset>
    {
        new("naver", "Naver", "imap.naver.com", 993, "smtp.naver.com", 587, false),
        new("outlook", "Outlook.com", "outlook.office365.com", 993, "smtp.office365.com", 587, false),
        new("icloud", "iCloud", "imap.mail.me.com", 993, "smtp.mail.me.com", 587, false),
        new("zoho", "Zoho", "imap.zoho.com", 993, "smtp.zoho.com", 587, false),
        new("fastmail", "Fastmail", "imap.fastmail.com", 993, "smtp.fastmail.com", 587, false),
        new("yahoo", "Yahoo", "imap.mail.yahoo.com", 993, "smtp.mail.yahoo.com", 587, false),
        new("manual", L("wf.customWizard.presetOther"), "", 993, "", 587, true),
    };

    // ── 마법사 본문 입력값 ─────────────────────────────────────
    [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(ConnectImapCommand))] [NotifyCanExecuteChangedFor(nameof(ConnectGmailCommand))] [NotifyPropertyChangedFor(nameof(EffectiveLoginUsername), nameof(LoginUsernamePreview), nameof(HasLoginUsernamePreview), nameof(CanConnectImap), nameof(CanConnectGmail))]
    private string _email = string.Empty;
    [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(ConnectGmailCommand))] [NotifyPropertyChangedFor(nameof(CanConnectGmail))]
    private string _gmailPassword = string.Empty;
    [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(ConnectImapCommand))] [NotifyPropertyChangedFor(nameof(CanConnectImap))]
    private string _otherPassword = string.Empty;
    [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(ConnectImapCommand))] [NotifyPropertyChangedFor(nameof(CanConnectImap))]
    private string _manualPassword = string.Empty;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveLoginUsername), nameof(LoginUsernamePreview), nameof(HasLoginUsernamePreview))]
    private string _loginUsername = string.Empty;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(EffectiveLoginUsername), nameof(LoginUsernamePreview), nameof(HasLoginUsernamePreview))]
    private string _manualLoginUsername = string.Empty;
    [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(ConnectImapCommand))] [NotifyPropertyChangedFor(nameof(ShowsLoginId), nameof(EffectiveLoginUsername), nameof(CanConnectImap))]
    private string _imapHost = string.Empty;
    [ObservableProperty]
    private string _imapPort = "993";
    [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(ConnectImapCommand))] [NotifyPropertyChangedFor(nameof(CanConnectImap))]
    private string _smtpHost = string.Empty;
    [ObservableProperty]
    private string _smtpPort = "587";
    [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(RegisterHostedDomainCommand))] [NotifyPropertyChangedFor(nameof(HostedAddressPreview), nameof(HasHostedAddressPreview), nameof(CanProvisionHosted))]
    private string _hostDomain = string.Empty;
    [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(RegisterHostedDomainCommand))] [NotifyPropertyChangedFor(nameof(HostedAddressPreview), nameof(HasHostedAddressPreview), nameof(CanProvisionHosted))]
    private string _hostLocalpart = string.Empty;

    // ── DNS 안내 (등록 직후 / 검증 실패 시) ────────────────────
    public ObservableCollection<DnsRecord> DnsRecords { get; } = new();
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasDnsCopied))]
    private string _dnsCopiedValue = string.Empty;

    // 안내 표의 타입·용도·값·우선순위를 한 레코드씩 묶은 카드(행마다 복사 버튼) —
    // RebuildDnsCards로 값 바인딩형 화면 모델을 유지한다.
    public ObservableCollection<DnsRecordCard> DnsCards { get; } = new();

    // ── 자동으로 채운 IMAP 로그인 ID ──────────────
    string _autoFilledLoginUsername = string.Empty;

    // ── 도메인 검증 내부 상태 ─────────────────────────────
    string _registeredDomain = string.Empty;

    // ─────────────────────────────────────────────

    static Lanrera.Windows.Utilities.LocalizationManager? Loc => ViewModels.AppServices.Get<Lanrera.Windows.Utilities.LocalizationManager>();

    /// <summary>null 안전 번역 — Loc가 null이어도 NRE 없이 키를 폴백 표시한다.</summary>
    static string L(string key) => Loc?.L(key) ?? key;

    /// <summary>Gmail 공개 IMAP·SMTP 서버 값.</summary>
    const string GmailImapHost = "imap.gmail.com";
    const string GmailSmtpHost = "smtp.gmail.com";

    public CustomEmailWizardViewModel(UserManager users, HostingApiClient hosting, EventBus bus, Lanrera.Windows.Logger.AppLogger log, MailCredentialVerifier? verifier = null)
    {
        _users = users;
        _hosting = hosting;
        _bus = bus;
        _log = log;
        _verifier = verifier;
        // 공급자 칩 — 파생 뷰 모델을 한 번만 만들어 두고 선택이 바뀔 때 표시 상태만 옮긴다.
        PresetChoices = Presets.Select(p => new EmailPresetChoice(p)).ToList();
    }

    /// <summary>복사 확인 표시가 바인딩하는 값.</summary>
    public bool HasDnsCopied => !string.IsNullOrEmpty(DnsCopiedValue);
    public string DnsCopiedLabel => L("wf.customWizard.dnsCopied");

    /// <summary>공급자 칩 목록.</summary>
    public IReadOnlyList<EmailPresetChoice> PresetChoices { get; }

    /// <summary>문자열 키 인덱서 — 화면에서 번역 키를 직접 조회한다.</summary>
    public string this[string key] => L(key);

    // ── Step 표시 편의식 ───────────────────────────────────────
    public bool IsChooser => Step == WizardStep.Chooser;
    public bool IsMyDomain => Step == WizardStep.MyDomain;
    public bool IsGmail => Step == WizardStep.Gmail;
    public bool IsOther => Step == WizardStep.Other;
    public bool IsHostedInput => Step == WizardStep.HostedInput;
    public bool IsDnsSetup => Step == WizardStep.DnsSetup;
    public bool IsManualServer => Step == WizardStep.ManualServer;
    public bool IsWorking => Step == WizardStep.Working;
    public bool IsSuccess => Step == WizardStep.Success;
    public bool IsError => Step == WizardStep.Error;

    /// <summary>공급자를 골랐는지 — SelectedPreset?.Id 를 XAML에 흘리지 않게 한다.</summary>
    public bool HasSelectedPreset => SelectedPreset != null;

    /// <summary>선택한 공급자가 '기타'(수기 입력)일 때만 true — 그때만 서버 호스트·포트 폼을 편다.</summary>
    public bool IsManualPreset => SelectedPreset?.IsManual == true;

    /// <summary>네이버·아웃룩 등 공급자 목록에서 고른 경우 — (IsManualPreset과 의도적으로 대칭)</summary>
    public bool IsNamedPreset => SelectedPreset is { IsManual: false };

    /// <summary>
    /// 다른 메일 화면에서 공급자를 골랐고, 그 서버가 이메일 앞부분을 로그인 ID로 쓰는 경우에만
    /// 로그인 ID를 따로 묻는다(<see cref="MailProviderPolicy.UsesLocalPartLogin"/>). '기타'는 입력한
    /// IMAP 서버로, 목록의 공급자는 정해진 서버로 판정한다.
    /// </summary>
    public bool ShowsLoginId => Step == WizardStep.Other
        && SelectedPreset is { } preset
        && MailProviderPolicy.UsesLocalPartLogin(preset.IsManual ? ImapHost : preset.ImapHost);

    /// <summary>
    /// ManualServer and every other step use ManualPassword, so this must be read before the step
    /// changes.
    /// </summary>
    string ActivePassword => Step switch
    {
        WizardStep.Gmail => GmailPassword,
        WizardStep.Other => OtherPassword,
        _ => ManualPassword,
    };

    public bool CanConnectGmail => !string.IsNullOrWhiteSpace(Email)
        && !string.IsNullOrEmpty(GmailPassword);

    public bool CanConnectImap => !string.IsNullOrWhiteSpace(Email)
        && !string.IsNullOrEmpty(ActivePassword)
        && !string.IsNullOrWhiteSpace(ImapHost)
        && !string.IsNullOrWhiteSpace(SmtpHost);

    public bool CanProvisionHosted => !string.IsNullOrWhiteSpace(HostDomain)
        && !string.IsNullOrWhiteSpace(HostLocalpart)
        && !HostLocalpart.Contains('@');

    /// <summary>도메인 입력 옆의 실시간 주소 미리보기(local@domain) — 둘 다 채워졌을 때만 보인다.</summary>
    public string HostedAddressPreview
    {
        get
        {
            var local = (HostLocalpart ?? string.Empty).Trim();
            var domain = (HostDomain ?? string.Empty).Trim();
            return local.Length == 0 || domain.Length == 0 ? string.Empty : local + "@" + domain;
        }
    }

    public bool HasHostedAddressPreview => HostedAddressPreview.Length > 0;

    /// <summary>
    /// 연동 시 보낼 IMAP·SMTP 로그인 ID. 화면에 입력한 값이 있으면 그 값,
    /// 없으면 공급자 정책이 이메일 주소로 제안하는 값이다.
    /// </summary>
    public string EffectiveLoginUsername
    {
        get
        {
            // The typed ID counts only where a field shows: a separate ID for a chosen provider,
            // or the manual server screen; elsewhere it is ignored even if filled.
            string? nominated = ShowsLoginId ? LoginUsername
                : IsManualServer ? ManualLoginUsername
                : null;
            string typed = (nominated ?? string.Empty).Trim();
            return typed.Length > 0
                ? typed
                : MailProviderPolicy.SuggestLoginUsername(
                    Step == WizardStep.Other ? SelectedPreset?.Id : null,
                    (Email ?? string.Empty).Trim());
        }
    }

    public string LoginUsernamePreview
    {
        get
        {
            string login = EffectiveLoginUsername;
            return login.Length == 0
                ? string.Empty
                : Loc?.L("wf.customWizard.loginUsernamePreview", login) ?? login;
        }
    }

    public bool HasLoginUsernamePreview => LoginUsernamePreview.Length > 0;

    /// <summary>DNS 안내 표 헤더 라벨.</summary>
    public string DnsColHostLabel => L("wf.customWizard.dnsColHost");
    public string DnsColValueLabel => L("wf.customWizard.dnsColValue");
    public string DnsColPriorityLabel => L("wf.customWizard.dnsColPriority");
    public string DnsCopyLabel => L("wf.customWizard.dnsCopy");

    // ── 미니멀 네비게이션 계산값 ───────────────────────
    public bool CanGoBack => Step is not (WizardStep.Chooser or WizardStep.Working
                                         or WizardStep.Success);
    /// <summary>연결·등록 중(Working)에는 뒤로가기·취소 내비게이션을 숨긴다.</summary>
    public bool ShowNav => Step != WizardStep.Working;

    public string NavTitle => L("wf.customWizard.navTitle");
    /// <summary>
    /// 3 is the fixed number of stages in CurrentStageIndex.
    /// </summary>
    public string StepCounter => Loc?.L("wf.customWizard.stepCounter", CurrentStageIndex, 3)
                                 ?? $"{CurrentStageIndex} / 3";

    /// <summary>스텝퍼는 [종류 선택 → 정보 입력/도메인 검증 → 연결]의 3단계다. 입력 화면끼리(도메인 입력 ↔ DNS 안내 ↔ 수동 서버 정보) 이동해도 스텝퍼는 움직이지 않는다.</summary>
    public int CurrentStageIndex => Step switch
    {
        WizardStep.Chooser => 1,
        WizardStep.Working or WizardStep.Success or WizardStep.Error => 3,
        _ => 2,
    };

    partial void OnStepChanged(WizardStep value)
    {
        OnPropertyChanged(nameof(IsChooser));
        OnPropertyChanged(nameof(IsMyDomain));
        OnPropertyChanged(nameof(IsGmail));
        OnPropertyChanged(nameof(IsOther));
        OnPropertyChanged(nameof(IsHostedInput));
        OnPropertyChanged(nameof(IsDnsSetup));
        OnPropertyChanged(nameof(IsManualServer));
        OnPropertyChanged(nameof(IsWorking));
        OnPropertyChanged(nameof(IsSuccess));
        OnPropertyChanged(nameof(IsError));
        OnPropertyChanged(nameof(CanGoBack));
        OnPropertyChanged(nameof(ShowNav));
        OnPropertyChanged(nameof(StepCounter));
        OnPropertyChanged(nameof(CurrentStageIndex));
        OnPropertyChanged(nameof(ShowsLoginId));
        OnPropertyChanged(nameof(EffectiveLoginUsername));
        OnPropertyChanged(nameof(LoginUsernamePreview));
        OnPropertyChanged(nameof(HasLoginUsernamePreview));
        // CanConnectImap reads ActivePassword, which depends on Step, so the command state must
        // refresh on every step change.
        ConnectImapCommand.NotifyCanExecuteChanged();
    }

    partial void OnEmailChanged(string value)
    {
        SyncLoginIdDefault();
    }

    partial void OnSelectedPresetChanged(EmailPreset? value)
    {
        OnPropertyChanged(nameof(HasSelectedPreset));
        OnPropertyChanged(nameof(IsManualPreset));
        OnPropertyChanged(nameof(IsNamedPreset));
        OnPropertyChanged(nameof(ShowsLoginId));
        OnPropertyChanged(nameof(EffectiveLoginUsername));
        OnPropertyChanged(nameof(LoginUsernamePreview));
        OnPropertyChanged(nameof(HasLoginUsernamePreview));
        foreach (var choice in PresetChoices)
        {
            // Compares by reference, so only the exact preset instance from Presets marks its
            // chip.
            choice.IsSelected = choice.Preset == value;
        }
    }

    /// <summary>로그인 ID 기본값 — 로그인 ID를 따로 묻는 경우 이메일 주소의 @ 앞부분을 채운다.</summary>
    void SyncLoginIdDefault()
    {
        if (!ShowsLoginId)
        {
            return;
        }
        // Empty parts are dropped, so "@x" gives "x" and "a@b" gives "a"; with no @ the whole
        // address is used.
        var nick = (Email ?? string.Empty).Split('@', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? string.Empty;
        if (nick.Length == 0)
        {
            return;
        }
        var current = LoginUsername ?? string.Empty;
        // 사용자가 손댄 값은 덮어쓰지 않는다 — 우리가 넣은 값일 때만 따라간다.
        if (current.Length > 0 && current != _autoFilledLoginUsername)
        {
            return;
        }
        LoginUsername = nick;
        _autoFilledLoginUsername = nick;
    }

    // ── 명령 ──────────────────────────────────────────────────

    [RelayCommand]
    private void ToggleAppPasswordHelp()
    {
        ShowAppPasswordHelp = !ShowAppPasswordHelp;
    }

    /// <summary>고급 설정 접기·펼치기 — 서버 정보를 펼치고 접는다(값이 든 채 접혀도 입력값은 그대로 쓰인다).</summary>
    [RelayCommand]
    private void ToggleAdvanced()
    {
        ShowAdvanced = !ShowAdvanced;
    }

    private void GoTo(WizardStep next)
    {
        // Passwords are cleared only on first entry into Success, so the success screen never
        // keeps a secret in a bound property.
        if (next == WizardStep.Success && Step != WizardStep.Success)
        {
            ClearPasswords();
        }
        // 단계가 바뀌면 펼침·도움말 상태는 되돌린다 — 새 화면이 닫힌 채 열리도록(펼침 상태가 다음 방문까지 새지 않게).
        ShowAdvanced = false;
        ShowAppPasswordHelp = false;
        Step = next;
    }

    void ClearPasswords()
    {
        GmailPassword = string.Empty;
        OtherPassword = string.Empty;
        ManualPassword = string.Empty;
    }

    /// <summary>지정한 단계로 바로 이동한다.</summary>
    [RelayCommand]
    private void GoToStep(WizardStep target) => GoTo(target);

    [RelayCommand]
    private void Back()
    {
        var destination = Step switch
        {
            WizardStep.HostedInput or WizardStep.ManualServer
                => WizardStep.MyDomain,                         // 도메인 입력·서버 정보는 내 도메인 입구로 돌아간다
            WizardStep.DnsSetup => WizardStep.HostedInput,       // 진행 중인 등록을 버리지 않는다 — 입력 재편집 유지
            WizardStep.Error => _originInputStep,
            _ => WizardStep.Chooser,
        };
        GoTo(destination);
    }

    [RelayCommand]
    private void ChooseKind(string? kind)
    {
        switch (kind)
        {
            case "myDomain": GoTo(WizardStep.MyDomain); break;
            case "gmail":
                PrepareGmail();
                GoTo(WizardStep.Gmail);
                break;
            case "other": GoTo(WizardStep.Other); break;
        }
    }

    [RelayCommand]
    private void SelectPreset(EmailPreset preset)
    {
        SelectedPreset = preset;
        if (!preset.IsManual)
        {
            // Named presets overwrite the server fields; the manual entry resets them to empty
            // hosts and ports 993/587.
            ImapHost = preset.ImapHost;
            ImapPort = preset.ImapPort.ToString();
            SmtpHost = preset.SmtpHost;
            SmtpPort = preset.SmtpPort.ToString();
        }
        else
        {
            ImapHost = string.Empty;
            ImapPort = "993";
            SmtpHost = string.Empty;
            SmtpPort = "587";
        }
        // 선택을 바꾸면 이전 공급자의 관례 ID가 새 화면을 오염시키지 않게 하고,
        // 새 공급자에 맞는 기본 ID를 다시 채운다.
        if (!ShowsLoginId)
        {
            LoginUsername = string.Empty;
            _autoFilledLoginUsername = string.Empty;
        }
        SyncLoginIdDefault();
    }

    [RelayCommand]
    private void Cancel()
    {
        Serilog.Log.Information("[연동마법사] 취소 step={Step} origin={Origin}", Step, _originInputStep);
        AbandonPendingWork();
        OnCancel?.Invoke();
    }

    [RelayCommand]
    private void Finish() => OnFinished?.Invoke();

    public void AbandonPendingWork()
    {
        // This cancels the running operation but leaves the source in place; BeginOperation
        // disposes it on the next start.
        try { _cts?.Cancel(); }
        catch (ObjectDisposedException) { Serilog.Log.Debug("[연동마법사] 취소할 작업 토큰이 이미 정리됨 — 무시"); }
    }

    /// <summary>
    /// 연결·등록·검증·메일함 생성이 한 번에 하나만 돌도록 직전 작업을 취소하고 새 토큰을 만든다.
    /// 토큰은 이 뷰모델이 소유한다.
    /// </summary>
    CancellationToken BeginOperation()
    {
        // Cancel the previous operation before disposing it, so an earlier connect, register or
        // verify still awaiting its token stops instead of finishing later and moving the step
        // under the new one.
        try { _cts?.Cancel(); }
        catch (ObjectDisposedException) { Serilog.Log.Debug("[연동마법사] 직전 작업 토큰이 이미 정리됨 — 무시"); }
        // Disposing only after Cancel matters: a disposed source can no longer be cancelled, and
        // AbandonPendingWork would then only hit the ObjectDisposedException branch.
        _cts?.Dispose();
        _cts = new System.Threading.CancellationTokenSource();
        return _cts.Token;
    }

    /// <summary>실패 시 돌아갈 입력 화면 — 연결·등록 명령 진입 시 기록.</summary>
    WizardStep _originInputStep;
    // 연결·등록·검증·메일함 생성 — 동시에 하나만 돌고 창을 닫으면 취소된다.
    System.Threading.CancellationTokenSource? _cts;

    [RelayCommand]
    private void Retry()
    {
        ErrorMessage = string.Empty;
        // 재시도로 들어오는 입력 화면에 이전 시도의 재시도 배너가 남지 않게.
        DnsVerifying = false;
        DnsVerifyFailed = false;
        DnsOwnershipConfirmed = false;
        GoTo(_originInputStep);
    }

    [RelayCommand]
    private void CopyDns(object? value)
    {
        // Numbers are formatted with invariant culture, so a priority copies as plain digits
        // whatever the user's locale.
        var text = value switch
        {
            string s => s,
            IFormattable f => f.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
            _ => value?.ToString() ?? string.Empty,
        };
        if (text.Length == 0) return;
        // 로그에는 길이만 남기고 값 자체는 남기지 않는다.
        Serilog.Log.Information("[연동마법사] DNS 값 복사 {Len}자", text.Length);
        ViewModels.UserShell.CopyText(text);
        // 무슨 값을 복사했는지 눈으로 확인시킨다.
        DnsCopiedValue = text;
    }

    /// <summary>카드의 행마다 붙은 복사 명령 — 복사한 행에만 "방금 복사됨" 표시를 붙인다.</summary>
    [RelayCommand]
    private void CopyDnsRow(DnsValueRow? row)
    {
        if (row is null) return;
        CopyDns(row.Value);
        foreach (var card in DnsCards) foreach (var r in card.Rows) r.IsCopied = r == row;
        // 값 자체는 그대로(CopyDns 경로), "방금 복사됨" 표시만 잠깐 붙였다 뗀다.
        var seq = ++_copySeq;
        _ = ClearCopiedLaterAsync(row, seq);
    }

    async Task ClearCopiedLaterAsync(DnsValueRow row, int seq)
    {
        await Task.Delay(CopiedHold);
        // Only the latest copy clears its mark; the row loop in CopyDnsRow has already unmarked
        // every other row.
        if (seq == _copySeq) row.IsCopied = false;
    }

    /// <summary>방금 복사됨 표시 유지 시간.</summary>
    internal static readonly TimeSpan CopiedHold = TimeSpan.FromSeconds(1.4);

    /// <summary>등록·검증 응답의 DNS 레코드를 타입·용도별 카드로 다시 만든다(값 바인딩형 화면 모델).</summary>
    internal void RebuildDnsCards()
    {
        DnsCards.Clear();
        var copy = L("wf.customWizard.dnsCopy");
        var copied = L("wf.customWizard.dnsCopied");
        foreach (var r in DnsRecords)
        {
            var rows = new List<DnsValueRow>
            {
                new(L("wf.customWizard.dnsColHost"), r.Host ?? string.Empty, copy, copied),
                new(L("wf.customWizard.dnsColValue"), r.Value ?? string.Empty, copy, copied),
            };
            if (r.Priority is { } priority)
            {
                // Priority gets a row only when the record has one; null values become empty text
                // so a copy button never gets null.
                rows.Add(new(L("wf.customWizard.dnsColPriority"), priority.ToString(System.Globalization.CultureInfo.InvariantCulture), copy, copied));
            }
            DnsCards.Add(new DnsRecordCard(r.Type ?? string.Empty, DnsPurposeLabel(r.Purpose), rows));
        }
    }

    /// <summary>레코드 용도의 표시 라벨 — 내부 확인값(ownership)은 서비스 확인 라벨로 번역한다.</summary>
    internal static string DnsPurposeLabel(string? purpose) => (purpose ?? string.Empty).ToLowerInvariant() switch
    {
        "ownership" => L("wf.customWizard.dnsPurposeOwnership"),
        "dkim" => L("wf.customWizard.dnsPurposeDkim"),
        "inbound" => L("wf.customWizard.dnsPurposeInbound"),
        "spf" => L("wf.customWizard.dnsPurposeSpf"),
        "dmarc" => L("wf.customWizard.dnsPurposeDmarc"),
        _ => (purpose ?? string.Empty).ToUpperInvariant(),
    };

    /// <summary>포트 검증 — 1~65535, 숫자만(앞뒤 공백 허용).</summary>
    static bool TryParsePort(string? raw, out int port)
    {
        // 잘못된 값이 도달해도 예외 없이 거절한다. + / - 부호는 숫자로 인정하지 않는다.
        return int.TryParse((raw ?? string.Empty).Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out port)
            && port is >= 1 and <= 65535;
    }

    /// <summary>Gmail 분기 진입 시 서버 값을 채운다(이후 사용자가 덮어쓸 수 있다).</summary>
    void PrepareGmail()
    {
        ImapHost = GmailImapHost;
        ImapPort = "993";
        SmtpHost = GmailSmtpHost;
        SmtpPort = "587";
    }

    [RelayCommand(CanExecute = nameof(CanConnectGmail))]
    private async Task ConnectGmailAsync()
    {
        // Overwrites any server values the user changed on the Gmail screen with the public Gmail
        // hosts and ports.
        PrepareGmail();
        await ConnectImapAsync();
    }

    [RelayCommand(CanExecute = nameof(CanConnectImap))]
    private async Task ConnectImapAsync()
    {
        // Error and Retry return to this step, so it must be recorded before GoTo(Working)
        // overwrites Step.
        _originInputStep = Step; // 실패 시 돌아갈 연결 화면(Gmail/다른 메일/서버 정보)
        var normalizedEmail = (Email ?? string.Empty).Trim().ToLowerInvariant();
        // Read while Step is still the input screen, since ActivePassword falls back to
        // ManualPassword on any other step, including Working.
        var password = ActivePassword ?? string.Empty;
        // 잘못된 포트가 도달해도 서버로 새지 않게 표시하고 거절한다.
        if (!TryParsePort(ImapPort, out var imapPort) || !TryParsePort(SmtpPort, out var smtpPort))
        {
            Serilog.Log.Information(
                "[연동마법사] IMAP 연결 거절 reason=invalid_port step={Step} imapOk={ImapOk} smtpOk={SmtpOk}",
                Step, TryParsePort(ImapPort, out _), TryParsePort(SmtpPort, out _));
            ErrorMessage = L("wf.customWizard.errorInvalidPort");
            GoTo(WizardStep.Error);
            return;
        }
        LogAction("settings.custom_wizard_connect_imap");
        var imapHost = (ImapHost ?? string.Empty).Trim();
        var smtpHost = (SmtpHost ?? string.Empty).Trim();
        // Taken before the step leaves Other or ManualServer, because EffectiveLoginUsername reads
        // the typed ID only on those steps.
        var loginUsername = EffectiveLoginUsername;
        // 마법사 창이 닫히면 진행 중인 검증을 중단한다.
        var ct = BeginOperation();
        GoTo(WizardStep.Working);
        try
        {
            // IMAP·SMTP 로그인을 실제로 통과한 값만 저장한다.
            if (_verifier is not null)
            {
                var check = await _verifier.VerifyAsync(
                    normalizedEmail, loginUsername, password, imapHost, imapPort, smtpHost, smtpPort, ct);
                if (!check.Ok)
                {
                    Serilog.Log.Warning(
                        "[연동마법사] 연동 검증 실패 account={Account} stage={Stage} failure={Failure} detail={Detail}자 host={Host}",
                        ViewModels.ActionLog.Account(normalizedEmail), check.Stage, check.Failure, check.Diagnostic?.Length ?? 0, imapHost);
                    // The diagnostic itself is never shown or logged, only its length.
                    ErrorMessage = VerificationErrorMessage(check);
                    GoTo(WizardStep.Error);
                    return;
                }
            }

            // 새 계정인지는 저장 전에 한 번 읽어 판정한다.
            var isNewAccount = await IsNewAccountAsync(normalizedEmail);
            // Passes default instead of ct, so once verification passed, closing the window no
            // longer aborts the save itself.
            var ok = await _users.SaveCustomDomainAccountAsync(normalizedEmail, imapHost, imapPort, smtpHost, smtpPort, password, loginUsername, default);
            Serilog.Log.Information(
                "[연동마법사] IMAP 연결 → {Result} account={Account} host={Host}:{Port} verified={Verified}",
                ok ? "linked" : "refused:policy", ViewModels.ActionLog.Account(normalizedEmail), imapHost, imapPort, _verifier is not null);
            if (ok)
            {
                PublishLinked(normalizedEmail, isNewAccount);
                ConnectedEmail = normalizedEmail;
                GoTo(WizardStep.Success);
            }
            else
            {
                ErrorMessage = L("wf.customWizard.errorPolicy");
                GoTo(WizardStep.Error);
            }
        }
        catch (OperationCanceledException)
        {
            // No error screen on cancel, because the window is assumed gone.
            Serilog.Log.Information("[연동마법사] IMAP 연결 취소 — 창 닫힘(저장 전)");
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "[연동마법사] IMAP 연결 실패 code={Code} account={Account}",
                ViewModels.ActionLog.Code(ex), ViewModels.ActionLog.Account(normalizedEmail));
            ErrorMessage = L("wf.customWizard.errorGeneric");
            GoTo(WizardStep.Error);
        }
    }

    /// <summary>IMAP vs SMTP 단계를 나누어 보여 준다 — SMTP(발송)는 사용자가 가장 헷갈리는 단계다.</summary>
    static string VerificationErrorMessage(MailCredentialCheck check) => (check.Failure, check.Stage) switch
    {
        (MailCredentialFailure.Authentication, MailCredentialStage.Smtp) => L("wf.customWizard.errorSmtpAuthFailed"),
        (MailCredentialFailure.Authentication, _) => L("wf.customWizard.errorAuthFailed"),
        (MailCredentialFailure.Connection, MailCredentialStage.Smtp) => L("wf.customWizard.errorConnectSmtpFailed"),
        (MailCredentialFailure.Connection, _) => L("wf.customWizard.errorConnectImapFailed"),
        _ => L("wf.customWizard.errorVerifyFailed"),
    };

    [RelayCommand(CanExecute = nameof(CanProvisionHosted))]
    private async Task RegisterHostedDomainAsync()
    {
        _originInputStep = WizardStep.HostedInput; // 이 입력(호스팅 도메인)에서 등록했다
        LogAction("settings.custom_wizard_register_domain");
        var domain = (HostDomain ?? string.Empty).Trim().ToLowerInvariant();
        var localpart = (HostLocalpart ?? string.Empty).Trim().ToLowerInvariant();
        // 마법사 창이 닫히면 진행 중인 등록을 중단한다.
        var ct = BeginOperation();
        GoTo(WizardStep.Working);
        try
        {
            var resp = await _hosting.RegisterDomainAsync(domain, OrgId, ct);
            // Later verify calls use the name the server returned when it gives one, falling back
            // to the normalized input.
            _registeredDomain = resp.Domain ?? domain;
            // 서버 응답의 분기(managed/verified)를 DNS 안내 전에 남긴다.
            Serilog.Log.Information(
                "[연동마법사] 도메인 등록 → managed={Managed} verified={Verified} dns={Dns}건 domain={Domain} org={Org}",
                resp.Managed, resp.Verified, resp.DnsRecords?.Count ?? 0, _registeredDomain, OrgId is null ? "-" : "set");
            // Lanrera 관리 도메인이나 이미 검증된 도메인은 안내·검증 없이 바로 메일함 생성·연동으로 이어간다.
            if (resp.Managed || resp.Verified)
            {
                // Managed or already verified domains skip the DNS screen and reuse this call's
                // token for mailbox creation, so closing the window cancels both steps.
                await CreateMailboxAndLinkAsync(_registeredDomain, localpart, ct);
                return;
            }
            DnsRecords.Clear();
            foreach (var r in resp.DnsRecords ?? new List<DnsRecord>())
            {
                DnsRecords.Add(r);
            }
            RebuildDnsCards();
            DnsVerifyFailed = false;
            DnsOwnershipConfirmed = false;
            GoTo(WizardStep.DnsSetup);
        }
        catch (OperationCanceledException)
        {
            Serilog.Log.Information("[연동마법사] 도메인 등록 취소 — 창 닫힘");
        }
        catch (Exception ex)
        {
            ErrorMessage = HostingErrorMessage(ex);
            GoTo(WizardStep.Error);
            Serilog.Log.Error(ex, "[연동마법사] 도메인 등록 실패 code={Code} status={Status} domain={Domain}",
                ViewModels.ActionLog.Code(ex), (ex as Manager.Auth.HostingApiException)?.StatusCode, domain);
        }
    }

    [RelayCommand]
    private async Task VerifyAndProceedAsync()
    {
        LogAction("settings.custom_wizard_verify_domain");
        var localpart = (HostLocalpart ?? string.Empty).Trim().ToLowerInvariant();
        // 창이 닫히면 진행 중인 DNS 검증을 중단한다.
        var ct = BeginOperation();
        DnsVerifying = true;
        DnsVerifyFailed = false;
        DnsOwnershipConfirmed = false;
        try
        {
            var resp = await _hosting.VerifyDomainAsync(_registeredDomain, ct);
            // A missing Checks map or a missing key counts as not passed, because null == true is
            // false.
            var ownershipOk = resp.Checks?.GetValueOrDefault("ownership") == true;
            var dkimOk = resp.Checks?.GetValueOrDefault("dkim") == true;
            Serilog.Log.Information("[연동마법사] DNS 검증 → verified={Verified} ownership={Ownership} dkim={Dkim} mx={Mx} records={Records}건 domain={Domain}",
                resp.Verified, ownershipOk, dkimOk, resp.Checks?.GetValueOrDefault("mx") == true, resp.DnsRecords?.Count ?? 0, _registeredDomain);
            if (resp.Verified)
            {
                await CreateMailboxAndLinkAsync(_registeredDomain, localpart, ct);
            }
            else
            {
                var records = resp.DnsRecords;
                // An empty or missing record list from the verify answer keeps the cards from
                // registration rather than blanking the guide.
                if (records is not null && records.Count > 0)
                {
                    DnsRecords.Clear();
                    foreach (var r in records)
                    {
                        DnsRecords.Add(r);
                    }
                    RebuildDnsCards();
                }
                // 소유권 확인만 남은 상태를 두 단계 미확인과 같은 문장으로 되돌리지 않아야, 고객의 할 일이 분명하다.
                DnsOwnershipConfirmed = ownershipOk && !dkimOk;
                // The two flags are always opposite after an unverified answer, so exactly one of
                // the two banners shows.
                DnsVerifyFailed = !DnsOwnershipConfirmed;
            }
        }
        catch (OperationCanceledException)
        {
            Serilog.Log.Information("[연동마법사] DNS 검증 취소 — 창 닫힘");
        }
        catch (HostingApiException ex)
        {
            // 서버가 거절한 검증은 오류 화면에서 이유를 보여 준다.
            ErrorMessage = HostingErrorMessage(ex);
            GoTo(WizardStep.Error);
            // Only the status and detail are logged here, not the exception.
            Serilog.Log.Warning("[연동마법사] DNS 검증 실패 status={Status} detail={Detail}", ex.StatusCode, ex.Detail);
        }
        catch (Exception ex)
        {
            // 전송 계층 예외 등 일시 오류 — 같은 화면에 재시도 배너로 알린다.
            DnsVerifyFailed = true;
            Serilog.Log.Warning(ex, "[연동마법사] DNS 검증 일시 오류 code={Code} — 재시도 배너", ViewModels.ActionLog.Code(ex));
        }
        finally
        {
            // Runs on every path, including cancel and a successful jump to Working, so the verify
            // button never stays busy.
            DnsVerifying = false;
        }
    }

    private async Task CreateMailboxAndLinkAsync(string domain, string localpart, CancellationToken ct)
    {
        LogAction("settings.custom_wizard_create_mailbox");
        GoTo(WizardStep.Working);
        try
        {
            var mailbox = await _hosting.CreateMailboxAsync(
                domain,
                localpart,
                ct,
                _ => ConfirmHostedPasswordResetAsync(localpart + "@" + domain));
            // When the server gives no host, "imap." or "smtp." plus the domain is used, e.g.
            // example.org becomes imap.example.org and smtp.example.org; ports fall back to 993
            // and 587.
            var mailHost = mailbox.ImapHost ?? "imap." + domain;
            var mailSmtp = mailbox.SmtpHost ?? "smtp." + domain;
            // Read before saving, since after the save the account always exists and would never
            // count as new.
            var isNewMailbox = await IsNewAccountAsync(mailbox.Email);
            var linkOk = await _users.SaveCustomDomainAccountAsync(
                mailbox.Email, mailHost, mailbox.ImapPort ?? 993, mailSmtp, mailbox.SmtpPort ?? 587, mailbox.Password, null, default);
            if (linkOk)
            {
                Serilog.Log.Information("[연동마법사] 메일함 생성 · 연동 → linked account={Account}", ViewModels.ActionLog.Account(mailbox.Email));
            }
            else
            {
                // 메일함은 서버에 이미 생겼다 — 로컬 정책이 연동만 거절했다.
                Serilog.Log.Warning("[연동마법사] 메일함 생성 뒤 로컬 연동 거절 reason=policy account={Account} — 서버 메일함은 남아 있다", ViewModels.ActionLog.Account(mailbox.Email));
            }
            if (linkOk)
            {
                PublishLinked(mailbox.Email, isNewMailbox);
                ConnectedEmail = mailbox.Email;
                GoTo(WizardStep.Success);
            }
            else
            {
                ErrorMessage = L("wf.customWizard.errorPolicy");
                GoTo(WizardStep.Error);
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation leaves the step at Working; the window is expected to be closing.
            Serilog.Log.Information("[연동마법사] 메일함 생성 취소 — 창 닫힘");
        }
        catch (HostingApiException confirm) when (confirm.ConfirmDeclined)
        {
            // 이미 있는 주소의 비밀번호 재발급을 사용자가 승인하지 않았다. 일반 오류가 아니라 입력 화면으로 돌아간다 —
            // 도메인을 다시 등록하거나 로컬 데이터를 바꾸지 않는다.
            Serilog.Log.Information("[연동마법사] 메일함 생성 안 함 — 이미 있는 주소의 비밀번호 다시 만들기를 확인하지 않음 → {Step}", _originInputStep);
            // _originInputStep is HostedInput here when registration led straight to this call;
            // after the DNS verify path it keeps whatever the last connect or register command
            // set.
            GoTo(_originInputStep);
        }
        catch (Exception ex)
        {
            ErrorMessage = HostingErrorMessage(ex);
            GoTo(WizardStep.Error);
            Serilog.Log.Error(ex, "[연동마법사] 메일함 생성 실패 code={Code} status={Status} domain={Domain}",
                ViewModels.ActionLog.Code(ex), (ex as Manager.Auth.HostingApiException)?.StatusCode, domain);
        }
    }

    /// <summary>이미 있는 호스팅 주소의 비밀번호를 다시 만들기 전에 백엔드가 확인을 요청하면, 확인 창으로 승인을 받는다.
    /// 파괴적 재설정이라 취소가 기본이다.</summary>
    internal static Task<bool> ConfirmHostedPasswordResetAsync(string address) => Task.FromResult(
        ViewModels.IrreversibleConfirm.Ask(
            "hosting.mailbox.reset",
            L("wf.customWizard.resetConfirmTitle"),
            Loc?.L("wf.customWizard.resetConfirmMessage", address) ?? "wf.customWizard.resetConfirmMessage",
            L("wf.customWizard.resetConfirmAction")));

    /// <summary>
    /// 계정 연동이 끝났다는 사실을 알린다.
    /// 이벤트 발행이 저장의 판정을 되돌리거나 화면 흐름을 끊게 두지 않는다 — 실패는 로그로만 남긴다.
    /// </summary>
    void PublishLinked(string email, bool isNewAccount)
    {
        // A failed event must not undo a save that already succeeded or block the Success screen.
        try { _bus.Publish(new EmailLinkCompleted(email, isNewAccount)); }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "[연동마법사] EmailLinkCompleted 발행 실패 code={Code} — 계정은 재시작 시 동기화됨", ViewModels.ActionLog.Code(ex));
        }
    }

    /// <summary>
    /// 연동 직전의 새 계정 판정 — 기존 계정은 비밀번호 갱신 등록일 수 있다. 판정에 실패하면 기존 계정으로 본다.
    /// </summary>
    async Task<bool> IsNewAccountAsync(string email)
    {
        // An account counts as new only if the lookup returns null; a failed lookup treats it as
        // existing.
        try { return await _users.GetAsync(email) is null; }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "[연동마법사] 새 계정 판정 실패 code={Code} — 추가 계정 동기화 화면 없이 간다", ViewModels.ActionLog.Code(ex));
            return false;
        }
    }

    /// <summary>error 코드 + HTTP 상태 → 친절한 안내 문구.</summary>
    static string HostingErrorMessage(Exception ex)
    {
        if (ex is not HostingApiException he)
        {
            return L("wf.customWizard.errorGeneric");
        }
        // 서버 detail은 대소문자·공백이 섞일 수 있어 정규화해서 판정한다.
        var code = (he.Detail ?? string.Empty).ToLowerInvariant().Trim();
        return he.StatusCode switch
        {
            409 => code switch
            {
                "domain_taken" => L("wf.customWizard.errorDomainTaken"),
                "domain_not_owned" => L("wf.customWizard.errorDomainNotOwned"),
                "domain_not_verified" => L("wf.customWizard.errorDomainNotVerified"),
                // 허용되지 않는 도메인 — 일반 정책 거부와 구분되는 별도 문구를 둔다.
                "domain_not_allowed" => L("wf.customWizard.errorDomainNotAllowed"),
                "domain_not_registered" => L("wf.customWizard.errorDomainNotRegistered"),
                "localpart_taken" => L("wf.customWizard.errorLocalpartTaken"),
                "localpart_reserved" => L("wf.customWizard.errorLocalpartReserved"),
                _ => L("wf.customWizard.errorGeneric"),
            },
            403 => code switch
            {
                // 주소 개수 한도에 걸린 경우는 한도 안내 문구로 알린다.
                "member_address_limit" => L("wf.org.memberAddressLimit"),
                "recent_login_required" => L("wf.customWizard.errorRecentLogin"),
                _ => L("wf.customWizard.errorPolicy"),
            },
            401 => L("wf.customWizard.errorNoSession"),
            404 => L("wf.customWizard.errorUserNotFound"),
            502 => L("wf.customWizard.errorProvisioning"),
            503 => L("wf.customWizard.errorProvisioning"),
            _ => L("wf.customWizard.errorGeneric"),
        };
    }

    private static void LogAction(string action) =>
        Lanrera.Windows.AppStatus.Sensors.ActionSensor.Log(
            action: action,
            screen: "Settings",
            module: "CustomEmailWizardView");
}
