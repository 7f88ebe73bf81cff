/*
 * Handles several steps of composing an email: rebuilding a draft's saved attachments, injecting a
 * template body once, switching and resetting the compose mode, negotiating exit, tracking unsaved
 * edits, shaping values for logs, and sending. SwitchModeAsync dispatches to the Enter* methods
 * using the `_sourceEmailForThread` snapshot, and the user and reset paths wrap it with logging.
 * Exit works through `_exitTcs`: RequestExitAsync either returns at once or shows a prompt, and
 * ConfirmExitSave, ConfirmExitDiscard or CancelExitPromptIfNeeded complete it. Unsaved edits are
 * detected by comparing Fingerprint() with `_baselineFingerprint`, which SeedBaselineFingerprint
 * sets and ResetForNewContext clears. SendAsync runs a fixed chain of checks and hands the built
 * request to `_outbox`, guarded by IsSending and JustSent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Mail;
using System.Threading.Tasks;

using CommunityToolkit.Mvvm.ComponentModel;
using System.Text.RegularExpressions;
using System.Linq;
using System.Globalization;

using Serilog;

using Lanrera.Windows.EmailLogic;
using Lanrera.Windows.EmailControl;
using Lanrera.Windows.Manager;
using Lanrera.Windows.Manager.Auth;
using Lanrera.Windows.Models;
using Lanrera.Windows.Repositories;
using Lanrera.Windows.ViewModels;

namespace Lanrera.Windows.Views.EmailControl;

public partial class EmailSenderViewModel : ObservableObject
{
    /// <summary>
    /// Rebuilds CarriedAttachments and the inline list from a draft's stored attachment rows,
    /// visiting them ordered by filename ignoring case, with a null name sorting as empty. A row
    /// can become an inline image, a carried attachment, or a skipped name that is reported in
    /// AttachmentWarning.
    /// </summary>
    private void LoadAttachmentsForDraft(EmailEntity mail)
    {
        // The list is cleared before the mode check, so non-draft modes end with no carried
        // attachments from an earlier context.
        CarriedAttachments.Clear();

        if (Mode != SenderMode.Draft)
        {
            return;
        }

        // Uses whatever LoadAttachmentBearingOriginal returns, and falls back to the given mail
        // when that is null.
        EmailEntity attach = LoadAttachmentBearingOriginal(mail) ?? mail;

        ICollection<EmailAttachmentEntity>? saved = attach.Body?.Attachments;

        if (saved == null || saved.Count == 0)
        {
            return;
        }

        // Account, folder role and Uid are recorded on every carried attachment. A blank account
        // on the row falls back to the view model's AccountEmail.
        String originAccount = !String.IsNullOrWhiteSpace(attach.AccountEmail)
            ? attach.AccountEmail
            : AccountEmail;

        String originRole = String.IsNullOrWhiteSpace(attach.FolderRole)
            ? "draft"
            : attach.FolderRole;

        List<InlineAttachment> inline = new();
        List<CarriedAttachment> carried = new();
        List<String> skipped = new();

        foreach (EmailAttachmentEntity part in saved.OrderBy(
                     a => a.Filename ?? String.Empty,
                     StringComparer.OrdinalIgnoreCase))
        {
            // A row with a blank filename is shown by its Id instead.
            String name = String.IsNullOrWhiteSpace(part.Filename)
                ? part.Id.ToString()
                : part.Filename!;

            String cid = (part.ContentID ?? String.Empty).Trim();

            // Only a part flagged inline whose ContentID is non-empty after trimming goes down
            // this path. For example, IsInline with ContentID "  " trims to empty and is treated
            // as a regular attachment. Inline parts need in-memory bytes; a LocalPath or PartID
            // does not save them.
            if (part.IsInline && cid.Length > 0)
            {
                if (part.Data is { Length: > 0 })
                {
                    inline.Add(new InlineAttachment(part.Data, name, cid));
                }
                else
                {
                    skipped.Add(name);
                }
                continue;
            }

            // A regular part is carried when it has in-memory bytes or an existing local file. A
            // non-empty PartID alone is also enough; only parts with none of the three are
            // skipped.
            Boolean hasBytes = part.Data is { Length: > 0 }
                || (!String.IsNullOrEmpty(part.LocalPath) && File.Exists(part.LocalPath));

            if (!hasBytes && String.IsNullOrEmpty(part.PartID))
            {
                skipped.Add(name);
                continue;
            }

            // FromDraft is always true here. Data is stored only when it is non-empty, so an empty
            // array becomes null.
            carried.Add(new CarriedAttachment
            {
                SourceId = part.Id,
                Filename = name,
                MimeType = part.MimeType,
                Size = part.Size,
                PartID = part.PartID,
                LocalPath = part.LocalPath,
                Data = part.Data is { Length: > 0 } ? part.Data : null,
                AccountEmail = originAccount,
                FolderRole = originRole,
                Uid = attach.Uid,
                FromDraft = true
            });
        }

        // Inline state is replaced only when the draft has attachment rows; the earlier returns
        // leave InlineAttachments and the CID fallback map as they were.
        InlineAttachments.Clear();
        _inlineFallbackByCID.Clear();

        foreach (InlineAttachment mark in inline)
        {
            InlineAttachments.Add(mark);
        }

        List<String> lines = new();

        // All skipped names are joined into one localized line, which goes ahead of any validator
        // warnings.
        if (skipped.Count > 0)
        {
            lines.Add(PersonaLoc.L("ec.attach.carryUnavailable",
                          String.Join(", ", skipped)));
        }

        // With nothing to carry, the validator is not called and the warning shows only the
        // skipped line, or nothing.
        if (carried.Count == 0)
        {
            AttachmentWarning = lines.Count > 0
                ? String.Join("\n", lines)
                : String.Empty;
            PresentAttachmentWarning();
            return;
        }

        (IReadOnlyList<CarriedAttachment> kept, IReadOnlyList<String> warnings) =
            ComposeAttachmentValidator.ValidateMetadata(
                carried,
                c => c.Filename,
                c => c.Size,
                _gate!,
                TotalAttachmentCount,
                CurrentAttachmentWire());

        // Only the entries ValidateMetadata returns as kept are added. It receives the current
        // attachment count and wire size, so limits apply to the combined set.
        foreach (CarriedAttachment mark in kept)
        {
            CarriedAttachments.Add(mark);
        }

        lines.AddRange(warnings);

        // Each warning takes its own line, and an empty list clears the warning before it is
        // presented.
        AttachmentWarning = lines.Count > 0
            ? String.Join("\n", lines)
            : String.Empty;
        PresentAttachmentWarning();
    }

    #region 본문 주입 단일화

    /// <summary>
    /// Sets Body and pushes it to the editor only on the first call after construction,
    /// ResetInjection or ResetForNewContext; later calls do nothing. The flag is set before Body is
    /// written.
    /// </summary>
    public void InjectTemplateOnce(String htmlOrText)
    {
        if (_didInjectTemplate)
        {
            return;
        }

        _didInjectTemplate = true;

        Body = htmlOrText;
        ApplyHtmlToEditor(Body);
    }

    /// <summary>
    /// Re-arms InjectTemplateOnce so the next template is applied.
    /// </summary>
    public void ResetInjection()
    {
        _didInjectTemplate = false;
    }

    #endregion

    #region 모드 전환·초기화·종료

    /// <summary>
    /// Every mode other than Compose needs a thread source, and without one the call returns
    /// silently. Draft has no case, so asking for Draft changes nothing. The source is read once,
    /// so each Enter* method gets the same snapshot.
    /// </summary>
    public async Task SwitchModeAsync(SenderMode mode)
    {
        Lanrera.Windows.Models.EmailEntity? source = _sourceEmailForThread;

        if (mode != SenderMode.Compose && source == null)
        {
            return;
        }

        switch (mode)
        {
            case SenderMode.Reply:
                await EnterReplyModeAsync(source);
                break;

            case SenderMode.ReplyAll:
                await EnterReplyAllModeAsync(source);
                break;

            case SenderMode.Forward:
                await EnterForwardModeAsync(source);
                break;

            case SenderMode.Sender:
                await EnterSenderModeAsync(source);
                break;

            case SenderMode.Compose:
                EnterCompose();
                break;
        }
    }

    /// <summary>
    /// Wraps SwitchModeAsync with an outcome log and a toast. The outcome is worked out before
    /// switching, and the missing-source test comes first. So Draft without a source counts as
    /// refused(no_source), and Draft with a source as noop(draft_mode).
    /// </summary>
    private async Task SwitchModeByUserAsync(SenderMode mode)
    {
        String from = Mode.ToString();
        Lanrera.Windows.Models.EmailEntity? source = _sourceEmailForThread;
        String mail = LogPrivacy.MailTag(source?.Id);
        String outcome =
            (mode != SenderMode.Compose && source == null) ? "refused(no_source)"
            : (mode == SenderMode.Draft) ? "noop(draft_mode)"
            : "ok";

        // Started before the switch so it measures the body about to be thrown away, and awaited
        // afterwards. Non-ok outcomes log 0 without reading the editor.
        Task<Int32> peek = outcome == "ok" ? PeekBodyLengthForLogAsync() : Task.FromResult(0);

        try
        {
            await SwitchModeAsync(mode);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[Sender/Mode] {From}→{To} mail={Mail} → failed code={Code}",
                from, mode.ToString(), mail, ex.GetType().Name);
            // The failure is logged and rethrown. The started peek task is then never awaited.
            throw;
        }

        Int32 dropped = await peek;

        if (outcome == "ok")
        {
            Log.Information("[Sender/Mode] {From}→{To} mail={Mail} 버린본문 {Len}자 → ok", from, mode.ToString(), mail, dropped);
        }
        else
        {
            Log.Warning("[Sender/Mode] {From}→{To} mail={Mail} 버린본문 {Len}자 → {Outcome}", from, mode.ToString(), mail, dropped, outcome);
        }

        // The toast appears only when the switch was refused and the target differs from the
        // current mode. For example, picking Draft from Reply with no source shows
        // toast.modeRequiresDraft.
        if (outcome == "refused(no_source)" && from != mode.ToString())
        {
            ShowToast(PersonaLoc.L(mode == SenderMode.Draft
                               ? "toast.modeRequiresDraft"
                               : "toast.modeRequiresSource"), 3);
        }
    }

    private async Task ResetCurrentAsync()
    {
        // OK is choice 0 and marked destructive; Cancel is the default at index 1. Any answer
        // other than 0, including -1 for no choice, keeps the content.
        Int32 ok = UserPrompt.Ask(
            PersonaLoc.L("compose.resetConfirm"),
            message: null,
            choices: new[]
            {
                new PromptChoice(PersonaLoc.L("common.ok"), PromptRole.Destructive),
                new PromptChoice(PersonaLoc.L("common.cancel"), PromptRole.Cancel)
            },
            defaultIndex: 1
        );

        if (ok != 0)
        {
            Log.Information("[Sender/Reset] mode={Mode} draft={Draft} → kept({Why}) — 확인에서 비우지 않음",
                Mode.ToString(), LogPrivacy.MailTag(OriginDraftID), ok == -1 ? "no_choice" : "cancel");
            return;
        }

        SenderMode mode = Mode;
        String draft = LogPrivacy.MailTag(OriginDraftID);
        // Classified before the switch. In Draft mode SwitchModeAsync has no case, so a reset
        // there changes nothing.
        String outcome =
            (mode == SenderMode.Draft) ? "noop(draft_mode)"
            : (mode != SenderMode.Compose && _sourceEmailForThread == null) ? "noop(no_source)"
            : "reseeded";
        Task<Int32> peek = PeekBodyLengthForLogAsync();

        // The seeded flag is cleared and then the current mode is entered again through
        // SwitchModeAsync. The peek above was started first, so it still reads the old body.
        HasSeededOnceThisSession = false;
        await SwitchModeAsync(Mode);

        Int32 dropped = await peek;

        if (outcome == "reseeded")
        {
            Log.Information("[Sender/Reset] mode={Mode} draft={Draft} 본문 {Len}자 → reseeded", mode.ToString(), draft, dropped);
        }
        else
        {
            Log.Warning("[Sender/Reset] mode={Mode} draft={Draft} 본문 {Len}자 → {Outcome}", mode.ToString(), draft, dropped, outcome);
        }
    }

    /// <summary>
    /// Clears every compose field, flag and attachment list. While IsSending it refuses unless
    /// force is set, and SendAsync passes force after the handoff. With preserveReference false it
    /// also drops the thread source and RFC message ID. HasSourceEmail is then raised explicitly.
    /// </summary>
    private void ResetForNewContext(Boolean preserveReference = true, Boolean force = false)
    {
        if (IsSending && !force)
        {
            return;
        }

        JustSent = false;
        _savePendingAfterInFlight = false;
        _awaitingSeedRebaseline = false;
        OriginDraftID = null;
        // With no baseline, ShouldPromptOnExit stays false until SeedBaselineFingerprint runs
        // again.
        _baselineFingerprint = null;

        _didInjectTemplate = false;
        HasSeededOnceThisSession = false;

        Recipients.Clear();
        RecipientText = String.Empty;

        CcRecipients.Clear();
        CcText = String.Empty;

        BccRecipients.Clear();
        BccText = String.Empty;

        ReplyToEmail = String.Empty;

        Subject = String.Empty;
        Body = String.Empty;
        IsMarkdown = false;
        ShowEmailWarning = false;

        Attachments.Clear();
        CarriedAttachments.Clear();
        AttachmentWarning = String.Empty;

        InlineAttachments.Clear();
        _inlineFallbackByCID.Clear();

        InsertedBusinessCard = BusinessCardStore.Shared.DefaultCard;
        ResultMessage = String.Empty;
        ShouldDismissAfterSend = false;
        // The forced call from SendAsync clears IsSending here, and its finally block clears it
        // again.
        IsSending = false;

        if (!preserveReference)
        {
            _sourceRfcMessageID = null;
            _sourceEmailForThread = null;
            OnPropertyChanged(nameof(HasSourceEmail));
        }
    }

    /// <summary>
    /// Prompts only when not sending, an account is set, a baseline exists, and the current
    /// fingerprint differs from it.
    /// </summary>
    public bool ShouldPromptOnExit
    {
        get
        {
            if (IsSending) { return false; }
            if (String.IsNullOrEmpty(AccountEmail)) { return false; }


            return _baselineFingerprint is { } baseline && Fingerprint() != baseline;
        }
    }

    /// <summary>
    /// Clears the discard and save flags, then waits at most ExitWaitBudget for an in-flight save.
    /// It returns Discarded without asking only when the editor flush finished in time and nothing
    /// changed; a flush that times out always leads to the prompt. Any older prompt is canceled
    /// before a new completion source is stored.
    /// </summary>
    public async Task<EmailSenderExitDecision> RequestExitAsync()
    {
        _exitDiscardRequested = false;
        _savingForExit = false;

        Task? save = _saveInFlight;
        if (save is { IsCompleted: false })
        {
            try { await Task.WhenAny(save, Task.Delay(ExitWaitBudget)); } catch { /* 실패 경로는 아래가 처리 */ }
        }

        if (await TryFlushEditorBodyForExitAsync() && !ShouldPromptOnExit)
        {
            // `_exitDiscardRequested` stays false on this path, so a later RevertToSavedDraftAsync
            // call does nothing.
            return EmailSenderExitDecision.Discarded; 
        }

        CancelExitPromptIfNeeded();

        TaskCompletionSource<EmailSenderExitDecision> tcs = new();
        _exitTcs = tcs;
        IsExitPromptPresented = true;

        Int32 picked = UserPrompt.Ask(
            PersonaLoc.L("exitAlert.title"),
            ExitPromptMessage,
            ExitPromptChoices,
            0
        );

        // UserPrompt.Ask blocks until answered. If `_exitTcs` no longer refers to this call's
        // source by then, the pick is dropped and the result is whatever completed that source.
        if (_exitTcs == tcs)
        {
            ApplyExitPromptChoice(picked);
        }
        else
        {
            Log.Information("[Sender/Exit] 나가기 확인 → superseded picked={Picked} mode={Mode} — 묻는 동안 새 협상이 시작됐다(이 선택은 버린다)", picked, Mode.ToString());
        }

        return await tcs.Task;
    }

    /// <summary>
    /// Maps 0 to save and 1 to discard. Every other value, including -1, cancels.
    /// </summary>
    private void ApplyExitPromptChoice(Int32 picked)
    {
        String choice = picked switch
        {
            0 => "save",
            1 => "discard",
            -1 => "no_choice",
            _ => "cancel"
        };
        Log.Information("[Sender/Exit] 나가기 확인 → {Choice} mode={Mode} draft={Draft}", choice, Mode.ToString(), LogPrivacy.MailTag(OriginDraftID));

        switch (picked)
        {
            case 0: 
                ConfirmExitSave(); break;

            case 1: 
                ConfirmExitDiscard(); break;

            default:
                CancelExitPromptIfNeeded(); 
                break;
        }
    }

    /// <summary>
    /// Acts only in Draft mode and only after ConfirmExitDiscard set the flag, which is cleared so
    /// each discard reverts once. Without an ID or account, on a failed read, or when the row is
    /// gone, it resets everything. Otherwise it reloads the saved row through EnterDraftModeAsync.
    /// </summary>
    public async Task RevertToSavedDraftAsync()
    {
        if (Mode != SenderMode.Draft)
        {
            return;
        }


        if (!_exitDiscardRequested)
        {
            return;
        }
        _exitDiscardRequested = false;

        String? id = OriginDraftID;
        String? account = AccountEmail;
        String draftTag = LogPrivacy.MailTag(id);

        // 원본을 못 짚음 — 돌아갈 '저장본'이 없다(저장된 적 없는 초안). 폐기 = 편집분 전부 버림.
        if (String.IsNullOrEmpty(id) || String.IsNullOrEmpty(account))
        {
            ResetForNewContext(preserveReference: false);
            Log.Information("[Sender/Exit] 폐기 mode={Mode} draft={Draft} → reset(never_saved)", SenderMode.Draft.ToString(), draftTag);
            return;
        }

        EmailEntity? saved = null;
        try
        {
            saved = await _emails.GetByIdAsync(account, id);
        }
        catch (Exception ex)
        {
            // 재조회 실패 — 저장본을 못 받아도 '폐기' 결정은 살아 있다. 편집분을 지운다.
            ResetForNewContext(preserveReference: false);
            Log.Warning(ex, "[Sender/Exit] 폐기 mode={Mode} draft={Draft} → reset(reread_failed) code={Code} — 저장본 재조회 실패, 폐기 결정대로 편집분을 버린다", SenderMode.Draft.ToString(), draftTag, ex.GetType().Name);
            return;
        }

        if (saved == null)
        {
            // 행이 사라짐 — 돌아갈 저장본이 없다.
            ResetForNewContext(preserveReference: false);
            Log.Warning("[Sender/Exit] 폐기 mode={Mode} draft={Draft} → reset(row_gone) — 저장본 행이 없다", SenderMode.Draft.ToString(), draftTag);
            return;
        }

        await EnterDraftModeAsync(saved);
        Log.Information("[Sender/Exit] 폐기 mode={Mode} draft={Draft} → reverted", SenderMode.Draft.ToString(), draftTag);
    }

    /// <summary>
    /// `_savingForExit` is set before SaveNowExplicitly. The exit task resolves as Saved as soon as
    /// that call returns.
    /// </summary>
    public void ConfirmExitSave()
    {
        _savingForExit = true;
        SaveNowExplicitly();
        FinalizeExitPrompt(EmailSenderExitDecision.Saved);
    }

    /// <summary>
    /// The flag is set even outside Draft mode, where RevertToSavedDraftAsync ignores it. The
    /// decision is still Discarded.
    /// </summary>
    public void ConfirmExitDiscard()
    {
        _exitDiscardRequested = true;

        if (Mode != SenderMode.Draft)
        {
            Log.Information("[Sender/Exit] 폐기 mode={Mode} draft=- → kept(not_draft)", Mode.ToString());
        }

        FinalizeExitPrompt(EmailSenderExitDecision.Discarded);
    }

    /// <summary>
    /// The field is cleared before TrySetResult, so code run by the completion sees no active
    /// prompt. A source that is already complete is left as it was.
    /// </summary>
    public void CancelExitPromptIfNeeded()
    {
        if (_exitTcs == null)
        {
            return;
        }

        TaskCompletionSource<EmailSenderExitDecision> tcs = _exitTcs;

        _exitTcs = null;
        IsExitPromptPresented = false;

        tcs.TrySetResult(EmailSenderExitDecision.Canceled);
    }

    /// <summary>
    /// Hides the prompt flag even when there is no pending source to complete.
    /// </summary>
    private void FinalizeExitPrompt(EmailSenderExitDecision decision)
    {
        IsExitPromptPresented = false;

        TaskCompletionSource<EmailSenderExitDecision>? tcs = _exitTcs;

        if (tcs != null)
        {
            _exitTcs = null;
            tcs.TrySetResult(decision);
        }
    }

    /// <summary>
    /// Runs once per pending rebaseline. The flag is cleared before awaiting, so a second call
    /// during the flush returns at once. The baseline then reflects the flushed editor body.
    /// </summary>
    public async Task RebaselineFromEditorAsync()
    {
        if (!_awaitingSeedRebaseline)
        {
            return;
        }
        _awaitingSeedRebaseline = false;

        await FlushEditorBodyAsync();
        SeedBaselineFingerprint();
    }

    /// <summary>
    /// With no account the baseline is null, which turns off exit prompts.
    /// </summary>
    private void SeedBaselineFingerprint()
    {
        if (String.IsNullOrEmpty(AccountEmail))
        {
            _baselineFingerprint = null;
            return;
        }

        _baselineFingerprint = Fingerprint();
    }

    private Int32 Fingerprint()
    {
        HashCode hash = new();

        foreach (String a in Recipients)
        {
            hash.Add(a.Trim().ToLowerInvariant());
        }


        hash.Add('|');

        foreach (String a in CcRecipients)
        {
            hash.Add(a.Trim().ToLowerInvariant());
        }
        hash.Add('|');

        foreach (String a in BccRecipients)
        {
            hash.Add(a.Trim().ToLowerInvariant());
        }


        hash.Add(Subject.Trim());
        hash.Add(Body.Trim());

        foreach (String path in Attachments)
        {
            hash.Add(path);
        }
        foreach (CarriedAttachment mark in CarriedAttachments)
        {
            hash.Add(mark.Filename);
        }

        hash.Add(OriginDraftID ?? "");

        return hash.ToHashCode();
    }

    #endregion

    #region 전송

    /// <summary>
    /// Text typed in the To box counts as a recipient for CanSend when it is a valid address not
    /// already used in any field.
    /// </summary>
    public Boolean HasPendingRecipient
    {
        get
        {
            // RecipientText 입력란에 들어는 있지만 아직 커밋 되지 않은 주소가 있는 가
            String pending = (RecipientText ?? String.Empty).Trim();

            return pending.Length > 0
                && IsValidEmail(pending) && !IsEmailUsedInAnyField(pending);
        }
    }

    private Boolean CanSend()
    {
        // Blocks sending while a send runs and after a completed send until ResetForNewContext
        // clears JustSent.
        return !IsSending && !JustSent && (Recipients.Count > 0 || HasPendingRecipient);
    }

    private async Task FlushEditorBodyAsync()
    {
        // Preview HTML mode copies from the preview, and Markdown mode keeps Body as it is.
        // Without a getter there is nothing to read.
        if (IsPreviewHtmlMode)
        {
            SyncBodyFromPreview();
            return;
        }

        if (IsMarkdown)
        {
            return;
        }

        if (_htmlGetter == null)
        {
            return;
        }

        try
        {
            // The trimmed editor HTML replaces Body only when it is non-empty and different, so an
            // empty editor never blanks Body here.
            String html = (await _htmlGetter()).Trim();
            if (!String.IsNullOrEmpty(html) && Body != html)
            {
                Body = html;
            }
        }
        catch (Exception ex)
        {
            // best-effort — 실패하면 Body 는 마지막으로 성공한 값(또는 초기값) 그대로 진행한다.
            Log.Warning(ex, "[Sender/Editor] 본문 flush 실패 — 직전 본문으로 진행 mode={Mode}", Mode.ToString());
        }
    }

    // MARK: - 나가기 확인 창: 유한 대기

    private async Task<Boolean> TryFlushEditorBodyForExitAsync()
    {
        // Returns true only if the flush finished within ExitWaitBudget. A flush that times out
        // keeps running.
        Task flush = FlushEditorBodyAsync();

        Task done = await Task.WhenAny(flush, Task.Delay(ExitWaitBudget));

        return ReferenceEquals(done, flush);
    }

    /// <summary>
    /// Shows the count plus at most 10 masked samples. For example, 12 addresses give "12[first ten
    /// … +2]", and an empty list gives "0".
    /// </summary>
    internal static String AddressesForLog(IReadOnlyCollection<String> addrs)
    {
        if (addrs.Count == 0)
        {
            return "0";
        }

        String samples = String.Join(", ", addrs.Take(10).Select(a => LogPrivacy.MaskEmails((a ?? String.Empty).Trim())));
        return addrs.Count <= 10
            ? $"{addrs.Count}[{samples}]"
            : $"{addrs.Count}[{samples} … +{addrs.Count - 10}]";
    }

    internal static String BadAddressForLog(String raw)
    {
        String address = (raw ?? String.Empty).Trim();
        if (address.Length == 0)
        {
            return "(빈 값)";
        }

        String masked = LogPrivacy.MaskEmails(address);
        if (!String.Equals(masked, address, StringComparison.Ordinal))
        {
            return masked;
        }
        int at = address.LastIndexOf('@');
        if (at <= 0)
        {
            return $"{address[0]}***(len={address.Length}, @없음)";
        }
        return $"{address[0]}***{address[at..]}(len={address.Length})";
    }

    /// <summary>
    /// 로그용 첨부 요약 — 실리는 첨부의 이름 모양과 총 크기, 그리고 이월/초안/크기불명/바이트없음 개수.
    /// </summary>
    private String AttachmentsForLog()
    {
        // Local files are sized through FileInfo, with -1 when that fails; carried attachments use
        // their stored Size. The bracketed note appears whenever there is any carried attachment
        // or unsized file, so only readable local files produce no note.
        IReadOnlyList<String> files = Attachments;
        IReadOnlyList<CarriedAttachment> carried = CarriedAttachments;

        List<(String Filename, long Bytes)> shaped = new();
        int unsizedFiles = 0;
        foreach (String path in files)
        {
            long bytes = -1;
            try { bytes = new FileInfo(path).Length; } catch { /* 읽지 못하면 모름(-1) */ }
            if (bytes < 0) { unsizedFiles++; }
            shaped.Add((Path.GetFileName(path), bytes));
        }

        int fromMail = 0, fromDraft = 0, unsizedCarried = 0;
        foreach (CarriedAttachment mark in carried)
        {
            shaped.Add((mark.Filename, mark.Size));
            if (mark.FromDraft) { fromDraft++; } else { fromMail++; }
            if (!mark.HasBytes) { unsizedCarried++; }
        }

        if (shaped.Count == 0)
        {
            return "0";
        }

        String carriedNote = fromMail + fromDraft + unsizedFiles + unsizedCarried == 0
            ? String.Empty
            : $"[이월 {fromMail} · 초안 {fromDraft}{(unsizedFiles > 0 ? $" · 크기불명 {unsizedFiles}" : "")}{(unsizedCarried > 0 ? $" · 바이트없음 {unsizedCarried}" : "")}]";
        return FilesForLog(shaped) + carriedNote;
    }

    /// <summary>파일 이름 하나를 로그용 모양으로 줄인다.</summary>
    internal static String FileForLog(String name)
    {
        // Falls back to "?" if shaping throws.
        try
        {
            return LogPrivacy.ShapeFiles(new[] { name });
        }
        catch
        {
            return "?";
        }
    }

    /// <summary>파일 이름 모양과 총 크기.</summary>
    internal static String FilesForLog(IReadOnlyCollection<(String Filename, long Bytes)> files)
    {
        // Sizes of -1 are left out of the total; sizes 2048 and -1 total 2048, shown as "2KB". If
        // anything throws, only the count with "개" is returned.
        try
        {
            if (files.Count == 0)
            {
                return "0";
            }
            long total = 0;
            foreach ((_, long bytes) in files)
            {
                // 크기를 못 읽은 파일(-1)은 합하지 않는다.
                if (bytes > 0) { total += bytes; }
            }
            return LogPrivacy.ShapeFiles(files.Select(f => f.Filename)) + "·" + SizeForLog(total);
        }
        catch
        {
            return $"{files.Count}개";
        }
    }

    /// <summary>바이트 수를 B/KB/MB 로 환산.</summary>
    internal static String SizeForLog(long bytes)
    {
        // KB uses integer division, so 1536 gives "1KB". MB keeps one decimal in invariant
        // culture, so 1572864 gives "1.5MB".
        if (bytes >= 1024)
        {
            return bytes >= 1048576
                ? (bytes / 1048576.0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "MB"
                : $"{bytes / 1024}KB";
        }
        return $"{bytes}B";
    }

    /// <summary>
    /// 에디터 본문(HTML) 추출 텍스트의 글자 수. 계산에 실패하면 -1.
    /// </summary>
    internal static Int32 PlainTextLength(String html)
    {
        // Tags of up to 400 characters inside the brackets and non-breaking-space entities become
        // spaces, then whitespace is collapsed and trimmed. "<p>Hi&nbsp;there</p>" gives "Hi
        // there", length 8. Other entities such as &amp; count as written.
        try
        {
            if (String.IsNullOrEmpty(html))
            {
                return 0;
            }

            String text = Regex.Replace(html, "<[^>]{0,400}>|&nbsp;|&#160;", " ");
            return Regex.Replace(text, "\\s+", " ").Trim().Length;
        }
        catch (Exception ex)
        {
            Log.Debug("[Sender/Log] 본문 글자 수 계산 실패 → -1 code={Code}", ex.GetType().Name);
            return -1;
        }
    }

    /// <summary>로그 전용 본문 길이 — 에디터 읽기가 제한 시간을 넘기거나 실패하면 -1.</summary>
    internal async Task<Int32> PeekBodyLengthForLogAsync()
    {
        try
        {
            // In these modes Body already holds the content, so the editor is not read.
            if (IsMarkdown || IsPreviewHtmlMode || _htmlGetter == null)
            {
                return PlainTextLength(Body);
            }

            Task<String> read = _htmlGetter();
            // The editor read is bounded by LogPeekBudget. On timeout the read keeps running, but
            // -1 is logged.
            Task done = await Task.WhenAny(read, Task.Delay(LogPeekBudget));

            if (!ReferenceEquals(done, read))
            {
                Log.Debug("[Sender/Log] 본문 길이 읽기 시간 초과 {Ms}ms → -1", (Int32)LogPeekBudget.TotalMilliseconds);
                return -1;
            }

            return PlainTextLength(await read);
        }
        catch (Exception ex)
        {
            Log.Debug("[Sender/Log] 본문 길이 읽기 실패 → -1 code={Code}", ex.GetType().Name);
            return -1;
        }
    }

    private String DescribeSendForLog()
    {
        // Addresses and subject pass through the privacy helpers. In-reply-to is shown only for
        // threaded replies.
        Boolean threaded = IsThreadedReply;
        String replyTo = String.IsNullOrWhiteSpace(ReplyToEmail)
            ? "-"
            : LogPrivacy.MaskEmails(ReplyToEmail.Trim());
        String inReplyTo = threaded ? LogPrivacy.MailTag(_sourceRfcMessageID) : "-";

        return $"mode={Mode.ToString()} to={AddressesForLog(Recipients)} cc={AddressesForLog(CcRecipients)} bcc={AddressesForLog(BccRecipients)} "
            + $"replyTo={replyTo} "
            + $"subject={LogPrivacy.Shape(Subject)} attachments={AttachmentsForLog()} inline={InlineAttachments.Count} "
            + $"card={(InsertedBusinessCard == null ? "no" : "yes")} markdown={IsMarkdown} "
            + $"inReplyTo={inReplyTo} "
            + $"source={LogPrivacy.MailTag(_sourceEmailForThread?.Id)} draftId={LogPrivacy.MailTag(OriginDraftID)}";
    }

    /// <summary>
    /// Sends through a fixed order: reentry guard, recipient commit, recipient check, editor flush,
    /// account, user row, permission, carried bytes, composed body, attachments, address validity,
    /// hidden info, then handoff. Each refusal except the permission check sets ResultMessage and
    /// shows a toast.
    /// </summary>
    private async Task SendAsync()
    {
        if (IsSending || JustSent)
        {
            Log.Information("[Sender/Send] 거절 reason=reentry sending={Sending} justSent={JustSent} mode={Mode}", IsSending, JustSent, Mode.ToString());
            return;
        }

        IsSending = true;

        try
        {
            // All three fields are committed before the recipient count is checked.
            CommitRecipientIfNeeded("to", true);
            CommitRecipientIfNeeded("cc", true);
            CommitRecipientIfNeeded("bcc", true);

            if (Recipients.Count == 0)
            {
                // CanSend()가 비활성화해 도달하지 않지만, 거부된 시도는 이유를 남긴다.
                Log.Information("[Sender/Send] 거절 reason=no_recipient mode={Mode} pendingTo={Pending} cc={Cc} bcc={Bcc}", Mode.ToString(), BadAddressForLog(RecipientText), CcRecipients.Count, BccRecipients.Count);
                ResultMessage = PersonaLoc.L("toast.recipientRequired");
                ShowToast(ResultMessage, 3);
                return;
            }

            // 발송 요청을 만들기 전에 에디터 본문을 Body 로 가져온다.
            await FlushEditorBodyAsync();

            Log.Information("[Sender/Send] 발송 요청 account={Account} {Detail}", LogPrivacy.MaskEmails(AccountEmail), DescribeSendForLog());

            String? account = AccountEmail;

            if (String.IsNullOrEmpty(account))
            {
                Log.Information("[Sender/Send] 거절 reason=no_account mode={Mode}", Mode.ToString());
                ResultMessage = PersonaLoc.L("compose.noAccount");
                ShowToast(ResultMessage, 3);
                return;
            }

            var user = await _users.GetAsync(account, default);
            if (user == null)
            {
                Log.Information("[Sender/Send] 거절 reason=account_not_found account={Account}", LogPrivacy.MaskEmails(account));
                ResultMessage = PersonaLoc.L("compose.accountNotFound");
                ShowToast(ResultMessage, 3);
                return;
            }

            if (await PermissionGate.DenyIfUnauthorizedAsync(account))
            {
                Log.Information("[Sender/Send] 거절 reason=permission_denied account={Account}", LogPrivacy.MaskEmails(account));
                return;
            }

            // 이월 첨부의 바이트를 발송 전에 확보한다.
            await ResolveCarriedAttachmentBytesAsync(
                user.ImapHost ?? ImapHostFor(user.Provider),
                user.ImapPort > 0 ? user.ImapPort : 993);

            // Carried bytes were resolved just above using the user's IMAP host, or one derived
            // from the provider, with port 993 when the stored port isn't positive.
            var bodyPair = ComposeSendHtml();
            // Attachment snapshots are awaited before the outgoing list is collected.
            await AwaitAttachmentSnapshotsAsync();

            var outgoing = CollectOutgoingAttachments();

            // Any dropped attachment refuses the whole send, and the message describes the first
            // one.
            if (outgoing.Dropped.Count > 0)
            {
                var wanted = outgoing.Dropped;
                DroppedAttachment first = wanted[0];
                Log.Information("[Sender/Send] 거절 reason=attachment_missing n={N} file={File} carried={Carried} code={Code} account={Account} mode={Mode}", wanted.Count, FileForLog(first.Filename), first.Carried, first.Code, LogPrivacy.MaskEmails(account), Mode.ToString());
                ResultMessage = RefusalMessageFor(first, false);
                ShowToast(ResultMessage, 3);
                return;
            }

            var request = BuildSendRequest(account, bodyPair, outgoing.Parts);

            // Address validity is checked on the built request, so committed and typed recipients
            // are both covered.
            var invalidTo = request.FirstInvalidRecipient();
            if (invalidTo != null)
            {
                Log.Information("[Sender/Send] 거절 reason=invalid_recipient value={Bad} account={Account}", BadAddressForLog(invalidTo), LogPrivacy.MaskEmails(account));
                ResultMessage = PersonaLoc.L("compose.invalidRecipient", invalidTo);
                ShowToast(ResultMessage, 3);
                return;
            }

            // 본문·제목에 남은 숨은 정보가 있으면 보내지 않는다.
            if (request.FirstHiddenInfo() is { } hidden)
            {
                Log.Information("[Sender/Send] 거절 reason=hidden_info field={Field} kind={Kind} account={Account}", hidden.Field, hidden.Kind, LogPrivacy.MaskEmails(account));
                ResultMessage = PersonaLoc.L("compose.hiddenInfoLeft");
                ShowToast(ResultMessage, 3);
                return;
            }

            // SMTP 송출은 _outbox 가 맡는다.
            _outbox.Enqueue(request, Subject);
            Log.Information("[Sender/Send] 발송 핸드오프(Outbox) account={Account} mode={Mode} cid={Cid} 실린첨부={Attached} originDraft={Draft}", LogPrivacy.MaskEmails(account), Mode.ToString(), request.ClientId, request.Attachments.Count, LogPrivacy.MailTag(request.OriginDraftId));

            // The forced reset is needed because IsSending is still true here. JustSent and
            // ShouldDismissAfterSend are set after it, because the reset clears both, and JustSent
            // keeps CanSend false.
            ResultMessage = PersonaLoc.L("compose.sent");
            ResetForNewContext(force: true);
            JustSent = true;
            ShouldDismissAfterSend = true;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[Sender/Send] 발송 경로 예외 — 앞에 「발송 핸드오프」 줄이 없으면 보내지 않은 것 account={Account} mode={Mode}", LogPrivacy.MaskEmails(AccountEmail), Mode.ToString());
            // Any exception from the checks, byte resolving, building or enqueueing shows its own
            // message as the result.
            ResultMessage = ex.Message;
            ShowToast(ResultMessage, 3);
        }
        finally
        {
            // Runs on every exit, including the early refusals, so the reentry guard never stays
            // set.
            IsSending = false;
        }
    }

    #endregion
}
