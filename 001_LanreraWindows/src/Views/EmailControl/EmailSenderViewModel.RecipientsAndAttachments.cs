using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using MimeKit;
using Lanrera.Windows.EmailLogic;
using Lanrera.Windows.EmailControl;
using Lanrera.Windows.Imap;
using Lanrera.Windows.Manager.Contacts;
using Lanrera.Windows.Manager.Auth;
using Lanrera.Windows.Models;
using Lanrera.Windows.Repositories;
using Lanrera.Windows.ViewModels;
using Serilog;
using AttachmentSizePolicy = Lanrera.Windows.EmailLogic.AttachmentSizePolicy;
using Lanrera.Windows.AppStatus.Sensors;

namespace Lanrera.Windows.Views.EmailControl;

public partial class EmailSenderViewModel : ObservableObject
{
    // 조각별 훅과 본체를 잇는 유일한 진입점 — 에러 처리·결과 메시지가 여기 하나다.
    private async Task<(bool Saved, string? SaveNotice)> SaveDraftBodyAsync()
    {
        // The account is read once, so every later step in this save uses the same address even if
        // AccountEmail changes while awaiting.
        string? account = AccountEmail;
        // 추측한 주소로 저장하지 않는다 — 초안이 엉뚱한 편지함에 쌓여 찾을 수 없게 된다
        if (string.IsNullOrEmpty(account))
        {
            Log.Information("[Sender/Draft] 저장 거절 reason=no_account mode={Mode}", Mode.ToString());
            ResultMessage = PersonaLoc.L("compose.noAccount");
            return (false, null);
        }

        var user = await _users.GetAsync(account).ConfigureAwait(true);
        if (user is null)
        {
            Log.Information("[Sender/Draft] 저장 거절 reason=account_not_found account={Account}", LogPrivacy.MaskEmails(account));
            ResultMessage = PersonaLoc.L("compose.accountNotFound");
            return (false, null);
        }

        // 저장 중임을 분명히 드러낸다
        ResultMessage = PersonaLoc.L("compose.savingDraft");

        try
        {
            // The editor body must be flushed before anything reads it, or the draft would hold
            // stale text.
            await FlushEditorBodyAsync().ConfigureAwait(true);

            // 답장/전달 출처에서 넘어온 첨부의 바이트가 비어 있으면 여기서 원본을 다시 받아 둔다.
            string imapHost = user.ImapHost ?? ImapHostFor(user.Provider);
            // A port of zero or below falls back to 993.
            int imapPort = user.ImapPort > 0 ? user.ImapPort : 993;
            // Carried attachments that still have no bytes after this are left out by
            // CollectOutgoingAttachments and show up in plan.Dropped below.
            await ResolveCarriedAttachmentBytesAsync(imapHost, imapPort).ConfigureAwait(true);

            var (body, inlineImage) = ComposeSendHtml();
            // 그림 파일 쓰기가 다 끝난 뒤에 메시지를 만든다 — 안 그러면 파일이 빠진 채로 초안이 저장된다
            await AwaitAttachmentSnapshotsAsync();
            // 이 저장에 딸려 가는 첨부 — 보낼 때와 같은 선별을 거친다
            var plan = CollectOutgoingAttachments();
            // 서버 초안의 사본이 빠지면 저장을 막는다 — 저장하면 서버의 사본이 지워진다.
            // 서버에 없던 작성 중 첨부가 빠진 경우는 잃을 것이 없어 막지 않고 알린다.
            string? omitted = null;
            if (plan.Dropped.Count > 0)
            {
                // Only a dropped attachment that the server draft still holds blocks the save,
                // because replacing that draft would delete its copy. Attachments dropped only
                // from the editor are let through.
                DroppedAttachment? lost = plan.Dropped.FirstOrDefault(d => IsHeldByServerDraft(d.Source));
                if (lost is not null)
                {
                    Log.Information(
                        "[Sender/Draft] 저장 거절 reason=attachment_missing n={N} file={File} carried={Carried} code={Code} account={Account} draft={Draft} — 저장하면 서버 초안의 사본이 지워진다",
                        plan.Dropped.Count, FileForLog(lost.Filename), lost.Carried, lost.Code,
                        LogPrivacy.MaskEmails(account), LogPrivacy.MailTag(OriginDraftID));
                    ResultMessage = RefusalMessageFor(lost, forDraft: true);
                    return (false, null);
                }
                // 첨부를 빼고 저장했음을 알리고 로그에 남긴다
                {
                    // 어떤 파일이 붙지 못했는지까지 남긴다
                    var first = plan.Dropped[0];
                    Log.Warning(
                        "[Sender/Draft] 첨부 일부 없이 저장 진행 n={N} file={File} carried={Carried} code={Code} account={Account} draft={Draft} — 서버 초안에 사본이 없어 잃을 것이 없다(칩은 그대로)",
                        plan.Dropped.Count, FileForLog(first.Filename), first.Carried, first.Code,
                        LogPrivacy.MaskEmails(account), LogPrivacy.MailTag(OriginDraftID));
                    omitted = DraftOmittedNotice(plan.Dropped);
                }
            }
            var msg = BuildMessageForSend(account!, (body, inlineImage), plan.Parts);
            Log.Information("[Sender/Draft] 초안 저장 요청 account={Account} provider={Provider} {Detail}",
                LogPrivacy.MaskEmails(account!), user.Provider, DescribeSendForLog());

            bool savedOffline = false;
            string newId;
            // 서버에 닿을 수 없으면 곧장 기기에 둔다
            if (!DraftServerReachable())
            {
                newId = await _drafts.SaveDraftOfflineAsync(
                        account, imapHost, imapPort, msg, replaceDraftId: OriginDraftID)
                    .ConfigureAwait(true);
                savedOffline = true;
            }
            else
            {
                try
                {
                    newId = await _drafts.SaveDraftAsync(
                        account, imapHost, imapPort, msg, replaceDraftId: OriginDraftID).ConfigureAwait(true);
                }
                catch (Exception ex) when (EmailLogic.DraftComposer.IsNetworkFailure(ex))
                {
                    // 도중에 끊김 — 기기에 둔다
                    Log.Information(
                        "[Sender/Draft] 네트워크 실패 → 기기에 저장 code={Code} account={Account}",
                        ex.GetType().Name, LogPrivacy.MaskEmails(account!));
                    // The offline path gets the same replaceDraftId as the server path. Only
                    // failures that IsNetworkFailure accepts fall back here; any other exception
                    // goes to the outer catch.
                    newId = await _drafts.SaveDraftOfflineAsync(
                            account, imapHost, imapPort, msg, replaceDraftId: OriginDraftID)
                        .ConfigureAwait(true);
                    savedOffline = true;
                }
            }
            Log.Information("[Sender/Draft] 초안 저장 완료 account={Account} draftId={New} (이전 {Old})",
                LogPrivacy.MaskEmails(account!), LogPrivacy.MailTag(newId), LogPrivacy.MailTag(OriginDraftID));
            // A review draft of a waiting approval keeps its hold: the hold follows the new id.
            if (!string.IsNullOrEmpty(OriginDraftID))
                AppServices.Get<WorkflowEngine.Core.WorkflowApprovalManager>()?.FollowReviewDraft(account, OriginDraftID, newId, _drafts.LocalRowIdFor(newId));
            // 이어서 저장(덮어씀)을 위해, 새 초안 ID를 기록한다 — 다음 저장이 이것을 교체한다.
            OriginDraftID = newId;
            _keptInDraftId = newId;

            // 이번 저장으로 서버 초안에 보관된 사본 목록을 기록한다
            _keptInServerDraft.Clear();
            // The kept set is replaced, not merged. It must list exactly what the newly saved
            // server draft holds, because the next save's blocking check asks IsHeldByServerDraft
            // against it.
            foreach (object source in plan.KeptSources)
                _keptInServerDraft.Add(source);

            // The baseline is taken only after a successful save, so later change detection
            // compares against what was just stored.
            SeedBaselineFingerprint();

            // 서버에 올라갔으면 저장됨, 기기에만 있으면 기기 저장 안내
            string notice = omitted ?? (savedOffline
                ? PersonaLoc.L("compose.savedOffline")
                : PersonaLoc.L("compose.draftSaved"));
            ResultMessage = notice;
            // A plain server save returns no notice, so the caller adds nothing. An offline save
            // or a save with dropped attachments passes its notice up so the caller can show it
            // again.
            return (true, omitted ?? (savedOffline ? notice : null));
        }
        catch (Exception ex)
        {
            // 두 저장 경로(서버·기기)가 모두 무너진 경우 — 저장되지 않았음을 바로 보인다
            Log.Warning(ex,
                "[Sender/Draft] 초안 저장 실패 account={Account} mode={Mode} draftId={Draft}",
                LogPrivacy.MaskEmails(account), Mode.ToString(), LogPrivacy.MailTag(OriginDraftID));
            // If the sensor throws, that must not replace the real save error shown below.
            try { DraftSensor.SaveFailed(nameof(DraftComposer), "save_draft_explicit", account); }
            catch { /* 표지판이 저장 실패의 원인이 되지는 않는다 */ }
            ResultMessage = PersonaLoc.L("compose.saveFailed", ex.Message);
            return (false, null);
        }
    }

    // 짧은 알림을 띄운다.
    // 연달아 들어오면 앞의 것을 밀어내고 마지막 알림만 유지한다(ResultMessage와 달리 자동으로 사라진다).
    private void ShowToast(string? message, double seconds = 3)
    {
        if (string.IsNullOrWhiteSpace(message))
            return;

        // The earlier timer is cancelled so it cannot clear a newer toast.
        _toastCts?.Cancel();
        var cts = new CancellationTokenSource();
        _toastCts = cts;
        ToastMessage = message;
        _ = HideToastLaterAsync(message, TimeSpan.FromSeconds(seconds), cts.Token);
    }

    // 몇 초 뒤 스스로 비운다 — 그 사이 더 새 알림이 들어왔거나 값이 이미 바뀌었으면 건드리지 않는다.
    private async Task HideToastLaterAsync(string message, TimeSpan after, CancellationToken ct)
    {
        // WhenAny keeps the delay's cancellation from throwing. The token is checked right after
        // to tell cancellation apart from timeout.
        await Task.WhenAny(Task.Delay(after, ct));
        if (ct.IsCancellationRequested)
            return;

        // The toast is cleared only if it still shows this message, so a value set some other way
        // survives.
        if (ToastMessage == message)
            ToastMessage = null;
    }

    // 첨부 경고를 사용자에게 알린다.
    private void PresentAttachmentWarning()
    {
        if (string.IsNullOrWhiteSpace(AttachmentWarning))
            return;

        Lanrera.Windows.ViewModels.UserPrompt.Notify(
            AttachmentWarning,
            message: null,
            okLabel: PersonaLoc.L("common.ok"));
    }

    /// <summary>이 창 바깥에서 첨부 거부를 알린다.
    /// 빈 목록은 아무 일도 하지 않는다.</summary>
    public void ReportAttachmentWarnings(IReadOnlyCollection<string> warnings)
    {
        if (warnings.Count == 0)
            return;

        AttachmentWarning = string.Join("\n", warnings);
        PresentAttachmentWarning();
    }

    /// <summary>본문에 넣은 그림이 25 MB 를 넘어 첨부 창에 넣지 않았을 때 — 말없이 포기하지 않는다.</summary>
    public void NotifyInlineImageTooLarge()
    {
        ShowToast(PersonaLoc.L("ec.attach.inlineTooLarge", "25MB"));
    }

    // ── 수신자 입력 (Enter → 확정) ──
    public void CommitRecipient(string field)
    {
        // 칸이 비어 있으면 경고만 띄우고 끝낸다
        var target0 = (field switch { "cc" => CcText, "bcc" => BccText, _ => RecipientText }) is { } _t0 ? _t0.Trim() : string.Empty;
        // An input of only spaces counts as empty.
        if (target0.Length == 0)
        {
            SetRecipientWarning(PersonaLoc.L("toast.recipientRequired"));
            return;
        }

        var list = field switch
        {
            "cc"  => CcRecipients,
            "bcc" => BccRecipients,
            _     => Recipients,
        };

        // 잘못된 주소는 경고하고, 이미 추가된 주소는 입력만 비운다
        if (!AddTo(list, target0))
        {
            // AddTo fails for an invalid address or one already present in any field. A duplicate
            // only clears the input, with no warning.
            if (!IsValidEmail(target0))
                SetRecipientWarning(PersonaLoc.L("compose.invalidEmail"));
            else
            {
                ClearRecipientBuffer(field);
                ShowEmailWarning = false;
            }
            return;
        }

        ShowEmailWarning = false;
        ClearRecipientBuffer(field);
    }

    private void ClearRecipientBuffer(string field)
    {
        switch (field)
        {
            case "cc":  CcText = string.Empty;  break;
            case "bcc": BccText = string.Empty;  break;
            default:    RecipientText = string.Empty; break;
        }
    }

    private void SetRecipientWarning(string message)
    {
        EmailWarningText = message;
        ShowEmailWarning = true;
    }

    // 이메일 검증·중복 검사를 하나의 경로로 묶는다 — 명시적 추가와 확정 모두 여기를 거친다.
    // 검증은 선행/후행 공백을 걷어 낸 값으로 한다.
    private bool AddTo(ObservableCollection<string> list, string raw)
    {
        var email = (raw ?? string.Empty).Trim();
        if (!IsValidEmail(email) || IsEmailUsedInAnyField(email))
        {
            ClearSuggestions();
            return false;
        }

        list.Add(email);
        ResolveRecipientDisplayName(email);
        ClearSuggestions();
        return true;
    }

    // ── 확정되지 않은 주소 정리 ──

    /// <summary>칸에 남은 입력을 수신자로 확정한다. 추천창이 열려 있으면
    /// (<paramref name="ignoreSuggestions"/> 가 아닌 한) 아무것도 넘기지 않는다.
    /// 확정하지 못하면 <c>false</c> 이고 입력은 그대로 남는다.</summary>
    public bool CommitRecipientIfNeeded(string field, bool ignoreSuggestions = false)
    {
        // While suggestions are open, the typed text might be a partial query, so it is not
        // committed.
        if (!ignoreSuggestions && Suggestions.Count > 0) return false;
        switch (field)
        {
            case "cc":  if (string.IsNullOrWhiteSpace(CcText))  return false; break;
            case "bcc": if (string.IsNullOrWhiteSpace(BccText)) return false; break;
            default:    if (string.IsNullOrWhiteSpace(RecipientText)) return false; break;
        }

        var list  = field switch { "cc" => CcRecipients, "bcc" => BccRecipients, _ => Recipients };
        var value = field switch { "cc" => CcText,       "bcc" => BccText,       _ => RecipientText };
        // When AddTo refuses, the text stays in the field so the user can correct it.
        if (!AddTo(list, value)) return false;

        switch (field)
        {
            case "cc":  CcText = string.Empty;  break;
            case "bcc": BccText = string.Empty;  break;
            default:    RecipientText = string.Empty; break;
        }
        return true;
    }

    public bool IsRecipientAlreadyAdded(string email) => IsEmailUsedInAnyField(email);

    // 지금 보고 있는 칸(받는사람/참조/숨은참조)에 추천창에서 고른 주소를 넣는다.
    public void AddSuggestionToActiveField(string email)
    {
        switch (ActiveSuggestionField)
        {
            case SuggestionField.Cc:
                AddTo(CcRecipients, email);
                CcText = string.Empty;
                break;
            case SuggestionField.Bcc:
                AddTo(BccRecipients, email);
                BccText = string.Empty;
                break;
            default:
                AddTo(Recipients, email);
                RecipientText = string.Empty;
                break;
        }
    }

    // ── 수신자 추천·검색 ──

    public void RecipientTextChanged(string value)
    {
        HandleSuggestionInput(value, SuggestionField.To, setWarning: true);
    }

    public void CcBccTextChanged(string value, SuggestionField field)
    {
        HandleSuggestionInput(value, field, setWarning: false);
    }

    private void HandleSuggestionInput(string value, SuggestionField field, bool setWarning)
    {
        ActiveSuggestionField = field;
        _suggestionCts?.Cancel();
        var query = (value ?? string.Empty).Trim();

        if (setWarning)
        {
            // The check uses the untrimmed input, so a trailing space can raise the warning even
            // though AddTo would accept the address after trimming.
            bool invalid = !string.IsNullOrEmpty(value) && !IsValidEmail(value);
            if (invalid)
                EmailWarningText = PersonaLoc.L("compose.invalidEmail");
            ShowEmailWarning = invalid;
        }
        else if (ShowEmailWarning)
        {
            // The Cc and Bcc fields never raise the warning; typing in them only hides a warning
            // that is already showing.
            ShowEmailWarning = false;
        }

        // An empty query clears suggestions here. The frequent-contacts list goes through
        // LoadFrequentContacts instead.
        if (query.Length == 0)
        {
            ClearSuggestions();
            return;
        }

        _suggestionCts = new CancellationTokenSource();
        var token = _suggestionCts.Token;
        _ = RunSuggestionSearchAsync(query, token);
    }

    // 칸이 비어 있고 추천이 없을 때 자주 쓰는 연락처를 띄운다.
    public void LoadFrequentContacts(SuggestionField field = SuggestionField.To)
    {
        var text = field switch
        {
            SuggestionField.Cc  => CcText,
            SuggestionField.Bcc => BccText,
            _                   => RecipientText,
        };
        if (Suggestions.Count > 0 || !string.IsNullOrEmpty(text))
            return;

        ActiveSuggestionField = field;
        _suggestionCts?.Cancel();
        _suggestionCts = new CancellationTokenSource();
        var token = _suggestionCts.Token;
        _ = RunSuggestionSearchAsync(string.Empty, token);
    }

    private async Task RunSuggestionSearchAsync(string query, CancellationToken ct)
    {
        try
        {
            // Only a typed query is debounced, so frequent contacts, which use an empty query,
            // appear at once.
            if (!string.IsNullOrEmpty(query))
                await Task.Delay(SuggestionDebounce, ct);
            // A cancelled delay normally throws, but the token is checked again in case
            // cancellation came as the delay ended.
            if (ct.IsCancellationRequested)
                return;

            // At most 8 suggestions are requested.
            var results = await SearchContactsAsync(query, 8, ct);
            // A search that finishes after newer input must not overwrite the newer results.
            if (ct.IsCancellationRequested)
                return;

            ReplaceSuggestions(results);
        }
        catch (OperationCanceledException)
        {
            // 새 입력이 앞의 검색을 밀어냈다
        }
        catch
        {
            // Any other failure empties the list rather than keeping results from an earlier
            // query.
            ReplaceSuggestions(Array.Empty<RecipientSuggestion>());
        }
    }

    private Task<IReadOnlyList<RecipientSuggestion>> SearchContactsAsync(string query, int limit, CancellationToken ct)
        => RecipientSuggestion.SearchAsync(AccountEmail, query, limit, _contactDirectory, _emails, ct);

    private void ReplaceSuggestions(IReadOnlyList<RecipientSuggestion> items)
    {
        // Replacing the items invalidates the old highlight position.
        _highlightIndex = -1;
        Suggestions.Clear();
        foreach (var item in items)
            Suggestions.Add(item with { IsAlreadyAdded = IsEmailUsedInAnyField(item.Email) });
    }

    private void ClearSuggestions()
    {
        _suggestionCts?.Cancel();
        _highlightIndex = -1;
        Suggestions.Clear();
    }

    public void DismissSuggestions()
    {
        if (Suggestions.Count == 0)
            return;

        ClearSuggestions();
    }

    /// <summary>지금 강조된 추천 항목의 위치 — 없으면 -1.</summary>
    public int HighlightedSuggestionIndex => _highlightIndex;

    public void MoveSuggestionHighlight(int delta)
    {
        var next = RecipientSuggestion.MoveHighlight(Suggestions, _highlightIndex, delta);
        if (next != _highlightIndex) SetSuggestionHighlight(next);
    }

    public bool CommitHighlightedSuggestion()
    {
        if (_highlightIndex < 0 || _highlightIndex >= Suggestions.Count) return false;
        var item = Suggestions[_highlightIndex];
        // 이미 추가된 후보는 고르지 않는다
        if (item.IsAlreadyAdded) return false;
        AddSuggestionToActiveField(item.Email);
        return true;
    }

    private void SetSuggestionHighlight(int next)
    {
        if (_highlightIndex >= 0 && _highlightIndex < Suggestions.Count)
            Suggestions[_highlightIndex] = Suggestions[_highlightIndex] with { IsHighlighted = false };
        // Any out-of-range target clears the highlight to -1 instead of throwing.
        _highlightIndex = next >= 0 && next < Suggestions.Count ? next : -1;
        if (_highlightIndex >= 0)
            Suggestions[_highlightIndex] = Suggestions[_highlightIndex] with { IsHighlighted = true };
        OnPropertyChanged(nameof(HighlightedSuggestionIndex));
    }

    // 받는사람/참조/숨은참조 어디에 있든 주소를 빼고 표시 이름도 지운다.
    private void RemoveRecipient(string email)
    {
        if (email == null) return;
        Recipients.Remove(email);
        CcRecipients.Remove(email);
        BccRecipients.Remove(email);
        // Display names are keyed in lower case, so removal must use the same case.
        _recipientDisplayNames.Remove(email.ToLowerInvariant());
    }

    // ── 첨부파일 ──
    public void AddAttachmentFromPath(string path)
    {
        // 명시 단건 추가 — 경고도 그대로 노출
        AddAttachmentsFromPaths([path], presentWarnings: true);
    }

    // 게이트를 다시 받는다 — 낡은 값으로 새 첨부를 막거나 허용하지 않는다.
    private async Task RefreshAttachmentGateAsync(string account)
    {
        var gate = await _attachmentGate.ResolveAsync(account).ConfigureAwait(true);
        // 답을 받는 사이 계정이 바뀌었으면 이 응답은 옛 계정의 것이다
        if (string.Equals(account, AccountEmail, StringComparison.OrdinalIgnoreCase))
            _gate = gate;
    }

    // 지금 바구니의 전송량 — 보낼 파일과 딸려 가는 첨부의 크기를 합친다.
    private long CurrentAttachmentWire() => AttachmentSizePolicy.RunningWire(
        _gate,
        Attachments.Select(PathSize).Concat(CarriedAttachments.Select(c => c.Size)));

    /// <summary>파일이 없거나 읽을 수 없으면 0.</summary>
    private static long PathSize(string path)
    {
        try
        {
            var info = new FileInfo(path);
            // A missing file counts as 0 bytes in the running total.
            return info.Exists ? info.Length : 0;
        }
        catch (Exception ex)
        {
            Log.Debug("[Sender] 첨부 크기를 못 읽음(합에서 0) error={Error}", ex.GetType().Name);
            return 0;
        }
    }

    public void AddAttachmentsFromPaths(IEnumerable<string> paths, bool presentWarnings = true)
    {
        var accepted = new List<string>();
        var messages = new List<string>();
        List<ComposeAttachmentValidator.OffloadCandidate>? offloadCandidates = null;
        foreach (var p in paths)
        {
            if (string.IsNullOrWhiteSpace(p)) continue;

            // 중복은 첫 파일만 들인다 — 크기 검증보다 앞에 놓는다
            if (ComposeAttachmentValidator.FindDuplicateAttachment(p, Attachments.Concat(accepted)) is not null)
            {
                messages.Add(PersonaLoc.L("ec.attach.duplicate", Path.GetFileName(p)));
                continue;
            }

            accepted.Add(p);
        }

        if (accepted.Count > 0)
        {
            // Validation gets the current count and transfer size, so limits apply to the whole
            // basket, not only this batch.
            var result = ComposeAttachmentValidator.Validate(
                accepted,
                _gate,
                TotalAttachmentCount,
                CurrentAttachmentWire());
            foreach (var a in result.Accepted)
                if (!Attachments.Contains(a)) Attachments.Add(a);
            // Without a gate service nothing is offloaded, and every warning is shown directly.
            offloadCandidates = _attachmentGate is null
                ? []
                : result.OffloadCandidates
                    .Where(c => _attachmentGate.ShouldAskFilesPermission(AccountEmail, _gate, c.RawSize))
                    .ToList();
            // Warnings for files that will trigger a permission request are held back; they appear
            // only if the user declines.
            messages.AddRange(result.Warnings.Except(offloadCandidates.Select(c => c.Warning)));
        }

        AttachmentWarning = messages.Count > 0 ? string.Join("\n", messages) : string.Empty;

        // 경고는 건별이 아니라 끝에 한 번에 보고한다
        if (presentWarnings)
            PresentAttachmentWarning();

        if (offloadCandidates is { Count: > 0 } && _attachmentGate is not null)
            _ = AskFilesPermissionAsync(offloadCandidates, presentWarnings);
    }

    private async Task AskFilesPermissionAsync(
        IReadOnlyList<ComposeAttachmentValidator.OffloadCandidate> askable,
        bool presentWarnings)
    {
        var account = AccountEmail;
        var paths = askable.Select(c => c.Path).ToList();
        var declined = string.Join("\n", askable.Select(c => c.Warning));
        // The gate is captured before the refresh, to see whether the refresh changed it.
        var gateBefore = _gate;

        await RefreshAttachmentGateAsync(account!).ConfigureAwait(true);
        if (_gate != gateBefore)
        {
            // 게이트가 달라졌으면 묻지 않고 새 게이트로 다시 넣어 본다
            Log.Debug("[Sender] 첨부 게이트가 달라졌다 — 묻지 않고 다시 넣는다 files={Count}", paths.Count);
            // The paths go through full validation again, so duplicates and limits are rechecked
            // under the new gate.
            AddAttachmentsFromPaths(paths, presentWarnings);
            return;
        }

        // 파일 기능 권한을 요청한다
        await FeaturePermissionGate.Shared.RequestAsync(
            account!,
            AccountFeature.Files,
            "reply_attachment",
            retry: async () =>
            {
                // The gate is refreshed after approval so the re-add sees the newly granted
                // limits.
                await RefreshAttachmentGateAsync(account!).ConfigureAwait(true);
                AddAttachmentsFromPaths(paths, presentWarnings);
            },
            // 거절되면 걸러 둔 경고를 보여 준다
            onDeclined: () =>
            {
                AttachmentWarning = declined;
                PresentAttachmentWarning();
            });
    }

    private void RemoveAttachment(string path)
    {
        if (path == null) return;
        Attachments.Remove(path);

        // 이 파일을 대체본으로 쓰던 본문 그림도 함께 걷어 낸다
        foreach (var cid in _inlineFallbackByCID
                     .Where(kv => string.Equals(kv.Value, path, StringComparison.OrdinalIgnoreCase))
                     .Select(kv => kv.Key)
                     .ToList())
        {
            _inlineFallbackByCID.Remove(cid);
            // An inline image whose fallback was this file would point at nothing, so it is
            // removed from the list and from the editor too.
            InlineAttachments.RemoveAll(a => CanonicalCID(a.ContentID) == cid);
            _inlineImageRemover?.Invoke(cid);
        }
    }

    private void RemoveCarriedAttachment(CarriedAttachment? item)
    {
        if (item is null) return;
        CarriedAttachments.Remove(item);
    }

    // 답장/전달 출처에서 들어온 첨부(CarriedAttachments)의 바이트가 비어 있으면, 지금 여기서
    // 로컬 사본이나 IMAP 원본을 다시 받는다.
    private async Task ResolveCarriedAttachmentBytesAsync(string? imapHost, int imapPort, CancellationToken ct = default)
    {
        if (!CarriesAttachments || CarriedAttachments.Count == 0)
            return;

        foreach (var c in CarriedAttachments.ToList())
        {
            if (c.HasBytes)
                continue;

            // 디스크에 남겨 둔 사본이 가장 가볍다 — 네트워크가 필요 없다
            if (!string.IsNullOrEmpty(c.LocalPath) && File.Exists(c.LocalPath))
            {
                try
                {
                    c.Data = await File.ReadAllBytesAsync(c.LocalPath, ct).ConfigureAwait(true);
                }
                catch (Exception ex)
                {
                    Log.Warning("[Sender/Carry:{Mode}] 로컬 캐시 읽기 실패 — IMAP 으로 진행 {File} code={Code}",
                        Mode, FileForLog(c.Filename), ex.GetType().Name);
                    c.Data = null;
                }
                if (c.HasBytes)
                    continue;
            }

            // Without a fetcher or an account, the item keeps no bytes and the next attachment is
            // tried.
            if (_attachmentFetcher is null || string.IsNullOrEmpty(c.AccountEmail))
            {
                Log.Warning("[Sender/Carry:{Mode}] 첨부 바이트 미확보(fetcher/계정 없음): {File}",
                    Mode, FileForLog(c.Filename));
                continue;
            }

            try
            {
                var bytes = await _attachmentFetcher.GetAttachmentAsync(
                    c.SourceId, c.AccountEmail, imapHost, imapPort, c.FolderRole, c.Uid, c.PartID ?? string.Empty, ct).ConfigureAwait(true);
                // An empty result counts as a failure, the same as null.
                if (bytes is { Length: > 0 })
                {
                    c.Data = bytes;
                    continue;
                }
                Log.Warning("[Sender/Carry:{Mode}] 첨부 지연 fetch 실패: {File} (part={Part})",
                    Mode, FileForLog(c.Filename), string.IsNullOrEmpty(c.PartID) ? "(없음 — 지연 복구)" : c.PartID);
            }
            catch (Exception ex)
            {
                Log.Warning("[Sender/Carry:{Mode}] 첨부 지연 fetch 예외: {File} — {Err}",
                    Mode, FileForLog(c.Filename), ex.Message);
            }
        }
    }

    public void AddInlineImage(byte[] data, string filename, string contentID, string? fallbackPath = null)
    {
        // 같은 그림이 다른 모양의 CID 로 와도 두 번 넣지 않는다
        if (InlineAttachments.Any(a => CanonicalCID(a.ContentID) == CanonicalCID(contentID)))
            return;

        InlineAttachments.Add(new InlineAttachment(data, filename, contentID));
        if (!string.IsNullOrEmpty(fallbackPath))
            _inlineFallbackByCID[CanonicalCID(contentID)] = fallbackPath;
    }

    public void RemoveInlineAttachment(string contentID)
    {
        var cid = CanonicalCID(contentID);
        InlineAttachments.RemoveAll(a => CanonicalCID(a.ContentID) == cid);
        if (_inlineFallbackByCID.TryGetValue(cid, out string? path))
        {
            _inlineFallbackByCID.Remove(cid);
            // The fallback file leaves the regular attachments along with its inline image.
            Attachments.Remove(path);
        }
    }

    /// <summary>에디터에서 지워진 그림을 전송 준비에 반영한다.
    /// 지금 본문이 여전히 참조하는 그림은 남겨 두고, 본문에서 사라진 그림만 걷어 낸다.
    /// 걷어 낸 개수를 돌려준다.</summary>
    public int RemoveInlineAttachmentsAbsentFrom(
        IReadOnlyCollection<string> contentIDs, string? currentHtml)
    {
        if (contentIDs.Count == 0) return 0;

        // 본문을 읽지 못했을 때는 다 지우지 않는다 — 발송 경로가 다시 읽어 판단한다
        if (string.IsNullOrWhiteSpace(currentHtml))
        {
            Log.Warning("[Sender/Inline] 본문에서 지운 그림 알림 — 지금 본문을 읽지 못해 그대로 둔다(발송 직전 정리가 맡는다) cids={Count}",
                contentIDs.Count);
            return 0;
        }

        var referenced = ExtractReferencedCIDs(currentHtml);
        var removed = 0;
        var stillInBody = 0;
        var unknown = 0;

        foreach (var raw in contentIDs)
        {
            var cid = CanonicalCID(raw);
            // IDs that are empty after canonicalising are ignored.
            if (cid.Length == 0) continue;

            // 지금 본문이 이 주소를 여전히 쓰고 있으면 알림은 낡은 것이다
            if (referenced.Contains(cid)) { stillInBody++; continue; }

            // 인라인 목록에 없는 주소는 건드리지 않는다
            if (!InlineAttachments.Any(a => CanonicalCID(a.ContentID) == cid))
            {
                unknown++;
                continue;
            }

            RemoveInlineAttachment(cid);
            removed++;
        }

        Log.Information(
            "[Sender/Inline] 본문에서 지운 그림 반영 removed={Removed} stillInBody={Still} unknown={Unknown} inline={Inline} reason=editor_deleted",
            removed, stillInBody, unknown, InlineAttachments.Count);
        return removed;
    }

    private void PruneInlineAttachmentsAgainstHtml(string? html)
    {
        if (InlineAttachments.Count == 0)
            return;

        var referenced = ExtractReferencedCIDs(html);
        // If no references are found, nothing is pruned. This stops an unreadable or image-free
        // body from wiping every inline image.
        if (referenced.Count == 0)
            return;

        var removedCids = new List<string>();
        // Removed CIDs are collected inside the predicate so their fallback files can be dropped
        // afterwards.
        InlineAttachments.RemoveAll(item =>
        {
            var cid = CanonicalCID(item.ContentID);
            var keep = referenced.Contains(cid);
            if (!keep)
                removedCids.Add(cid);
            return !keep;
        });

        foreach (var cid in removedCids)
        {
            if (_inlineFallbackByCID.TryGetValue(cid, out string? path))
            {
                _inlineFallbackByCID.Remove(cid);
                Attachments.Remove(path);
            }
        }
    }
}
