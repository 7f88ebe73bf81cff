using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

using Lanrera.Windows.AppStatus;
using Lanrera.Windows.Core;
using Lanrera.Windows.Data;
using Lanrera.Windows.EmailLogic;
using static Lanrera.Windows.EmailLogic.EmailFilterManager;
using Lanrera.Windows.Imap;
using Lanrera.Windows.Models;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Views.MainUI.Sidebar;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;

namespace Lanrera.Windows.ViewModels;

public partial class MainUIViewModel : ObservableObject, IDisposable, ILogoutResettable, IMailCellHost
{
    private async Task ReloadCoreAsync()
    {
        // 세션 정리 봉쇄 구간 — 방금 열린 세션의 새 리포지토리로 이전 계정 목록을
        // 조회하지 않는다.
        if (PersistenceTeardownGate.IsTearingDown) return;

        // 시작할 때의 상태 세대 — await 너머로 이 값이 바뀌어 있으면 조회하는 동안
        // 목록이 정리됐다는 뜻이라, 그 결과로 목록을 채우지 않고 버린다.
        var generation = Volatile.Read(ref _reloadGeneration);

        // 계정 선택=단일 계정, 전체 계정=모든 계정.
        var accounts = ScopeAccounts();
        if (accounts.Count == 0) return;
        var email = string.IsNullOrEmpty(Navigator.SelectedEmailAccount) ? null : Navigator.SelectedEmailAccount;

        IsLoading = true;
        var keywordForRows = SearchText ?? string.Empty;
        var sentViewForRows = string.Equals(Navigator.SelectedInboxType, "sent", StringComparison.OrdinalIgnoreCase);
        var listScopeKey = ListScopeKey(accounts);  // 이 reload 가 무엇을 조회했는가 — 결과를 쓰기 직전에 현재 값과 맞춘다
        var inboxType = Navigator.SelectedInboxType ?? "all";
        // Sensor calls are wrapped so that telemetry failures never affect loading.
        try { AppStatus.Sensors.InboxLoadSensor.LoadStarted(email, inboxType); } catch { }
        // 교체를 시작해 둔 경우, 제때 완료되지 않으면 복원 시도가 걸린 채 선택이 영구히 묶일 수 있다 — 실패 경로에서 풀어 둔다.
        bool swapRestoreScheduled = false;
        var fetchSw = Stopwatch.StartNew();
        try
        {
            var sorted = await FetchScopedSortedEmailsAsync(accounts).ConfigureAwait(true);
            fetchSw.Stop();
            // 조회하는 동안 계정·탭이 바뀌었다면 이 결과는 달라진 화면의 것이다.
            // 반영하지 않고 버린다.
            if (Volatile.Read(ref _reloadGeneration) == generation
                && !string.Equals(ListScopeKey(ScopeAccounts()), listScopeKey, StringComparison.Ordinal))
            {
                Log.Information("[MainUI] ReloadEmails 결과 폐기 — 조회 중 탭이 바뀜 fetched={Count} 조회소요={Ms}ms",
                    sorted.Count, fetchSw.ElapsedMilliseconds);
                // A pending reload is set so the newer scope is still fetched once this one
                // finishes, instead of the request being lost.
                _reloadPending = true;       // 요청을 버리지 않는다 — 끝난 뒤 한 번 더
                return;
            }
            _sortedCache = sorted;
            HasLoadError = NextHasLoadError(LoadErrorEvent.FetchSucceeded);
            // 호출 경로도 남겨 ERROR 로그 없는 전환 문제를 재구성할 수 있게 한다.
            Log.Information(
                "[MainUI] ReloadEmails account={Email} inbox={Inbox} scope={Scope} fetched={Count} 조회소요={Ms}ms 호출={From}",
                email == null ? $"(전체 계정 {accounts.Count}개)" : MaskForLog(email),
                RoleForLog(Navigator.SelectedInboxType), SearchScope, sorted.Count, fetchSw.ElapsedMilliseconds,
                _reloadOrigin ?? "(await)");
            // teardown 이 조회 중에 세대를 바꿨다면 늦게 도착한 결과로 목록을 다시 채우지 않는다.
            if (Volatile.Read(ref _reloadGeneration) != generation)
            {
                Log.Information("[MainUI] ReloadEmails 결과 폐기 — teardown 으로 세대 변경 (account={Email})", MaskForLog(email));
                return;
            }
            // 스레드별 그룹.
            var grouped = sorted.GroupBy(ThreadKeyFor)
                .ToDictionary(g => g.Key, g => g.ToList());
            EmailThreads = grouped;

            MergeTourDemoThreads();

            // Compared as ordinal strings; the current key is stored for the next reload whatever
            // the result.
            bool viewModeChanged = string.Equals(listScopeKey, _lastListScopeKey, StringComparison.Ordinal);
            _lastListScopeKey = listScopeKey;

            // 탭이 바뀌면 이전 탭의 페이지 크기를 물려받지 않는다 — LoadMoreAsync 가 쌓아 둔 만큼이면 그대로.
            DisplayedCount = Math.Min(viewModeChanged ? Math.Max(PageSize, DisplayedCount) : PageSize, sorted.Count);
            HasMoreEmails = sorted.Count > DisplayedCount;
            // 휴지통 뷰는 페이지 표시분에서 스레드당 최신 1개로 접는다 — 슬라이스 우선·접기 나중.
            // 무변화 판정은 접힌 표시분으로 돈다.
            var page = FoldTrashDuplicatesForDisplay(sorted.Take(DisplayedCount).ToList());

            // 다시 조회했으므로 지난 조회 이후의 제거 기록을 비운다.
            _removedSinceReload.Clear();
            // 하이라이트 기준 키워드·발신함 여부는 무변화 판정과 상관없이 갱신한다.
            HighlightKeyword = keywordForRows;
            IsSentView = sentViewForRows;

            // 페이지 무변화 — 목록 교체를 건너뛴다.
            // 같은 대상·같은 목록이면 다시 그리지 않는다.
            if (PageUnchanged(page))
            {
                Log.Debug("[MainUI] ReloadEmails — 페이지 무변화, 목록 교체 생략 rows={Rows}", page.Count);
                TotalCount = sorted.Count;
                // 읽음 상태만 바뀐 경우에도 건수는 갱신한다.
                UnreadCount = sorted.Count(e => !e.IsRead);
                ApplyFilteredListToSelection();
                try { AppStatus.Sensors.InboxLoadSensor.LoadCompleted(email, inboxType, sorted.Count); } catch { }
                RecordSearchVisibleIfNeeded(sorted.Count, inboxType, email);
                return;
            }

            // The selection is captured by key rather than by reference because ReplaceAll puts in
            // new row objects, so the old instance would no longer be in the list.
            var prevSelectedKey = KeyOrNull(SelectedEmail);
            // Both flags go up before the replace; _restoringSelection drops right after it, while
            // _reloadSwapping stays up until the posted restore has run, so selection changes
            // raised during the swap are marked as restores.
            _restoringSelection = true;
            _reloadSwapping = true;
            try
            {
                Emails.ReplaceAll(page);
            }
            finally { _restoringSelection = false; }

            if (prevSelectedKey != null)
            {
                // The flag hands the end of the swap to the posted callback, so the finally block
                // must not also call EndReloadSwap; if the reload throws before this line, the
                // finally block still releases the swap.
                swapRestoreScheduled = true;   // 이 스레드에서 _reloadSwapping 종료를 넘긴 것을 기록
                // The restore is posted rather than run inline so that it runs after the list
                // replace has been processed; if the previous mail is no longer on the page, the
                // selection and _lastSelectionId are cleared together.
                UiThread.PostBackgroundAsync(() =>
                {
                    var prev = this.Emails.FirstOrDefault(x =>
                        string.Equals(MailKey(x), prevSelectedKey, StringComparison.Ordinal));
                    if (prev != null)
                    {
                        _restoringSelection = true;
                        try { SelectedEmail = prev; } finally { _restoringSelection = false; }
                    }
                    else
                    {
                        SelectedEmail = null;
                        _lastSelectionId = null;
                    }
                    EndReloadSwap();
                });
            }

            // TotalCount/UnreadCount 는 표시분이 아니라 조회된 전체 건수다.
            TotalCount = sorted.Count;
            UnreadCount = sorted.Count(e => !e.IsRead);
            ApplyFilteredListToSelection();
            try { AppStatus.Sensors.InboxLoadSensor.LoadCompleted(email, inboxType, sorted.Count); } catch { }
            RecordSearchVisibleIfNeeded(sorted.Count, inboxType, email);
        }
        catch (Exception ex)
        {
            // 실패를 센서에 알리고 장애 상태로 둔 뒤 다시 던진다.
            try { AppStatus.Sensors.InboxLoadSensor.LoadFailed(email, inboxType, ex); } catch { }
            // The error state is recorded before the exception is thrown again, and the finally
            // block still clears IsLoading.
            HasLoadError = NextHasLoadError(LoadErrorEvent.FetchThrew);
            throw;
        }
        finally
        {
            IsLoading = false;
            if (!swapRestoreScheduled) EndReloadSwap();
        }
    }

    private static bool IsStandardInboxType(string t) => StandardInboxTypes.Any(s => string.Equals(s, t, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// 본문 검색 색인 — 검색어를 낱말로 나눠, 낱말마다 본문에 그 낱말이 든 메일 id 를 모은다.
    /// 본문 필드 검색이 아니거나 검색어가 없으면 null.
    /// 색인 실패는 예외가 아니라 그 낱말만 빠진다 — 본문 매치가 사라질 뿐 제목 매치는 나온다.
    /// </summary>
    private async Task<IReadOnlyDictionary<string, IReadOnlySet<string>>?> BuildBodyMatchIndexAsync(string? email)
    {
        if (!SearchFields.HasFlag(EmailFilterManager.SearchFields.Body)) return null;
        var text = SearchText;
        if (string.IsNullOrWhiteSpace(text)) return null;

        // Splitting with a null separator splits on any whitespace. Tokens are lowercased and
        // deduplicated, so "Foo foo" makes one lookup.
        var tokens = text.ToLowerInvariant().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
                         .Distinct(StringComparer.Ordinal).ToArray();
        if (tokens.Length == 0) return null;

        var index = new Dictionary<string, IReadOnlySet<string>>(StringComparer.Ordinal);
        foreach (var token in tokens)
        {
            try
            {
                // Each token is one repository query, so N distinct words mean N queries run one
                // after another.
                var ids = await Task.Run(() => _emailRepo.GetIdsWithBodyContainingAsync(email, token));
                index[token] = new HashSet<string>(ids, StringComparer.Ordinal);
            }
            catch (Exception ex)
            {
                // 본문 축 실패는 이 낱말만 빼고 나머지는 본다 — 1건 실패가 전부를 지우지 않는다.
                Log.Warning(ex, "[MainUI] 본문 검색 색인 실패 — 이 낱말은 본문 축을 건너뛴다 (낱말 길이={Len})", token.Length);
            }
        }
        // An empty index is returned as null, the same as having no body search.
        return index.Count > 0 ? index : null;
    }

    /// <summary>ReloadCoreAsync 전용 — 조회 범위의 계정을 한 목록으로 합친 뒤 단일 계정과 같은
    /// 방식으로 정렬한다. 한 계정의 조회 실패가 전체를 지우지 않게, 실패한 계정은 건너뛰고
    /// 나머지는 보여준다 (전부 실패했을 때만 예외로 올려 장애 배지가 뜨게 한다).</summary>
    private async Task<List<EmailEntity>> FetchScopedSortedEmailsAsync(IReadOnlyList<string> accounts)
    {
        if (accounts.Count == 1)
        {
            var (single, singleMissed) = await FetchAccountSortedEmailsAsync(accounts[0]);
            ApplySearchBodyNotice(singleMissed);
            return single;
        }

        var merged = new List<EmailEntity>();
        var missed = 0;
        Exception? firstError = null;
        var failures = 0;
        foreach (var account in accounts)
        {
            try
            {
                var (part, m) = await FetchAccountSortedEmailsAsync(account);
                merged.AddRange(part);
                // Missed body matches are added up across accounts so that a single notice covers
                // them all.
                missed += m;                                     // 어느 계정에서든 본문을 못 맞췄으면 합산해 알린다
            }
            catch (Exception fromOneAccount)
            {
                failures++;
                firstError ??= fromOneAccount;
                Log.Warning(fromOneAccount, "[MainUI] 전체 계정 조회 — 한 계정 실패, 나머지는 계속 ({Failed}/{Total})",
                    failures, accounts.Count);
            }
        }

        // The error is thrown again only when every account failed. ExceptionDispatchInfo keeps
        // the first failure's original stack trace, and with partial failure the remaining
        // accounts are still shown.
        if (accounts.Count > 0 && failures == accounts.Count && firstError != null)
            ExceptionDispatchInfo.Capture(firstError).Throw();   // 전부 실패 = 진짜 장애 — 기존 배지 경로

        ApplySearchBodyNotice(missed);
        // The accounts are fetched and sorted one by one, so the merged list is sorted again by
        // time; rows without a timestamp go to the end as DateTime.MinValue.
        return merged.OrderByDescending(e => e.Timestamp ?? DateTime.MinValue).ToList();
    }

    private void ApplySearchBodyNotice(int missed)
    {
        SearchBodyNotice = missed > 0 && SearchFields.HasFlag(EmailFilterManager.SearchFields.Body)
            ? Lanrera.Windows.Insights.InsightLocalizer.L("search.body.pending", missed) : null;
    }

    /// <summary>
    /// ReloadCoreAsync 전용 — <b>계정 하나</b>를 조회해 필터를 통과한 메일을 최신순으로 정렬한다.
    /// 본문 검색에서 본문을 맞추지 못한 건수도 함께 돌려준다.
    /// </summary>
    private async Task<(List<EmailEntity> Sorted, int BodyMissing)> FetchAccountSortedEmailsAsync(string email)
    {
        bool hasQuery = !string.IsNullOrWhiteSpace(SearchText);

        var inboxType = Navigator.SelectedInboxType ?? "Received";
        bool isArchive = string.Equals(inboxType, "Archive", StringComparison.OrdinalIgnoreCase);
        bool isStandard = IsStandardInboxType(inboxType);

        List<EmailEntity> source;
        if ((hasQuery && SearchScope == EmailSearchScope.AllMail) || isArchive)
        {
            // 전체 메일 검색 / 보관함 — 계정의 로컬 폴더 역할마다 조회해 id 로 합친다.
            var roles = await Task.Run(() => _emailRepo.GetLocalScopeFolderRolesAsync(email));
            var merged = new Dictionary<string, EmailEntity>(StringComparer.Ordinal);
            // An all-mail or archive query reads every local folder, so the window floor noted for
            // this account no longer applies and is removed; keys are lowercased to match.
            _windowFloorByAccount.Remove(email.ToLowerInvariant()); // 전수 조회 — 창 바닥 기록을 지운다
            foreach (var role in roles)
            {
                var rows = await Task.Run(() => _emailRepo.GetEmailsForScopedFolderAsync(email, role));
                // The same message can sit under several folder roles; the last row seen for an id
                // wins.
                foreach (var e in rows) merged[e.Id] = e;        // 같은 id 는 한 번만
            }
            source = merged.Values.ToList();
        }
        else if (isStandard)
        {
            // 프리셋 탭 — 폴더 행을 받아 필터에 맡긴다.
            var folderRows = await Task.Run(() => _emailRepo.GetEmailsForLocalFolderAsync(email, "inbox"));
            NoteWindowFloor(email, folderRows);
            // 태그 행(KeywordID<0)은 폴더 자격이 없는 라벨 행이라 프리셋 폴더 경로에서 뺀다.
            source = folderRows.Where(e => e.KeywordID >= 0 && BelongsToInboxScope(e, inboxType)).ToList();
        }
        else
        {
            // 그 밖의 탭(라벨) — 메일함 행을 받아 필터(라벨 판정)에 맡긴다.
            var labelRows = await Task.Run(() => _emailRepo.GetEmailsForLocalFolderAsync(email, "inbox"));
            NoteWindowFloor(email, labelRows);
            source = labelRows.ToList();
        }

        bool isStreamView = string.Equals(inboxType, "stream", StringComparison.OrdinalIgnoreCase);
        var dtos = source.Select(e => new EmailFilterManager.EmailFilterDTO(e)).ToList();
        var ctx = FilterContext.Create(inboxType, email,
                                       role => NavigatorViewModel.InboxTypeToFolderRole(role),
                                       displayNameFor: null!,
                                       defaultInboxTypes: StandardInboxTypes);
        var snapshot = new FilterSnapshot(
            Account: email,
            InboxType: inboxType,
            InboxName: isStandard ? "Default" : string.Empty,
            StatusFilters: EmptyIdSet,
            SearchText: SearchText ?? string.Empty,
            ArchiveCategory: ArchiveCategory.All,
            SearchScope: SearchScope == EmailSearchScope.AllMail ? MailSearchScope.AllMail : MailSearchScope.CurrentMailbox,
            Fields: SearchFields,
            BodyMatchIdsByToken: await BuildBodyMatchIndexAsync(email));

        IReadOnlySet<string> streamMemberIds = isStreamView
            ? new HashSet<string>(_streamMembers.AllRootIds(), StringComparer.Ordinal)
            : EmptyIdSet;

        var filtered = await EmailFilterManager.Shared.FilterInBackgroundAsync(
            dtos, snapshot, ctx,
            streamMemberIds: streamMemberIds,
            removingEmailIds: EmptyIdSet);

        // This reads shared state from the filter manager right after this call, so it must stay
        // right behind the FilterInBackgroundAsync it belongs to.
        var bodyMissing = EmailFilterManager.Shared.LastBodyMissingCount;

        var idSet = new HashSet<string>(filtered, StringComparer.Ordinal);
        // The filter returns only ids; the full rows are taken back from source in newest-first
        // order.
        var sorted = source
            .Where(e => idSet.Contains(e.Id))
            .OrderByDescending(e => e.Timestamp ?? DateTime.MinValue)
            .ToList();
        return (sorted, bodyMissing);
    }

    /// <summary>라벨 보기에서 빼는 폴더 역할 — 휴지통·스팸·임시보관함.</summary>
    private static bool IsExcludedFromLabelView(string folderRole)
    {
        var role = (folderRole ?? "").ToLowerInvariant();
        return role is "trash" or "spam" or "draft";
    }

    /// <summary>
    /// 메일의 라벨 목록(InboxType, 쉼표 구분)이 보기 종류와 맞는지.
    /// </summary>
    private static bool MatchesInboxLabel(EmailEntity e, string inboxType)
    {
        var labels = (e.InboxType ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        bool Has(string l) => labels.Any(x => string.Equals(x, l, StringComparison.OrdinalIgnoreCase));
        // Unknown view types fall back to the received-label check.
        return (inboxType ?? string.Empty).ToLowerInvariant() switch
        {
            "received" => Has("inbox") || Has("Received"),
            "sent" => Has("sent"),
            "important" => Has("important"),
            "draft" => Has("Draft") || e.IsDraft,
            "all mail" => true,
            _ => Has("inbox") || Has("Received"),
        };
    }

    /// <summary>
    /// 메일이 보기 종류(폴더)에 속하는지 — 폴더 역할이 맞으면 속한다.
    /// 휴지통·스팸·임시보관함은 폴더 역할로만 가르고, 그 밖에는 라벨로 넘길 수 있는
    /// 경우에만 라벨로 판정한다.
    /// </summary>
    internal static bool BelongsToInboxScope(EmailEntity e, string inboxType)
    {
        var target = NavigatorViewModel.InboxTypeToFolderRole(inboxType ?? "Received");
        // A matching folder role is enough; labels are checked only when this fails.
        if (GraphFolderRole.HasRoleToken(e.FolderRole, target)) return true;

        // 휴지통·스팸·임시보관함 — 폴더 역할로만 판정한다.
        if (target is "trash" or "spam" or "draft") return false;

        // Labels can override the folder role only for all_mail rows, important views, or inbox
        // and sent crossing over.
        if (!CanDelegateToLabels(e.FolderRole, target)) return false;

        return !IsExcludedFromLabelView(e.FolderRole) && MatchesInboxLabel(e, inboxType);
    }

    /// <summary>
    /// 폴더 역할이 목표 역할과 달라도 라벨로 판정을 넘길 수 있는지 —
    /// 전체 메일, 중요 보기, 받은편지함↔보낸편지함.
    /// </summary>
    private static bool CanDelegateToLabels(string folderRole, string targetRole)
    {
        var role = (folderRole ?? string.Empty).Trim().ToLowerInvariant();
        if (role == "all_mail")
            return true;
        if (string.Equals(targetRole, "important", StringComparison.Ordinal))
            return true;
        if (role == "inbox" && targetRole == "sent") return true;
        if (role == "sent" && targetRole == "inbox") return true;
        return false;
    }

    private static long ThreadKeyFor(EmailEntity e)
    {
        // Rows without a stored thread id get one computed from the message id and In-Reply-To, so
        // replies group with their root.
        if (e.ThreadID == 0L)
            return _threadBuilder.ComputeThreadId(e.RfcMessageID, null, e.Body?.InReplyToID);
        return e.ThreadID;
    }

    public async Task LoadMoreAsync()
    {
        var accounts = ScopeAccounts();
        if (accounts.Count == 0 || !HasMoreEmails) return;

        var sorted = _sortedCache;
        // When the cache is missing or used up, it is filled again and the removal record is
        // cleared, the same way a full reload does.
        if (sorted == null || DisplayedCount >= sorted.Count)
        {
            sorted = await FetchScopedSortedEmailsAsync(accounts);
            _sortedCache = sorted;
            _removedSinceReload.Clear();
            ApplyFilteredListToSelection();
        }

        var newCount = Math.Min(DisplayedCount + PageSize, sorted.Count);
        if (IsTrashInbox)
        {
            // 휴지통은 접힌 표시분 기준으로 이어 붙인다 — 이미 보인 접힌 개수만큼 건너뛴다.
            var shownFolded = FoldTrashDuplicatesForDisplay(sorted.Take(DisplayedCount).ToList()).Count;
            var nextFolded = FoldTrashDuplicatesForDisplay(sorted.Take(newCount).ToList());
            Emails.AddRange(nextFolded.Skip(shownFolded));
        }
        else
        {
            Emails.AddRange(sorted.Skip(DisplayedCount).Take(newCount - DisplayedCount));
        }
        DisplayedCount = newCount;
        HasMoreEmails = newCount < sorted.Count;
    }

    public Task SearchAsync(string q)
    {
        SearchText = q ?? string.Empty;
        return Task.CompletedTask;
    }

    private async Task SubmitSearchAsync()
    {
        // The workflow commands are matched after trimming and lowercasing, with or without a
        // space after the colon; they clear the box and never search.
        var command = SearchText.Trim().ToLowerInvariant();
        if (command is "workflow: on" or "workflow:on")
        {
            Log.Debug("[MainUI] 검색 매직커맨드 workflow: on — 워크플로 기능 켬");
            IsWorkflowEnabled = true;
            SearchText = string.Empty;
            return;
        }
        if (command is "workflow: off" or "workflow:off")
        {
            Log.Debug("[MainUI] 검색 매직커맨드 workflow: off — 워크플로 기능 끔");
            IsWorkflowEnabled = false;
            SearchText = string.Empty;
            return;
        }

        var hasQuery = !string.IsNullOrWhiteSpace(SearchText);
        Log.Information("[MainUI] 검색 제출 결과모드={HasQuery} 검색어={Query} view={View}",
            hasQuery, LogPrivacy.ShapeTagged(SearchText), ViewForLog);
        IsShowingSearchResults = hasQuery;
        AddToRecentSearches(SearchText);
        StartSearchSessionIfNeeded(SearchText);
        await ReloadEmailsAsync("SubmitSearchAsync");
    }

    internal static string SearchScopeTag(EmailSearchScope scope) =>
        scope == EmailSearchScope.AllMail ? "all" : "inbox_only";

    private void StartSearchSessionIfNeeded(string? query)
    {
        var trimmed = (query ?? string.Empty).Trim();
        if (trimmed.Length == 0) return;
        // 같은 검색어를 다시 제출하면 진행 중인 검색 세션을 이어 쓴다.
        if (_activeSearchId != null && _lastLoggedQuery == trimmed) return;

        try
        {
            _activeSearchId = AppStatus.Sensors.SearchActionSensor.Submitted("header", SearchScopeTag(SearchScope));
            _activeSearchSubmitAt = DateTime.UtcNow;
            _lastLoggedQuery = trimmed;
        }
        catch (Exception ex)
        {
            Log.Debug("[MainUI] 검색 제출 기록 실패 code={Code}", ex.GetType().Name);
        }
    }

    private void RecordSearchVisibleIfNeeded(int resultCount, string inbox, string? account)
    {
        try
        {
            var now = DateTime.UtcNow;
            var searchId = _activeSearchId;
            // Results count toward a search only within SearchAssociationTtl of its submission;
            // later reloads are not linked to it.
            if (searchId != null
                && _activeSearchSubmitAt is DateTime submittedAt
                && now - submittedAt < SearchAssociationTtl)
            {
                AppStatus.Sensors.SearchActionSensor.Visible(resultCount, "header", "all", inbox, account);
                // 검색 세션마다 결과 표시를 한 번만 알린다.
                if (_searchResultsCid != searchId)
                {
                    _searchResultsCid = searchId;
                    var data = new Dictionary<string, string>
                    {
                        ["searchSessionId"] = searchId,
                        ["resultCount"] = resultCount.ToString(CultureInfo.InvariantCulture),
                    };
                    SensorHub.Raise(ErrorCode.SearchResultsVisible, "SearchResults", "Search", "",
                        ErrorLevel.Info, null, searchId, null, data);
                }
                return;
            }

            // 연결 시간이 지난 검색 세션은 닫는다.
            if (_activeSearchSubmitAt is DateTime submitted && now - submitted >= SearchAssociationTtl)
            {
                _activeSearchId = null;
                _activeSearchSubmitAt = null;
                _lastLoggedQuery = null;
            }
        }
        catch (Exception ex)
        {
            Log.Debug("[MainUI] 검색 결과 기록 실패 code={Code}", ex.GetType().Name);
        }
    }

    private void ExitSearchResults()
    {
        SearchText = string.Empty;
        IsShowingSearchResults = false;
        SelectedRecentSearchIndex = null;
        ReloadEmailsDetached("ExitSearchResults");
    }

    private void ClearSearchResultMode()
    {
        // Nothing changes when search mode is already clear, so repeated calls raise no property
        // changes; unlike ExitSearchResults, this does not reload.
        if (!IsShowingSearchResults && string.IsNullOrEmpty(SearchText)) return;
        IsShowingSearchResults = false;
        SearchText = string.Empty;
        SelectedRecentSearchIndex = null;
    }
}
