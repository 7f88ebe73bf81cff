/*
 * Handles organization suggestions for the network canvas view model. Proposals are built on the
 * device from existing organizations, this user's dismissed member sets and contacts, or requested
 * from the server, whose answer arrives as agent stream events that are parsed into
 * OrganizationSuggestion records. Accepting a suggestion either attaches members to an existing
 * organization matched by name or creates a new one. It may then request a summary, and it reloads
 * the canvas. Dismissing a suggestion remembers the member sets locally for the current user and
 * tells the server. RecommendationStage is shared state: the grid path and the stream handler both
 * update it to show progress, and the log helpers mask addresses and names and swallow their own
 * failures.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Lanrera.Windows.Manager;
using Lanrera.Windows.Manager.Networking;
using Lanrera.Windows.NetworkCanvas;
using Lanrera.Windows.NetworkCanvas.Models;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.WorkflowEngine.Core;
using Serilog;

namespace Lanrera.Windows.Views.NetworkCanvas
{
    /// <summary>
    /// 네트워크 캔버스 뷰모델 — 조직 추천(격자 제안·서버 추천·수락·거절·조직 요약).
    /// </summary>
    public partial class NetworkCanvasViewModel : ObservableObject, IMailCellHost
    {
        /// <summary>
        /// 온디바이스 격자로 조직 제안을 만든다. 기존 조직(이름·멤버), 이 계정의 거절 기록, 다른 계정에만 연결된 연락처를 넘긴다.
        /// 계정이 없거나 실패하면 빈 결과(실행 안 됨)를 돌려주고, 호출부가 서버 경로로 넘어간다.
        /// </summary>
        private async Task<OrgProposalService.ProposalRun> ProposeFromSenderGridAsync(string granularity, string scope)
        {
            // This is an empty result with the run flag set to false, returned on every early exit
            // and on failure. It lets the caller tell a grid that never ran apart from a run that
            // found nothing.
            var notRun = new OrgProposalService.ProposalRun(Array.Empty<OrganizationSuggestion>(), false);
            try
            {
                // With no resolved accounts there is nothing to propose against, so the not-run
                // result hands the work to the server path.
                var accounts = await ResolveAccountEmailsAsync(CancellationToken.None);
                if (accounts.Count == 0) return notRun;
                // Only organizations with a non-blank name and at least one member become groups.
                // Each is passed as a (name, members) pair, with the members copied into a new
                // list at this point.
                var groups = OrganizationNodes
                    .Where(o => !string.IsNullOrWhiteSpace(o.Name) && o.MemberEmails.Count > 0)
                    .Select(o => (o.Name, (IReadOnlyList<string>)o.MemberEmails.ToList()))
                    .ToList();

                // 제안하는 동안 버튼 라벨에 진행 단계를 보이고, 끝나면 Idle 로 되돌린다.
                RecommendationStage = OrgRecommendationStage.HeaderAnalysis;

                // 거절한 멤버 묶음(로컬) — 같은 제안이 다시 나오지 않게 한다.
                var dismissed = OrgRecommendationDismissStore.Shared.DismissedMemberSets(_session.CurrentUserEmail ?? string.Empty);
                // 다른 계정에만 연결된 연락처 — 데모 중에는 생략.
                var unjoinable = MemberUnjoinableEmails(accounts[0]);
                // All accounts go to the proposal service, but only the first serves as the
                // reference for unjoinable contacts. The stage returns to Idle here on success and
                // in the catch on failure, so the progress label never stays on HeaderAnalysis.
                var run = await _orgProposal.ProposeRunAsync(accounts, groups, granularity, scope, dismissed, unjoinable, CancellationToken.None);
                RecommendationStage = OrgRecommendationStage.Idle;
                return run;
            }
            catch (Exception ex)
            {
                // Any failure, whether from account resolution, the dismiss store or the proposal
                // service, is logged and turned into the not-run result instead of being thrown.
                Log.Warning(ex, "[NetworkCanvas] 격자 조직추천 실패 — 서버 경로로 넘어감");
                RecommendationStage = OrgRecommendationStage.Idle;
                return notRun;
            }
        }

        /// <summary>
        /// 기준 계정과는 관계가 없고 다른 계정에만 연결된 연락처 주소(정규화)의 집합.
        /// 데모 진행 중이거나 기준 계정이 비어 있으면 null.
        /// </summary>
        private IReadOnlySet<string>? MemberUnjoinableEmails(string primaryAccount)
        {
            // Null rather than an empty set means no filter; BuildContactPayload checks for null
            // before filtering by this set.
            if (TourDemoActive || string.IsNullOrWhiteSpace(primaryAccount)) return null;
            var primary = NetworkCanvasStore.NormalizeEmail(primaryAccount);
            // A contact is included when it is neither a user nor an account node, has at least
            // one related account, and the normalized primary is not among them. For example, a
            // contact related only to b@x while the primary is a@x is included. Empty normalized
            // addresses are dropped, and lookups ignore case.
            return AllContactNodes
                .Where(c => !c.IsUser && !c.IsAccount && c.RelatedAccounts.Count > 0 && !c.RelatedAccounts.Contains(primary))
                .Select(c => NetworkCanvasStore.NormalizeEmail(c.Email))
                .Where(e => e.Length > 0)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Handles one agent stream envelope for a server recommendation request. Anything that is
        /// not an object with an event starting "organization_recommendation_" and a data object
        /// whose request_id equals requestId is ignored, so traffic for other requests passes
        /// untouched.
        /// </summary>
        private void HandleAgentStream(
            WsEnvelope env,
            string requestId,
            TaskCompletionSource<IReadOnlyList<OrganizationSuggestion>> tcs)
        {
            // Any JSON error, such as GetString or GetInt32 on a value of the wrong type, is
            // swallowed here, which leaves tcs unset for that message.
            try
            {
                var envelope = env.Payload;
                if (envelope.ValueKind != JsonValueKind.Object) return;
                if (!envelope.TryGetProperty("event", out var evProp)) return;
                var ev = evProp.GetString() ?? "";
                if (!ev.StartsWith("organization_recommendation_", StringComparison.Ordinal)) return;
                if (!envelope.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Object) return;
                if (!data.TryGetProperty("request_id", out var ridProp) || ridProp.GetString() != requestId) return;
                switch (ev)
                {
                    case "organization_recommendation_progress":
                        var stage = data.TryGetProperty("stage", out var s) ? s.GetString() : "unknown";
                        // Maps the server's stage name to the UI stage. "naming" carries
                        // current/total counts that default to 0 when absent. Any other value,
                        // including a missing stage read as "unknown", shows as HeaderAnalysis.
                        RecommendationStage = stage switch
                        {
                            "clustering" => OrgRecommendationStage.Clustering,
                            "naming" => OrgRecommendationStage.Naming(
                                data.TryGetProperty("current", out var c) ? c.GetInt32() : 0,
                                data.TryGetProperty("total", out var t) ? t.GetInt32() : 0),
                            _ => OrgRecommendationStage.HeaderAnalysis
                        };
                        break;
                    case "organization_recommendation_result":
                        // Organizations and topics are merged into one list. Items without a kind
                        // get "organization" or "mail_category" according to the array they came
                        // from, and items that fail to parse are skipped.
                        var results = new List<OrganizationSuggestion>();
                        if (data.TryGetProperty("suggestions", out var sugs) && sugs.ValueKind == JsonValueKind.Array)
                            foreach (var item in sugs.EnumerateArray())
                                if (ParseSuggestion(item, "organization") is { } sug) results.Add(sug);
                        if (data.TryGetProperty("topics", out var topics) && topics.ValueKind == JsonValueKind.Array)
                            foreach (var item in topics.EnumerateArray())
                                if (ParseSuggestion(item, "mail_category") is { } sug) results.Add(sug);
                        // TrySetResult is used so that a second result or error for the same
                        // request ID is ignored instead of throwing on an already completed task.
                        tcs.TrySetResult(results);
                        break;
                    case "organization_recommendation_error":
                        var msg = data.TryGetProperty("message", out var em) ? em.GetString() : null;
                        // An error still completes tcs, with an empty list, so whoever awaits it
                        // resumes with no suggestions. The message survives only in the stage
                        // shown to the user, with "error" used when it is missing.
                        RecommendationStage = OrgRecommendationStage.Error(msg ?? "error");
                        tcs.TrySetResult(Array.Empty<OrganizationSuggestion>());
                        break;
                }
            }
            catch { /* 무시 */ }
        }

        /// <summary>
        /// Turns one JSON object into a suggestion. It returns null when the item is not an object
        /// or its name is missing, null or empty.
        /// </summary>
        private static OrganizationSuggestion? ParseSuggestion(JsonElement item, string defaultKind)
        {
            if (item.ValueKind != JsonValueKind.Object) return null;
            // A missing id gets a fresh GUID. An id present as JSON null reads as null here and is
            // replaced by another GUID when the suggestion is constructed below.
            var id = item.TryGetProperty("id", out var id0) ? id0.GetString() : Guid.NewGuid().ToString();
            var name = item.TryGetProperty("name", out var n0) ? n0.GetString() : null;
            if (string.IsNullOrEmpty(name)) return null;
            var desc = item.TryGetProperty("description", out var d0) ? d0.GetString() : null;
            var reason = item.TryGetProperty("categorization_reason", out var rs0) ? rs0.GetString() : null;
            // Null and empty strings are dropped from both member_emails and brands. A missing
            // member list becomes an empty list, while an empty or missing brands array ends up as
            // null on the suggestion.
            var emails = item.TryGetProperty("member_emails", out var me0) && me0.ValueKind == JsonValueKind.Array
                ? me0.EnumerateArray().Select(x => x.GetString() ?? "").Where(x => x.Length > 0).ToList()
                : new List<string>();
            var brands = item.TryGetProperty("brands", out var b0) && b0.ValueKind == JsonValueKind.Array
                ? b0.EnumerateArray().Select(x => x.GetString() ?? "").Where(x => x.Length > 0).ToList()
                : null;
            return new OrganizationSuggestion(id ?? Guid.NewGuid().ToString(), name, desc ?? "", emails)
            {
                CategorizationReason = reason,
                ClusterType = item.TryGetProperty("cluster_type", out var ct0) ? ct0.GetString() : null,
                NamingEvidence = item.TryGetProperty("naming_evidence", out var ne0) ? ne0.GetString() : null,
                Kind = item.TryGetProperty("kind", out var k0) ? (k0.GetString() ?? defaultKind) : defaultKind,
                Brands = brands is { Count: > 0 } ? brands : null,
            };
        }

        // ---------------------------------------------------------------
        // 연락처 페이로드
        // ---------------------------------------------------------------

        /// <summary>
        /// 연락처 페이로드를 만든다 — 한 번에 보내는 양은 연락이 많이 오간 순으로 2000개까지.
        /// </summary>
        private List<ContactPayload> BuildContactPayload()
        {
            // 사용자·계정 노드와, 다른 계정에만 연결된 연락처는 뺀다.
            var unjoinable = MemberUnjoinableEmails(_session.CurrentUserEmail ?? string.Empty);
            // Leaves out user and account nodes and, when the set is non-null, contacts tied only
            // to other accounts. The comparison uses the normalized address against the normalized
            // set, with the current user as the reference account.
            var contactNodes = AllContactNodes.Where(c => !c.IsUser && !c.IsAccount && (unjoinable is null || !unjoinable.Contains(NetworkCanvasStore.NormalizeEmail(c.Email)))).ToList();
            // Above 2000 contacts, only the 2000 with the highest EmailCount are kept. For
            // example, 2500 contacts send the top 2000 and log total=2500 sent=2000. At or below
            // the cap, the original order is kept.
            if (contactNodes.Count > 2000)
            {
                Log.Information("[조직추천] 연락처 상한 — 많이 오간 순으로 줄임 total={Total} sent={Sent}", contactNodes.Count, 2000);
                contactNodes = contactNodes.OrderByDescending(c => c.EmailCount).Take(2000).ToList();
            }
            // Only address, display name, domain, total count and related accounts carry real
            // values. Direction counts, thread and attachment counts, seen-days and the positional
            // fields are sent as zero, false, null or empty.
            return contactNodes.Select(c =>
                new ContactPayload(
                    Email: c.Email,
                    DisplayName: c.DisplayName,
                    DisplayEmail: c.Email,
                    Domain: Domain(c.Email) ?? string.Empty,
                    TotalCount: c.EmailCount,
                    InboundCount: 0,
                    OutboundCount: 0,
                    ThreadCount: 0,
                    AttachmentCount: 0,
                    FirstSeenDaysAgo: null,
                    LastSeenDaysAgo: null,
                    RelatedAccounts: c.RelatedAccounts.ToList(),
                    0d, 0d, 0d, 0d, false, 0d, 0d, 0d,
                    Array.Empty<string>()
                 )).ToList();
        }

        private static string? Domain(string email)
        {
            var idx = email.IndexOf('@');
            return idx < 0 || idx >= email.Length - 1 ? null : email.Substring(idx + 1);
        }

        // ---------------------------------------------------------------
        // 제안 영속화 (Accepted/Rejected suggestions)
        // ---------------------------------------------------------------

        /// <summary>
        /// 수락한 조직 추천을 반영한다. 추가 카드(IsAddition)는 이름이 같은 기존 조직에 멤버를 붙이고,
        /// 그 밖의 카드는 새 조직(full_accepted)을 만든다. 설명이 없는 새 조직은 요약을 요청하고, 끝나면 화면을 다시 불러온다.
        /// </summary>
        public async Task ApplyAcceptedSuggestionsAsync(IReadOnlyList<OrganizationSuggestion> suggestions)
        {
            var account = await StoreAccountAsync("ApplyAcceptedSuggestionsAsync");

            // Without a store account the method ends before logging, saving or reloading
            // anything.
            if (string.IsNullOrEmpty(account)) return;
            Log.Information("[NetworkCanvas] 조직 추천 수락 — {N}건 [{Ids}]", CountForLog(suggestions), IdsForLog(suggestions));
            int notAdded = 0;
            foreach (var s in suggestions)
            {
                if (s.IsAddition)
                {
                    // 추가 카드 — 멤버를 기존 조직에 붙인다. 이름으로 매칭(공백/대소문자 무시).
                    var key = NetworkCanvasStore.OrgNameKey(s.TargetOrganizationName);
                    // Both sides are compared through OrgNameKey. If several organizations share a
                    // key, the first in OrganizationNodes wins.
                    var targetId = OrganizationNodes.FirstOrDefault(o => NetworkCanvasStore.OrgNameKey(o.Name) == key)?.Id;
                    if (targetId == null)
                    {
                        Log.Warning("[NetworkCanvas] 추가 제안 수락 — 대상 조직이 없어 건너뜀 suggestion={Id} name={Name} 멤버 {N}명", s.Id, OrgNameForLog(s.TargetOrganizationName), CountForLog(s.MemberEmails));
                        continue;
                    }
                    // 저장 결과(새로 추가·이미 멤버·연락처 없음)를 보고 로그를 남긴다.
                    var addResult = await _store.AddMembersDetailedAsync(account, targetId, s.MemberEmails);
                    // The detailed result separates three cases: the save failed; nothing was
                    // linked because the contacts are absent from this account's store; or some
                    // members were added or already present.
                    if (!addResult.Saved)
                        Log.Warning("[NetworkCanvas] 추가 제안 수락 — 멤버 추가 저장 실패 suggestion={Id} org={Org} 멤버 {N}명", s.Id, targetId, CountForLog(s.MemberEmails));
                    else if (addResult.Added.Count == 0 && addResult.Missing.Count > 0)
                        Log.Warning("[NetworkCanvas] 추가 제안 수락 — 연결된 멤버 0명(이 계정 저장소에 연락처 없음 {Missing}명 · 이미 멤버 {Already}명) suggestion={Id} org={Org}",
                            addResult.Missing.Count, addResult.AlreadyMembers, s.Id, targetId);
                    else
                        Log.Information("[NetworkCanvas] 추가 제안 수락 — suggestion={Id} org={Org} name={Name} 요청 {N}명 · 새로 {Added} · 이미 멤버 {Already} · 연락처 없음 {Missing} [{Sample}]",
                            s.Id, targetId, OrgNameForLog(s.TargetOrganizationName), CountForLog(s.MemberEmails), addResult.Added.Count, addResult.AlreadyMembers, addResult.Missing.Count, MaskFirst5ForLog(addResult.Added));
                    // Only contacts missing from a successful save count toward the notice after
                    // the loop. Existing members and failed saves are not counted.
                    if (addResult.Saved && addResult.Missing.Count > 0) notAdded += addResult.Missing.Count;
                }
                else
                {
                    // New organizations carry the suggestion's reason and the "full_accepted"
                    // origin tag. A null result is logged and skips the summary request.
                    var created = await _store.CreateOrganizationAsync(account, s.Name, s.MemberEmails, s.Description, s.CategorizationReason, null, CancellationToken.None, "full_accepted");
                    if (created == null)
                        Log.Warning("[NetworkCanvas] 새 조직 제안 수락 — 생성 결과 없음 suggestion={Id} name={Name}", s.Id, OrgNameForLog(s.Name));
                    else
                        Log.Information("[NetworkCanvas] 새 조직 제안 수락 — suggestion={Id} → org={Org} name={Name} 멤버 {N}명 kind={Kind}",
                            s.Id, created.Id, OrgNameForLog(created.Name), CountForLog(created.MemberEmails), s.Kind ?? "organization");
                    // 설명이 없는 새 조직은 요약을 요청한다.
                    if (created is not null && string.IsNullOrEmpty(s.Description))
                        await SummarizeOrganizationIfNeededAsync(created.Id, s.Name, s.MemberEmails);
                }
            }
            // 수락으로 들어온 조직·멤버를 화면에 반영한다.
            await LoadDataAsync(true);
            // The reload runs once after every suggestion has been handled, skipped ones included,
            // and the missing total is reported afterwards. For example, two addition cards each
            // missing 3 contacts give notAdded 6.
            NotifyMembersNotAdded(notAdded);
        }

        /// <summary>
        /// Sorting makes the key independent of input order. For example, ["b@x","a@x"] and
        /// ["a@x","b@x"] both give "a@x|b@x", and an empty list gives an empty key.
        /// </summary>
        private static string MemberCacheKey(IReadOnlyList<string> emails)
        {
            // 정규화·정렬한 멤버 주소를 이은 키 — 조직 요약 캐시의 비교 키.
            return string.Join("|", emails.Select(NetworkCanvasStore.NormalizeEmail).OrderBy(e => e, StringComparer.Ordinal));
        }

        /// <summary>
        /// 서버에 조직 추천을 요청한다(POST /api/network/recommend_organizations). 결과는 에이전트 스트림
        /// (<see cref="HandleAgentStream"/>)으로 받는다. 동의가 없거나 접수에 실패하면 false.
        /// </summary>
        private async Task<bool> PostRecommendAsync(RecommendRequest body, string userPrompt, int contactCount, Stopwatch sw)
        {
            // 조직·카테고리 추천 동의(Consent.OrgSuggest) — 거절이면 연락처를 서버에 보내지 않는다.
            if (!Lanrera.Windows.ViewModels.ConsentPrompt.IsGranted(Lanrera.Windows.Manager.Consent.ConsentItem.OrgSuggest))
            {
                // Without consent, false is returned just as for a rejected request, so a caller
                // cannot tell the two apart from the result alone.
                Log.Information("[조직추천] 서버 추천 생략 reason=no_consent contacts={Count}", contactCount);
                return false;
            }
            try
            {
                // The client and body are disposed when the method returns. True means only that
                // the server accepted the request; suggestions arrive later through
                // HandleAgentStream.
                using var http = _api.CreateClient();
                using var content = ApiClient.JsonBody(body);
                var resp = await http.PostAsync("/api/network/recommend_organizations", content);
                if (!resp.IsSuccessStatusCode)
                {
                    Log.Warning("[NetworkCanvas] /api/network/recommend_organizations 실패 status={Status} bytes={Bytes}",
                        (int)resp.StatusCode, content.Headers.ContentLength ?? -1);
                    // Rejections and exceptions are both recorded through ObserveOrgAi, with the
                    // elapsed time from the caller's stopwatch and the number of contacts sent.
                    ObserveOrgAi("org_recommend", AiOutcome.InfraHttp((int)resp.StatusCode), sw.ElapsedMilliseconds,
                        userPrompt, $"연락처 {contactCount}개", "-", "접수 거절", null);
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[NetworkCanvas] /api/network/recommend_organizations 예외");
                ObserveOrgAi("org_recommend", AiOutcome.FromException(ex, false), sw.ElapsedMilliseconds,
                    userPrompt, $"연락처 {contactCount}개", "-", "접수 예외", ex);
                return false;
            }
        }

        // ---------------------------------------------------------------
        // 조직 추천 거절 (Rejected suggestion)
        // ---------------------------------------------------------------

        /// <summary>
        /// 조직 추천 카드를 거절한다. 계정별 로컬 거절 기록에 남기고 서버에도 알린다.
        /// </summary>
        public async Task DismissOrganizationSuggestionAsync(
            IReadOnlyList<string> memberEmails,
            bool isAddition = false,
            bool isAiDecision = true,
            IReadOnlyList<IReadOnlyList<string>>? localSets = null)
        {
            // The log carries only the count and at most five masked addresses.
            Log.Information("[NetworkCanvas] 조직 추천 거절 — 멤버 {N}명 [{Sample}]", CountForLog(memberEmails), MaskFirst5ForLog(memberEmails));
            // AI 판단을 거절한 반응을 기록한다 — 새 조직(org_group)과 멤버 추가(org_place)를 나눈다.
            if (isAiDecision) AiObservation.Reaction(isAddition ? "org_place" : "org_group", "rejected", null, note: $"멤버 {CountForLog(memberEmails)}명");
            // 로컬 거절 기록에는 localSets(없으면 멤버 묶음 하나)를 남긴다.
            foreach (var set in (localSets is { Count: > 0 } ? localSets : new IReadOnlyList<string>[] { memberEmails }))
                OrgRecommendationDismissStore.Shared.Remember(_session.CurrentUserEmail ?? string.Empty, set);
            // 서버에도 거절을 알린다 — 실패해도 로컬 기록은 남는다.
            await PostDismissOrgAsync(memberEmails);
        }

        /// <summary>
        /// Sends trimmed, lowercased, non-empty addresses; if none remain, no request is made.
        /// Failures are logged and never thrown, so the local dismissal already saved by the caller
        /// stands either way.
        /// </summary>
        private async Task PostDismissOrgAsync(IReadOnlyList<string> memberEmails)
        {
            var normalized = memberEmails
                .Select(e => (e ?? string.Empty).Trim().ToLowerInvariant())
                .Where(e => e.Length > 0)
                .ToList();
            if (normalized.Count == 0) return;
            try
            {
                using var http = _api.CreateClient();
                using var content = ApiClient.JsonBody(new DismissOrgBody(normalized));
                var resp = await http.PostAsync("/api/network/dismiss_org", content);
                if (!resp.IsSuccessStatusCode)
                {
                    var status = (int)resp.StatusCode;
                    var bytes = content.Headers.ContentLength ?? -1;
                    // The failure log includes the body's shape from SafeReadAsync, which never
                    // throws, so a failed read cannot turn a logged failure into an exception.
                    var shape = await SafeReadAsync(resp);
                    Log.Warning("[NetworkCanvas] /api/network/dismiss_org 실패 status={Status} bytes={Bytes} body={Body} (로컬 억제는 유지)",
                        status, bytes, shape);
                    return;
                }
                Log.Debug("[NetworkCanvas] /api/network/dismiss_org ok status={Status} 멤버 {N}명", (int)resp.StatusCode, normalized.Count);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[NetworkCanvas] /api/network/dismiss_org 예외 — 멤버 {N}명 (로컬 억제는 유지)", normalized.Count);
            }
        }

        // ---------------------------------------------------------------
        // 로그용 도우미
        // ---------------------------------------------------------------

        private static int CountForLog<T>(IReadOnlyCollection<T>? items)
        {
            // A null collection counts as zero, so log calls do not fail on a missing list.
            return items is null ? 0 : items.Count;
        }

        /// <summary>
        /// Joins suggestion IDs with commas. Any exception while enumerating yields "?", so logging
        /// cannot interrupt acceptance.
        /// </summary>
        private static string IdsForLog(IReadOnlyList<OrganizationSuggestion>? suggestions)
        {
            try
            {
                if (suggestions is null) return "";
                return string.Join(",", suggestions.Select(x => x.Id));
            }
            catch
            {
                return "?";
            }
        }

        /// <summary>
        /// Masks a single address, treating null as empty, and returns a fixed placeholder if
        /// masking throws.
        /// </summary>
        private static string MaskForLog(string? email)
        {
            try
            {
                return LogPrivacy.MaskEmails(email ?? "");
            }
            catch
            {
                return "(마스킹 실패)";
            }
        }

        /// <summary>
        /// Logs an organization name as a pseudonym followed by its shape in parentheses, never the
        /// raw name, and gives "?" on failure.
        /// </summary>
        private static string OrgNameForLog(string? name)
        {
            try
            {
                return LogPrivacy.Pseudonym(name) + "(" + LogPrivacy.Shape(name) + ")";
            }
            catch
            {
                return "?";
            }
        }

        /// <summary>
        /// Masks at most the first five addresses and notes the rest. For example, eight addresses
        /// give five masked ones followed by " …+3", and null or empty gives "".
        /// </summary>
        private static string MaskFirst5ForLog(IReadOnlyList<string>? emails)
        {
            try
            {
                if (emails is null || emails.Count == 0) return "";
                var masked = LogPrivacy.MaskEmails(string.Join(", ", emails.Take(5)));
                var rest = emails.Count > 5 ? $" …+{emails.Count - 5}" : "";
                return masked + rest;
            }
            catch
            {
                return "(마스킹 실패)";
            }
        }

        /// <summary>
        /// Reads the body as text, passes it to the diagnostic hook labelled with the dismiss
        /// endpoint, and returns only its shape. A read failure returns the exception type name
        /// instead.
        /// </summary>
        private static async Task<string> SafeReadAsync(HttpResponseMessage resp)
        {
            try
            {
                var text = await resp.Content.ReadAsStringAsync();
                ApiClient.DebugBodyIfDiagnostic("POST /api/network/dismiss_org", text);
                return ApiClient.BodyShapeForLog(text);
            }
            catch (Exception ex)
            {
                return "(본문 읽기 실패: " + ex.GetType().Name + ")";
            }
        }

        // ---------------------------------------------------------------
        // 조직 요약(설명) 생성
        // ---------------------------------------------------------------

        /// <summary>
        /// 조직 설명을 서버에 요약해 달라고 요청해 저장한다. 멤버 구성 키가 저장된 것과 같으면 건너뛰고,
        /// 멤버가 바뀌면 다음 호출 때 다시 요약한다.
        /// </summary>
        public async Task SummarizeOrganizationIfNeededAsync(string orgId, string name, IReadOnlyList<string> memberEmails, CancellationToken ct = default)
        {
            // 조직 요약도 조직 추천 동의에 묶는다 — 거절이면 건너뛰고, 저장된 설명은 그대로 둔다.
            if (!Lanrera.Windows.ViewModels.ConsentPrompt.IsGranted(Lanrera.Windows.Manager.Consent.ConsentItem.OrgSuggest))
            {
                // The consent check comes before any store access or network call.
                Log.Debug("[조직추천] 조직 요약 생략 reason=no_consent");
                return;
            }
            var account = await StoreAccountAsync("SummarizeOrganizationIfNeededAsync");
            if (string.IsNullOrEmpty(account)) return;
            // An empty key means an empty member list, so there is nothing to summarize.
            var key = MemberCacheKey(memberEmails);
            if (key.Length == 0) return;
            var storedHash = await _store.FetchOrganizationSummaryHashAsync(account, orgId, ct);
            // A stored key equal to the current one means this exact membership was already
            // summarized. Any change in members yields a different key, so a new summary is
            // requested.
            if (storedHash == key) return;
            var members = await BuildSummaryMembersAsync(account, memberEmails, ct);
            // If no summary members can be built for this account, the call stops without storing
            // a key.
            if (members.Count == 0) return;
            var desc = await SendSummarizeRequestAsync(name, members, ct);
            if (string.IsNullOrWhiteSpace(desc))
            {
                // 요약이 없으면 키를 남기지 않아 다음에 다시 묻는다.
                Log.Information("[NetworkCanvas] 조직 요약 없음 — 해시를 남기지 않아 다음에 다시 묻는다 org={Org} 멤버 {N}명", orgId, members.Count);
                return;
            }
            // The description and the member key are stored together so the next call with the
            // same members returns early. The on-screen node, if still present, is updated in
            // place without a reload.
            await _store.StoreOrganizationSummaryAsync(account, orgId, desc, key, ct);
            var node = OrganizationNodes.FirstOrDefault(o => o.Id == orgId);
            if (node is not null && !string.IsNullOrEmpty(desc)) node.DescriptionText = desc;
        }

    }
}
