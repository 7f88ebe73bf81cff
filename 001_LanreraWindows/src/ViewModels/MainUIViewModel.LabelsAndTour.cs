/*
 * Adds or removes one label on a set of mails and drives the sample-mail selection for the guided
 * tour. BuildLabelPanelAsync gathers distinct non-demo mails from a single account, builds the
 * candidate label list and hands the panel a callback into ApplyLabelsAsync. ApplyLabelsAsync
 * saves each toggle locally under _labelGate through SaveLabelToggle and SetLabelsInMemory. It
 * then chains one server batch per account onto _labelServerTail, and posts RollbackLabelAsync to
 * the UI thread when a batch fails without being queued for retry. The tour methods react to step
 * ids by picking real mails or seeding demo mails, which are tracked in _tourDemoEmails so
 * CleanupTourDemoEmails can remove them and their threads.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lanrera.Windows.Data;
using Lanrera.Windows.Imap;
using Lanrera.Windows.Insights;
using Lanrera.Windows.Manager;
using Lanrera.Windows.Models;
using Lanrera.Windows.Views.MainUI.Sidebar;
using Lanrera.Windows.Views.Tour;

namespace Lanrera.Windows.ViewModels;

public partial class MainUIViewModel : ObservableObject
{
    /// <summary>대상 메일에 라벨을 추가/제거한다. 로컬 `labels`를 먼저 저장하고,
    /// 계정별로 묶어 서버에 순차 반영하며, 서버 반영이 실패하고 재시도 대기도 아니면
    /// 로컬 라벨을 되돌린다. 차단 계정의 메일은 건너뛴다.</summary>
    public async System.Threading.Tasks.Task ApplyLabelsAsync(
        System.Collections.Generic.IReadOnlyList<Lanrera.Windows.Models.EmailEntity> targets,
        string label, bool add)
    {
        // Trimming first makes a whitespace-only label a no-op, and the trimmed form is what gets
        // stored and sent to the server.
        var trimmed = label.Trim();
        if (trimmed.Length == 0) return;

        var mails = new List<(Lanrera.Windows.Models.EmailEntity Mail, string Account)>();
        var seenKeys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var row in targets)
        {
            // Null rows and rows with the same MailKey are dropped, so each mail is toggled once
            // even if it appears twice in targets.
            if (row == null || !seenKeys.Add(MailKey(row))) continue;
            // An empty account string marks a mail whose account cannot be resolved; such mails
            // are later changed in memory only.
            mails.Add((row, row.AccountEmail ?? Navigator.SelectedEmailAccount ?? string.Empty));
        }
        if (mails.Count == 0) return;

        // Demo mails and mails without an account never reach the server, so they are left out of
        // the denied-account lookup.
        var deniedAccountsByAccount = await DeniedAccountsAsync(
            mails.Where(m => m.Account.Length > 0 && !IsTourDemoEmail(m.Mail)).Select(m => m.Account));

        // Had records whether the label was present before the toggle, so the rollback step can
        // skip mails whose state did not actually change.
        var saved = new List<(Lanrera.Windows.Models.EmailEntity Mail, string Account, IReadOnlyList<string> Labels, bool Had)>();
        // The gate makes this read-modify-write of labels exclusive with RollbackLabelAsync, which
        // takes the same gate. It is released before the server work, so slow server calls never
        // hold it.
        await _labelGate.WaitAsync();
        try
        {
            foreach (var (mail, account) in mails)
            {
                // 차단 계정의 메일은 저장·서버 반영 없이 건너뛴다.
                if (account.Length > 0 && deniedAccountsByAccount.Contains(account)) continue;

                var current = FindMailByKey(MailKey(mail));
                IReadOnlyList<string> labels;
                // These mails are not added to saved, so they get no server call and no rollback.
                if (IsTourDemoEmail(mail) || account.Length == 0)
                {
                    // 투어 더미/계정 식별 불가 메일 — 메모리에서만 라벨을 바꾼다.
                    labels = ToggleLabelList((current ?? mail).LabelList, trimmed, add);
                    SetLabelsInMemory(mail, current, labels);
                    continue;
                }

                // fallback is the in-memory label list, used by SaveLabelToggle when the row is
                // missing from the local store.
                var fallback = (current ?? mail).LabelList;
                var had = fallback.Contains(trimmed, StringComparer.OrdinalIgnoreCase);
                try
                {
                    // The SQLite work runs off the calling thread, and passing "user" lets
                    // SaveLabelToggle set the processed marker when the labels really change.
                    labels = await System.Threading.Tasks.Task.Run(() =>
                        SaveLabelToggle(account, mail.Id, trimmed, add, fallback, "user"));
                }
                catch (Exception ex)
                {
                    Serilog.Log.Warning(ex, "[MainUI] 라벨 로컬 저장 실패 label={Label} add={Add} mail={Mail}",
                        LabelForLog(trimmed), add, LogPrivacy.MailTag(mail.Id));
                    // When the local save throws, memory still gets the computed toggle and the
                    // mail is still sent to the server.
                    labels = ToggleLabelList(fallback, trimmed, add);
                }
                SetLabelsInMemory(mail, current, labels);
                saved.Add((mail, account, labels, had));
            }
        }
        finally
        {
            _labelGate.Release();
        }

        // Grouping ignores case, so "A@x" and "a@x" share one batch; the first entry's spelling is
        // passed to the backend.
        foreach (var batch in saved.GroupBy(s => s.Account, StringComparer.OrdinalIgnoreCase))
        {
            var account = batch.First().Account;
            var batchList = batch.ToList();

            // Each change carries the mail's full resulting label list, not just the toggled
            // label.
            var changes = batchList.Select(b => new MailboxLabelChange(
                new MailboxItemRef(b.Mail.Id, b.Mail.Uid, b.Mail.FolderRole, b.Mail.RfcMessageID),
                b.Labels)).ToList();

            Serilog.Log.Information("[MainUI] 라벨 {Op} {Label} {N}통 account={Account} view={View} folder={Folder} mail={Mail}",
                add ? "add" : "remove", LabelForLog(trimmed), batchList.Count, MaskForLog(account), ViewForLog,
                FoldersForLog(batchList.Select(b => b.Mail)), MailIdsForLog(batchList.Select(b => b.Mail).ToList()));

            // Every batch first awaits the previous tail, so server updates run strictly in
            // submission order across calls. The previous batch's exception is swallowed so that
            // one failure does not stop later batches.
            var prior = _labelServerTail;
            _labelServerTail = Task.Run(async () =>
            {
                try { await prior.ConfigureAwait(false); } catch { /* 이전 반영 실패는 각각 로그 */ }

                MailboxLabelBatchResult result;
                try
                {
                    var backend = await _backends.BackendForAsync(account).ConfigureAwait(false);
                    result = await backend.SetLabelManyAsync(changes, trimmed, add, account).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Serilog.Log.Warning(ex, "[MainUI] 라벨 서버 반영 예외 label={Label} add={Add} account={Account}",
                        LabelForLog(trimmed), add, MaskForLog(account));
                    // An exception counts as every item failed and not queued, so every item in
                    // the batch becomes a rollback candidate.
                    result = new MailboxLabelBatchResult(changes.Select(c => c.Item).ToList(), false, false);
                }

                if (result.Failed.Count == 0) return;
                // A batch queued for retry keeps the local labels as they are.
                if (result.QueuedForRetry)
                {
                    Serilog.Log.Warning("[MainUI] 라벨 서버 미반영 {Failed}/{Total}통 — 재시도 원장 대기(로컬 유지) label={Label} add={Add}",
                        result.Failed.Count, changes.Count, LabelForLog(trimmed), add);
                    return;
                }

                Serilog.Log.Warning("[MainUI] 라벨 서버 미반영 {Failed}/{Total}통 — 로컬 되돌림 label={Label} add={Add} reauth={Reauth}",
                    result.Failed.Count, changes.Count, LabelForLog(trimmed), add, result.NeedsReauth);
                var failedIds = new HashSet<string>(result.Failed.Select(f => f.GraphId), StringComparer.Ordinal);
                // Failed items are matched on GraphId against Mail.Id. The b.Had != add test skips
                // no-op toggles: adding "Work" to a mail that already had it gives Had=true and
                // add=true, so nothing is undone.
                var rollback = batchList.Where(b => failedIds.Contains(b.Mail.Id) && b.Had != add)
                    .Select(b => b.Mail).ToList();
                // The rollback is started on the UI thread and not awaited here; it waits for
                // _labelGate itself.
                await UiThread.PostAsync(() => { _ = RollbackLabelAsync(rollback, account, trimmed, add); }).ConfigureAwait(false);
            });
        }

        // The reload happens right after the batches are queued and does not wait for the server
        // results.
        await ReloadEmailsAsync("ApplyLabelsAsync");
    }

    /// <summary>서버에 반영되지 않은 라벨 변경을 로컬에서 되돌린다.</summary>
    private async System.Threading.Tasks.Task RollbackLabelAsync(
        System.Collections.Generic.IReadOnlyList<Lanrera.Windows.Models.EmailEntity> mails,
        string account, string label, bool add)
    {
        if (mails.Count == 0) return;
        await _labelGate.WaitAsync();
        try
        {
            foreach (var mail in mails)
            {
                var current = FindMailByKey(MailKey(mail));
                var fallback = (current ?? mail).LabelList;
                IReadOnlyList<string> labels;
                try
                {
                    // The rollback applies the opposite toggle to the current labels instead of
                    // restoring an old list, and it passes no processedBy, so it never sets the
                    // processed marker.
                    labels = await System.Threading.Tasks.Task.Run(() =>
                        SaveLabelToggle(account, mail.Id, label, !add, fallback));
                }
                catch (Exception ex)
                {
                    Serilog.Log.Warning(ex, "[MainUI] 라벨 되돌림 저장 실패 label={Label} mail={Mail}",
                        LabelForLog(label), LogPrivacy.MailTag(mail.Id));
                    labels = ToggleLabelList(fallback, label, !add);
                }
                SetLabelsInMemory(mail, current, labels);
            }
        }
        finally
        {
            _labelGate.Release();
        }
        await ReloadEmailsAsync("RollbackLabelAsync");
    }

    /// <summary>라벨 토글을 계정 SQLite에 저장하고 결과 라벨 목록을 돌려준다.</summary>
    private System.Collections.Generic.IReadOnlyList<string> SaveLabelToggle(
        string account, string emailId, string label, bool add,
        System.Collections.Generic.IReadOnlyList<string> fallback,
        string? processedBy = null)
    {
        // A fresh store context is opened for each call and disposed when the method returns.
        using var db = _persistence.OpenStoreFor(account).Create();
        var row = db.Emails.FirstOrDefault(x => x.Id == emailId);
        var current = row?.LabelList ?? fallback;
        var labels = ToggleLabelList(current, label, add);
        // The computed list still comes back, so callers keep memory in step even for mails with
        // no local row.
        if (row == null) return labels;   // 로컬에 없는 메일 — 저장 없이 결과만 돌려준다.

        // The marker is set only when the caller supplies processedBy and the ordinal sequence
        // compare shows the labels changed.
        if (processedBy != null
            && !current.SequenceEqual(labels, StringComparer.Ordinal))
        {
            row.SetProcessedByIfNil(processedBy);
        }
        // An empty list is stored as null rather than an empty string, the same encoding
        // SetLabelsInMemory uses.
        row.Labels = labels.Count == 0 ? null : string.Join(",", labels);
        db.SaveChanges();
        return labels;
    }

    /// <summary>메모리의 메일 인스턴스(및 목록의 같은 메일)의 라벨 필드를 갱신한다.</summary>
    private static void SetLabelsInMemory(Lanrera.Windows.Models.EmailEntity mail, Lanrera.Windows.Models.EmailEntity? current, IReadOnlyList<string> labels)
    {
        var value = labels.Count == 0 ? null : string.Join(",", labels);
        mail.Labels = value;
        // current can be a different instance of the same mail taken from the loaded list, so both
        // copies are updated to keep the UI consistent.
        if (current != null && !ReferenceEquals(current, mail)) current.Labels = value;
    }

    /// <summary>라벨 토글 — <paramref name="add"/>가 true면 (없으면) 목록에 추가, false는 제거.</summary>
    internal static IReadOnlyList<string> ToggleLabelList(IEnumerable<string> current, string label, bool add)
    {
        // Every case-insensitive match is removed first, so adding moves the label to the end in
        // the caller's casing. For example, ["work","Home"] with "Work" gives ["Home","Work"] when
        // adding and ["Home"] when removing.
        var list = current.Where(l => !string.Equals(l, label, StringComparison.OrdinalIgnoreCase)).ToList();
        if (add) list.Add(label);
        return list;
    }
    #region 라벨 선택 패널(픽커)

    /// <summary>선택한 메일들로 라벨 선택 패널을 만든다. 여러 계정이 섞이면 차단 패널을 돌려준다.</summary>
    public async System.Threading.Tasks.Task<MailLabelPanel?> BuildLabelPanelAsync(System.Collections.Generic.IReadOnlyList<IMailRow> rows)
    {
        var targets = new List<EmailEntity>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var r in rows)
        {
            // Only EmailEntity rows take part. Demo mails and duplicate keys are skipped, so the
            // picker never targets tour samples.
            if (r is EmailEntity e && !IsTourDemoEmail(e) && seen.Add(MailKey(e))) targets.Add(e);
        }
        if (targets.Count == 0) return null;

        var accounts = new List<string>();
        var accountSeen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var target in targets)
        {
            var account = (target.AccountEmail ?? Navigator.SelectedEmailAccount ?? string.Empty).Trim();
            // Accounts are de-duplicated by their lower-cased form, but the first spelling seen is
            // the one kept.
            if (account.Length > 0 && accountSeen.Add(account.ToLowerInvariant())) accounts.Add(account);
        }
        if (accounts.Count == 0) return null;
        // A mixed selection gets a blocked panel. Every account is checked, and the category
        // wording is chosen only if all of them are category accounts.
        if (accounts.Count > 1)
        {
            var allCategory = true;
            foreach (var account in accounts)
                allCategory &= await IsCategoryAccountAsync(account);
            return MailLabelPanel.Blocked(
                InsightLocalizer.L(allCategory ? "category.mixedSelection" : "label.mixedSelection"),
                InsightLocalizer.L("common.ok"));
        }

        var account0 = accounts[0];
        var isCategory = await IsCategoryAccountAsync(account0);
        List<string> candidates;
        // Category accounts offer only their custom labels as given. Other accounts merge custom
        // and server labels, then trim them, drop blanks, de-duplicate ignoring case and sort.
        if (isCategory)
        {
            candidates = Navigator.CustomLabels(account0).ToList();
        }
        else
        {
            var serverLabels = await LabelsForAccountAsync(account0);
            candidates = Navigator.CustomLabels(account0)
                .Concat(serverLabels)
                .Select(l => l.Trim())
                .Where(l => l.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(l => l, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        var surfaces = MailLabelPanel.IntersectLabels(targets.Select(t => t.LabelList));

        // The color key combines the account, "|mscategory|" and the category name, so the same
        // category name can carry a different color per account. Non-category panels get no color
        // lookup.
        Func<string, uint?>? colorOf = isCategory
            ? categoryName => Lanrera.Windows.Theme.Customization.LanreraColorStore.Shared.LabelColor(account0 + "|mscategory|" + categoryName)
            : null;
        // The callback captures this copied list, so a later pick applies to the mails selected
        // when the panel was built.
        var panelTargets = targets.ToList();
        return MailLabelPanel.Picker(isCategory, candidates, surfaces, colorOf,
            panelTargets.Count, (label, add) => ApplyLabelsAsync(panelTargets, label, add));
    }

    /// <summary>계정이 Microsoft(범주) 계정인지 판정한다.</summary>
    private async System.Threading.Tasks.Task<bool> IsCategoryAccountAsync(string account)
    {
        if (string.IsNullOrWhiteSpace(account)) return false;
        try
        {
            var info = await _users.GetAsync(account.Trim());
            return ProviderOf(info?.Provider) == ComposeAccountProvider.Microsoft;
        }
        catch (Exception ex)
        {
            // A failed provider lookup falls back to the ordinary label panel instead of failing
            // the picker.
            Serilog.Log.Warning(ex, "[MainUI] 계정 provider 조회 실패 — 라벨(비범주) 패널로 간주 account={Account}", LogPrivacy.MaskEmails(account));
            return false;
        }
    }
    #endregion

    private void OnTourStepChanged(TourStep step)
    {
        // Only steps 5 to 8 change the selection; any other step id leaves it as it is.
        switch (step.Id)
        {
            case 5:  // 원버튼 AI 요약 단계 — 요약이 있는 메일을 강제 선택.
                TourSelectSampleEmailWithAISummary();
                break;
            case 6:  // 대화방 요약 단계 — 여러 row가 묶인 thread를 선택.
                TourSelectSampleEmailWithThread();
                break;
            case 7:  // 액션 태그({H}/{D}) — 단일 메일을 다시 선택.
            case 8:  // 추출한 일정 + Suggest-id(추출 서랍) — 단일 메일을 다시 선택.
                TourReselectSingleSampleForActionSteps();
                break;
        }
    }

    /// <summary>단일/원버튼 AI 요약 단계 — 이미 요약이 있는 메일을 선택한다.
    /// 없으면 더미 메일을 시드해 선택한다.</summary>
    public void TourSelectSampleEmailWithAISummary()
    {
        // A real mail with a summary wins, then an already seeded demo sample. Only when neither
        // exists is a dummy created and recorded for cleanup.
        var withSummary = Emails.FirstOrDefault(HasAnySummary)
            ?? (IsTourDemoEmail(_tourSingleSampleEmail) ? _tourSingleSampleEmail : null);

        if (withSummary == null)
        {
            withSummary = MakeDummyAISummaryEmail();
            _tourDemoEmails.Add(withSummary);
        }
        _tourSingleSampleEmail = withSummary;
        ApplyTourSampleSelection(withSummary);
    }

    /// <summary>대화방 요약 단계 — 요약이 있는 메일이 두 개 이상 묶인 thread의 최신 메일을 선택한다.
    /// 그런 thread가 없으면 데모 스레드를 시드한다.</summary>
    public void TourSelectSampleEmailWithThread()
    {
        // A thread qualifies only when at least two of its mails carry a summary. Its newest mail
        // is picked, with a null Timestamp ordered as DateTime.MinValue.
        var multiThread = EmailThreads.Values
            .FirstOrDefault(g => g.Count > 1 && g.Count(HasAnySummary) >= 2);
        if (multiThread != null)
        {
            var pick = multiThread.OrderByDescending(e => e.Timestamp ?? DateTime.MinValue).First();
            ApplyTourSampleSelection(pick);
            return;
        }

        // 이미 시드한 데모 스레드가 있으면 다시 선택.
        var existing = _tourDemoEmails
            .Where(e => e.ThreadID != 0)
            .OrderByDescending(e => e.Timestamp ?? DateTime.MinValue)
            .FirstOrDefault();
        if (existing != null)
        {
            ApplyTourSampleSelection(existing);
            return;
        }

        var (latest, thread) = MakeDummyThreadEmails();
        _tourDemoEmails.AddRange(thread);
        // The seeded thread is registered under the latest mail's ThreadID, which is the key
        // CleanupTourDemoEmails later removes.
        EmailThreads[latest.ThreadID] = thread;
        ApplyTourSampleSelection(latest);
    }

    /// <summary>액션 태그({H}/{D}) · 일정 단계 — 액션 데모 메일을 (없으면 만들어) 다시 선택.</summary>
    public void TourReselectSingleSampleForActionSteps()
    {
        // The action sample is created once and reused for both steps 7 and 8.
        if (_tourActionSampleEmail == null)
        {
            _tourActionSampleEmail = MakeDummyActionEmail();
            _tourDemoEmails.Add(_tourActionSampleEmail);
        }
        ApplyTourSampleSelection(_tourActionSampleEmail);
    }

    /// <summary>튜토리얼 종료 시 데모 메일과 데모 스레드를 정리.</summary>
    public void CleanupTourDemoEmails()
    {
        _tourSingleSampleEmail = null;
        _tourActionSampleEmail = null;
        if (_tourDemoEmails.Count > 0)
        {
            // Each distinct non-zero ThreadID among demo mails has its whole EmailThreads entry
            // removed.
            foreach (var threadId in _tourDemoEmails
                .Where(e => e.ThreadID != 0)
                .Select(e => e.ThreadID)
                .Distinct())
            {
                EmailThreads.Remove(threadId);
            }
            _tourDemoEmails.Clear();
        }
        // The selection is cleared only when it still points at a demo mail.
        if (IsTourDemoEmail(SelectedEmail))
            SelectedEmail = null;
    }

    /// <summary>튜토리얼 작업 영역이 펼쳐지도록 데모가 아닌 첫 메일(없으면 현재 선택 또는 첫 메일)을 선택한다.</summary>
    public void TourOpenWorkspaceContext()
    {
        // Preference order is the first non-demo mail, then the current selection, then any mail.
        // An empty list with no selection leaves things as they are.
        var target = Emails.FirstOrDefault(e => !IsTourDemoEmail(e))
            ?? SelectedEmail
            ?? Emails.FirstOrDefault();
        if (target == null) return;
        SelectedEmail = target;
    }

    /// <summary>
    /// Demo mails are recognized only by the TourDemoIdPrefix prefix on Id; a null mail or a null
    /// Id gives false.
    /// </summary>
    private static bool IsTourDemoEmail(EmailEntity? e) =>
        e?.Id?.StartsWith(TourDemoIdPrefix, StringComparison.Ordinal) == true;

    /// <summary>단일 요약 또는 데이터 배열에 요약이 있는 메일.</summary>
    private static bool HasAnySummary(EmailEntity e) =>
        !string.IsNullOrEmpty(e.AiSummary) || e.AiDataEntries?.Any(d => !string.IsNullOrEmpty(d.AiSummary)) == true;

    /// <summary>튜토리얼 단계의 샘플 메일을 선택한다.</summary>
    /// <param name="email">선택할 샘플 메일.</param>
    private void ApplyTourSampleSelection(EmailEntity email)
    {
        // Every tour step selects its sample through this method, setting SelectedEmail directly.
        SelectedEmail = email;
    }
}
