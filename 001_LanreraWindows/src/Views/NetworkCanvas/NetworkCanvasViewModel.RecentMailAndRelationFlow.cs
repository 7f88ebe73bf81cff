/*
 * Gathers recent mail for the network canvas, works out which senders count as subscriptions,
 * applies read, archive and label actions to canvas mail, sums relation metrics for a group of
 * contacts, and requests organization suggestions. LoadRecentEmailsAsync fills RecentEmails.
 * RefreshSubscriptionsAsync reads that list and loads it first when it is empty, and archiving
 * removes mail from it. Marking mail read changes local state first, then updates the server in
 * the background and reverts any failures. Suggestions come from the sender-grid proposal when it
 * has an answer; otherwise a WebSocket request is made and its result is awaited for up to 60
 * seconds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Reactive.Linq;
using Lanrera.Windows.AiProposal.Transport;
using Lanrera.Windows.Imap;
using Lanrera.Windows.Manager.Consent;
using Lanrera.Windows.Manager.Networking;
using Lanrera.Windows.Models;
using Lanrera.Windows.Models.NetworkCanvas;
using Lanrera.Windows.NetworkCanvas;
using Lanrera.Windows.Utilities;
using Lanrera.Windows.ViewModels;
using Serilog;

namespace Lanrera.Windows.Views.NetworkCanvas
{
    public partial class NetworkCanvasViewModel : ObservableObject, IMailCellHost
    {
        private static bool MatchesContact(EmailEntity e, string normalized)
        {
            if (string.Equals(e.Email?.Trim().ToLowerInvariant(), normalized, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return e.ToRecipients?.ToLowerInvariant().Contains(normalized) ?? false;
        }

        /// <summary>
        /// Archived mail is always hidden and mail without a folder role is always shown. Otherwise
        /// the lowercased role is hidden if any entry of CanvasExcludedFolderRoles occurs in it as
        /// an ordinal substring.
        /// </summary>
        internal static bool IsCanvasMailVisible(EmailEntity e)
        {
            if (e.IsArchived)
            {
                return false;
            }

            string? role = e.FolderRole?.ToLowerInvariant();
            if (string.IsNullOrEmpty(role))
            {
                return true;
            }

            foreach (string excluded in CanvasExcludedFolderRoles)
            {
                if (role.Contains(excluded, StringComparison.Ordinal))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>계정별 최근 메일을 모아 캔버스에 보일 메일만 최신순으로 채운다.</summary>
        public async Task LoadRecentEmailsAsync()
        {
            IReadOnlyList<string> accounts = await ResolveAccountEmailsAsync(CancellationToken.None);
            // With no accounts, both RecentEmails and IsLoadingRecent are left untouched.
            if (accounts.Count == 0)
            {
                return;
            }

            IsLoadingRecent = true;
            try
            {
                // Accounts are fetched one after another off the calling thread: up to 5000 rows
                // each from offset 0, filtered for canvas visibility before merging.
                List<EmailEntity> all = await Task.Run(async () =>
                {
                    List<EmailEntity> merged = new();
                    foreach (string account in accounts)
                    {
                        IReadOnlyList<EmailEntity> page =
                            await _emails.GetEmailsAsync(account, null, 0, 5000, default);
                        merged.AddRange(page.Where(IsCanvasMailVisible));
                    }
                    // Newest first; a missing timestamp sorts as DateTime.MinValue, so such mail
                    // ends up last.
                    return merged
                        .OrderByDescending(e => e.Timestamp ?? DateTime.MinValue)
                        .ToList();
                });

                RecentEmails.ReplaceAll(all);
            }
            finally
            {
                // Runs even when a fetch throws, so the flag is cleared while the exception still
                // reaches the caller.
                IsLoadingRecent = false;
            }
        }

        /// <summary>
        /// The set is replaced as a whole by RefreshSubscriptionsAsync, never changed in place.
        /// </summary>
        public IReadOnlySet<string> SubscriptionSenderEmails => _subscriptionSenders;

        /// <summary>최근 메일 중 실행 가능한 해지 수단(UnsubscribePlan)이 있는 발신자만 구독 발신자 집합에 넣는다.
        /// 이미 해지해 억제된 발신자는 뺀다.</summary>
        public async Task RefreshSubscriptionsAsync()
        {
            IsLoadingSubscriptions = true;
            try
            {
                // If loading still leaves the list empty, the resulting set is empty.
                if (RecentEmails.Count == 0)
                {
                    await LoadRecentEmailsAsync();
                }

                HashSet<string> next = new(StringComparer.OrdinalIgnoreCase);
                // seenSenders makes only the first mail with an unsubscribe plan per sender
                // decide. Because RecentEmails is newest first, that is the sender's latest such
                // mail.
                HashSet<string> seenSenders = new(StringComparer.OrdinalIgnoreCase);
                foreach (EmailEntity email in RecentEmails.ToList())
                {
                    if (UnsubscribeService.BuildPlan(email) is null)
                    {
                        continue;          // 해지 실행 수단 없음 = 구독이 아님(배지·마크 후보 제외)
                    }

                    string key = (email.Email ?? string.Empty).Trim().ToLowerInvariant();
                    // A sender with no address is skipped, as is any later mail from a sender
                    // already decided.
                    if (key.Length == 0 || !seenSenders.Add(key))
                        continue;
                    // 이미 해지해 사용자 쪽에서 종료된 발신자는 배지/마크를 다시 띄우지 않는다.
                    double? receivedAt = email.Timestamp is { } ts
                        ? new DateTimeOffset(ts.ToUniversalTime(), TimeSpan.Zero).ToUnixTimeSeconds()
                        : null;
                    // receivedAt is that mail's time as UTC Unix seconds, for example
                    // 1970-01-01T00:01:00Z gives 60, or null when the mail has no timestamp; a
                    // suppressed sender is left out.
                    if (Lanrera.Windows.AiProposal.Transport.UnsubscribedRegistry.IsSuppressed(key, receivedAt))
                    {
                        continue;
                    }
                    next.Add(key);
                }

                // Swapping the field before raising both notifications lets bindings and the graph
                // read the new set.
                _subscriptionSenders = next;
                OnPropertyChanged(nameof(SubscriptionSenderEmails));
                RaiseGraphChanged();
            }
            finally
            {
                IsLoadingSubscriptions = false;
            }
        }

        /// <summary>읽음 처리 — 로컬에 먼저 반영하고 서버는 백그라운드에서 반영, 실패분은 로컬을 원복한다.</summary>
        private async Task MarkSeenOnCanvasAsync(string account, IReadOnlyList<EmailEntity> mails)
        {
            // Only unread mail is touched; if all are already read, nothing happens.
            List<EmailEntity> unread = mails.Where(m => !m.IsRead).ToList();
            if (unread.Count == 0)
            {
                return;
            }

            foreach (EmailEntity mail in unread)
            {
                // Each flag is set and stored locally before any server call, so the canvas shows
                // the change at once.
                mail.IsRead = true;
                await _emails.MarkReadAsync(account, mail.Id, true, default, "user");
            }

            List<MailboxItemRef> items = unread
                .Select(m => new MailboxItemRef(m.Id, m.Uid, m.FolderRole ?? "inbox", m.RfcMessageID))
                .ToList();

            // Fire-and-forget: the method returns before the server has answered.
            _ = Task.Run(async () =>
            {
                IReadOnlyList<MailboxItemRef> failed;
                try
                {
                    var backend = await _backends.BackendForAsync(account, default);
                    failed = await backend.SetReadManyAsync(items, true, account, default);
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "[canvas] 읽음 서버 반영 예외 account={Account} n={N}", MaskForLog(account), items.Count);
                    // Any exception counts every item as failed, so all of them are reverted.
                    failed = items;
                }

                if (failed.Count == 0)
                {
                    return;
                }

                // Failed refs are matched back to mail by comparing GraphId with Id ordinally.
                HashSet<string> failedIds = new(failed.Select(f => f.GraphId), StringComparer.Ordinal);
                List<EmailEntity> rollback = unread.Where(m => failedIds.Contains(m.Id)).ToList();
                Log.Warning("[canvas] 읽음 서버 반영 실패 {Failed}/{Total}통 → 로컬 원복 account={Account}",
                    rollback.Count, unread.Count, MaskForLog(account));
                foreach (EmailEntity reverted in rollback)
                {
                    try
                    {
                        // A failed revert of one mail is logged and the loop moves on to the
                        // others.
                        await _emails.MarkReadAsync(account, reverted.Id, false, default, null);
                    }
                    catch (Exception saveEx)
                    {
                        Log.Warning(saveEx, "[canvas] 읽음 원복 저장 실패 {Id}", LogPrivacy.MailTag(reverted.Id));
                    }
                }

                // The in-memory flags are reset on the UI thread because this code runs on a
                // background thread.
                UiThread.Post(() =>
                {
                    foreach (EmailEntity reverted in rollback)
                    {
                        reverted.IsRead = false;
                    }
                });
            });
        }

        /// <summary>
        /// Mail is archived one at a time. NoLocalRow only logs and leaves the mail unchanged in
        /// both lists; any other outcome applies the archived placement and removes the mail from
        /// both lists. An exception from ArchiveAsync stops the loop.
        /// </summary>
        private async Task ArchiveOnCanvasAsync(string account, IReadOnlyList<EmailEntity> mails)
        {
            foreach (EmailEntity mail in mails)
            {
                MailArchiveTarget target = new(account, mail.Id, mail.Uid, mail.RfcMessageID,
                    mail.FolderRole, mail.IsOutgoing, mail.IsArchived);
                if (await _mailArchiveService.ArchiveAsync(target, default, "user") == MailArchiveOutcome.NoLocalRow)
                {
                    Log.Warning("[canvas] archive 영속 실패 — 스토어에 행 없음: {Id}", LogPrivacy.MailTag(mail.Id));
                }
                else
                {
                    MailArchivePlacement placement = MailArchiveService.PlacementFor(true, mail.IsOutgoing);
                    mail.FolderRole = placement.FolderRole;
                    mail.InboxType = placement.InboxType;
                    mail.IsArchived = placement.IsArchived;
                    RelatedEmails.Remove(mail);
                    RecentEmails.Remove(mail);
                }
            }
        }

        /// <summary>
        /// Returns null on success, otherwise a message: the localized text (possibly null) when
        /// the main view model can't be resolved, or the exception text when applying the label
        /// fails.
        /// </summary>
        public async Task<string?> SetLabelAsync(EmailEntity email, string label, bool add)
        {
            MainUIViewModel? mainUi = TryMainUI();
            if (mainUi is null)
            {
                return LocOrNull("network.mailAccountNotFoundLabel");
            }

            try
            {
                await mainUi.ApplyLabelAsync(email, label, add);
                return null;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Starts loading the label list for the signed-in account without awaiting it; does
        /// nothing when there is no account or no main view model.
        /// </summary>
        public void WarmLabelCatalog()
        {
            string? account = _session.CurrentUserEmail?.Trim();
            if (string.IsNullOrEmpty(account))
            {
                return;
            }

            MainUIViewModel? mainUi = TryMainUI();
            if (mainUi is not null)
            {
                _ = mainUi.LabelsForAccountAsync(account);
            }
        }

        /// <summary>
        /// Any failure to resolve the service yields null instead of an exception.
        /// </summary>
        private static MainUIViewModel? TryMainUI()
        {
            try
            {
                return AppServices.Get<MainUIViewModel>();
            }
            catch
            {
                return null;
            }
        }

        private static string? LocOrNull(string key)
        {
            try
            {
                return AppServices.Get<LocalizationManager>()?.L(key);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns null when there is no store account, no usable member address, or no stored
        /// contact whose PrimaryEmail matches.
        /// </summary>
        public async Task<OrgRelationFlow?> ComputeRelationFlowAsync(IReadOnlyList<string> memberEmails)
        {
            string? account = await StoreAccountAsync(nameof(ComputeRelationFlowAsync));
            if (string.IsNullOrEmpty(account))
            {
                return null;
            }

            HashSet<string> normalized = memberEmails
                .Select(e => NetworkCanvasStore.NormalizeEmail(e))
                .Where(e => e.Length > 0)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (normalized.Count == 0)
            {
                return null;
            }

            List<NetworkContactEntity> contacts = (await _store.ListContactsAsync(account, default))
                .Where(c => normalized.Contains(c.PrimaryEmail))
                .ToList();
            if (contacts.Count == 0)
            {
                return null;
            }

            int received = 0;
            int sent = 0;
            int replies = 0;
            // Sums each contact's "all" period metrics, for example received counts of 3 and 5
            // give 8. A contact without that metric still counts in the contact total.
            foreach (NetworkContactEntity contact in contacts)
            {
                NetworkContactMetricEntity? allTime = contact.Metrics.FirstOrDefault(m => m.PeriodType == "all");
                if (allTime != null)
                {
                    received += allTime.ReceivedCount;
                    sent += allTime.SentCount;
                    replies += allTime.ReplyCount;
                }
            }
            return new OrgRelationFlow(received, sent, replies, contacts.Count);
        }

        public async Task<IReadOnlyList<OrganizationSuggestion>> RequestOrganizationSuggestionAsync(
            string userPrompt, string granularity = "affiliation", string scope = "work")
        {
            // Without consent, no proposal or request is made.
            if (!await ConsentPrompt.EnsureAsync(ConsentItem.OrgSuggest))
            {
                Log.Information("[조직추천] 요청 거절 reason=no_consent");
                return Array.Empty<OrganizationSuggestion>();
            }

            // 발신자 그리드 기반 제안이 끝났거나 결과가 있으면 그대로 쓴다.
            OrgProposalService.ProposalRun gridRun = await ProposeFromSenderGridAsync(granularity, scope);
            // A completed grid run is returned even when it has zero suggestions.
            if (gridRun.Completed || gridRun.Suggestions.Count > 0)
            {
                return gridRun.Suggestions;
            }

            // The id ties incoming agent_stream events to this request.
            string requestId = Guid.NewGuid().ToString();
            List<ContactPayload> contacts = BuildContactPayload();
            if (contacts.Count == 0)
            {
                return Array.Empty<OrganizationSuggestion>();
            }

            RecommendationStage = OrgRecommendationStage.HeaderAnalysis;
            TaskCompletionSource<IReadOnlyList<OrganizationSuggestion>> tcs = new();
            using IDisposable sub = _ws.Incoming
                .Where(env => env.Type == "agent_stream")
                .Subscribe(env => HandleAgentStream(env, requestId, tcs));

            // Sends at most the 2000 most recent dismissed member sets for the current user.
            List<IReadOnlyList<string>> dismissed = OrgRecommendationDismissStore.Shared
                .DismissedMemberSets(_session.CurrentUserEmail ?? string.Empty)
                .Select(set => (IReadOnlyList<string>)set.ToList())
                .TakeLast(2000)
                .ToList();
            RecommendRequest request = new(requestId, userPrompt, CultureInfo.CurrentCulture.Name,
                DateTime.UtcNow.ToString("o"), contacts, granularity, scope, dismissed);
            Stopwatch sw = Stopwatch.StartNew();
            if (!await PostRecommendAsync(request, userPrompt, contacts.Count, sw))
            {
                RecommendationStage = OrgRecommendationStage.Error("request_failed");
                return Array.Empty<OrganizationSuggestion>();
            }

            // Waits for the result or 60 seconds, whichever comes first.
            Task finished = await Task.WhenAny(tcs.Task, Task.Delay(TimeSpan.FromSeconds(60)));
            bool timedOut = finished != tcs.Task;
            bool failed = RecommendationStage is OrgRecommendationStage.ErrorStage;
            // tcs.Task.Result is read only when the task finished first, so it does not block
            // here.
            int count = timedOut ? 0 : tcs.Task.Result.Count;
            ObserveOrgAi("org_recommend",
                timedOut ? "ai.infra.timeout" : failed ? "ai.infra.failed" : "ok",
                sw.ElapsedMilliseconds, userPrompt,
                $"연락처 {contacts.Count}개", $"제안 {count}건",
                timedOut ? "WS 결과 60초 안에 없음"
                    : failed ? "서버 오류 이벤트(organization_recommendation_error)"
                    : count == 0 ? "제안 0건(서버 판단)" : null,
                null, null, null);
            // The stage goes back to Idle after the outcome is logged, on timeout and error as
            // well.
            RecommendationStage = OrgRecommendationStage.Idle;
            return timedOut ? Array.Empty<OrganizationSuggestion>() : tcs.Task.Result;
        }
    }
}
