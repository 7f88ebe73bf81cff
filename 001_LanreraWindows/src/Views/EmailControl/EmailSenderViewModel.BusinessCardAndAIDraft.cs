using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MimeKit;
using MimeKit.Utils;
using Lanrera.Windows.EmailControl;
using Lanrera.Windows.Manager.Auth;
using Lanrera.Windows.Manager.Consent;
using Lanrera.Windows.Models;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Views.MainUI;
using Lanrera.Windows.Views.MainUI.EmailDetail;
using Lanrera.Windows.Views.Settings;
using Serilog;
using Lanrera.Windows.Data;
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.Views.EmailControl
{
    /// <summary>
    /// Mail composing view model — send new, reply, reply all, forward.
    /// </summary>
    public partial class EmailSenderViewModel : ObservableObject
    {
        /// <summary>
        /// 붙여넣기로 들어온 인라인 이미지가 본문에서 실제로 참조되는지 본다. 에디터의
        /// `data-lanrera-cid`와 본문 `cid:` 참조를 함께 보고 canonical lowercase 중복을 제거.
        /// </summary>
        static HashSet<string> ExtractReferencedCIDs(string html)
        {
            // The set ignores case, and the values are also lowercased. Editor attributes and cid:
            // references for the same image therefore collapse into one entry.
            var cids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(html)) return cids;

            foreach (Match match in Regex.Matches(html, "data-lanrera-cid\\s*=\\s*[\"']([^\"']+)[\"']", RegexOptions.IgnoreCase))
                cids.Add(CanonicalCID(match.Groups[1].Value));

            // The match stops at a quote, a closing angle bracket or whitespace. For example,
            // src="cid:Img1@X" yields Img1@X.
            foreach (Match match in Regex.Matches(html, @"cid:([^""'>\s]+)", RegexOptions.IgnoreCase))
                cids.Add(CanonicalCID(match.Groups[1].Value));

            return cids;
        }

        static string CanonicalCID(string raw)
        {
            // Surrounding spaces and angle brackets are stripped, then the value is lowercased.
            // For example, " <Img1@X> " becomes img1@x. Null becomes an empty string.
            return (raw ?? string.Empty).Trim().Trim('<', '>').Trim().ToLowerInvariant();
        }

        #region Business card

        /// <summary>
        /// Insert the given card. Replaces whichever card was previously inserted.
        /// </summary>
        public void InsertBusinessCard(BusinessCard card)
        {
            InsertedBusinessCard = card;
        }

        /// <summary>
        /// Insert a card by identity. Unknown ids are ignored.
        /// </summary>
        public void InsertBusinessCard(Guid id)
        {
            var card = BusinessCardStore.Shared.Cards.FirstOrDefault(c => c.Id == id);
            // An id that matches no stored card leaves the current insertion unchanged.
            if (card is not null) InsertedBusinessCard = card;
        }

        public bool IsInsertedCard(Guid id)
        {
            return InsertedBusinessCard?.Id == id;
        }

        /// <summary>
        /// Insert the default card — only when the user has not inserted anything.
        /// </summary>
        public void InsertDefaultBusinessCardIfNeeded()
        {
            // A card the user already chose, the default included, is never replaced.
            if (InsertedBusinessCard is not null) return;
            var def = BusinessCardStore.Shared.DefaultCard;
            if (def is not null) InsertedBusinessCard = def;
        }

        /// <summary>
        /// Delete a stored card (context menu). If it is the one inserted,
        /// the insertion goes too.
        /// </summary>
        public void DeleteBusinessCard(Guid id)
        {
            var card = BusinessCardStore.Shared.Cards.FirstOrDefault(c => c.Id == id);
            if (card is null) return;
            // Irreversible — always confirm.
            if (!IrreversibleConfirm.Ask("business_card.delete", AppCopy.L("card.deleteConfirmTitle"), AppCopy.L("card.deleteConfirmMessage", string.IsNullOrWhiteSpace(card.Name) ? AppCopy.L("common.noSubject") : card.Name), AppCopy.L("common.delete")))
                return;
            // The insertion is cleared only after confirmation and before the store delete, so the
            // draft never points at a card that is gone.
            if (InsertedBusinessCard?.Id == id) InsertedBusinessCard = null;
            BusinessCardStore.Shared.Delete(card);
        }

        /// <summary>Remove the inserted card from the draft (chip ✕).</summary>
        public void RemoveBusinessCard()
        {
            InsertedBusinessCard = null;
        }
        #endregion

        #region Email Validation

        static bool IsValidEmail(string email) =>
            Lanrera.Windows.WorkflowEngine.Core.EmailTool.IsValid(email);

        bool IsEmailUsedInAnyField(string email)
        {
            // This is an exact-string check across To, Cc and Bcc; differences in case or spacing
            // are not treated as duplicates.
            return Recipients.Contains(email) || CcRecipients.Contains(email) || BccRecipients.Contains(email);
        }

        #endregion

        #region Field fill engine (placeholders)

        /// <summary>새 HTML을 에디터에 넘긴다 — 남은 칸 수는 초기화한다.</summary>
        void ApplyHtmlToEditor(string html)
        {
            // The count is reset because the new document invalidates the old fields. The editor
            // reports the real count through ReportFieldsRemaining once it has scanned.
            FieldsRemaining = 0;
            _htmlSetter?.Invoke(html ?? string.Empty);
        }

        /// <summary>
        /// 양식/서명 삽입으로 채워야 할 빈 칸이 남았는가.
        /// </summary>
        public bool HasFieldsRemaining => FieldsRemaining > 0;

        /// <summary>"앞으로 N개 남아요".</summary>
        public string FillRemainingText => PersonaLoc.L("compose.fillRemaining", FieldsRemaining);

        /// <summary>"다음 칸 →".</summary>
        public string NextFieldLabel => PersonaLoc.L("compose.nextField");


        /// <summary>
        /// 에디터가 뷰 배선 시점에 건넨다 — 채우기 시작과 "다음 칸 →" 동작.
        /// </summary>
        public void SetFieldFillBridge(System.Action starter, System.Action nextFocuser)
        {
            _fieldFillStarter = starter;
            _nextFieldFocuser = nextFocuser;
        }

        /// <summary>서명/명함 삽입 직후 — 채우기를 시작한다.</summary>
        public void StartFieldFill() => _fieldFillStarter?.Invoke();

        /// <summary>에디터가 호출 — 남은 칸 수만.</summary>
        public void ReportFieldsRemaining(int remaining)
            => FieldsRemaining = Math.Max(0, remaining);

        [RelayCommand]
        void NextField() => _nextFieldFocuser?.Invoke();

        #endregion

        #region HTML 문서 편집 (templates · 서명 · 명함)

        /// <summary>
        /// 에디터에 넘기는 읽기 전용 HTML 문서 — HTML 편집 모드가 아니면 null.
        /// </summary>
        public string PreviewHtmlDocument => PreviewHtml is not null
            ? MailBodyHtml.ReadOnlyDocument(PreviewHtml)
            : null;

        public bool IsPreviewHtmlMode => PreviewHtml is not null;

        /// <summary>HTML 편집 모드에 진입한다.</summary>
        public void EnterPreviewHtmlMode() => PreviewHtml ??= string.Empty;

        /// <summary>
        /// 템플릿/서명이 HTML 편집기에 문서로 들어간다. 이후 발송 본문은 이 HTML이다.
        /// </summary>
        public bool ApplyPreviewHtml(string html)
        {
            // Returns false and leaves Body untouched for empty input or HTML identical to the
            // current preview. True means the body and the markdown flag were both switched to
            // this HTML.
            if (string.IsNullOrEmpty(html) || string.Equals(html, PreviewHtml, StringComparison.Ordinal))
                return false;
            PreviewHtml = html;
            Body = html; // 전송 본문 원문도 HTML
            IsMarkdown = false; // HTML로 다뤄진다 (발송 MIME)
            return true;
        }

        void SyncBodyFromPreview()
        {
            // An empty preview means HTML mode was just entered and nothing has been loaded yet.
            // Syncing here would wipe the existing body.
            if (string.IsNullOrEmpty(PreviewHtml)) return;
            if (!string.Equals(Body, PreviewHtml, StringComparison.Ordinal))
                Body = PreviewHtml;
            // 본문은 HTML로 다뤄진다
            IsMarkdown = false;
        }

        #endregion

        #region AI draft (GhostText) assistance

        /// <summary>"AI 초안 부탁" 링크 / 채우기 빠른 지시 → 프롬프트 입력 패널 표시.</summary>
        public void ShowAIDraftInput()
        {
            // 이전 유령 텍스트와 진행 중인 생성을 먼저 정리한다.
            DismissAIDraft();
            IsAIDraftInputPresented = true;
        }

        /// <summary>초안 생성이 답장 프롬프트를 쓰는 모드인가.</summary>
        public bool IsReplyModeForAI => Mode is SenderMode.Reply or SenderMode.ReplyAll;

        /// <summary>본문 스레드가 있는 모드인가(답장/전체 답장/전달).</summary>
        bool IsThreadedReply => Mode is SenderMode.Reply or SenderMode.ReplyAll or SenderMode.Forward;

        /// <summary>상단 빠른 지시.</summary>
        public IReadOnlyList<AiDraftQuickReply> AiQuickReplies => AiDraftQuickReplies.InlineChips;

        public IReadOnlyList<AiDraftQuickReply> AiPopupQuickRepliesFirstRow => AiDraftQuickReplies.PopupFirstRow;

        public IReadOnlyList<AiDraftQuickReply> AiPopupQuickRepliesSecondRow => AiDraftQuickReplies.PopupSecondRow;

        public bool IsAIDraftEnabled => GeneralSettingsViewModel.AiDraftEnabledSetting;

        /// <summary>Runs an AI draft completion and shows the result via Ghost Text.</summary>
        public async Task RequestAIDraftAsync(string prompt)
        {
            // 이미 생성 중이면 재진입을 막는다
            if (IsAIDraftLoading) return;

            // AI 사용 동의 가드 — 본문·수신처가 AI 서버로 나간다
            if (!await ConsentPrompt.EnsureAsync(ConsentItem.AiMail))
            {
                Log.Information("[EmailSender] AI 초안 요청 거절 reason=no_consent");
                return;
            }
            if (_ai is null) return;

            // 에디터 본문을 먼저 반영해 모델이 최신 본문을 보게 한다
            await FlushEditorBodyAsync();
            IsAIDraftInputPresented = false;
            IsAIDraftLoading = true;
            AiDraftError = null;
            // Cancel any earlier run before replacing the source. The token is copied into ct so
            // this run keeps checking its own cancellation even after _aiDraftCts is swapped or
            // nulled.
            _aiDraftCts?.Cancel();
            _aiDraftCts = new CancellationTokenSource();
            var ct = _aiDraftCts.Token;
            try
            {
                var request = new AIDraftRequest(
                    Recipients.ToList(),
                    Subject,
                    Body,
                    AccountEmail,
                    _sourceEmailForThread is null ? null : BuildSnapshot(_sourceEmailForThread, AccountEmail),
                    PlainTextLength(Body) == 0,
                    prompt ?? string.Empty,
                    IsReplyModeForAI);

                string draft;
                using (AiObservation.Use(IsReplyModeForAI ? "reply_draft" : "compose", prompt ?? string.Empty))
                {
                    draft = await AIDraftingService.GenerateDraftAsync(request, _ai, _emails, PersonaLoc.EnglishLanguageName, ct);
                }
                // A request cancelled while the model was running drops its result silently, so a
                // stale draft never appears after the user has dismissed it.
                if (ct.IsCancellationRequested) return;
                if (string.IsNullOrWhiteSpace(draft))
                {
                    AiDraftError = PersonaLoc.L("toast.aiDraftFailed");
                    ShowToast(AiDraftError, 3d);
                    return;
                }

                // 초안은 HTML 모드에서 Ghost Text로 보여준다.
                IsMarkdown = false;
                _awaitingSeedRebaseline = false;
                _ghostTextShower?.Invoke(draft);
            }
            catch (Exception ex)
            {
                AiDraftError = ex.Message;
                if (ct.IsCancellationRequested)
                {
                    Log.Debug("[EmailSender] AI 초안 취소 code={Code}", ex.GetType().Name);
                }
                else
                {
                    // 실패는 본문에 넣지 않고 토스트로 알린다.
                    Log.Warning("[EmailSender] AI 초안 실패 — 토스트로 알림 code={Code} reply={Reply}", ex.GetType().Name, IsReplyModeForAI);
                    ShowToast(PersonaLoc.L("toast.aiDraftFailed"), 3d);
                }
            }
            finally
            {
                // A cancelled run leaves the loading flag alone. The flag belongs to whoever
                // cancelled: DismissAIDraft already sets it to false.
                if (!ct.IsCancellationRequested)
                    IsAIDraftLoading = false;
            }
        }

        public void DismissAIDraft()
        {
            // Hide the ghost text first, then cancel and drop the token source. A draft that
            // finishes later sees cancellation and is discarded.
            _ghostTextDismisser?.Invoke();
            _aiDraftCts?.Cancel();
            _aiDraftCts = null;
            IsAIDraftLoading = false;
        }

        #endregion

        void SetSourceEmail(EmailEntity email)
        {
            // Only bodies that still need loading are hydrated. If hydration yields nothing, the
            // unhydrated email is used as is.
            if (email is not null && EmailBodyEntity.NeedsBodyLoad(email.Body))
                email = TryHydrateOriginal(email) ?? email;
            _sourceEmailForThread = email;
            _sourceRfcMessageID = email?.RfcMessageID;
            OnPropertyChanged(nameof(HasSourceEmail));
        }

        EmailEntity TryHydrateOriginal(EmailEntity email)
        {
            if (_originalResolver is null || _persistence is null) return null;
            var account = !string.IsNullOrWhiteSpace(email.AccountEmail) ? email.AccountEmail : AccountEmail;
            if (string.IsNullOrWhiteSpace(account)) return null;
            // The lookup key prefers AnchorURI, then RfcMessageID, then Id. The account falls back
            // to the composer's own account.
            var key = !string.IsNullOrWhiteSpace(email.AnchorURI) ? email.AnchorURI
                : (!string.IsNullOrWhiteSpace(email.RfcMessageID) ? email.RfcMessageID : email.Id);
            if (string.IsNullOrWhiteSpace(key)) return null;
            try
            {
                using var ctx = _persistence.OpenStoreFor(account).Create();
                return _originalResolver.ResolveOriginal(key, ctx);
            }
            catch { return null; }
        }

        #region Static helpers

        static string NormalizedReplySubject(string original) =>
            Lanrera.Windows.WorkflowEngine.Core.ReplyForwardTool.ReplySubject(original);

        static string CleanSubject(string raw) => OriginalMessageQuote.CleanSubject(raw);

        static void TryAdd(InternetAddressList list, string addr)
        {
            // An address that fails to parse is logged and left out of the list rather than
            // aborting the whole save.
            try { list.Add(MailboxAddress.Parse(addr)); }
            catch (Exception ex)
            {
                // 파싱 못 한 주소는 저장본에서 빠지므로 흔적을 남긴다.
                Log.Warning("[Sender/Draft] 주소 파싱 실패 — 저장본에서 빠진다 value={Bad} ({Err})", BadAddressForLog(addr), ex.GetType().Name);
            }
        }

        /// <summary>프로바이더별 IMAP 호스트.</summary>
        static string ImapHostFor(string provider)
            => MailProviderPolicy.ResolveHosts(provider).Item1;

        /// <summary>
        /// Both commas and semicolons separate entries, and blanks are dropped. For example, "a@x;
        /// b@y,," gives a@x and b@y. A null string throws.
        /// </summary>
        static IEnumerable<string> SplitCsv(string s) =>
            s.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        /// <summary>EmailEntity를 AI 요청용 스냅샷으로 옮긴다.</summary>
        static EmailEntitySnapshot BuildSnapshot(EmailEntity e, string account) => new()
        {
            Id = e?.Id,
            AccountEmail = e?.AccountEmail ?? account,
            Email = e?.Email,
            Sender = e?.Sender,
            Subject = e?.Subject,
            Timestamp = e?.Timestamp,
            InboxType = e?.InboxType,
            FolderRole = e?.FolderRole,
            ToRecipients = e?.ToRecipients,
            ThreadId = e?.ThreadID ?? 0,
            Uid = e?.Uid ?? 0,
            BodyPlainText = e?.Body?.ImapPlainBody,
            BodyHtml = e?.Body?.ImapHtmlBody,
            RfcMessageId = e?.RfcMessageID
        };

        #endregion
    }
}
