/*
 * Describes each kind of mail, sender, recipient, subject, archive, history, organization or
 * system data that a workflow node can stand for, and keeps every such kind in one fixed static
 * list. Each entry holds the token text written into the sheet, a menu category, a localization
 * key, an icon name and the placeholder body shown as guidance. The display name and description
 * are not stored; they are looked up through InsightLocalizer on every read. Filter narrows the
 * fixed list by matching a query against those localized names and the placeholders.
 */
using Lanrera.Windows.Insights;

namespace Lanrera.Windows.Views.Workflow.Components;

/// <summary>
/// 노드로 사용할 수 있는 데이터 종류.
/// </summary>
public sealed record DataNodeType
{
    /// <summary>시트에 박히는 토큰의 표시문구. 지역화하지 않는다.</summary>
    public string RawValue { get; init; }

    /// <summary>참조 메뉴에서의 그룹.</summary>
    public DataNodeCategory Category { get; init; }

    /// <summary>이름의 InsightLocalizer 키.</summary>
    public string NameKey { get; init; }

    /// <summary>Apple SF Symbols 아이콘 이름.</summary>
    public string IconName { get; init; }

    /// <summary>placeholder 안내로 사용할 토큰 본문.</summary>
    public string Placeholder { get; init; }

    /// <summary>
    /// Reads the localized text for NameKey through InsightLocalizer on every access, so the
    /// returned string is never cached on the record.
    /// </summary>
    public string DisplayName => InsightLocalizer.L(NameKey);

    /// <summary>
    /// Derives the description key by swapping the trailing ".name" for ".desc", e.g.
    /// "wf.dataNodeType.senderEmail.name" drops its last five characters to become
    /// "wf.dataNodeType.senderEmail" and then "wf.dataNodeType.senderEmail.desc". A key without
    /// that suffix is looked up unchanged, so the description is then the same text as DisplayName.
    /// </summary>
    public string Description => InsightLocalizer.L(NameKey.EndsWith(".name")
        ? NameKey[..^5] + ".desc"
        : NameKey);

    /// <summary>
    /// Parameter names match the property names exactly, which gives callers the same
    /// named-argument form as a positional record, e.g. new DataNodeType(RawValue: "x", ...).
    /// </summary>
    public DataNodeType(
        string RawValue,
        DataNodeCategory Category,
        string NameKey,
        string IconName,
        string Placeholder)
    {
        // The "this." prefix is required on each of these assignments because the parameters
        // shadow the properties. Without it, each line would assign a parameter to itself and
        // leave the property at its default.
        this.RawValue = RawValue;
        this.Category = Category;
        this.NameKey = NameKey;
        this.IconName = IconName;
        this.Placeholder = Placeholder;
    }

    /// <summary>
    /// Lets a caller write var (raw, category, key, icon, placeholder) = type; the out order
    /// matches the constructor, so a value can be rebuilt from its own deconstruction.
    /// </summary>
    public void Deconstruct(
        out string RawValue,
        out DataNodeCategory Category,
        out string NameKey,
        out string IconName,
        out string Placeholder)
    {
        // Copies all five properties. Record equality also compares all five, so two entries that
        // share a placeholder, such as the reply and reply-all subjects that both use "Re:
        // {{제목}}", are still unequal because their RawValue differs.
        RawValue = this.RawValue;
        Category = this.Category;
        NameKey = this.NameKey;
        IconName = this.IconName;
        Placeholder = this.Placeholder;
    }

    /// <summary>노드로 사용할 수 있는 모든 데이터 종류.</summary>
    public static readonly IReadOnlyList<DataNodeType> AllCases = new[]
    {
        // 현재 메일 (8)
        new DataNodeType("current_mail_full", DataNodeCategory.CurrentMail, "wf.dataNodeType.currentMailFull.name", "envelope.fill", "{{전체메일}}"),
        new DataNodeType("current_mail_subject", DataNodeCategory.CurrentMail, "wf.dataNodeType.currentMailSubject.name", "text.alignleft", "{{제목}}"),
        new DataNodeType("current_mail_body", DataNodeCategory.CurrentMail, "wf.dataNodeType.currentMailBody.name", "doc.richtext", "{{본문}}"),
        new DataNodeType("current_mail_body_plain", DataNodeCategory.CurrentMail, "wf.dataNodeType.currentMailBodyPlain.name", "doc.plaintext", "{{본문텍스트}}"),
        new DataNodeType("current_mail_summary", DataNodeCategory.CurrentMail, "wf.dataNodeType.currentMailSummary.name", "text.quote", "{{요약}}"),
        new DataNodeType("current_mail_date", DataNodeCategory.CurrentMail, "wf.dataNodeType.currentMailDate.name", "calendar", "{{수신날짜}}"),
        new DataNodeType("current_mail_time", DataNodeCategory.CurrentMail, "wf.dataNodeType.currentMailTime.name", "clock", "{{수신시간}}"),
        new DataNodeType("current_mail_id", DataNodeCategory.CurrentMail, "wf.dataNodeType.currentMailId.name", "number", "{{메일ID}}"),

        // 현재 발신자 (4)
        new DataNodeType("sender_email", DataNodeCategory.CurrentSender, "wf.dataNodeType.senderEmail.name", "envelope", "{{발신자이메일}}"),
        new DataNodeType("sender_name", DataNodeCategory.CurrentSender, "wf.dataNodeType.senderName.name", "person", "{{발신자이름}}"),
        new DataNodeType("sender_domain", DataNodeCategory.CurrentSender, "wf.dataNodeType.senderDomain.name", "globe", "{{발신자도메인}}"),
        new DataNodeType("sender_display_name", DataNodeCategory.CurrentSender, "wf.dataNodeType.senderDisplayName.name", "person.text.rectangle", "{{발신자표시명}}"),

        // 현재 수신자 (5)
        new DataNodeType("recipient_email", DataNodeCategory.CurrentRecipient, "wf.dataNodeType.recipientEmail.name", "envelope.badge.person.crop", "{{수신자이메일}}"),
        new DataNodeType("recipient_name", DataNodeCategory.CurrentRecipient, "wf.dataNodeType.recipientName.name", "person.2", "{{수신자이름}}"),
        new DataNodeType("cc_emails", DataNodeCategory.CurrentRecipient, "wf.dataNodeType.ccEmails.name", "person.2.badge.key", "{{참조}}"),
        new DataNodeType("bcc_emails", DataNodeCategory.CurrentRecipient, "wf.dataNodeType.bccEmails.name", "eye.slash", "{{숨은참조}}"),
        new DataNodeType("all_recipients", DataNodeCategory.CurrentRecipient, "wf.dataNodeType.allRecipients.name", "person.3", "{{전체수신자}}"),

        // 주제 템플릿 (7)
        new DataNodeType("subject_reply", DataNodeCategory.SubjectTemplate, "wf.dataNodeType.subjectReply.name", "arrowshape.turn.up.left", "Re: {{제목}}"),
        new DataNodeType("subject_forward", DataNodeCategory.SubjectTemplate, "wf.dataNodeType.subjectForward.name", "arrowshape.turn.up.forward", "Fwd: {{제목}}"),
        new DataNodeType("subject_reply_all", DataNodeCategory.SubjectTemplate, "wf.dataNodeType.subjectReplyAll.name", "arrowshape.turn.up.left.2", "Re: {{제목}}"),
        new DataNodeType("subject_original", DataNodeCategory.SubjectTemplate, "wf.dataNodeType.subjectOriginal.name", "text.alignleft", "{{제목}}"),
        new DataNodeType("subject_prefix_re", DataNodeCategory.SubjectTemplate, "wf.dataNodeType.subjectPrefixRe.name", "r.square", "Re: "),
        new DataNodeType("subject_prefix_fwd", DataNodeCategory.SubjectTemplate, "wf.dataNodeType.subjectPrefixFwd.name", "f.square", "Fwd: "),
        new DataNodeType("subject_clean", DataNodeCategory.SubjectTemplate, "wf.dataNodeType.subjectClean.name", "wand.and.stars", "{{깨끗한제목}}"),

        // 메일 보관함 (7)
        new DataNodeType("archive_all_mails", DataNodeCategory.MailArchive, "wf.dataNodeType.archiveAllMails.name", "tray.2.fill", "{{전체메일보관함}}"),
        new DataNodeType("archive_received", DataNodeCategory.MailArchive, "wf.dataNodeType.archiveReceivedMails.name", "tray.and.arrow.down.fill", "{{전체받은메일}}"),
        new DataNodeType("archive_sent", DataNodeCategory.MailArchive, "wf.dataNodeType.archiveSentMails.name", "tray.and.arrow.up.fill", "{{전체보낸메일}}"),
        new DataNodeType("archive_replied", DataNodeCategory.MailArchive, "wf.dataNodeType.archiveRepliedMails.name", "arrowshape.turn.up.left.fill", "{{답장메일}}"),
        new DataNodeType("archive_forwarded", DataNodeCategory.MailArchive, "wf.dataNodeType.archiveForwardedMails.name", "arrowshape.turn.up.forward.fill", "{{포워딩메일}}"),
        new DataNodeType("archive_shared", DataNodeCategory.MailArchive, "wf.dataNodeType.archiveSharedMails.name", "square.and.arrow.up.fill", "{{공유메일}}"),
        new DataNodeType("archive_draft", DataNodeCategory.MailArchive, "wf.dataNodeType.archiveDraftMails.name", "doc.badge.ellipsis", "{{임시저장메일}}"),

        // 히스토리 (5)
        new DataNodeType("thread_history", DataNodeCategory.History, "wf.dataNodeType.threadHistory.name", "bubble.left.and.bubble.right", "{{스레드기록}}"),
        new DataNodeType("thread_full_history", DataNodeCategory.History, "wf.dataNodeType.threadFullHistory.name", "doc.on.doc.fill", "{{스레드전체}}"),
        new DataNodeType("sender_history", DataNodeCategory.History, "wf.dataNodeType.senderHistory.name", "clock.arrow.circlepath", "{{발신자대화기록}}"),
        new DataNodeType("recent_replies", DataNodeCategory.History, "wf.dataNodeType.recentReplies.name", "arrowshape.turn.up.left", "{{최근답장}}"),
        new DataNodeType("recent_sent", DataNodeCategory.History, "wf.dataNodeType.recentSent.name", "paperplane", "{{최근발송}}"),

        // 조직 대화창 (4)
        new DataNodeType("organization_name", DataNodeCategory.Context, "wf.dataNodeType.organizationName.name", "building.2", "{{조직이름}}"),
        new DataNodeType("organization_domain", DataNodeCategory.Context, "wf.dataNodeType.organizationDomain.name", "network", "{{조직도메인}}"),
        new DataNodeType("organization_history", DataNodeCategory.Context, "wf.dataNodeType.organizationHistory.name", "building.columns", "{{조직대화기록}}"),
        new DataNodeType("related_contacts", DataNodeCategory.Context, "wf.dataNodeType.relatedContacts.name", "person.crop.rectangle.stack", "{{연관연락처}}"),

        // 시스템 (8)
        new DataNodeType("current_date", DataNodeCategory.System, "wf.dataNodeType.currentDate.name", "calendar.badge.clock", "{{오늘날짜}}"),
        new DataNodeType("current_time", DataNodeCategory.System, "wf.dataNodeType.currentTime.name", "clock.fill", "{{현재시간}}"),
        new DataNodeType("current_datetime", DataNodeCategory.System, "wf.dataNodeType.currentDateTime.name", "calendar.badge.plus", "{{현재날짜시간}}"),
        new DataNodeType("my_email", DataNodeCategory.System, "wf.dataNodeType.myEmail.name", "at", "{{내이메일}}"),
        new DataNodeType("my_name", DataNodeCategory.System, "wf.dataNodeType.myName.name", "person.crop.circle", "{{내이름}}"),
        new DataNodeType("attachment_names", DataNodeCategory.System, "wf.dataNodeType.attachmentNames.name", "paperclip", "{{첨부파일목록}}"),
        new DataNodeType("attachment_count", DataNodeCategory.System, "wf.dataNodeType.attachmentCount.name", "number.square", "{{첨부파일수}}"),
        new DataNodeType("has_attachment", DataNodeCategory.System, "wf.dataNodeType.hasAttachment.name", "paperclip.badge.ellipsis", "{{첨부파일여부}}")
    };

    /// <summary>검색어로 목록을 거른다. 검색어 앞의 '/'는 무시한다.</summary>
    public static IReadOnlyList<DataNodeType> Filter(string? query)
    {
        // A null, empty or whitespace-only query returns the AllCases instance itself rather than
        // a new list, so callers get the shared read-only array back.
        if (string.IsNullOrWhiteSpace(query)) return AllCases;
        // TrimStart removes every leading slash, so "//제목" becomes "제목". Leading spaces are not
        // trimmed, so " /제목" keeps both the space and the slash and is matched as is. A query of
        // only slashes, such as "/", leaves an empty string, which every name and placeholder
        // contains, so the result is a new list holding all 48 entries. A query of "re" matches,
        // case-insensitively, at least the three subject entries whose placeholders begin with
        // "Re:", plus any entry whose localized name contains it. Name matching depends on the
        // current localization, while placeholder matching does not.
        var q = query.TrimStart('/');
        return AllCases
            .Where(t => t.DisplayName.Contains(q, StringComparison.OrdinalIgnoreCase)
                     || t.Placeholder.Contains(q, StringComparison.OrdinalIgnoreCase))
            .ToList();
    }
}
