/*
 * Backs the settings screen, which has four categories: account, AI, general and touring.
 * Selecting a category raises the derived visibility and hero-text properties, and entering the
 * account category resets the OAuth state and reloads the organization section. The linked-account
 * list is rebuilt by ReloadAsync from UserManager, the access-token store and the reauth registry.
 * Every account command (add, unlink, reconnect, mailbox login, logout, delete) ends by prompting,
 * calling AuthManager or UserManager, and reloading. Bus events, registry changes and
 * identity-cache changes also trigger reloads. The AI preferences live in a JSON file, and static
 * caches let other code read them without an instance.
 */
using System.IO;

using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Reactive.Linq;
using System.Text.Json;
using Lanrera.Windows.Models;

using Lanrera.Windows.AppStatus;
using Lanrera.Windows.AppStatus.ErrorKit;
using Lanrera.Windows.AppStatus.Sensors;
using Lanrera.Windows.ViewModels;

using System.Windows.Input;

using Lanrera.Windows.EmailControl;
using Lanrera.Windows.EmailLogic;
using Lanrera.Windows.Manager;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lanrera.Windows.Core;
using Lanrera.Windows.Utilities;
using Lanrera.Windows.Manager.Auth;
using Lanrera.Windows.Manager.Consent;
using Lanrera.Windows.NetworkCanvas;
using Lanrera.Windows.Views.Tour;

namespace Lanrera.Windows.Views.Settings;

/// <summary>
/// 설정 화면 뷰모델.
/// - 좌: 카테고리(계정·AI·일반·투어) 선택
/// - 우: 선택된 카테고리에 대응하는 패널 활성화
/// </summary>
public partial class SettingsViewModel : ObservableObject, IDisposable, IOrgSectionHost
{
    /// <summary>
    /// Account store used to list linked mailboxes, look up one address, flip mailbox-login
    /// permission and save organization custom-domain mailboxes.
    /// </summary>
    private readonly UserManager _users;
    /// <summary>
    /// Performs the server-facing account actions: unlinking, OAuth login start, device sign-out
    /// and permanent deletion.
    /// </summary>
    private readonly AuthManager _auth;
    /// <summary>
    /// Kept past construction only to publish EmailLinkCompleted after an organization mailbox
    /// save; the subscriptions below use the constructor parameter directly.
    /// </summary>
    private readonly EventBus _bus;

    /// <summary>
    /// Bus subscriptions created in the constructor; each is released in Dispose.
    /// </summary>
    private readonly IDisposable _linkSub;
    private readonly IDisposable _orgInviteSub;
    private readonly IDisposable _orgInviteDeclinedSub;
    private readonly IDisposable _orgResetSub;

    // 접근 토큰 저장소 — 계정 참조·계정 표시 정보·메일함 로그인 허용 여부를 읽는다
    private static readonly AccessTokenManager _accessTokens = AppServices.Get<AccessTokenManager>();

    // UI 텍스트 Localization
    private static readonly LocalizationManager Loc = AppServices.Get<LocalizationManager>();
    /// <summary>
    /// When no LocalizationManager is registered, the key itself is shown, so missing services
    /// degrade to raw keys instead of throwing.
    /// </summary>
    private static string L(string key) => Loc?.L(key) ?? key;
    /// <summary>
    /// The same fallback applies here; with no manager the arguments are dropped and only the key
    /// is returned.
    /// </summary>
    private static string L(string key, params object[] args) => Loc?.L(key, args) ?? key;

    // 계정 카드가 비었는지 — 빈 상태 안내 카드를 언제 띄울지 가른다
    public bool IsAccountsEmpty => Accounts.Count == 0;

    // 방금 연결된 행인지(NEW 배지)
    public bool IsNewlyLinkedRow(object row)
    {
        return row is UserEntity u
            && AccountRowKey(u.Email) is { } key
            && _newlyLinkedKeys.Contains(key);
    }

    /// <summary>
    /// permissions_granted 글 표시 규칙 — 재인증 필요 표시가 없고 OAuth 계정일 때만.
    /// </summary>
    internal static bool ShowsPermissionsGranted(bool isReauthMarked, bool isOAuth) => !isReauthMarked && isOAuth;

    public string PermissionsGrantedText => L("account.permissionsGranted");

    public string PermissionsGrantedHelpText => L("account.permissionsGrantedHelp");

    /// <summary>
    /// 새로 연결된 행 판별 키 — 주소(소문자·trim) 기준.
    /// </summary>
    internal static string? AccountRowKey(string? email) =>
        string.IsNullOrWhiteSpace(email) ? null : email!.Trim().ToLowerInvariant();

    /// <summary>
    /// 새로 연결된 계정 키 — 직전 스냅샷(previous)이 null(첫 적재)이면 비운다.
    /// </summary>
    internal static HashSet<string> NewlyLinkedKeys(IReadOnlySet<string>? previous, IReadOnlySet<string> current) =>
        previous == null
            ? new HashSet<string>(StringComparer.Ordinal)
            : new HashSet<string>(current.Where(k => !previous.Contains(k)), StringComparer.Ordinal);

    // 계정 카드가 한도(5개)에 찼는지
    public bool IsAccountsAtLimit => Accounts.Count >= 5;
    /// <summary>
    /// This uses the same limit of 5 as IsAccountsAtLimit: with 4 accounts it is true, and with 5
    /// it is false. It is also part of the can-execute check of OpenAddAccountChooserCommand.
    /// </summary>
    public bool CanAddAccount => Accounts.Count < 5;
    
    /// <summary>
    /// An empty string counts as no error, just like null, so clearing the band with either value
    /// hides it.
    /// </summary>
    public bool HasOAuthActionError => !string.IsNullOrEmpty(OAuthActionError);

    public string SettingsTitleText => L("settings.title");
    public string CategoryAccountText => L("settings.accountControl");
    public string CategoryAiText => L("settings.aiControl");
    public string CategoryGeneralText => L("settings.general");
    public string CategoryTouringText => L("settings.touring");
    public string PrimaryBadgeText => L("account.primaryAccount");
    public string LinkedRoleText => L("account.linkedAccount");

    /// <summary>
    /// The token store is not observed for this value, so ReloadAsync raises AccountRefText and
    /// HasAccountRef after each rebuild to pick up a changed reference.
    /// </summary>
    public string AccountRefText
    {
        get
        {
            var accountRef = _accessTokens?.CurrentAccountRef();
            return string.IsNullOrWhiteSpace(accountRef) ? string.Empty : L("account.accountRefLabel", accountRef);
        }
    }

    public bool HasAccountRef => !string.IsNullOrWhiteSpace(_accessTokens?.CurrentAccountRef());
    public string AccountRefHelpText => L("account.accountRefHelp");

    /// <summary>
    /// 계정 종류 배지 — 주소 도메인만으로 제공자를 알 수 없을 때만 Gmail/Outlook/Microsoft 365를 붙인다.
    /// </summary>
    internal static string? AccountKindLabel(string? email, string? provider, string? accountType)
    {
        // Trace: provider " Microsoft " becomes "microsoft" and maps to the "outlook" family. If
        // domain detection also yields "outlook", no badge is shown. Otherwise accountType
        // "organization" gives "Microsoft 365", and any other type gives "Outlook".
        var normalized = provider?.Trim().ToLowerInvariant();
        if (string.IsNullOrEmpty(normalized) || normalized == "custom") return null;
        // Only the four listed provider names map to a family. Any other value, like a blank, null
        // or "custom" provider, gets no badge.
        string? family = normalized switch
        {
            "google" or "gmail" => "google",
            "outlook" or "microsoft" => "outlook",
            _ => null
        };
        if (family == null) return null;
        if (MailProviderPolicy.DetectProviderFromDomain(email) == family) return null;
        if (family == "google") return "Gmail";
        return accountType == "organization" ? "Microsoft 365" : "Outlook";
    }

    /// <summary>
    /// Builds at most two lines: one for a recognized account type and one naming the mailbox.
    /// Example: "organization" with mailbox "team@x" gives two lines joined by a newline. An
    /// unknown type with a blank mailbox returns null.
    /// </summary>
    internal static string? AccountKindTooltip(string? accountType, string? mailbox)
    {
        var lines = new List<string>();
        if (accountType == "organization") lines.Add(L("account.kindHelpOrganization"));
        else if (accountType == "personal") lines.Add(L("account.kindHelpPersonal"));
        if (!string.IsNullOrWhiteSpace(mailbox)) lines.Add(L("account.mailboxAddressHelp", mailbox));
        return lines.Count == 0 ? null : string.Join("\n", lines);
    }

    public string UnlinkText => L("account.remove");
    public string AddGoogleText => L("account.googleAccount");
    public string AddMicrosoftText => L("account.microsoftAccount");
    /// <summary>
    /// This text switches while an OAuth start is pending. The NotifyPropertyChangedFor on
    /// _isOAuthPending is what makes the bound button re-read it.
    /// </summary>
    public string AddAccountText => IsOAuthPending ? L("account.oauth.openingBrowser") : L("account.addAccount");
    public string AddChooseTitleText => L("account.addChooseTitle");
    public string AddChooseSubtitleText => L("account.addChooseSubtitle");
    public string AddGoogleSubText => L("account.googleSub");
    public string AddMicrosoftSubText => L("account.microsoftSub");
    public string AddCustomAccountText => L("account.customDomainAccount");
    public string AddCustomSubText => L("account.customSub");
    public string ChooserCancelText => L("common.cancel");
    public string SignOutText => L("account.signOut");

    /// <summary>
    /// A grace period of zero or less uses the plain confirmation. For example, 30 days uses the
    /// grace text with 30 filled in. In both cases a blank line and the note about documents
    /// follow.
    /// </summary>
    internal static string DeleteConfirmMessage(int graceDays) =>
        (graceDays > 0 ? L("account.deleteConfirmGrace", graceDays) : L("account.deleteConfirm"))
        + System.Environment.NewLine + System.Environment.NewLine + L("account.deleteLeavesDocuments");

    public string ConnectedAccountsText => L("account.connectedAccounts");
    /// <summary>
    /// This substitutes the count into "{0}" by text replacement, not by format arguments.
    /// ReloadAsync raises it after each rebuild, because Accounts changes do not notify this
    /// property.
    /// </summary>
    public string LinkedCountText => L("account.linkedCount").Replace("{0}", Accounts.Count.ToString());
    public string NoAccountsTitleText => L("account.noAccountsTitle");
    public string NoAccountsDescText => L("account.noAccountsDesc");
    public string MaxNoteText => L("account.maxNote");
    public string LogoutHelpText => L("account.logoutHelp");
    public string RemoveHelpText => L("account.removeHelp");
    public string ReauthText => L("account.reauth");
    public string ReauthRequiredText => L("account.reauthRequired");
    public string ReauthHelpText => L("account.reauthHelp");
    public string MailboxLoginHelpText => L("account.mailboxLogin.help");
    public string ReconnectHelpText => L("account.reconnectHelp");
    public string ReconnectCustomText => L("account.reconnectCustom");
    public string ReconnectCustomHelpText => L("account.reconnectCustomHelp");
    public string GrantPermissionText => L("account.grantPermission");
    public string GrantPermissionHelpText => L("account.grantPermissionHelp");
    public string PromoteToOrgText => L("wf.org.promoteToOrg");

    public string AiAutoProcessTitleText => L("ai.autoProcessTitle");
    public string AiAutoProcessDescText => L("ai.autoProcessDesc");
    public string AiAutoProcessDetailText => L("ai.autoProcessDetail");
    public string AiOrgSuggestTitleText => L("ai.orgSuggestTitle");
    public string AiOrgSuggestDescText => L("ai.orgSuggestDesc");
    public string AiOrgSuggestDetailText => L("ai.orgSuggestDetail");

    // 동의 항목
    public string ConsentHeaderText => L("consent.settingsHeader");
    /// <summary>
    /// The consent titles and summaries come from ConsentPrompt, so the settings card shows the
    /// same wording as the consent dialog.
    /// </summary>
    public string ConsentAiMailTitle => ConsentPrompt.TitleOf(ConsentItem.AiMail);
    public string ConsentAiMailSummary => ConsentPrompt.SummaryOf(ConsentItem.AiMail);
    public string ConsentOrgSuggestTitle => ConsentPrompt.TitleOf(ConsentItem.OrgSuggest);
    public string ConsentOrgSuggestSummary => ConsentPrompt.SummaryOf(ConsentItem.OrgSuggest);
    public string ConsentWritingStyleTitle => ConsentPrompt.TitleOf(ConsentItem.WritingStyle);
    public string ConsentWritingStyleSummary => ConsentPrompt.SummaryOf(ConsentItem.WritingStyle);

    /// <summary>
    /// The getter always reads the live consent state. The setter starts ToggleConsentAsync without
    /// awaiting it, so the toggle shows the requested value until OnConsentStateChanged re-raises
    /// the real state.
    /// </summary>
    public bool ConsentAiMail
    {
        get => ConsentPrompt.IsGranted(ConsentItem.AiMail);
        set => _ = ToggleConsentAsync(ConsentItem.AiMail, value);
    }

    public bool ConsentOrgSuggest
    {
        get => ConsentPrompt.IsGranted(ConsentItem.OrgSuggest);
        set => _ = ToggleConsentAsync(ConsentItem.OrgSuggest, value);
    }

    public bool ConsentWritingStyle
    {
        get => ConsentPrompt.IsGranted(ConsentItem.WritingStyle);
        set => _ = ToggleConsentAsync(ConsentItem.WritingStyle, value);
    }

    public string ConsentImprovementAnalysisTitle => ConsentPrompt.TitleOf(ConsentItem.ImprovementAnalysis);
    public string ConsentImprovementAnalysisSummary => ConsentPrompt.SummaryOf(ConsentItem.ImprovementAnalysis);

    public bool ConsentImprovementAnalysis
    {
        get => ConsentPrompt.IsGranted(ConsentItem.ImprovementAnalysis);
        set => _ = ToggleConsentAsync(ConsentItem.ImprovementAnalysis, value);
    }

    // 동의 켜기는 동의 창을 거치고, 끄기는 철회한다. 결과와 무관하게 토글 표시를 다시 읽힌다.
    private async Task ToggleConsentAsync(ConsentItem item, bool on)
    {
        try
        {
            // A request that already matches the stored state does nothing. For example, switching
            // on an item that is already granted opens no consent window.
            if (on != ConsentPrompt.IsGranted(item))
            {
                // EnsureAsync goes through the consent window. Whatever ConsentPrompt holds
                // afterwards is what the toggle shows once the state is re-read below.
                if (on) await ConsentPrompt.EnsureAsync(item);
                else await ConsentPrompt.RevokeAsync(item);
            }
        }
        catch (Exception ex)
        {
            // Only the exception type name is logged, not its message.
            Serilog.Log.Warning("[설정] 동의 바꾸기 실패 on={On} kind={Kind}", on, ex.GetType().Name);
        }
        // This runs after success, after failure and after the no-op case, so a toggle never stays
        // out of step with the stored consent.
        OnConsentStateChanged();
    }

    private void OnConsentStateChanged()
    {
        // This is also the handler for ConsentPrompt.Changed, which can fire off the UI thread, so
        // the property notifications are marshalled to it.
        UiThread.RunOrPost(() =>
        {
            OnPropertyChanged(nameof(ConsentAiMail));
            OnPropertyChanged(nameof(ConsentOrgSuggest));
            OnPropertyChanged(nameof(ConsentWritingStyle));
            OnPropertyChanged(nameof(ConsentImprovementAnalysis));
        });
    }

    public string ImprovementHeaderText => L("ai.improvementHeader");

    // 투어 카드
    public string TouringMailUITitleText => L("touring.mailUIGuideTitle");
    public string TouringMailUIDescText => L("touring.mailUIGuideDesc");
    public string TouringMailUIButtonText => L("touring.mailUIGuideButton");
    public string TouringCalendarTitleText => L("touring.calendarGuideTitle");
    public string TouringCalendarDescText => L("touring.calendarGuideDesc");
    public string TouringCalendarButtonText => L("touring.calendarGuideButton");
    public string TouringNetworkTitleText => L("touring.networkGuideTitle");
    public string TouringNetworkDescText => L("touring.networkGuideDesc");
    public string TouringNetworkButtonText => L("touring.networkGuideButton");
    public string TouringWorkflowTitleText => L("touring.workflowGuideTitle");
    public string TouringWorkflowDescText => L("touring.workflowGuideDesc");
    public string TouringWorkflowButtonText => L("touring.workflowGuideButton");
    public string TouringTutorialTitleText => L("touring.workflowTutorialTitle");
    public string TouringTutorialDescText => L("touring.workflowTutorialDesc");
    public string TouringTutorialButtonText => L("touring.workflowTutorialButton");

    /// <summary>
    /// Raised only through ChooseCategory. Direct SelectedCategory assignments, as in
    /// PrepareForEntry and OpenHostedDomainWizard, do not raise it.
    /// </summary>
    public event EventHandler<SettingsCategory>? CategoryChosen;

    internal void ChooseCategory(SettingsCategory category)
    {
        // Re-selecting the current category neither reassigns it nor raises CategoryChosen.
        if (SelectedCategory == category) return;
        SelectedCategory = category;
        CategoryChosen?.Invoke(this, category);
    }

    /// <summary>화면 진입 시 계정 카테고리로 되돌리고 계정 연결 상태를 비운다.</summary>
    public void PrepareForEntry()
    {
        // _enteringScreen stops OnSelectedCategoryChanged from calling
        // ResetLinkedEmailState(true), so entering the screen does not reload organization and
        // device data. The reset below then runs without those reloads.
        _enteringScreen = true;
        try { SelectedCategory = SettingsCategory.Account; }
        finally { _enteringScreen = false; }
        ResetLinkedEmailState(false);
    }

    // 화면 세대(_linkedViewGen)를 올려 앞 화면에서 시작한 OAuth 결과가 새 화면에 걸리지 않게 한다
    private void ResetLinkedEmailState(bool reloadOrg)
    {
        // Raising the generation makes every OAuth attempt already in flight see a stale gen.
        // Their failure bands are dropped, and their finally block leaves IsOAuthPending alone.
        _linkedViewGen++;
        ShowAddAccountOptions = false;
        // This unlocks the add buttons at once, even when an earlier OAuth start is still running
        // in another generation.
        IsOAuthPending = false;
        OAuthActionError = null;
        Org?.PrepareForEntry();
        // Organization and device data are reloaded only when the account category is entered by
        // switching inside the screen.
        if (reloadOrg) _ = Org?.LoadAsync();
        if (reloadOrg) _ = Devices?.LoadAsync();
    }

    public bool IsAccountSelected => SelectedCategory == SettingsCategory.Account;
    public bool IsAiSelected => SelectedCategory == SettingsCategory.Ai;
    public bool IsGeneralSelected => SelectedCategory == SettingsCategory.General;
    public bool IsTouringSelected => SelectedCategory == SettingsCategory.Touring;
    public bool ShowAccountContent => SelectedCategory == SettingsCategory.Account;
    public bool ShowAiContent => SelectedCategory == SettingsCategory.Ai;
    public bool ShowGeneralContent => SelectedCategory == SettingsCategory.General;
    public bool ShowTouringContent => SelectedCategory == SettingsCategory.Touring;

    /// <summary>
    /// The default arm covers General and any other enum value; HeroDescription and HeroTipText
    /// below follow the same rule.
    /// </summary>
    public string HeroTitle => SelectedCategory switch
    {
        SettingsCategory.Account => L("settings.accountControl"),
        SettingsCategory.Ai => L("settings.aiControl"),
        SettingsCategory.Touring => L("settings.touring"),
        _ => L("settings.general")
    };

    public string HeroDescription => SelectedCategory switch
    {
        SettingsCategory.Account => L("settings.accountHeroDesc"),
        SettingsCategory.Ai => L("settings.aiHeroDesc"),
        SettingsCategory.Touring => L("settings.touringHeroDesc"),
        _ => L("settings.generalHeroDesc")
    };

    public string HeroTipText => SelectedCategory switch
    {
        SettingsCategory.Account => L("settings.accountHeroTip"),
        SettingsCategory.Ai => L("settings.aiHeroTip"),
        SettingsCategory.Touring => L("settings.touringHeroTip"),
        _ => L("settings.generalHeroTip")
    };

    public IAsyncRelayCommand RefreshCommand { get; }
    public IAsyncRelayCommand<UserEntity?> UnlinkCommand { get; }
    public IAsyncRelayCommand<UserEntity?> ToggleMailboxLoginCommand { get; }
    public IAsyncRelayCommand<UserEntity?> ReauthCommand { get; }
    public IAsyncRelayCommand<UserEntity?> ReconnectCustomCommand { get; }
    public IAsyncRelayCommand AddGoogleCommand { get; }
    public IAsyncRelayCommand AddMicrosoftCommand { get; }
    public IRelayCommand AddCustomWizardCommand { get; }

    /// <summary>
    /// Set from outside. While it is null, wizards open in the in-screen WizardSlot instead of as a
    /// modal.
    /// </summary>
    public ICustomEmailWizardHost? WizardHost { get; set; }

    // 마법사 호스트가 있으면 모달로, 없으면 화면 안 슬롯으로 연다
    private void OpenWizard(CustomEmailWizardViewModel wizVm, Action onClosed, string entry)
    {
        // The host is read once, so the whole call uses one choice even if the property is changed
        // meanwhile.
        var host = WizardHost;
        if (host != null)
        {
            host.ShowModal(wizVm, onClosed);
            return;
        }
        WizardSlot.Open(wizVm, onClosed, entry);
    }

    /// <summary>
    /// entry tags where the wizard was opened from: "add" from the chooser, "reconnect" from
    /// ReconnectCustomCommand.
    /// </summary>
    private void OpenCustomWizard(string entry)
    {
        Serilog.Log.Information("[Settings] 계정 추가(custom 마법사) 열기 entry={Entry} — 현재 계정 {Count}개", entry, Accounts.Count);
        var wizVm = AppServices.Require<CustomEmailWizardViewModel>();
        // On close, pending wizard work is abandoned, and then accounts and organization data are
        // reloaded to show any account the wizard saved.
        OpenWizard(wizVm, () =>
        {
            wizVm.AbandonPendingWork();
            _ = ReloadAsync();
            _ = Org.LoadAsync();
        }, entry);
    }

    public IRelayCommand OpenAddAccountChooserCommand { get; }
    public IRelayCommand CloseAddAccountChooserCommand { get; }
    public IRelayCommand DismissOAuthErrorCommand { get; }
    public IRelayCommand SelectAddGoogleCommand { get; }
    public IRelayCommand SelectAddMicrosoftCommand { get; }
    public IRelayCommand SelectAddCustomCommand { get; }
    public IRelayCommand ApplyThemeCommand { get; }
    public IRelayCommand<SettingsCategory> SelectCategoryCommand { get; }
    public IRelayCommand RestartMailUITourCommand { get; }
    public IRelayCommand RestartCalendarTourCommand { get; }
    public IRelayCommand RestartNetworkTourCommand { get; }
    public IRelayCommand RestartWorkflowTourCommand { get; }
    public IRelayCommand StartWorkflowTutorialCommand { get; }
    public IAsyncRelayCommand LogoutCommand { get; }
    public IAsyncRelayCommand DeleteAccountCommand { get; }

    public OrganizationSectionViewModel Org { get; }
    public LoggedInDevicesViewModel Devices { get; }
    public DataExportViewModel DataExport { get; }
    public IAsyncRelayCommand OrgLoadCommand => Org.LoadCommand;

    /// <summary>
    /// ReloadAsync clears and refills this collection, and it fills in display flags on each
    /// UserEntity before adding it.
    /// </summary>
    public ObservableCollection<UserEntity> Accounts { get; } = new();

    /// <summary>
    /// 직전에 본 계정 주소(소문자·trim). null = 첫 적재.
    /// </summary>
    private HashSet<string>? _lastAccountKeys;

    /// <summary>
    /// 방금 연결된 계정 주소 키(NEW 배지).
    /// </summary>
    private HashSet<string> _newlyLinkedKeys = new(StringComparer.Ordinal);

    /// <summary>
    /// This is true only during PrepareForEntry's category assignment.
    /// </summary>
    private bool _enteringScreen;
    /// <summary>
    /// A screen generation counter. StartOAuthWithBannerAsync captures it and acts on its result
    /// only while it is unchanged.
    /// </summary>
    private int _linkedViewGen;

    private static string TrimForLog(string? v) => v?.Trim() ?? "";

    /// <summary>Settings 로그용 이메일 마스킹. 마스킹이 실패해도 예외를 밖으로 내지 않는다.</summary>
    private static string MaskForLog(string? email)
    {
        // Any exception from masking yields a fixed placeholder, so logging a settings event never
        // throws.
        try { return LogPrivacy.MaskEmails(email ?? ""); }
        catch { return "(마스킹 실패)"; }
    }

    // AI 설정(사용자 선호) — <AppDataFolder.Root>/ai-settings.json
    private static string AiPrefPath => System.IO.Path.Combine(Lanrera.Windows.ViewModels.AppDataFolder.Root, "ai-settings.json");

    /// <summary>
    /// 새 메일 자동 처리 켬 — 한 번 읽은 값은 캐시하고, 설정 화면에서 바뀌면 캐시도 함께 바뀐다.
    /// </summary>
    private static bool? _autoProcessCache;
    /// <summary>
    /// The first read loads the file directly. A missing file, a read or parse error, or a null
    /// result all yield true. The value is cached even after a failure, so the file is not read
    /// again. Later changes come only from the instance change handler or LoadAiSettings.
    /// </summary>
    public static bool AutoProcessNewEmailsSetting
    {
        get
        {
            if (_autoProcessCache is bool reading) return reading;
            var settings = true;
            try
            {
                if (File.Exists(AiPrefPath))
                {
                    var dto = JsonSerializer.Deserialize<AiSettingsDto>(File.ReadAllText(AiPrefPath));
                    // A file whose JSON is literally null deserializes to a null dto and falls
                    // back to true. A missing property keeps the DTO default of true.
                    settings = dto?.AutoProcessNewEmails ?? true;
                }
            }
            catch (Exception ex) { Serilog.Log.Warning(ex, "[Settings] ai-settings.json 읽기 실패 — {Key} 기본값 {Fallback} 사용 {Path}", nameof(AutoProcessNewEmails), settings, AiPrefPathForLog); }
            _autoProcessCache = settings;
            return settings;
        }
    }

    /// <summary>
    /// 조직 소속 제안 켬 — 한 번 읽은 값은 캐시하고, 설정 화면에서 바뀌면 캐시도 함께 바뀐다.
    /// </summary>
    private static bool? _orgSuggestCache;
    /// <summary>
    /// This works like AutoProcessNewEmailsSetting, but for the organization-suggestion flag, and
    /// has its own cache.
    /// </summary>
    public static bool OrgMembershipSuggestionsEnabledSetting
    {
        get
        {
            if (_orgSuggestCache is bool reading) return reading;
            var settings = true;
            try
            {
                if (File.Exists(AiPrefPath))
                {
                    var dto = JsonSerializer.Deserialize<AiSettingsDto>(File.ReadAllText(AiPrefPath));
                    settings = dto?.OrgMembershipSuggestionsEnabled ?? true;
                }
            }
            catch (Exception ex) { Serilog.Log.Warning(ex, "[Settings] ai-settings.json 읽기 실패 — {Key} 기본값 {Fallback} 사용 {Path}", nameof(OrgMembershipSuggestionsEnabled), settings, AiPrefPathForLog); }
            _orgSuggestCache = settings;
            return settings;
        }
    }

    /// <summary>
    /// Both flags default to true, so a file that lacks either property leaves that flag on.
    /// </summary>
    private sealed class AiSettingsDto
    {
        public bool AutoProcessNewEmails { get; set; } = true;
        public bool OrgMembershipSuggestionsEnabled { get; set; } = true;
    }

    /// <summary>
    /// Reads through AiPrefFile while _loadingAi is set, so the change handlers update the caches
    /// without saving back. Those handlers run only when a value actually differs, so the two cache
    /// lines below also cover loads that leave the defaults unchanged. After a failure, the caches
    /// get the current property values.
    /// </summary>
    private void LoadAiSettings()
    {
        _loadingAi = true;
        try
        {
            if (File.Exists(AiPrefPath))
            {
                var dto = AiPrefFile.Load();
                if (dto != null)
                {
                    AutoProcessNewEmails = dto.AutoProcessNewEmails;
                    OrgMembershipSuggestionsEnabled = dto.OrgMembershipSuggestionsEnabled;
                }
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "[Settings] ai-settings.json 불러오기 실패 — {Path} (기본값으로 시작)", AiPrefPathForLog);
        }
        finally { _loadingAi = false; }
        // 캐시를 불러온 값에 맞춘다
        _autoProcessCache = AutoProcessNewEmails;
        _orgSuggestCache = OrgMembershipSuggestionsEnabled;
    }

    // 로그용 경로 — 상위 폴더 이름/파일 이름만. 데이터 루트가 잡히지 않은 상황의 이름표.
    private static string AiPrefPathForLog
    {
        // For a path of the form ...\Data\ai-settings.json this gives "Data/ai-settings.json". If
        // building the path throws, a fixed label is returned instead.
        get
        {
            try
            {
                var path = AiPrefPath;
                return System.IO.Path.GetFileName(System.IO.Path.GetDirectoryName(path)) + "/" + System.IO.Path.GetFileName(path);
            }
            catch { return "ai-settings.json (데이터 루트 없음)"; }
        }
    }

    // GuardedJsonFile이 ai-settings.json 읽기·쓰기를 맡는다.
    private GuardedJsonFile<AiSettingsDto>? _aiPrefFile;
    /// <summary>
    /// Created on first use. The path is passed as a function, so each read or save resolves
    /// AiPrefPath at that moment.
    /// </summary>
    private GuardedJsonFile<AiSettingsDto> AiPrefFile => _aiPrefFile ??= new(() => AiPrefPath, tag: "[Settings] ai-settings");

    private void SaveAiSettings()
    {
        try
        {
            // The folder is created before saving, so a first save on a fresh data root does not
            // fail for a missing directory.
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(AiPrefPath)!);
            // Each save writes both flags from the current properties, so changing one flag also
            // rewrites the other.
            var dto = new AiSettingsDto
            {
                AutoProcessNewEmails = AutoProcessNewEmails,
                OrgMembershipSuggestionsEnabled = OrgMembershipSuggestionsEnabled
            };
            // When Save reports failure, the method returns without the success log.
            if (!AiPrefFile.Save(() => dto)) return;
            Serilog.Log.Debug("[Settings] ai-settings.json 저장 — autoProcess={Auto} orgSuggest={Org} {Path}",
                AutoProcessNewEmails, OrgMembershipSuggestionsEnabled, AiPrefPathForLog);
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "[Settings] ai-settings.json 저장 실패 — {Path} autoProcess={Auto} orgSuggest={Org} (다음 실행에 되돌아간다)", AiPrefPathForLog, AutoProcessNewEmails, OrgMembershipSuggestionsEnabled);
        }
    }
    [ObservableProperty]
    private bool _showAddAccountOptions;

    /// <summary>별도 브라우저에서 Google/Microsoft OAuth 로그인이 시작되는 중인지 — 단추 잠금·진행 안내.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(AddAccountText))]
    private bool _isOAuthPending;

    /// <summary>
    /// 계정 작업 실패 사유 — null이면 오류 띠를 숨긴다.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasOAuthActionError))]
    private string? _oAuthActionError;

    /// <summary>
    /// The default enum value until PrepareForEntry or a category command assigns one.
    /// </summary>
    [ObservableProperty]
    private SettingsCategory _selectedCategory;

    /// <summary>
    /// Matches the category that PrepareForEntry selects.
    /// </summary>
    public const SettingsCategory EntryCategory = SettingsCategory.Account;

    [ObservableProperty]
    private bool _autoProcessNewEmails = true;

    /// <summary>
    /// true인 동안 값이 파일에서 들어온 것이다 — 변경 콜백이 다시 파일에 쓰지 않게 막는다.
    /// </summary>
    private bool _loadingAi = false;

    [ObservableProperty]
    private bool _orgMembershipSuggestionsEnabled = true;

    /// <summary>
    /// Initialized from the theme manager's effective mode at construction. The theme changes only
    /// when ApplyThemeCommand runs.
    /// </summary>
    [ObservableProperty]
    private bool _useDarkMode = Lanrera.Windows.Theme.Customization.LanreraThemeManager.Shared.EffectiveIsDark;

    [ObservableProperty]
    private bool _telemetryOptIn = true;

    [ObservableProperty]
    private string _selectedLanguage = "ko";

    public CustomEmailWizardSlot WizardSlot { get; } = new();

    /// <summary>
    /// Order matters here. The sub view models come first because the commands, the handlers and
    /// ReloadAsync all use Org. The AI settings load before any command can change them. The
    /// subscriptions come next, and the first account reload starts last without being awaited.
    /// </summary>
    public SettingsViewModel(
        UserManager users,
        AuthManager auth,
        EventBus bus,
        OrgApiClient org)
    {
        _users = users;
        _auth = auth;
        _bus = bus;

        // 조직 화면은 OrganizationSectionViewModel이 맡고, 이 뷰모델은 그 호스트가 된다.
        Org = new OrganizationSectionViewModel(
            org,
            hosting: () => AppServices.Get<Lanrera.Windows.Manager.Auth.HostingApiClient>(),
            host: this);
        // The device and data-export view models get a factory that resolves their client from
        // AppServices on demand.
        Devices = new LoggedInDevicesViewModel(() => AppServices.Get<Lanrera.Windows.Manager.Auth.DeviceSessionsClient>());

        DataExport = new DataExportViewModel(() => AppServices.Get<Lanrera.Windows.Manager.Auth.DataExportClient>(), bus);

        LoadAiSettings();

        RefreshCommand = new AsyncRelayCommand(ReloadAsync);

        // Flow: count unsent outbox items, confirm, unlink with force, reload, show any failure
        // band, then log whether the row actually disappeared.
        UnlinkCommand = new AsyncRelayCommand<UserEntity?>(async (u) =>
        {
            if (u == null) return;

            // 미발송 outbox 건수가 있으면 확인 문장에 경고를 덧붙인다
            var pendingCount = await PendingOutboxCountAsync(u.Email);
            var message = L("account.unlinkConfirmMessage", u.Email);
            // Only a positive count adds the warning. The -1 that marks a failed lookup shows the
            // plain confirmation.
            if (pendingCount > 0)
                message += System.Environment.NewLine + System.Environment.NewLine
                    + L("account.reconnectCustomOutboxWarning", pendingCount);

            // A declined confirmation ends the command with nothing changed.
            if (!IrreversibleConfirm.Ask("settings.account.unlink", L("account.unlinkConfirmTitle"), message, L("account.remove")))
                return;

            Serilog.Log.Information("[Settings] 계정 연동 해제 요청 — {Email} provider={Provider} primary={Primary} 미발송={Pending}",
                LogPrivacy.MaskEmails(u.Email), u.Provider, u.IsPrimary, pendingCount);
            // The list is reloaded before UnlinkNotice sets the band, and ReloadAsync does not
            // clear OAuthActionError, so the band stays visible.
            var result = await _auth.UnlinkEmailAsync(u.Email, force: true);
            await ReloadAsync();
            UnlinkNotice(result);
            // The address comparison ignores case, so a row that stays only with different casing
            // still counts as not removed.
            if (Accounts.Any(a => string.Equals(a.Email, u.Email, StringComparison.OrdinalIgnoreCase)))
                Serilog.Log.Warning("[Settings] 계정 연동 해제 후에도 목록에 남아 있음 — {Email} (accounts={Count})", LogPrivacy.MaskEmails(u.Email), Accounts.Count);
            else
                Serilog.Log.Information("[Settings] 계정 연동 해제 반영 — {Email} (accounts={Count})", LogPrivacy.MaskEmails(u.Email), Accounts.Count);
        });

        ToggleMailboxLoginCommand = new AsyncRelayCommand<UserEntity?>(async (u) =>
        {
            // ReloadAsync sets CanToggleMailboxLogin to false for primary accounts and for
            // accounts whose permission is unknown.
            if (u == null || !u.CanToggleMailboxLogin) return;
            // This requests the opposite of the row's current permission.
            var outcome = await _users.SetMailboxLoginAllowedAsync(u.Email, !u.IsMailboxLoginAllowed);
            switch (outcome)
            {
                case MailboxLoginChange.Changed:
                    break;
                default:
                {
                    // A shared-mailbox refusal gets its own message. Every other outcome that is
                    // not Changed uses the generic failure text.
                    var key = outcome == MailboxLoginChange.SharedMailbox
                        ? "account.mailboxLogin.sharedRefused"
                        : "account.mailboxLogin.failed";
                    // 실패는 토스트로 알린다. 표시 경로가 없으면 조용히 넘어간다
                    try
                    {
                        var present = TelemetryRuntime.PresentError;
                        // If no error presenter is registered, the failure is not shown at all.
                        present?.Invoke(new ErrorUIPresentation(ErrorUISurface.Toast, L(key), null, null, null, null, false));
                    }
                    catch (Exception ex) { Serilog.Log.Warning("[Settings] 메일함 로그인 바꾸기 — 토스트 실패 cause={Kind}", ex.GetType().Name); }
                    break;
                }
            }
            // 성공·실패 모두 목록을 다시 읽는다
            await ReloadAsync();
        });

        // OAuth 계정 재연결 — 저장된 제공자가 outlook/microsoft면 Microsoft, 아니면 Google로 다시 로그인한다
        ReauthCommand = new AsyncRelayCommand<UserEntity?>(async (u) =>
        {
            if (u == null) return;
            // Example: stored provider "Outlook" or "MICROSOFT" gives Microsoft. Anything else,
            // including null, gives Google.
            var provider = string.Equals(u.Provider, "outlook", StringComparison.OrdinalIgnoreCase)
                || string.Equals(u.Provider, "microsoft", StringComparison.OrdinalIgnoreCase)
                ? AuthManager.Provider.Microsoft
                : AuthManager.Provider.Google;
            // A second start while one is pending is ignored, so two browser logins cannot run for
            // the same screen.
            if (IsOAuthPending)
            {
                Serilog.Log.Information("[Settings] 계정 재연결 무시 — 앞 OAuth 시작이 도는 중 {Email}", LogPrivacy.MaskEmails(u.Email));
                return;
            }
            Serilog.Log.Information("[Settings] 계정 재연결(OAuth) 요청 — {Email} stored={Stored} → {Provider}",
                LogPrivacy.MaskEmails(u.Email), u.Provider, provider.ToString());
            // Passing the row's address turns the login into a reconnect of that account.
            await StartOAuthWithBannerAsync(provider, u.Email);
        });

        // custom(IMAP/SMTP) 계정 재연결 — 확인 후 기존 계정을 제거하고 custom 마법사를 다시 연다.
        // 서버 해제가 실패하면 마법사를 열지 않는다.
        ReconnectCustomCommand = new AsyncRelayCommand<UserEntity?>(async (u) =>
        {
            if (u == null) return;

            int pendingCount = await PendingOutboxCountAsync(u.Email);
            var reconnectMessage = L("account.reconnectCustomConfirmMessage", u.Email);
            if (pendingCount > 0)
                reconnectMessage += System.Environment.NewLine + System.Environment.NewLine
                    + L("account.reconnectCustomOutboxWarning", pendingCount);

            // Cancel is the default choice (index 1). Only index 0 proceeds, so any other return
            // value is treated as cancel.
            var choice = UserPrompt.Ask(L("account.reconnectCustomConfirmTitle"), reconnectMessage,
                new[]
                {
                    new PromptChoice(L("account.reconnectCustomConfirmAction"), PromptRole.Destructive),
                    new PromptChoice(L("common.cancel"), PromptRole.Cancel)
                }, 1);
            if (choice != 0)
            {
                Serilog.Log.Information("[Settings] custom 재연결 취소 {Email} (미발송 outbox={Pending})",
                    LogPrivacy.MaskEmails(u.Email), pendingCount);
                return;
            }

            ActionSensor.Log("settings.account_reconnect_custom", null, "Settings", "LinkedEmailView", "", ErrorLevel.Info, null, null);
            Serilog.Log.Information("[Settings] custom 재연결 진행 — 계정 제거 후 마법사 재진입 {Email} (미발송 outbox={Pending})",
                LogPrivacy.MaskEmails(u.Email), pendingCount);

            // A ServerFailed result shows the band and stops before the wizard. LocalPartial
            // continues without a band here.
            var unlink = await _auth.UnlinkEmailAsync(u.Email, force: true);
            if (unlink == UnlinkResult.ServerFailed) { UnlinkNotice(unlink); return; }
            // The reauth mark is cleared only once the local record for the address is gone.
            if (await _users.GetAsync(u.Email) == null) AccountReauthRegistry.Shared.Clear(u.Email);
            await ReloadAsync();
            // The wizard opens after the reload, so the removed account is no longer listed while
            // it is re-entered.
            OpenCustomWizard("reconnect");
        });

        AddGoogleCommand = new AsyncRelayCommand(() => StartAddAccountAsync(AuthManager.Provider.Google));
        AddMicrosoftCommand = new AsyncRelayCommand(() => StartAddAccountAsync(AuthManager.Provider.Microsoft));
        AddCustomWizardCommand = new RelayCommand(() => OpenCustomWizard("add"));

        // The chooser opens only below the five-account limit and while no OAuth start is pending.
        // ReloadAsync and OnIsOAuthPendingChanged re-evaluate this.
        OpenAddAccountChooserCommand = new RelayCommand(() => ShowAddAccountOptions = true, () => CanAddAccount && !IsOAuthPending);
        CloseAddAccountChooserCommand = new RelayCommand(() => ShowAddAccountOptions = false);
        DismissOAuthErrorCommand = new RelayCommand(() => OAuthActionError = null);
        // The chooser is hidden first. The follow-up command runs through WizardSlot once the
        // chooser has closed. Only the custom path clears the search.
        SelectAddGoogleCommand = new RelayCommand(() =>
        {
            ShowAddAccountOptions = false;
            WizardSlot.RunAfterChooserCloses(() => AddGoogleCommand.Execute(null), clearSearch: false);
        });
        SelectAddMicrosoftCommand = new RelayCommand(() =>
        {
            ShowAddAccountOptions = false;
            WizardSlot.RunAfterChooserCloses(() => AddMicrosoftCommand.Execute(null), clearSearch: false);
        });
        SelectAddCustomCommand = new RelayCommand(() =>
        {
            ShowAddAccountOptions = false;
            WizardSlot.RunAfterChooserCloses(() => AddCustomWizardCommand.Execute(null), clearSearch: true);
        });
        // Applies whatever UseDarkMode currently holds: true gives Dark, false gives Light.
        ApplyThemeCommand = new RelayCommand(() => Lanrera.Windows.Theme.Customization.LanreraThemeManager.Shared.ApplyMode(UseDarkMode ? Lanrera.Windows.Theme.Customization.LanreraThemeMode.Dark : Lanrera.Windows.Theme.Customization.LanreraThemeMode.Light));

        // 카테고리 선택 커맨드
        SelectCategoryCommand = new RelayCommand<SettingsCategory>(ChooseCategory);

        // 투어 다시 보기
        RestartMailUITourCommand = new RelayCommand(() => { TourManager.Shared.RestartAndRoute(Lanrera.Windows.Views.Tour.TourKind.MainUI); });
        RestartCalendarTourCommand = new RelayCommand(() => { TourManager.Shared.RestartAndRoute(Lanrera.Windows.Views.Tour.TourKind.Calendar); });
        RestartNetworkTourCommand = new RelayCommand(() => { TourManager.Shared.RestartAndRoute(Lanrera.Windows.Views.Tour.TourKind.Network); });
        RestartWorkflowTourCommand = new RelayCommand(() => { TourManager.Shared.RestartAndRoute(Lanrera.Windows.Views.Tour.TourKind.Workflow); });

        StartWorkflowTutorialCommand = new RelayCommand(() => TourManager.Shared.StartWorkflowTutorial());

        // 로그아웃 선택 — 기기 로그아웃 / 영구 계정 삭제 / 취소
        LogoutCommand = new AsyncRelayCommand(async () =>
        {
            // Cancel is the default (index 2). Index 0 signs out the device, index 1 goes on to
            // deletion, and any other value does nothing.
            var choice = UserPrompt.Ask(L("account.signOut"), L("account.signOutMessage"),
                new[]
                {
                    new PromptChoice(L("account.deviceLogout"), PromptRole.Destructive),
                    new PromptChoice(L("account.permanentDeletion"), PromptRole.Destructive),
                    new PromptChoice(L("common.cancel"), PromptRole.Cancel)
                }, 2);

            switch (choice)
            {
                case 0: // 기기 로그아웃
                    ActionSensor.Log("logout", null, "LinkedEmail", "Settings", "", ErrorLevel.Info, null, null);
                    Serilog.Log.Information("[Settings] 로그아웃 선택 — 기기 로그아웃 (accounts={Count})", Accounts.Count);
                    // A false result is only logged, and no message is shown to the user.
                    if (!await _auth.SignOutAsync())
                        Serilog.Log.Error("[Settings] 기기 로그아웃 — 서버 정리 실패, 이 기기만 정리됨 (server=false)");
                    break;
                case 1: // 영구 계정 삭제 — 2차 확인은 DeleteAccountCommand가 받는다
                    Serilog.Log.Information("[Settings] 로그아웃 선택 — 영구 계정 삭제(2차 확인으로)");
                    // DeleteAccountCommand is assigned further down this constructor. This lambda
                    // reads it only when the command runs, and that second confirmation then
                    // applies.
                    if (DeleteAccountCommand != null) await DeleteAccountCommand.ExecuteAsync(null);
                    break;
            }
        });

        // 영구 계정 삭제 — 유예 기간 안내를 담은 확인 후 진행
        DeleteAccountCommand = new AsyncRelayCommand(async () =>
        {
            // The grace period is read from AuthManager at the moment the prompt opens.
            var choice = UserPrompt.Ask(L("account.permanentDeletion"), DeleteConfirmMessage(_auth.AccountDeletionGraceDays),
                new[]
                {
                    new PromptChoice(L("account.deleteAccount"), PromptRole.Destructive),
                    new PromptChoice(L("common.cancel"), PromptRole.Cancel)
                }, 1);
            if (choice != 0) return;

            ActionSensor.Log("settings.account_delete_permanent", null, "Settings", "LinkedEmailView", "", ErrorLevel.Info, null, null);
            Serilog.Log.Information("[Settings] 영구 계정 삭제 확인 — 진행 (accounts={Count})", Accounts.Count);
            // Only failure is handled here, with a single OK prompt. What happens after success is
            // left to AuthManager.
            if (!await _auth.DeleteAccountAsync(default, true))
            {
                Serilog.Log.Warning("[Settings] 영구 계정 삭제 실패 — 실패 안내 표시(로컬 데이터 보존 여부는 AuthManager 줄 참고)");
                UserPrompt.Ask(L("account.deleteFailedTitle"), L("account.deleteFailedMessage"),
                    new[] { new PromptChoice(L("common.ok"), PromptRole.Prominent) }, 0);
            }
        });

        // ── 계정 연동 이벤트 리스너 바인딩 ──
        // 이메일 연결·로그인 완료 시 계정 목록을 다시 읽고 조직 정보를 초기화·재요청한다
        _linkSub = bus.On<EmailLinkCompleted>()
            .Select(e => (AppEvent)e)
            .Merge(bus.On<LoginCompleted>().Select(e => (AppEvent)e))
            .ObserveOn(UiThread.Scheduler)
            .Subscribe(evt =>
            {
                // The returned tasks are not awaited. The account reload, organization reset and
                // organization reload start one after another on the UI scheduler.
                ReloadAsync();
                Org.Reset();
                Org.LoadAsync();
            });

        // 세션 종료 → 조직 정보 초기화
        _orgResetSub = bus.On<SessionExpired>().ObserveOn(UiThread.Scheduler).Subscribe(_ => Org.Reset());

        // 조직 초대 수락·거절 → 조직 정보 갱신
        _orgInviteSub = bus.On<OrgInviteAccepted>().ObserveOn(UiThread.Scheduler).Subscribe(_ => Org.OnInviteAcceptedAsync());
        // A declined invitation only reloads organization data, while an accepted one goes through
        // Org.OnInviteAcceptedAsync.
        _orgInviteDeclinedSub = bus.On<OrgInviteDeclined>().ObserveOn(UiThread.Scheduler).Subscribe(_ => Org.LoadAsync());

        // 재인증 필요 표시·동의·계정 표시 정보가 바뀌면 화면을 갱신한다
        AccountReauthRegistry.Shared.Changed += OnReauthRegistryChanged;
        ConsentPrompt.Changed += OnConsentStateChanged;
        // The identity cache handler is attached only when the token store resolved, and Dispose
        // detaches it under the same check.
        if (_accessTokens != null)
            _accessTokens.IdentityCacheUpdated += OnIdentityCacheUpdated;

        // 언어 전환 시 모든 바인딩 텍스트를 다시 읽힌다
        if (Loc != null)
        {
            Loc.LanguageDidChange += (_, _) =>
            {
                // An empty property name tells bindings that every property changed, so all
                // localized text is read again.
                OnPropertyChanged(string.Empty);
                Org.NotifyLanguageChanged();
            };
        }

        // Not awaited, so the constructor returns before the first list is loaded.
        _ = ReloadAsync();
    }

    /// <summary>
    /// Account addition passes a null target, which StartOAuthWithBannerAsync treats as a new
    /// account.
    /// </summary>
    private async Task StartAddAccountAsync(AuthManager.Provider provider)
    {
        // 앞 OAuth 시작이 도는 중이면 무시한다
        if (IsOAuthPending)
        {
            Serilog.Log.Information("[Settings] 계정 추가 무시 — 앞 OAuth 시작이 도는 중 provider={Provider}", provider.ToString());
            return;
        }
        Serilog.Log.Information("[Settings] 계정 추가(OAuth) 시작 — provider={Provider} 현재 계정 {Count}개", provider, Accounts.Count);
        await StartOAuthWithBannerAsync(provider, targetEmail: null);
    }

    /// <summary>
    /// OAuth 로그인 시작(계정 추가·재연결 공용). targetEmail은 재연결 대상(계정 추가는 null).
    /// 시작 실패는 오류 띠로 알리되, 시작했던 화면 세대(gen)가 그대로일 때만 띠를 걸고 잠금을 푼다.
    /// </summary>
    private async Task StartOAuthWithBannerAsync(AuthManager.Provider provider, string? targetEmail)
    {
        // The generation captured here decides at the end whether this attempt may show errors and
        // release the lock.
        int gen = _linkedViewGen;
        // The buttons lock and any earlier error band is cleared before the browser opens.
        IsOAuthPending = true; OAuthActionError = null;
        try
        {
            // A sensor failure is logged and does not stop the login.
            try { AuthSessionSensor.LoginAttempt("LinkedEmailView", "Settings/LinkedEmail"); }
            catch (Exception ex) { Serilog.Log.Debug(ex, "[Settings] 로그인 시도 센서 기록 실패 — 무시"); }

            // forEmailLinking true and a non-null targetEmail make this a reconnect for that address.
            // For a new account targetEmail is null.
            var result = await _auth.StartLoginDetailedAsync(provider, forEmailLinking: true, targetEmail: targetEmail);
            // A start that did not happen reports its reason in the log. The band is set only if
            // the screen was not re-entered meanwhile.
            if (!result.Started)
            {
                // A missing failure reason is logged as a browser-open failure.
                var reasonName = LoginFailureText.ReasonCode(result.Failure ?? LoginUrlFailure.BrowserOpenFailed);
                Serilog.Log.Warning("[Settings] OAuth 시작 실패 — 띠로 알린다 provider={Provider} reauth={Reauth} reason={Reason} status={Status}", provider, targetEmail != null, reasonName, result.Status);
                if (IsCurrentLinkedView(gen, "oauth_start"))
                    OAuthActionError = LoginFailureText.Message(result);
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "[Settings] OAuth 시작 예외 provider={Provider} code={Code}", provider, ActionLog.Code(ex));
            // An exception gets the generic sign-in failure text, under the same generation check.
            if (IsCurrentLinkedView(gen, "oauth_start"))
                OAuthActionError = L("onboard.signInFailed");
        }
        finally
        {
            // 자기 화면 세대에서만 잠금을 푼다 — 그사이 새로 열린 화면의 단추를 앞 시도가 풀지 않게
            if (gen == _linkedViewGen) IsOAuthPending = false;
        }
    }

    /// <summary>
    /// 계정 연동 해제 결과 중 실패·부분 정리를 오류 띠로 알린다.
    /// </summary>
    internal void UnlinkNotice(UnlinkResult result)
    {
        // Only the two failure results set a band. Any other result returns early and leaves an
        // existing band as it is.
        string? key = result switch
        {
            UnlinkResult.ServerFailed => "account.unlinkServerFailed",
            UnlinkResult.LocalPartial => "account.unlinkLocalPartial",
            _ => null
        };
        if (key == null) return;
        Serilog.Log.Warning("[Settings] 계정 연동 해제 결과를 띠로 알림 result={Result}", result.ToString());
        OAuthActionError = L(key);
    }

    /// <summary>
    /// 결과를 받을 화면 세대인지 — 아니면 띠를 걸지 않는다.
    /// </summary>
    private bool IsCurrentLinkedView(int gen, string action)
    {
        // A stale generation is logged and rejected, and no band is set.
        if (gen == _linkedViewGen) return true;
        Serilog.Log.Information("[Settings] 화면이 새로 열려 앞 화면의 결과를 띠로 걸지 않는다 — action={Action}", action);
        return false;
    }

    /// <summary>
    /// 해당 계정의 미발송 outbox 건수. 조회 실패는 -1.
    /// </summary>
    private static Task<int> PendingOutboxCountAsync(string email)
        => PendingOutboxCountAsync(email, () => AppServices.Get<OutboxStore>());

    /// <summary>
    /// 미발송 outbox 건수 — 저장소를 주입받는 판. 주소가 비었거나 저장소가 없거나 조회가 실패하면 -1.
    /// </summary>
    internal static async Task<int> PendingOutboxCountAsync(string email, Func<OutboxStore?> resolveStore)
    {
        // Every failure path, like a blank address, no registered store or a thrown lookup, yields
        // -1. Callers add the outbox warning only for a positive count.
        if (string.IsNullOrWhiteSpace(email)) return -1;
        try
        {
            var store = resolveStore();
            // The count is the number of pending entries that PendingMetaAsync returns for the
            // address.
            return store == null ? -1 : (await store.PendingMetaAsync(email)).Count;
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "[Settings] outbox 대기 건수 조회 실패 {Email} — 건수 미표시(경고는 그대로)", LogPrivacy.MaskEmails(email));
            return -1;
        }
    }

    /// <summary>
    /// 재인증 필요 표시가 바뀌면 계정 목록을 다시 읽는다.
    /// </summary>
    private void OnReauthRegistryChanged(string email, bool marked)
        => UiThread.RunOrPost(() => _ = ReloadAsync());

    /// <summary>
    /// 계정 표시 정보 캐시가 갱신되면 계정 목록을 다시 읽는다.
    /// </summary>
    private void OnIdentityCacheUpdated()
        => UiThread.RunOrPost(() => _ = ReloadAsync());

    /// <summary>
    /// Detaches registry, consent and identity handlers and disposes the four bus subscriptions.
    /// Each step that is wrapped in try/catch lets the remaining cleanup run even if that step
    /// throws.
    /// </summary>
    public void Dispose()
    {
        try { AccountReauthRegistry.Shared.Changed -= OnReauthRegistryChanged; } catch { }
        ConsentPrompt.Changed -= OnConsentStateChanged;
        if (_accessTokens != null)
        {
            try { _accessTokens.IdentityCacheUpdated -= OnIdentityCacheUpdated; } catch { }
        }
        try { _linkSub?.Dispose(); } catch { }
        try { _orgResetSub?.Dispose(); } catch { }
        try { _orgInviteSub?.Dispose(); } catch { }
        try { _orgInviteDeclinedSub?.Dispose(); } catch { }
        // Finalization is suppressed, matching the usual pattern for a disposable class.
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// 연결된 계정 목록을 다시 읽고 행마다 재인증·재연결·종류 배지·메일함 로그인 상태를 채운다.
    /// </summary>
    public async Task ReloadAsync()
    {
        // New-row detection trace: if the previous keys are {a} and the current keys are {a, b},
        // then b is new. On the first call the previous set is null, so nothing is new.
        var linked = await _users.GetLinkedEmailsAsync();
        // OfType drops the null keys of blank addresses, so those rows never count as new.
        var keys = new HashSet<string>(linked.Select(u => AccountRowKey(u.Email)).OfType<string>(), StringComparer.Ordinal);
        _newlyLinkedKeys = NewlyLinkedKeys(_lastAccountKeys, keys);
        _lastAccountKeys = keys;

        // The collection is emptied and refilled each time, so the bindings see a full rebuild
        // rather than per-row updates.
        Accounts.Clear();
        foreach (var u in linked)
        {
            u.IsReauthRequired = AccountReauthRegistry.Shared.IsMarked(u.Email);
            // Password-auth providers cannot reconnect through OAuth. CanReconnect then also acts
            // as the OAuth flag for the permissions-granted text.
            u.CanReconnect = !MailProviderPolicy.UsesPasswordAuth(u.Provider);
            (string? accountType, string? mailbox) display = _accessTokens == null
                ? (null, null)
                : _accessTokens.AccountDisplay(u.Email);
            // With no token store, the account type is null, so Microsoft providers get the
            // "Outlook" badge and the tooltip carries no lines.
            u.AccountKindBadge = AccountKindLabel(u.Email, u.Provider, display.accountType);
            u.AccountKindTooltip = AccountKindTooltip(display.accountType, display.mailbox);
            u.ShowsPermissionsGranted = ShowsPermissionsGranted(u.IsReauthRequired, u.CanReconnect);
            // Example: an unknown permission (null) shows as off and cannot be toggled, and a
            // primary account can never be toggled, whatever it reports.
            bool? allowed = _accessTokens?.MailboxLoginAllowedFor(u.Email);
            u.CanToggleMailboxLogin = allowed.HasValue && !u.IsPrimary;
            u.IsMailboxLoginAllowed = allowed.GetValueOrDefault();
            u.MailboxLoginLabel = L(allowed.GetValueOrDefault() ? "account.mailboxLogin.on" : "account.mailboxLogin.off");
            Accounts.Add(u);
        }

        // These properties derive from Accounts or from the token store, and none of them is
        // notified by collection changes, so they are raised here.
        OnPropertyChanged(nameof(AccountRefText));
        OnPropertyChanged(nameof(HasAccountRef));
        OnPropertyChanged(nameof(IsAccountsEmpty));
        OnPropertyChanged(nameof(IsAccountsAtLimit));
        OnPropertyChanged(nameof(CanAddAccount));
        OnPropertyChanged(nameof(LinkedCountText));
        // The add chooser's limit check depends on the new count.
        OpenAddAccountChooserCommand.NotifyCanExecuteChanged();
        // The organization section re-evaluates which linked accounts it can promote.
        Org.RefreshPromotable();
    }

    /// <summary>
    /// Pending start and end both change whether the chooser may open.
    /// </summary>
    partial void OnIsOAuthPendingChanged(bool value)
        => OpenAddAccountChooserCommand.NotifyCanExecuteChanged();

    /// <summary>
    /// Logs the old and new value for user-made changes. Changes loaded from the file are not
    /// logged.
    /// </summary>
    partial void OnAutoProcessNewEmailsChanging(bool value)
    {
        if (!_loadingAi)
            Serilog.Log.Information("[Settings] AI 설정 변경 — {Key}: {Old} → {New} (file={Path})",
                nameof(AutoProcessNewEmails), AutoProcessNewEmails, value, AiPrefPathForLog);
    }

    /// <summary>
    /// The static cache follows every change, including loaded ones, but only user changes are
    /// written to the file.
    /// </summary>
    partial void OnAutoProcessNewEmailsChanged(bool value)
    {
        _autoProcessCache = value;
        if (_loadingAi) return;
        SaveAiSettings();
    }

    partial void OnOrgMembershipSuggestionsEnabledChanging(bool value)
    {
        if (!_loadingAi)
            Serilog.Log.Information("[Settings] AI 설정 변경 — {Key}: {Old} → {New} (file={Path})",
                nameof(OrgMembershipSuggestionsEnabled), OrgMembershipSuggestionsEnabled, value, AiPrefPathForLog);
    }

    /// <summary>
    /// A user change is also pushed to the suggestion manager so it applies at once. During a load
    /// this step is skipped along with the save.
    /// </summary>
    partial void OnOrgMembershipSuggestionsEnabledChanged(bool value)
    {
        _orgSuggestCache = value;
        if (_loadingAi) return;
        SaveAiSettings();
        OrgMembershipSuggestionManager.Shared.ApplySuggestionsEnabledSetting();
    }

    /// <summary>
    /// Every category-derived property is raised, and the wizard slot is told the new category.
    /// Switching into Account, except during screen entry, clears the OAuth state and reloads
    /// organization and device data.
    /// </summary>
    partial void OnSelectedCategoryChanged(SettingsCategory value)
    {
        OnPropertyChanged(nameof(IsAccountSelected));
        OnPropertyChanged(nameof(IsAiSelected));
        OnPropertyChanged(nameof(IsGeneralSelected));
        OnPropertyChanged(nameof(IsTouringSelected));
        OnPropertyChanged(nameof(ShowAccountContent));
        OnPropertyChanged(nameof(ShowAiContent));
        OnPropertyChanged(nameof(ShowGeneralContent));
        OnPropertyChanged(nameof(ShowTouringContent));
        OnPropertyChanged(nameof(HeroTitle));
        OnPropertyChanged(nameof(HeroDescription));
        OnPropertyChanged(nameof(HeroTipText));
        WizardSlot.OnCategoryChanged(value);
        if (value == SettingsCategory.Account && !_enteringScreen)
            ResetLinkedEmailState(true);
    }

    #region 조직 조작 — IOrgSectionHost

    // 조직 화면에 넘기는 연결 계정 목록
    IReadOnlyList<UserEntity> IOrgSectionHost.LinkedAccounts => Accounts;

    /// <summary>
    /// 조직 메일함(IMAP/SMTP) 저장 — 저장에 성공하면 EmailLinkCompleted를 발행해 목록 갱신으로 이어지게 한다.
    /// </summary>
    async Task<bool> IOrgSectionHost.SaveOrgMailboxAsync(
        string email, string imapHost, int imapPort, string smtpHost, int smtpPort, string password)
    {
        // 저장 전에 새 계정인지 판정한다. 판정 실패는 기존 계정으로 친다.
        bool isNewAccount;
        // Newness is decided before saving, because the save itself would create the record. A
        // lookup failure is treated as an existing account.
        try { isNewAccount = (await _users.GetAsync(email)) == null; }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "[Settings] 조직 메일함 새 계정 판정 실패 — 추가 계정 동기화 화면 없이 간다 {Type}", ex.GetType().Name);
            isNewAccount = false;
        }

        // A failed save returns false without publishing any event.
        if (!await _users.SaveCustomDomainAccountAsync(
                email, imapHost, imapPort, smtpHost, smtpPort, password, null))
            return false;

        // The published event reaches _linkSub, which reloads accounts and organization data. A
        // publish failure is logged, and the save still counts as successful.
        try { _bus.Publish(new EmailLinkCompleted(email, isNewAccount)); }
        catch (Exception ex) { Serilog.Log.Warning(ex, "[Settings] 조직 메일함 EmailLinkCompleted 발행 실패 — 계정은 재시작 시 동기화 {Type}", ex.GetType().Name); }
        return true;
    }

    /// <summary>조직 화면의 요청으로 계정 목록을 다시 읽는다.</summary>
    Task IOrgSectionHost.ReloadAccountsAsync() => ReloadAsync();

    /// <summary>
    /// 조직 호스팅 도메인 연결 — custom 마법사를 조직 ID와 함께 HostedInput 단계로 연다.
    /// </summary>
    void IOrgSectionHost.OpenHostedDomainWizard(string orgId)
    {
        // The organization ID is set and the wizard jumps to the hosted-input step before it is
        // shown.
        var wizVm = AppServices.Require<CustomEmailWizardViewModel>();
        wizVm.OrgId = orgId;
        wizVm.GoToStepCommand.Execute(WizardStep.HostedInput);
        // The in-screen slot sits on the Account page: without a modal host, the wizard is shown there.
        if (WizardHost == null) SelectedCategory = SettingsCategory.Account;
        // On close, this does the same cleanup as OpenCustomWizard, with the entry tag
        // "org_domain".
        OpenWizard(wizVm, () =>
        {
            wizVm.AbandonPendingWork();
            // 닫힌 뒤 계정 목록과 조직 정보를 다시 읽는다
            _ = ReloadAsync();
            _ = Org.LoadAsync();
        }, "org_domain");
    }

    #endregion
}
