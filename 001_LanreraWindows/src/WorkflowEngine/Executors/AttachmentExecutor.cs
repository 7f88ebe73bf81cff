/*
 * Saves a trigger mail's attachments to disk and hands the saved files to later nodes through the
 * run context. It fetches the attachments, then picks one save folder for the whole run: an
 * AI-classified subfolder, or the manager's folder rule. Each attachment passes a keyword filter
 * and an optional AI check, gets its final name, and is saved through the manager. Each saved path
 * is recorded with its length and write time in the static Written map, which is shared by every
 * instance and run, so WroteUnchanged can later check the file. Trusted body links can then be
 * downloaded the same way.
 */
using System.Collections.Concurrent;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.WorkflowEngine.Config;
using Lanrera.Windows.WorkflowEngine.Core;
using Lanrera.Windows.WorkflowEngine.Tools.Comm;
using Serilog;

namespace Lanrera.Windows.WorkflowEngine.Executors;

/// <summary>
/// 첨부 저장 노드: 트리거 메일의 첨부를 꺼내 조건(크기 범위·파일명 낱말·확장자·AI 판정)에 맞는 것만 저장 폴더
/// (저장 위치 + 하위 폴더 규칙, 또는 AI 내용 분류 폴더)에 쓴다. 파일명은 패턴이나 AI 제안으로 정한다.
/// 저장한 파일은 <c>attachment_saved_files</c>(name·path·size)로 하류(메일 발송·승인)에 넘긴다.
/// </summary>
public sealed class AttachmentExecutor : INodeExecutor
{
    /// <summary>이 노드가 쓴 파일 — 경로 → (길이, 마지막 쓰기 시각). 발송 노드가 "쓴 그대로인지" 확인한다.</summary>
    private static readonly ConcurrentDictionary<string, (long Length, DateTime WriteUtc)> Written =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>본문 링크 내려받기 상한 — 한 메일에서 이만큼만 따라간다.</summary>
    private const int MaxLinkDownloads = 10;
    /// <summary>
    /// One static client serves every executor. A 60-second timeout shows up as
    /// TaskCanceledException, which DownloadLinkAsync treats as a failed link only while the
    /// caller's token is not cancelled.
    /// </summary>
    private static readonly HttpClient LinkHttp = new() { Timeout = TimeSpan.FromSeconds(60) };

    private readonly IWorkflowAiClient? _ai;
    private readonly IWorkflowAttachmentSource? _source;
    private readonly AttachmentNodeManager _manager = new();

    public AttachmentExecutor(IWorkflowAiClient? ai, IWorkflowAttachmentSource? source)
    {
        _ai = ai;
        _source = source;
    }

    /// <summary>첨부 저장 노드가 쓴 파일이고, 그 뒤로 바뀌지 않았는가.</summary>
    public static bool WroteUnchanged(string path)
    {
        try
        {
            // Keys are stored as full paths (case-insensitive), so a relative or differently cased
            // path still matches. Any path error lands in the catch and returns false.
            var full = Path.GetFullPath(path);
            if (!Written.TryGetValue(full, out var stamp)) return false;
            var info = new FileInfo(full);
            // Both stamps must match exactly. A rewrite with the same length still fails on its
            // newer write time, and a deleted file fails on Exists.
            return info.Exists && info.Length == stamp.Length && info.LastWriteTimeUtc == stamp.WriteUtc;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public async Task<NodeExecutionResult> ExecuteAsync(WorkflowNode node, WorkflowExecutionContext context, CancellationToken ct = default)
    {
        var config = node.Config;
        var email = context.TriggerEmail;
        var runTag = WorkflowRunTrace.RunShort(context.RunId);
        // A missing source fails the node before anything is fetched.
        if (_source is null)
            throw WorkflowExecutionException.InvalidConfiguration(node.Id, "attachment source unavailable");

        // Inline parts are included only when the flag is exactly true; null counts as false.
        var files = await _source.FetchAttachmentsAsync(email, config.AttachmentIncludeInline == true, ct).ConfigureAwait(false);
        var send = _ai is null ? null : new WorkflowActionSender(_ai.SendWorkflowActionRequestOutcomeAsync);
        var subject = email.Subject ?? string.Empty;
        var snippet = Utilities.TextClip.Prefix(email.BodyTextForAi ?? string.Empty, 1000) ?? string.Empty;

        var customPath = context.ResolveTemplate(config.AttachmentCustomPath ?? string.Empty);
        string dir;
        // Content classification needs an AI sender and at least one file. Otherwise the same rule
        // value goes to ResolveDirectory.
        if (config.AttachmentAutoFolder == AttachmentFolderRule.ByContent && send is not null && files.Count > 0)
        {
            var baseDir = _manager.ResolveSaveDirectory(config.AttachmentSaveDir, customPath);
            var existing = _manager.ExistingSubfolders(baseDir);
            // An unset merge sensitivity defaults to Normal.
            var threshold = (config.AttachmentFolderMergeSensitivity ?? AttachmentFolderMergeSensitivity.Normal).Threshold();
            var folder = await _manager.ClassifyContentFolderAsync(send, files.Select(f => f.FileName).ToList(),
                subject, snippet, existing, threshold, ct).ConfigureAwait(false);
            // The AI's folder name always passes through SanitizeFolder before it is joined to the
            // base folder.
            dir = Path.Combine(baseDir, AttachmentFolderTool.SanitizeFolder(folder));
        }
        else
        {
            dir = _manager.ResolveDirectory(config.AttachmentSaveDir, customPath, config.AttachmentAutoFolder, email);
        }

        var sizeRange = config.AttachmentCondition == AttachmentCondition.SizeRange;
        // Bounds apply only under SizeRange; otherwise they span 0..int.MaxValue. Example:
        // SizeRange with only a minimum of 1024 set gives 1024..int.MaxValue.
        var minSize = sizeRange ? config.AttachmentMinSize ?? 0 : 0;
        var maxSize = sizeRange ? config.AttachmentMaxSize ?? int.MaxValue : int.MaxValue;
        var keyword = config.AttachmentFilenameKeyword?.Trim();
        // This is checked on the raw setting before template resolution, so a pattern that
        // resolves to empty still counts as configured.
        var patternConfigured = !string.IsNullOrWhiteSpace(config.AttachmentNamePattern);
        var pattern = context.ResolveTemplate(config.AttachmentNamePattern ?? string.Empty);

        var saved = new List<Dictionary<string, string>>();
        var failed = 0;
        var filtered = 0;
        foreach (var (fileName, bytes) in files)
        {
            ct.ThrowIfCancellationRequested();
            // A case-insensitive substring test on the original name, e.g. "INVOICE" matches
            // "invoice_03.pdf". A keyword that is blank after trimming disables the filter.
            if (!string.IsNullOrEmpty(keyword) && !fileName.Contains(keyword, StringComparison.OrdinalIgnoreCase))
            {
                filtered++;
                continue;
            }
            // Without a sender or a non-blank prompt, the attachment skips the AI check and
            // passes. With both, one AI request is made per attachment.
            if (config.AttachmentCondition == AttachmentCondition.AiJudge && send is not null
                && !string.IsNullOrWhiteSpace(config.AttachmentAiPrompt))
            {
                var prompt = context.ResolveTemplate(config.AttachmentAiPrompt) + "\n\nAttachment file name: " + fileName;
                if (!await LLMRequestTool.RequestJudgmentAsync(send, prompt, email, ct).ConfigureAwait(false))
                {
                    filtered++;
                    continue;
                }
            }

            string target;
            if (config.AttachmentFilenameMode == AttachmentFilenameMode.AiSuggest && send is not null)
            {
                var stem = await _manager.SuggestFilenameStemAsync(send, fileName, subject, snippet, ct).ConfigureAwait(false);
                // The original extension is kept. For example, stem "Q3 report" with "a.pdf" gives
                // "Q3 report.pdf". A blank stem falls back to the original name.
                target = string.IsNullOrWhiteSpace(stem) ? fileName : stem + Path.GetExtension(fileName);
            }
            else
            {
                target = _manager.ResolveNodeFilename(fileName, patternConfigured, pattern);
            }

            try
            {
                // The extension filter and size bounds are applied inside the save. A FilteredOut
                // result counts as filtered; any other unsaved result counts as failed.
                var outcome = await _manager.SaveAttachmentAsync(bytes, target, dir, config.AttachmentOverwrite == true,
                    config.AttachmentExtFilter, minSize, maxSize, ct).ConfigureAwait(false);
                if (outcome.IsSaved && outcome.Path is { } path)
                {
                    var full = Path.GetFullPath(path);
                    var info = new FileInfo(full);
                    // The stamp is taken right after writing, so WroteUnchanged compares against
                    // exactly what this node wrote. A later save to the same path replaces the
                    // earlier stamp.
                    Written[full] = (info.Length, info.LastWriteTimeUtc);
                    // "size" is the in-memory byte count, not a re-read of the file on disk.
                    saved.Add(new Dictionary<string, string>
                    {
                        ["name"] = Path.GetFileName(full),
                        ["path"] = full,
                        ["size"] = bytes.Length.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    });
                }
                else if (outcome.Result == AttachmentSaveResult.FilteredOut) filtered++;
                else failed++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Only IO and access errors are counted and skipped; any other exception aborts
                // the node.
                failed++;
                Log.Warning("[AttachmentExecutor] 첨부 저장 실패 {File} kind={Kind} (run {Run})", AiObservation.FileTag(target), ex.GetType().Name, runTag);
            }
        }

        // 본문의 신뢰 도메인 링크(클라우드 공유 등)도 파일로 내려받는다.
        var linkCount = 0;
        if (config.AttachmentDownloadLinks == true)
        {
            // Links are taken in the order ExtractTrustedLinks yields them, capped at
            // MaxLinkDownloads. Each skipped link is not counted.
            foreach (var link in _manager.ExtractTrustedLinks(email.BodyHtml).Take(MaxLinkDownloads))
            {
                var saved1 = await DownloadLinkAsync(link, dir, config, minSize, maxSize, ct).ConfigureAwait(false);
                if (saved1 is null) continue;
                saved.Add(saved1);
                linkCount++;
            }
        }

        // The list mixes saved attachments and link downloads. The saved count includes both, and
        // the link count is stored on its own.
        context.Store("attachment_saved_files", (IReadOnlyList<Dictionary<string, string>>)saved);
        context.Store("attachment_link_download_count", linkCount);
        context.Store("attachment_saved_count", saved.Count);
        context.Store("attachment_save_dir", dir);
        context.Store("attachment_failed_count", failed);
        Log.Information("[AttachmentExecutor] 첨부 {Total}개 중 저장 {Saved} · 걸러짐 {Filtered} · 실패 {Failed} 폴더 {Dir} (run {Run})",
            files.Count, saved.Count, filtered, failed, AiObservation.FileTag(dir), runTag);
        // The node continues even when every save failed; failures show only in the stored counts
        // and the log.
        return NodeExecutionResult.ContinueResult;
    }

    /// <summary>링크 하나를 내려받아 저장한다. 받을 수 없는 응답(오류·HTML 안내 페이지·크기 밖)이면 null.</summary>
    private async Task<Dictionary<string, string>?> DownloadLinkAsync(Uri link, string dir, WorkflowNodeConfig config,
        int minSize, int maxSize, CancellationToken ct)
    {
        // The request goes to the manager's rewritten URL, not the raw link.
        var url = _manager.DirectDownloadUrl(link);
        try
        {
            using var resp = await LinkHttp.GetAsync(url, ct).ConfigureAwait(false);
            // The whole body is read into memory before the status, size and media-type verdict is
            // taken.
            var bytes = await resp.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
            var verdict = _manager.ClassifyResponse((int)resp.StatusCode, bytes.Length, resp.Content.Headers.ContentType?.MediaType, minSize, maxSize);
            if (!verdict.Accepted)
            {
                Log.Information("[AttachmentExecutor] 링크 내려받기 건너뜀 {Url} 사유={Reason}", LogPrivacy.SafeUrl(url.ToString()), verdict.Reason);
                return null;
            }
            // Content headers come first, so when a name appears in both sets the content header's
            // values win. Multiple values are joined with ", ".
            var headers = resp.Content.Headers.Concat(resp.Headers)
                .GroupBy(h => h.Key, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => string.Join(", ", g.First().Value), StringComparer.OrdinalIgnoreCase);
            var name = _manager.DownloadFilename(headers, url);
            var outcome = await _manager.SaveAttachmentAsync(bytes, name, dir, config.AttachmentOverwrite == true,
                config.AttachmentExtFilter, minSize, maxSize, ct).ConfigureAwait(false);
            // Downloads go through the same save, extension filter and size bounds as attachments.
            if (!outcome.IsSaved || outcome.Path is not { } path) return null;
            var full = Path.GetFullPath(path);
            var info = new FileInfo(full);
            Written[full] = (info.Length, info.LastWriteTimeUtc);
            return new Dictionary<string, string>
            {
                ["name"] = Path.GetFileName(full),
                ["path"] = full,
                ["size"] = bytes.Length.ToString(System.Globalization.CultureInfo.InvariantCulture),
            };
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or TaskCanceledException && !ct.IsCancellationRequested)
        {
            // Reached only for HTTP, IO or timeout errors while the caller is not cancelling. A
            // real cancellation propagates instead.
            Log.Warning("[AttachmentExecutor] 링크 내려받기 실패 {Url} kind={Kind}", LogPrivacy.SafeUrl(url.ToString()), ex.GetType().Name);
            return null;
        }
    }
}
