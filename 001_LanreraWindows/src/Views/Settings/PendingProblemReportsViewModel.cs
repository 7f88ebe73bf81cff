/*
 * Backs the settings card that offers to resend or discard problem reports that were stored on the
 * device after they failed to upload. ScanAsync records a tag provider and waits for a user tag,
 * retrying if needed. It then reads that user's stored reports on a worker thread and posts them
 * to the UI thread, where Apply updates the list and the bound text. A generation counter, raised
 * by Reset on logout, makes any scan or send that began earlier drop its result. _scannedTag and
 * _dismissedTag stop the same user from being asked twice. SendAsync checks the user again before
 * and between items, and keeps only retryable failures, each with one more attempt counted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lanrera.Windows.AppStatus.Diagnostics;
using Lanrera.Windows.Utilities;
using Lanrera.Windows.ViewModels;
using Serilog;

namespace Lanrera.Windows.Views.Settings
{
    /// <summary>
    /// 로그인한 사용자에게 "보내지 못한 문제 보고"를 다시 보낼지 묻는 카드.
    ///
    /// <para>찾기: 같은 사용자 안에선 다시 묻지 않고, "나중에" 뒤엔 이번 실행 동안
    /// 그 사용자에게 다시 묻지 않는다. 로그아웃(<see cref="Reset"/>) 뒤엔 새로 찾는다.</para>
    ///
    /// <para>보내기는 실행하는 시점의 사용자를 건마다 다시 확인한다 — 다른 사람이
    /// 로그인했거나 사용자가 떠났으면 멈추고 카드를 치운다.</para>
    /// </summary>
    public sealed partial class PendingProblemReportsViewModel : ObservableObject
    {
        /// <summary>
        /// Loc may be null; L and LF then return the key itself as the text.
        /// </summary>
        private static readonly LocalizationManager? Loc = AppServices.Get<LocalizationManager>();

        private readonly DiagnosticPendingReports _store;
        private readonly Func<DiagnosticReportUploader?> _uploaderFactory;
        /// <summary>
        /// Guards _generation, _scannedTag, _dismissedTag and _tagProvider, which scans read and
        /// write off the UI thread.
        /// </summary>
        private readonly object _sync = new();
        /// <summary>
        /// Lets only one ScanOnceAsync run at a time; _scanQueued counts the callers that are
        /// trying for the gate or waiting on it.
        /// </summary>
        private readonly SemaphoreSlim _scanGate = new(1, 1);
        /// <summary>
        /// Pause between tag reads while no user tag is known; zero or less means the tag is read
        /// only once.
        /// </summary>
        private readonly TimeSpan _tagWait;
        private int _scanQueued;
        private IReadOnlyList<DiagnosticPendingReport> _items = Array.Empty<DiagnosticPendingReport>();
        private string? _scannedTag;
        private string? _dismissedTag;
        /// <summary>
        /// Reset increments this; work that captured an older value discards its result instead of
        /// showing it to the next user.
        /// </summary>
        private int _generation;
        private Func<string?>? _tagProvider;

        [ObservableProperty] private bool _isVisible;
        [ObservableProperty] private string _text = string.Empty;
        [ObservableProperty] private string _hintText = string.Empty;
        [ObservableProperty] private string _resultText = string.Empty;
        [ObservableProperty] private int _count;

        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(SendCommand))]
        [NotifyCanExecuteChangedFor(nameof(DiscardCommand))]
        private bool _isBusy;

        private static string L(string key) => Loc?.L(key) ?? key;
        private static string LF(string key, params object?[] args) => Loc?.L(key, args) ?? key;

        public string SendText => L("problemReport.pending.send");
        /// <summary>
        /// SetItems raises the change for this, so the button reads "close" once the list is empty.
        /// </summary>
        public string LaterText => _items.Count == 0 ? L("common.close") : L("problemReport.pending.later");
        public string DiscardText => L("problemReport.pending.discard");

        public PendingProblemReportsViewModel(
            DiagnosticPendingReports store,
            Func<DiagnosticReportUploader?> uploaderFactory)
            : this(store, uploaderFactory, TimeSpan.FromSeconds(5))
        {
        }

        /// <summary>
        /// Lets a caller choose the tag wait; the public constructor uses 5 seconds.
        /// </summary>
        internal PendingProblemReportsViewModel(
            DiagnosticPendingReports store,
            Func<DiagnosticReportUploader?> uploaderFactory,
            TimeSpan tagWait)
        {
            _store = store;
            _uploaderFactory = uploaderFactory;
            _tagWait = tagWait;
        }

        /// <summary>
        /// 보내지 못한 보고를 찾는다. 찾기는 파일을 여는 일이라 워커 스레드에서,
        /// 결과의 화면 반영은 UI 스레드에서.
        /// </summary>
        public async Task ScanAsync(Func<string?> tagProvider, CancellationToken ct = default)
        {
            // The provider is stored before the queue check, so a caller that is turned away still
            // has its provider used by the scan that runs next.
            lock (_sync) _tagProvider = tagProvider;

            // 같은 스캔이 이미 줄 서 있으면 기다리지 않고 나간다(새 스캔 연쇄 방지).
            if (Interlocked.Increment(ref _scanQueued) > 1)
            {
                Interlocked.Decrement(ref _scanQueued);
                return;
            }

            try
            {
                // Only a cancellation from ct is handled here and undoes the count; other
                // exceptions propagate to the caller.
                await _scanGate.WaitAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                Interlocked.Decrement(ref _scanQueued);
                return;
            }
            // The count is released once the gate is held, so one new caller can queue behind this
            // scan.
            Interlocked.Decrement(ref _scanQueued);

            try
            {
                await ScanOnceAsync(ct).ConfigureAwait(false);
            }
            finally
            {
                _scanGate.Release();
            }
        }

        private async Task ScanOnceAsync(CancellationToken ct)
        {
            int gen;
            Func<string?>? provider;
            lock (_sync)
            {
                gen = _generation;
                provider = _tagProvider;
            }

            try
            {
                string? tag = null;
                // A null tag is followed by a delay even on the fourth read, so with the default
                // wait the loop can take up to 20 s. A cancelled delay throws and ends in the
                // cancellation catch.
                for (var attempt = 0; attempt < 4 && !ct.IsCancellationRequested && provider != null; attempt++)
                {
                    tag = SafeTag(provider);
                    if (tag != null || _tagWait <= TimeSpan.Zero)
                        break;
                    await Task.Delay(_tagWait, ct).ConfigureAwait(false);
                }

                if (tag == null)
                {
                    // 사용자를 끝내 알 수 없으면 목록을 띄우지 않는다 — 남의 보류분을
                    // 보여주지 않는 쪽이 우선이다. 카드가 보이던 상태에서 표식을 잃으면 치운다.
                    lock (_sync)
                    {
                        if (gen != _generation) return;
                        // If no user was ever shown a card, there is nothing to clear.
                        if (_scannedTag == null) return;
                        _scannedTag = null;
                    }
                    Log.Information("[문제 보고] 보내지 못한 보고 카드 비움 — 지금 사용자 표식이 없다(같은 사용자를 확인할 수 없다)");
                    UiThread.Post(() =>
                    {
                        // The generation is checked again on the UI thread, because Reset may have
                        // run after this was posted.
                        if (IsCurrent(gen)) Apply(Array.Empty<DiagnosticPendingReport>());
                    });
                    return;
                }

                lock (_sync)
                {
                    if (gen != _generation) return;
                    // 같은 사용자라면 다시 묻지 않는다. "나중에"를 누른 사용자에게도
                    // 이번 실행 동안은 다시 묻지 않는다.
                    if (string.Equals(tag, _dismissedTag, StringComparison.Ordinal)
                        || string.Equals(tag, _scannedTag, StringComparison.Ordinal))
                        return;
                    // The tag is set before the store is read, so later ScanAsync calls for the
                    // same user return early instead of scanning again.
                    _scannedTag = tag;
                }

                // ct only keeps the store scan from starting; once it has started, it runs to the
                // end.
                var found = await Task.Run(() => _store.Scan(tag), ct).ConfigureAwait(false);
                UiThread.Post(() => { if (IsCurrent(gen)) Apply(found); });
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                // 보조 기능이라 실패해도 앱 시작·로그인을 막지 않는다.
                Log.Warning("[문제 보고] 다시 보낼 보고 찾기 실패 — {Error}", ex.GetType().Name);
            }
        }

        private bool IsCurrent(int gen)
        {
            lock (_sync) return gen == _generation;
        }

        private bool IsSameUser(int gen, string? scannedTag, Func<string?>? provider)
        {
            // A null provider gives a null tag, which never matches, because a send starts only
            // with a non-null scanned tag.
            return IsCurrent(gen) && string.Equals(SafeTag(provider), scannedTag, StringComparison.Ordinal);
        }

        /// <summary>로그아웃 — 보내는 중이던 결과를 이전 사용자에게 보여주지 않는다.</summary>
        public void Reset()
        {
            int had;
            lock (_sync)
            {
                _generation++;
                _scannedTag = null;
                _dismissedTag = null;
                _tagProvider = null;
                had = _items.Count;
            }
            // _items is already empty when Present runs, so the count and text clear.
            SetItems(Array.Empty<DiagnosticPendingReport>());
            Present(_items);
            ResultText = string.Empty;
            IsVisible = false;
            if (had > 0)
                Log.Information("[문제 보고] 보내지 못한 보고 카드 비움 — 사용자가 떠남" +
                    "({Count}건 · 기기 사본은 그대로 · 다음 로그인 때 그 사용자의 것만 다시 찾는다)", had);
        }

        private void Apply(IReadOnlyList<DiagnosticPendingReport> items)
        {
            SetItems(items);
            Present(items);
            ResultText = string.Empty;
            // An empty result hides the card, which is how a scan that finds nothing clears it.
            IsVisible = items.Count > 0;
        }

        private void SetItems(IReadOnlyList<DiagnosticPendingReport> items)
        {
            _items = items;
            OnPropertyChanged(nameof(LaterText));
            SendCommand.NotifyCanExecuteChanged();
            DiscardCommand.NotifyCanExecuteChanged();
        }

        private void Present(IReadOnlyList<DiagnosticPendingReport> items)
        {
            Count = items.Count;
            Text = TextFor(items);
            // The hint shows if at least one item has an automatic status.
            HintText = items.Any(i => DiagnosticPendingReports.IsAutoStatus(i.LastStatus))
                ? L("problemReport.pending.autoHint")
                : string.Empty;
        }

        /// <summary>
        /// 카드 첫 줄. 자동 묶음(자동 종료·오류 급증)이 있으면 그것이 먼저고,
        /// 여러 건이면 전체 건수를 덧붙인다.
        /// </summary>
        internal static string TextFor(IReadOnlyList<DiagnosticPendingReport> items)
        {
            if (items.Count == 0) return string.Empty;
            // A crash takes precedence over an error storm. For example, three items with one
            // "auto_crash" give the crash text plus the total count of 3. A single automatic item
            // gives the head text alone, and items with no automatic status give the banner with
            // the count.
            string? head =
                items.Any(i => i.LastStatus == "auto_crash") ? L("problemReport.pending.autoCrash")
                : items.Any(i => i.LastStatus == "auto_error_storm") ? L("problemReport.pending.autoStorm")
                : null;
            if (head == null) return LF("problemReport.pending.banner", items.Count);
            return items.Count <= 1 ? head : head + " " + LF("problemReport.pending.totalCount", items.Count);
        }

        [RelayCommand(CanExecute = nameof(CanAct))]
        private async Task SendAsync()
        {
            var uploader = _uploaderFactory();
            // The list and the card stay as they are; only the result text changes.
            if (uploader == null)
            {
                // 보류분은 디스크에 남아 다음 기회에 다시 찾는다.
                ResultText = L("problemReport.sendUnavailable");
                Log.Warning("[문제 보고] 다시 보내기 건너뜀 — 업로더 없음(로그인 전 · 서비스 없음) · {Count}건", _items.Count);
                return;
            }

            int gen;
            string? scannedTag;
            Func<string?>? provider;
            lock (_sync)
            {
                gen = _generation;
                scannedTag = _scannedTag;
                provider = _tagProvider;
            }

            // 보내는 순간에 사용자를 다시 확인한다 — 찾은 뒤 다른 사람이 로그인했으면
            // 멈추고 카드를 비운다.
            if (scannedTag == null || provider == null
                || !string.Equals(SafeTag(provider), scannedTag, StringComparison.Ordinal))
            {
                Log.Warning("[문제 보고] 다시 보내기 건너뜀 — 지금 사용자가 목록을 찾을 때의 사용자와 다르다" +
                    "({Count}건 · 카드를 비운다 · 기기 사본은 그대로)", _items.Count);
                lock (_sync) _scannedTag = null;
                Apply(Array.Empty<DiagnosticPendingReport>());
                return;
            }

            IsBusy = true;
            ResultText = L("problemReport.pending.sending");
            int sent = 0, failed = 0, notTried = 0;
            var remaining = new List<DiagnosticPendingReport>();
            // A snapshot, so the loop is not affected if _items is replaced; the card list is
            // rebuilt from remaining afterwards.
            var batch = _items.ToList();
            try
            {
                for (var idx = 0; idx < batch.Count; idx++)
                {
                    // 한 건마다 — 보내는 사이 사용자가 떠나면 이어 보내지 않는다.
                    // 남은 후보는 디스크에 남아 다음 로그인 때 그 사용자의 것만 다시 찾는다.
                    if (!IsSameUser(gen, scannedTag, provider))
                    {
                        // Counts the current item and every item after it. For example, with 5
                        // items and a user change before index 2, notTried is 3.
                        notTried = batch.Count - idx;
                        break;
                    }

                    var item = batch[idx];
                    // ConfigureAwait(true) resumes on the captured context, so IsBusy and the text
                    // are set where the command ran. Passing None means a send is never cancelled
                    // partway.
                    var r = await _store.ResendAsync(item, uploader, CancellationToken.None)
                        .ConfigureAwait(true);
                    if (r.Status == DiagnosticUploadStatus.Stored)
                    {
                        sent++;
                        continue;
                    }
                    failed++;
                    // Only retryable failures under the attempt limit stay on the card. An item at
                    // Attempts 3 stays with 4; one at Attempts 4 reaches 5 and leaves the list.
                    // Non-retryable failures also leave the list.
                    if (DiagnosticPendingReports.ShouldRetry(r.Status) && item.Attempts + 1 < 5)
                        remaining.Add(item with
                        {
                            Attempts = item.Attempts + 1,
                            LastStatus = DiagnosticReportUploader.StatusWire(r.Status),
                        });
                }
            }
            catch (Exception ex)
            {
                Log.Warning("[문제 보고] 다시 보내기 중 예외 — {Error}", ex.GetType().Name);
            }
            finally
            {
                IsBusy = false;
            }

            if (!IsSameUser(gen, scannedTag, provider))
            {
                // 보내는 사이 사용자가 떠났다 — 이전 사용자의 보냄 수를 새 사용자에게
                // 보여주지 않는다. 보내지 않은 건은 기기의 보류분으로 남는다.
                Log.Information("[문제 보고] 다시 보내기 멈춤 — 보내는 사이 사용자가 떠남" +
                    "(보냄 {Sent} · 실패 {Failed} · 보내지 않음 {NotTried}건 · 기기 사본은 그대로)", sent, failed, notTried);
                // If Reset already ran, it has cleared the card, so only a user change with the
                // same generation clears it here.
                if (IsCurrent(gen))
                {
                    lock (_sync) _scannedTag = null;
                    Apply(Array.Empty<DiagnosticPendingReport>());
                }
                return;
            }

            Log.Information("[문제 보고] 다시 보내기 — {Total}건 · 보냄 {Sent} · 실패 {Failed} · 남음 {Left}",
                sent + failed, sent, failed, remaining.Count);
            ResultText = LF("problemReport.pending.result", sent, failed);
            SetItems(remaining);
            Present(remaining);
            // When only failures were dropped, the card stays open to show the result, with text
            // saying nothing is left to send.
            if (remaining.Count == 0)
            {
                // 모두 보냈으면 카드를 닫고, 실패만 남았으면 더 보낼 것이 없다고 알린다.
                if (failed == 0) IsVisible = false;
                else Text = L("problemReport.pending.nothingLeft");
            }
        }

        [RelayCommand]
        private void Later()
        {
            // ScanOnceAsync skips this tag until Reset clears it, so the user is not asked again
            // during this run.
            lock (_sync) _dismissedTag = _scannedTag;
            IsVisible = false;
            Log.Information("[문제 보고] 보내지 못한 보고 — 나중에({Count}건 · 자동 묶음 {Auto}건 · 이번 실행 동안 이 사용자에게 묻지 않음)",
                _items.Count, _items.Count(i => DiagnosticPendingReports.IsAutoStatus(i.LastStatus)));
        }

        [RelayCommand(CanExecute = nameof(CanAct))]
        private void Discard()
        {
            var autoCount = _items.Count(i => DiagnosticPendingReports.IsAutoStatus(i.LastStatus));
            if (!IrreversibleConfirm.Ask(
                "problem_report.pending.discard",
                L("problemReport.pending.discardConfirmTitle"),
                LF("problemReport.pending.discardConfirmMessage", _items.Count),
                L("problemReport.pending.discard")))
            {
                // 취소하면 아무것도 지우지 않는다.
                return;
            }

            // Calls Discard once per item and counts the calls that return true.
            var gone = _items.Count(i => _store.Discard(i));   // 자동은 묶음째
            Log.Information("[문제 보고] 보내지 못한 보고 지움 — {Gone}/{Count}건(자동 묶음 {Auto}건 — 묶음째)",
                gone, _items.Count, autoCount);
            SetItems(Array.Empty<DiagnosticPendingReport>());
            Present(_items);
            ResultText = string.Empty;
            IsVisible = false;
        }

        /// <summary>
        /// IsBusy notifies both commands, so Send and Discard are disabled while a send runs.
        /// </summary>
        private bool CanAct() => !IsBusy && _items.Count > 0;

        private static string? SafeTag(Func<string?>? provider)
        {
            try
            {
                var t = provider?.Invoke();
                // An empty tag counts as no user, the same as null; a throwing provider is logged
                // and also gives null.
                return string.IsNullOrEmpty(t) ? null : t;
            }
            catch (Exception ex)
            {
                Log.Debug("[문제 보고] 사용자 표식을 못 읽음 — {Error}", ex.GetType().Name);
                return null;
            }
        }
    }
}
