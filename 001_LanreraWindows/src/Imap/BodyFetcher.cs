/*
 * Downloads one message's body parts over IMAP and saves them to the account's local store.
 * ExtractAllParts flattens the server's MIME body structure into PartInfo records with dotted part
 * numbers, and the three Filter methods split those into body text, inline images and attachments.
 * FetchAndPersistAsync downloads the parts inside the connection gate, then writes the body row,
 * the attachment rows and a snippet-bearing subject in a single save. Attachment bytes are
 * downloaded only for Foreground requests, and blobs over 1 MiB go to a file instead of the
 * database.
 */
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using MailKit;
using Microsoft.EntityFrameworkCore;
using MimeKit;
using MimeKit.IO;
using Lanrera.Windows.Core;
using Lanrera.Windows.Data;
using Lanrera.Windows.Logger;
using Lanrera.Windows.Models;

namespace Lanrera.Windows.Imap;

public sealed class BodyFetcher
{
    private readonly PersistenceController _persistence;
    private readonly AppPaths _paths;
    private readonly ImapLogger _log;
    /// <summary>
    /// Allows at most four FetchAndPersistAsync calls on this instance to run at once; each call
    /// waits here before touching the folder and releases in its finally block.
    /// </summary>
    private readonly SemaphoreSlim _concurrency = new(4);

    public BodyFetcher(PersistenceController persistence, AppPaths paths, ImapLogger log)
    {
        _persistence = persistence;
        _paths = paths;
        _log = log;
    }

    /// <summary>
    /// One leaf MIME part from the body structure; PartId is the IMAP part number, and the two
    /// flags hold the classification made in ExtractAllParts, not the raw disposition.
    /// </summary>
    public sealed record PartInfo(
        BodyPart Part,
        string PartId,
        string MimeType,
        string? Charset,
        long Size,
        string? Filename,
        string? ContentId,
        bool IsAttachment,
        bool IsInline);

    /// <summary>
    /// Foreground downloads attachment bytes at once; Background stores attachment rows with
    /// metadata only.
    /// </summary>
    public enum Priority { Foreground, Background }
    /// <summary>
    /// Recursive walk that returns only leaf parts; a null part gives an empty list and an empty
    /// parent id means the root. Children are numbered from 1: a root multipart with three children
    /// yields "1", "2", "3", and the children of a nested multipart at "2" become "2.1", "2.2".
    /// </summary>
    public static List<PartInfo> ExtractAllParts(BodyPart? part, string parentPartId = "")
    {
        var result = new List<PartInfo>();
        if (part == null) return result;

        if (part is BodyPartMultipart multipart)
        {
            for (int i = 0; i < multipart.BodyParts.Count; i++)
            {
                var child = multipart.BodyParts[i];
                string childId = string.IsNullOrEmpty(parentPartId) ? $"{i + 1}" : $"{parentPartId}.{i + 1}";
                result.AddRange(ExtractAllParts(child, childId));
            }
            return result;
        }

        if (part is BodyPartMessage message)
        {
            // The body of an embedded message is numbered under the message's id plus ".1", or "1"
            // at the root.
            string childId = string.IsNullOrEmpty(parentPartId) ? "1" : parentPartId + ".1";
            result.AddRange(ExtractAllParts(message.Body, childId));
            return result;
        }

        if (part is BodyPartBasic basic)
        {
            // The server's own part specifier wins; the computed id is used only when that is
            // empty.
            string partSpec = string.IsNullOrEmpty(basic.PartSpecifier) ? parentPartId : basic.PartSpecifier;
            string mime = (basic.ContentType.MediaType + "/" + basic.ContentType.MediaSubtype).ToLowerInvariant();
            string? charset = basic.ContentType.Charset;
            long size = basic.Octets;
            // With no file name, the Content-Location string stands in as the filename.
            string? filename = basic.FileName ?? basic.ContentLocation?.OriginalString;
            string cid = basic.ContentId;
            string? disposition = basic.ContentDisposition?.Disposition;

            bool isAttachment = string.Equals(disposition, "attachment", StringComparison.OrdinalIgnoreCase);
            bool isInline = string.Equals(disposition, "inline", StringComparison.OrdinalIgnoreCase);
            bool hasFilenameWithoutInline = !isInline && !string.IsNullOrEmpty(filename);
            bool binaryMime = mime.StartsWith("application/", StringComparison.OrdinalIgnoreCase);
            // Example: application/pdf marked inline with a filename gives isAttachment false and
            // hasFilenameWithoutInline false, but binaryMime true, so it is still an attachment.
            bool treatAsAttachment = isAttachment || hasFilenameWithoutInline || binaryMime;
            // Only images marked inline count as inline; an inline text part without a filename
            // stays body text.
            bool treatAsInline = isInline && mime.StartsWith("image/", StringComparison.OrdinalIgnoreCase);

            result.Add(new PartInfo(
                Part: basic,
                PartId: partSpec ?? "",
                MimeType: mime,
                Charset: charset,
                Size: size,
                Filename: filename,
                ContentId: cid,
                IsAttachment: treatAsAttachment,
                IsInline: treatAsInline));
        }

        return result;
    }

    /// <summary>
    /// Exact comparison works because ExtractAllParts lowercases MimeType.
    /// </summary>
    public static List<PartInfo> FilterText(IEnumerable<PartInfo> parts) =>
        parts.Where(p => !p.IsAttachment && !p.IsInline && (p.MimeType == "text/plain" || p.MimeType == "text/html")).ToList();

    public static List<PartInfo> FilterInline(IEnumerable<PartInfo> parts) =>
        parts.Where(p => p.IsInline).ToList();

    /// <summary>
    /// For records from ExtractAllParts the !IsInline test excludes nothing, since an inline image
    /// cannot also meet the attachment rules.
    /// </summary>
    public static List<PartInfo> FilterAttachments(IEnumerable<PartInfo> parts) =>
        parts.Where(p => p.IsAttachment && !p.IsInline).ToList();

    /// <summary>
    /// Maximum snippet length handed to MakeSnippet.
    /// </summary>
    private const int SubjectSnippetLimit = 100;

    /// <summary>
    /// The backreference \1 makes the closing tag match the opening one, and the lazy .*? under
    /// Singleline stops at the first closing tag, even across newlines.
    /// </summary>
    private static readonly Regex StyleScriptBlock = new(
        @"<(style|script)\b[^>]*>.*?</\1\s*>",
        RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled);

    /// <summary>
    /// Compose subject with snippet
    /// </summary>
    public static string? ComposeSubjectWithSnippet(string? currentSubject, string? plainBody, string? htmlBody)
    {
        // Plain text is preferred; HTML is used only when the plain body is empty or whitespace. A
        // null return means the subject is left unchanged.
        var source = !string.IsNullOrWhiteSpace(plainBody) ? plainBody : htmlBody;
        if (string.IsNullOrWhiteSpace(source)) return null;

        // Style and script content is blanked out so that CSS or code does not end up in the
        // snippet.
        string sanitized = StyleScriptBlock.Replace(source!, " ");
        string? snippet = Lanrera.Windows.EmailLogic.MailTransportService.MakeSnippet(sanitized, SubjectSnippetLimit);
        if (string.IsNullOrEmpty(snippet)) return null;

        // An empty subject becomes just the bold snippet, for example "**Hello there**".
        if (string.IsNullOrEmpty(currentSubject)) return "**" + snippet + "**";

        string[] parts = currentSubject.Split(" - ");
        // Any subject that already contains " - " is left alone, so "Invoice - March" also returns
        // null, not only subjects composed earlier.
        if (parts.Length > 1) return null;

        string bold = parts[0];
        // "Invoice" becomes "**Invoice** - snippet", while an already bold "**Invoice**" keeps its
        // markers and only gains " - snippet".
        if (!bold.StartsWith("**", StringComparison.Ordinal) || !bold.EndsWith("**", StringComparison.Ordinal)) return "**" + bold + "** - " + snippet;
        return bold + " - " + snippet;
    }

    /// <summary>
    /// Returns true when a body was saved or one with content already exists. Returns false when
    /// the email row is missing or on any error other than cancellation or timeout, which propagate
    /// to the caller.
    /// </summary>
    public async Task<bool> FetchAndPersistAsync(
        string emailId,
        string accountEmail,
        string folderRole,
        IMailFolder folder,
        UniqueId uid,
        IMessageSummary summary,
        Priority priority,
        CancellationToken ct = default,
        Lanrera.Windows.Imap.Sync.ImapConnectionGate? gate = null)
    {
        // A cancelled wait throws here, before the try, so no slot that was never taken gets
        // released.
        await _concurrency.WaitAsync(ct);
        try
        {
            var parts = ExtractAllParts(summary.Body);
            var textParts = FilterText(parts);
            var inlineParts = FilterInline(parts);
            var attachmentParts = FilterAttachments(parts);

            _log.Info("BodyFetch UID={Uid} text={T} inline={I} attach={A}", uid.Id, textParts.Count, inlineParts.Count, attachmentParts.Count);

            string? plainBody = null;
            string? htmlBody = null;

            var inlineFetched = new List<(PartInfo info, byte[] bytes)>();
            var attachmentEntities = new List<EmailAttachmentEntity>();
            var inlineEntities = new List<EmailAttachmentEntity>();

            EmailEntity? existing = null;
            EmailBodyEntity? existingBody = null;
            // All server fetches run inside the scope returned by AcquireOrPassAsync; the database
            // work below runs only after that scope is disposed.
            using (await Lanrera.Windows.Imap.Sync.ImapConnectionGate.AcquireOrPassAsync(
                gate, Lanrera.Windows.Imap.Sync.ImapConnectionGate.DefaultWaitLimit, ct, true))
            {
                // The folder is reopened only when a gate is supplied; without one, the caller
                // must pass an open folder.
                if (gate != null && !folder.IsOpen)
                    await folder.OpenAsync(FolderAccess.ReadOnly, ct);

                // When there are several text/plain or text/html parts, the last non-blank one of
                // each type wins. A failed text fetch is rethrown and fails the whole message
                // through the catch below.
                foreach (var p in textParts)
                {
                    var txt = await FetchPartTextAsync(folder, uid, p, ct);
                    if (!string.IsNullOrWhiteSpace(txt))
                    {
                        if (p.MimeType == "text/plain") plainBody = txt;
                        else if (p.MimeType == "text/html") htmlBody = txt;
                    }
                }

                foreach (var p in inlineParts)
                {
                    // Inline parts without a Content-ID are skipped and never stored.
                    if (string.IsNullOrEmpty(p.ContentId)) continue;
                    var bytes = await FetchPartBytesAsync(folder, uid, p, ct);
                    if (bytes != null && bytes.Length > 0)
                        inlineFetched.Add((p, bytes));
                }

                foreach (var p in attachmentParts)
                {
                    var att = new EmailAttachmentEntity
                    {
                        BodyId = emailId,
                        Filename = p.Filename ?? "attachment",
                        MimeType = p.MimeType,
                        ContentID = p.ContentId,
                        IsInline = false,
                        Size = p.Size,
                        PartID = string.IsNullOrEmpty(p.PartId) ? null : p.PartId,
                    };
                    // For Background requests Data and LocalPath stay unset, and Size keeps the
                    // server-reported octet count.
                    if (priority == Priority.Foreground)
                    {
                        var bytes = await FetchPartBytesAsync(folder, uid, p, ct);
                        if (bytes != null) StoreAttachmentBlob(att, accountEmail, bytes);
                    }
                    attachmentEntities.Add(att);
                }
            }

            // Inline rows take Size from the decoded byte count, not from the body structure.
            foreach (var (info, bytes) in inlineFetched)
            {
                inlineEntities.Add(new EmailAttachmentEntity
                {
                    BodyId = emailId,
                    Filename = info.Filename ?? "inline-image",
                    MimeType = info.MimeType,
                    ContentID = info.ContentId,
                    IsInline = true,
                    Size = bytes.Length,
                    Data = bytes,
                    PartID = string.IsNullOrEmpty(info.PartId) ? null : info.PartId,
                });
            }

            // A fresh context per call, disposed when the method returns.
            await using var ctx = _persistence.OpenStoreFor(accountEmail).Create();
            existing = await ctx.Emails.FindAsync(new object[] { emailId }, ct);
            // The header row must already exist; without it nothing is saved, including the
            // downloaded parts.
            if (existing == null)
            {
                _log.Warn("Body fetch: EmailEntity {Id} not found (header not yet synced?)",
                    Lanrera.Windows.ViewModels.LogPrivacy.MailTag(emailId));
                return false;
            }

            existingBody = await ctx.EmailBodies.FirstOrDefaultAsync(b => b.Id == emailId, ct);

            // An existing body with content takes precedence and the fetched data is dropped, so
            // repeated calls do not add duplicate attachment rows.
            if (existingBody?.HasBodyContent == true) return true;

            if (existingBody != null)
            {
                existingBody.ImapPlainBody = plainBody;
                existingBody.ImapHtmlBody = htmlBody;
                // MimeType is html whenever HTML was found, even if plain text was found too. When
                // neither was found it is text/plain, and HasBodyContent is still set to true.
                existingBody.MimeType = htmlBody != null ? "text/html" : "text/plain";
                existingBody.HasBodyContent = true;
                existingBody.BodyFetchStatus = null;
                existingBody.HasAttachmentsHint = attachmentEntities.Count > 0;
                // Only non-inline attachments are counted here.
                existingBody.AttachmentsCount = (short)attachmentEntities.Count;
            }
            else
            {
                ctx.EmailBodies.Add(new EmailBodyEntity
                {
                    Id = emailId,
                    ImapPlainBody = plainBody,
                    ImapHtmlBody = htmlBody,
                    MimeType = htmlBody != null ? "text/html" : "text/plain",
                    HasBodyContent = true,
                    BodyFetchStatus = null,
                    HasAttachmentsHint = attachmentEntities.Count > 0,
                    AttachmentsCount = (short)attachmentEntities.Count
                });
            }

            // The subject changes only on the first successful save, because an existing body with
            // content returns earlier.
            var newSubject = ComposeSubjectWithSnippet(existing.Subject, plainBody, htmlBody);
            if (newSubject != null) existing.Subject = newSubject;

            foreach (var att in attachmentEntities) ctx.EmailAttachments.Add(att);
            foreach (var att in inlineEntities) ctx.EmailAttachments.Add(att);
            await ctx.SaveChangesAsync(ct);
            _log.Info("BodyFetch persisted: uid={Uid} plain={Pl} html={Ht} att={A} inline={I}", uid.Id, plainBody != null, htmlBody != null, attachmentEntities.Count, inlineEntities.Count);
            return true;
        }
        catch (Exception ex) when (ex is not (OperationCanceledException or TimeoutException))
        {
            // Save errors and rethrown text-fetch errors end up here and are reported as false.
            _log.Warn("BodyFetch failed UID={Uid}: {Err}", uid.Id, ex.Message);
            return false;
        }
        finally { _concurrency.Release(); }
    }

    /// <summary>
    /// A TextPart gives its decoded text directly; any other entity is serialized and decoded with
    /// the part's charset. Errors are logged and rethrown to fail the message.
    /// </summary>
    private async Task<string?> FetchPartTextAsync(IMailFolder folder, UniqueId uid, PartInfo p, CancellationToken ct)
    {
        try
        {
            var entity = await folder.GetBodyPartAsync(uid, p.Part, ct);
            if (entity is TextPart tp) return tp.Text;
            using var ms = new MemoryStream();
            await entity.WriteToAsync(ms, ct);
            return MIMEBodyExtractor.DecodePartData(ms.ToArray(), p.Charset);
        }
        catch (Exception ex)
        {
            _log.Warn("FetchPart text failed (uid={Uid}, part={Pid}): {Err}", uid.Id, p.PartId, ex.Message);
            throw;
        }
    }

    /// <summary>
    /// A MimePart yields its decoded content with the transfer encoding undone; errors return null,
    /// so one bad part does not fail the message.
    /// </summary>
    private async Task<byte[]?> FetchPartBytesAsync(IMailFolder folder, UniqueId uid, PartInfo p, CancellationToken ct)
    {
        try
        {
            var entity = await folder.GetBodyPartAsync(uid, p.Part, ct);
            if (entity is MimePart mp)
            {
                // A part with no content is logged and treated as a failed fetch.
                if (mp.Content == null)
                {
                    _log.Warn("FetchPart bytes failed (uid={Uid}, part={Pid}): {Err}", uid.Id, p.PartId, "no_content");
                    return null;
                }

                using var ms = new MemoryStream();
                await mp.Content.DecodeToAsync(ms, ct);
                return ms.ToArray();
            }
            {
                using var raw = new MemoryStream();
                await entity.WriteToAsync(raw, ct);
                return raw.ToArray();
            }
        }
        catch (Exception ex)
        {
            _log.Warn("FetchPart bytes failed (uid={Uid}, part={Pid}): {Err}", uid.Id, p.PartId, ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Size is overwritten with the real byte count. Up to 1,048,576 bytes the blob goes in Data;
    /// above that it goes to a file, and if the write fails it falls back to Data.
    /// </summary>
    private void StoreAttachmentBlob(EmailAttachmentEntity att, string accountEmail, byte[] bytes)
    {
        att.Size = bytes.Length;
        if (bytes.Length > 1_048_576)
        {
            // Large blob — write to file, store path in DB instead
            string dir = _paths.AttachmentsDirFor(accountEmail);
            Directory.CreateDirectory(dir);
            // The file name is the first 16 hex characters of the SHA-256 hash, so identical
            // content maps to the same file and overwrites it.
            string key = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes))[..16];
            string filePath = Path.Combine(dir, key);
            try { File.WriteAllBytes(filePath, bytes); att.LocalPath = filePath; }
            catch (Exception ex) { _log.Warn("Attachment file write failed: {Err}", ex.Message); att.Data = bytes; }
        }
        else att.Data = bytes;
    }
}
