/*
 * Manages the network canvas view model's organization editor cards, its mail tab (rows,
 * selection, bulk actions and unsubscribe) and its commands for organization membership. Most work
 * is handed to Workspace, and property-change notifications make the bound views refresh. Saving
 * an org edit runs in a fixed order: check the name against the other organizations and ask the
 * user on a clash, look the organization up again, plan what really changed with PlanOrgEdit, then
 * apply the rename before the color. Unsubscribe goes through building a plan, confirming,
 * checking permission, calling the service and showing a toast, stopping at the first step that
 * fails.
 */
using CommunityToolkit.Mvvm.Input;
using Lanrera.Windows.NetworkCanvas;
using Lanrera.Windows.NetworkCanvas.Models;
using Lanrera.Windows.Utilities;
using Lanrera.Windows.ViewModels;
using Serilog;

namespace Lanrera.Windows.Views.NetworkCanvas;

public partial class NetworkCanvasViewModel
{
    /// 새 조직 카드 저장 — 이름이 다른 조직과 겹치면 묻고, '다른 이름'이면 카드를 두고 아니면 닫는다.
    internal async Task<bool> CommitNewOrgEditorAsync(string name, string? hex)
    {
        // Compares against every organization's name; a non-null result is the clashing name and
        // stops the save before anything is created.
        string? twin = DuplicateOrgName(name,
            OrganizationNodes.Select(o => o.Name));
        if (twin != null)
        {
            int choice = AskDuplicateOrgName(twin);
            // Only choice 0 ("use another name") keeps the card open so the user can retype; 1
            // (cancel) and any other answer close it. False is returned in every case, so the
            // caller knows nothing was saved.
            bool retry = choice == 0;
            Log.Information("[NetworkCanvas] 새 조직 카드 보류 reason=duplicate_name → {Choice}",
                retry ? "다른 이름" : choice == 1 ? "취소" : "닫음");
            if (!retry) OrgEditor = null;
            return false;
        }
        // The new-org card is closed before the await, so it is already gone while the
        // organization is being created.
        OrgEditor = null;
        await Workspace.CreateOrganizationAsync(name, hex);
        return true;
    }

    /// 조직 편집 카드 — 바뀌면 대시보드 조직 카드 목록도 다시 알린다.
    public OrgEditorCardModel? OrgEditCard
    {
        get => _orgEditCard;
        private set
        {
            // Reference comparison means reassigning the same card instance raises nothing, while
            // a different card with equal contents still notifies.
            if (ReferenceEquals(_orgEditCard, value)) return;
            _orgEditCard = value;
            OnPropertyChanged(nameof(OrgEditCard));
            // DashboardOrgCards is computed from this card, so it must be re-announced whenever
            // the card changes, or the list would keep the old row.
            OnPropertyChanged(nameof(DashboardOrgCards));
        }
    }

    /// 조직 목록 — 편집 중인 조직 자리만 편집 카드로 바꾼다.
    public IReadOnlyList<object> DashboardOrgCards
    {
        get
        {
            // Reads the field once so every row in this pass compares against the same card.
            // Example: with orgs A, B, C and the card editing B, the result is [item A, edit card,
            // item C]; with no card, each row is a new OrganizationCardItem built on this read.
            var editing = _orgEditCard;
            return OrganizationNodes.Select<OrganizationNode, object>(o =>
                editing is not null && editing.OrgId == o.Id
                    ? editing
                    : new OrganizationCardItem(o, this)).ToList();
        }
    }

    /// <summary>
    /// Created on first access and cached in its field, so bindings always get the same command
    /// instance.
    /// </summary>
    public IRelayCommand<string> BeginEditOrgCommand => _beginEditOrg ??= new RelayCommand<string>(BeginEditOrg);

    /// 조직 편집 카드를 연다. 없는 조직이면 열지 않는다.
    internal void BeginEditOrg(string orgId)
    {
        // An unknown id only logs and leaves any open edit card as it was.
        var org = OrganizationNodes.FirstOrDefault(o => o.Id == orgId);
        if (org is null)
        {
            Log.Debug("[NetworkCanvas] 조직 편집 카드 생략 — 그 조직이 없다 org={Org}", orgId);
            return;
        }
        // Closes the new-organization card before this edit card is opened.
        OrgEditor = null;
        // 색은 정규화해서 넘긴다.
        OrgEditCard = NewOrgEditCard(org.Id, org.Name, LanreraPalette.Canonical(org.ColorHex) ?? string.Empty);
    }

    /// 편집 카드 — 저장은 <see cref="CommitOrgEditAsync"/>, 취소는 카드를 닫는다.
    private OrgEditorCardModel NewOrgEditCard(string orgId, string name, string hex)
        => new((n, h) => CommitOrgEditAsync(orgId, n, h), () => OrgEditCard = null,
            orgId, name, hex,
            LocStr("network.orgName", "Organization Name"),
            LocStr("common.save", "Save"),
            LocStr("common.cancel", "Cancel"));

    /// 카드에서 이름과 색을 함께 저장한다(둘 다 선택사항).
    /// 이름이 다른 조직과 겹치면 저장하지 않고 false를 돌려준다.
    internal async Task<bool> CommitOrgEditAsync(string orgId, string name, string? hex)
    {
        // The organization being edited is excluded, so saving under its own current name is not
        // treated as a duplicate.
        string? twin = DuplicateOrgName(name,
            OrganizationNodes.Where(o => o.Id != orgId).Select(o => o.Name));
        if (twin != null)
        {
            // Same answer handling as the new-org path: only "use another name" leaves the edit
            // card open, and false tells the card nothing was saved.
            int choice = AskDuplicateOrgName(twin);
            bool retry = choice == 0;
            Log.Information("[NetworkCanvas] 조직 편집 보류 reason=duplicate_name org={Org} → {Choice}",
                orgId, retry ? "다른 이름" : choice == 1 ? "취소" : "닫음");
            if (!retry) OrgEditCard = null;
            return false;
        }

        // The organization is looked up again after the prompt because it may have been removed
        // while the card was open. The card is closed either way, and true is returned even when
        // the organization is gone.
        var org = OrganizationNodes.FirstOrDefault(o => o.Id == orgId);
        OrgEditCard = null;
        if (org is null)
        {
            Log.Warning("[NetworkCanvas] 조직 편집 저장 생략 — 그 조직이 사라졌다 org={Org}", orgId);
            return true;
        }

        // Nothing is written when the plan holds neither a rename nor a color. An example is a
        // name that trims to the current one together with a color whose canonical form matches
        // the stored one.
        var plan = PlanOrgEdit(org.Name, org.ColorHex, name, hex);
        if (!plan.Rename && plan.Color is null)
        {
            Log.Debug("[NetworkCanvas] 조직 편집 저장 생략 — 바뀐 것 없음 org={Org}", orgId);
            return true;
        }

        if (plan.Rename)
        {
            // The rename is sent trimmed, matching the trimmed name PlanOrgEdit compared against.
            var result = await RenameOrganizationAsync(orgId, name.Trim());
            // 카드가 열려 있던 사이 같은 이름의 조직이 생겼다 — 색은 건드리지 않고 카드를 다시 연다.
            if (result == NetworkCanvasStore.OrgRenameResult.DuplicateName)
            {
                Log.Information("[NetworkCanvas] 조직 편집 — 저장소가 같은 이름으로 거절 → 카드를 다시 연다 org={Org} (색도 그대로)", orgId);
                // Reopens the card with the name and hex the user typed, not the stored values, so
                // their input survives for another try. True is returned because the old card has
                // already been replaced.
                OrgEditCard = NewOrgEditCard(orgId, name, hex);
                return true;
            }
            // Any result other than Renamed or DuplicateName stops here, so a failed rename never
            // leaves an edit with only the color applied.
            if (result != NetworkCanvasStore.OrgRenameResult.Renamed)
            {
                // 이름 저장이 실패하면 색도 적용하지 않는다.
                Log.Warning("[NetworkCanvas] 조직 편집 — 이름 저장 실패 result={Result} org={Org} → 색도 바꾸지 않는다", result, orgId);
                return true;
            }
        }

        // Reached when the rename succeeded or no rename was needed. The color goes second and is
        // then remembered as a recent color.
        string? color = plan.Color;
        if (color is not null)
        {
            await UpdateOrganizationColorAsync(orgId, color);
            RememberRecentColor(color);
        }
        return true;
    }

    /// 편집 저장이 무엇을 할지 — 이름은 비지 않고 바뀌었을 때만, 색은 정규화 값이 바뀌었을 때만.
    internal static OrgEditPlan PlanOrgEdit(string currentName, string? currentHex, string? newName, string? newHex)
    {
        // A null or blank new name means "keep the current name". Example: current "Sales", new "
        // Sales Team " trims to "Sales Team" and differs, so Rename is true; a new name of "   "
        // trims to empty, so Rename is false.
        string trimmed = (newName ?? string.Empty).Trim();
        // The comparison is ordinal, so a change only in letter case, such as "Sales" to "sales",
        // still counts as a rename.
        bool rename = trimmed.Length > 0 && !string.Equals(trimmed, currentName ?? string.Empty, StringComparison.Ordinal);
        // A new hex that Canonical returns null for gives no color change. Otherwise both sides
        // are canonicalized and compared ignoring case, so Color is set only when they really
        // differ, including when the current color has no canonical form.
        string? canonical = LanreraPalette.Canonical(newHex);
        string? color = canonical is not null && !string.Equals(canonical, LanreraPalette.Canonical(currentHex), StringComparison.OrdinalIgnoreCase)
            ? canonical
            : null;
        return new OrgEditPlan(rename, color);
    }

    /// 같은 이름의 조직이 있을 때 묻는다 — 0 = 다른 이름, 1 = 취소.
    private int AskDuplicateOrgName(string twin)
        => UserPrompt.Ask(
            L("network.orgDupTitle", twin),
            L("network.orgDupMessage"),
            new[]
            {
                new PromptChoice(L("network.useAnotherName"), PromptRole.Prominent),
                new PromptChoice(L("common.cancel"), PromptRole.Cancel),
            },
            defaultIndex: 0);

    #region 메일 탭

    /// 메일 탭의 메일 목록.
    public IReadOnlyList<Models.EmailEntity> MailList => Workspace.MailListEmails;

    /// 날짜 헤더로 묶은 메일 행. 구성이 같으면 앞서 돌려준 리스트를 그대로 돌려준다.
    public IReadOnlyList<object> MailRows
    {
        get
        {
            // Sectioning runs on every read, producing a new list with new header models each
            // time.
            var fresh = EmailDateSection.Sectioned(
                Workspace.MailListEmails,
                (day, count) => new NetworkMailDateHeaderModel(day, count));
            // When the rows match, the cached list is returned so bindings keep the same instance.
            // Otherwise the fresh list replaces the cache and is returned.
            return _mailRowsCache is { } cache && SameMailRows(cache, fresh) ? cache : _mailRowsCache = fresh;
        }
    }

    /// 행 목록이 같은지(개수·순서·요소 참조). 날짜 헤더는 값으로 비교한다 — 새 인스턴스가 같은 날짜로 올 수 있다.
    private static bool SameMailRows(List<object> a, List<object> b)
    {
        // Entries that are EmailDateSection compare by Date and Count, and all other entries must
        // be the same reference. Example: a fresh [header(day, 2), m1, m2] equals the cached one
        // when m1 and m2 are the same objects; a third mail that day makes the count 3 and the
        // lists differ.
        if (a.Count != b.Count) return false;
        for (int i = 0; i < a.Count; i++)
        {
            if (a[i] is EmailDateSection ha) { if (b[i] is EmailDateSection hb && ha.Date == hb.Date && ha.Count == hb.Count) continue; return false; }
            if (!ReferenceEquals(a[i], b[i])) return false;
        }
        return true;
    }

    /// 선택된 메일(목록 순서).
    public IReadOnlyList<Models.EmailEntity> SelectedMailEmails =>
        Workspace.MailListEmails.Where(e => Workspace.SelectedMailIds.Contains(e.Id)).ToList();

    /// 선택 개수 — 메일 셀이 선택을 다시 그리게 하는 신호.
    public int MailSelectionRevision => Workspace.SelectedMailIds.Count;

    /// 메일이 비었고 로딩이 아닐 때 안내.
    public bool ShowMailEmptyState => RightTabMail && MailList.Count == 0 && !Workspace.MailListLoading;

    /// 메일 열 로딩 표시.
    public bool ShowMailLoading => RightTabMail && Workspace.MailListLoading;

    /// <summary>
    /// Counts selected ids, not rows, and is true only while the mail tab is active.
    /// </summary>
    public bool HasMailSelection => RightTabMail && Workspace.SelectedMailIds.Count > 0;

    /// 동작줄은 메일 탭에서 메일이 1건 이상일 때 늘 보인다.
    public bool ShowMailActionRow => RightTabMail && MailList.Count > 0;

    /// 메일이 한 건만 선택되었는지.
    public bool SingleMailSelected => Workspace.SingleSelectedMail != null;

    public string MailSelectionLabel
    {
        get
        {
            int n = Workspace.SelectedMailIds.Count;
            // Uses the singular key only for exactly one mail; zero and more than one both use the
            // plural form with the count.
            return n == 1 ? LocStr("sync.emailSelected", "1 email selected") : LocStr("sync.emailsSelected", n, $"{n} emails selected");
        }
    }

    // 동작줄 라벨/툴팁.
    public string MailActionDeleteLabel => LocStr("common.delete", "Delete");
    public string MailActionShareLabel => LocStr("sync.share", "Share");
    public string MailActionRemindLabel => LocStr("sync.remind", "Remind");
    public string MailActionArchiveLabel => LocStr("sync.archive", "Archive");
    public string MailActionLabelLabel => LocStr("sync.label", "Label");
    public string MailActionSeenLabel => LocStr("sync.seen", "Seen");
    public string MailActionDeselectTip => LocStr("network.deselect", "Deselect");

    /// <summary>
    /// The three bulk actions share MailActionWithLogAsync and differ only in the MailRowAction
    /// passed.
    /// </summary>
    public IAsyncRelayCommand MailDeleteCommand => _mailDelete ??= new AsyncRelayCommand(() => MailActionWithLogAsync(MailRowAction.Delete));
    public IAsyncRelayCommand MailArchiveCommand => _mailArchive ??= new AsyncRelayCommand(() => MailActionWithLogAsync(MailRowAction.Archive));
    public IAsyncRelayCommand MailSeenCommand => _mailSeen ??= new AsyncRelayCommand(() => MailActionWithLogAsync(MailRowAction.MarkSeen));

    /// 휴지/보관함/읽음 공통 — 대상과 결과를 로그에 남긴다.
    private async Task MailActionWithLogAsync(MailRowAction action)
    {
        // Targets are read once, so the logged ids are the selection at the time the command ran.
        var targets = Workspace.SelectedMails;
        string ids = ActionLog.Mails(targets.Select(m => m.Id));
        if (targets.Count == 0)
        {
            Log.Information("[NetworkCanvas] 메일 동작 {Action} 거절 reason=no_selection", action);
            return; // 빈 선택이면 동작하지 않는다
        }
        Log.Information("[NetworkCanvas] 메일 동작 {Action} 대상 {Mails}", action, ids);
        await Workspace.PerformMailActionAsync(action);
        // A non-null ActionErrorMessage after the action is logged as a partial failure; this
        // method does nothing further with it.
        if (Workspace.ActionErrorMessage != null)
            Log.Warning("[NetworkCanvas] 메일 동작 {Action} 일부 실패 — 알림 창을 띄운다 mails={Mails}", action, ids);
    }

    public IRelayCommand ClearMailSelectionCommand => _clearMailSel ??= new RelayCommand(
        () => Workspace.ClearMailSelection());

    /// 단일 선택 메일의 공유/리마인드/라벨.
    public IRelayCommand MailShareCommand => _mailShare ??= new RelayCommand(() =>
    {
        // SingleSelectedMail is read again when the command runs; if it is null, no panel opens.
        var m = Workspace.SingleSelectedMail;
        if (m != null) Workspace.OpenSharePanel(m);
    }, () => SingleMailSelected);

    public IRelayCommand MailRemindCommand => _mailRemind ??= new RelayCommand(() =>
    {
        var m = Workspace.SingleSelectedMail;
        if (m != null) Workspace.OpenRemindPanel(m);
    }, () => SingleMailSelected);

    public IRelayCommand MailLabelCommand => _mailLabel ??= new RelayCommand(() =>
    {
        var m = Workspace.SingleSelectedMail;
        if (m != null) Workspace.OpenLabelPanel(m);
    }, () => SingleMailSelected);

    // 동작줄 공유/라벨/리마인드 — 선택된 모든 메일을 대상으로.
    public IRelayCommand MailShareTargetsCommand => _mailShareTargets ??= new RelayCommand(
        () => Workspace.OpenSharePanel(Workspace.SelectedMails), () => HasMailSelection);
    /// <summary>
    /// These variants pass the whole selection and are enabled whenever at least one mail is
    /// selected, unlike the single-mail commands above.
    /// </summary>
    public IRelayCommand MailRemindTargetsCommand => _mailRemindTargets ??= new RelayCommand(
        () => Workspace.OpenRemindPanel(Workspace.SelectedMails), () => HasMailSelection);
    public IRelayCommand MailLabelTargetsCommand => _mailLabelTargets ??= new RelayCommand(
        () => Workspace.OpenLabelPanel(Workspace.SelectedMails), () => HasMailSelection);

    /// 메일 탭에서 구독취소할 대상 메일이 있을 때만 보인다.
    public bool ShowUnsubscribeButton => RightTabMail && Workspace.UnsubscribeTargetMail != null;

    public string UnsubscribeLabel => LocStr("unsubscribe.button", "Unsubscribe");

    public string UnsubscribeHelp => LocStr("unsubscribe.button.help", "Unsubscribe from this sender's mailing list");

    /// <summary>
    /// CanExecute checks the same target as ShowUnsubscribeButton, and RefreshUnsubscribeFacade
    /// re-raises both together.
    /// </summary>
    public IAsyncRelayCommand UnsubscribeCommand => _unsubscribe
        ??= new AsyncRelayCommand(PerformUnsubscribeAsync, () => Workspace.UnsubscribeTargetMail != null);

    /// 대상 계획 → 확인 → 실행 → 결과 토스트. 성공하면 발신자를 구독취소 목록에 남긴다.
    private async Task PerformUnsubscribeAsync()
    {
        // 대상이 그새 사라졌을 수 있다.
        var email = Workspace.UnsubscribeTargetMail;
        if (email is null)
        {
            Log.Debug("[NetworkCanvas] 구독취소 무시 — 대상 메일 없음");
            return;
        }
        // A null plan means the mail has no unsubscribe route, so the user gets an error message
        // instead of the confirm prompt.
        var plan = AiProposal.Transport.UnsubscribeService.BuildPlan(email);
        if (plan is null)
        {
            Log.Information("[NetworkCanvas] 구독취소 거절 reason=no_plan mail={Mail}", ActionLog.Mail(email.Id));
            Workspace.ActionErrorMessage = LocStr("unsubscribe.unavailable", "No unsubscribe option is available for this email");
            return;
        }
        // Sender, address and account are captured before the awaits below, so the toast and
        // registry use the mail as it was when confirmed.
        string sender = UnsubscribeSenderName(email);
        string senderEmail = email.Email;
        string account = email.AccountEmail ?? string.Empty;

        // 되돌릴 수 없으므로 먼저 묻는다.
        string confirmText = LocStr("unsubscribe.confirm.message", sender, $"You'll stop receiving emails from {sender}. Continue?")
                         + Environment.NewLine + Environment.NewLine + plan.Destination;
        // Index 1 (Cancel) is the default, so only an explicit choice of the destructive first
        // option, index 0, proceeds.
        int answer = UserPrompt.Ask(
            LocStr("unsubscribe.confirm.title", "Unsubscribe?"),
            confirmText,
            new[]
            {
                new PromptChoice(LocStr("unsubscribe.confirm.action", "Unsubscribe"), PromptRole.Destructive),
                new PromptChoice(LocStr("common.cancel", "Cancel"), PromptRole.Cancel),
            },
            defaultIndex: 1);
        if (answer != 0)
        {
            Log.Information("[NetworkCanvas] 구독취소 취소 mail={Mail} kind={Kind} answer={Answer}",
                ActionLog.Mail(email.Id), plan.Kind, answer);
            return;
        }

        // mailto 방식은 계정으로 메일을 보내므로 권한을 확인한다.
        if (plan.Kind == AiProposal.Transport.UnsubscribeService.UnsubKind.Mailto && account.Length > 0)
        {
            // Only the mailto kind with a non-empty account is permission-checked; other kinds, or
            // mailto with no account, go straight to the service.
            if (await Manager.Auth.PermissionGate.DenyIfUnauthorizedAsync(account))
            {
                Log.Information("[NetworkCanvas] 구독취소 거절 reason=permission_denied mail={Mail} account={Account}",
                    ActionLog.Mail(email.Id), ActionLog.Account(account));
                return;
            }
        }

        // The service is resolved at call time; a missing provider or service ends with the
        // failure toast.
        if (AppServices.Provider?.GetService(typeof(AiProposal.Transport.UnsubscribeService))
                is not AiProposal.Transport.UnsubscribeService service)
        {
            Log.Warning("[NetworkCanvas] 구독취소 실패 reason=no_service mail={Mail}", ActionLog.Mail(email.Id));
            PresentUnsubscribeToast(LocStr("unsubscribe.toast.failure", "Couldn't unsubscribe"));
            return;
        }
        // An empty account is passed as null.
        var outcome = await service.PerformAsync(plan, account.Length > 0 ? account : null);
        Log.Information("[NetworkCanvas] 구독취소 → {Result} mail={Mail} kind={Kind} account={Account}",
            outcome.Result, ActionLog.Mail(email.Id), plan.Kind, ActionLog.Account(account));

        bool removeFromList = false;
        string message;
        // Unsubscribed and OpenedInBrowser both count as done and lead to recording the sender.
        // Any other result only shows the failure toast and leaves the selection alone.
        switch (outcome.Result)
        {
            case AiProposal.Transport.UnsubscribeService.UnsubResult.Unsubscribed:
                message = LocStr("unsubscribe.toast.success", sender, $"Unsubscribed from {sender}");
                removeFromList = true;
                break;
            case AiProposal.Transport.UnsubscribeService.UnsubResult.OpenedInBrowser:
                message = LocStr("unsubscribe.toast.openedInBrowser", "Opened the unsubscribe page in your browser");
                removeFromList = true;
                break;
            default:
                message = LocStr("unsubscribe.toast.failure", "Couldn't unsubscribe");
                break;
        }

        // On success the sender email is recorded in the registry with the current Unix time in
        // seconds, the mail selection is cleared, and the unsubscribe button and command state are
        // re-raised.
        if (removeFromList)
        {
            // 구독취소한 발신자로 기록하고 선택을 비운다.
            AiProposal.Transport.UnsubscribedRegistry.Add(senderEmail, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            Workspace.ClearMailSelection();
            RefreshUnsubscribeFacade();
            // Subscription coloring is reloaded only while that color mode is active.
            if (Workspace.ColorMode == PeopleColorMode.Subscriptions)
                await RefreshSubscriptionsAsync();
        }

        // The toast is shown for every outcome that reached the service call, success or failure.
        PresentUnsubscribeToast(message);
    }

    /// 확인 문구·토스트의 발신자 이름 — 비면 이메일로 대신한다.
    private static string UnsubscribeSenderName(Models.EmailEntity email)
    {
        // Example: a Sender of "  " falls back to the trimmed email address; if both are null, the
        // result is empty.
        string name = (email.Sender ?? string.Empty).Trim();
        return name.Length > 0 ? name : (email.Email ?? string.Empty).Trim();
    }

    /// 토스트로 알린다 — 표시 경로가 없거나 실패하면 로그만 남는다.
    private static void PresentUnsubscribeToast(string message)
    {
        // A null presentation hook shows nothing, and any exception from it is caught and logged
        // at debug level, so a toast failure never breaks the unsubscribe flow.
        try
        {
            AppStatus.TelemetryRuntime.PresentError?.Invoke(
                new AppStatus.ErrorKit.ErrorUIPresentation(AppStatus.ErrorKit.ErrorUISurface.Toast, message));
        }
        catch (Exception ex) { Log.Debug(ex, "[NetworkCanvas] 구독취소 토스트 표시 실패 — 무시(부트 전/hook 미배선)"); }
    }

    private void RefreshUnsubscribeFacade()
    {
        // Raises the button's visibility and re-queries the command, since both depend on the
        // current unsubscribe target.
        OnPropertyChanged(nameof(ShowUnsubscribeButton));
        UnsubscribeCommand.NotifyCanExecuteChanged();
    }

    /// 메일 선택이 바뀌면 선택에 딸린 표시와 명령 가능 여부를 다시 알린다.
    private void RefreshMailSelectionFacade()
    {
        // Raises every property and command state that depends on the selected mail ids, plus the
        // unsubscribe facade.
        OnPropertyChanged(nameof(SelectedMailEmails));
        OnPropertyChanged(nameof(MailSelectionRevision));
        NotifyMailCellSelection();
        OnPropertyChanged(nameof(HasMailSelection));
        OnPropertyChanged(nameof(SingleMailSelected));
        OnPropertyChanged(nameof(MailSelectionLabel));
        MailShareCommand.NotifyCanExecuteChanged();
        MailRemindCommand.NotifyCanExecuteChanged();
        MailLabelCommand.NotifyCanExecuteChanged();
        MailShareTargetsCommand.NotifyCanExecuteChanged();
        MailRemindTargetsCommand.NotifyCanExecuteChanged();
        MailLabelTargetsCommand.NotifyCanExecuteChanged();
        RefreshUnsubscribeFacade();
    }

    #endregion

    public IRelayCommand CloseOrganizationCommand => _closeOrg ??= new RelayCommand(
        () => Workspace.CloseOrganization());

    /// <summary>
    /// The rebuild task is returned so AsyncRelayCommand tracks it while it runs.
    /// </summary>
    public IAsyncRelayCommand RebuildCommand => _rebuild ??= new AsyncRelayCommand(() =>
    {
        Log.Information("[NetworkCanvas] 다시 그리기(강제 재구성) 요청");
        return Workspace.ForceRebuildAsync();
    });

    public IRelayCommand ClearSelectionCommand => _clearSel ??= new RelayCommand(
        () => Workspace.ClearSelection());

    /// 선택한 사람들을 속한 조직에서 모두 뺀다.
    public IAsyncRelayCommand RemoveFromOrganizationCommand => _removeFromOrg ??= new AsyncRelayCommand(RemoveSelectionFromOrganizationsAsync);

    private async Task RemoveSelectionFromOrganizationsAsync()
    {
        // Requires a signed-in account; with none, nothing is removed.
        if (string.IsNullOrEmpty(_session.CurrentUserEmail))
        {
            Log.Information("[조직] 선택 제거 거절 reason=no_account");
            return;
        }
        // Only selected contacts that belong to at least one organization are targets, and the
        // prompt shows their count, not the whole selection's.
        var targets = Workspace.SelectedContactEmails.Where(e => OrgIdsOf(e).Count > 0).ToList();
        if (targets.Count == 0)
        {
            Log.Information("[조직] 선택 제거 거절 reason=no_member_in_org 선택 {N}명", Workspace.SelectedContactEmails.Count);
            return;
        }
        // Cancel is the default; only choice 0 goes ahead with removal.
        if (UserPrompt.Ask(L("network.removeFromOrg"),
                L("network.removeFromOrgConfirm", targets.Count),
                new[] { new PromptChoice(L("network.removeFromOrg"), PromptRole.Destructive), new PromptChoice(L("common.cancel"), PromptRole.Cancel) },
                defaultIndex: 1) != 0)
        {
            Log.Information("[조직] 선택 제거 취소 사람 {N}명", targets.Count);
            return;
        }
        // Counts memberships, not people. Example: two people in 2 and 1 organizations give
        // removed = 3.
        int removed = 0;
        // ToList snapshots each person's organization ids, because removals during the loop could
        // change what OrgIdsOf returns.
        foreach (var email in targets)
            foreach (var orgId in OrgIdsOf(email).ToList())
            {
                await RemoveMemberFromOrganizationAsync(orgId, email);
                removed++;
            }
        Log.Information("[조직] 선택 제거 — 사람 {People}명 · 멤버십 {Links}건", targets.Count, removed);
        // Selection is cleared and data reloaded once, after all removals.
        Workspace.ClearSelection();
        await LoadDataAsync();
    }

    /// 선택한 사람들로 새 조직을 만든다.
    public IAsyncRelayCommand NewOrgFromSelectionCommand => _newOrg ??= new AsyncRelayCommand(() =>
    {
        Log.Information("[NetworkCanvas] 선택으로 새 조직 선택 {N}명", Workspace.SelectedContactEmails.Count);
        // The new organization starts with the localized default name.
        return Workspace.CreateOrganizationFromSelectionAsync(LocStr("network.newOrg", "New Organization"));
    });

    /// 선택에서 새 조직을 만드는 중인지와 그 이름 입력.
    public bool IsCreatingOrgFromSelection
    {
        get => _creatingOrgFromSelection;
        // Notifies only when the value actually changes.
        private set { if (_creatingOrgFromSelection != value) { _creatingOrgFromSelection = value; OnPropertyChanged(nameof(IsCreatingOrgFromSelection)); } }
    }
    public string NewOrgFromSelectionName
    {
        get => _newOrgFromSelectionName;
        set
        {
            // Null is stored as empty, so CanCommitNewOrgFromSelection can trim without a null
            // check. The commit command's CanExecute is re-queried on each change.
            var v = value ?? string.Empty;
            if (_newOrgFromSelectionName == v) return;
            _newOrgFromSelectionName = v;
            OnPropertyChanged(nameof(NewOrgFromSelectionName));
            _commitNewOrgFromSel?.NotifyCanExecuteChanged();
        }
    }
    /// <summary>
    /// Example: "  " trims to length 0, so committing is disabled until a visible character is
    /// typed.
    /// </summary>
    public bool CanCommitNewOrgFromSelection => _newOrgFromSelectionName.Trim().Length > 0;
}
