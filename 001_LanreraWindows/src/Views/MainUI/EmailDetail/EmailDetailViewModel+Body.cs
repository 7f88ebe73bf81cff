/*
 * Drives the reading pane whenever the focus mail changes. Before the change, it tells listeners
 * whether the move goes down the main list. After the change, it rebuilds the thread rows, reloads
 * the summary and overview cards, fetches per-language AI entries, re-arms the retry watchdog and
 * raises the dependent property notifications. Per-language entries are fetched per account off
 * the UI thread. They are applied on the UI thread only if no newer fetch has started since, which
 * is checked with `_aiEntriesGeneration`. Static helpers format subjects, resolve a summary and
 * its status for a storage language, and map mailbox types to localized names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Lanrera.Windows.AiProposal.Services;
using Lanrera.Windows.Models;
using Lanrera.Windows.Repositories;
using Lanrera.Windows.ViewModels;

namespace Lanrera.Windows.Views.MainUI.EmailDetail
{
    public sealed partial class EmailDetailViewModel
    {
        /// <summary>
        /// Reports direction as forward unless both mails are in the main list and the new one sits
        /// above the old one. Example: moving from index 5 to 3 gives false. Moving from 3 to 5, to
        /// the same index, or when either side is missing (index -1) gives true.
        /// </summary>
        partial void OnFocusEmailChanging(EmailEntity? value) {
            var list = _main.Emails;
            var from = FocusEmail == null ? -1 : list.IndexOf(FocusEmail);
            var to = value == null ? -1 : list.IndexOf(value);
            var forward = from < 0 || to < 0 || to >= from;
            FocusWillChange?.Invoke(forward);
        }

        partial void OnFocusEmailChanged(EmailEntity? value) {
            var key = value == null ? null : MainUIViewModel.MailKey(value);
            // The comparison is on the mail key, not the instance. A fresh copy of the same mail
            // keeps the current reading selection and card folds, while a different mail clears
            // both.
            if (!string.Equals(key, _selectionFocusKey, StringComparison.Ordinal)) {
                _selectionFocusKey = key;
                if (ReportsReadingSelection) {
                    _main.SelectReadingPaneMail(null);
                }
                ResetCardFolds();
            }

            // RebuildThread must run first. LoadOverview falls back over Rows, and
            // RefreshAiEntries collects its targets from Rows, so both depend on the rows for the
            // new focus.
            RebuildThread();
            LoadSummary();
            LoadOverview();
            RefreshAiEntries();

            if (value?.Id is { Length: > 0 } mid) {
                // 요약이 왔거나 매니저가 더 기다리지 않으면 진행 표시를 푼다.
                if (HasSummary || (_aiRequests != null && !_aiRequests.IsRequestPending(mid))) {
                    // The mail stays marked in flight until a summary is present or the request
                    // manager reports it is no longer pending. Only an actual removal is logged.
                    if (_inflightMailIds.Remove(mid)) {
                        Serilog.Log.Information("[AiSummaryGate] inflight 해제 mail={Id} 사유={Reason}", LogPrivacy.MailTag(mid), HasSummary ? "요약도착" : "요청사망(매니저 대기 아님)");
                    }
                }
            }

            MailboxName = MailboxDisplayName(_main.Navigator.SelectedInboxType);
            IsRetrying = false;
            // When the watchdog target key is unchanged and its loop is still live, this keeps the
            // running loop and its attempt count.
            RestartRetryWatchdog();
            NotifyInflightState();
            OnPropertyChanged(nameof(HasFocus));
            OnPropertyChanged(nameof(FocusedSubject));
            OnPropertyChanged(nameof(Labels));
            OnPropertyChanged(nameof(HasLabel));
            OnPropertyChanged(nameof(MailboxCapsuleForeground));
            OnPropertyChanged(nameof(MailboxCapsuleBackground));
            OnPropertyChanged(nameof(LabelTintHex));
            OnPropertyChanged(nameof(HasUnsubscribe));
            UnsubscribeCommand.NotifyCanExecuteChanged();
            // Body loading for the focus runs before neighbor prefetch. Both go through
            // LoadBodyAsync, so a mail requested by both shares one load.
            EnsureFocusBody();
            PrefetchNeighbors();
        }

        partial void OnThreadCountChanged(int value) {
            OnPropertyChanged(nameof(HasThread));
            NotifySummaryState();
            NotifyOverviewState();
            OnPropertyChanged(nameof(ThreadCountText));
            OnPropertyChanged(nameof(HistoryCountText));
        }

        partial void OnIsRetryingChanged(bool value) {
            NotifyOverviewState();
        }

        partial void OnRetryAvailableChanged(bool value) {
            NotifyRetryGates();
        }

        /// <summary>
        /// Label colors feed the capsule and tint properties. Those four are re-raised through
        /// UiThread.RunOrPost, because this handler is attached to the shared color store.
        /// </summary>
        void OnColorsChanged(object? sender, EventArgs e) =>
            UiThread.RunOrPost(() => {
                OnPropertyChanged(nameof(HasLabel));
                OnPropertyChanged(nameof(MailboxCapsuleForeground));
                OnPropertyChanged(nameof(MailboxCapsuleBackground));
                OnPropertyChanged(nameof(LabelTintHex));
            });

        /// <summary>
        /// Skips mails without an id or an account. Mails are deduplicated by mail key, so a focus
        /// mail that also appears as a thread row is queried once.
        /// </summary>
        static void CollectAiTarget(EmailEntity? m, List<(string Key, string Account, string Id, string? FallbackSummary)> targets) {
            if (m is not { Id.Length: > 0, AccountEmail.Length: > 0 }) return;
            var key = MainUIViewModel.MailKey(m);
            if (targets.Exists(t => t.Key == key)) return;
            targets.Add((key, m.AccountEmail!, m.Id, m.AiSummary));
        }

        /// <summary>
        /// Groups targets by account, ignoring case, and makes one repository call per account. A
        /// mail absent from the returned map gets an empty entry list. Each snapshot keeps the
        /// mail's AiSummary at fetch time as Legacy, so CachedAiEntries can later detect that the
        /// summary changed.
        /// </summary>
        async Task LoadAiEntriesAsync(
            IReadOnlyList<(string Key, string Account, string Id, string? FallbackSummary)> targets, int generation) {
            if (AppServices.Provider?.GetService<IEmailRepository>() is not { } repo) {
                Serilog.Log.Debug("[리딩펜/요약] 언어별 요약 조회 건너뜀 — 마지막 받은 요약으로 reason=no_repository");
                return;
            }

            var loaded = new List<(string Key, AiEntriesSnapshot Snapshot)>(targets.Count);
            try {
                foreach (var group in targets.GroupBy(t => t.Account, StringComparer.OrdinalIgnoreCase)) {
                    var ids = group.Select(t => t.Id).ToList();
                    // Because of ConfigureAwait(false), the rest of this method may run off the UI
                    // thread. The cache and card updates are therefore deferred to RunOnUi below.
                    var byId = await Task.Run(() => repo.GetAiDataEntriesAsync(group.Key, ids)).ConfigureAwait(false);
                    foreach (var t in group) {
                        loaded.Add((t.Key, new AiEntriesSnapshot(t.FallbackSummary,
                            byId.TryGetValue(t.Id, out var es) ? es : Array.Empty<EmailAIDataEntity>())));
                    }
                }
            }
            catch (Exception ex) {
                // Any failure discards every group already loaded in this call. The cache is left
                // as it was, and the cards keep their last text.
                Serilog.Log.Warning("[리딩펜/요약] 언어별 요약 조회 실패 — 마지막 받은 요약으로 reason=fetch_failed error={Error} mails={Count}",
                    ex.GetType().Name, targets.Count);
                return;
            }

            RunOnUi(() => {
                // Only the latest RefreshAiEntries call may write. Example: generation 4 finishing
                // after 5 has started is dropped.
                if (generation != _aiEntriesGeneration) {
                    Serilog.Log.Debug("[리딩펜/요약] 늦게 온 언어별 요약 조회 버림 reason=superseded gen={Gen} latest={Latest}",
                        generation, _aiEntriesGeneration);
                    return;
                }

                // The cap is enforced by clearing the whole cache, not by evicting entries.
                // Example: 250 cached plus 10 loaded makes 260, which exceeds 256, so the cache is
                // emptied and then holds only the 10 new snapshots.
                if (_aiEntries.Count + loaded.Count > AiEntriesCacheLimit) {
                    _aiEntries.Clear();
                }
                foreach (var (key, snapshot) in loaded) {
                    _aiEntries[key] = snapshot;
                }
                LoadSummary();
                LoadOverview();
            });
        }

        void OnLanguageDidChange(object? sender, EventArgs e) => RunOnUi(() => {
            LoadSummary();
            LoadOverview();
        });

        /// <summary>
        /// Clears first, so when there is no focus the card ends empty with a null status. The text
        /// is split by AiSummaryFormat into a main line and detail lines.
        /// </summary>
        void LoadSummary() {
            SummaryDetails.Clear();
            SummaryMain = string.Empty;
            SummaryStatus = null;

            if (FocusEmail is { } email) {
                var (raw, status) = SummaryOf(email);
                var parsed = AiSummaryFormat.Parse(raw);
                SummaryMain = parsed.Main;
                foreach (var d in parsed.Details) {
                    SummaryDetails.Add(d);
                }
                SummaryStatus = status;
            }

            NotifySummaryState();
        }

        /// <summary>
        /// Takes the focus mail's summary when it has content. Otherwise it takes the first thread
        /// row, in row order, whose summary has content. If none has content, the overview stays
        /// empty.
        /// </summary>
        void LoadOverview() {
            OverviewDetails.Clear();
            OverviewMain = string.Empty;

            // Starts from the parse of null so `parsed` is always assigned. Its content is used
            // only when `found` becomes true.
            AiSummaryFormat.ParsedSummary parsed = AiSummaryFormat.Parse(null);
            bool found = false;

            if (FocusEmail is { } focus) {
                parsed = AiSummaryFormat.Parse(SummaryOf(focus).Summary);
                found = parsed.HasContent;
            }
            if (!found) {
                foreach (var row in Rows) {
                    var p = AiSummaryFormat.Parse(SummaryOf(row.Email).Summary);
                    if (p.HasContent) { parsed = p; found = true; break; }
                }
            }

            if (found) {
                OverviewMain = parsed.Main;
                foreach (var d in parsed.Details) OverviewDetails.Add(d);
            }
            NotifyOverviewState();
        }

        void NotifySummaryState() {
            OnPropertyChanged(nameof(HasSummary));
            OnPropertyChanged(nameof(ShowSummaryCard));
            OnPropertyChanged(nameof(ShowSummaryLoadingCard));
            OnPropertyChanged(nameof(ShowRequestSummaryButton));
            OnPropertyChanged(nameof(SummaryFailed));
            OnPropertyChanged(nameof(SummaryFailedPermanent));
            OnPropertyChanged(nameof(SummaryFailedTransient));
            OnPropertyChanged(nameof(ShowSummaryFailureCard));
        }

        void NotifyOverviewState() {
            OnPropertyChanged(nameof(HasOverview));
            OnPropertyChanged(nameof(ShowThreadHistoryCard));
            OnPropertyChanged(nameof(ShowThreadHistoryLoadingCard));
        }

        /// <summary>
        /// Wraps the action in a lambda before handing it to UiThread.RunOrPost.
        /// </summary>
        static void RunOnUi(Action action) => UiThread.RunOrPost(() => action());

        /// <summary>
        /// Used by the background timer loops to read view-model state through UiThread.Run and get
        /// a bool back.
        /// </summary>
        static bool ReadOnUi(Func<bool> read) => UiThread.Run(read);

        /// <summary>
        /// Non-EmailEntity rows show their raw subject, or an empty string when it is null.
        /// </summary>
        public static string ReadingPaneDisplaySubject(IMailRow row) =>
            row is EmailEntity email ? ReadingPaneDisplaySubject(email) : row.Subject ?? string.Empty;

        /// <summary>
        /// A blank subject yields the localized no-subject text. A leading bold marker yields its
        /// inner text, using the shortest match. Otherwise the subject is cut at the first " - ".
        /// Examples: "**Invoice** due" gives "Invoice", and "Weekly - Team A" gives "Weekly".
        /// </summary>
        public static string ReadingPaneDisplaySubject(EmailEntity email) {
            var subject = email.Subject;
            if (string.IsNullOrWhiteSpace(subject)) {
                return Loc.L("common.noSubject");
            }
            var bold = Regex.Match(subject, @"^\*\*(.+?)\*\*");
            if (bold.Success) {
                return bold.Groups[1].Value;
            }
            var dash = subject.IndexOf(" - ", StringComparison.Ordinal);
            return dash >= 0 ? subject.Substring(0, dash) : subject;
        }

        /// <summary>
        /// Passes no cached entries, so only what the mail itself carries is considered for the
        /// current storage language.
        /// </summary>
        public static string ResolveAiSummary(EmailEntity email) =>
            ResolveSummary(email, AiSummaryLanguage.StorageKey(), null).Summary;

        /// <summary>
        /// When no AI entry resolves for the language, this falls back to the mail's own AiSummary
        /// (or empty) with a null status. A null status means none of the failure flags apply.
        /// </summary>
        internal static (string Summary, string? Status) ResolveSummary(EmailEntity email, string lang, IEnumerable<EmailAIDataEntity>? entries) {
            var entry = EmailEntityExtensions.ResolvedAISummaryEntry(email, lang, entries);
            if (entry == null) {
                return (email.AiSummary ?? string.Empty, null);
            }
            return (entry.AiSummary, entry.Status);
        }

        public static string? ResolveSummaryStatus(EmailEntity email) =>
            ResolveSummary(email, AiSummaryLanguage.StorageKey(), null).Status;

        /// <summary>
        /// Matching is on the invariant lowercase form, so "Sent" and "SENT" both map to the sent
        /// label. An empty type counts as received, and any unknown type yields an empty name.
        /// </summary>
        public static string MailboxDisplayName(string inboxType) => inboxType.ToLowerInvariant() switch {
            "received" or "inbox" => Loc.L("inbox.received"),
            "sent" => Loc.L("inbox.sent"),
            "spam" => Loc.L("inbox.spam"),
            "trash" => Loc.L("inbox.trash"),
            "archive" => Loc.L("mainUI.mailbox.archive"),
            "draft" or "drafts" => Loc.L("mainUI.mailbox.draft"),
            "important" => Loc.L("inbox.important"),
            "all mail" => Loc.L("inbox.allMail"),
            "" => Loc.L("inbox.received"),
            _ => string.Empty
        };
    }
}
