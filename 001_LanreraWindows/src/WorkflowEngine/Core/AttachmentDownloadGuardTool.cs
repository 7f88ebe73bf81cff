using System;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// One verdict for an HTTP download of an attachment.
/// </summary>
/// <param name="Accepted">
/// @<c>True</c> when the payload is judged to be a real file the consuming node should
/// trust.
/// </param>
/// <param name="Reason">
/// Why the payload was rejected, or @<c>null</c> when accepted. The caller maps each
/// reason to its own user-facing string.
/// </param>
/// <param name="Status">
/// The HTTP status for an HTTP-error rejection; @<c>0</c> otherwise.
/// </param>
public readonly record struct AttachmentDownloadVerdict(bool Accepted, AttachmentDownloadRejectReason? Reason, int Status)
{
    /// <summary>The shared accept path - no reason, status 0.</summary>
    public static readonly AttachmentDownloadVerdict Accept = new(Accepted: true, Reason: null, Status: 0);

    /// <summary>The shared reject path - carries the reason and the status.</summary>
    public static AttachmentDownloadVerdict Reject(AttachmentDownloadRejectReason reason, int status = 0) =>
        new(Accepted: false, Reason: reason, Status: status);
}

/// <summary>
/// Judges whether a downloaded attachment payload is a real file: the HTTP status must be 2xx/3xx, the size must lie under the hard
/// limit and inside the caller's range, and a small HTML response is taken as a page rather than the file.
/// </summary>
public static class AttachmentDownloadGuardTool
{
    /// <summary>The hard upper limit for a downloaded payload (100 MiB).</summary>
    public const int MaxDownloadSize = 104857600;

    /// <summary>An HTML response smaller than this many bytes is rejected as not being the file.</summary>
    private const int HtmlNoticeThreshold = 100000;

    /// <summary>
    /// Classify a download by its HTTP status, byte count and content type.
    /// </summary>
    public static AttachmentDownloadVerdict Classify(
        int status,
        int byteCount,
        string? contentType,
        int minSize = 0,
        int maxSize = int.MaxValue,
        bool caseInsensitiveContentType = true)
    {
        // Any status from 200 to 399 passes, including redirects; the rejected status is carried
        // so the caller can show it.
        if (status < 200 || status > 399)
        {
            return AttachmentDownloadVerdict.Reject(AttachmentDownloadRejectReason.HttpError, status);
        }

        // The hard limit is checked before the caller's range, so an oversize payload reports
        // Oversize even if maxSize is larger.
        if (byteCount > MaxDownloadSize)
        {
            return AttachmentDownloadVerdict.Reject(AttachmentDownloadRejectReason.Oversize);
        }

        // Both bounds are inclusive; with the defaults 0 and int.MaxValue only negative counts
        // fail here.
        if (byteCount < minSize || byteCount > maxSize)
        {
            return AttachmentDownloadVerdict.Reject(AttachmentDownloadRejectReason.OutOfSizeRange);
        }

        // A null content type becomes empty and so never matches the HTML check; when
        // case-insensitive matching is off, "Text/HTML" is not caught.
        string type = caseInsensitiveContentType
            ? (contentType ?? string.Empty).ToLowerInvariant()
            : contentType ?? string.Empty;
        // Only small HTML is rejected; an HTML body of 100000 bytes or more is accepted as the
        // file.
        if (type.Contains("text/html", StringComparison.Ordinal) && byteCount < HtmlNoticeThreshold)
        {
            return AttachmentDownloadVerdict.Reject(AttachmentDownloadRejectReason.HtmlNotFile);
        }

        return AttachmentDownloadVerdict.Accept;
    }
}
