/*
 * Holds the right-pane state of the network canvas on top of a NetworkCanvasViewModel: contact
 * selection, organization scope and detail, AI organization suggestions, the mail list selection
 * and mail action sheets. Selectors such as Contacts, ActiveOrg and MailListEmails are recomputed
 * from the view model's collections and the current Scope or selection on every read. Organization
 * detail loads are asynchronous and guarded by a version counter, so opening, closing or a member
 * change makes older loads stop before they write. Accepting or dismissing a suggestion removes
 * it, and ExitPromptRequested fires once none remain. Mail actions run on the selected mails, then
 * clear the selection and refetch whichever pool the list came from.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Lanrera.Windows.AiProposal.Transport;
using Lanrera.Windows.Insights;
using Lanrera.Windows.Models;
using Lanrera.Windows.NetworkCanvas.Models;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Views.NetworkCanvas;
using CommunityToolkit.Mvvm.ComponentModel;
using Serilog;

namespace Lanrera.Windows.NetworkCanvas
{
    /// <summary>
    /// Network Canvas 메인창 전용 모델 — 우측 패널에서 조직 추천 승인 플로우와 메일 목록 상태를 다룬다.
    /// <see cref="NetworkCanvasViewModel"/> 위에 올라서, 우측 패널의 상태 전이를 소유한다.
    /// </summary>
    public partial class NetworkWorkspaceModel : ObservableObject
    {
        public NetworkCanvasViewModel ViewModel { get; }

        [ObservableProperty]
        private RightPaneTab _rightTab = RightPaneTab.Organization;

        [ObservableProperty]
        private NetworkScope _scope = NetworkScope.All;

        [ObservableProperty]
        private PeopleColorMode _colorMode;

        public ReplaceableCollection<string> SelectedContactEmails { get; } = new();

        public ObservableCollection<OrganizationSuggestion> Suggestions { get; } = new ObservableCollection<OrganizationSuggestion>();

        [ObservableProperty]
        private string? _activeOrgId;

        [ObservableProperty]
        private bool _isRequestingSuggestions;

        /// <summary>추천 후보가 모두 비었을 때 호출된다 — 호스트가 종료 프롬프트를 띄운다.</summary>
        public event Action? ExitPromptRequested;

        // ── 메일함 / 메일 미리보기 상태 ──

        [ObservableProperty]
        private EmailEntity? _openedEmail;

        // ── 조직 상세 ──

        /// <summary>조직 상세의 관계 흐름 (로드 완료 전 null).</summary>
        [ObservableProperty]
        private OrgRelationFlow? _activeOrgRelationFlow;

        /// <summary>관계 흐름 AI 내러티브 — 조직 상세 진입 시 관련 메일이 있으면 채운다.</summary>
        [ObservableProperty]
        private string? _activeOrgFlowNarrative;

        /// <summary>
        /// Generation counter for organization detail loads. Each load captures its own incremented
        /// value and abandons its work after any await if the counter has moved since.
        /// OpenOrganization and CloseOrganization also bump it so that in-flight loads are dropped.
        /// </summary>
        private int _orgDetailLoadVersion;

        /// <summary>열린 메일 작업 시트 (라벨/공유/리마인드) — null이면 닫힘.</summary>
        [ObservableProperty]
        private MailActionSheet? _actionSheet;

        /// <summary>도크 액션 에러 배너 — 액션 실행 시에만 세팅한다.</summary>
        [ObservableProperty]
        private string? _actionErrorMessage;

        /// <summary>
        /// Holds ids from the current mail list. ToggleMailSelection keeps it free of duplicates.
        /// </summary>
        public ObservableCollection<string> SelectedMailIds { get; } = new();

        public NetworkWorkspaceModel(NetworkCanvasViewModel viewModel)
        {
            ViewModel = viewModel;
            // Only a change to the currently open organization triggers a reload. That reload goes
            // through the version guard, so it supersedes any load still running for the same
            // organization.
            viewModel.OrganizationMembersChanged += id =>
            {
                if (id != ActiveOrgId) return;
                var org = viewModel.OrganizationNodes.FirstOrDefault(o => o.Id == id);
                if (org != null) _ = LoadOrganizationDetailAsync(org);
            };
        }

        /// <summary>
        /// The refresh is not awaited. Contacts reads whatever SubscriptionSenderEmails holds at
        /// the moment it is called.
        /// </summary>
        partial void OnColorModeChanged(PeopleColorMode value)
        {
            if (value == PeopleColorMode.Subscriptions)
                _ = ViewModel.RefreshSubscriptionsAsync();
        }

        // ── 순수 셀렉터 — XAML 바인딩이 관찰하는 유일한 소스 ──

        public IReadOnlyList<CapsuleNode> Contacts(NetworkScope scope)
        {
            // User and account nodes are excluded, so only other people are listed.
            var people = ViewModel.AllContactNodes.Where(c => !c.IsUser && !c.IsAccount);
            // For an Organization scope with id "o1", only contacts whose OrganizationIds contains
            // "o1" are kept. A null OrganizationId keeps nobody, and any other kind falls back to
            // everyone.
            IEnumerable<CapsuleNode> scoped = scope.ScopeKind switch
            {
                NetworkScope.Kind.All => people,
                NetworkScope.Kind.Ungrouped => people.Where(c => c.OrganizationIds.Count == 0),
                NetworkScope.Kind.Organization => people.Where(c => scope.OrganizationId != null && c.OrganizationIds.Contains(scope.OrganizationId)),
                _ => people
            };

            if (ColorMode == PeopleColorMode.Subscriptions)
            {
                var senders = ViewModel.SubscriptionSenderEmails;
                return scoped.Where(c => senders.Contains((c.Email ?? string.Empty).Trim().ToLowerInvariant())).ToList();
            }

            return scoped.ToList();
        }

        /// <summary>
        /// Re-resolved on every read. It returns null when the id is unset or no current node has
        /// that id.
        /// </summary>
        public OrganizationNode? ActiveOrg =>
            ActiveOrgId == null ? null : ViewModel.OrganizationNodes.FirstOrDefault(o => o.Id == ActiveOrgId);

        public void ToggleSelection(string email)
        {
            if (SelectedContactEmails.Contains(email))
                SelectedContactEmails.Remove(email);
            else
                SelectedContactEmails.Add(email);
        }

        /// <summary>멤버 명단에서 선택 — additive(ctrl)이면 합집합, 아니면 명단 밖의 기존 선택을 버리고 클릭분을 더한다.</summary>
        public void Select(IEnumerable<string> emails, bool additive)
        {
            // A caller's list is reused as is. Any other sequence is materialized once, because it
            // is enumerated twice below.
            var byRoster = emails as IList<string> ?? emails.ToList();
            var roster = new HashSet<string>(byRoster, StringComparer.Ordinal);
            var merged = new List<string>(SelectedContactEmails.Count + byRoster.Count);
            var seen = new HashSet<string>(StringComparer.Ordinal);
            // Additive mode keeps every existing selection. Otherwise only selections inside the
            // clicked roster survive. Example: with [a,b] selected and roster [b,c], non-additive
            // gives [b,c] and additive gives [a,b,c]. Order is existing entries first, then new
            // ones.
            foreach (var keep in SelectedContactEmails)
            {
                if ((additive || roster.Contains(keep)) && seen.Add(keep)) merged.Add(keep);
            }
            foreach (var e in byRoster)
                if (seen.Add(e)) merged.Add(e);
            // 결과가 기존과 같으면 치환하지 않는다 — 불필요한 컬렉션 변경 알림 방지.
            if (merged.SequenceEqual(SelectedContactEmails, StringComparer.Ordinal)) return;
            SelectedContactEmails.ReplaceAll(merged); // 컬렉션 자체는 유지(참조 고정).
        }

        public void ClearSelection() => SelectedContactEmails.Clear();

        public void OpenOrganization(string id)
        {
            // Clearing the flow and narrative and bumping the version happen before the lookup. A
            // missing organization therefore still invalidates earlier loads and leaves an empty
            // detail.
            ActiveOrgId = id;
            Scope = NetworkScope.Organization(id);
            ActiveOrgRelationFlow = null;
            ActiveOrgFlowNarrative = null;
            _orgDetailLoadVersion++;
            var org = ViewModel.OrganizationNodes.FirstOrDefault(o => o.Id == id);
            if (org == null) return;
            _ = LoadOrganizationDetailAsync(org);
        }

        private async Task LoadOrganizationDetailAsync(OrganizationNode org)
        {
            // Example: if organization B is opened while A is still fetching related emails, the
            // counter no longer matches A's captured version. A then returns at its next check
            // without writing.
            var version = ++_orgDetailLoadVersion;
            await ViewModel.FetchRelatedEmailsAsync(org);
            if (version != _orgDetailLoadVersion) return;
            var flow = await ViewModel.ComputeRelationFlowAsync(org.MemberEmails);
            if (version != _orgDetailLoadVersion) return;
            ActiveOrgRelationFlow = flow;
            // Runs only after the flow is published. Its result is not stored on this model.
            await ViewModel.SummarizeOrganizationIfNeededAsync(org.Id, org.Name, org.MemberEmails);
            if (version != _orgDetailLoadVersion) return;
            // 관계 흐름 서사 — 관련 메일 전체를 넘겨 설명 문장을 만든다.
            if (ViewModel.RelatedEmails.Count > 0)
            {
                // The narrative is requested only when related emails exist. It receives a copied
                // list rather than the live collection.
                var narrative = await ViewModel.FetchOrganizationFlowAsync(org.Name, ViewModel.RelatedEmails.ToList());
                if (version != _orgDetailLoadVersion) return;
                ActiveOrgFlowNarrative = narrative;
            }
        }

        public void CloseOrganization()
        {
            ActiveOrgId = null;
            ActiveOrgRelationFlow = null;
            ActiveOrgFlowNarrative = null;
            // Bumping here makes any pending load stop before it can repopulate a closed detail.
            // Only an Organization scope is reset, so an Ungrouped scope stays as it is.
            _orgDetailLoadVersion++;
            if (Scope.ScopeKind == NetworkScope.Kind.Organization)
                Scope = NetworkScope.All;
        }

        public async Task AssignSelectionToOrganizationAsync(string orgId)
        {
            var notAdded = 0;
            // Iterates over a copy, with adds awaited one at a time. Example: with three selected
            // contacts where one add returns false, notAdded is 1. If an add throws, the selection
            // is not cleared and nothing is reported.
            foreach (var email in SelectedContactEmails.ToList())
            {
                var added = await ViewModel.AddMemberToOrganizationAsync(orgId, email);
                if (!added) notAdded++;
            }
            ClearSelection();
            ViewModel.NotifyMembersNotAdded(notAdded);
        }

        public async Task CreateOrganizationFromSelectionAsync(string name)
        {
            // The emails are copied before any await so the request uses the selection as it was
            // at call time.
            var emails = SelectedContactEmails.ToList();
            var trimmed = name.Trim();
            // A blank or whitespace-only name falls back to the localized default organization
            // name.
            var resolvedName = trimmed.Length == 0 ? InsightLocalizer.L("network.newOrg") : trimmed;
            await ViewModel.CreateOrganizationAsync(resolvedName, emails);
            ClearSelection();
            // A forced rebuild reloads the data so the new organization appears.
            await ViewModel.LoadDataAsync(forceRebuild: true);
        }

        /// <summary>명칭만으로 멤버 없는 조직을 만든다. colorHex는 선택적 지정 색상.</summary>
        public async Task CreateOrganizationAsync(string name, string? colorHex = null)
        {
            var trimmed = name.Trim();
            var resolvedName = trimmed.Length == 0 ? InsightLocalizer.L("network.newOrg") : trimmed;
            // Creates an organization with no members; colorHex is passed through unchanged.
            await ViewModel.CreateOrganizationAsync(resolvedName, Array.Empty<string>(), colorHex: colorHex);
            await ViewModel.LoadDataAsync(forceRebuild: true);
        }

        public async Task ForceRebuildAsync()
        {
            await ViewModel.LoadDataAsync(forceRebuild: true);
        }

        /// <summary>
        /// Goes through the prompt-only overload, which uses "affiliation" granularity and "work"
        /// scope.
        /// </summary>
        public Task RequestSuggestionsAsync(RecommendationMode mode) =>
            RequestSuggestionsAsync(mode.Prompt());
        /// <summary>세분도·범위를 지정한 추천 요청 — 노트가 있으면 프롬프트로 쓰고, 없으면 기본 전체 추천 프롬프트를 쓴다.</summary>
        public Task RequestSuggestionsAsync(RecommendationGranularity granularity, RecommendationScope scope, string? note)
        {
            var noteText = (note ?? string.Empty).Trim();
            // An empty or whitespace note falls back to the Full mode prompt.
            var prompt = noteText.Length == 0 ? RecommendationMode.Full.Prompt() : noteText;
            return RequestSuggestionsAsync(prompt, granularity.WireValue(), scope.WireValue());
        }
        public Task RequestSuggestionsAsync(string prompt) => RequestSuggestionsAsync(prompt, "affiliation", "work");
        public async Task RequestSuggestionsAsync(string prompt, string granularity, string scope)
        {
            IsRequestingSuggestions = true;
            try
            {
                var suggestions = await ViewModel.RequestOrganizationSuggestionAsync(prompt, granularity, scope);
                // The old suggestions are cleared only after a successful response, so they stay
                // visible while a request is in flight.
                Suggestions.Clear();
                foreach (var suggestion in suggestions)
                    Suggestions.Add(suggestion);
            }
            catch (Exception ex)
            {
                // 실패 시 로그를 남기고 후보를 비워 종료 안내로 폴백한다.
                Log.Warning(ex, "[Canvas] 조직추천 요청 실패 — 종료 안내로 폴백");
                Suggestions.Clear();
            }
            finally
            {
                IsRequestingSuggestions = false;
            }

            // Runs after the loading flag is reset. Both a failed request and an empty result
            // raise the exit prompt.
            if (Suggestions.Count == 0)
                ExitPromptRequested?.Invoke();
        }

        /// <summary>수락 — 후보를 반영하고 목록에서 뺀다(반영 실패 시에도 목록에서 제거).</summary>
        public async Task AcceptSuggestionAsync(OrganizationSuggestion suggestion)
        {
            try
            {
                // Applies just this one suggestion. Failures are logged, and the finally block
                // removes it either way.
                await ViewModel.ApplyAcceptedSuggestionsAsync(new[] { suggestion });
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[Canvas] 조직 추천 수락 후처리 실패 — 후보는 목록에서 제거하고 진행");
            }
            finally
            {
                // 처리된 후보는 재선택·재요청되지 않도록 목록에서 뺀다.
                var pending = Suggestions.FirstOrDefault(s => s.Id == suggestion.Id);
                if (pending != null) Suggestions.Remove(pending);
                NotifySuggestionsClearedIfNeeded();
            }
        }

        public void DismissSuggestion(OrganizationSuggestion suggestion)
        {
            // Matching is by Id, so a different instance carrying the same Id is still removed.
            var pending = Suggestions.FirstOrDefault(s => s.Id == suggestion.Id);
            if (pending != null)
                Suggestions.Remove(pending);

            NotifySuggestionsClearedIfNeeded();
            // 거절 정보는 항목별 묶음(RejectionSets)과 함께 보낸다 — fire-and-forget.
            var rejectionEmails = suggestion.RejectionEmails;
            // Removal and the exit check happen before this call. Its task is not awaited, so the
            // method returns without waiting on it.
            ViewModel.DismissOrganizationSuggestionAsync(rejectionEmails, suggestion.IsAddition, suggestion.IsAiDecision, suggestion.RejectionSets);
        }

        /// <summary>suggestion이 하나도 남지 않으면 종료 프롬프트를 요청한다.</summary>
        private void NotifySuggestionsClearedIfNeeded()
        {
            if (Suggestions.Count == 0)
                ExitPromptRequested?.Invoke();
        }

        // 메일 목록은 선택 대상에서 파생된다 — 조직이 열렸거나 단일 연락처면 관련 메일, 아니면 최근 메일.
        private bool IsContextualMail =>
            Scope.ScopeKind == NetworkScope.Kind.Organization || SelectedContactEmails.Count == 1;

        /// <summary>
        /// Evaluated on every read. One selected contact or an open organization yields
        /// RelatedEmails, while zero or two or more contacts yield RecentEmails.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<EmailEntity> MailListEmails =>
            IsContextualMail ? ViewModel.RelatedEmails : ViewModel.RecentEmails;

        /// <summary>
        /// Follows the same source choice as MailListEmails, so the loading flag matches the list
        /// shown.
        /// </summary>
        public bool MailListLoading =>
            IsContextualMail ? ViewModel.IsRelatedEmailsLoading : ViewModel.IsLoadingRecent;

        // ── 메일 선택(ctrl 다중) 상태 ──

        public void ToggleMailSelection(string emailId, bool isSelected)
        {
            // The Contains check prevents duplicate ids. Removing an id that is not present has no
            // effect.
            if (isSelected)
            {
                if (!SelectedMailIds.Contains(emailId)) SelectedMailIds.Add(emailId);
            }
            else
            {
                SelectedMailIds.Remove(emailId);
            }
        }

        public void ClearMailSelection() => SelectedMailIds.Clear();

        public IReadOnlyList<EmailEntity> SelectedMails
        {
            get
            {
                if (SelectedMailIds.Count == 0) return Array.Empty<EmailEntity>();
                var ids = new HashSet<string>(SelectedMailIds, StringComparer.Ordinal);
                // Only ids found in the current mail list are resolved, and the result follows the
                // list's order. Ids not in the current pool are silently omitted.
                return MailListEmails.Where(e => ids.Contains(e.Id)).ToList();
            }
        }

        /// <summary>
        /// Null when zero or several ids are selected, or when the single id is not in the current
        /// list.
        /// </summary>
        public EmailEntity? SingleSelectedMail =>
            SelectedMailIds.Count == 1
                ? MailListEmails.FirstOrDefault(e => e.Id == SelectedMailIds[0])
                : null;

        public EmailEntity? UnsubscribeTargetMail
        {
            get
            {
                // 메일 선택이 우선, 없으면 단일 컨택으로 폴백한다.
                if (SingleSelectedMail is { } single && IsUnsubscribeEligible(single)) return single;
                // The contact fallback requires exactly one selected contact. It then takes the
                // first eligible mail in the current list.
                if (SelectedContactEmails.Count != 1) return null;
                return MailListEmails.FirstOrDefault(IsUnsubscribeEligible);
            }
        }

        // 대상 선별·억제 판정 — 수신 시각(Timestamp)을 UTC 유닉스 초로 바꿔 억제 여부를 묻는다.
        private static bool IsUnsubscribeEligible(EmailEntity mail) =>
            UnsubscribeService.BuildPlan(mail) != null &&
            !UnsubscribedRegistry.IsSuppressed(mail.Email, mail.Timestamp?.ToUniversalTime() is { } sent
                ? new DateTimeOffset(sent, TimeSpan.Zero).ToUnixTimeSeconds()
                : null);

        // 선택된 메일에 대한 단일 액션 경유점 — 결과 에러 메시지를 배너에 반영한다.
        public async Task PerformMailActionAsync(MailRowAction action)
        {
            // The targets are resolved before awaiting, so the action applies to the selection as
            // it was at call time.
            var targets = SelectedMails;
            if (targets.Count == 0) return;
            // The returned message always replaces the banner, so a null result clears any earlier
            // error.
            ActionErrorMessage = await ViewModel.PerformMailActionAsync(action, targets);
            ClearMailSelection();
            // The selection is cleared first, then the pool is refetched without awaiting.
            RefreshMailPoolAfterAction();
        }

        /// <summary>개별 라벨 토글(+ 라벨 패널) — 선택을 건드리지 않고 이 메일에만 적용한다.</summary>
        public async Task SetLabelAsync(EmailEntity email, string label, bool add)
        {
            // Only a non-null error overwrites the banner. A success leaves any previous message
            // in place.
            var err = await ViewModel.SetLabelAsync(email, label, add);
            if (err != null) ActionErrorMessage = err;
        }

        /// <summary>라벨 패널의 목록 — 계정 라벨 카탈로그와 같은 계정 메일의 라벨의 합집합.</summary>
        public async Task<System.Collections.Generic.IReadOnlyList<string>> LabelsForAccountAsync(EmailEntity email)
        {
            var catalog = await ViewModel.LabelCatalogForAccountAsync(email.AccountEmail);
            var acct = (email.AccountEmail ?? string.Empty).Trim().ToLowerInvariant();
            var fromMails = MailListEmails
                .Where(e => (e.AccountEmail ?? string.Empty).Trim().ToLowerInvariant() == acct)
                .SelectMany(e => e.LabelList);
            // Duplicates are dropped case-insensitively, keeping the first occurrence, so catalog
            // casing wins. Example: catalog ["Work"] plus mail labels ["work","Home"] gives
            // ["Home","Work"].
            return catalog.Concat(fromMails).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(s => s, StringComparer.OrdinalIgnoreCase).ToList();
        }

        // ── 메일 작업 시트 (라벨/공유/리마인드) ──

        public void OpenLabelPanel(System.Collections.Generic.IReadOnlyList<EmailEntity> emails)
        {
            // An empty list opens no sheet. Only the label panel warms the catalog before opening.
            if (emails.Count == 0) return;
            ViewModel.WarmLabelCatalog(); // 라벨 카탈로그를 미리 당겨온다
            ActionSheet = new MailActionSheet(MailActionSheetKind.Label, emails);
        }

        public void OpenLabelPanel(EmailEntity email) => OpenLabelPanel(new[] { email });

        public void OpenSharePanel(System.Collections.Generic.IReadOnlyList<EmailEntity> emails)
        {
            // An empty list leaves the current sheet unchanged.
            if (emails.Count > 0)
                ActionSheet = new MailActionSheet(MailActionSheetKind.Share, emails);
        }

        public void OpenSharePanel(EmailEntity email) => OpenSharePanel(new[] { email });

        public void OpenRemindPanel(System.Collections.Generic.IReadOnlyList<EmailEntity> emails)
        {
            // Same empty guard as the share panel, with no catalog warm-up.
            if (emails.Count > 0)
                ActionSheet = new MailActionSheet(MailActionSheetKind.Remind, emails);
        }

        public void OpenRemindPanel(EmailEntity email) => OpenRemindPanel(new[] { email });

        // 액션 후 현재 메일 목록의 원천(조직/단일 연락처/최근 메일)을 다시 불러온다.
        private void RefreshMailPoolAfterAction()
        {
            // Mirrors IsContextualMail's choice: organization scope refetches that organization's
            // mails, a single contact refetches that contact's mails, and anything else reloads
            // recent mail.
            if (Scope.ScopeKind == NetworkScope.Kind.Organization)
            {
                var org = ViewModel.OrganizationNodes.FirstOrDefault(o => o.Id == Scope.OrganizationId);
                // If the scoped organization is no longer among the nodes, nothing is refreshed.
                if (org != null) _ = ViewModel.FetchRelatedEmailsAsync(org);
            }
            else if (SelectedContactEmails.Count == 1)
            {
                _ = ViewModel.FetchRelatedEmailsAsync(SelectedContactEmails[0]);
            }
            else
            {
                _ = ViewModel.LoadRecentEmailsAsync();
            }
        }

    }
}
