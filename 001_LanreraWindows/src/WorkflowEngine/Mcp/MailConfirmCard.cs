using Lanrera.Windows.Utilities;
using Lanrera.Windows.WorkflowEngine.Core;
using Lanrera.Windows.WorkflowEngine.Mcp.Tools;
using System.Globalization;
using System.Security.Cryptography;

namespace Lanrera.Windows.WorkflowEngine.Mcp;

/// <summary>
/// 인증 메일을 실행하기 직전에 사이드바에 보여 줄 확인 카드(§9.5).
/// 문장으로 조립한 문구는 쓰지 않는다. downstream 본문이 그걸 그대로 받아
/// "사용자가 본 것"이라고 다시 말하는 경로를 만들기 때문이다. 필드로만 담는다.
///
/// 도메인 검사·통계는 LLM·네트워크·파일을 건드리지 않는다. 첨부의 내용물은
/// await 밖 스레드에서 해시로 묶는다(<see cref="DigestAttachmentsAsync"/>).
/// </summary>
public sealed record MailConfirmCard
{
    /// <summary>본문 앞부분만 보여 준다(§9.5). 나머지는 "잘려서 표시".</summary>
    public const int BodyHeadChars = 300;

    /// <summary>대상 메일 제목/발신자는 3개까지만 보여 준다(§9.5).</summary>
    public const int SampleCount = 3;

    public MailCardKind Kind { get; init; }

    /// <summary>발송 경로(Send일 때만).</summary>
    public MailSendVia Via { get; init; }

    public IReadOnlyList<MailCardAddress> To { get; init; } = Array.Empty<MailCardAddress>();
    public IReadOnlyList<MailCardAddress> Cc { get; init; } = Array.Empty<MailCardAddress>();
    public IReadOnlyList<MailCardAddress> Bcc { get; init; } = Array.Empty<MailCardAddress>();

    public string Subject { get; init; } = string.Empty;

    /// <summary>본문 전체. head/clipped는 화면용 파생.</summary>
    public string Body { get; init; } = string.Empty;

    public int AttachmentCount { get; init; }

    /// <summary>
    /// 대상 메일의 송수신 주소. 답장/전달이 누구에게 가는지 한눈에 보인다.
    /// </summary>
    public IReadOnlyList<string> ThreadAddresses { get; init; } = Array.Empty<string>();

    /// <summary>수신자 주소가 검토된 본문 밖에서 나왔는지(§9.5).</summary>
    public bool AfterOutsideContent { get; init; }

    /// <summary>true면 사용자가 이미 본 것과 다르다(§9.5). 카드를 만든 시점에는 항상 false.</summary>
    public bool ChangedSinceShown { get; init; }

    /// <summary>카드를 만들 수 없었다(MCP 미설정 등). 사용자에게 그렇게 드러낸다.</summary>
    public bool Unavailable { get; init; }

    // --- 관리(Manage) 전용 ---

    public MailManageAction Action { get; init; }

    /// <summary>영향받는 메일 수. exactOnly면 요청한 ID 수, 아니면 찾은 메일 수.</summary>
    public int Count { get; init; }

    /// <summary>선언한 후보 중 찾지 못한 것(exactOnly일 때). exactOnly가 아니면 0이다.</summary>
    public int NotFound { get; init; }

    /// <summary>우리가 해석한 대상. "짐작으로 지우지 않는다"(§1.8)를 사용자 쪽에서도 확인한다.</summary>
    public IReadOnlyList<MailCardSample> Samples { get; init; } = Array.Empty<MailCardSample>();

    /// <summary>검색/처리가 붙는 MCP 계정(§9.5 그대로 보여 준다).</summary>
    public string? SenderAccount { get; set; }

    /// <summary>실행 단계가 MCP 쪽에 보낼 본문. 없으면 <see cref="Body"/>를 쓴다.</summary>
    public string? ExecBody { get; set; }

    /// <summary>실행 단계가 쓸 대상(Send). 보내는 메일의 승인 범위(<see cref="ApprovalScope"/>)가 된다.</summary>
    public string? ExecTarget { get; set; }

    /// <summary>첨부 내용 해시(<see cref="DigestAttachmentsAsync"/>). 첨부가 있는데 비어 있으면 승인을 묶지 않는다.</summary>
    public string? AttachmentDigest { get; set; }

    /// <summary>실행 단계가 명령에 쓸 대상 ID(Manage). 필터 매칭과 개수는 다른 개념이다
    /// ("검색 N건"과 "처리 N건"은 같은 수가 아니다) — 카드도 실제 실행에 넘길 ID를 따로 계산한다.</summary>
    public IReadOnlyList<string> TargetIds { get; init; } = Array.Empty<string>();

    /// <summary>
    /// 사람이 읽는 본문 앞부분(<see cref="BodyHeadChars"/>). 서명에 들어가는 fingerprint와는
    /// 다르다 — 카드에는 앞부분만 보이지만 승인은 본문 전체에 묶인다. fingerprint는 Body 전체.
    /// </summary>
    public string BodyHead => TextClip.Prefix(Body, BodyHeadChars);

    /// <summary>본문이 잘려서 보였는지(사람에게 감추지 않는다, §9.5).</summary>
    public bool BodyClipped => BodyHead.Length < Body.Length;

    public IEnumerable<MailCardAddress> AllRecipients => To.Concat(Cc).Concat(Bcc);

    public int RecipientCount => To.Count + Cc.Count + Bcc.Count;

    /// <summary>
    /// 처음 보내는 주소 개수(§9.1.2).
    /// </summary>
    public int FirstTimeCount => AllRecipients.Count(a => a.IsFirstTime);

    /// <summary>
    /// 발송 확인 카드를 만든다. 주소는 앞뒤 공백을 지우고 대소문자 무시로 중복을 뺀다.
    ///
    /// <paramref name="screen"/>은 본문이 검토한 수신자 집합이다. 넘기면 그 안에 없는 주소를
    /// NotOnScreen으로 표시하고, 넘기지 않으면 표시하지 않는다.
    /// </summary>
    public static MailConfirmCard ForSend(
        MailSendVia via,
        IEnumerable<string> to, IEnumerable<string> cc, IEnumerable<string> bcc,
        string subject, string body, int attachments,
        IEnumerable<string>? thread = null,
        (IEnumerable<string> To, IEnumerable<string> Cc, IEnumerable<string> Bcc)? screen = null)
    {
        var card = new MailConfirmCard
        {
            Kind = MailCardKind.Send,
            Via = via,
            To = Addresses(to, screen?.To),
            Cc = Addresses(cc, screen?.Cc),
            Bcc = Addresses(bcc, screen?.Bcc),
            Subject = (subject ?? string.Empty).Trim(),
            Body = (body ?? string.Empty).Trim(),
            AttachmentCount = Math.Max(0, attachments),
            ThreadAddresses = Clean(thread),
        };

        return card;

        static IReadOnlyList<MailCardAddress> Addresses(IEnumerable<string> values, IEnumerable<string>? onScreen)
        {
            // 본문이 준 값 집합(screen 트리플)을 받은 경우에만 미검토 표시를 매긴다.
            var shown = onScreen is null ? null : new HashSet<string>(Clean(onScreen), StringComparer.OrdinalIgnoreCase);
            // NotOnScreen is set only when a screen set was passed; with no screen every address
            // is false, not flagged.
            return Clean(values).Select(a => new MailCardAddress(a, false, shown is not null && !shown.Contains(a))).ToList();
        }
    }

    /// <summary>보낼 수 없음(§9.5). 실행 단계가 다시 확인하지 않고 막을 수 있는지는
    /// <see cref="Unavailable"/>로 드러낸다.</summary>
    public static MailConfirmCard UnavailableSend(MailSendVia via) => new()
    {
        Kind = MailCardKind.Send,
        Via = via,
        Unavailable = true,
    };

    /// <summary>관리 카드를 만들 수 없음(§9.5).</summary>
    public static MailConfirmCard UnavailableManage(MailManageAction action, int count) => new()
    {
        Kind = MailCardKind.Manage,
        Action = action,
        Count = count,
        Unavailable = true,
    };

    /// <summary>
    /// 관리 확인 카드를 만든다. 대상 메일을 MCP에서 읽어 ID·계정·샘플을 채운다.
    /// exactOnly면 찾지 못한 ID만큼 <see cref="NotFound"/>에 센다.
    /// </summary>
    public static async Task<MailConfirmCard> ForManageAsync(
        IMcpMailCommandService? mail, IReadOnlyList<string> ids, MailManageAction action, bool exactOnly)
    {
        // With no service or no ids the card is marked unavailable and no fetch is made; Count
        // still reports the requested number.
        if (mail is null || ids.Count == 0) return UnavailableManage(action, ids.Count);

        // The default token means the fetch cannot be cancelled from here.
        var fetched = await mail.FetchEmailsAsync(ids, default).ConfigureAwait(false);
        IReadOnlyList<McpMailRef> targets;
        int count;
        var notFound = 0;
        if (exactOnly)
        {
            targets = McpMailHelper.ExactOnly(ids, fetched, out var missing);
            // In exact mode Count is the requested id count, so missing ids still show in the
            // total and NotFound.
            count = ids.Count;
            notFound = missing.Count;
        }
        else
        {
            targets = fetched;
            count = fetched.Count;
        }

        return new MailConfirmCard
        {
            Kind = MailCardKind.Manage,
            Action = action,
            Count = count,
            NotFound = notFound,
            TargetIds = targets.Select(m => m.Id).ToList(),
            SenderAccount = string.Join(",", NormalizedSet(targets.Select(m => m.AccountEmail))),
            Samples = targets.Take(SampleCount).Select(m => new MailCardSample(
                (m.Subject ?? string.Empty).Trim(),
                (string.IsNullOrWhiteSpace(m.SenderName) ? m.SenderEmail ?? string.Empty : m.SenderName).Trim())).ToList(),
        };
    }

    /// <summary>선언값을 관리 작용으로 바꾼다. 모르는 값이면 null이다.</summary>
    public static MailManageAction? ManageActionOf(string? raw) => raw switch
    {
        "delete" => MailManageAction.Delete,
        "archive" => MailManageAction.Archive,
        "mark_read" => MailManageAction.MarkRead,
        "mark_unread" => MailManageAction.MarkUnread,
        "flag" => MailManageAction.Flag,
        "unflag" => MailManageAction.Unflag,
        _ => null,
    };

    /// <summary>
    /// Builds at most two entries, sender then the raw To string, skipping blank ones; the To value
    /// is kept as given, not split.
    /// </summary>
    public static IReadOnlyList<string> ThreadOf(McpMailRef email)
    {
        var thread = new List<string>(2);
        if (!string.IsNullOrWhiteSpace(email.SenderEmail)) thread.Add(email.SenderEmail);
        if (!string.IsNullOrWhiteSpace(email.ToRecipients)) thread.Add(email.ToRecipients);
        return thread;
    }

    /// <summary>
    /// 수신자를 아는 주소 기준으로 다시 분류한다(Send 카드만). Body는 판정에 쓰지 않는다
    /// (§9.1「본문 안의 이메일 주소를 권한으로 삼지 않는다」). 판정이 없는 주소는 처음 보내는 주소로 본다.
    /// </summary>
    public MailConfirmCard Classified(KnownAddresses? known)
    {
        // Manage and unavailable cards have no recipients to classify, so the same instance is
        // returned.
        if (Kind != MailCardKind.Send || Unavailable) return this;

        IReadOnlyList<MailCardAddress> Classify(IReadOnlyList<MailCardAddress> list)
        {
            return list.Select(a =>
            {
                var verdicts = FirstTimeRecipientTool.Classify(new[] { a.Address }, known);
                // An address with no verdict counts as first-time, so an unknown classifier result
                // never hides a new recipient.
                return a with { IsFirstTime = verdicts.Count == 0 || verdicts.Any(v => v.IsFirstTime) };
            }).ToList();
        }

        return this with { To = Classify(To), Cc = Classify(Cc), Bcc = Classify(Bcc) };
    }

    /// <summary>
    /// 사용자에게 보여 준 것이 바뀌었는지 가늠하기 위한 재료(§9.5). 같은 입력이면 항상 같은
    /// 문자열이고, 조금이라도 다르면 다른 문자열이다. 승인이 묶이는 경계 자체는 아니다 — 그건
    /// <see cref="ApprovalFieldsOrNull"/>이다.
    /// </summary>
    public string Fingerprint
    {
        get
        {
            var b = new System.Text.StringBuilder();
            // Kind and Unavailable lead the string so a send and a manage card can never share a
            // fingerprint.
            b.Append(Kind).Append('\u001F').Append(Unavailable ? 1 : 0).Append('\u001F');
            if (Kind == MailCardKind.Send)
            {
                b.Append(Via).Append('\u001F');
                foreach (var a in new[] { To, Cc, Bcc })
                {
                    // Addresses are lowercased so case-only changes do not alter the fingerprint;
                    // the unit and record separators keep field boundaries unambiguous, e.g.
                    // "a","bc" differs from "ab","c".
                    b.Append(string.Join("\u001E", a.Select(a => a.Address.ToLowerInvariant())));
                    b.Append('\u001F');
                }
                b.Append(Subject).Append('\u001F').Append(Body).Append('\u001F').Append(AttachmentCount);
                b.Append('\u001F').Append(SenderAccount).Append('\u001F').Append(ExecBody).Append('\u001F')
                 .Append(ExecTarget).Append('\u001F').Append(AttachmentDigest);
            }
            else
            {
                b.Append(Action).Append('\u001F').Append(Count).Append('\u001F').Append(NotFound).Append('\u001F');
                b.Append(string.Join("\u001E", Samples.Select(s => s.Subject + "\u001D" + s.Sender)));
                b.Append('\u001F').Append(string.Join("\u001E", TargetIds));
            }
            return b.ToString();
        }
    }

    /// <summary>
    /// 로그에 남길 모양. 제목·본문 내용은 넣지 않는다 —
    /// 사용자가 입력한 값이 로그에 그대로 쌓이지 않게 한다.
    /// </summary>
    public string LogShape
    {
        get
        {
            if (Kind != MailCardKind.Send)
                return $"manage action={Action} count={Count} notFound={NotFound} samples={Samples.Count} outside={(AfterOutsideContent ? 1 : 0)} unavailable={(Unavailable ? 1 : 0)}";
            // Counts only; subject and body text are left out and body is reported by length.
            return $"send via={Via} rcpt={RecipientCount}(to={To.Count},cc={Cc.Count},bcc={Bcc.Count}) first={FirstTimeCount} notOnScreen={AllRecipients.Count(a => a.NotOnScreen)} " +
                   $"outside={(AfterOutsideContent ? 1 : 0)} attach={AttachmentCount} body={Body.Length}자 unavailable={(Unavailable ? 1 : 0)}";
        }
    }

    /// <summary>승인을 묶어 둘 필드들(§9.6 #1). 카드 필드만으로는 정할 수 없을 때 null.
    /// <see cref="Fingerprint"/>는 사람에게 보여 줄 재료이고 승인 필드는 별개다(§8.2).</summary>
    internal IReadOnlyList<KeyValuePair<ApprovalField, string>>? ApprovalFieldsOrNull()
    {
        string Set(IEnumerable<MailCardAddress> list) => string.Join("\u001E",
            NormalizedSet(list.Select(c => c.Address)));

        // Without an account there is nothing to bind to, so an empty or whitespace SenderAccount
        // yields null for both kinds, before the attachment check.
        if (Unavailable || string.IsNullOrWhiteSpace(SenderAccount)) return null;

        if (Kind == MailCardKind.Send)
        {
            // 첨부가 있는데 내용 해시가 없으면 승인을 묶지 않는다.
            if (AttachmentCount > 0 && string.IsNullOrEmpty(AttachmentDigest)) return null;
            return new KeyValuePair<ApprovalField, string>[]
            {
                F(ApprovalField.Account, SenderAccount.Trim().ToLowerInvariant()),
                F(ApprovalField.To, Set(To)), F(ApprovalField.Cc, Set(Cc)), F(ApprovalField.Bcc, Set(Bcc)),
                F(ApprovalField.Subject, Subject),
                F(ApprovalField.Body, ExecBody ?? Body),
                F(ApprovalField.Attachments, AttachmentCount.ToString(CultureInfo.InvariantCulture) + "\u001F" + AttachmentDigest),
                F(ApprovalField.Target, ExecTarget),
            };
        }

        // Manage approval binds only when every declared target resolved; any NotFound, or no ids
        // at all, leaves it unbound. Ids are sorted ordinally so fetch order never changes the
        // bound value.
        if (TargetIds.Count == 0 || NotFound > 0) return null;
        return new KeyValuePair<ApprovalField, string>[]
        {
            F(ApprovalField.Account, SenderAccount),
            F(ApprovalField.Action, Action.ToString()),
            F(ApprovalField.Target, string.Join("\u001E", TargetIds.OrderBy(i => i, StringComparer.Ordinal))),
        };
    }

    /// <summary>승인이 묶이는 대상을 ProcessInstance에 남길 모양(§8.2). 보내는 메일은 초안 경로.</summary>
    internal string ApprovalScope => Kind == MailCardKind.Send ? (ExecTarget ?? string.Empty) : Action.ToString();

    /// <summary>첨부 목록을 해시 재료(로컬 경로와 메일·파일 식별 문자열)로 바꾼다.</summary>
    public static IReadOnlyList<MailAttachmentRef> RefsOf(string? emailId, IEnumerable<McpAttachment> attachments)
        => attachments.Select(a => new MailAttachmentRef(
            a.LocalPath, null,
            string.Join("\u001E", emailId, a.Filename, a.Size, a.PartId, a.MimeType))).ToList();

    /// <summary>첨부마다 데이터·파일 내용·식별 문자열 순으로 해시를 내고, 정렬해 하나로 묶는다.
    /// 첨부가 없으면 빈 문자열, 읽지 못하면 null.</summary>
    public static async Task<string?> DigestAttachmentsAsync(IReadOnlyList<MailAttachmentRef> refs)
    {
        // No attachments gives an empty string, which differs from null (could not read); the
        // approval check treats empty as missing only when AttachmentCount is above zero.
        if (refs.Count == 0) return string.Empty;
        try
        {
            return await Task.Run(() =>
            {
                var digests = new List<string>(refs.Count);
                foreach (var att in refs)
                {
                    // Order per attachment is data, then file contents, then identity string; one
                    // entry with none of these makes the whole digest null, not a partial hash.
                    // Empty data falls through to the path.
                    if (att.Data is { Length: > 0 } bytes) { digests.Add(Convert.ToHexString(SHA256.HashData(bytes))); continue; }
                    if (!string.IsNullOrEmpty(att.Path))
                    { using var fs = File.OpenRead(att.Path); digests.Add(Convert.ToHexString(SHA256.HashData(fs))); continue; }
                    if (!string.IsNullOrEmpty(att.Identity)) { digests.Add(Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(att.Identity)))); continue; }
                    return null;
                }
                // Per-attachment hashes are sorted so the same set in any order gives one digest,
                // e.g. files A,B and B,A hash alike.
                digests.Sort(StringComparer.Ordinal);
                return Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(string.Join(",", digests))));
            }).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Only the exception type name is logged, never the path or message, so file names
            // stay out of the log.
            Serilog.Log.Warning("[확인카드] 첨부 내용을 읽지 못함 — 승인을 기억하지 않는다 attachments={Count} kind={Kind}",
                refs.Count, ex.GetType().Name);
            return null;
        }
    }

    /// <summary>
    /// Empty entries are dropped and the result is ordinal-sorted, so the same set always joins to
    /// the same string.
    /// </summary>
    private static IReadOnlyList<string> NormalizedSet(IEnumerable<string> values)
        => values.Select(v => (v ?? string.Empty).Trim().ToLowerInvariant())
            .Where(v => v.Length > 0).Distinct(StringComparer.Ordinal).OrderBy(v => v, StringComparer.Ordinal).ToList();

    /// <summary>
    /// Keeps first-seen order and first spelling; later duplicates differing only in case are
    /// dropped. Null input gives an empty list.
    /// </summary>
    private static IReadOnlyList<string> Clean(IEnumerable<string>? values)
    {
        var list = new List<string>();
        if (values is null) return list;
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var value in values)
        {
            var trimmed = (value ?? string.Empty).Trim();
            if (trimmed.Length > 0 && seen.Add(trimmed)) list.Add(trimmed);
        }
        return list;
    }

    /// <summary>
    /// Null values become empty strings so every approval field carries a non-null value.
    /// </summary>
    internal static KeyValuePair<ApprovalField, string> F(ApprovalField field, string? value)
        => new(field, value ?? string.Empty);
}
