/*
 * Drives the right-hand info panel shown beside an email: four lists of related mail (same sender,
 * sent to that sender, related inbox, recently viewed), a searchable picker, and the saved section
 * order, expanded lanes and panel visibility. Each load first tries a domain query service that is
 * resolved lazily; if that service is absent or throws, the load reads up to 500 emails from
 * IEmailRepository and filters them in memory. Section loads compare a context token that
 * ResetForNewContext replaces, so results from an older context are dropped, while picker loads
 * rely on a cancellation source instead. Results are applied through DispatchOnUi and announced
 * through OnSectionsReloaded or OnSectionStateChanged. Settings are stored as key=value lines in
 * one file, and SaveSetting rewrites one key at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lanrera.Windows.EmailLogic;
using Lanrera.Windows.Models;
using Lanrera.Windows.Repositories;
using Lanrera.Windows.Utilities;
using Lanrera.Windows.ViewModels;
using CommunityToolkit.Mvvm.ComponentModel;
using Serilog;

namespace Lanrera.Windows.Views.EmailControl
{
    /// <summary>
    /// EmailControl 우측 Info 패널 ViewModel.
    /// 정책:
    /// - observable / 동적 동기화 (혼합/필터/정렬/섹션 추가/제거) 0건
    /// - 신규 이메일 도착/상태 변경/계정 전환 등으로 인한 자동 재정렬·재query 0건
    /// - 명시적 사용자 행위(단일 클릭, 검색창 입력, 필터 칩 명시 선택, sort 명시 선택, 그룹 명시 추가)만 갱신 트리거.
    /// 호출부는 문맥이 실제로 바뀔 때만 호출해주면 정책을 지킨다.
    /// </summary>
    public partial class EmailControlInfoViewModel : ObservableObject
    {
        /// <summary>
        /// Used only on the fallback paths, and each load makes a single GetEmailsAsync call of up
        /// to 500 rows from offset 0.
        /// </summary>
        private readonly IEmailRepository _emails;

        // 도메인 쿼리: 실제 DB 풀을 받은 뒤에만 만들어진다(늦게 꽂히는 DbPool 보완).
        // 없거나 실패하면 기존 경로(IEmailRepository)로 간다.
        private EmailControlRelatedQueryService? _relatedQuery;
        /// <summary>
        /// Set before the lookup runs, so resolution is attempted at most once per instance, and a
        /// null result is cached just like a found service.
        /// </summary>
        private bool _relatedQueryResolved;
        private EmailControlRelatedQueryService? RelatedQuery
        {
            get
            {
                // After the first call the cached value is returned as is, whether it is a service
                // or null.
                if (_relatedQueryResolved) return _relatedQuery;
                _relatedQueryResolved = true;
                try
                {
                    // A registered service instance is preferred; if there is none, one is built
                    // from the persistence controller, provided that controller is registered.
                    _relatedQuery = AppServices.Get<EmailControlRelatedQueryService>();
                    if (_relatedQuery == null)
                    {
                        var pool = AppServices.Get<Lanrera.Windows.Core.PersistenceController>();
                        if (pool != null) _relatedQuery = new EmailControlRelatedQueryService(pool);
                    }
                }
                catch
                {
                    // Any exception during lookup or construction leaves the property null, which
                    // sends every caller to the repository fallback.
                    _relatedQuery = null;
                }
                return _relatedQuery;
            }
        }

        /// <summary>
        /// Maps the UI sort key onto the query service's value. Any key not listed, including
        /// DateDesc itself, maps to DateDesc.
        /// </summary>
        private static EmailPickerSortValue MapSort(EmailPickerSortKey key) => key switch
        {
            EmailPickerSortKey.DateAsc => EmailPickerSortValue.DateAsc,
            EmailPickerSortKey.FromAZ => EmailPickerSortValue.FromAZ,
            EmailPickerSortKey.SubjectAZ => EmailPickerSortValue.SubjectAZ,
            _ => EmailPickerSortValue.DateDesc,
        };

        /// <summary>
        /// The backing field _showInfoPanel is assigned directly, so the generated
        /// OnShowInfoPanelChanged hook does not fire and write the value straight back. The
        /// CollectionChanged handler is attached only after the collection is filled, so the
        /// initial restore does not trigger a save.
        /// </summary>
        public EmailControlInfoViewModel(IEmailRepository emails)
        {
            _emails = emails;
            // 저장된 패널 표시/접기 설정 복원(기본 켜짐).
            _showInfoPanel = LoadInfoPanelVisibility();
            // 저장된 섹션 순서 + 접기 상태 복원. 첫 실행/손상 시 기본값.
            SectionOrder = new System.Collections.ObjectModel.ObservableCollection<InfoSection>(LoadSectionOrder());
            // 순서가 바뀔 때마다(드래그 한 번) 저장 — 다음 실행에도 유지.
            SectionOrder.CollectionChanged += (_, _) => SaveSectionOrder();
            // A missing key means every section is expanded, while a key stored with an empty
            // value means none are. LoadExpandedSections keeps these two cases apart.
            _expandedSections = LoadExpandedSections();
        }

        /// <summary>
        /// 레인이 펼쳐졌는지 — 기본은 전부 펼침. 접힌 레인은 헤더만 보인다(드래그는 유지).
        /// </summary>
        public bool IsExpanded(InfoSection s) => _expandedSections.Contains(s);

        /// <summary>섹션을 접거나 다시 펼치고 저장한다 — 헤더의 chevron 토글.</summary>
        public void ToggleSection(InfoSection section)
        {
            // Adds or removes the section from the set, so calling it twice returns the section to
            // its earlier state.
            if (_expandedSections.Contains(section)) _expandedSections.Remove(section);
            else _expandedSections.Add(section);

            // Writes the whole set on every toggle, so the collapsed state survives a restart.
            SaveExpandedSections();
            // Only the toggled section is signalled, so the view can redraw just that lane.
            OnSectionStateChanged?.Invoke(section);
        }

        // MARK: - 섹션별 Show more (macOS Info 패널과 같은 정책)

        /// <summary>
        /// 섹션별 "Show more" 계수 — 돌아갈 때(ResetForNewContext)만 초기화. (macOS 섹션별 displayLimit 대응)
        /// </summary>
        private readonly Dictionary<InfoSection, int> _sectionDisplayLimits = new Dictionary<InfoSection, int>
        {
            [InfoSection.SameSender]    = 5,
            [InfoSection.SentToSender]  = 5,
            [InfoSection.RelatedInbox]  = 5,
            [InfoSection.RecentViewed]  = 5,
        };

        /// <summary>섹션별 현재 Show more 표시 개수 — 최초 5건.</summary>
        public int DisplayLimit(InfoSection s)
            => _sectionDisplayLimits.TryGetValue(s, out var v) ? v : 5;

        /// <summary>"Show more" 클릭 — 같은 섹션 안에서 다음 5건을 더 보여준다(교차 섞기 금지).</summary>
        public void ShowMoreForSection(InfoSection section)
        {
            // The limit only grows until the next reset. For example, 5 becomes 10 after one click
            // and 15 after two. The loaders request 50 rows per section (20 for recently viewed),
            // so past those counts a click reveals nothing further.
            _sectionDisplayLimits[section] = DisplayLimit(section) + 5;
            OnSectionStateChanged?.Invoke(section);
        }

        /// <summary>
        /// Iterates over AllCases instead of the initializer's four keys, so every known section
        /// returns to 5.
        /// </summary>
        private void ResetDisplayLimits()
        {
            foreach (var k in InfoSectionMeta.AllCases)
                _sectionDisplayLimits[k] = 5;
        }

        /// <summary>View의 ForEach가 사용하는 섹션별 행 데이터.</summary>
        public List<Lanrera.Windows.ViewModels.IMailRow> MailsFor(InfoSection s) => s switch
        {
            InfoSection.SameSender => SameSenderMails.Cast<Lanrera.Windows.ViewModels.IMailRow>().ToList(),
            InfoSection.SentToSender => SentToSenderMails.Cast<Lanrera.Windows.ViewModels.IMailRow>().ToList(),
            InfoSection.RelatedInbox => RelatedInboxMails.Cast<Lanrera.Windows.ViewModels.IMailRow>().ToList(),
            InfoSection.RecentViewed => RecentViewedMails.Cast<Lanrera.Windows.ViewModels.IMailRow>().ToList(),
            _ => new List<Lanrera.Windows.ViewModels.IMailRow>(),
        };

        /// <summary>섹션 내용 변경 신호(쿼리 완료 → UI 갱신).</summary>
        public event Action<InfoSection>? OnSectionStateChanged;

        /// <summary>모든 섹션의 로딩이 끝났음을 알린다 — View의 레인 스켈레톤 해제용.</summary>
        public event Action? OnSectionsReloaded;

        /// <summary>
        /// 섹션 순서 이동(드래그-리오더). 시스템이 먼저 옮겨 보여준 레인을 dragging→target으로 맞춘다.
        /// </summary>
        public void MoveSection(InfoSection dragging, InfoSection target)
        {
            // Dropping a lane onto itself is a no-op.
            if (dragging == target) return;
            var from = SectionOrder.IndexOf(dragging);
            var to = SectionOrder.IndexOf(target);
            // Also returns when either section is not present in SectionOrder.
            if (from < 0 || to < 0 || from == to) return;
            // For example, with the order [A,B,C,D], dragging A onto C moves it from index 0 to
            // index 2, giving [B,C,A,D]. Move raises CollectionChanged, and the constructor's
            // handler then persists the new order.
            SectionOrder.Move(from, to);
        }

        /// <summary>실행 후 환영(compose 빈 상태)로 돌아갈 때 호출 — 직전 런의 모든 결과 지운다.</summary>
        public void ResetForNewContext()
        {
            // The new token invalidates any detail or compose load still running, because their
            // continuations compare it against the token they captured and exit when it differs.
            _contextToken = Guid.NewGuid();
            // Picker loads are stopped through their cancellation source rather than the token.
            _pickerCts?.Cancel();

            // Each list is replaced with a new instance rather than cleared, so the generated
            // property sees a different reference and raises a change notification.
            SameSenderMails = new List<EmailEntity>();
            SentToSenderMails = new List<EmailEntity>();
            RelatedInboxMails = new List<EmailEntity>();
            RecentViewedMails = new List<EmailEntity>();
            ResetDisplayLimits();
            IsSearchMode = false;
            PickerItems = new List<EmailEntity>();
            PickerQuery = string.Empty;
            PickerHasMore = false;
            PickerIsLoading = false;
            PickerSortKey = EmailPickerSortKey.DateDesc;
            PickerAccount = null;
            PickerInbox = null;
            // Returns the picker window to its first page of 50.
            _pickerLimit = PickerPageSize;

            _currentAccountEmail = null;
            _currentSenderKey = null;
            _currentFolderRole = null;
            _currentEmailIdToExclude = null;
            _detailModeWasSent = false;

            // Fired even though every list is now empty, so the view redraws its lanes in their
            // cleared state.
            OnSectionsReloaded?.Invoke();
        }

        /// <summary>
        /// 상세 진입 또는 기존 상세 변경 시 호출. Info compose가 비어 있는 문제를 막기 위해 메일 목록 파일을
        /// 통째 읽지 않고 SQLite 도메인 쿼리(EmailControlRelatedQueryService)로 후보를 좁혀 받아온다.
        /// 네 섹션(Same Sender / Sent to this sender / Related Inbox / Recently Viewed)이 한 번에 채워진다.
        /// </summary>
        public async Task LoadForDetailAsync(EmailEntity email)
        {
            // Clears the previous context first, which also makes any earlier load that is still
            // in flight discard its results.
            ResetForNewContext();
            IsComposeMode = false;

            // Captured after the reset, so this load only ever compares against its own context.
            var token = _contextToken;
            var account = (email.AccountEmail ?? string.Empty).Trim();
            // With no account there is nothing to query, and the sections stay empty from the
            // reset.
            if (string.IsNullOrEmpty(account)) return;

            var roleLower = (email.FolderRole ?? string.Empty).Trim().ToLowerInvariant();
            // A substring test on the lowercased role, so a role such as "Sent Items" counts as
            // sent.
            var isSent = roleLower.Contains("sent");
            _detailModeWasSent = isSent;
            _currentAccountEmail = account;
            _currentFolderRole = email.FolderRole?.Trim();
            _currentEmailIdToExclude = email.Id;

            var senderKeyRaw = isSent
                ? account
                : (string.IsNullOrWhiteSpace(email.Email) ? email.Sender : email.Email);
            // NormalizeAddress never returns null, which is what makes the senderKey! uses below
            // hold. The key can still be empty, and the fallback filters then return empty lists.
            _currentSenderKey = NormalizeAddress(senderKeyRaw);
            var senderKey = _currentSenderKey;
            var currentId = email.Id;

            // The first access here may resolve or build the query service.
            var q = RelatedQuery;
            if (q != null)
            {
                try
                {
                    // All four queries are started before any await so they run concurrently. They
                    // take CancellationToken.None, so a stale load is detected by the token check
                    // rather than cancelled.
                    var sameSenderTask = q.FetchRelatedFromAsync(account, senderKey!, currentId, PickerPageSize, CancellationToken.None);
                    var sentToTask = q.FetchSentToRecipientAsync(account, senderKey!, currentId, PickerPageSize, CancellationToken.None);
                    var relatedInboxTask = q.FetchRelatedInboxAsync(account, email.FolderRole, email.InboxType, currentId, PickerPageSize, CancellationToken.None);
                    var recentTask = q.FetchRecentlyViewedAsync(account, currentId, 20, CancellationToken.None);

                    // WhenAll throws if any one query faults, and the whole detail load then moves
                    // to the fallback even when the other three succeeded.
                    await Task.WhenAll(sameSenderTask, sentToTask, relatedInboxTask, recentTask);
                    // Checked before touching any properties, because ResetForNewContext may have
                    // run during the await.
                    if (_contextToken != token) return;

                    // Reading Result does not block here, because WhenAll has already completed
                    // all four tasks.
                    var sameSender = sameSenderTask.Result;
                    var sentTo = sentToTask.Result;
                    var relatedInbox = relatedInboxTask.Result;
                    var recent = recentTask.Result;

                    // The token is checked again inside the callback, because a new context may
                    // begin between posting the work and its running on the UI thread.
                    await DispatchOnUi(() =>
                    {
                        if (_contextToken != token) return;
                        SameSenderMails = sameSender.ToList();
                        SentToSenderMails = sentTo.ToList();
                        RelatedInboxMails = relatedInbox.ToList();
                        RecentViewedMails = recent.ToList();
                        OnSectionsReloaded?.Invoke();
                    });
                    // Skips the fallback once the domain path has succeeded.
                    return;
                }
                catch
                {
                    /* 도메인 쿼리 실패 → 아래 기존 경로로 안전하게 되돌아간다. */
                }
            }

            /* 폴백: 도메인 쿼리를 쓸 수 없거나 실패했을 때 기존 IEmailRepository 경로. */
            try
            {
                // The fallback filters all four sections from this one snapshot, so mail outside
                // these 500 rows cannot appear in any section.
                var all = await _emails.GetEmailsAsync(account, null, 0, 500, CancellationToken.None);
                if (_contextToken != token) return;
                await DispatchOnUi(() =>
                {
                    if (_contextToken != token) return;
                    // Sent mail is included only when the opened email was itself sent, as decided
                    // by the isSent flag passed in.
                    SameSenderMails = FilterSameSender(all, senderKey!, currentId, isSent).Take(PickerPageSize).ToList();
                    SentToSenderMails = FilterSentToRecipient(all, senderKey!, currentId).Take(PickerPageSize).ToList();
                    RelatedInboxMails = FilterRelatedInbox(all, email.FolderRole, email.InboxType, currentId).Take(PickerPageSize).ToList();
                    // Recently viewed keeps 20 rows, matching the domain path.
                    RecentViewedMails = FilterRecentViewed(all, currentId).Take(20).ToList();
                    OnSectionsReloaded?.Invoke();
                });
            }
            catch { /* fail-closed: 빈 화면 유지 */ }
        }

        /// <summary>
        /// compose에 들어왔을 때 자주쓰는 To(Sent/Recently sent) + recent 갱신. 도메인 쿼리 경로 우선.
        /// </summary>
        public async Task LoadForComposeAsync(string accountEmail, string inboxType)
        {
            // The reset also clears any section data left over from detail mode.
            ResetForNewContext();
            IsComposeMode = true;

            var token = _contextToken;
            var account = (accountEmail ?? string.Empty).Trim();
            // A blank or null account leaves the panel empty.
            if (string.IsNullOrEmpty(account)) return;
            // Only the account is recorded, and the sender, role and exclude fields stay null
            // after the reset.
            _currentAccountEmail = account;

            var q = RelatedQuery;
            if (q != null)
            {
                try
                {
                    // In compose, the SameSenderMails slot holds the user's own sent mail. Sent-to
                    // and related inbox stay empty, and VisibleSectionOrder narrows the lanes to
                    // ComposeSections.
                    var mySentTask = q.FetchMySentEmailsAsync(account, null, PickerPageSize, CancellationToken.None);
                    // Passes a null exclude id because there is no open email to leave out.
                    var recentTask = q.FetchRecentlyViewedAsync(account, null, 20, CancellationToken.None);
                    await Task.WhenAll(mySentTask, recentTask);
                    if (_contextToken != token) return;

                    var mySent = mySentTask.Result;
                    var recent = recentTask.Result;
                    await DispatchOnUi(() =>
                    {
                        if (_contextToken != token) return;
                        SameSenderMails = mySent.ToList();
                        RecentViewedMails = recent.ToList();
                        OnSectionsReloaded?.Invoke();
                    });
                    return;
                }
                catch { /* 도메인 쿼리 실패 → 폴백 */ }
            }

            try
            {
                var all = await _emails.GetEmailsAsync(account, null, 0, 500, CancellationToken.None);
                if (_contextToken != token) return;
                await DispatchOnUi(() =>
                {
                    if (_contextToken != token) return;
                    // Treats as sent any mail in a sent folder or flagged IsOutgoing, newest
                    // first. Mail with a missing timestamp sorts as DateTime.MinValue and so lands
                    // last.
                    SameSenderMails = all.Where(IsSentRole)
                        .OrderByDescending(e => e.Timestamp ?? DateTime.MinValue)
                        .Take(PickerPageSize)
                        .ToList();
                    RecentViewedMails = FilterRecentViewed(all, null).Take(20).ToList();
                    OnSectionsReloaded?.Invoke();
                });
            }
            catch { /* fail-closed */ }
        }

        /// <summary>
        /// 실제 "Show more"/"Change" 클릭에서만 돌아간다. 검색 상태를 비우고 첫 페이지를 다시 불러온다.
        /// </summary>
        public void OpenSearch()
        {
            // Every picker field is reset before the first-page load, so an earlier query or page
            // size does not carry over.
            IsSearchMode = true;
            PickerQuery = string.Empty;
            PickerItems = new List<EmailEntity>();
            PickerHasMore = false;
            _pickerLimit = PickerPageSize;
            // The task is discarded; results arrive through the picker properties and
            // OnSectionsReloaded.
            _ = PerformPickerLoadAsync(reset: true);
        }

        /// <summary>
        /// Clears only the query and items, leaving the account, inbox and sort chips as they were
        /// for the next OpenSearch.
        /// </summary>
        public void CloseSearch()
        {
            IsSearchMode = false;
            PickerItems = new List<EmailEntity>();
            PickerQuery = string.Empty;
            _pickerLimit = PickerPageSize;
            // Tells the view to draw the sections again in place of the picker.
            OnSectionsReloaded?.Invoke();
        }

        /// <summary>
        /// Each call restarts from page one, and PerformPickerLoadAsync cancels the load started by
        /// the previous call.
        /// </summary>
        public void UpdateSearchQuery(string q)
        {
            PickerQuery = q;
            _pickerLimit = PickerPageSize;
            PickerItems = new List<EmailEntity>();
            PickerHasMore = false;
            if (!string.IsNullOrWhiteSpace(q))
            {
                // Only a non-blank query is recorded. A failure to record is logged at Debug level
                // with just the exception type name, and the search still runs.
                try { Lanrera.Windows.AppStatus.Sensors.SearchActionSensor.Submitted("infoView_picker", "picker"); }
                catch (Exception ex) { Log.Debug("[EmailControlInfo] 검색 제출 기록 실패 code={Code}", ex.GetType().Name); }
            }
            _ = PerformPickerLoadAsync(reset: true);
        }

        public void UpdatePickerAccount(string account)
        {
            // A blank value becomes null, which means no account filter and turns the account chip
            // off.
            PickerAccount = string.IsNullOrWhiteSpace(account) ? null : account;
            _pickerLimit = PickerPageSize;
            PickerItems = new List<EmailEntity>();
            PickerHasMore = false;
            _ = PerformPickerLoadAsync(reset: true);
        }

        public void UpdatePickerInbox(string inbox)
        {
            // A blank value becomes null, which removes the inbox filter and its chip.
            PickerInbox = string.IsNullOrWhiteSpace(inbox) ? null : inbox;
            _pickerLimit = PickerPageSize;
            PickerItems = new List<EmailEntity>();
            PickerHasMore = false;
            _ = PerformPickerLoadAsync(reset: true);
        }

        public void UpdatePickerSort(EmailPickerSortKey key)
        {
            // Choosing the sort that is already active does not reload.
            if (PickerSortKey == key) return;
            PickerSortKey = key;
            _pickerLimit = PickerPageSize;
            PickerItems = new List<EmailEntity>();
            PickerHasMore = false;
            _ = PerformPickerLoadAsync(reset: true);
        }

        public void LoadMorePicker()
        {
            // Prevents overlapping page loads and stops requests once the last page has been
            // shown.
            if (PickerIsLoading || !PickerHasMore) return;
            _ = PerformPickerLoadAsync(reset: false);
        }

        /// <summary>
        /// 검색창이 열린 동안에만 호출.
        /// - 자유 텍스트: subject/sender/email.
        /// - 받은편지함 토큰: folderRole 또는 inboxType contains. 미지정 시 무필터.
        /// - sort: 날짜/보낸이/제목.
        /// - 페이지네이션: 50건씩, 최대 500건.
        /// </summary>
        private async Task PerformPickerLoadAsync(bool reset)
        {
            // Cancels the previous picker load and makes this source the current one, so the older
            // load's cancellation checks stop it from writing results.
            _pickerCts?.Cancel();
            var cts = new CancellationTokenSource();
            _pickerCts = cts;
            var ct = cts.Token;

            // Worked example: a reset sets the limit to 50, and each load-more call adds 50 (100,
            // 150 and so on up to 500), after which the limit stays at 500. Each request starts
            // from offset 0, so the whole list is replaced rather than appended to.
            if (reset)
            {
                _pickerLimit = PickerPageSize;
            }
            else
            {
                _pickerLimit = Math.Min(_pickerLimit + PickerPageSize, 500);
            }

            // The picker's own account filter takes priority; otherwise the account of the current
            // detail or compose context is used.
            var account = PickerAccount ?? _currentAccountEmail;
            // With no account the picker is cleared and the method returns before the loading flag
            // is set.
            if (string.IsNullOrEmpty(account))
            {
                PickerItems = new List<EmailEntity>();
                PickerHasMore = false;
                return;
            }

            // Set before the first await, so LoadMorePicker's guard sees a load in progress.
            PickerIsLoading = true;
            // The inputs are copied into locals so that property changes made during the await do
            // not mix into this request.
            var q = (PickerQuery ?? string.Empty).Trim();
            var inbox = PickerInbox;
            var sort = PickerSortKey;
            var limit = _pickerLimit;

            var svc = RelatedQuery;
            if (svc != null)
            {
                try
                {
                    // Always requests offset 0 with the growing limit, and the service reports
                    // whether more rows remain.
                    var (page, hasMore) = await svc.SearchPickerAsync(account!, inbox, q, MapSort(sort), 0, limit, ct);
                    // A newer load or a reset owns the picker state now, so this result is
                    // dropped.
                    if (ct.IsCancellationRequested) return;
                    var pageList = page.ToList();
                    await DispatchOnUi(() =>
                    {
                        if (ct.IsCancellationRequested) return;
                        PickerIsLoading = false;
                        PickerItems = pageList;
                        PickerHasMore = hasMore;
                        OnSectionsReloaded?.Invoke();
                    });
                    return;
                }
                catch (OperationCanceledException) { return; }
                catch { /* 검색 실패 → 폴백으로 되돌아간다 */ }
            }

            /* 폴백: 도메인 쿼리를 쓸 수 없거나 실패했을 때 기존 필터 경로 */
            try
            {
                // The fallback searches only these 500 rows, so matches outside them are never
                // found.
                var all = await _emails.GetEmailsAsync(account, null, 0, 500, ct);
                if (ct.IsCancellationRequested) return;

                IEnumerable<EmailEntity> filtered = all;
                // The inbox token is matched as a substring against either the folder role or the
                // inbox type.
                if (!string.IsNullOrEmpty(inbox))
                {
                    filtered = filtered.Where(e => RoleOrTypeContains(e, inbox));
                }
                // The query has already been trimmed, and a blank query applies no text filter.
                if (!string.IsNullOrEmpty(q))
                {
                    filtered = filtered.Where(e => MatchesQuery(e, q));
                }
                var sorted = SortPicker(filtered, sort).ToList();
                // For example, with 130 matches and a limit of 50, hasMore is true and 50 rows are
                // shown; once the limit reaches 150, all 130 rows show and hasMore is false.
                var hasMore = sorted.Count > limit;
                var page = sorted.Take(limit).ToList();
                await DispatchOnUi(() =>
                {
                    if (ct.IsCancellationRequested) return;
                    PickerIsLoading = false;
                    PickerItems = page;
                    PickerHasMore = hasMore;
                    OnSectionsReloaded?.Invoke();
                });
            }
            catch
            {
                // On failure only the loading flag is cleared; the items and the hasMore flag keep
                // whatever values they had.
                await DispatchOnUi(() => { PickerIsLoading = false; });
            }
        }

        /// <summary>
        /// 검색 chip 드롭다운의 계정 메뉴 — 현재 결과와 섹션에 나온 계정(중복 제거, 정렬).
        /// </summary>
        public IReadOnlyList<string> PickerAccountOptions()
            => PickerItems.Concat(SameSenderMails).Concat(RelatedInboxMails)
                .Select(e => (e.AccountEmail ?? string.Empty).Trim())
                .Where(s => s.Length > 0)
                .Distinct()
                .OrderBy(s => s)
                .ToList();

        /// <summary>받은편지함 타입 옵션(중복 제거, 정렬).</summary>
        public IReadOnlyList<string> PickerInboxOptions()
            => PickerItems.Concat(SameSenderMails).Concat(RelatedInboxMails)
                .Select(e => (e.InboxType ?? string.Empty).Trim())
                .Where(s => s.Length > 0)
                .Distinct()
                .OrderBy(s => s)
                .ToList();

        /// <summary>
        /// An account or inbox chip is active when its filter is non-blank, and the sort chip when
        /// the sort differs from the default DateDesc.
        /// </summary>
        public bool IsAccountActive => !string.IsNullOrWhiteSpace(PickerAccount);
        public bool IsInboxActive => !string.IsNullOrWhiteSpace(PickerInbox);
        public bool IsSortActive => PickerSortKey != EmailPickerSortKey.DateDesc;
        public bool IsQueryActive => !string.IsNullOrWhiteSpace(PickerQuery);

        /// <summary>
        /// When no filter is set, these fall back to the localized "all" labels.
        /// </summary>
        public string AccountLabelText => IsAccountActive ? PickerAccount! : InfoLoc.L("info.allAccounts");
        public string InboxLabelText => IsInboxActive ? PickerInbox! : InfoLoc.L("info.allMail");
        public string SortLabelText => InfoSectionMeta.SortMenuTitle(PickerSortKey);

        /// <summary>현재 활성화된 필터/검색 chip 표시 텍스트 목록.</summary>
        public IReadOnlyList<string> ActiveFilterChips()
        {
            // Chips are listed in a fixed order: account, inbox, sort, then the trimmed query in
            // curly quotes.
            var list = new List<string>();
            if (IsAccountActive) list.Add(AccountLabelText);
            if (IsInboxActive) list.Add(InboxLabelText);
            if (IsSortActive) list.Add("Sort: " + SortLabelText);
            if (IsQueryActive) list.Add("“" + PickerQuery.Trim() + "”");
            return list;
        }

        // ─── 정책 helpers ─────────────────────────────────────────────────

        private static string NormalizeAddress(string? raw)
            => (raw ?? string.Empty).Trim().ToLowerInvariant();

        /// <summary>
        /// A mail counts as sent if its lowercased role contains "sent" or its IsOutgoing flag is
        /// set.
        /// </summary>
        private static bool IsSentRole(EmailEntity e)
            => (e.FolderRole ?? string.Empty).ToLowerInvariant().Contains("sent") || e.IsOutgoing;

        /// <summary>
        /// Both sides are lowercased and compared by substring, so the token "Sent" matches the
        /// role "sent items".
        /// </summary>
        private static bool RoleOrTypeContains(EmailEntity e, string token)
        {
            var t = token.Trim().ToLowerInvariant();
            var role = (e.FolderRole ?? string.Empty).ToLowerInvariant();
            var inbox = (e.InboxType ?? string.Empty).ToLowerInvariant();
            return role.Contains(t) || inbox.Contains(t);
        }

        /// <summary>
        /// Requires an exact match after normalization on either Email or Sender, always leaves out
        /// the current mail, and orders newest first.
        /// </summary>
        private static List<EmailEntity> FilterSameSender(IEnumerable<EmailEntity> all, string senderKey, string? excludeId, bool isSent)
        {
            if (string.IsNullOrEmpty(senderKey)) return new List<EmailEntity>();
            return all
                .Where(e => e.Id != excludeId)
                .Where(e => isSent || !IsSentRole(e))
                .Where(e => NormalizeAddress(e.Email) == senderKey || NormalizeAddress(e.Sender) == senderKey)
                .OrderByDescending(e => e.Timestamp ?? DateTime.MinValue)
                .ToList();
        }

        /// <summary>
        /// The key is matched as a substring of the lowercased raw ToRecipients text, so an address
        /// inside a list that also holds display names still matches.
        /// </summary>
        private static List<EmailEntity> FilterSentToRecipient(IEnumerable<EmailEntity> all, string recipientKey, string? excludeId)
        {
            if (string.IsNullOrEmpty(recipientKey)) return new List<EmailEntity>();
            return all
                .Where(e => e.Id != excludeId)
                .Where(IsSentRole)
                .Where(e => (e.ToRecipients ?? string.Empty).ToLowerInvariant().Contains(recipientKey))
                .OrderByDescending(e => e.Timestamp ?? DateTime.MinValue)
                .ToList();
        }

        /// <summary>
        /// The folder role is preferred over the inbox type as the filter key. For example, role ""
        /// with type "Primary" gives the key "primary". When both are empty, no filter applies and
        /// every mail except the current one is kept.
        /// </summary>
        private static List<EmailEntity> FilterRelatedInbox(IEnumerable<EmailEntity> all, string? folderRole, string? inboxType, string? excludeId)
        {
            var roleKey = (folderRole ?? string.Empty).Trim().ToLowerInvariant();
            var typeKey = (inboxType ?? string.Empty).Trim().ToLowerInvariant();
            var useKey = roleKey.Length > 0 ? roleKey : typeKey;
            return all
                .Where(e => e.Id != excludeId)
                .Where(e => useKey.Length == 0 || RoleOrTypeContains(e, useKey))
                .OrderByDescending(e => e.Timestamp ?? DateTime.MinValue)
                .ToList();
        }

        /// <summary>
        /// Keeps only mail that has a LastViewedAt value, most recently viewed first.
        /// </summary>
        private static List<EmailEntity> FilterRecentViewed(IEnumerable<EmailEntity> all, string? excludeId)
        {
            return all
                .Where(e => e.Id != excludeId)
                .Where(e => e.LastViewedAt != null)
                .OrderByDescending(e => e.LastViewedAt ?? e.Timestamp ?? DateTime.MinValue)
                .ToList();
        }

        /// <summary>
        /// Checks subject, then sender, then email as lowercased substrings, and returns on the
        /// first hit.
        /// </summary>
        private static bool MatchesQuery(EmailEntity e, string q)
        {
            var qq = q.ToLowerInvariant();
            var subject = (e.Subject ?? string.Empty).ToLowerInvariant();
            if (subject.Contains(qq)) return true;
            var sender = (e.Sender ?? string.Empty).ToLowerInvariant();
            if (sender.Contains(qq)) return true;
            var email = (e.Email ?? string.Empty).ToLowerInvariant();
            return email.Contains(qq);
        }

        /// <summary>
        /// FromAZ uses Email only when Sender is null, so an empty Sender sorts as empty. Both A–Z
        /// sorts ignore case using ordinal comparison, and an unknown key keeps the input order.
        /// </summary>
        private static IEnumerable<EmailEntity> SortPicker(IEnumerable<EmailEntity> items, EmailPickerSortKey key) => key switch
        {
            EmailPickerSortKey.DateDesc => items.OrderByDescending(e => e.Timestamp ?? DateTime.MinValue),
            EmailPickerSortKey.DateAsc => items.OrderBy(e => e.Timestamp ?? DateTime.MinValue),
            EmailPickerSortKey.FromAZ => items.OrderBy(e => e.Sender ?? e.Email ?? string.Empty, StringComparer.OrdinalIgnoreCase),
            EmailPickerSortKey.SubjectAZ => items.OrderBy(e => e.Subject ?? string.Empty, StringComparer.OrdinalIgnoreCase),
            _ => items,
        };

        // ─── 정보패널 표시/접기 설정 ───────────────────────────────────────
        // macOS(Lanrera-Application infoPanelVisible) 대응 — 레거시 설정 키를 이 폴더에 그대로 둔다(마이그레이션 불필요).

        /// <summary>정보패널 표시 토글을 다음 실행에도 유지하기 위한 설정 파일 경로.</summary>
        private static string SettingsPath
        {
            // The directory is created on every access and any failure is ignored, so a later read
            // or write error surfaces in the callers' own catch blocks.
            get
            {
                var dir = AppDataFolder.Root;
                try { Directory.CreateDirectory(dir); } catch { /* non-fatal */ }
                return Path.Combine(dir, "info_panel.settings");
            }
        }

        /// <summary>
        /// Ignores the success flag, so an unreadable file gives an empty dictionary and every
        /// loader falls back to its default.
        /// </summary>
        private static Dictionary<string, string> LoadSettings()
        {
            TryReadSettings(out var dict);
            return dict;
        }

        /// <summary>
        /// A missing file returns true with an empty dictionary, which keeps an absent file
        /// distinct from an unreadable one.
        /// </summary>
        private static bool TryReadSettings(out Dictionary<string, string> dict)
        {
            dict = new Dictionary<string, string>();
            try
            {
                if (File.Exists(SettingsPath))
                    foreach (var line in File.ReadAllLines(SettingsPath))
                    {
                        var i = line.IndexOf('=');
                        // Splits at the first '=', so a value may itself contain '='. Lines with
                        // no '=' or a leading '=' are skipped, and a later duplicate key
                        // overwrites an earlier one.
                        if (i > 0) dict[line[..i]] = line[(i + 1)..];
                    }
                return true;
            }
            catch (Exception ex)
            {
                Log.Warning("[정보패널] 설정 읽기 실패 — 기본값으로 보인다 code={Code}", ex.GetType().Name);
                return false;
            }
        }

        /// <summary>
        /// 키 하나만 갱신해 다른 키는 보존한다. 읽지 못했으면(잠금·손상) 덮어쓰지 않는다 — 접힘/순서 전부를 날리느니
        /// 이번 변경 하나가 빠지는 쪽이 낫다.
        /// </summary>
        private static void SaveSetting(string key, string value)
        {
            try
            {
                if (!TryReadSettings(out var dict))
                {
                    Log.Warning("[정보패널] 설정 저장 건너뜀 — 파일을 못 읽어 덮지 않는다(이번 변경은 남지 않는다)");
                    return;
                }
                dict[key] = value;
                // The whole dictionary is written back, with keys in the dictionary's enumeration
                // order.
                AtomicFile.WriteAllText(SettingsPath,
                    string.Concat(dict.Select(kv => kv.Key + "=" + kv.Value + Environment.NewLine)));
            }
            catch (Exception ex)
            {
                Log.Warning("[정보패널] 설정 저장 실패 — 다음 실행에 이번 변경이 빠진다 code={Code}", ex.GetType().Name);
            }
        }

        // ─── 섹션 순서 + 접기 상태 영속 ───────────────────────────────────
        // macOS(Lanrera-Application) sectionOrderKey / expandedSectionsKey 대응 — 레거시 설정 파일에 그대로 둔다.

        private const string SectionOrderKey = "infoSectionOrder";
        /// <summary>
        /// Holds a comma-joined list of raw section values, the same format used for the section
        /// order.
        /// </summary>
        private const string ExpandedSectionsKey = "infoExpandedSections";
        private const string InfoPanelKey = "showInfoPanel";

        /// <summary>
        /// 저장된 표시 순서. 없으면 기본 전체 순서를 반환 — 새 섹션은 뒤에 추가해 기존 이용자의 순서를 건드리지 않는다.
        /// </summary>
        private static List<InfoSection> LoadSectionOrder()
        {
            // A missing or empty value gives the default order.
            var raw = LoadSettings().TryGetValue(SectionOrderKey, out var v) ? v : null;
            if (string.IsNullOrEmpty(raw)) return InfoSectionMeta.AllCases.ToList();
            var parsed = raw.Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(x => InfoSectionMeta.FromRaw(x))
                .Where(x => x.HasValue).Select(x => x!.Value).ToList();
            // For example, a stored list with one unknown value and two known sections keeps those
            // two first, drops the unknown one, then appends every other section in AllCases
            // order.
            foreach (var c in InfoSectionMeta.AllCases) if (!parsed.Contains(c)) parsed.Add(c);
            return parsed;
        }

        /// <summary>
        /// Runs on every CollectionChanged event, so each completed move writes the settings file
        /// once.
        /// </summary>
        private void SaveSectionOrder()
            => SaveSetting(SectionOrderKey, string.Join(",", SectionOrder.Select(InfoSectionMeta.RawValue)));

        /// <summary>
        /// 레인을 펼쳐둔 섹션 집합. 없으면 기본 전부 펼침. 알 수 없는 라벨은 건너뛴다.
        /// </summary>
        private static HashSet<InfoSection> LoadExpandedSections()
        {
            var raw = LoadSettings().TryGetValue(ExpandedSectionsKey, out var v) ? v : null;
            // Only a missing key means all sections are expanded; an empty stored value parses to
            // an empty set, meaning all sections are collapsed.
            if (raw == null) return new HashSet<InfoSection>(InfoSectionMeta.AllCases);
            return new HashSet<InfoSection>(
                raw.Split(',', StringSplitOptions.RemoveEmptyEntries)
                   .Select(InfoSectionMeta.FromRaw)
                   .Where(x => x.HasValue).Select(x => x!.Value));
        }

        /// <summary>
        /// HashSet order is not defined, so the stored order carries no meaning; only which
        /// sections are present is read back.
        /// </summary>
        private void SaveExpandedSections()
            => SaveSetting(ExpandedSectionsKey, string.Join(",", _expandedSections.Select(InfoSectionMeta.RawValue)));

        /// <summary>저장된 표시/접기 상태. 없거나 손상이면 표시(기본값).</summary>
        private static bool LoadInfoPanelVisibility()
            => !(LoadSettings().TryGetValue(InfoPanelKey, out var v) && v == "0");

        /// <summary>
        /// Selects the compose filter in VisibleSectionOrder and is set by the two load methods.
        /// </summary>
        [ObservableProperty]
        private bool _isComposeMode;

        /// <summary>펼친 레인 집합 — 목록에 없는 섹션은 접힌다.</summary>
        private readonly HashSet<InfoSection> _expandedSections;

        [ObservableProperty]
        private bool _isSearchMode;

        /// <summary>
        /// The section lists are only ever replaced, never changed in place, so bindings always see
        /// a new reference.
        /// </summary>
        [ObservableProperty]
        private List<EmailEntity> _sameSenderMails = new();

        [ObservableProperty]
        private List<EmailEntity> _sentToSenderMails = new();

        [ObservableProperty]
        private List<EmailEntity> _relatedInboxMails = new();

        [ObservableProperty]
        private List<EmailEntity> _recentViewedMails = new();

        /// <summary>
        /// Replaced on every picker load, including each load-more, because pages are fetched again
        /// from offset 0.
        /// </summary>
        [ObservableProperty]
        private List<EmailEntity> _pickerItems = new();

        [ObservableProperty]
        private string _pickerQuery = string.Empty;

        [ObservableProperty]
        private bool _pickerHasMore;

        [ObservableProperty]
        private bool _pickerIsLoading;

        [ObservableProperty]
        private EmailPickerSortKey _pickerSortKey = EmailPickerSortKey.DateDesc;

        [ObservableProperty]
        private string? _pickerAccount;

        [ObservableProperty]
        private string? _pickerInbox;

        [ObservableProperty]
        private string? _selectedSecondaryID;

        /// <summary>
        /// 우측 정보패널 표시 여부 — 헤더 토글(notebook 아이콘)로 접고 편다. 표시 상태는
        /// 다음 실행에도 유지해 macOS(legacy) 동작과 맞춘다.
        /// </summary>
        [ObservableProperty]
        private bool _showInfoPanel = true;

        /// <summary>
        /// Runs on every change after construction and stores "1" or "0"; any other stored value
        /// reads back as visible.
        /// </summary>
        partial void OnShowInfoPanelChanged(bool value) => SaveSetting(InfoPanelKey, value ? "1" : "0");

        /// <summary>
        /// 표시 중인 섹션 — 저장된 순서대로.
        /// Compose에서는 ComposeSections에 든 섹션만 남긴다(macOS Info 대응).
        /// </summary>
        public IReadOnlyList<InfoSection> VisibleSectionOrder =>
            IsComposeMode ? SectionOrder.Where(InfoSectionMeta.ComposeSections.Contains).ToList()
                          : SectionOrder.ToList();

        /// <summary>
        /// 섹션 표시 순서 — 호출부(View)가 바인딩·이동(MoveSection)에 사용. 바뀌면 저장된다.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<InfoSection> SectionOrder { get; }

        /// <summary>
        /// Serves both as the row count requested for each section and as the picker's page step.
        /// </summary>
        private const int PickerPageSize = 50;
        private string? _currentAccountEmail;
        private string? _currentEmailIdToExclude;
        private string? _currentSenderKey;
        private string? _currentFolderRole;
        /// <summary>
        /// Grows in steps of 50 up to 500 in PerformPickerLoadAsync and drops back to 50 on any
        /// filter change.
        /// </summary>
        private int _pickerLimit = PickerPageSize;
        private bool _detailModeWasSent;
        /// <summary>
        /// Replaced by ResetForNewContext; section loads compare their captured copy against it
        /// before applying results.
        /// </summary>
        private Guid _contextToken = Guid.NewGuid();
        /// <summary>
        /// Holds the source of the newest picker load so the next load or a reset can cancel it.
        /// </summary>
        private CancellationTokenSource? _pickerCts;

        /// <summary>
        /// On the UI thread the action runs inline and a completed task is returned, so the update
        /// is synchronous; otherwise the action is posted to the UI thread.
        /// </summary>
        private static Task DispatchOnUi(Action action)
        {
            if (UiThread.IsOnUiThread)
            {
                action();
                return Task.CompletedTask;
            }
            return UiThread.PostAsync(action);
        }
    }
}
