using System;
using System.Collections.Generic;
using System.Linq;
using Lanrera.Windows.ViewModels;
using CommunityToolkit.Mvvm.ComponentModel;
using Lanrera.Windows.Models;
using Lanrera.Windows.Utilities;
using Serilog;

namespace Lanrera.Windows.Views.MainUI.EmailDetail;

/// <summary>스레드 리딩페인 행</summary>
public sealed partial class ThreadRowViewModel : ObservableObject
{
    /// <summary>
    /// Only a persisted EmailEntity row can be shown; any other IMailRow fails here with
    /// ArgumentException instead of a null Email later.
    /// </summary>
    public ThreadRowViewModel(IMailRow row, string accountEmail)
        : this(row as EmailEntity ?? throw new System.ArgumentException("영속 메일 행이 아니다", nameof(row)), accountEmail)
    {
    }

    public ThreadRowViewModel(EmailEntity email, string accountEmail)
    {
        Email = email;
        AccountEmail = accountEmail;
    }

    /// <summary>본문이 아직 오지 않은 행. 접힌 행도 펼친 행도 같은 기준으로 판정한다.</summary>
    public bool NeedsBodyLoad => EmailBodyEntity.NeedsBodyLoad(Email.Body);

    public EmailEntity Email { get; }

    public string AccountEmail { get; }

    public string EmailId => Email.Id;

    /// <summary>본문 길이 — 길이만 달라진 갱신도 행에 퍼지도록 변경 감지 키로 쓴다(채워진 길이에만 반응하는 문제 방지)</summary>
    public int BodyLength => Email.Body?.ImapHtmlBody?.Length ?? Email.Body?.ImapPlainBody?.Length ?? 0;
    public string MailKey => MainUIViewModel.MailKey(Email);

    /// <summary>헤더 보낸 사람 — 표시명만(없으면 주소). 접힌 행 표시·펼친 행 헤더 공용.</summary>
    public string SenderName
    {
        get
        {
            // Display name wins over the address; both are trimmed so a whitespace-only sender
            // falls through to the address, then to the localized no-sender label.
            var name = (Email.Sender ?? string.Empty).Trim();
            if (name.Length > 0) return name;
            var addr = (Email.Email ?? string.Empty).Trim();
            return addr.Length > 0 ? addr : Loc.L("reading.noSender");
        }
    }

    /// <summary>헤더 보낸 사람 주소 — 표시명과 같으면 빈 문자열(주소가 표시명으로 폴백된 경우)</summary>
    public string SenderAddress
    {
        get
        {
            var addr = (Email.Email ?? string.Empty).Trim();
            // When SenderName fell back to the address, returning it again would print the address
            // twice in FromDetailText, so it becomes empty.
            return addr == SenderName ? string.Empty : addr;
        }
    }

    public string SubjectText => EmailDetailViewModel.ReadingPaneDisplaySubject(Email);

    /// <summary>리딩팬 받는 사람 원문 — `ToRecipients`를 trim한 값(없으면 빈 문자열)</summary>
    public string RecipientText => (Email.ToRecipients ?? string.Empty).Trim();

    public bool HasRecipient => RecipientText.Length > 0;

    /// <summary>리딩팬 받는 사람 표시 문구 — 첫 수신자만(표시명 우선), 여럿이면 나머지 수를 붙인다</summary>
    public string RecipientDisplay
    {
        get
        {
            var raw = RecipientText.Trim();
            if (raw.Length == 0) return string.Empty;
            var parts = raw.Split(',').Select(p => p.Trim()).Where(p => p.Length > 0).ToList();
            if (parts.Count == 0) return string.Empty;
            var first = parts[0];
            var lt = first.IndexOf('<');
            // For "Name <addr>" the name part is kept with quotes stripped; if nothing precedes
            // '<', the address inside the brackets is used.
            if (lt >= 0)
            {
                var dq = first.Substring(0, lt).Trim().Trim('"', '\'');
                first = dq.Length > 0 ? dq : first.Substring(lt + 1).Trim().TrimEnd('>').Trim();
            }
            // Overflow shows the first recipient plus the remaining count, e.g. three recipients
            // gives first name and 2.
            return parts.Count > 1 ? Loc.L("reading.recipientOverflow", first, parts.Count - 1) : first;
        }
    }

    /// <summary>받는 사람 표시 존재(비면 행 아래 숨김)</summary>
    public bool HasRecipientDisplay => !string.IsNullOrEmpty(RecipientDisplay);

    /// <summary>
    /// Formatted with the reading-pane culture rather than the thread culture, so the language
    /// setting controls AM/PM text.
    /// </summary>
    public string DateText
        => Email.Timestamp?.ToLocalTime().ToString("yyyy. M. d. tt h:mm", Loc.Culture) ?? string.Empty;

    public string ShortDate
        => Email.Timestamp?.ToLocalTime().ToString("M. d.", Loc.Culture) ?? string.Empty;

    /// <summary>리딩팬 첨부 — inline 파트는 본문이 맡으므로 이 칸엔 올리지 않는다.
    /// 이름·part·CID·데이터가 모두 없는 첨부는 빼고, 나머지는 표시용 파일명 기준 `StringComparer.Ordinal` 순으로 정렬한다.</summary>
    public IReadOnlyList<EmailAttachmentEntity> VisibleAttachments =>
        (Email.Body?.Attachments ?? new List<EmailAttachmentEntity>())
        .Where(a => !a.IsInline)
        .Where(a => !string.IsNullOrEmpty(a.Filename) || a.PartID != null || a.ContentID != null || (a.Data is { Length: > 0 }))
        .OrderBy(a => a.Filename ?? string.Empty, StringComparer.Ordinal)
        .ToList();

    /// <summary>
    /// Each of these re-runs the full filter and sort in VisibleAttachments; there is no cached
    /// list.
    /// </summary>
    public bool HasAttachments => VisibleAttachments.Count > 0;

    public int AttachmentCount => VisibleAttachments.Count;

    /// <summary>첨부 N건 — `VisibleAttachments.Count` 그대로.</summary>
    public string AttachmentCountText => Loc.L("reading.attachments", AttachmentCount);

    /// <summary>리딩팬 ⚐ — DB 메일 행 Flagged가 원천.</summary>
    public bool IsFlagged => Email.IsFlagged;

    /// <summary>리딩팬 초안(DRAFT) 배지 — IsDraft 플래그이거나 FolderRole이 "draft"인 행.</summary>
    public bool IsDraft => Email.IsDraft
        || string.Equals(Email.FolderRole, "draft", System.StringComparison.OrdinalIgnoreCase);

    /// <summary>⚐ 버튼 툴팁 — 아이콘만 있는 버튼이라 툴팁 없이는 기능을 알 수 없다.</summary>
    public string FlagToolTip => Loc.L(IsFlagged ? "reading.unflag" : "reading.flag");

    /// <summary>보내는 사람·받는 사람·계정 행 라벨(`header.*` 리소스 참조)</summary>
    public string FromLabel => Loc.L("header.from");
    public string ToLabel => Loc.L("header.to");
    public string AccountLabel => Loc.L("header.account");

    /// <summary>받은 날짜 라벨 — 한 줄 요약 `DateText`와 분리.</summary>
    public string ReceivedLabel => Loc.L("reading.receivedAt");

    /// <summary>헤더 옆 펼치기/접기 토글 도움말. XAML `AutomationProperties.HelpText` 바인딩 원천.</summary>
    public string ExpandHelp => Loc.L("reading.expand");
    public string CollapseHelp => Loc.L("reading.collapse");

    /// <summary>상세 보기 버튼 AutomationProperties.HelpText.</summary>
    public string MailDetailsHelp => Loc.L("reading.mailDetails");

    /// <summary>Reply/ReplyAll/Forward HelpText — 리딩팬 버튼은 아이콘 전용이라 툴팁 없이는 의미를 알 수 없다.</summary>
    public string ReplyHelp => Loc.L("mainUI.mode.reply");
    public string ReplyAllHelp => Loc.L("mainUI.mode.replyAll");
    public string ForwardHelp => Loc.L("mainUI.mode.forward");

    /// <summary>AI 버튼 AutomationProperties.HelpText.</summary>
    public string AiActionHelp => Loc.L("reading.aiAction");

    /// <summary>`Name <email>` — 보낸 사람 표시명과 주소를 합친 한 줄(주소가 없으면 표시명만).</summary>
    public string FromDetailText =>
        SenderAddress.Length > 0 ? SenderName + " <" + SenderAddress + ">" : SenderName;

    /// <summary>계정 값만.</summary>
    public string AccountText => (AccountEmail ?? string.Empty).Trim();

    public bool HasAccountText => AccountText.Length > 0;

    /// <summary>⚐ 변경 시 호출 — Email 객체는 같아 PropertyChanged가 필요.</summary>
    public void NotifyFlagChanged()
    {
        // Email is raised too because bindings on the same object would otherwise not re-read its
        // changed flag.
        OnPropertyChanged(nameof(Email));
        OnPropertyChanged(nameof(IsFlagged));
        OnPropertyChanged(nameof(FlagToolTip));
    }

    /// <summary>본문 lazy 로드 완료 시 첨부 UI 갱신 — VisibleAttachments는 파생(계산) 프로퍼티라
    /// 본문에 추가된 첨부를 바인딩이 스스로 감지하지 못한다.</summary>
    public void NotifyAttachmentsChanged()
    {
        // AttachmentCountText depends on AttachmentCount and is raised with it.
        OnPropertyChanged(nameof(VisibleAttachments));
        OnPropertyChanged(nameof(HasAttachments));
        OnPropertyChanged(nameof(AttachmentCount));
        OnPropertyChanged(nameof(AttachmentCountText));
    }

    /// <summary>
    /// Generated IsExpanded property; expansion is per row since several rows of a thread can be
    /// open at once.
    /// </summary>
    [ObservableProperty]
    private bool _isExpanded;

    [ObservableProperty]
    private bool _isFocused;

    /// <summary>펼친 행 메일 상세보기 토글 — 스레드 여러 행이 동시에 펼쳐질 수 있어 행별 상태로 둔다.</summary>
    [ObservableProperty]
    private bool _showDetails;

}
