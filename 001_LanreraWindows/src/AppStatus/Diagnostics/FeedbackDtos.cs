using System.Collections.Generic;

namespace Lanrera.Windows.AppStatus.Diagnostics;

/// <summary>
/// One image attached to a feedback report.
/// </summary>
public sealed record FeedbackImage(byte[] Data, string ContentType, string Extension);

/// <summary>
/// The fields filled in by the user before uploading.
/// </summary>
public sealed record FeedbackPayload(
    string               Summary,
    string               QuickWins,
    string               LongTerm,
    string               Notes,
    string               ReplyTo,
    IReadOnlyList<FeedbackImage> Images);

/// <summary>
/// Outcome of an upload.
/// </summary>
public sealed record FeedbackUploadResult(
    FeedbackUploadStatus Status,
    int?                 HttpStatus,
    string?              FeedbackId,
    long                 Bytes,
    long                 ElapsedMs,
    string?              ServerErrorCode = null);
