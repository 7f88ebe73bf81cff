/*
 * Backs the feedback sheet by collecting up to five images and sending them with the typed text.
 * AddAttachmentsAsync reads each picked file fully into memory and keeps it only if its bytes
 * sniff as an image and it fits the 10MB per-image and 25MB total limits. Every change to the list
 * raises AttachmentsChanged. SendAsync first checks content, confirmation and the reply-to
 * address. It then takes the _sending flag, builds a payload from the trimmed fields and the
 * images that still sniff, and runs the upload delegate. The result becomes a notice, and the
 * attachments are cleared only when the upload reports Stored.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lanrera.Windows.AppStatus.Diagnostics;
using Lanrera.Windows.Insights;
using Lanrera.Windows.ViewModels;
using Serilog;

namespace Lanrera.Windows.Views.MainUI.Toolbar;

public sealed class FeedbackSheetViewModel
{
    /// <summary>
    /// Read by RemainingAttachmentSlots, CanAddAttachment and the MaxImagesText argument, so
    /// changing it moves every limit at once.
    /// </summary>
    public const int MaxAttachmentCount = 5;

    /// <summary>
    /// The parameterless constructor supplies DefaultUploadAsync; the internal one lets a caller
    /// substitute any delegate.
    /// </summary>
    private readonly Func<FeedbackPayload, CancellationToken, Task<FeedbackUploadResult>> _upload;
    private readonly ILogger _log;
    private readonly List<FeedbackAttachment> _attachments = [];
    /// <summary>
    /// 0 when idle, 1 while SendAsync is uploading; touched only through Interlocked and Volatile
    /// so IsSending reads a current value from any thread.
    /// </summary>
    private int _sending;

    public FeedbackSheetViewModel() : this(DefaultUploadAsync, null) { }

    internal FeedbackSheetViewModel(
        Func<FeedbackPayload, CancellationToken, Task<FeedbackUploadResult>> upload,
        ILogger? log)
    {
        _upload = upload;
        // A null logger falls back to Serilog's global Log.Logger.
        _log = log ?? Log.Logger;
    }

    /// <summary>
    /// Raised only when the list really changed: an add that kept at least one image, a removal
    /// that matched, or a clear of a non-empty list.
    /// </summary>
    public event Action? AttachmentsChanged;

    public bool IsSending => Volatile.Read(ref _sending) == 1;

    public string ConfirmLabel => L("nav.feedbackConfirm");

    public string ConfirmHint => L("nav.feedbackConfirmHint");

    public string SendingLabel => L("nav.feedbackSending");

    // The attached images, oldest first.
    public IReadOnlyList<FeedbackAttachment> Attachments => _attachments;

    /// <summary>
    /// Clamped at zero; e.g. 3 attached gives 2.
    /// </summary>
    public int RemainingAttachmentSlots => Math.Max(0, MaxAttachmentCount - _attachments.Count);

    public bool CanAddAttachment => _attachments.Count < MaxAttachmentCount;

    public bool HasAttachments => _attachments.Count > 0;

    public string AttachmentsLabel => L("nav.feedbackAttachments");

    public string AddImagesLabel => L("nav.feedbackAddImages");

    public string RemoveAllLabel => L("nav.feedbackRemoveAll");

    public string MaxImagesText => L("nav.feedbackMaxImages", MaxAttachmentCount);

    public string NoImagesText => L("nav.feedbackNoImages");

    public FeedbackNotice AttachmentLimitNotice =>
        new(L("nav.feedbackLimitTitle"), L("nav.feedbackLimitMsg"), IsSuccess: false);

    /// <summary>
    /// The 10 and 25 arguments match the megabyte limits in AddAttachmentsAsync; FailureNotice
    /// reuses this message for a server-side TooLarge status.
    /// </summary>
    private FeedbackNotice TooLargeNotice =>
        new(L("nav.feedbackSendError"), L("nav.feedbackTooLarge", 10L, 25L), IsSuccess: false);

    // Imports [files] without overfilling the slot count; anything past the
    // remaining slots is skipped. Returns a notice only when something was refused.
    public async Task<FeedbackNotice?> AddAttachmentsAsync(IReadOnlyList<FeedbackFile> files)
    {
        var remaining = RemainingAttachmentSlots;
        if (remaining <= 0)
        {
            _log.Information("[Feedback] 이미지 추가 거절 reason=limit count={Count}", _attachments.Count);
            return AttachmentLimitNotice;
        }

        var added = 0;
        var failed = 0;
        var tooLarge = 0;
        string? firstFailure = null;
        // Bytes already attached, summed as long so large totals can't overflow int; it grows as
        // each image is accepted within this batch.
        var total = _attachments.Sum(a => (long)a.Data.Length);

        // Only the first [remaining] files are tried; e.g. 2 free slots and 4 files tries 2, and
        // the other 2 are counted as skipped below.
        foreach (var f in files.Take(remaining))
        {
            try
            {
                // The whole file is buffered before any check, so type and size are judged on the
                // full bytes.
                await using var stream = await f.Open()!;
                using var buffer = new MemoryStream();
                await stream.CopyToAsync(buffer);
                var data = buffer.ToArray();

                // The bytes decide, not the file name: anything SniffImage doesn't recognize
                // counts as a failure with code not_image.
                if (FeedbackUploader.SniffImage(data) is null)
                {
                    failed++;
                    firstFailure ??= "not_image";
                    continue;
                }

                // An image over 10MB, or one that would push the total past 25MB, is refused.
                if (data.Length > 10L * 1024 * 1024)
                {
                    tooLarge++;
                    continue;
                }
                // Example: 20MB attached plus a 6MB image gives 26MB, refused although it is under
                // 10MB alone; a smaller file later in the same batch can still fit.
                if (total + data.Length > 25L * 1024 * 1024)
                {
                    tooLarge++;
                    continue;
                }

                _attachments.Add(new FeedbackAttachment(Guid.NewGuid(), f.Name, data));
                total += data.Length;
                added++;
            }
            catch (Exception ex)
            {
                // Any read error counts as a failure; only the first failure's code is kept, for
                // the log.
                failed++;
                firstFailure ??= ex.GetType().Name;
            }
        }

        // Files past the free slots, never opened; zero when the batch fits.
        var skipped = Math.Max(0, files.Count - remaining);
        if (failed > 0 || tooLarge > 0)
        {
            _log.Warning(
                "[Feedback] 이미지 추가 → 일부 실패 added={Added} failed={Failed} tooLarge={TooLarge} skipped={Skipped} total={Total} code={Code}",
                added, failed, tooLarge, skipped, _attachments.Count, firstFailure ?? "-");
        }
        else
        {
            _log.Information(
                "[Feedback] 이미지 추가 → ok added={Added} skipped={Skipped} total={Total}",
                added, skipped, _attachments.Count);
        }
        if (added > 0) AttachmentsChanged?.Invoke();
        // Decided on the kind of refusal, not on [added]: refusing EVERY image
        // for size must not be reported as "could not load them".
        if (tooLarge > 0) return TooLargeNotice;
        // Reached only when nothing was refused for size.
        if (failed > 0) return new(L("nav.feedbackLoadError"), L("nav.feedbackLoadErrorMsg"), IsSuccess: false);
        return null;
    }

    // The picker could not be shown. Logged so a failed open is not mistaken
    // for the reporter deciding to attach nothing.
    public void NoteImagePickerFailed(string code)
    {
        _log.Warning("[Feedback] 이미지 고르기 창 실패 — 붙이지 않는다 code={Code}", code);
    }

    public void RemoveAttachment(Guid id)
    {
        // RemoveAll returns how many matched, so an unknown id changes nothing and raises no
        // event.
        if (_attachments.RemoveAll(a => a.Id == id) > 0) AttachmentsChanged?.Invoke();
    }

    public void ClearAttachments()
    {
        // An empty list returns early so listeners aren't notified of a non-change.
        if (_attachments.Count == 0) return;
        _attachments.Clear();
        AttachmentsChanged?.Invoke();
    }

    /// <summary>
    /// SendAsync re-checks each of these conditions itself rather than relying on this.
    /// </summary>
    public bool CanSend(FeedbackInput input) =>
        input.Confirmed && HasContent(input) && !IsSending;

    // Needs a line of text or one picture; pictures alone are allowed.
    private bool HasContent(FeedbackInput input) =>
        !string.IsNullOrWhiteSpace(input.QuickWins) ||
        !string.IsNullOrWhiteSpace(input.LongTerm) ||
        !string.IsNullOrWhiteSpace(input.Notes) ||
        _attachments.Count > 0;

    public async Task<FeedbackNotice?> SendAsync(FeedbackInput input)
    {
        // HasContent still looks at the raw input, but IsNullOrWhiteSpace treats whitespace-only
        // fields as empty, matching these trimmed values.
        var summary = input.Summary?.Trim() ?? string.Empty;
        var quickWins = input.QuickWins?.Trim() ?? string.Empty;
        var longTerm = input.LongTerm?.Trim() ?? string.Empty;
        var notes = input.Notes?.Trim() ?? string.Empty;
        var replyTo = input.ReplyTo?.Trim() ?? string.Empty;

        // Checks run in order, and the first one that fails decides the reason; empty content is
        // reported before missing confirmation.
        if (!HasContent(input))
            return Reject("empty", new FeedbackNotice(L("nav.feedbackValidationTitle"), L("nav.feedbackValidationMsg"), IsSuccess: false));
        if (!input.Confirmed)
            return Reject("not_confirmed",
                new FeedbackNotice(L("nav.feedbackSendError"), L("nav.feedbackConfirmRequired"), IsSuccess: false));
        // A basic `a@b.c` shape only — never validated against a mail domain.
        if (replyTo.Length > 0 && (replyTo.Length > 254 || !ReplyToPattern.IsMatch(replyTo)))
            return Reject("bad_reply_to",
                new FeedbackNotice(L("nav.feedbackSendError"), L("nav.feedbackReplyToInvalid"), IsSuccess: false));

        // Held across the upload and reset in a finally, so a throw cannot
        // leave the button locked until the app restarts.
        if (Interlocked.CompareExchange(ref _sending, 1, 0) != 0)
        {
            // A send that arrives while another is in flight returns null, so there is no notice
            // to show.
            _log.Debug("[Feedback] 보내기 무시 — 이미 보내는 중");
            return null;
        }
        try
        {
            // Only attachments that still sniff as an image go up.
            var images = _attachments
                .Select(a => new { a.Data, Signature = FeedbackUploader.SniffImage(a.Data) })
                .Where(x => x.Signature.HasValue)
                .Select(x => new FeedbackImage(x.Data, x.Signature!.Value.ContentType, x.Signature.Value.Extension))
                .ToList();

            // Empty strings stand in for absent fields, so the payload never carries null text.
            var payload = new FeedbackPayload(summary, quickWins, longTerm, notes, replyTo, images);
            FeedbackUploadResult result;
            try
            {
                // CancellationToken.None means this side never cancels the upload; only the
                // delegate itself can end it early.
                result = await _upload(payload, CancellationToken.None);
            }
            catch (Exception ex)
            {
                // Any exception from the upload, including a missing ApiClient, becomes the
                // generic notice; only the exception type name is logged.
                _log.Warning("[Feedback] 보내기 → failed code={Code}", ex.GetType().Name);
                return new(L("nav.feedbackSendError"), L("nav.feedbackGenericError"), IsSuccess: false);
            }

            if (result.Status == FeedbackUploadStatus.Stored)
            {
                // Clearing only on Stored leaves the images attached for a retry after any other
                // status.
                ClearAttachments();
                return new(L("nav.feedbackQueued"), L("nav.feedbackStoredMsg"), IsSuccess: true);
            }

            return FailureNotice(result.Status);
        }
        finally
        {
            // Runs on every path out of the try, including the exception notice, so IsSending
            // drops back to false.
            Volatile.Write(ref _sending, 0);
        }
    }

    // Refused before sending — nothing went out, and each is the user's to act on.
    private FeedbackNotice Reject(string reason, FeedbackNotice notice)
    {
        // Logs only the reason code, never the user's text.
        _log.Information("[Feedback] 보내기 거절 reason={Reason}", reason);
        return notice;
    }

    private FeedbackNotice FailureNotice(FeedbackUploadStatus status)
    {
        // NetworkError and Timeout share one message; any status not listed falls through to the
        // generic one.
        var message = status switch
        {
            FeedbackUploadStatus.DailyLimit => L("nav.feedbackDailyLimit"),
            FeedbackUploadStatus.TooLarge => TooLargeNotice.Message,
            FeedbackUploadStatus.RateLimited => L("problemReport.fail.rateLimited"),
            FeedbackUploadStatus.Unauthorized => L("problemReport.fail.session"),
            FeedbackUploadStatus.NetworkError or FeedbackUploadStatus.Timeout => L("problemReport.fail.network"),
            _ => L("nav.feedbackGenericError")
        };
        return new(L("nav.feedbackSendError"), message, IsSuccess: false);
    }

    // The api client is resolved at send time.
    private static Task<FeedbackUploadResult> DefaultUploadAsync(FeedbackPayload payload, CancellationToken ct)
    {
        // Looked up on each send, not in the constructor, so the view model can be created before
        // the client is registered.
        var api = ViewModels.AppServices.Get<Manager.Networking.ApiClient>()
                  ?? throw new InvalidOperationException("api client is not registered");
        // A new FeedbackUploader is built for every send around the resolved client.
        return new FeedbackUploader(api).UploadAsync(payload, ct);
    }

    private static readonly Regex ReplyToPattern =
        new(@"^[^@\s]{1,64}@[^@\s.]+(\.[^@\s.]+)+$", RegexOptions.CultureInvariant);

    private static string L(string key) => Lanrera.Windows.Insights.InsightLocalizer.L(key);

    /// <summary>
    /// The params form fills placeholders, such as the count in MaxImagesText or the megabyte
    /// figures in TooLargeNotice.
    /// </summary>
    private static string L(string key, params object[] args) => Lanrera.Windows.Insights.InsightLocalizer.L(key, args);
}
