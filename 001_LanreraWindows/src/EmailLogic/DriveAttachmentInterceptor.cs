using Lanrera.Windows.Manager;
using Lanrera.Windows.Logger;
using Lanrera.Windows.Models;
using Lanrera.Windows.ViewModels;

namespace Lanrera.Windows.EmailLogic;

/// <summary>
/// IPC 핸들러 진입부 — 큰 첨부를 메일 프로바이더 저장소로 오프로드.
/// 1. 계정의 provider 판정 (Google → Drive, Outlook → OneDrive)
/// 2. 임계를 넘는 첨부 감지 → 해당 저장소 업로드
/// 3. 업로드 성공분은 attachment 목록에서 제거, 링크를 본문에 삽입
/// 4. 남은 첨부 list 반환
///
/// <para/>스코프 폴백 — 저장소 스코프를 받지 않은 계정은 <b>건너뛰고 원본을 그대로 보낸다</b>(한도를 넘기면
/// 프로바이더가 거절한다).
/// </summary>
public sealed class DriveAttachmentInterceptor
{
    private readonly UserManager _users;
    private readonly ImapLogger _log;
    private readonly IDriveUploadService? _drive;
    private readonly OneDriveUploadService? _oneDrive;

    public DriveAttachmentInterceptor(
        UserManager users,
        ImapLogger log,
        IDriveUploadService? drive = null,
        OneDriveUploadService? oneDrive = null)
    {
        _users  = users;
        _log    = log;
        _drive  = drive;
        _oneDrive = oneDrive;
    }

    // 오프로드 기준은 프로바이더의 첨부 한도다. 값은 <see cref="AttachmentSizePolicy"/>에서 온다.
    private static readonly long DriveThresholdBytes       = AttachmentSizePolicy.SmtpRawLimit;
    private static readonly long GraphInlineThresholdBytes = AttachmentSizePolicy.GraphInlineRawLimit;

    public async Task<MailSendRequest> ProcessAsync(
        MailSendRequest request,
        CancellationToken ct = default)
    {
        // 1. 계정의 provider 판정
        string provider;
        try
        {
            var account = await _users.GetAsync(request.From, ct);
            if (account is null)
                _log.Debug("[OffloadInterceptor] 계정 행 없음 — google 로 가정 account={Account} cid={Cid}",
                    LogPrivacy.MaskEmails(request.From), request.ClientId);
            // Without an account row, the provider is taken to be "google", and the lowercase form
            // lets "Google" or "GMAIL" match the branches below.
            provider = account?.Provider?.ToLowerInvariant() ?? "google";
        }
        catch (Exception ex)
        {
            _log.Warn(ex,
                "[OffloadInterceptor] 계정 조회 실패 — 오프로드 건너뜀(원본 그대로) attachments={Files} cid={Cid}",
                FilesForLog(request.Attachments), request.ClientId);
            // Because this is before any upload, returning here has nothing to undo.
            return request;   // Provider 식별 실패 → attach 사용
        }

        // 2. provider에 맞는 오프로드 서비스 선택 + 저장소 스코프 인증 확인
        long threshold;
        string providerLabel;
        Func<string, CancellationToken, Task<bool>> scopeCheck;
        Func<string, byte[], string, CancellationToken, Task<UploadedFile>> uploader;

        if (provider is "google" or "gmail")
        {
            if (_drive is null)
            {
                LogNoOffload(request, "Google Drive", DriveThresholdBytes, "drive_service_missing");
                return request;
            }
            threshold = DriveThresholdBytes;
            providerLabel = "Google Drive";                  // 사용자에게 보이는 말
            scopeCheck = (email, c) => _drive.HasDriveScopeAsync(email, c);
            uploader = (email, data, name, c) => _drive.UploadTrackedAsync(email, data, name, c);
        }
        else if (provider is "outlook" or "microsoft")
        {
            if (_oneDrive is null)
            {
                LogNoOffload(request, "OneDrive", GraphInlineThresholdBytes, "onedrive_service_missing");
                return request;
            }
            // Outlook accounts are measured against the Graph inline limit, not the SMTP limit, so
            // the same file may be offloaded for one provider and not the other.
            threshold = GraphInlineThresholdBytes;           // Graph 쪽 한도 정책
            providerLabel = "OneDrive";
            scopeCheck = (email, c) => _oneDrive.HasDriveScopeAsync(email, c);
            uploader = (email, data, name, c) => _oneDrive.UploadTrackedAsync(email, data, name, c);
        }
        else
        {
            // DriveThresholdBytes serves only to decide whether this skip is worth a Warn; nothing
            // is offloaded for this provider.
            LogNoOffload(request, provider, DriveThresholdBytes, "provider_unsupported");
            return request; // 그 외 프로바이더는 오프로드하지 않는다
        }

        // 3. 임계를 넘는 첨부 식별
        var largeIndices = new List<int>();
        for (var i = 0; i < request.Attachments.Count; i++)
        {
            // The comparison is strict, so an attachment of exactly threshold bytes stays
            // attached.
            if (request.Attachments[i].Data.Length > threshold)
                largeIndices.Add(i);
        }

        // When nothing is over the threshold, the scope check and any token lookup are skipped,
        // and the request comes back unchanged.
        if (largeIndices.Count == 0) return request;

        // 4. 저장소 스코프 확인 — 없으면 건너뛴다(원본 그대로 보낸다)
        bool hasScope;
        try
        {
            hasScope = await scopeCheck(request.From, ct);
        }
        catch (Exception ex)
        {
            _log.Warn(ex,
                "[OffloadInterceptor] {Provider} 스코프 확인 실패 — 없음으로 간주 cid={Cid}",
                providerLabel, request.ClientId);
            // An exception during the scope check is treated like a missing scope, so the message
            // goes out with its original attachments instead of failing.
            hasScope = false;
        }

        if (!hasScope)
        {
            _log.Warn(
                "[OffloadInterceptor] {Provider} 스코프 없음 — 큰 첨부 {Big}개를 그대로 보낸다(폴백) account={Email} cid={Cid}",
                providerLabel, largeIndices.Count, LogPrivacy.MaskEmails(request.From), request.ClientId);
            return request; // 권한 없음 — 원본 첨부 그대로(한도를 넘기면 프로바이더가 거절)
        }

        // 5. 큰 첨부만 선택해 업로드 — 부분 실패 허용
        // 부분 성공 시 실제로 offload된 것만 첨부 목록/링크에 반영
        var remaining = new List<MailSendAttachment>(request.Attachments);
        var offloadLinks = new List<(string filename, string link, string sizeMb)>();
        var offloaded = new List<OffloadedFile>(); // 발송 예외 시 되지우기용

        // 뒤에서부터 제거해야 인덱스가 안 밀린다
        for (var j = largeIndices.Count - 1; j >= 0; j--)
        {
            var idx = largeIndices[j];
            var att = remaining[idx];
            // 1048576 bytes is one MiB; 5,767,168 bytes comes out as "5.5".
            var sizeMb = (att.Data.Length / 1048576.0).ToString("0.0");

            try
            {
                var uploaded = await uploader(request.From, att.Data, att.Filename, ct);
                offloadLinks.Add((att.Filename, uploaded.Link, sizeMb));
                // An empty or null FileId still yields a link in the body, but the file is not
                // tracked and RemoveOffloadedAsync cannot delete it if sending fails.
                if (uploaded.FileId is { Length: > 0 } fid)
                    offloaded.Add(new OffloadedFile(
                        provider is "google" or "gmail" ? "google" : "outlook",
                        request.From, fid));
                // Only a successful upload drops the attachment, so a failed one stays in the
                // message and the body never gets a link for a file that was not uploaded.
                remaining.RemoveAt(idx);

                _log.Info(
                    "[OffloadInterceptor] {Provider} 업로드 완료: {Name} ({Size}MB) cid={Cid}",
                    providerLabel, FileForLog(att.Filename), sizeMb, request.ClientId);
            }
            catch (Exception uploadEx)
            {
                // 실패한 첨부는 첨부 목록에 그대로 남긴다.
                _log.Error(uploadEx,
                    "[OffloadInterceptor] {Provider} 업로드 실패: {Name} ({Size}MB) — 원본 유지 cid={Cid}",
                    providerLabel, FileForLog(att.Filename), sizeMb, request.ClientId);
                // 저장소 쓰기 권한을 잃었다면 권한 상태를 기록하고 재인가를 요청한다.
                if (IsPermissionFailure(uploadEx))
                {
                    Lanrera.Windows.Manager.Auth.FeaturePermissionGate.Shared.NoteForbidden(
                        request.From, Lanrera.Windows.Manager.Auth.AccountFeature.Files, "offload_upload");
                    // The returned task is discarded, so the prompt for reauthorisation does not
                    // delay sending, and a fault it raises is never observed here.
                    _ = Lanrera.Windows.Manager.Auth.FeaturePermissionGate.Shared.RequestAsync(
                        request.From, Lanrera.Windows.Manager.Auth.AccountFeature.Files, "offload_upload");
                }
            }
        }
        
        // 업로드 전부 실패 → 원본 그대로 반환
        if (offloadLinks.Count == 0)
            return request;

        // 6. 링크 블록을 본문에 삽입
        var linksHtml = BuildOffloadLinksHtml(offloadLinks, providerLabel);
        var newHtml = InsertLinksIntoBody(request.HtmlBody, linksHtml);

        // OffloadedFiles is set only on this path; every earlier return passes the request back
        // unchanged, so cleanup has nothing of its own to delete.
        return request.WithBodyAndAttachments(newHtml, remaining) with
        {
            OffloadedFiles = offloaded,
        };
    }

    /// <summary>
    /// 발송이 최종 실패했을 때 offload로 올린 파일을 지운다 — 저장소 공개 링크가 고아로 남지 않도록.
    /// 실패(권한 없음·네트워크)는 삼킨다: 「지우기」가 본래 오류를 가리게 해서는 안 된다.
    /// </summary>
    public async Task RemoveOffloadedAsync(MailSendRequest request, string reason)
    {
        if (request.OffloadedFiles.Count == 0) return;
        int removed = 0, failed = 0;
        foreach (var f in request.OffloadedFiles)
        {
            try
            {
                // The provider string here must match the "google" written when the file was
                // tracked; any other value goes to OneDrive, so a missing service counts as a
                // failed delete, not as an exception.
                var ok = f.Provider == "google"
                    ? _drive != null && await _drive.DeleteUploadedAsync(f.AccountEmail, f.FileId)
                        .ConfigureAwait(false)
                    : _oneDrive != null && await _oneDrive.DeleteUploadedAsync(f.AccountEmail, f.FileId)
                        .ConfigureAwait(false);
                // False from the default interface method, which deletes nothing, is counted as
                // failed, so every link it leaves behind is reported in the Warn below.
                if (ok) removed++; else failed++;
            }
            catch (Exception ex)
            {
                failed++;
                _log.Debug("[OffloadInterceptor] 올린 파일 지우기 예외 kind={Kind} cid={Cid}",
                    ex.GetType().Name, request.ClientId);
            }
        }
        // 하나라도 못 지웠으면 Warn — 공개 링크가 남은 상태다.
        if (failed > 0)
            _log.Warn(
                "[OffloadInterceptor] 발송 실패 뒤 올린 파일 정리 — 지움 {Removed} · 못 지움 {Failed}(공개 링크가 남는다) reason={Reason} cid={Cid}",
                removed, failed, reason, request.ClientId);
        else
            _log.Info(
                "[OffloadInterceptor] 발송 실패 뒤 올린 파일 정리 — 지움 {Removed} reason={Reason} cid={Cid}",
                removed, reason, request.ClientId);
    }

    /// <summary>
    /// 오프로드 업로드 예외가 「권한 상실」인가.
    /// 구글: <see cref="GoogleDriveUploadException.NoDriveScope"/>.
    /// 원드라이브: Graph 403.
    /// </summary>
    internal static bool IsPermissionFailure(Exception ex) => ex switch
    {
        GoogleDriveUploadException gd when gd.NoDriveScope => true,
        OneDriveUploadException od when od.StatusCode == 403 => true,
        _ => false,
    };

    /// <summary>request의 어떤 첨부가 임계(threshold)를 넘는지 — 숫자만 반환(파일명 제외).</summary>
    private static bool HasOver(MailSendRequest request, long threshold, out int count, out string maxMb)
    {
        count = 0;
        long maxBytes = 0;
        foreach (var a in request.Attachments ?? Array.Empty<MailSendAttachment>())
        {
            // A null attachment or null Data counts as zero bytes, so the count used in the log
            // cannot throw here.
            var len = a?.Data?.LongLength ?? 0L;
            if (len > threshold) count++;
            if (len > maxBytes) maxBytes = len;
        }
        // With no attachments, maxBytes stays 0 and the text reads "0.0".
        maxMb = (maxBytes / 1048576.0).ToString("0.0");
        return count > 0;
    }

    /// <summary>
    /// 오프로드하지 않고 건너뛸 때 로그를 남긴다.
    /// 큰 첨부가 없으면 조용히 넘어가고, 있으면 Warn(원본 첨부 그대로 → 거절될 수 있음). 파일명 없이 개수·용량만.
    /// </summary>
    private void LogNoOffload(MailSendRequest request, string providerLabel, long threshold, string reason)
    {
        // A skip with no oversized attachment writes no log, because sending the original is then
        // within the limit.
        if (!HasOver(request, threshold, out var count, out var maxMb)) return;
        _log.Warn(
            "[OffloadInterceptor] 오프로드 건너뜀 — 큰 첨부 {Big}개(최대 {MaxMb}MB)를 그대로 보낸다(한도 초과로 거절될 수 있음) provider={Provider} reason={Reason} cid={Cid}",
            count, maxMb, providerLabel, reason, request.ClientId);
    }

    /// <summary>개인정보 안전 파일명 포맷 — 방어적 포맷.</summary>
    private static string FileForLog(string? name)
    {
        // Formatting a log name must never break sending, so any exception becomes "?".
        try { return LogPrivacy.ShapeFiles(new[] { name }); } catch { return "?"; }
    }

    private static string FilesForLog(IReadOnlyList<MailSendAttachment>? attachments)
    {
        try { return LogPrivacy.ShapeFiles(attachments?.Select(a => a?.Filename)); } catch { return "?"; }
    }

    /// <summary>링크 블록 HTML 생성.</summary>
    private static string BuildOffloadLinksHtml(
        List<(string filename, string link, string sizeMb)> links,
        string providerLabel)
    {
        var sb = new System.Text.StringBuilder();
        foreach (var (filename, link, sizeMb) in links)
        {
            sb.Append("<div style=\"margin:12px 0;padding:12px 16px;border:1px solid #e0e0e0;")
              .Append("border-radius:8px;background:#f8f9fa;font-family:-apple-system,BlinkMacSystemFont,sans-serif;\">")
              .Append("<a href=\"").Append(link).Append("\" style=\"color:#1a73e8;text-decoration:none;font-weight:500;\">")
              .Append(EmailControl.Html.HtmlSanitizerUtil.EscapeHtml(filename))
              .Append("</a>")
              .Append("<span style=\"color:#666;font-size:12px;margin-left:6px;\">(")
              .Append(EmailControl.Html.HtmlSanitizerUtil.EscapeHtml(sizeMb)).Append(" MB · ")
              // 링크를 올린 곳의 이름 — 본문에 박힌 HTML이라 송신 클라이언트 로캘과 무관하다.
              .Append(EmailControl.Html.HtmlSanitizerUtil.EscapeHtml(providerLabel))  // "Google Drive" / "OneDrive"
              .Append(")</span></div>");
        }
        return sb.ToString();
    }

    private static string InsertLinksIntoBody(string? html, string linksHtml)
    {
        const string marker = "</body>";
        // The match ignores case, so "</BODY>" is found; the block lands before the first match,
        // or at the end when there is none.
        html ??= string.Empty;
        var idx = html.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
        return idx >= 0
            ? html.Insert(idx, linksHtml)
            : html + linksHtml;
    }
}
