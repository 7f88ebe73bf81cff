/*
 * Runs the organization section of the settings screen. It loads the user's first organization
 * with its members, domains, outstanding invites and shared addresses, and runs row actions on
 * them through the org API client; a hosting client, looked up on each use, creates a personal
 * mailbox and registers a domain. Raw server lists sit in private fields, and the Rebuild methods
 * turn them into observable row collections, again whenever data or the language changes. Two
 * counters guard async work: a load generation drops answers from superseded LoadAsync calls, and
 * a view generation, raised by PrepareForEntry, drops results of actions started before the
 * section was entered again. Most successful actions end by calling LoadAsync so the rows match
 * the server, and ActiveSheet keeps at most one dialog open at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lanrera.Windows.AppStatus;
using Lanrera.Windows.AppStatus.Sensors;
using Lanrera.Windows.Manager.Auth;
using Lanrera.Windows.Manager.Networking;
using Lanrera.Windows.Models;
using Lanrera.Windows.Utilities;
using Lanrera.Windows.ViewModels;
using Serilog;

namespace Lanrera.Windows.Views.Settings;

/// <summary>설정의 조직 섹션 화면 상태 — 조직·멤버·도메인·초대·공유 주소의 로드와 동작.</summary>
public sealed partial class OrganizationSectionViewModel : ObservableObject
{
    /// <summary>
    /// Used by Host, which puts this value in place of blank IMAP or SMTP hosts.
    /// IsLanreraHostedAccount also uses it: a password-auth account counts as hosted when its
    /// lowercased IMAP host contains this text.
    /// </summary>
    internal const string LanreraMailHost = "mail.lanrera.example";

    /// <summary>
    /// Client for every organization call: the section and manage-sheet reads, invites, member and
    /// shared-address actions, ownership transfers and organization creation.
    /// </summary>
    private readonly OrgApiClient _org;

    /// <summary>내 조직 주소 만들기·조직용 전환에 쓰는 호스팅 클라이언트 — 쓸 때마다 꺼낸다(없으면 null).</summary>
    private readonly Func<HostingApiClient?> _hosting;

    /// <summary>
    /// The hosting settings screen. It supplies the linked accounts, saves a mailbox to this
    /// device, reloads accounts after such a save, and opens the hosted-domain wizard.
    /// </summary>
    private readonly IOrgSectionHost _host;

    /// <summary>로드 세대 — 겹친 로드의 늦은 응답이 화면을 덮어쓰지 않게 한다.</summary>
    private int _loadGen;

    /// <summary>
    /// 조직 섹션 현재 세대 — 화면에 들어갈 때마다(<see cref="PrepareForEntry"/>) 한 칸 올린다. 앞 화면에서 시작한 동작의 결과가 새 화면을 덮지 못하게 거른다.
    /// </summary>
    private int _viewGen;

    /// <summary>소유권 넘기기 제안 원본.</summary>
    private OrgOwnershipTransfer? _rawTransfer;

    /// <summary>
    /// Members exactly as the server last returned them, replaced as a whole on each load.
    /// RebuildMembers makes rows from them, and RefreshTransferState looks up the transfer target
    /// here by member ref.
    /// </summary>
    private List<OrgMember> _rawMembers = new();
    /// <summary>
    /// Invites addressed to the current user, kept only when they carry an invite id, because
    /// accept and decline send that id. DeclineInviteAsync also reads the organization name from
    /// here for its confirmation text.
    /// </summary>
    private List<OrgPendingInvite> _rawMyInvites = new();

    /// <summary>도메인 상태 원본(서버).</summary>
    private List<OrgDomain> _rawDomains = new();

    /// <summary>도메인 상태 로드 실패 시 보여 줄 비(非)권위 임시 칩 목록.</summary>
    private List<string> _orgDomainFallback = new();

    /// <summary>조직 관리 시트의 멤버 원본.</summary>
    private List<OrgMember> _rawManageMembers = new();

    /// <summary>조직 도메인 이름(상태 + 임시 칩) — 조직용 전환 후보를 거를 때 쓴다.</summary>
    private readonly HashSet<string> _orgDomainNames = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Set true by LoadAsync when an organization is found and cleared by ResetOrgOnly. Together
    /// with MyRole and MemberCount it decides which of leave, delete and the owner hints the
    /// section offers.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(ShowNoOrgCard), nameof(CanLeaveOrg), nameof(ShowOwnerLeaveHint), nameof(CanDeleteOrg), nameof(ShowOwnerDeleteHint))]
    private bool hasOrg;

    /// <summary>
    /// Becomes true only after a whole LoadAsync has run, whether it succeeded or failed, and Reset
    /// clears it again. Until then ShowsNoOrgCard stays false even though HasOrg is false.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(ShowNoOrgCard))]
    private bool _checked;

    /// <summary>
    /// Id of the loaded organization, null when there is none. Every section action returns early
    /// when this is empty, and actions copy it into a local before awaiting.
    /// </summary>
    [ObservableProperty]
    private string? orgId;

    /// <summary>
    /// TransferToMeBodyText formats this name but is not notified by it, so LoadAsync raises that
    /// property by hand after setting both.
    /// </summary>
    [ObservableProperty]
    private string orgName = "";

    /// <summary>
    /// Takes the summary's count, or the loaded member count when the summary gives zero. An owner
    /// may delete only at exactly 1; at any other count the owner sees the leave hint, and above 1
    /// the delete hint as well.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(MemberCountBadgeText), nameof(CanDeleteOrg), nameof(ShowOwnerDeleteHint), nameof(ShowOwnerLeaveHint))]
    private int memberCount;

    /// <summary>
    /// Parsed from the summary by SessionTokenManager.ParsePurgeAfter. While it is set, a notice
    /// shows this date formatted for the current UI culture.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(OwnerDeletionNoticeText), nameof(HasOwnerDeletionNotice))]
    private DateTimeOffset? ownerDeletionPendingUntil;

    /// <summary>
    /// Banner text for the last failed section action. Each action clears it when it starts, Reset
    /// clears it, and failures fill it from the generic text or from one of the detail-to-text
    /// helpers.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(HasActionError))]
    private string? actionError;

    /// <summary>
    /// Success note shown after a shared-address password rotation. It is cleared before each
    /// rotation and on entry to the section.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(HasSharedNotice))]
    private string? sharedNotice;

    /// <summary>나에게 온 초대 — 수락 중.</summary>
    [ObservableProperty][NotifyCanExecuteChangedFor(nameof(AcceptInviteCommand))]
    private bool acceptingInvite;

    /// <summary>재초대 진행 중(섹션에서 한 번에 하나).</summary>
    [ObservableProperty][NotifyCanExecuteChangedFor(nameof(ResendInviteCommand))]
    private bool resendingInvite;

    /// <summary>
    /// Hosted column: hosted domains with a non-blank name from the server statuses, or every
    /// non-blank fallback chip when no statuses loaded.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<string> HostedDomains { get; } = new();

    /// <summary>
    /// Non-hosted domains, each labelled as pending verification when its status is "pending" in
    /// any case, and as externally hosted otherwise.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<OrgDomainRow> DegradedDomains { get; } = new();

    /// <summary>표시용 멤버 행 컬렉션.</summary>
    public System.Collections.ObjectModel.ObservableCollection<OrgMemberRow> Members { get; } = new();

    /// <summary>대기 초대 행 collection.</summary>
    public System.Collections.ObjectModel.ObservableCollection<OrgPendingInviteRow> PendingInvites { get; } = new();

    /// <summary>공유 주소 행 collection.</summary>
    public System.Collections.ObjectModel.ObservableCollection<OrgSharedAddressRow> SharedAddresses { get; } = new();

    /// <summary>나에게 온 초대 행 collection.</summary>
    public System.Collections.ObjectModel.ObservableCollection<OrgMyInviteRow> MyInvites { get; } = new();

    /// <summary>조직 관리 시트의 멤버 행 collection.</summary>
    public System.Collections.ObjectModel.ObservableCollection<OrgManageMemberRow> ManageMembers { get; } = new();

    /// <summary>이 기기에 연결 중인 공유 주소의 localpart — 연결 중 표시.</summary>
    [ObservableProperty][NotifyCanExecuteChangedFor(nameof(ConnectSharedCommand))][NotifyPropertyChangedFor(nameof(IsConnectingShared))]
    private string? connectingShared;

    /// <summary>
    /// Role text from the summary. The helpers trim it and compare it without case, and an owner
    /// counts as a manager too, so "Owner " gives both CanManagePeople and IsOwner.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(CanManagePeople), nameof(IsOwner), nameof(CanLeaveOrg), nameof(ShowOwnerLeaveHint), nameof(CanDeleteOrg), nameof(ShowOwnerDeleteHint))]
    private string? myRole;

    /// <summary>
    /// One lock shared by every action that goes through RunPeopleActionAsync. Each such command's
    /// can-execute and each method's guard check it, so these actions cannot overlap.
    /// </summary>
    [ObservableProperty][NotifyCanExecuteChangedFor(nameof(CancelInviteCommand), nameof(DeclineInviteCommand), nameof(RemoveMemberCommand), nameof(DeleteSharedCommand), nameof(RotateSharedCommand), nameof(OfferTransferCommand), nameof(LeaveOrgCommand), nameof(AcceptTransferCommand), nameof(DeclineTransferCommand), nameof(CancelTransferCommand), nameof(DeleteOrgCommand))]
    private bool peopleBusy;

    /// <summary>
    /// Copied from the raw transfer's ToMe flag by RefreshTransferState; false when there is no
    /// transfer.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(TransferToMeBodyText))]
    private bool hasTransferToMe;

    /// <summary>
    /// True when a transfer exists that is not addressed to this user; RefreshTransferState derives
    /// it.
    /// </summary>
    [ObservableProperty]
    private bool hasTransferOffered;

    /// <summary>
    /// Built by RefreshTransferState from the target member's display address, or from an empty
    /// string when the target is not among the loaded members.
    /// </summary>
    [ObservableProperty]
    private string transferOfferedText = "";

    /// <summary>조직용 전환 후보 — 조직 도메인이 아닌 Lanrera 호스팅 계정 email.</summary>
    [ObservableProperty]
    private IReadOnlySet<string> promotableEmails = new HashSet<string>();

    /// <summary>지금 보이는 조직 대화 상자 — 한 번에 하나만.</summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(IsManageSheet), nameof(IsInviteSheet), nameof(IsSharedCreateSheet), nameof(IsMyAddressSheet), nameof(IsConvertSheet))]
    private OrgSheet activeSheet = OrgSheet.None;

    /// <summary>
    /// The invite sheet's address. Its command enables on any non-empty text, but SendInviteAsync
    /// trims it and sends nothing when the result is empty.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(CanSendInvite))][NotifyCanExecuteChangedFor(nameof(SendInviteCommand))]
    private string inviteEmail = "";

    /// <summary>
    /// Set after a successful send. The sheet stays open and clears the address so the user can
    /// send another invite.
    /// </summary>
    [ObservableProperty]
    private bool inviteSent;

    [ObservableProperty][NotifyCanExecuteChangedFor(nameof(SendInviteCommand))][NotifyPropertyChangedFor(nameof(CanSendInvite))]
    private bool inviteSending;

    [ObservableProperty][NotifyPropertyChangedFor(nameof(HasInviteError))]
    private string? inviteError;

    [ObservableProperty][NotifyPropertyChangedFor(nameof(CanCreateShared))][NotifyCanExecuteChangedFor(nameof(CreateSharedCommand))]
    private string sharedLocalpart = "";

    [ObservableProperty][NotifyPropertyChangedFor(nameof(CanCreateShared))][NotifyCanExecuteChangedFor(nameof(CreateSharedCommand))]
    private bool sharedBusy;

    [ObservableProperty][NotifyPropertyChangedFor(nameof(HasSharedError))]
    private string? sharedError;

    [ObservableProperty][NotifyPropertyChangedFor(nameof(HasSharedCreds))]
    private string? sharedCreatedEmail;

    [ObservableProperty]
    private string? sharedCreatedPassword;

    /// <summary>
    /// Localpart typed for the user's own organization address. CreateMyAddressAsync trims and
    /// lowercases it before building the address on the first hosted domain.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(CanCreateMyAddress))][NotifyCanExecuteChangedFor(nameof(CreateMyAddressCommand))]
    private string myAddrLocalpart = "";

    [ObservableProperty][NotifyPropertyChangedFor(nameof(CanCreateMyAddress))][NotifyCanExecuteChangedFor(nameof(CreateMyAddressCommand))]
    private bool myAddrBusy;

    [ObservableProperty][NotifyPropertyChangedFor(nameof(HasMyAddrError))]
    private string? myAddrError;

    /// <summary>조직용 전환 대상 도메인.</summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(ConvertSubText))]
    private string convertDomain = "";

    /// <summary>전환 대상 조직 id — null 이면 "새로 만들기" 모드.</summary>
    [ObservableProperty][NotifyCanExecuteChangedFor(nameof(ConvertCommand))]
    [NotifyPropertyChangedFor(nameof(ConvertHasExistingOrg), nameof(CanConvertNow))]
    private string? convertExistingOrgId;

    /// <summary>
    /// Name shown when the convert sheet attaches the domain to the current organization; null in
    /// create-new mode.
    /// </summary>
    [ObservableProperty]
    private string? convertExistingOrgName;

    /// <summary>새로 만들 조직명 — 기존 조직을 골랐으면 안 쓴다.</summary>
    [ObservableProperty][NotifyCanExecuteChangedFor(nameof(ConvertCommand))]
    [NotifyPropertyChangedFor(nameof(CanConvertNow))]
    private string convertOrgName = "";

    /// <summary>
    /// While a conversion runs, CanConvertNow is false and the command stays disabled, so the same
    /// domain cannot be submitted twice.
    /// </summary>
    [ObservableProperty][NotifyCanExecuteChangedFor(nameof(ConvertCommand))]
    [NotifyPropertyChangedFor(nameof(CanConvertNow))]
    private bool convertBusy;

    /// <summary>
    /// Set on any conversion failure. Both a missing hosting client and an API error end in the
    /// same text.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(HasConvertError))]
    private string? convertError;

    /// <summary>
    /// While true, both ManageShowCreate and ManageShowOrg are false, so the manage sheet shows
    /// neither the create panel nor the organization panel.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(ManageShowCreate), nameof(ManageShowOrg))]
    private bool manageLoading;

    /// <summary>
    /// Filled by the manage sheet's own read or by a successful create there, independent of the
    /// section's HasOrg.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(ManageShowCreate), nameof(ManageShowOrg))]
    private bool manageHasOrg;

    /// <summary>
    /// Organization id used by the manage sheet's invite and member reload. It is kept apart from
    /// OrgId because the sheet runs its own GetMineAsync.
    /// </summary>
    [ObservableProperty]
    private string? manageOrgId;

    [ObservableProperty]
    private string manageOrgName = "";

    /// <summary>
    /// Manage sheet error. ManageErrorText picks the no-session text for status 401 and the generic
    /// text for everything else, including exceptions that are not OrgApiException.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(ManageHasError))]
    private string? manageError;

    /// <summary>새 조직 이름 — 만들기 안내 화면.</summary>
    [ObservableProperty][NotifyCanExecuteChangedFor(nameof(ManageCreateCommand))]
    [NotifyPropertyChangedFor(nameof(ManageCanCreate))]
    private string manageNewName = "";

    /// <summary>추가(초대) 대화창 — 받는 이메일.</summary>
    [ObservableProperty][NotifyCanExecuteChangedFor(nameof(ManageInviteCommand))]
    [NotifyPropertyChangedFor(nameof(ManageCanInvite))]
    private string manageInviteEmail = "";

    /// <summary>추가(초대) 대화창 — 받는 쪽 아이디.</summary>
    [ObservableProperty][NotifyCanExecuteChangedFor(nameof(ManageInviteCommand))]
    [NotifyPropertyChangedFor(nameof(ManageCanInvite))]
    private string manageInviteLocalpart = "";

    /// <summary>조직 관리 진행 중 — 단추 잠금.</summary>
    [ObservableProperty][NotifyCanExecuteChangedFor(nameof(ManageCreateCommand), nameof(ManageInviteCommand))]
    [NotifyPropertyChangedFor(nameof(ManageCanCreate), nameof(ManageCanInvite),
        nameof(ManageCreateButtonText), nameof(ManageInviteButtonText))]
    private bool manageSubmitting;

    /// <summary>번역 — 앱 서비스의 LocalizationManager.</summary>
    private static LocalizationManager? Loc => ViewModels.AppServices.Get<LocalizationManager>();
    /// <summary>
    /// Falls back to the key itself when no LocalizationManager is registered or when the manager
    /// returns null.
    /// </summary>
    private static string L(string key) => Loc?.L(key) ?? key;
    /// <summary>
    /// Without a manager the arguments are dropped and the raw key is returned unformatted.
    /// </summary>
    private static string L(string key, params object[] args) => Loc?.L(key, args) ?? key;

    /// <summary>
    /// Wires up every command. The can-execute lambdas repeat the busy flags and Can* properties,
    /// and the NotifyCanExecuteChangedFor attributes on those fields make the buttons re-check when
    /// the fields change.
    /// </summary>
    public OrganizationSectionViewModel(OrgApiClient org, Func<HostingApiClient?> hosting, IOrgSectionHost host)
    {
        _org = org;
        _hosting = hosting;
        _host = host;
        LoadCommand = new AsyncRelayCommand(LoadAsync);
        // The row argument is ignored by can-execute: one accept at a time for the whole section,
        // not one per row.
        AcceptInviteCommand = new AsyncRelayCommand<OrgMyInviteRow>(AcceptInviteAsync, _ => !AcceptingInvite);
        ResendInviteCommand = new AsyncRelayCommand<OrgPendingInviteRow>(ResendInviteAsync, _ => !ResendingInvite);
        // ConnectingShared holds the localpart being connected, so a second connect on any row is
        // refused until it clears.
        ConnectSharedCommand = new AsyncRelayCommand<OrgSharedAddressRow>(ConnectSharedAsync, _ => ConnectingShared == null);
        AddDomainCommand = new RelayCommand(OpenAddDomain);
        DismissActionErrorCommand = new RelayCommand(() => ActionError = null);
        OpenManageCommand = new RelayCommand(OpenManage);
        OpenInviteCommand = new RelayCommand(OpenInvite);
        OpenSharedCreateCommand = new RelayCommand(OpenSharedCreate);
        CloseSheetCommand = new RelayCommand(CloseSheet);
        // Checks IsNullOrEmpty and not whitespace, so a blank-looking address enables the button;
        // SendInviteAsync then trims it and returns.
        SendInviteCommand = new AsyncRelayCommand(SendInviteAsync, () => !string.IsNullOrEmpty(InviteEmail) && !InviteSending);
        CreateSharedCommand = new AsyncRelayCommand(CreateSharedAsync, () => !string.IsNullOrWhiteSpace(SharedLocalpart) && !SharedBusy);
        CreateMyAddressCommand = new AsyncRelayCommand(CreateMyAddressAsync, () => !string.IsNullOrWhiteSpace(MyAddrLocalpart) && !MyAddrBusy);
        // Delegates to CanConvertNow, which the convert fields notify, so the button follows the
        // same rule as the sheet's display state.
        ConvertCommand = new AsyncRelayCommand(ConvertAsync, () => CanConvertNow);
        ManageCreateCommand = new AsyncRelayCommand(ManageCreateAsync, () => !string.IsNullOrWhiteSpace(ManageNewName) && !ManageSubmitting);
        ManageInviteCommand = new AsyncRelayCommand(ManageInviteAsync,
            () => !string.IsNullOrWhiteSpace(ManageInviteEmail) && !string.IsNullOrWhiteSpace(ManageInviteLocalpart) && !ManageSubmitting);
        // The parameter is the linked account email picked from PromotableEmails; BeginConvert
        // takes its domain.
        PromoteToOrgCommand = new RelayCommand<string>(BeginConvert);
        // This command and every command after it share the PeopleBusy lock and go through
        // RunPeopleActionAsync.
        CancelInviteCommand = new AsyncRelayCommand<OrgPendingInviteRow>(CancelInviteAsync, _ => !PeopleBusy);
        DeclineInviteCommand = new AsyncRelayCommand<OrgMyInviteRow>(DeclineInviteAsync, _ => !PeopleBusy);
        RemoveMemberCommand = new AsyncRelayCommand<OrgMemberRow>(RemoveMemberAsync, _ => !PeopleBusy);
        DeleteSharedCommand = new AsyncRelayCommand<OrgSharedAddressRow>(DeleteSharedAsync, _ => !PeopleBusy);
        RotateSharedCommand = new AsyncRelayCommand<OrgSharedAddressRow>(RotateSharedAsync, _ => !PeopleBusy);
        OfferTransferCommand = new AsyncRelayCommand<OrgMemberRow>(OfferTransferAsync, _ => !PeopleBusy);
        LeaveOrgCommand = new AsyncRelayCommand(LeaveOrgAsync, () => !PeopleBusy);
        AcceptTransferCommand = new AsyncRelayCommand(AcceptTransferAsync, () => !PeopleBusy);
        DeclineTransferCommand = new AsyncRelayCommand(DeclineTransferAsync, () => !PeopleBusy);
        CancelTransferCommand = new AsyncRelayCommand(CancelTransferAsync, () => !PeopleBusy);
        DeleteOrgCommand = new AsyncRelayCommand(DeleteOrgAsync, () => !PeopleBusy);
    }

    // ── 표시 상태 ─────────────────────────────────────────────
    public bool ShowNoOrgCard => ShowsNoOrgCard(HasOrg, Checked);
    public bool HasActionError => !string.IsNullOrEmpty(ActionError);
    public bool HasSharedNotice => !string.IsNullOrEmpty(SharedNotice);
    public bool IsConnectingShared => ConnectingShared != null;
    public bool HasNoDomains => HostedDomains.Count == 0 && DegradedDomains.Count == 0;
    public bool HasHostedDomains => HostedDomains.Count > 0;
    public bool HasDegradedDomains => DegradedDomains.Count > 0;
    /// <summary>
    /// True only when the server returned no domain statuses but chips exist, meaning the hosted
    /// column is showing chips from the summary or the member response rather than verified
    /// statuses.
    /// </summary>
    public bool DomainsFromFallback => _rawDomains.Count == 0 && _orgDomainFallback.Count > 0;
    public bool HasNoMembers => Members.Count == 0;
    public bool HasPendingInvites => PendingInvites.Count > 0;
    public bool HasSharedAddresses => SharedAddresses.Count > 0;
    public bool HasMyInvites => MyInvites.Count > 0;
    public bool CanManagePeople => IsManagerRole(MyRole);
    public bool IsOwner => IsOwnerRole(MyRole);
    /// <summary>
    /// Owners cannot leave; they must transfer ownership first, which is also what LeaveErrorText
    /// reports for owner_must_transfer.
    /// </summary>
    public bool CanLeaveOrg => HasOrg && !IsOwner;
    /// <summary>
    /// Shows for an owner at any count other than 1. Example: 3 members gives the leave hint and
    /// the delete hint but no delete button; 0, which happens when the summary says 0 and the
    /// member load fails, gives only the leave hint.
    /// </summary>
    public bool ShowOwnerLeaveHint => HasOrg && IsOwner && MemberCount != 1;
    /// <summary>
    /// Only a sole owner, with MemberCount exactly 1, may delete; DeleteOrgAsync checks this again
    /// before confirming.
    /// </summary>
    public bool CanDeleteOrg => HasOrg && IsOwner && MemberCount == 1;
    public bool ShowOwnerDeleteHint => HasOrg && IsOwner && MemberCount > 1;

    // ── 문구 ─────────────────────────────────────────────────
    public string SectionTitleText => L("wf.org.sectionTitle");
    /// <summary>
    /// Count 1 uses the singular key; every other count, 0 included, is formatted into the plural
    /// key.
    /// </summary>
    public string MemberCountBadgeText => MemberCount != 1
        ? L("wf.org.memberCountBadge", MemberCount)
        : L("wf.org.memberCountBadgeOne");
    /// <summary>
    /// Formats the pending date with AccountDeletionPendingPrompt.DateText in the culture the
    /// LocalizationManager reports, or is empty when no deletion is pending.
    /// </summary>
    public string OwnerDeletionNoticeText => OwnerDeletionPendingUntil is { } until
        ? L("wf.org.ownerDeletionPending", AccountDeletionPendingPrompt.DateText(until, LocalizationManager.CurrentCultureFor(Loc)))
        : string.Empty;
    public bool HasOwnerDeletionNotice => OwnerDeletionPendingUntil is not null;
    public string InviteButtonText => L("wf.org.inviteButton");
    public string MyInviteTitleText => L("wf.org.myInviteTitle");
    public string AcceptInviteText => L("wf.org.acceptInvite");
    public string SharedDomainsLabelText => L("wf.org.sharedDomainsLabel");
    public string NoDomainsText => L("wf.org.noDomains");
    public string HostedBadgeText => L("wf.org.domainLanreraHostedBadge");
    public string AddDomainButtonText => L("wf.org.addDomainButton");
    public string AddDomainSubText => L("wf.org.addDomainSub");
    public string MembersLabelText => L("wf.org.membersLabel");
    public string NoMembersText => L("wf.org.noMembers");
    public string CoreAccountLabelText => L("wf.org.coreAccountLabel");
    public string NoOrgMailText => L("wf.org.noOrgMail");
    public string ResendInviteText => L("wf.org.resendInvite");
    public string InvitePendingText => L("wf.org.invitePending");
    public string SharedAddressesLabelText => L("wf.org.sharedAddressesLabel");
    public string SharedConnectText => L("wf.org.sharedAddressConnect");
    public string SharedCreateButtonText => L("wf.org.sharedAddressCreateButton");
    public string SectionEmptyTitleText => L("wf.org.sectionEmptyTitle");
    public string SectionEmptySubText => L("wf.org.sectionEmptySub");
    public string CancelInviteText => L("wf.org.cancelInvite");
    public string DeclineInviteText => L("wf.org.declineInvite");
    public string MyInviteLoginNoticeText => L("wf.org.myInviteLoginNotice");
    public string RemoveMemberText => L("wf.org.removeMember");
    public string DeleteSharedText => L("wf.org.deleteShared");
    public string RotateSharedText => L("wf.org.rotateShared");
    public string SharedPasswordPendingText => L("wf.org.sharedPasswordPending");
    public string LeaveOrgText => L("wf.org.leave");
    public string OwnerLeaveHintText => L("wf.org.ownerLeaveHint");
    public string DeleteOrgText => L("wf.org.deleteOrg");
    public string DeleteOrgNotSoloText => L("wf.org.deleteOrgNotSolo");
    public string OfferTransferText => L("wf.org.offerTransfer");
    public string CancelTransferText => L("wf.org.cancelTransfer");
    public string TransferToMeTitleText => L("wf.org.transferToMeTitle");
    /// <summary>
    /// Reads OrgName, which does not notify this property; LoadAsync and hasTransferToMe raise it
    /// instead.
    /// </summary>
    public string TransferToMeBodyText => L("wf.org.transferToMeBody", OrgName);
    public string AcceptTransferText => L("wf.org.acceptTransfer");
    public string DeclineTransferText => L("wf.org.declineTransfer");

    // ── 대화 상자 상태 ──────────────────────────────────
    public bool IsManageSheet => ActiveSheet == OrgSheet.Manage;
    public bool IsInviteSheet => ActiveSheet == OrgSheet.Invite;
    public bool IsSharedCreateSheet => ActiveSheet == OrgSheet.SharedCreate;
    public bool IsMyAddressSheet => ActiveSheet == OrgSheet.MyAddress;
    public bool IsConvertSheet => ActiveSheet == OrgSheet.Convert;
    /// <summary>
    /// Same rule as SendInviteCommand's can-execute, exposed for binding.
    /// </summary>
    public bool CanSendInvite => !string.IsNullOrEmpty(InviteEmail) && !InviteSending;
    public bool HasInviteError => !string.IsNullOrEmpty(InviteError);
    public bool HasSharedCreds => SharedCreatedEmail != null;
    public bool HasSharedError => !string.IsNullOrEmpty(SharedError);
    public bool CanCreateShared => !string.IsNullOrWhiteSpace(SharedLocalpart) && !SharedBusy;
    public bool HasMyAddrError => !string.IsNullOrEmpty(MyAddrError);
    public bool CanCreateMyAddress => !string.IsNullOrWhiteSpace(MyAddrLocalpart) && !MyAddrBusy;
    /// <summary>
    /// FirstHostedDomain tries server statuses first, then the first non-blank chip. With neither,
    /// "@" plus null gives just "@", and the create methods refuse with the no-hosted-domain text.
    /// </summary>
    public string AtHostedDomainText => "@" + FirstHostedDomain(_rawDomains, _orgDomainFallback);
    public bool ConvertHasExistingOrg => ConvertExistingOrgId != null;
    /// <summary>
    /// Example: existing id "o1" with an empty name gives true; no id with a name of only spaces
    /// gives false; any case gives false while ConvertBusy is true.
    /// </summary>
    public bool CanConvertNow => CanConvert(ConvertExistingOrgId, ConvertOrgName, ConvertBusy);
    public bool HasConvertError => !string.IsNullOrEmpty(ConvertError);
    public string ConvertSubText => L("wf.org.promoteConfirmSub", ConvertDomain);
    public bool ManageShowCreate => !ManageLoading && !ManageHasOrg;
    public bool ManageShowOrg => !ManageLoading && ManageHasOrg;
    public bool ManageHasError => !string.IsNullOrEmpty(ManageError);
    public bool ManageHasNoMembers => ManageMembers.Count == 0;
    public bool ManageCanCreate => !string.IsNullOrWhiteSpace(ManageNewName) && !ManageSubmitting;
    public bool ManageCanInvite => !string.IsNullOrWhiteSpace(ManageInviteEmail) && !string.IsNullOrWhiteSpace(ManageInviteLocalpart) && !ManageSubmitting;
    /// <summary>
    /// Counts the manage sheet's rows, not MemberCount, so it reflects the manage sheet's own
    /// member read.
    /// </summary>
    public string ManageMemberCountText => L("wf.org.memberCount", ManageMembers.Count);
    /// <summary>
    /// Button text switches while submitting; ManageSubmitting notifies both button texts.
    /// </summary>
    public string ManageCreateButtonText => ManageSubmitting ? L("wf.org.creating") : L("wf.org.createButton");
    public string ManageInviteButtonText => ManageSubmitting ? L("wf.org.inviting") : L("wf.org.inviteButton");
    public string InviteTitleText => L("wf.org.inviteTitle");
    public string InviteSubtitleText => L("wf.org.inviteSubtitleV2");
    public string InviteEmailLabelText => L("wf.org.inviteEmailLabel");
    public string InviteEmailPlaceholderText => L("wf.org.inviteEmailPlaceholder");
    public string InviteSentText => L("wf.org.inviteSent");
    public string CloseText => L("common.close");
    public string CancelText => L("common.cancel");
    public string DoneText => L("common.done");
    public string SharedCreateTitleText => L("wf.org.sharedAddressCreateTitle");
    public string SharedCreateSubText => L("wf.org.sharedAddressCreateSub");
    public string SharedPasswordLabelText => L("wf.org.sharedAddressPasswordLabel");
    public string SharedPasswordNoteText => L("wf.org.sharedAddressPasswordNote");
    public string LocalpartPlaceholderText => L("wf.org.sharedAddressLocalpartPlaceholder");
    public string CreateAddressTitleText => L("wf.org.createAddressTitle");
    public string CreateAddressButtonText => L("wf.org.createAddressButton");
    public string PromoteConfirmTitleText => L("wf.org.promoteConfirmTitle");
    public string AddToExistingOrgText => L("wf.org.addToExistingOrg");
    public string CreateOrgForPromoteTitleText => L("wf.org.createOrgForPromoteTitle");
    public string NamePlaceholderText => L("wf.org.namePlaceholder");
    public string PromoteToOrgText => L("wf.org.promoteToOrg");
    public string ManageTitleText => L("wf.org.title");
    public string ManageSubtitleText => L("wf.org.subtitle");
    public string LoadingText => L("wf.org.loading");
    public string CreateTitleText => L("wf.org.createTitle");
    public string CreateDescText => L("wf.org.createDesc");
    public string InviteLocalpartPlaceholderText => L("wf.org.inviteLocalpartPlaceholder");

    // ── 명령 ─────────────────────────────────────────────────
    public IAsyncRelayCommand LoadCommand { get; }
    public IAsyncRelayCommand<OrgMyInviteRow> AcceptInviteCommand { get; }
    public IAsyncRelayCommand<OrgPendingInviteRow> ResendInviteCommand { get; }
    public IAsyncRelayCommand<OrgSharedAddressRow> ConnectSharedCommand { get; }
    public IRelayCommand AddDomainCommand { get; }
    public IRelayCommand DismissActionErrorCommand { get; }
    public IRelayCommand OpenManageCommand { get; }
    public IRelayCommand OpenInviteCommand { get; }
    public IRelayCommand OpenSharedCreateCommand { get; }
    public IRelayCommand CloseSheetCommand { get; }
    public IAsyncRelayCommand SendInviteCommand { get; }
    public IAsyncRelayCommand CreateSharedCommand { get; }
    public IAsyncRelayCommand CreateMyAddressCommand { get; }
    public IAsyncRelayCommand ConvertCommand { get; }
    public IAsyncRelayCommand ManageCreateCommand { get; }
    public IAsyncRelayCommand ManageInviteCommand { get; }
    public IRelayCommand<string> PromoteToOrgCommand { get; }
    public IAsyncRelayCommand<OrgPendingInviteRow> CancelInviteCommand { get; }
    public IAsyncRelayCommand<OrgMyInviteRow> DeclineInviteCommand { get; }
    public IAsyncRelayCommand<OrgMemberRow> RemoveMemberCommand { get; }
    public IAsyncRelayCommand<OrgSharedAddressRow> DeleteSharedCommand { get; }
    public IAsyncRelayCommand<OrgSharedAddressRow> RotateSharedCommand { get; }
    public IAsyncRelayCommand<OrgMemberRow> OfferTransferCommand { get; }
    public IAsyncRelayCommand LeaveOrgCommand { get; }
    public IAsyncRelayCommand AcceptTransferCommand { get; }
    public IAsyncRelayCommand DeclineTransferCommand { get; }
    public IAsyncRelayCommand CancelTransferCommand { get; }
    public IAsyncRelayCommand DeleteOrgCommand { get; }

    // ── 로드 ─────────────────────────────────────────────────
    public async Task LoadAsync()
    {
        // Each call claims a new generation. After every await a mismatch means a newer LoadAsync
        // or Reset has run, and this call stops without touching state.
        var gen = ++_loadGen;
        try
        {
            // The organization list drives the whole section; a failure here lands in the catch
            // below.
            var r = await _org.GetMineAsync();
            if (gen != _loadGen) return;
            // Only the first organization in the response is shown.
            var first = r.Organizations?.FirstOrDefault();
            if (first == null)
            {
                Log.Information("[Org] 내 조직 없음 — 조직 없음 카드");
                // An empty list is a normal no-organization state: org fields are cleared and
                // Checked later lets the no-org card appear.
                ResetOrgOnly();
            }
            else
            {
                HasOrg = true;
                OrgId = first.OrgId;
                OrgName = first.Name ?? "";
                // The summary's owner-deletion value is parsed into a date, or null when none is
                // pending.
                OwnerDeletionPendingUntil = SessionTokenManager.ParsePurgeAfter(first.OwnerDeletionPendingUntil);
                MyRole = first.MyRole;
                // Stored before the details load, because RebuildMembers reads it to hide the
                // offer-ownership buttons while a transfer is pending.
                _rawTransfer = first.OwnershipTransfer;
                OnPropertyChanged(nameof(TransferToMeBodyText));
                // Chips from the summary, blanks removed. Set before LoadDetailsAsync so that
                // method takes domains from the member response only when the summary gave none.
                _orgDomainFallback = (first.Domains ?? new List<string>()).Where(d => !string.IsNullOrWhiteSpace(d)).ToList();
                // Passes the generation so each step inside can stop as soon as a newer load has
                // started.
                await LoadDetailsAsync(first, gen);
                if (gen != _loadGen) return;
            }
        }
        catch (Exception ex)
        {
            // A stale failure is dropped so it cannot wipe what a newer load showed.
            if (gen != _loadGen) return;
            Log.Warning(ex, "[Org] 내 조직 로드 실패 — 정본처럼 조직 없음으로 둔다(띠 없음) status={Status} detail={Detail} {Type}",
                (ex as OrgApiException)?.StatusCode, ApiClient.ErrorTextForLog((ex as OrgApiException)?.Detail) ?? "", ex.GetType().Name);
            // Any load failure shows the no-organization state with no banner; only the log keeps
            // the status and detail.
            ResetOrgOnly();
        }

        // Invites addressed to this user are read whether or not an organization was found, since
        // a user without one can still hold invites.
        List<OrgPendingInvite> invites;
        try
        {
            invites = (await _org.GetPendingForMeAsync()).Invites ?? new();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[Org] 나에게 온 초대 조회 실패 — 카드 없이 간다 status={Status} {Type}", (ex as OrgApiException)?.StatusCode, ex.GetType().Name);
            invites = new();
        }
        // This one generation check covers both the success and the failure path of the invite
        // read.
        if (gen != _loadGen) return;
        // Invites without an id are dropped here because accept and decline cannot address them.
        _rawMyInvites = invites.Where(i => !string.IsNullOrEmpty(i.InviteId)).ToList();
        RebuildMyInvites();
        // Set only at the end of the whole load, so the no-org card waits for both the
        // organization and the invite reads.
        Checked = true;
        // Domain names and linked accounts may have changed, so the convert candidates are counted
        // again.
        RefreshPromotable();
    }

    /// <summary>
    /// Reads members, domain statuses, outstanding invites and shared addresses one after another.
    /// Each read that fails becomes an empty list with a log warning and does not stop the later
    /// reads, and each part is rebuilt before the next await, so the section fills in step by step.
    /// </summary>
    private async Task LoadDetailsAsync(OrgSummary first, int gen)
    {
        var orgId = first.OrgId;
        try
        {
            var m = await _org.GetMembersAsync(orgId);
            if (gen != _loadGen) return;
            _rawMembers = m.Members ?? new();
            // Member-response domains fill the chips only when the summary had none; they never
            // replace chips from the summary.
            if (_orgDomainFallback.Count == 0 && m.Domains is { Count: > 0 } memberDomains)
                _orgDomainFallback = memberDomains.ToList();
        }
        catch (Exception ex)
        {
            if (gen != _loadGen) return;
            Log.Warning(ex, "[Org] 멤버 목록 로드 실패 — 빈 목록(띠 없음) org_id={OrgId} status={Status}", orgId, (ex as OrgApiException)?.StatusCode);
            _rawMembers = new();
        }
        // Example: the summary reports 0 and 4 members loaded, so MemberCount is 4; the summary
        // reports 5, so 5 is kept whatever the list holds.
        MemberCount = first.MemberCount > 0 ? first.MemberCount : _rawMembers.Count;
        // Also refreshes the transfer state, which needs the members just loaded to find the
        // target's address.
        RebuildMembers();

        try
        {
            var d = await _org.GetDomainsAsync(orgId);
            if (gen != _loadGen) return;
            // Empty or missing statuses make SplitDomains fall back to the chips.
            _rawDomains = d.Domains ?? new();
        }
        catch (Exception ex)
        {
            if (gen != _loadGen) return;
            Log.Warning(ex, "[Org] 도메인 목록 로드 실패 org_id={OrgId} status={Status} — 이름만 임시 칩", orgId, (ex as OrgApiException)?.StatusCode);
            // With no statuses the hosted column shows the chips, and DomainsFromFallback becomes
            // true when there are any.
            _rawDomains = new();
        }
        // Also rebuilds the set of organization domain names and recounts the convert candidates.
        RebuildDomains();

        List<OrgInviteRow> invites;
        try
        {
            invites = (await _org.GetInvitesAsync(orgId)).Invites ?? new();
        }
        catch (Exception ex)
        {
            // This catch has no generation check of its own; the check right after the try covers
            // both paths.
            Log.Warning(ex, "[Org] 초대 대기 목록 로드 실패 org_id={OrgId} status={Status} — 행 없이 간다", orgId, (ex as OrgApiException)?.StatusCode);
            invites = new();
        }
        if (gen != _loadGen) return;
        PendingInvites.Clear();
        // Rows without an email are skipped. A missing invite id becomes "", which
        // CancelInviteAsync refuses before asking for confirmation.
        foreach (var i in invites.Where(i => !string.IsNullOrWhiteSpace(i.Email)))
            PendingInvites.Add(new OrgPendingInviteRow(i.InviteId ?? "", i.Email));
        // Changes to an ObservableCollection do not notify computed Has* properties, so each one
        // is raised by hand after its collection changes.
        OnPropertyChanged(nameof(HasPendingInvites));

        List<OrgSharedAddress> shared;
        try
        {
            shared = (await _org.GetSharedAddressesAsync(orgId)).SharedAddresses ?? new();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[Org] 공유 주소 목록 로드 실패 org_id={OrgId} status={Status} — 행 없이 간다", orgId, (ex as OrgApiException)?.StatusCode);
            shared = new();
        }
        if (gen != _loadGen) return;
        SharedAddresses.Clear();
        // Both email and localpart must be present, because connect, delete and rotate address a
        // shared address by its localpart. A missing pending flag counts as false.
        foreach (var s in shared.Where(s => !string.IsNullOrWhiteSpace(s.Email) && !string.IsNullOrWhiteSpace(s.Localpart)))
            SharedAddresses.Add(new OrgSharedAddressRow(s.Email, s.Localpart, s.PasswordChangePending ?? false));
        OnPropertyChanged(nameof(HasSharedAddresses));
        Log.Information("[Org] 조직 섹션 로드 — members={Members} domains={Domains} invites={Invites} shared={Shared}",
            _rawMembers.Count, _rawDomains.Count, PendingInvites.Count, SharedAddresses.Count);
    }

    /// <summary>
    /// Bumps the load generation so any LoadAsync still in flight drops its results. It then clears
    /// the org data, this user's invites, the banner, the checked flag and the open sheet.
    /// </summary>
    public void Reset()
    {
        _loadGen++;
        ResetOrgOnly();
        _rawMyInvites = new();
        RebuildMyInvites();
        ActionError = null;
        // The no-org card stays hidden until the next load completes.
        Checked = false;
        ActiveSheet = OrgSheet.None;
        RefreshPromotable();
    }

    /// <summary>화면에 들어올 때 — 세대를 올리고 모든 상태를 비운다.</summary>
    public void PrepareForEntry()
    {
        // Makes every action started before this entry stale: its IsCurrentView check fails, so it
        // leaves the fresh state below alone.
        _viewGen++;
        Reset();
        // Busy flags are cleared even though older tasks may still be running; those tasks skip
        // their own clean-up once the generation differs.
        AcceptingInvite = false;
        ResendingInvite = false;
        ConnectingShared = null;
        PeopleBusy = false;
        InviteEmail = "";
        InviteSending = false;
        InviteSent = false;
        InviteError = null;
        SharedLocalpart = "";
        SharedBusy = false;
        SharedError = null;
        SharedNotice = null;
        SharedCreatedEmail = null;
        SharedCreatedPassword = null;
        MyAddrLocalpart = "";
        MyAddrBusy = false;
        MyAddrError = null;
        ConvertDomain = "";
        ConvertExistingOrgId = null;
        ConvertExistingOrgName = null;
        ConvertOrgName = "";
        ConvertBusy = false;
        ConvertError = null;
        ManageLoading = false;
        ManageHasOrg = false;
        ManageOrgId = null;
        ManageOrgName = "";
        ManageError = null;
        ManageNewName = "";
        ManageInviteEmail = "";
        ManageInviteLocalpart = "";
        ManageSubmitting = false;
        _rawManageMembers = new();
        RebuildManageMembers();
    }

    /// <summary>
    /// Compares the generation an action captured before awaiting with the current one, and logs
    /// the action name when the result is dropped.
    /// </summary>
    private bool IsCurrentView(int gen, string action)
    {
        if (gen == _viewGen) return true;
        Log.Information("[Org] 화면이 새로 열려 앞 화면의 결과를 버린다 — action={Action}", action);
        return false;
    }

    /// <summary>
    /// Clears only organization-level state. This user's invites, Checked and the open sheet stay
    /// as they are, so a failed or empty load still shows invites.
    /// </summary>
    private void ResetOrgOnly()
    {
        HasOrg = false;
        OrgId = null;
        OrgName = "";
        OwnerDeletionPendingUntil = null;
        MemberCount = 0;
        MyRole = null;
        _rawTransfer = null;
        _rawMembers = new();
        _rawDomains = new();
        _orgDomainFallback = new();
        Members.Clear();
        // With no raw transfer both transfer flags become false and the offered text is built with
        // an empty target.
        RefreshTransferState();
        PendingInvites.Clear();
        SharedAddresses.Clear();
        // Empty lists clear both domain columns and the domain-name set, and the rebuild recounts
        // convert candidates.
        RebuildDomains();
        OnPropertyChanged(nameof(HasNoMembers));
        OnPropertyChanged(nameof(HasPendingInvites));
        OnPropertyChanged(nameof(HasSharedAddresses));
    }

    /// <summary>다른 곳에서 초대를 수락했을 때 — 다시 읽고 내 조직 주소 시트를 연다.</summary>
    public async Task OnInviteAcceptedAsync()
    {
        // Cleared first so a banner from earlier does not stay over the reloaded section.
        ActionError = null;
        await LoadAsync();
        // The my-address sheet opens after the reload, so AtHostedDomainText already uses the
        // organization just joined.
        OpenMyAddress();
    }

    /// <summary>언어가 바뀌면 행과 문구를 다시 만든다.</summary>
    public void NotifyLanguageChanged()
    {
        // Rows hold translated text such as role labels and domain badges, so they are rebuilt
        // rather than only re-notified.
        RebuildMembers();
        RebuildDomains();
        RebuildMyInvites();
        RebuildManageMembers();
        // An empty property name tells bindings that every property changed, which re-reads all
        // the *Text properties.
        OnPropertyChanged(string.Empty); // 모든 바인딩 문구를 다시 읽게 한다
    }

    // ── 직원 원본으로 Members 다시 만들기 ─────────────────────────────
    private void RebuildMembers()
    {
        // The first linked account is treated as this device's primary account.
        var accounts = _host.LinkedAccounts;
        // 이 기기 주 계정과 연결된 계정 주소 — 조직 주소를 서버가 주지 않을 때의 두 번째 근거.
        var primary = accounts.FirstOrDefault()?.Email;
        var linked = accounts.Select(a => a.Email).ToList();
        Members.Clear();
        // A member is kept if it has a member ref or an email. Rows without a ref show but never
        // get remove or transfer buttons.
        foreach (var m in _rawMembers.Where(m => !string.IsNullOrWhiteSpace(m.MemberRef) || !string.IsNullOrWhiteSpace(m.Email)))
        {
            var orgEmail = OrgEmailFor(m.Email ?? "", m.OrgEmail, primary, linked, _orgDomainFallback); // null = Lanrera 주소 없음
            Members.Add(new OrgMemberRow(
                Initial(MemberPrimaryAddress(m.Email, orgEmail)),
                m.Email,
                orgEmail,
                L(RoleLabelKey(m.Role)))
            {
                MemberRef = m.MemberRef,
                CanRemove = !string.IsNullOrEmpty(m.MemberRef) && CanRemoveMember(MyRole, m.Role, m.IsMe),
                CanOfferOwnership = !string.IsNullOrEmpty(m.MemberRef) && _rawTransfer == null && CanOfferOwnership(MyRole, m.IsMe),
            });
        }
        OnPropertyChanged(nameof(HasNoMembers));
        // Run after the rows so the offered text can look up its target in the members just
        // loaded.
        RefreshTransferState();
    }

    /// <summary>소유권 넘기기 상태(받을 제안·낸 제안)를 원본에서 다시 낸다.</summary>
    private void RefreshTransferState()
    {
        HasTransferToMe = _rawTransfer?.ToMe ?? false;
        // Any transfer not addressed to this user counts as offered, so the cancel-transfer state
        // follows from it.
        var offered = _rawTransfer is { ToMe: false };
        HasTransferOffered = offered;
        // The target is found only when ToMemberRef is non-empty and matches a loaded member ref
        // exactly, including case.
        var target = _rawTransfer is { ToMemberRef: { Length: > 0 } to }
            ? _rawMembers.FirstOrDefault(m => m.MemberRef == to) : null;
        TransferOfferedText = L("wf.org.transferOfferedTo",
            target == null ? "" : MemberPrimaryAddress(target.Email, target.OrgEmail));
    }

    // ── 도메인 원본으로 Domains 다시 만들기 ───────────────────────────
    private void RebuildDomains()
    {
        // Example: statuses [a.example hosted, b.example not hosted with status "Pending"] give
        // hosted [a.example] and degraded [(b.example, pending true)]; blank domain names are
        // skipped.
        var (hosted, degraded) = SplitDomains(_rawDomains, _orgDomainFallback);
        HostedDomains.Clear();
        foreach (var d in hosted) HostedDomains.Add(d);
        DegradedDomains.Clear();
        foreach (var (domain, pending) in degraded)
            DegradedDomains.Add(new OrgDomainRow(domain, L(pending ? "wf.org.domainPendingVerify" : "wf.org.domainExternalHosted")));
        // Union of every server domain, hosted or not, and every chip, trimmed and compared
        // without case; RefreshPromotable uses it to exclude accounts already on an organization
        // domain.
        _orgDomainNames.Clear();
        foreach (var d in _rawDomains)
            if (!string.IsNullOrWhiteSpace(d.Domain)) _orgDomainNames.Add(d.Domain.Trim());
        foreach (var d in _orgDomainFallback)
            _orgDomainNames.Add(d.Trim()); // 권위 없는 임시 칩도 조직 도메인이다
        OnPropertyChanged(nameof(HasNoDomains));
        OnPropertyChanged(nameof(HasHostedDomains));
        OnPropertyChanged(nameof(HasDegradedDomains));
        OnPropertyChanged(nameof(DomainsFromFallback));
        OnPropertyChanged(nameof(AtHostedDomainText));
        // The domain-name set just changed, so the convert candidates are counted again.
        RefreshPromotable();
    }

    // ── 나에게 온 초대 원본으로 MyInvites 다시 만들기 ─────────────────
    private void RebuildMyInvites()
    {
        MyInvites.Clear();
        foreach (var inv in _rawMyInvites)
            MyInvites.Add(new OrgMyInviteRow(inv.InviteId, L("wf.org.myInviteFrom", inv.OrgName ?? "")));
        OnPropertyChanged(nameof(HasMyInvites));
    }

    // ── 조직 관리 시트 멤버 행 ─────────────
    private void RebuildManageMembers()
    {
        ManageMembers.Clear();
        // Members with neither an email nor an org email are left out, since the row shows only
        // that address.
        foreach (var m in _rawManageMembers.Where(m => !string.IsNullOrWhiteSpace(MemberPrimaryAddress(m.Email, m.OrgEmail))))
        {
            var address = MemberPrimaryAddress(m.Email, m.OrgEmail);
            ManageMembers.Add(new OrgManageMemberRow(
                Initial(address),
                address,
                string.IsNullOrWhiteSpace(m.Role) ? "member" : m.Role));
        }
        OnPropertyChanged(nameof(ManageHasNoMembers));
        OnPropertyChanged(nameof(ManageMemberCountText));
    }

    // ── 나에게 온 초대 수락 ────────────────
    private async Task AcceptInviteAsync(OrgMyInviteRow? inv)
    {
        // Guard for calls that bypass the command's can-execute.
        if (inv == null || AcceptingInvite) return;
        // The view generation is captured before awaiting so the result can be dropped if the
        // section was entered again.
        var gen = _viewGen;
        AcceptingInvite = true;
        ActionError = null;
        Log.Information("[Org] 나에게 온 초대 수락 — invite_id={InviteId}", inv.InviteId);
        try
        {
            var r = await _org.AcceptInviteByIdAsync(inv.InviteId);
            Log.Information("[Org] 초대 수락 완료 — org_id={OrgId}", r.OrgId);
            if (!IsCurrentView(gen, "accept_invite")) return;
            // Cleared before the reload so the accept button comes back even while LoadAsync is
            // still running.
            AcceptingInvite = false;
            await LoadAsync();
            // Opens straight on the new organization's hosted domain that the reload just fetched.
            OpenMyAddress(); // 수락 뒤 바로 내 조직 주소 시트를 연다
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[Org] 초대 수락 실패 invite_id={InviteId} status={Status} detail={Detail}",
                inv.InviteId, (ex as OrgApiException)?.StatusCode, ApiClient.ErrorTextForLog((ex as OrgApiException)?.Detail) ?? "");
            if (!IsCurrentView(gen, "accept_invite")) return;
            AcceptingInvite = false;
            ActionError = L("wf.org.errorGeneric");
        }
    }

    /// <summary>대기 중인 초대를 다시 보낸다.</summary>
    private async Task ResendInviteAsync(OrgPendingInviteRow? inv)
    {
        // Resend needs a loaded organization; a resend already running blocks the next one
        // section-wide.
        if (inv == null || string.IsNullOrEmpty(OrgId) || ResendingInvite) return;
        ActionSensor.Log("settings.org_invite_resend", null, "Settings", "LinkedEmailView", "", ErrorLevel.Info, null, null);
        var gen = _viewGen;
        // Copied before awaiting so a reload during the call cannot change which organization gets
        // the invite.
        var orgId = OrgId;
        ResendingInvite = true;
        ActionError = null;
        var invitee = LogPrivacy.MaskEmails(inv.Email);
        try
        {
            // A resend is a fresh invite call with role member and no localpart.
            var r = await _org.InviteAsync(orgId, inv.Email, "member", null);
            Log.Information("[Org] 초대 재요청 — org_id={OrgId} invitee={Invitee} emailSent={Sent}", orgId, invitee, r.EmailSent);
            if (!IsCurrentView(gen, "resend_invite")) return;
            ResendingInvite = false;
            // Reloads first, then sets the banner, so a mail-send failure is shown after the
            // refreshed rows appear.
            await LoadAsync(); // 만료 줄 갱신
            ActionError = r.EmailSent ? null : L("wf.org.inviteMailFailed"); // 재요청은 됐는데 메일은 실패 — 띠로 알려 준다
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[Org] 초대 재요청 실패 — org_id={OrgId} invitee={Invitee} status={Status}", orgId, invitee, (ex as OrgApiException)?.StatusCode);
            if (!IsCurrentView(gen, "resend_invite")) return;
            ResendingInvite = false;
            ActionError = L("wf.org.errorGeneric");
        }
    }

    // ── 공유 주소 행 — 이 기기에 바로 붙인다 ──────
    private async Task ConnectSharedAsync(OrgSharedAddressRow? sa)
    {
        // One connection at a time; the section needs an organization id for the credentials call.
        if (sa == null || string.IsNullOrEmpty(OrgId) || ConnectingShared != null) return;
        var gen = _viewGen;
        ConnectingShared = sa.Localpart;
        ActionError = null;
        var shape = LogPrivacy.MaskEmails(sa.Email);
        try
        {
            // Fetches the mailbox settings and password for this shared address.
            var c = await _org.GetSharedAddressCredentialsAsync(OrgId, sa.Localpart);
            // Falls back to the row's address when the credentials response has no email.
            var email = string.IsNullOrWhiteSpace(c.Email) ? sa.Email : c.Email;
            // Blank hosts fall back to the Lanrera mail host. A missing port defaults to 993 for
            // IMAP and 587 for SMTP, and a null password is sent as "".
            var saved = await _host.SaveOrgMailboxAsync(email, Host(c.ImapHost), c.ImapPort ?? 993, Host(c.SmtpHost), c.SmtpPort ?? 587, c.Password ?? "");
            if (saved)
            {
                Log.Information("[Org] 공유 주소 연결 — {Address} saved=true", shape);
                // Even for a stale view the saved mailbox is real, so accounts are reloaded before
                // returning.
                if (!IsCurrentView(gen, "connect_shared"))
                {
                    await _host.ReloadAccountsAsync(); // 화면은 떠났어도 붙인 연결은 드러낸다
                    return;
                }
                ConnectingShared = null;
                await _host.ReloadAccountsAsync();
            }
            else
            {
                // The host refused to save the mailbox; the user sees only the generic error.
                Log.Warning("[Org] 공유 주소 연결 거절 — {Address} saved=false(저장 정책)", shape);
                if (!IsCurrentView(gen, "connect_shared")) return;
                ConnectingShared = null;
                ActionError = L("wf.org.errorGeneric");
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[Org] 공유 주소 연결 실패 — {Address} status={Status}", shape, (ex as OrgApiException)?.StatusCode);
            if (!IsCurrentView(gen, "connect_shared")) return;
            ConnectingShared = null;
            ActionError = L("wf.org.errorGeneric");
        }
    }

    // ── 도메인 추가 — host 가 호스팅 도메인 마법사를 연다 ──
    private void OpenAddDomain()
    {
        // Nothing to add a domain to without an organization; the wizard receives this
        // organization id.
        if (string.IsNullOrEmpty(OrgId)) return;
        Log.Information("[Org] 조직 도메인 추가 — 호스팅 마법사 org_id={OrgId}", OrgId);
        _host.OpenHostedDomainWizard(OrgId);
    }

    // ── 사람 동작 묶음: 세대 캡처 → 동작 → 목록 다시 읽기 ─────────────
    private async Task RunPeopleActionAsync(string action, Func<Task> call, Func<Exception, string>? errorText = null)
    {
        var gen = _viewGen;
        PeopleBusy = true;
        ActionError = null;
        ActionSensor.Log("settings.org_" + action, null, "Settings", "LinkedEmailView", "", ErrorLevel.Info, null, null);
        try
        {
            await call();
            Log.Information("[Org] 사람 동작 완료 — action={Action}", action);
            // On a stale view PrepareForEntry has already cleared PeopleBusy, so nothing is reset
            // here.
            if (!IsCurrentView(gen, action)) return;
            PeopleBusy = false;
            // The lock is released before reloading so buttons re-enable while the rows refresh.
            await LoadAsync();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[Org] 사람 동작 실패 — action={Action} status={Status} detail={Detail}",
                action, (ex as OrgApiException)?.StatusCode, ApiClient.ErrorTextForLog((ex as OrgApiException)?.Detail) ?? "");
            if (!IsCurrentView(gen, action)) return;
            PeopleBusy = false;
            // Example: RotateSharedErrorText maps detail "limit_exceeded" to the limit text; any
            // other exception gets the fallback text.
            ActionError = errorText?.Invoke(ex) ?? L("wf.org.errorGeneric");
        }
    }

    private async Task CancelInviteAsync(OrgPendingInviteRow? inv)
    {
        // An invite id is required because the cancel call addresses the invite by it.
        if (inv == null || string.IsNullOrEmpty(OrgId) || string.IsNullOrEmpty(inv.InviteId) || PeopleBusy) return;
        // Returns without calling the server when the user does not confirm.
        if (!IrreversibleConfirm.Ask("org.invite.cancel", L("wf.org.cancelInviteTitle"),
                L("wf.org.cancelInviteMessage", inv.Email), L("wf.org.cancelInviteAction"))) return;
        var orgId = OrgId;
        // orgId is the copy taken before confirming, not OrgId read later inside the lambda.
        await RunPeopleActionAsync("invite_cancel", () => _org.CancelInviteAsync(orgId, inv.InviteId));
    }

    private async Task DeclineInviteAsync(OrgMyInviteRow? inv)
    {
        if (inv == null || PeopleBusy) return;
        // Looks up the organization name from the raw invites for the confirmation, since the row
        // holds only formatted text.
        var name = _rawMyInvites.FirstOrDefault(i => i.InviteId == inv.InviteId)?.OrgName ?? "";
        if (!IrreversibleConfirm.Ask("org.invite.decline", L("wf.org.declineInviteTitle"),
                L("wf.org.declineInviteMessage", name), L("wf.org.declineInviteAction"))) return;
        await RunPeopleActionAsync("invite_decline", () => _org.DeclineInviteAsync(inv.InviteId));
    }

    private async Task RemoveMemberAsync(OrgMemberRow? row)
    {
        // The member ref is required; rows built without a ref never reach the server.
        if (row == null || string.IsNullOrEmpty(OrgId) || string.IsNullOrEmpty(row.MemberRef) || PeopleBusy) return;
        if (!IrreversibleConfirm.Ask("org.member.remove", L("wf.org.removeMemberTitle"),
                L("wf.org.removeMemberMessage", row.DisplayAddress), L("wf.org.removeMemberAction"))) return;
        var orgId = OrgId;
        await RunPeopleActionAsync("member_remove", () => _org.RemoveMemberAsync(orgId, row.MemberRef));
    }

    private async Task DeleteSharedAsync(OrgSharedAddressRow? sa)
    {
        if (sa == null || string.IsNullOrEmpty(OrgId) || PeopleBusy) return;
        if (!IrreversibleConfirm.Ask("org.shared.delete", L("wf.org.deleteSharedTitle"),
                L("wf.org.deleteSharedMessage", sa.Email), L("wf.org.deleteSharedAction"))) return;
        var orgId = OrgId;
        // The shared address is addressed by localpart.
        await RunPeopleActionAsync("shared_delete", () => _org.DeleteSharedAddressAsync(orgId, sa.Localpart));
    }

    private async Task RotateSharedAsync(OrgSharedAddressRow? sa)
    {
        if (sa == null || string.IsNullOrEmpty(OrgId) || PeopleBusy) return;
        if (!IrreversibleConfirm.Ask("org.shared.rotate", L("wf.org.rotateSharedTitle"),
                L("wf.org.rotateSharedMessage", sa.Email), L("wf.org.rotateSharedAction"))) return;
        var orgId = OrgId;
        // Captured here as well because RunPeopleActionAsync's own generation check does not reach
        // this caller.
        var gen = _viewGen;
        SharedNotice = null;
        await RunPeopleActionAsync("shared_rotate", () => _org.RotateSharedPasswordAsync(orgId, sa.Localpart), RotateSharedErrorText);
        if (gen != _viewGen) return;
        // No banner means success, so the done note appears. Example: a "rotation_in_progress"
        // failure leaves the busy text in ActionError and goes to the else branch.
        if (!HasActionError) SharedNotice = L("wf.org.rotateSharedDone", sa.Email);
        else
        {
            // 실패해도 목록은 다시 읽는다 — 다시 읽기는 ActionError 를 비우므로 실패 문구를 되살린다.
            var shown = ActionError;
            // A failure inside RunPeopleActionAsync skipped its reload, so the list is reloaded
            // here and the saved failure text is shown again afterwards.
            await LoadAsync();
            if (gen == _viewGen) ActionError = shown;
        }
    }

    private async Task LeaveOrgAsync()
    {
        if (string.IsNullOrEmpty(OrgId) || PeopleBusy) return;
        if (!IrreversibleConfirm.Ask("org.leave", L("wf.org.leaveTitle"),
                L("wf.org.leaveMessage", OrgName), L("wf.org.leaveAction"))) return;
        var orgId = OrgId;
        await RunPeopleActionAsync("leave", () => _org.LeaveAsync(orgId), LeaveErrorText);
    }

    private async Task DeleteOrgAsync()
    {
        // Only a sole owner may delete, checked again here because the command checks only
        // PeopleBusy.
        if (string.IsNullOrEmpty(OrgId) || !CanDeleteOrg || PeopleBusy) return;
        if (!IrreversibleConfirm.Ask("org.delete", L("wf.org.deleteOrgTitle"),
                L("wf.org.deleteOrgMessage", OrgName), L("wf.org.deleteOrgAction"))) return;
        var orgId = OrgId;
        var gen = _viewGen;
        await RunPeopleActionAsync("delete", () => _org.DeleteOrgAsync(orgId), DeleteOrgErrorText);
        // Returns on success, which already reloaded, or when the view changed meanwhile.
        if (!HasActionError || gen != _viewGen) return;
        // 실패 응답이어도 실제로 지워졌을 수 있다 — 다시 읽어 조직이 없으면 띠를 거둔다.
        var shown = ActionError;
        await LoadAsync();
        // The banner is cleared only if the organization is gone after the reload and the banner
        // still holds the same failure text.
        if (gen == _viewGen && !HasOrg && ActionError == shown)
        {
            Log.Information("[Org] 조직 삭제 응답은 실패였지만 다시 읽으니 조직이 없다 — 띠를 거둔다");
            ActionError = null;
        }
    }

    private async Task OfferTransferAsync(OrgMemberRow? row)
    {
        // Transfers are addressed to a member ref, so rows without one are refused.
        if (row == null || string.IsNullOrEmpty(OrgId) || string.IsNullOrEmpty(row.MemberRef) || PeopleBusy) return;
        if (!IrreversibleConfirm.Ask("org.transfer.offer", L("wf.org.offerTransferTitle"),
                L("wf.org.offerTransferMessage", row.DisplayAddress), L("wf.org.offerTransferAction"))) return;
        var orgId = OrgId;
        await RunPeopleActionAsync("transfer_offer", () => _org.OfferTransferAsync(orgId, row.MemberRef));
    }

    private async Task AcceptTransferAsync()
    {
        // Accepting asks for confirmation with the organization name; decline and cancel below run
        // without one.
        if (string.IsNullOrEmpty(OrgId) || PeopleBusy) return;
        if (!IrreversibleConfirm.Ask("org.transfer.accept", L("wf.org.acceptTransferTitle"),
                L("wf.org.acceptTransferMessage", OrgName), L("wf.org.acceptTransferAction"))) return;
        var orgId = OrgId;
        await RunPeopleActionAsync("transfer_accept", () => _org.AcceptTransferAsync(orgId));
    }

    private async Task DeclineTransferAsync()
    {
        // Declining a transfer offered to this user needs no confirmation.
        if (string.IsNullOrEmpty(OrgId) || PeopleBusy) return;
        var orgId = OrgId;
        await RunPeopleActionAsync("transfer_decline", () => _org.DeclineTransferAsync(orgId));
    }

    private async Task CancelTransferAsync()
    {
        if (string.IsNullOrEmpty(OrgId) || PeopleBusy) return;
        var orgId = OrgId;
        // Cancels a transfer this user offered.
        await RunPeopleActionAsync("transfer_cancel", () => _org.CancelTransferAsync(orgId));
    }

    public void CloseSheet()
    {
        // Remembers which sheet was open, because only the manage sheet triggers a reload.
        var closing = ActiveSheet;
        if (closing == OrgSheet.None) return;
        ActiveSheet = OrgSheet.None;
        // Fire-and-forget reload so an organization created in the manage sheet shows in the
        // section.
        if (closing == OrgSheet.Manage) _ = LoadAsync(); // 관리 시트에서 만든 조직이 있으면 섹션을 다시 읽는다
    }

    /// <summary>
    /// Clears the manage state before showing the sheet so data from an earlier opening does not
    /// appear while the new read runs.
    /// </summary>
    private void OpenManage()
    {
        ActionSensor.Log("settings.organization_open", null, "Settings", "LinkedEmailView", "", ErrorLevel.Info, null, null);
        ManageError = null;
        ManageNewName = "";
        ManageInviteEmail = "";
        ManageInviteLocalpart = "";
        ManageHasOrg = false;
        ManageOrgId = null;
        ManageOrgName = "";
        _rawManageMembers = new();
        RebuildManageMembers();

        ActiveSheet = OrgSheet.Manage;
        // Not awaited; the sheet opens at once and ManageLoading hides both panels until the read
        // finishes.
        _ = ManageLoadAsync();
    }

    /// <summary>
    /// Each opening starts with an empty address and no sent or error state.
    /// </summary>
    private void OpenInvite()
    {
        InviteEmail = "";
        InviteSent = false;
        InviteError = null;
        InviteSending = false;
        ActiveSheet = OrgSheet.Invite;
    }

    /// <summary>
    /// Clears any address and password shown after a previous creation.
    /// </summary>
    private void OpenSharedCreate()
    {
        SharedLocalpart = "";
        SharedError = null;
        SharedBusy = false;
        SharedCreatedEmail = null;
        SharedCreatedPassword = null;
        ActiveSheet = OrgSheet.SharedCreate;
    }

    /// <summary>내 조직 주소 만들기 시트를 연다.</summary>
    internal void OpenMyAddress()
    {
        MyAddrLocalpart = "";
        MyAddrError = null;
        MyAddrBusy = false;
        // Raised by hand because the hosted domain may have changed since it was last read.
        OnPropertyChanged(nameof(AtHostedDomainText));
        ActiveSheet = OrgSheet.MyAddress;
    }

    // ── 초대 보내기 ─────────────────────────────────────
    private async Task SendInviteAsync()
    {
        if (string.IsNullOrEmpty(OrgId)) return;
        var email = InviteEmail.Trim();
        // Whitespace-only input stops here without calling the server.
        if (email.Length == 0) return;
        var gen = _viewGen;
        var orgId = OrgId;
        InviteSending = true;
        InviteError = null;
        var invitee = LogPrivacy.MaskEmails(email);
        Log.Information("[Org] 초대 보내기 — org_id={OrgId} invitee={Invitee} role=member", orgId, invitee);
        try
        {
            var r = await _org.InviteAsync(orgId, email, "member", null);
            // EmailSent false still counts as success: the invite was registered and only the mail
            // failed.
            if (r.EmailSent)
                Log.Information("[Org] 초대 완료 — org_id={OrgId} invitee={Invitee} emailSent=true", orgId, invitee);
            else
                Log.Warning("[Org] 초대는 등록됐으나 메일 발송 실패(서버 SES) — org_id={OrgId} invitee={Invitee} emailSent=false", orgId, invitee);
            if (!IsCurrentView(gen, "send_invite")) return;
            InviteSending = false;
            // The sheet stays open showing the sent state, with the address cleared for the next
            // invite.
            InviteSent = true;
            InviteEmail = "";
            await LoadAsync();
            // Set after the reload, which does not clear the banner.
            if (!r.EmailSent) ActionError = L("wf.org.inviteMailFailed");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[Org] 초대 실패 — org_id={OrgId} invitee={Invitee} status={Status} detail={Detail}",
                orgId, invitee, (ex as OrgApiException)?.StatusCode, ApiClient.ErrorTextForLog((ex as OrgApiException)?.Detail) ?? "");
            if (!IsCurrentView(gen, "send_invite")) return;
            InviteSending = false;
            InviteError = L("wf.org.inviteFailed");
        }
    }

    // ── 공유 주소 만들기 ─────────────────────────────────
    private async Task CreateSharedAsync()
    {
        if (string.IsNullOrEmpty(OrgId)) return;
        // Localparts are sent lowercase, so "Sales " becomes "sales".
        var lp = SharedLocalpart.Trim().ToLowerInvariant();
        if (lp.Length == 0) return;
        // The shared address is always created on the first hosted domain, or on the first chip
        // when statuses are missing.
        var domain = FirstHostedDomain(_rawDomains, _orgDomainFallback);
        if (domain == null)
        {
            Log.Information("[Org] 공유 주소 만들기 거절 — 호스팅 도메인 없음");
            SharedError = L("wf.org.noHostedDomain");
            return;
        }
        var gen = _viewGen;
        SharedBusy = true;
        SharedError = null;
        try
        {
            var c = await _org.CreateSharedAddressAsync(OrgId, lp, domain);
            Log.Information("[Org] 공유 주소 만들기 완료 — domain={Domain} localpart={Localpart}", domain, LogPrivacy.Shape(lp));
            if (!IsCurrentView(gen, "create_shared")) return;
            SharedBusy = false;
            // Falls back to localpart@domain when the server returns no email.
            SharedCreatedEmail = string.IsNullOrWhiteSpace(c.Email) ? lp + "@" + domain : c.Email;
            // A null password is shown as empty.
            SharedCreatedPassword = c.Password ?? "";
            await LoadAsync();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[Org] 공유 주소 만들기 실패 — domain={Domain} status={Status} detail={Detail}",
                domain, (ex as OrgApiException)?.StatusCode, ApiClient.ErrorTextForLog((ex as OrgApiException)?.Detail) ?? "");
            if (!IsCurrentView(gen, "create_shared")) return;
            SharedBusy = false;
            SharedError = L("wf.org.sharedAddressCreateFailed");
        }
    }

    // ── 내 조직 주소 만들기 → 이 기기에 연결 ─────────────────
    private async Task CreateMyAddressAsync()
    {
        // Normalised the same way as shared addresses: trimmed and lowercased.
        var lp = MyAddrLocalpart.Trim().ToLowerInvariant();
        if (lp.Length == 0) return;
        var domain = FirstHostedDomain(_rawDomains, _orgDomainFallback);
        if (domain == null)
        {
            Log.Information("[Org] 내 조직 주소 만들기 거절 — 호스팅 도메인 없음");
            MyAddrError = L("wf.org.noHostedDomain");
            return;
        }
        // The hosting client is looked up on each call; without one the user sees the generic
        // create failure.
        var hosting = _hosting();
        if (hosting == null)
        {
            Log.Warning("[Org] 내 조직 주소 만들기 — HostingApiClient 미등록");
            MyAddrError = L("wf.org.createAddressFailed");
            return;
        }
        var gen = _viewGen;
        MyAddrBusy = true;
        MyAddrError = null;
        try
        {
            // The callback asks the user before the password of an existing mailbox is
            // regenerated; the catch below treats a HostingApiException with ConfirmDeclined as a
            // quiet cancel.
            var c = await hosting.CreateMailboxAsync(domain, lp, default,
                _ => CustomEmailWizardViewModel.ConfirmHostedPasswordResetAsync(lp + "@" + domain));
            // Saves the new mailbox to this device, with blank hosts and missing ports defaulted
            // as in ConnectSharedAsync.
            var ok = await _host.SaveOrgMailboxAsync(c.Email, Host(c.ImapHost), c.ImapPort ?? 993, Host(c.SmtpHost), c.SmtpPort ?? 587, c.Password);
            if (ok)
                Log.Information("[Org] 내 조직 주소 만들기 · 연결 — domain={Domain} saved=true", domain);
            else
                Log.Warning("[Org] 내 조직 주소는 만들었으나 이 기기 저장 거절 — domain={Domain} saved=false(서버 메일함은 남아 있다)", domain);
            // For a stale view the mailbox may still have been saved, so accounts are reloaded
            // before returning.
            if (!IsCurrentView(gen, "create_my_address"))
            {
                await _host.ReloadAccountsAsync();
                return;
            }
            MyAddrBusy = false;
            // The sheet closes even when the save was refused; in that case the generic banner
            // below reports it.
            ActiveSheet = OrgSheet.None;
            await _host.ReloadAccountsAsync();
            await LoadAsync();
            if (!ok) ActionError = L("wf.org.errorGeneric");
        }
        catch (HostingApiException ex) when (ex.ConfirmDeclined)
        {
            Log.Information("[Org] 내 조직 주소 만들기 안 함 — 이미 있는 주소의 비밀번호 다시 만들기를 확인하지 않음 domain={Domain}", domain);
            if (!IsCurrentView(gen, "create_my_address")) return;
            MyAddrBusy = false;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[Org] 내 조직 주소 만들기 실패 — domain={Domain} status={Status} detail={Detail}",
                domain, (ex as HostingApiException)?.StatusCode, ApiClient.ErrorTextForLog((ex as HostingApiException)?.Detail) ?? "");
            if (!IsCurrentView(gen, "create_my_address")) return;
            MyAddrBusy = false;
            // Maps the hosting error detail: the member address limit and a recent-login
            // requirement get their own texts, anything else the generic create failure.
            MyAddrError = (ex as HostingApiException)?.Detail switch
            {
                "member_address_limit" => L("wf.org.memberAddressLimit"),
                "recent_login_required" => L("wf.customWizard.errorRecentLogin"),
                _ => L("wf.org.createAddressFailed"),
            };
        }
    }

    // ── 조직용 전환 — 기존 조직 또는 새 조직에 도메인을 등록한다 ─────────────
    private async Task ConvertAsync()
    {
        var name = ConvertOrgName.Trim();
        var domain = ConvertDomain;
        // A domain is required; BeginConvert sets it from the chosen account.
        if (string.IsNullOrEmpty(domain)) return;
        if (ConvertExistingOrgId == null && name.Length == 0) return;
        var hosting = _hosting();
        var gen = _viewGen;
        // Copied before awaiting so the mode cannot change while the calls run.
        var existingOrgId = ConvertExistingOrgId;
        ConvertBusy = true;
        ConvertError = null;
        Log.Information("[Org] 조직용 전환 시작 — domain={Domain} 기존조직={OrgId} 새조직명={NewName}",
            domain, existingOrgId ?? "(없음)", existingOrgId == null ? LogPrivacy.Shape(name) : "(없음)");
        try
        {
            // Thrown inside the try so a missing hosting client ends in the same conversion error
            // as an API failure.
            if (hosting == null) throw new InvalidOperationException("HostingApiClient 미등록");
            // With no existing organization a new one is created first, and its id is used to
            // register the domain.
            var orgId = existingOrgId ?? (await _org.CreateAsync(name)).Org.OrgId;
            await hosting.RegisterDomainAsync(domain, orgId);
            Log.Information("[Org] 조직용 전환 완료 — domain={Domain} org_id={OrgId}", domain, orgId);
            if (!IsCurrentView(gen, "convert")) return;
            ConvertBusy = false;
            ActiveSheet = OrgSheet.None;
            // The sheet closes first; the reload then picks up the organization and the domain
            // just registered.
            await LoadAsync();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[Org] 조직용 전환 실패 domain={Domain} {Type}", domain, ex.GetType().Name);
            if (!IsCurrentView(gen, "convert")) return;
            ConvertBusy = false;
            ConvertError = L("wf.org.promoteFailed");
        }
    }

    // ── 조직 관리 대화창 ─────────────────────────────────────
    private async Task ManageLoadAsync()
    {
        // Uses only the view generation, not the load generation, so it runs alongside a section
        // load.
        var gen = _viewGen;
        ManageLoading = true;
        ManageError = null;
        ActionSensor.Log("settings.org_load_mine", null, "Settings", "OrganizationView", "", ErrorLevel.Info, null, null);
        try
        {
            var r = await _org.GetMineAsync();
            if (!IsCurrentView(gen, "manage_load")) return;
            var first = r.Organizations?.FirstOrDefault();
            // Decides between the create panel and the organization panel once loading ends.
            ManageHasOrg = first != null;
            ManageOrgId = first?.OrgId;
            ManageOrgName = first?.Name ?? "";
            ManageLoading = false;
            // Members are read only when an organization exists; ManageLoading is already false,
            // so the panel shows while they load.
            if (first != null) await ManageReloadMembersAsync(first.OrgId);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[Org] 조직 관리 — 조회 실패 status={Status} {Type}", (ex as OrgApiException)?.StatusCode, ex.GetType().Name);
            if (!IsCurrentView(gen, "manage_load")) return;
            ManageLoading = false;
            ManageError = ManageErrorText(ex);
        }
    }

    private async Task ManageCreateAsync()
    {
        var name = ManageNewName.Trim();
        if (name.Length == 0) return;
        var gen = _viewGen;
        ManageSubmitting = true;
        ManageError = null;
        ActionSensor.Log("settings.org_create", null, "Settings", "OrganizationView", "", ErrorLevel.Info, null, null);
        Log.Information("[Org] 조직 만들기 — name={Name}", LogPrivacy.Shape(name));
        try
        {
            var r = await _org.CreateAsync(name);
            Log.Information("[Org] 조직 만들기 완료 — org_id={OrgId}", r.Org.OrgId);
            if (!IsCurrentView(gen, "manage_create")) return;
            ManageHasOrg = true;
            ManageOrgId = r.Org.OrgId;
            // Falls back to the typed name when the response has no name.
            ManageOrgName = r.Org.Name ?? name;
            ManageNewName = "";
            ManageSubmitting = false;
            // Fills the new organization's member list, normally just the creator.
            await ManageReloadMembersAsync(r.Org.OrgId);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[Org] 조직 만들기 실패 — status={Status} detail={Detail}",
                (ex as OrgApiException)?.StatusCode, ApiClient.ErrorTextForLog((ex as OrgApiException)?.Detail) ?? "");
            if (!IsCurrentView(gen, "manage_create")) return;
            ManageSubmitting = false;
            ManageError = ManageErrorText(ex);
        }
    }

    private async Task ManageInviteAsync()
    {
        // Invites in the manage sheet need the sheet's own organization id.
        if (string.IsNullOrEmpty(ManageOrgId)) return;
        // The email is lowercased but the localpart is only trimmed.
        var email = ManageInviteEmail.Trim().ToLowerInvariant();
        var lp = ManageInviteLocalpart.Trim();
        if (email.Length == 0 || lp.Length == 0) return;
        var gen = _viewGen;
        var orgId = ManageOrgId;
        ManageSubmitting = true;
        ManageError = null;
        ActionSensor.Log("settings.org_invite", null, "Settings", "OrganizationView", "", ErrorLevel.Info, null, null);
        var invitee = LogPrivacy.MaskEmails(email);
        try
        {
            // Unlike the section invite, this one passes the localpart for the invitee's address.
            var r = await _org.InviteAsync(orgId, email, role: "member", localpart: lp);
            Log.Information("[Org] 조직 관리 초대 — org_id={OrgId} invitee={Invitee} emailSent={Sent}",
                orgId, invitee, r.EmailSent);
            if (!IsCurrentView(gen, "manage_invite")) return;
            ManageInviteEmail = "";
            ManageInviteLocalpart = "";
            ManageSubmitting = false;
            // Set before the member reload, which never touches ManageError, so the warning stays
            // visible.
            if (!r.EmailSent) ManageError = L("wf.org.inviteMailFailed");
            await ManageReloadMembersAsync(orgId);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[Org] 조직 관리 초대 실패 — org_id={OrgId} invitee={Invitee} status={Status}",
                orgId, invitee, (ex as OrgApiException)?.StatusCode);
            if (!IsCurrentView(gen, "manage_invite")) return;
            ManageSubmitting = false;
            ManageError = ManageErrorText(ex);
        }
    }

    /// <summary>멤버 목록만 다시 읽는다 — 실패하면 시트는 그대로 둔다.</summary>
    private async Task ManageReloadMembersAsync(string orgId)
    {
        // Captured before awaiting like every other action, so a re-entered section drops this
        // result.
        var gen = _viewGen;
        List<OrgMember> members;
        try
        {
            members = (await _org.GetMembersAsync(orgId)).Members ?? new();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[Org] 조직 관리 — 멤버 목록 로드 실패(시트 유지) org_id={OrgId} status={Status}",
                orgId, (ex as OrgApiException)?.StatusCode);
            // On failure the existing rows stay as they are and no error is shown.
            return;
        }
        if (!IsCurrentView(gen, "manage_members")) return;
        _rawManageMembers = members;
        RebuildManageMembers();
    }

    // ── 조직용 전환 후보 ─────────────
    /// <summary>조직 도메인이 아닌 Lanrera 호스팅 비밀번호 계정을 다시 센다.</summary>
    public void RefreshPromotable()
    {
        // Recounts accounts that could become organization accounts: password-auth accounts on the
        // app's mail host whose domain is not already an organization domain.
        var promotable = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var a in _host.LinkedAccounts)
        {
            if (!IsLanreraHostedAccount(a.Provider, a.ImapHost)) continue;
            var domain = EmailDomain(a.Email);
            if (domain != null && !_orgDomainNames.Contains(domain))
                promotable.Add(a.Email.Trim().ToLowerInvariant());
        }
        // Replacing the set only when its contents differ avoids change notifications and UI
        // rebuilds on every refresh.
        if (!promotable.SetEquals(PromotableEmails)) PromotableEmails = promotable; // 바뀔 때만 알린다
    }

    private void BeginConvert(string? email)
    {
        // EmailDomain takes the text after the last "@", lowercased, and returns null for missing
        // or trailing "@", which ends the call here.
        var domain = EmailDomain(email);
        if (domain == null) return;
        ActionSensor.Log("settings.org_promote_begin", null, "Settings", "LinkedEmailView", "", ErrorLevel.Info, null, null);
        // Clears any name, error or busy state left over from an earlier convert attempt.
        ConvertOrgName = ""; ConvertError = null; ConvertBusy = false;
        ConvertDomain = domain;
        // 조직이 있으면 그 조직에 붙이고, 없으면 null(새로 만들기).
        ConvertExistingOrgId = HasOrg && !string.IsNullOrEmpty(OrgId) ? OrgId : null;
        ConvertExistingOrgName = ConvertExistingOrgId == null ? null : OrgName;
        // Opening the convert sheet replaces any other open sheet.
        ActiveSheet = OrgSheet.Convert;
    }
}
