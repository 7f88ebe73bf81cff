using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Lanrera.Windows.Imap;
using Lanrera.Windows.Models;

namespace Lanrera.Windows.Insights;

public static class EmailEntityInsightExtensions
{
    /// <summary>
    /// Full IMAP/MIME header insights, deserialized from <see cref="EmailEntity.HeaderInfoJSON"/>.
    /// Returns <c>null</c> when the column is empty or does not hold valid JSON.
    /// </summary>
    public static EmailHeaderInfo? HeaderInfo(this EmailEntity email)
    {
        // Each accessor below calls this again, so the JSON is deserialized once per call and
        // nothing is cached.
        if (email.HeaderInfoJSON == null || email.HeaderInfoJSON.Length == 0) return null;
        try
        {
            return JsonSerializer.Deserialize<EmailHeaderInfo>(email.HeaderInfoJSON);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns the To: recipients as a list of email addresses.
    /// Falls back to splitting the comma-delimited <see cref="EmailEntity.ToRecipients"/> string
    /// into lower-cased entries when no header insights are present.
    /// </summary>
    public static IReadOnlyList<string> ToAddresses(this EmailEntity email)
    {
        var hdr = email.HeaderInfo();
        // Header recipients win only when the list is non-empty; an empty To list in valid header
        // JSON still falls through to the flat column.
        if (hdr != null && hdr.To.Count > 0)
            return hdr.To.Select(a => a.Mailbox).Where(s => !string.IsNullOrEmpty(s)).ToList();
        return SplitRecipients(email.ToRecipients);
    }

    public static IReadOnlyList<string> CcAddresses(this EmailEntity email)
    {
        var hdr = email.HeaderInfo();
        if (hdr != null && hdr.Cc.Count > 0)
            return hdr.Cc.Select(a => a.Mailbox).Where(s => !string.IsNullOrEmpty(s)).ToList();
        // Cc and Bcc flat fallbacks live on the body record, so a message without a loaded body
        // yields an empty list.
        return SplitRecipients(email.Body?.CcRecipients);
    }

    public static IReadOnlyList<string> BccAddresses(this EmailEntity email)
    {
        var hdr = email.HeaderInfo();
        if (hdr != null && hdr.Bcc.Count > 0)
            return hdr.Bcc.Select(a => a.Mailbox).Where(s => !string.IsNullOrEmpty(s)).ToList();
        return SplitRecipients(email.Body?.BccRecipients);
    }

    /// <summary>
    /// Falls back to the Sender column when there is no header display name.
    /// </summary>
    public static string? FromName(this EmailEntity email)
        => email.HeaderInfo()?.From?.DisplayName ?? email.Sender;

    /// <summary>Lower-cased, trimmed sender address or null when empty.</summary>
    public static string? SafeSenderEmail(this EmailEntity email)
    {
        // Fallback happens only when the header mailbox is null; a present but blank mailbox
        // yields null here without consulting the Email column.
        var raw = email.HeaderInfo()?.From?.Mailbox?.Trim();
        if (raw == null)
            raw = (email.Email ?? "").Trim();
        var addr = raw.ToLowerInvariant();
        return string.IsNullOrEmpty(addr) ? null : addr;
    }

    /// <summary>
    /// From address as a string.
    /// Falls back to the flat <see cref="EmailEntity.Email"/> column when no header insights are present.
    /// </summary>
    public static string? FromAddress(this EmailEntity email)
        => email.HeaderInfo()?.PrimarySenderMailbox ?? email.Email;

    /// <summary>
    /// Best reply target — Reply-To header, falling back to the sender's email address.
    /// </summary>
    public static string? ReplyToAddress(this EmailEntity email)
        => email.HeaderInfo()?.ReplyAddress ?? email.Email;

    /// <summary>
    /// Message-ID this email was sent in reply to, if any.
    /// </summary>
    public static string? InReplyToMessageID(this EmailEntity email)
        => email.HeaderInfo()?.InReplyTo;

    /// <summary>Message-IDs from the References header.</summary>
    public static IReadOnlyList<string> ReferencesMessageIDs(this EmailEntity email)
        => email.HeaderInfo()?.References?.ToList() ?? (IReadOnlyList<string>)Array.Empty<string>();

    /// <summary>
    /// Forwards are detected by a leading "Fwd:" or "FW:" in the subject, any case, after optional
    /// whitespace; for those the Reply-To header is ignored and the flat sender column is returned.
    /// </summary>
    public static string? PreferredReplyAddress(this EmailEntity email)
    {
        if (Regex.IsMatch(email.Subject ?? string.Empty, @"^\s*(Fwd|FW):", RegexOptions.IgnoreCase))
            return email.Email;
        return email.HeaderInfo()?.ReplyAddress ?? email.Email;
    }

    public static string GetPlainBody(this EmailEntity email)
    {
        var body = email.Body;
        if (body == null) return string.Empty;
        if (!string.IsNullOrEmpty(body.ImapPlainBody))
            return body.ImapPlainBody;
        // Raw content is used only when its MIME type matches this body kind, so an HTML-only
        // message returns empty plain text rather than markup.
        if (body.Content != null && body.Content.Length > 0
            && string.Equals(body.MimeType, "PlainText", StringComparison.OrdinalIgnoreCase))
            return SafeDecode(body.Content);
        return string.Empty;
    }

    public static string GetHtmlBody(this EmailEntity email)
    {
        var body = email.Body;
        if (body == null) return string.Empty;
        if (!string.IsNullOrEmpty(body.ImapHtmlBody))
            return body.ImapHtmlBody;
        if (body.Content != null && body.Content.Length > 0
            && string.Equals(body.MimeType, "HTML", StringComparison.OrdinalIgnoreCase))
            return SafeDecode(body.Content);
        return string.Empty;
    }

    // Comma-separated address list → lower-cased, trimmed entries.
    private static IReadOnlyList<string> SplitRecipients(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return Array.Empty<string>();
        return raw!
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(s => s.ToLowerInvariant())
            .ToList();
    }

    /// <summary>
    /// Invalid UTF-8 sequences are normally replaced rather than thrown; the catch maps any
    /// exception that does occur to an empty body.
    /// </summary>
    private static string SafeDecode(byte[] data)
    {
        try { return Encoding.UTF8.GetString(data); } catch { return string.Empty; }
    }
}
