/*
 * Rebuilds the thread rows and history entries for the focus mail. Per-row expand and details
 * state is kept only when the focus key is unchanged. The history lines and retry gates are
 * refreshed when lines arrive. Summaries are resolved against the per-language cache, and a fresh
 * entry fetch with a new generation number is started for the focus mail and its rows.
 */
using System;
using System.Collections.Generic;
using Lanrera.Windows.AiProposal.Services;
using Lanrera.Windows.Models;
using Lanrera.Windows.ViewModels;

namespace Lanrera.Windows.Views.MainUI.EmailDetail
{
    public sealed partial class EmailDetailViewModel {

        /// <summary>
        /// Prior row state is captured only when the focus key equals the last rebuilt one, as when
        /// Resolve re-runs this for the same mail. A new focus starts from defaults, with only the
        /// focus row expanded.
        /// </summary>
        void RebuildThread() {
            var focusKey = FocusEmail == null ? string.Empty : MainUIViewModel.MailKey(FocusEmail);
            Dictionary<string, (bool Expanded, bool Details)>? prior = null;

            if (focusKey.Length > 0 && string.Equals(focusKey, _rowStateFocusKey, StringComparison.Ordinal)) {
                prior = new(StringComparer.Ordinal);
                foreach (var row in Rows) {
                    // TryAdd keeps the first state seen if two rows share a mail key.
                    prior.TryAdd(MainUIViewModel.MailKey(row.Email), (row.IsExpanded, row.ShowDetails));
                }
            }

            // Stored before the rows are rebuilt, so the next rebuild compares against this focus.
            _rowStateFocusKey = focusKey;

            // Handlers are removed from the old rows' mails before Rows is cleared. Otherwise
            // stale mails would keep reporting flag changes.
            UnhookRowEmails();
            Rows.Clear();
            ThreadEntries.Clear();

            if (FocusEmail == null) {
                ThreadCount = 0;
                OnPropertyChanged(nameof(HasThread));
                NotifyRetryGates();
                return;
            }

            var siblings = _main.ThreadSiblingsFor(FocusEmail);
            ThreadCount = siblings.Count;

            foreach (var m in siblings) {
                // A copy of the focus mail with the same id also counts as the focus row.
                var isFocus = ReferenceEquals(m, FocusEmail) || m.Id == FocusEmail.Id;
                var account = string.IsNullOrEmpty(m.AccountEmail)
                    ? _main.Navigator.SelectedEmailAccount ?? string.Empty
                    : m.AccountEmail!;

                var row = new ThreadRowViewModel(m, account) { IsExpanded = isFocus, IsFocused = isFocus };
                if (prior != null && prior.TryGetValue(MainUIViewModel.MailKey(m), out var state)) {
                    row.IsExpanded = state.Expanded;
                    row.ShowDetails = state.Details;
                }

                Rows.Add(row);
            }
            HookRowEmails();

            // History entries exist only for real threads. The last sibling gets true. Example:
            // three siblings give false, false, true.
            if (siblings.Count > 1) {
                var n = 0;
                foreach (var m in siblings) {
                    ThreadEntries.Add(new ThreadHistoryEntry(m, n++ == siblings.Count - 1));
                }
            }

            OnPropertyChanged(nameof(HasThread));
            NotifyRetryGates();
        }

        /// <summary>
        /// After each entry refreshes its line, the retry gates are re-checked. A running retry
        /// indicator is dropped as soon as no line is missing.
        /// </summary>
        public void OnHistoryLinesChanged() {
            foreach (var entry in ThreadEntries) {
                entry.RefreshHistoryLine();
            }
            NotifyRetryGates();
            if (IsRetrying && !HasMissingHistoryLines) {
                IsRetrying = false;
            }
        }

        (string Summary, string? Status) SummaryOf(EmailEntity email) =>
            ResolveSummary(email, AiSummaryLanguage.StorageKey(), CachedAiEntries(email, _aiEntries));

        /// <summary>
        /// 메일에 AI 항목이 없으면 같은 요약 기준으로 받아 둔 언어별 캐시를 쓴다. 기준이 바뀌었으면 null.
        /// </summary>
        internal static IReadOnlyList<EmailAIDataEntity>? CachedAiEntries(
            EmailEntity email, IReadOnlyDictionary<string, AiEntriesSnapshot> cache) {
            // Returns null when the mail carries its own AI entries. Otherwise it returns the
            // cached entries only if the snapshot's Legacy text still equals the mail's AiSummary
            // by ordinal comparison. A changed summary therefore makes the snapshot stale.
            if (email.AiDataEntries is { Count: > 0 }) return null;

            return cache.TryGetValue(MainUIViewModel.MailKey(email), out var snap)
                   && string.Equals(snap.Legacy, email.AiSummary, StringComparison.Ordinal)
                ? snap.Entries : null;
        }

        /// <summary>
        /// Nothing is fetched, and the generation is left unchanged, when no focus mail or row has
        /// both an id and an account.
        /// </summary>
        void RefreshAiEntries() {
            var targets = new List<(string Key, string Account, string Id, string? FallbackSummary)>();
            CollectAiTarget(FocusEmail, targets);
            foreach (var row in Rows) CollectAiTarget(row.Email, targets);
            if (targets.Count == 0) return;
            // Bumping the generation before starting makes any fetch still running stale. Its
            // results are then dropped in LoadAiEntriesAsync.
            var generation = ++_aiEntriesGeneration;
            _ = LoadAiEntriesAsync(targets, generation);
        }
    }
}
