using MimeKit;
using Lanrera.Windows.EmailLogic;
using Lanrera.Windows.Models;
using Lanrera.Windows.ViewModels;

namespace Lanrera.Windows.Views.EmailControl;

public partial class EmailSenderViewModel
{
    // 요청 본문
    private MailSendRequest BuildSendRequest(string account,
        (string html, Lanrera.Windows.EmailControl.BusinessCard.InlineImage? card) body,
        IReadOnlyList<MailSendAttachment> attachments)
    {
        var (html, card) = body;
        var inline = new List<MailSendInlineAttachment>();
        foreach (var a in InlineAttachments)
            inline.Add(new MailSendInlineAttachment(a.Data, a.Filename, CanonicalCID(a.ContentID)));
        if (card is { } c)
            inline.Add(new MailSendInlineAttachment(c.Data, c.Filename, c.ContentID));

        var threaded = IsThreadedReply;
        // An empty Reply-To list becomes null so the field is left out rather than sent empty.
        var replyTo = SplitCsv(ReplyToEmail).ToList();
        return new MailSendRequest
        {
            From = account,
            To = Recipients.ToList(),
            Cc = CcRecipients.ToList(),
            Bcc = BccRecipients.ToList(),
            ReplyTo = replyTo.Count > 0 ? replyTo : null,
            Subject = Subject,
            HtmlBody = html,
            Attachments = attachments,
            InlineAttachments = inline,
            InReplyToRfc = threaded && !string.IsNullOrEmpty(_sourceRfcMessageID) ? _sourceRfcMessageID : null,
            OriginDraftId = string.IsNullOrWhiteSpace(OriginDraftID) ? null : OriginDraftID,
        };
    }

    private (string html, Lanrera.Windows.EmailControl.BusinessCard.InlineImage? card) ComposeSendHtml()
    {
        string html;
        if (IsMarkdown)
        {
            html = Lanrera.Windows.EmailControl.Html.MarkdownToHtmlConverter.Convert(Body);
        }
        else
        {
            // 본문에서 빠진 그림은 첨부에서도 뺀다 —
            // 그래서 보내기는 본문에 지금 남은 그림만으로 첨부를 다시 만든다
            PruneInlineAttachmentsAgainstHtml(Body);
            html = Lanrera.Windows.EmailControl.Html.InlineCidResolver.RewriteToMailCid(Body);
        }
        Lanrera.Windows.EmailControl.BusinessCard.InlineImage? card = null;
        if (InsertedBusinessCard is { } c)
        {
            // The card follows the body but comes before the quoted original, as the original
            // block is appended later.
            html += $"<br><br>{c.ToEmailHtml()}";
            card = c.GetInlineImage();
        }
        // The marker is looked for in the whole html, so a reloaded draft that already quotes the
        // original does not get a second copy on each save.
        if ((Mode is SenderMode.Reply or SenderMode.ReplyAll or SenderMode.Forward)
            && _sourceEmailForThread is { } src
            && !html.Contains("<!-- LANRERA_ORIGINAL_MESSAGE -->")) // 재구성된 초안은 이미 보유 — 누적 차단
        {
            var originalBlock = BuildOriginalMessageBlockHtml(src);
            // A blank quote block is left off along with its marker, so a later save can still add
            // the quote.
            if (!string.IsNullOrWhiteSpace(originalBlock))
                html += "<br><br><!-- LANRERA_ORIGINAL_MESSAGE -->" + originalBlock;
        }
        return (html, card);
    }

    private MimeMessage BuildMessageForSend(string account,
        (string html, Lanrera.Windows.EmailControl.BusinessCard.InlineImage? card) body,
        IReadOnlyList<MailSendAttachment> attachments)
    {
        var (html, card) = body;
        var msg = new MimeMessage();
        msg.From.Add(MailboxAddress.Parse(account));
        // TryAdd is used for recipients while From goes through Parse, so a malformed From throws
        // but a bad recipient does not stop the build.
        foreach (var to in Recipients) TryAdd(msg.To, to);
        foreach (var c in CcRecipients) TryAdd(msg.Cc, c);
        foreach (var b in BccRecipients) TryAdd(msg.Bcc, b);
        foreach (var r in SplitCsv(ReplyToEmail)) TryAdd(msg.ReplyTo, r);
        msg.Subject = Subject;
        if (IsThreadedReply && !string.IsNullOrEmpty(_sourceRfcMessageID))
        {
            msg.InReplyTo = _sourceRfcMessageID;
            // References holds only the direct parent id, not the parent's own References chain.
            msg.References.Add(_sourceRfcMessageID);
        }

        var builder = new BodyBuilder { HtmlBody = html };
        foreach (var r in InlineAttachments)
        {
            try
            {
                // 서명 그림은 본문이 가리키는 CID — 첨부를 만든 쪽(Rewrite/canonical)과
                // 같은 이름으로 넣어야 저장본에서도 본문이 그림을 찾는다
                builder.LinkedResources.Add(MailSendRequest.LinkedResourceName(r.Filename), r.Data)
                    .ContentId = CanonicalCID(r.ContentID);
            }
            catch (Exception ex)
            {
                // A failed inline image is logged and skipped, so the message is still built
                // without that picture.
                Serilog.Log.Warning(ex, "[Sender/Draft] 인라인 이미지 부착 실패 — 저장본에서 빠진다 file={File} contentId={ContentId}",
                    FileForLog(r.Filename), ContentIdForLog(r.ContentID));
            }
        }
        if (card is { } img)
        {
            try
            {
                builder.LinkedResources.Add(MailSendRequest.LinkedResourceName(img.Filename), img.Data)
                    .ContentId = img.ContentID;
            }
            catch (Exception ex)
            {
                // 명함 로고가 빠지면 저장된 초안에서 명함 이미지가 깨진다
                Serilog.Log.Warning(ex, "[Sender/Draft] 명함 로고 부착 실패 — 저장본의 명함 이미지가 깨진다 file={File}",
                    FileForLog(img.Filename));
            }
        }
        foreach (var a in attachments)
            builder.Attachments.Add(a.Filename, a.Data);
        msg.Body = builder.ToMessageBody();
        return msg;
    }

    // 나갈 첨부를 모은다 — 넘어왔고(이월본) + 사용자가 더 붙인 파일
    // (발송 거부 판정과 같은 계획 — 한쪽만 달리면 아래에 파일이 왔다고 표시하고도 거절한다)
    internal static OutgoingAttachmentPlan PlanOutgoingAttachments(
        bool carriesAttachments, IEnumerable<CarriedAttachment> carried,
        IEnumerable<string> userPaths, Func<string, byte[]> readUserFile)
    {
        var list = new List<MailSendAttachment>();
        var dropped = new List<DroppedAttachment>();
        // Only bytes actually sent count for de-duplication, so a dropped carried item never
        // causes a user file to be discarded.
        var sent = new List<MailSendAttachment>(); // 중복 판정은 보낸 것끼리만 — 못 얹은 건 거절 대상이 아니다
        var attached = new List<object>(); // 보낸 것의 원본 대상
        var duplicates = 0;

        // With carriesAttachments false, carried items are neither sent nor listed as dropped.
        if (carriesAttachments)
        foreach (var a in carried)
        {
            // 이월본 이름이 비면 generic 이름으로 둔다
            var name = SafeAttachmentName(a.Filename);
            // 바이트가 없는 이월본은 실을 수 없다 — 빠진 것으로 적는다
            if (a.Data is not { Length: > 0 } onlyBytes)
            {
                dropped.Add(new DroppedAttachment(name, Carried: true, "bytes_unavailable", a));
                continue;
            }
            var ma = new MailSendAttachment(onlyBytes, name);
            list.Add(ma);
            sent.Add(ma);
            attached.Add(a);
        }
        foreach (var path in userPaths)
        {
            var name = SafeAttachmentName(Path.GetFileName(path));
            byte[] bytes;
            try
            {
                bytes = readUserFile(path);
            }
            catch (Exception ex)
            {
                // 못 읽은 파일은 보낸 목록에 허위로 올리지 않는다
                // 사라진 것(FileNotFoundException)과 읽을 수 없는 것(권한·잠김)을 다른 코드로 둔다
                var code = ex is FileNotFoundException or DirectoryNotFoundException
                    ? "not_found" : "unreadable_" + ex.GetType().Name;
                Serilog.Log.Debug("[Sender/Attach] 첨부 읽기 실패 file={File} code={Code}", FileForLog(name), code);
                // Read failures go to dropped rather than throwing, so the caller can refuse with
                // the file's name.
                dropped.Add(new DroppedAttachment(name, Carried: false, code, path));
                continue;
            }
            // The path is recorded as attached even when skipped as a duplicate, since its content
            // still leaves with the carried copy.
            attached.Add(path);
            // 넘어온 원본과 사용자가 붙인 사본의 이름·바이트가 같으면 첨부가 두 번 실린다 — 여기서 거른다
            // (이름+바이트 완전 일치). 바이트 수만 같은 다른 파일은 버리지 않는다
            if (sent.Any(p => string.Equals(p.Filename, name, StringComparison.OrdinalIgnoreCase)
                              && p.Data.AsSpan().SequenceEqual(bytes)))
            {
                duplicates++;
                Serilog.Log.Debug("[Sender/Attach] 이월분과 같은 첨부 — 중복 제외 file={File} size={Size}",
                    FileForLog(name), SizeForLog(bytes.Length));
                continue;
            }
            list.Add(new MailSendAttachment(bytes, name));
        }
        return new OutgoingAttachmentPlan(list, dropped, duplicates, attached);
    }

    /// <summary>
    /// Null, empty or whitespace names become "attachment", so every planned entry has a filename.
    /// </summary>
    private static string SafeAttachmentName(string? name)
        => string.IsNullOrWhiteSpace(name) ? "attachment" : name!;

    private OutgoingAttachmentPlan CollectOutgoingAttachments()
        => PlanOutgoingAttachments(CarriesAttachments, CarriedAttachments.ToList(),
            Attachments.ToList(), ReadUserAttachmentBytes);

    // 혼합 목록이면 첫 항목이 어느 쪽인지에 따라 문구가 바뀐다 — "첨부가 왔는데 없어졌다"가,
    // 애초에 붙인 적 없는 첨부를 잃은 것처럼 들리지 않게
    private static string RefusalMessageFor(DroppedAttachment first, bool forDraft)
    {
        // The text depends only on whether the first dropped item was carried, per the note above.
        if (!forDraft)
            return PersonaLoc.L(first.Carried ? "compose.carriedAttachmentUnavailable" : "compose.attachmentMissing", first.Filename);
        return PersonaLoc.L(first.Carried ? "compose.draftCarriedAttachmentWouldBeLost" : "compose.draftAttachmentWouldBeLost",
            first.Filename);
    }

    // 초안에서 넘어온 첨부는 서버 초안이 쥐고 있다
    private bool IsHeldByServerDraft(object? source)
    {
        // Without a server draft id nothing counts as held, even carried draft attachments.
        if (source == null || string.IsNullOrWhiteSpace(OriginDraftID)) return false;
        if (source is CarriedAttachment { FromDraft: true }) return true;
        // 그 밖에는 저장이 지금의 서버 초안에 실제로 실었다고 기억하는 것만
        return string.Equals(_keptInDraftId, OriginDraftID, StringComparison.Ordinal)
               && _keptInServerDraft.Contains(source);
    }

    private static string DraftOmittedNotice(IReadOnlyList<DroppedAttachment> omitted)
        => PersonaLoc.L("compose.draftSavedWithoutAttachments",
            string.Join(", ", omitted.Select(d => d.Filename)));

    // 로그에는 Content-ID 원문 대신 가명을 남긴다 —
    // 서명 그림 CID(image001.png@01CF2F6E.1DE3C790 같은 메일 식별자)
    private static string ContentIdForLog(string? contentId)
    {
        // Pseudonym failures yield "?" instead of throwing, so logging never breaks the attachment
        // step.
        try { return string.IsNullOrEmpty(contentId) ? "-" : Lanrera.Windows.ViewModels.LogPrivacy.Pseudonym(contentId); }
        catch (Exception ex) { Serilog.Log.Debug("[Sender/Log] Content-ID 표식 실패 → ? code={Code}", ex.GetType().Name); return "?"; }
    }

    private static string OutgoingAttachmentsRoot => Lanrera.Windows.Core.AccountDataFolder.DirUnder(AppDataFolder.Root, "OutgoingAttachments");

    // 첨부를 고른 시점에 원본을 복사해 둔다 — 보낼 때 원본을 다시 열지 않아도 되게.
    // 아직 복사가 없는 항목은 새로 시작하고, 목록에서 빠진 항목의 복사본은 지운다
    private void SyncAttachmentSnapshots()
    {
        foreach (var p in Attachments)
        {
            // Each path starts at most one copy; a path already in the map keeps its existing task
            // even if it is still running.
            if (_attachmentSnapshots.ContainsKey(p)) continue;
            _attachmentSnapshots[p] = Task.Run(() => CopyIntoOutgoingSandbox(p));
        }
        // 항목이 지워진 스냅샷도 정리한다 — 완료 결과의 복사본을 지운다
        foreach (var key in _attachmentSnapshots.Keys.Where(k => !Attachments.Contains(k)).ToList())
        {
            var t = _attachmentSnapshots[key];
            // The entry leaves the map before its task finishes, so a later
            // ReadUserAttachmentBytes for this path reads the source file.
            _attachmentSnapshots.Remove(key);
            // The removed item's copy may still be in progress, so deletion waits for the task; a
            // faulted or cancelled copy passes null, which DeleteSandboxCopy ignores.
            t.ContinueWith(done => DeleteSandboxCopy(done.Status is TaskStatus.RanToCompletion ? done.Result : null),
                TaskScheduler.Default);
        }
    }

    // 복사본은 복사본만의 폴더에 원본 이름으로 둔다 — 지울 때 폴더째 지우니 고아가 남지 않는다.
    // 실패하면 만든 폴더를 지우고 null을 돌려준다 — 보낼 때 원본을 읽는다
    private static string? CopyIntoOutgoingSandbox(string path)
    {
        string? dir = null;
        try
        {
            // A fresh GUID folder per copy keeps the original filename unique, and CreateNew then
            // never overwrites.
            dir = Path.Combine(OutgoingAttachmentsRoot, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var copy = Path.Combine(dir, Path.GetFileName(path));
            // 공유 핸들로 연다 — 다른 앱이 쓰는 중인 파일도 읽는다
            using (var src = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var dst = new FileStream(copy, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                src.CopyTo(dst);
            return copy;
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning("[Sender/Attach] 첨부 복사본 만들기 실패 — 보낼 때 원본을 읽는다 file={File} code={Code}",
                FileForLog(Path.GetFileName(path)), ex.GetType().Name);
            // Only the folder this call made is cleaned; leftovers fall to the startup purge.
            if (dir != null)
                try { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
                catch (Exception dex) { Serilog.Log.Debug("[Sender/Attach] 실패한 복사본 폴더 정리 실패 — 다음 실행의 고아 청소 code={Code}", dex.GetType().Name); }
            return null;
        }
    }

    // 복사본 폴더가 루트 바로 아래면 폴더째 지우고, 아니면 파일만 지운다
    private static void DeleteSandboxCopy(string? copyPath)
    {
        if (string.IsNullOrEmpty(copyPath)) return;
        try
        {
            var root = Path.GetFullPath(OutgoingAttachmentsRoot);
            var dir = Path.GetDirectoryName(Path.GetFullPath(copyPath));
            // A copy dir is deleted whole only when its parent equals the root with trailing
            // separators trimmed; otherwise only the file is removed, so a path outside the
            // sandbox never loses its folder.
            if (dir != null && string.Equals(Path.GetDirectoryName(dir), root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), StringComparison.Ordinal))
                Directory.Delete(dir, true); // 이 앱이 만든 복사본 폴더 — 안의 것까지 한 번에
            else if (File.Exists(copyPath)) File.Delete(copyPath);
        }
        catch (Exception ex) { Serilog.Log.Debug("[Sender/Attach] 첨부 복사본 지우기 실패 — 다음 실행에 정리 code={Code}", ex.GetType().Name); }
    }

    // 이 실행보다 이전에 쓴 폴더만 지운다 — 지금 막 만든 사본은 보낼 때까지 살아 있어야 한다
    private static void PurgeStaleOutgoingAttachmentsOnce()
    {
        // Only the first call in the process starts the purge; later calls see 1 and return at
        // once.
        if (Interlocked.Exchange(ref _sandboxPurged, 1) == 1) return;
        Task.Run(() =>
        {
            try
            {
                var root = OutgoingAttachmentsRoot;
                if (!Directory.Exists(root)) return;
                var startedAt = System.Diagnostics.Process.GetCurrentProcess().StartTime.ToUniversalTime();
                var removed = 0;
                var failed = 0;
                foreach (var dir in Directory.EnumerateDirectories(root))
                {
                    try
                    {
                        // Folders written at or after process start may hold copies this run still
                        // needs, so only folders older than the start time are deleted.
                        if (Directory.GetLastWriteTimeUtc(dir) >= startedAt) continue;
                        Directory.Delete(dir, true);
                        removed++;
                    }
                    catch (Exception ex)
                    {
                        failed++;
                        Serilog.Log.Debug("[Sender/Attach] 고아 첨부 복사본 폴더 지우기 실패 code={Code}", ex.GetType().Name);
                    }
                }
                if (removed + failed > 0)
                    Serilog.Log.Debug("[Sender/Attach] 고아 첨부 복사본 청소 removed={Removed} failed={Failed}", removed, failed);
            }
            catch (Exception ex)
            {
                Serilog.Log.Debug("[Sender/Attach] 고아 첨부 복사본 청소 건너뜀 code={Code}", ex.GetType().Name);
            }
        });
    }

    // 보내기 전에 복사본 만들기를 끝낸다 — 보통 이미 끝나 있어 즉시 돌아온다.
    // 시한을 넘기면 못 끝낸 항목은 보내는 시점에 원본을 직접 읽는다
    private async Task AwaitAttachmentSnapshotsAsync()
    {
        var pending = Attachments.Select(p => _attachmentSnapshots.TryGetValue(p, out var t) ? t : null)
            .Cast<Task<string?>>().Where(t => t != null && !t.IsCompleted).ToList();
        if (pending.Count == 0) return;
        var all = Task.WhenAll(pending);
        // The wait is bounded; on timeout sending goes on, and unfinished items fall back to
        // reading the source in ReadUserAttachmentBytes.
        if (await Task.WhenAny(all, Task.Delay(SnapshotWaitBudget)) != all)
            Serilog.Log.Warning("[Sender/Attach] 첨부 복사본 대기 시간 초과 {Sec}s — 남은 {N}개는 원본을 읽는다",
                (int)SnapshotWaitBudget.TotalSeconds, pending.Count(t => !t.IsCompleted));
    }

    private byte[] ReadUserAttachmentBytes(string path)
    {
        // Only a finished copy is used; a copy still running or failed is never waited for here,
        // so the source is read instead.
        if (_attachmentSnapshots.TryGetValue(path, out var snap) && snap.Status == TaskStatus.RanToCompletion)
        {
            var copy = snap.Result;
            if (copy != null)
                try { return ReadSharedFile(copy); }
                catch (Exception ex)
                {
                    // 복사본을 못 읽으면 원본을 직접 읽는다
                    Serilog.Log.Debug("[Sender/Attach] 첨부 복사본 읽기 실패 — 원본으로 file={File} code={Code}",
                        FileForLog(Path.GetFileName(path)), ex.GetType().Name);
                }
        }
        return ReadSharedFile(path); // 쓰기 중인 파일도 공유 핸들로 읽는다
    }

    // 공유 핸들로 연다. 길이를 알면 그만큼 미리 잡아 큰 이미지가 용량을 두 배로 잡지 않는다
    private static byte[] ReadSharedFile(string path)
    {
        using var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        // Capacity 0 covers unseekable or empty streams and lengths at or over int.MaxValue; the
        // MemoryStream then grows as it reads.
        var capacity = source.CanSeek && source.Length > 0 && source.Length < int.MaxValue ? (int)source.Length : 0;
        using var buffer = new MemoryStream(capacity);
        source.CopyTo(buffer);
        return buffer.ToArray();
    }

    private static string BuildOriginalMessageBlockHtml(EmailEntity email)
        => OriginalMessageQuote.Html(email);

    private void SaveFromButton()
    {
        // Reset first so a save from this button reports through a toast even if a closing save
        // came before.
        _savingForExit = false; // 버튼 저장은 닫기 저장이 아니다 — 결과는 토스트로 알린다
        // 서버에 닿지 않는 상태에서 저장을 누르면 그래도 저장할지 묻는다
        if (!DraftServerReachable())
        {
            var choice = Lanrera.Windows.ViewModels.UserPrompt.Ask(
                PersonaLoc.L("compose.offlineWarning"), null, OfflineSaveChoices, 1);
            Serilog.Log.Information("[Sender/Draft] 오프라인 저장 경고 → {Choice} mode={Mode} draft={Draft}",
                choice == 0 ? "save_anyway" : choice == -1 ? "no_choice" : "cancel", Mode, Lanrera.Windows.ViewModels.LogPrivacy.MailTag(OriginDraftID));
            // Both cancel and a closed prompt (-1) abort; only choice 0 saves.
            if (choice != 0) return; // 저장하지 않는다
        }
        SaveNowExplicitly();
    }

    // 명시 저장은 껍데기로 예외를 파일 로그와 상태 줄까지 닿게 한다 — async void의 예외가 조용히 사라지지 않게
    public async void SaveNowExplicitly()
    {
        // Exceptions are caught here because an async void method would otherwise let them escape
        // unobserved.
        try { await SaveDraftNowAsync(); }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "[Sender/Draft] 명시 저장 껍데기 예외 account={Account}", Lanrera.Windows.ViewModels.LogPrivacy.MaskEmails(AccountEmail));
            ResultMessage = PersonaLoc.L("compose.saveFailed", ex.Message);
        }
    }

    // 저장은 한 번에 하나 — 저장 도중의 호출은 진행 중인 저장이 끝난 뒤 한 번 더 저장하도록 표시만 한다
    public Task SaveDraftNowAsync()
    {
        IsSavingDraft = true;
        var inFlight = _saveInFlight;
        // A save already running absorbs this call: it is flagged to repeat once more, and the
        // caller awaits the same task, so saves never overlap.
        if (inFlight is { IsCompleted: false })
        {
            _savePendingAfterInFlight = true;
            return inFlight;
        }
        var run = RunSaveChainAsync();
        _saveInFlight = run;
        return run;
    }

    // 뒤따르는 저장은 마지막으로 저장된 상태에서 바뀌지 않았으면 쓰지 않는다.
    // 성공 알림은 한 번(첨부가 빠진 안내는 한 번 더), 실패 알림도 한 번
    private async Task RunSaveChainAsync()
    {
        var first = true;
        var notified = false;
        var failNotified = false;
        var omittedNotified = false;
        try
        {
            do
            {
                // Cleared before each pass, so a request that arrives during this pass sets it
                // again and causes one more loop.
                _savePendingAfterInFlight = false;
                // Only follow-up passes may be skipped; the first pass always saves, even with no
                // change.
                if (!first && await IsUnchangedSinceLastSaveAsync()) break;
                first = false;
                var (saved, omittedNotice) = await SaveDraftBodyAsync();
                // A later pass notifies again only when it brings an omitted-attachments notice
                // not yet shown, so at most two success notices appear per chain.
                if (saved && (!notified || omittedNotice != null && !omittedNotified))
                {
                    notified = true;
                    if (omittedNotice != null) omittedNotified = true;
                    NotifyDraftSaved(omittedNotice);
                }
                if (!saved && !failNotified)
                {
                    failNotified = true;
                    NotifyDraftNotSaved(ResultMessage);
                }
            } while (_savePendingAfterInFlight);
        }
        finally
        {
            // Cleared in finally so an exception mid-chain does not leave a pending repeat that a
            // later chain would inherit.
            _savePendingAfterInFlight = false;
            IsSavingDraft = false;
        }
    }

    // 작성 창이 열려 있으면 토스트, 닫으며 저장했으면 알림 센터로 알린다
    private void NotifyDraftSaved(string? omittedNotice = null)
    {
        if (!_savingForExit)
        {
            ShowToast(omittedNotice ?? PersonaLoc.L("toast.saved"), 3);
            return;
        }
        try
        {
            Lanrera.Windows.Views.Workflow.Alarm.WorkflowAlarmCenter.Shared.RaiseTransient(
                PersonaLoc.L("wf.alarm.draftSaved.title"),
                omittedNotice ?? PersonaLoc.L("wf.alarm.draftSaved.body", AccountEmail ?? string.Empty));
        }
        catch (Exception ex)
        {
            // Failing to notify is logged only; the draft is already saved.
            Serilog.Log.Warning(ex, "[#2322] 초안 저장 성공 통지 실패 — 저장 자체는 완료됨");
        }
    }

    private void NotifyDraftNotSaved(string? reason)
    {
        if (!_savingForExit)
        {
            ShowToast(string.IsNullOrWhiteSpace(reason) ? PersonaLoc.L("wf.alarm.draftSaveFailed.title") : reason, 3);
            return;
        }
        try
        {
            Lanrera.Windows.Views.Workflow.Alarm.WorkflowAlarmCenter.Shared.RaiseTransient(
                PersonaLoc.L("wf.alarm.draftSaveFailed.title"),
                string.IsNullOrWhiteSpace(reason) ? PersonaLoc.L("wf.alarm.draftSaveFailed.title") : reason);
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "[Sender/Draft] 초안 저장 실패 통지 실패 — 사유는 작성뷰 상태 줄에만 있다");
        }
    }

    private async Task<bool> IsUnchangedSinceLastSaveAsync()
    {
        try
        {
            await FlushEditorBodyAsync(); // 편집기 내용이 본문에 도착한 뒤에 비교한다
            // No baseline means never unchanged, so a follow-up pass saves.
            return _baselineFingerprint is { } baseline && Fingerprint() == baseline;
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "[Sender/Draft] 저장 지문 비교 실패 — 후속 저장을 그대로 진행");
            // A failed comparison counts as changed, so the follow-up save still runs.
            return false;
        }
    }
}
