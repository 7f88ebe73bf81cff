using System;
using System.Collections.Generic;
using System.Linq;
using MimeKit;

namespace Lanrera.Windows.EmailLogic;

/// <summary>
/// One outbound message ready to go through the server: recipient checks, the signature
/// append, the outbox payload round trip and the MIME build over plain `MimeKit`.
/// </summary>
public sealed record MailSendRequest
{
    public string From { get; init; } = string.Empty;
    public string? FromName { get; init; }
    public IReadOnlyList<string> To { get; init; } = [];
    public IReadOnlyList<string> Cc { get; init; } = [];
    public IReadOnlyList<string> Bcc { get; init; } = [];
    public IReadOnlyList<string>? ReplyTo { get; init; }
    public string Subject { get; init; } = string.Empty;
    public string? HtmlBody { get; init; } = string.Empty;
    public string? PlainBody { get; init; }
    public IReadOnlyList<MailSendAttachment> Attachments { get; init; } = [];
    public IReadOnlyList<MailSendInlineAttachment> InlineAttachments { get; init; } = [];
    public string? OriginDraftId { get; init; }
    public DateTime? ScheduledAt { get; init; }
    public string? InReplyTo { get; init; }
    public IReadOnlyList<string>? References { get; init; }
    public string? InReplyToRfc { get; init; }
    /// Guid-generated per instance unless set.
    public string ClientId { get; init; } = Guid.NewGuid().ToString();
    /// The outbox-row dedupe token (empty = no key).
    public string DedupeKey { get; init; } = string.Empty;
    public string? MessageId { get; init; }
    public IReadOnlyList<OffloadedFile> OffloadedFiles { get; init; } = [];
    // outbox retry counter, persisted per request.
    public int RetryCount { get; init; }
    // attachments known lost before this attempt; counted as dropped attachments.
    public int MissingAttachments { get; init; }

    /// The first invalid address across the three recipient lists (trimmed); null when every
    /// address is sendable.
    public string? FirstInvalidRecipient() =>
        FirstInvalidAddress(To) ?? FirstInvalidAddress(Cc) ?? FirstInvalidAddress(Bcc);

    /// A sendable mailbox: empty passes, otherwise it must parse as a MimeKit mailbox address.
    public static bool IsSendableAddress(string? raw)
    {
        var a = raw?.Trim();
        // Empty or whitespace-only input passes, so blank list entries never block a send; TryAdd
        // skips them when the message is built.
        return string.IsNullOrEmpty(a) || MailboxAddress.TryParse(a, out _);
    }

    /// <summary>
    /// The value returned is the trimmed address, not the raw entry.
    /// </summary>
    public static string? FirstInvalidAddress(IEnumerable<string>? addresses) =>
        addresses?.Select(a => a?.Trim()).FirstOrDefault(a => !IsSendableAddress(a));

    /// First hidden/invisible character in the outbound user text (subject + bodies + recipients).
    /// Null = clean.
    public HiddenInfoHit? FirstHiddenInfo() => HiddenInfoGuard.FirstHit(
        Subject, HtmlBody, PlainBody, To.Concat(Cc).Concat(Bcc));

    /// The retry bump returns a new record.
    public MailSendRequest WithRetryCount(int retryCount) => this with { RetryCount = retryCount };

    public MailSendRequest WithBodyAndAttachments(
        string? html, IReadOnlyList<MailSendAttachment>? attachments) =>
        this with { HtmlBody = html, Attachments = attachments! };

    /// Appends the product signature to the HTML and plain bodies.
    public MailSendRequest WithLanreraSignature() => this with
    {
        HtmlBody = MailTransportUtils.AppendSignature(
            HtmlBody,
            "<br><br><p style=\"color: #999; font-size: 12px; margin: 0;\">Sent with <a href=\"https://www.sender-app.example/\" style=\"color: #666; text-decoration: none;\">Lanrera</a></p>"),
        PlainBody = MailTransportUtils.AppendPlainSignature(PlainBody),
    };

    /// The persisted outbox shape. Inline attachments are written after the plain ones with
    /// their content id and the inline flag.
    public OutboxPayload ToPayload() => new()
    {
        AccountEmail = From,
        From = From,
        To = To.ToList(),
        Cc = Cc.ToList(),
        Bcc = Bcc.ToList(),
        ReplyTo = ReplyTo?.ToList(),
        Subject = Subject,
        HtmlBody = HtmlBody,
        PlainBody = PlainBody,
        Attachments = Attachments.Select(a => new OutboxAttachmentRef { Data = a.Data, Filename = a.Filename })
            .Concat(InlineAttachments.Select(i => new OutboxAttachmentRef { Data = i.Data, Filename = i.Filename, ContentId = i.ContentId, Inline = true }))
            .ToList(),
        OriginDraftId = OriginDraftId,
        ScheduledAt = ScheduledAt,
        InReplyTo = InReplyTo,
        References = References?.ToList(),
        InReplyToRfc = InReplyToRfc,
        ClientId = ClientId,
        DedupeKey = string.IsNullOrEmpty(DedupeKey) ? null : DedupeKey,
        MessageId = MessageId,
        // the counter is always written, including 0; the missing count only when positive.
        RetryCount = RetryCount,
        MissingAttachments = MissingAttachments > 0 ? MissingAttachments : null,
    };

    /// Decode of a persisted payload: inline attachments (inline flag + non-empty content id)
    /// are split back out, refs whose blob is missing are counted instead of added.
    public static MailSendRequest FromPayload(OutboxPayload p)
    {
        var atts = new List<MailSendAttachment>();
        var inl = new List<MailSendInlineAttachment>();
        // A negative persisted count is clamped to 0 before blob-missing refs are added, so a bad
        // row cannot cancel out real losses.
        var missing = Math.Max(0, p.MissingAttachments ?? 0);
        foreach (var att in p.Attachments)
        {
            if (att.BlobMissing)
            {
                // A ref whose blob is gone is counted here and later reported through AddMissing
                // as a dropped attachment, instead of being sent with no data.
                missing++;
                continue;
            }
            // An inline ref without a content id could not be referenced from the HTML, so it is
            // kept as a plain attachment instead of being lost.
            if (att.Inline && !string.IsNullOrEmpty(att.ContentId))
                inl.Add(new MailSendInlineAttachment(att.Data, att.Filename, att.ContentId ?? string.Empty));
            else
                atts.Add(new MailSendAttachment(att.Data, att.Filename));
        }
        return new MailSendRequest
        {
            From = p.From,
            To = p.To,
            Cc = p.Cc,
            Bcc = p.Bcc,
            ReplyTo = p.ReplyTo,
            Subject = p.Subject,
            HtmlBody = p.HtmlBody,
            PlainBody = p.PlainBody,
            Attachments = atts,
            InlineAttachments = inl,
            OriginDraftId = p.OriginDraftId,
            ScheduledAt = p.ScheduledAt,
            InReplyTo = p.InReplyTo,
            References = p.References,
            InReplyToRfc = p.InReplyToRfc,
            ClientId = p.ClientId,
            DedupeKey = p.DedupeKey ?? string.Empty,
            MessageId = p.MessageId,
            RetryCount = p.RetryCount ?? 0,
            MissingAttachments = missing,
        };
    }

    /// MIME build — `issues` carries the counts of dropped attachments, inline parts,
    /// addresses and headers. A display name on a parseable From address becomes
    /// "Name <address>"; otherwise the raw From address is parsed on its own.
    public MimeMessage BuildMimeMessage() => BuildMimeMessage(out _);

    public MimeMessage BuildMimeMessage(out MimeBuildIssues issues)
    {
        var addrDropped = 0;
        var dateDropped = 0;

        var message = new MimeMessage();
        // The display name is used only when From parses on its own; otherwise the raw From goes
        // through TryAdd and is counted as a dropped address on failure, with FromName ignored.
        if (!string.IsNullOrWhiteSpace(FromName) &&
            MailboxAddress.TryParse(From?.Trim() ?? string.Empty, out var mailbox))
            message.From.Add(new MailboxAddress(FromName.Trim(), mailbox.Address));
        else if (!TryAdd(message.From, From, "from", 0, 1)) addrDropped++;
        AddAll(message.To, To, "to", ref addrDropped);
        AddAll(message.Cc, Cc, "cc", ref addrDropped);
        AddAll(message.Bcc, Bcc, "bcc", ref addrDropped);
        if (ReplyTo is { } rt)
            AddAll(message.ReplyTo, rt, "replyTo", ref addrDropped);
        message.Subject = Subject ?? string.Empty;
        // explicit Message-ID, brackets stripped; an unparseable one is counted + logged and
        // MimeKit's own identifier stays.
        if (!string.IsNullOrEmpty(MessageId))
        {
            // MimeKit wants the id without angle brackets; trimming '<', '>' and spaces accepts
            // both framed and bare input.
            try { message.MessageId = MessageId!.Trim('<', '>', ' '); }
            catch (Exception ex)
            {
                // Header failures share the dateDropped counter, so its total covers Message-ID,
                // threading and client id failures, not dates alone.
                dateDropped++;
                Serilog.Log.Warning(ex,
                    "[MailSend/MIME] Message-ID 형식 거부 — MimeKit 이 새 값을 만든다(보낸함 rfc 대조가 어긋날 수 있음) len={Len} cid={Cid}",
                    MessageId?.Length ?? 0, ClientId);
            }
        }
        // A blank InReplyTo falls back to InReplyToRfc; whitespace-only counts as blank.
        var inReply = string.IsNullOrWhiteSpace(InReplyTo) ? InReplyToRfc : InReplyTo;
        var inReplyTo = inReply?.Trim();
        var references = (References ?? [])
            .Select(r => r?.Trim())
            .Where(r => !string.IsNullOrEmpty(r))
            .Select(r => r!)
            .ToList();
        // With no usable References, the RFC parent id becomes the single reference, so a reply
        // still threads in clients that read only References.
        if (references.Count == 0 && !string.IsNullOrWhiteSpace(InReplyToRfc))
            references.Add(InReplyToRfc.Trim());
        if (!string.IsNullOrEmpty(inReplyTo) || references.Count > 0)
        {
            // Both headers share one try: if a References token throws after In-Reply-To was set,
            // In-Reply-To stays on the message while later references are missing.
            try
            {
                if (!string.IsNullOrEmpty(inReplyTo)) message.InReplyTo = inReplyTo!;
                foreach (var r in references) message.References.Add(r);
            }
            catch (Exception ex)
            {
                // the thread link is cosmetic, so a bad token is dropped instead of failing the send.
                dateDropped++;
                Serilog.Log.Warning(ex,
                    "[MailSend/MIME] In-Reply-To/References 형식 거부 — 스레드 연결 없이 나간다 len={Len} refs={Refs} cid={Cid}",
                    inReplyTo?.Length ?? 0, references.Count, ClientId);
            }
        }
        if (!string.IsNullOrEmpty(ClientId))
        {
            try { message.Headers.Add("X-Lanrera-Client-ID", ClientId); }
            catch (Exception ex)
            {
                dateDropped++;
                Serilog.Log.Warning(ex,
                    "[MailSend/MIME] X-Lanrera-Client-ID 머리글 주입 실패 — 보낸함 중복 정리가 이 메일을 못 묶는다 cid={Cid}", ClientId);
            }
        }

        // HTML body plus an optional plain-text sibling
        var builder = new BodyBuilder { HtmlBody = HtmlBody ?? string.Empty };
        // An empty plain body is left out, so the message gets no empty text alternative.
        if (!string.IsNullOrEmpty(PlainBody)) builder.TextBody = PlainBody;
        var (attachDropped, dropped, first) = AddFileParts(builder, log: true);
        // Missing blobs are added after the part loops, so their description becomes first only
        // when no part failed to build.
        AddMissing(ref attachDropped, ref first);
        message.Body = builder.ToMessageBody();
        // Any nonzero count gives a populated issues value, so callers can compare against
        // MimeBuildIssues.None to spot a clean build.
        issues = (attachDropped + dropped + addrDropped + dateDropped == 0)
            ? MimeBuildIssues.None
            : new MimeBuildIssues(attachDropped, dropped, addrDropped, dateDropped, first);
        return message;
    }

    /// Pre-flight attachment audit: builds the parts into a throwaway builder without logging
    /// and reports the drops. Never throws — any exception returns `None`.
    public MimeBuildIssues CheckFileParts()
    {
        try
        {
            var (attachDropped, dropped, first) = AddFileParts(new BodyBuilder(), log: false);
            AddMissing(ref attachDropped, ref first);
            // Address and header counts stay 0 here because only file parts are checked; a result
            // of None can therefore still hide address problems.
            return (attachDropped + dropped) == 0
                ? MimeBuildIssues.None
                : new MimeBuildIssues(attachDropped, dropped, 0, 0, first);
        }
        catch (Exception ex)
        {
            // Returning None on an exception means a failed audit looks clean; the real build
            // still counts and logs its own drops.
            Serilog.Log.Warning(ex, "[MailSend/MIME] 첨부 사전 점검 예외 — 판정 없이 진행 cid={Cid}", ClientId);
            return MimeBuildIssues.None;
        }
    }

    /// The shared part loop: all inline parts first, then the plain attachments. Each failing
    /// part is counted (inline into `dropped`, attachments into `attachDropped`), the first
    /// failure is described, and with `log` each failure is logged.
    private (int attachDropped, int dropped, string? first) AddFileParts(BodyBuilder builder, bool log)
    {
        var attachDropped = 0;
        var dropped = 0;
        string? first = null;
        // Inline parts are added before attachments, so on a failure in both groups the inline
        // failure becomes the first description.
        var inlines = InlineAttachments?.Count ?? 0;
        for (var idx = 0; idx < inlines; idx++)
        {
            var ia = InlineAttachments![idx];
            try
            {
                // the content id is set with its '<'/'>' framing stripped.
                builder.LinkedResources.Add(LinkedResourceName(ia.Filename), ia.Data).ContentId =
                    ia.ContentId.Trim('<', '>', ' ');
            }
            catch (Exception ex)
            {
                dropped++;
                // Only the first failure across both loops is described; later failures only raise
                // the counts. Indexes are 1-based for the logs.
                first ??= $"inline {idx + 1}/{inlines} {ex.GetType().Name} file={FileShape(ia?.Filename)}";
                if (log)
                    Serilog.Log.Error(ex,
                        "[MailSend/MIME] 인라인 첨부 빌드 실패 — 이 메시지에서 빠진다 kind=inline idx={Idx}/{N} file={File} size={Size} contentId={ContentId} cid={Cid}",
                        idx + 1, inlines, FileShape(ia?.Filename), ia?.Data?.Length ?? -1, ContentIdTag(ia?.ContentId), ClientId);
            }
        }
        {
            var list = Attachments ?? [];
            var attachments = list.Count;
            for (var idx = 0; idx < attachments; idx++)
            {
                var att = list[idx];
                try
                {
                    builder.Attachments.Add(att.Filename, att.Data);
                }
                catch (Exception ex)
                {
                    attachDropped++;
                    first ??= $"attachment {idx + 1}/{attachments} {ex.GetType().Name} file={FileShape(att?.Filename)}";
                    if (log)
                        Serilog.Log.Error(ex,
                            "[MailSend/MIME] 첨부 빌드 실패 — 이 메시지에서 빠진다 kind=attachment idx={Idx}/{N} file={File} size={Size} cid={Cid}",
                            idx + 1, attachments, FileShape(att?.Filename), att?.Data?.Length ?? -1, ClientId);
                }
            }
        }
        return (attachDropped, dropped, first);
    }

    /// Lost attachment blobs count into attachDropped with their own description.
    private void AddMissing(ref int attachDropped, ref string? first)
    {
        // A zero or negative count adds nothing, matching ToPayload, which leaves the field out
        // unless it is positive.
        if (MissingAttachments <= 0) return;
        attachDropped += MissingAttachments;
        first ??= $"attachment missing {MissingAttachments} (outbox blob)";
    }

    /// The name for an inline resource: the basename (backslash treated as a separator too),
    /// ':' replaced with '_', trimmed. Falls back to "image" — never empty.
    internal static string LinkedResourceName(string name)
    {
        // Backslashes become '/' before GetFileName so a Windows path yields its leaf on any
        // platform, e.g. "C:\img\a:b.png" gives "a_b.png"; an empty leaf falls back to "image".
        var leaf = System.IO.Path.GetFileName((name ?? string.Empty).Replace('\\', '/'))
            .Replace(':', '_').Trim();
        return leaf.Length > 0 ? leaf : "image";
    }

    private void AddAll(InternetAddressList list, IReadOnlyList<string>? addresses, string field, ref int dropped)
    {
        if (addresses is null) return;
        for (var idx = 0; idx < addresses.Count; idx++)
        {
            var a = addresses[idx];
            if (!TryAdd(list, a, field, idx, addresses.Count))
                dropped++;
        }
    }

    private bool TryAdd(InternetAddressList list, string? address, string field, int idx, int n)
    {
        var str = address?.Trim();
        // Null, empty or whitespace-only entries are skipped as success, never counted as dropped,
        // matching IsSendableAddress.
        if (string.IsNullOrEmpty(str)) return true;
        try
        {
            // Parse may throw on malformed input; the address is then left out, counted by the
            // caller and logged only as a pseudonym with its shape.
            list.Add(MailboxAddress.Parse(str));
            return true;
        }
        catch (Exception ex)
        {
            // The raw address never reaches the log; AddressTag logs only a pseudonym and a shape.
            Serilog.Log.Warning(
                "[MailSend/MIME] 주소 파싱 실패 — 이 주소는 빠진다 field={Field} idx={Idx}/{N} addr={Addr} err={Err} cid={Cid}",
                field, idx + 1, n, AddressTag(str), ex.GetType().Name, ClientId);
            return false;
        }
    }

    /// Privacy-safe log tags. Never throw — a presentation helper must not break the caller.
    private static string FileShape(string? name)
    {
        try
        {
            // Every tag helper catches everything and returns "?", so building a log line can
            // never turn a dropped part into a failed send.
            return Lanrera.Windows.ViewModels.LogPrivacy.ShapeFiles(new[] { name });
        }
        catch
        {
            return "?";
        }
    }

    private static string ContentIdTag(string? contentId)
    {
        try
        {
            return string.IsNullOrEmpty(contentId) ? "-" : Lanrera.Windows.ViewModels.LogPrivacy.Pseudonym(contentId);
        }
        catch
        {
            return "?";
        }
    }

    private static string AddressTag(string? address)
    {
        try
        {
            return $"{Lanrera.Windows.ViewModels.LogPrivacy.Pseudonym(address)}({Lanrera.Windows.ViewModels.LogPrivacy.Shape(address)})";
        }
        catch
        {
            return "?";
        }
    }
}
