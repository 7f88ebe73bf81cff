/*
 * Gets the raw bytes of one stored email attachment. It first looks in the local cache: the row's
 * Data BLOB, then the file at LocalPath. If neither holds the bytes, it picks a backend from the
 * account's provider and the shape of the row's PartID, and downloads through Microsoft Graph or
 * over IMAP. On IMAP, a stale part spec is rebuilt from the message's BODYSTRUCTURE and written
 * back to the row. Fresh bytes are cached either in the database or as a file, through the same
 * EmailDbContext that loaded the row, so one SaveChanges persists every change made to it.
 */
using System.Net.Http;
using MailKit;
using MailKit.Net.Imap;
using Microsoft.EntityFrameworkCore;
using Serilog;
using Lanrera.Windows.Core;
using Lanrera.Windows.Data;
using Lanrera.Windows.Logger;
using Lanrera.Windows.Models;

namespace Lanrera.Windows.Imap;

/// <summary>
/// All collaborators arrive through the primary constructor and are kept in read-only fields. The
/// class holds no other state, so concurrent calls share only these services.
/// </summary>
public sealed class AttachmentManager(PersistenceController persistence, LanreraImapClientFactory factory, AppPaths paths, ImapLogger log, Lanrera.Windows.Manager.UserManager users, Lanrera.Windows.Manager.Auth.AccessTokenManager tokens, IHttpClientFactory httpFactory)
{
    private readonly PersistenceController _persistence = persistence;
    private readonly LanreraImapClientFactory _factory = factory;
    private readonly AppPaths _paths = paths;
    private readonly ImapLogger _log = log;
    private readonly Lanrera.Windows.Manager.UserManager _users = users;
    private readonly Lanrera.Windows.Manager.Auth.AccessTokenManager _tokens = tokens;
    private readonly IHttpClientFactory _httpFactory = httpFactory;

    /// <summary>
    /// Returns the decoded bytes, or null when the row is missing, no backend can be chosen, the
    /// folder cannot be resolved or every fetch fails. Cancellation and IMAP connection or folder
    /// errors are rethrown. The host, port, uid and partId arguments are used only on the IMAP
    /// path.
    /// </summary>
    public async Task<byte[]?> GetAttachmentAsync(
        Guid attachmentId, string accountEmail, string host, int port, string folderRole,
        long uid, string partId, CancellationToken ct = default)
    {
        // PartID 는 원문 토큰을 안 찍고 길이만 찍는다(평문 금지, 존재 여부만).
        _log.Info("[첨부매니저] 진입 id={Id} 계정={Acct} partId길이={PLen} host={Host} port={Port} folder={Folder} uid={Uid}",
            attachmentId, accountEmail, (partId ?? string.Empty).Trim().Length,
            string.IsNullOrEmpty(host) ? "(없음)" : host, port, folderRole, uid);

        // One context per call, owned here and disposed in the finally block. It is passed to the
        // Graph and cache helpers so that changes to the tracked att row are saved by this same
        // context.
        var ctx = _persistence.OpenStoreFor(accountEmail).Create();
        try
        {
            var att = await ctx.EmailAttachments.FirstOrDefaultAsync(a => a.Id == attachmentId, ct);
            if (att is null)
            {
                _log.Warn("[첨부매니저] 중단 — 사유=DB 에 해당 첨부 행 없음(Guid 미스매치) id={Id} 계정={Acct}",
                    attachmentId, accountEmail);
                return null;
            }

            // An empty array counts as a miss and falls through to the file cache and the remote
            // fetch.
            if (att.Data is { Length: > 0 })
            {
                _log.Info("[첨부매니저] 캐시 hit(Data BLOB) id={Id} 파일={File} 바이트={N}",
                    attachmentId, FileTag(att.Filename), att.Data.Length);
                return att.Data;
            }

            // A read failure here is logged and not rethrown, so an unreadable cache file still
            // leads to a remote download.
            if (!string.IsNullOrEmpty(att.LocalPath) && File.Exists(att.LocalPath))
            {
                try
                {
                    var localBytes = await File.ReadAllBytesAsync(att.LocalPath, ct);
                    // 로그에는 파일명·경로 태그만 남긴다(평문 금지)
                    _log.Info("[첨부매니저] 캐시 hit(LocalPath) id={Id} 파일={File} 경로={Path} 바이트={N}",
                        attachmentId, FileTag(att.Filename), FileTag(att.LocalPath), localBytes.Length);
                    return localBytes;
                }
                catch (Exception readEx)
                {
                    _log.Warn("[첨부매니저] 캐시 파일 읽기 실패 — fetch 로 진행 id={Id} 경로={Path}: {Err}",
                        attachmentId, FileTag(att.LocalPath), IoErr(readEx));
                }
            }

            // provider 로 백엔드 선택
            var backend = await ResolveBackendAsync(accountEmail, ct);

            // 좌표가 Graph attachment id 형태면 provider 판정과 무관하게 Graph 로 보낸다 —
            // 이런 좌표로 IMAP 연결을 만들지 않는다.
            if (backend != AttachmentBackend.Graph && LooksLikeGraphAttachmentId(att.PartID))
            {
                // A PartID of 40 or more characters that contains a letter cannot be an IMAP
                // section number. It therefore overrides even an explicit IMAP provider result.
                _log.Warn("[첨부매니저] ★ 백엔드 교정 — provider 판정({Backend})과 좌표 형태가 어긋난다. att.PartID 가 Graph attachment id 형태(길이={Len})라 IMAP 연결을 만들지 않고 Graph 로 보낸다 id={Id} 계정={Acct}",
                    backend, (att.PartID ?? string.Empty).Trim().Length, attachmentId, accountEmail);
                // From here on the Graph path uses only att.BodyId and att.PartID, never the host
                // or port arguments.
                backend = AttachmentBackend.Graph;
            }

            // provider 판정 불가면 좌표 형태로 2차 판정한다 — 특정 못 하면 연결하지 않고 실패시킨다.
            if (backend == AttachmentBackend.Unknown)
            {
                // With no provider, a PartID like "2" or "1.2.1" still allows IMAP. A value like
                // "abc" makes the call return null without opening any connection.
                if (LooksLikeImapPartSpec(att.PartID))
                {
                    _log.Warn("[첨부매니저] provider 판정 불가 — 좌표가 IMAP part specifier 형태({Spec})라 IMAP 으로 진행 id={Id} 계정={Acct}",
                        att.PartID!.Trim(), attachmentId, accountEmail);
                    backend = AttachmentBackend.Imap;
                }
                else
                {
                    _log.Warn("[첨부매니저] 중단 — 사유=provider 판정 불가 + 좌표 형태로도 백엔드 특정 실패. 잘못된 서버에 연결하지 않고 실패시킨다 id={Id} 계정={Acct} PartID={Part}",
                        attachmentId, accountEmail,
                        string.IsNullOrWhiteSpace(att.PartID) ? "(없음)" : att.PartID.Trim());
                    return null;
                }
            }

            _log.Info("[첨부매니저] provider 판정 → {Branch} id={Id} 계정={Acct}",
                backend == AttachmentBackend.Graph ? "Graph 분기 진입" : "IMAP 분기 진입", attachmentId, accountEmail);
            // The Graph path returns directly; everything below is the IMAP path.
            if (backend == AttachmentBackend.Graph)
                return await FetchViaGraphAsync(att, accountEmail, ctx, ct);

            try
            {
                // The using declaration disposes the client when the try block exits, including on
                // the early null returns.
                using var client = await ConnectLoggedAsync(accountEmail, host, port, attachmentId, ct);
                var folder = await ResolveFolderAsync(client, folderRole, ct);
                if (folder is null)
                {
                    _log.Warn("[첨부매니저] 중단 — 사유=폴더 해석 실패 folderRole={Folder} id={Id} 계정={Acct}",
                        folderRole, attachmentId, accountEmail);
                    return null;
                }
                // Read-only access is enough, because the code only fetches body parts and
                // BODYSTRUCTURE.
                if (!folder.IsOpen) await folder.OpenAsync(FolderAccess.ReadOnly, ct);

                // 파트 스펙은 저장된 값(att.PartID)이 최우선이다. DB 값이 빈 경우에만 인자를 쓴다.
                // 둘 다 실패하면 BODYSTRUCTURE 재조회로 스펙을 복원한다.
                var spec = !string.IsNullOrWhiteSpace(att.PartID) ? att.PartID.Trim() : partId;
                // 파트 스펙 결정 출처 — 어느 값이 실제 FETCH 에 쓰였나를 가른다.
                _log.Info("[첨부매니저] IMAP 파트 스펙 결정 spec={Spec} (출처={Src}) uid={Uid} 파일={File} id={Id}",
                    string.IsNullOrWhiteSpace(spec) ? "(없음)" : spec,
                    !string.IsNullOrWhiteSpace(att.PartID) ? "DB att.PartID" : "인자 partId",
                    uid, FileTag(att.Filename), attachmentId);
                // The spec comes from att.PartID when it is non-blank, otherwise from the partId
                // argument. A blank spec makes TryFetchPartAsync return null at once, which sends
                // control to recovery.
                var bytes = await TryFetchPartAsync(folder, uid, spec, ct);
                if (bytes is null)
                {
                    // Recovery fetches BODYSTRUCTURE and matches the attachment against the
                    // message's parts by Content-ID, filename and size.
                    var resolved = await ResolvePartSpecAsync(folder, uid, att, ct);
                    if (!string.IsNullOrEmpty(resolved))
                    {
                        // The row is written back only when the recovered spec differs. A save
                        // failure is logged and ignored, so the bytes can still be fetched and
                        // returned.
                        if (!string.Equals(resolved, att.PartID, StringComparison.Ordinal))
                        {
                            att.PartID = resolved;
                            try { await ctx.SaveChangesAsync(ct); } catch (Exception ex) { _log.Warn("PartID 되쓰기 실패 (id={Id}): {Err}", attachmentId, ex.Message); }
                        }
                        // The fetch is retried only with a new spec, because the same spec has
                        // already failed once.
                        if (!string.Equals(resolved, spec, StringComparison.Ordinal))
                            bytes = await TryFetchPartAsync(folder, uid, resolved, ct);
                    }
                }

                if (bytes is not null)
                {
                    _log.Info("[첨부매니저] IMAP 첨부 바이트 확보 id={Id} 파일={File} 바이트={N} → 캐시 저장",
                        attachmentId, FileTag(att.Filename), bytes.Length);
                    // This also saves the corrected PartID, if the write-back above did not
                    // persist it, since both changes sit on the same tracked entity.
                    await StoreAndCacheAsync(att, accountEmail, bytes, ctx, ct);
                    return bytes;
                }

                _log.Warn("[첨부매니저] IMAP 첨부 fetch 실패 (id={Id}, uid={Uid}, part={Pid}) — 파트 스펙 복원 실패",
                    attachmentId, uid, spec);
                return null;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // The error is logged with host and port before rethrowing, because callers higher
                // up may swallow it.
                _log.Warn("[첨부매니저] IMAP 갈래 예외 — 상위 catch{{}} 에 삼켜지기 전 기록 id={Id} 계정={Acct} host={Host}:{Port} 예외={Type}: {Err}",
                    attachmentId, accountEmail, string.IsNullOrEmpty(host) ? "(없음)" : host, port, ex.GetType().Name, ex.Message);
                throw;
            }
        }
        finally
        {
            // Runs on every exit, including the cache hits, the null returns and thrown
            // exceptions.
            if (ctx is not null) await ctx.DisposeAsync();
        }
    }

    /// <summary>
    /// 계정의 첨부 백엔드 — provider 만으로 결정된다. 계정 행을 못 읽으면 <c>Unknown</c>.
    /// </summary>
    private enum AttachmentBackend { Graph, Imap, Unknown }

    /// <summary>
    /// UserStore 에서 provider 를 읽어 백엔드를 정한다 — 읽기 실패는 <c>Unknown</c>(폴백 임의 판정 금지).
    /// </summary>
    private async Task<AttachmentBackend> ResolveBackendAsync(string accountEmail, CancellationToken ct)
    {
        // Provider lookup decides the backend; any doubt yields Unknown, and the caller then falls
        // back to the PartID shape check.
        var backend = AttachmentBackend.Unknown;
        try
        {
            // Cancellation passes through; any other lookup exception becomes Unknown rather than
            // defaulting to IMAP.
            var user = await _users.GetAsync(accountEmail, ct);
            var provider = user?.Provider?.Trim().ToLowerInvariant();
            _log.Info("[첨부매니저] provider 조회 계정={Acct} 계정행={Row} provider={Prov}",
                accountEmail, user is null ? "없음" : "있음", provider ?? "(없음)");
            if (user is null)
            {
                _log.Warn("[첨부매니저] provider 판정 불가 — UserStore 에 계정 행이 없다 계정={Acct} (IMAP 폴백 금지)",
                    accountEmail);
                return AttachmentBackend.Unknown;
            }
            if (string.IsNullOrEmpty(provider))
            {
                _log.Warn("[첨부매니저] provider 판정 불가 — 계정 행은 있으나 Provider 가 비었다 계정={Acct} (IMAP 폴백 금지)",
                    accountEmail);
                return AttachmentBackend.Unknown;
            }
            // The provider is trimmed and lower-cased first, so " Outlook " maps to Graph. Any
            // other non-empty value, whatever it is, maps to IMAP.
            backend = provider is "microsoft" or "outlook"
                ? AttachmentBackend.Graph : AttachmentBackend.Imap;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            _log.Warn("[첨부매니저] provider 판정 실패(예외) 계정={Acct} 예외={Type}: {Err} — IMAP 폴백 금지, 좌표 형태로 2차 판정한다",
                accountEmail, ex.GetType().Name, ex.Message);
            return AttachmentBackend.Unknown;
        }
        return backend;
    }

    /// <summary>
    /// 좌표(PartID)가 IMAP 섹션 스펙 형태인지 — 점으로 구분된 숫자열("1", "1.2.1").
    /// </summary>
    private static bool LooksLikeImapPartSpec(string? s)
    {
        // True when the trimmed value starts with an ASCII digit and holds only digits and dots.
        // "1.2.1" passes; ".1", "1a" and "" do not.
        var p = s?.Trim();
        if (string.IsNullOrEmpty(p) || !char.IsAsciiDigit(p[0])) return false;
        foreach (var ch in p) if (!(char.IsAsciiDigit(ch) || ch == '.')) return false;
        return true;
    }

    /// <summary>
    /// Graph attachment id 형태(길이≥40, 영문자 포함, IMAP 스펙 형태가 아님)인지.
    /// </summary>
    private static bool LooksLikeGraphAttachmentId(string? s)
    {
        // Needs at least 40 characters after trimming, must fail the IMAP spec test, and must
        // contain at least one ASCII letter. A 40-digit string is rejected by the second check.
        var p = s?.Trim();
        if (string.IsNullOrEmpty(p) || p.Length < 40) return false;
        if (LooksLikeImapPartSpec(p)) return false;
        return p.Any(char.IsAsciiLetter);
    }

    private async Task<ImapClient> ConnectLoggedAsync(string accountEmail, string host, int port, Guid attachmentId, CancellationToken ct)
    {
        try
        {
            // A thin wrapper, so that connection failures are logged with the attachment id before
            // they propagate.
            return await _factory.ConnectAsync(accountEmail, host, port, ct);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            _log.Warn("[첨부매니저] IMAP 연결 실패 — 첨부 불가 id={Id} 계정={Acct} host={Host}:{Port} 예외={Type}: {Err}",
                attachmentId, accountEmail, string.IsNullOrEmpty(host) ? "(없음)" : host, port, ex.GetType().Name, ex.Message);
            throw;
        }
    }

    /// <summary>
    /// Graph 갈래 — IMAP 연결을 만들지 않는다. att.BodyId(=messageId) + att.PartID(=Graph attachmentId)
    /// 좌표로 첨부 바이트를 받은 뒤 <see cref="StoreAndCacheAsync"/> 로 캐시까지 저장한다.
    /// 좌표 부재/토큰 없음은 실패 로그 + null 반환.
    /// </summary>
    private async Task<byte[]?> FetchViaGraphAsync(
        EmailAttachmentEntity att, string accountEmail, EmailDbContext ctx, CancellationToken ct)
    {
        // On the Graph path BodyId is read as the Graph message id and PartID as the Graph
        // attachment id. Both must be non-empty before a token is requested.
        string messageId = att.BodyId;              // Graph MessageID
        string? graphAttachmentId = att.PartID?.Trim(); // Graph attachmentId

        // 값 원문 대신 길이만 찍는다.
        _log.Info("[첨부매니저] Graph 진입 id={Id} 파일={File} message길이={MLen} attachmentId길이={ALen} 계정={Acct}",
            att.Id, FileTag(att.Filename), (messageId ?? string.Empty).Length, (graphAttachmentId ?? string.Empty).Length, accountEmail);

        // Missing coordinates return null without contacting Graph.
        if (string.IsNullOrEmpty(messageId) || string.IsNullOrEmpty(graphAttachmentId))
        {
            _log.Warn("[첨부매니저] Graph 좌표 없음 — 다운로드 불가 (id={Id}, body={Body}, part={Part}) — "
                + "다음 동기화가 메타를 채워야 한다", att.Id, Lanrera.Windows.ViewModels.LogPrivacy.MailTag(messageId), graphAttachmentId ?? "(없음)");
            return null;
        }

        string? token;
        // An exception while getting the token is rethrown. A null or empty token only returns
        // null.
        try { token = await _tokens.GetGraphAccessTokenAsync(accountEmail); }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            _log.Warn("[첨부매니저] Graph 토큰 획득 실패(예외) 계정={Acct} id={Id} 예외={Type}: {Err}",
                accountEmail, att.Id, ex.GetType().Name, ex.Message);
            throw;
        }
        if (string.IsNullOrEmpty(token))
        {
            _log.Warn("[첨부매니저] Graph 토큰 획득 실패(null) — 첨부 다운로드 불가 계정={Acct} id={Id} 파일={File} "
                + "(재동의 마킹/캐시 미스 여부는 직전 AccessTokenManager 로그 참조)",
                accountEmail, att.Id, FileTag(att.Filename));
            return null;
        }
        // 토큰값은 찍지 않고 길이만(평문 금지 규칙).
        _log.Info("[첨부매니저] Graph 토큰 획득 성공(길이={TLen}) — /$value 요청 시작 계정={Acct} id={Id} 파일={File}",
            token.Length, accountEmail, att.Id, FileTag(att.Filename));

        // A fresh client comes from the factory for each download. The token and ids are handed to
        // the shared Graph downloader.
        var http = _httpFactory.CreateClient();
        byte[]? bytes = await GraphMailSyncManager.DownloadAttachmentBytesAsync(http, messageId, graphAttachmentId, token, _log, ct);
        // A null or zero-length result counts as failure, so an empty attachment is never cached.
        if (bytes is null || bytes.Length <= 0)
        {
            _log.Warn("[첨부매니저] Graph 첨부 바이트 확보 실패 id={Id} 파일={File} — 직전 [Graph] 로그의 HTTP 상태·본문 참조",
                att.Id, FileTag(att.Filename));
            return null;
        }

        _log.Info("[첨부매니저] Graph 첨부 바이트 확보 id={Id} 파일={File} 바이트={N} → 캐시 저장",
            att.Id, FileTag(att.Filename), bytes.Length);
        await StoreAndCacheAsync(att, accountEmail, bytes, ctx, ct);
        return bytes;
    }

    /// <summary>
    /// Builds a minimal BodyPartBasic whose only meaningful value is the section spec; the
    /// octet-stream content type just fills the constructor. The entity is fetched by UID, and its
    /// content is decoded (for example base64) into plain bytes. The long uid is cast to uint as an
    /// IMAP UID. A result that is not a MimePart, a part without content, or any non-cancellation
    /// error gives null, logged at Info.
    /// </summary>
    private async Task<byte[]?> TryFetchPartAsync(IMailFolder folder, long uid, string spec, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(spec)) return null;
        try
        {
            var bp = new BodyPartBasic(
                new MimeKit.ContentType("application", "octet-stream"), spec);
            var entity = await folder.GetBodyPartAsync(new UniqueId((uint)uid), bp, ct);
            if (entity is not MimeKit.MimePart part || part.Content is null) return null;
            using var ms = new MemoryStream();
            await part.Content.DecodeToAsync(ms, ct);
            return ms.ToArray();
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            _log.Info("body-part FETCH 실패 (uid={Uid}, part={Pid}): {Err}", uid, spec, ex.Message);
            return null;
        }
    }

    private async Task<string?> ResolvePartSpecAsync(IMailFolder folder, long uid, EmailAttachmentEntity att, CancellationToken ct)
    {
        try
        {
            // Only UID and BODYSTRUCTURE are requested, so the message body is not downloaded.
            var summaries = await folder.FetchAsync(
                [new UniqueId((uint)uid)],
                new FetchRequest(MessageSummaryItems.UniqueId | MessageSummaryItems.BodyStructure), ct);
            var body = summaries.FirstOrDefault()?.Body;
            if (body is null) return null;
            // The part tree is flattened and filtered to attachment parts before matching.
            var parts = BodyFetcher.FilterAttachments(BodyFetcher.ExtractAllParts(body));
            var matched = MatchPart(parts, att);
            if (matched is null) return null;
            _log.Info("PartID 복원: uid={Uid} file={File} → part={Pid}",
                uid, FileTag(att.Filename), matched.PartId);
            // The log above runs before this check, so an empty PartId is logged but still yields
            // null.
            return string.IsNullOrEmpty(matched.PartId) ? null : matched.PartId;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            _log.Warn("BODYSTRUCTURE 재조회 실패 (uid={Uid}): {Err}", uid, ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Tries matches in falling order of confidence. First Content-ID, compared without angle
    /// brackets and ignoring case. Then filename plus exact size, then a filename unique among the
    /// parts, then the only part when there is just one. A part without a filename is compared as
    /// "attachment". Example: parts "a.pdf" (100 bytes) and "a.pdf" (200 bytes), and a row "a.pdf"
    /// of 150 bytes with no Content-ID. Neither size matches and the name is not unique, so the
    /// result is null.
    /// </summary>
    internal static BodyFetcher.PartInfo? MatchPart(IReadOnlyList<BodyFetcher.PartInfo> parts, EmailAttachmentEntity att)
    {
        if (parts.Count == 0) return null;
        if (!string.IsNullOrEmpty(att.ContentID))
        {
            var byCid = parts.FirstOrDefault(p =>
                !string.IsNullOrEmpty(p.ContentId) &&
                string.Equals(p.ContentId.Trim('<', '>'), att.ContentID.Trim('<', '>'), StringComparison.OrdinalIgnoreCase));
            if (byCid is not null) return byCid;
        }
        if (!string.IsNullOrEmpty(att.Filename))
        {
            var byName = parts.FirstOrDefault(p =>
                string.Equals(p.Filename ?? "attachment", att.Filename, StringComparison.OrdinalIgnoreCase) &&
                p.Size == att.Size);
            if (byName is not null) return byName;
            var byNameOnly = parts.Where(p =>
                string.Equals(p.Filename ?? "attachment", att.Filename, StringComparison.OrdinalIgnoreCase)).ToList();
            if (byNameOnly.Count == 1) return byNameOnly[0];
        }
        if (parts.Count == 1) return parts[0];
        return null;
    }

    private async Task StoreAndCacheAsync(EmailAttachmentEntity att, string accountEmail, byte[] bytes, EmailDbContext ctx, CancellationToken ct)
    {
        // Size is overwritten with the actual byte count before choosing where to store the bytes.
        att.Size = bytes.Length;
        // 1 MB 초과는 파일시스템에 저장하고 DB 에는 경로만 둔다.
        if (bytes.Length > 1_048_576)
        {
            // Only payloads over 1,048,576 bytes go to disk; a 2,000,000-byte file is written
            // under the account's attachments directory.
            var dir = _paths.AttachmentsDirFor(accountEmail);
            Directory.CreateDirectory(dir);
            // The file name is the first 16 hex characters of the SHA-256 of the content.
            // Identical bytes therefore map to the same file and overwrite it.
            var safe = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes))[..16];
            var path = Path.Combine(dir, safe);
            try
            {
                await File.WriteAllBytesAsync(path, bytes, ct);
                att.LocalPath = path;
                // Data is cleared so that the cache lookup uses LocalPath instead of the BLOB.
                att.Data = null;
            }
            catch (Exception ex)
            {
                // 파일 시스템 오류는 경로·메시지를 마스킹해 남긴다.
                _log.Warn("Attachment FS write failed: {Err} 경로={Path} 바이트={N} — DB BLOB 으로 대체",
                    IoErr(ex), FileTag(path), bytes.Length);
                // If the disk write fails, the large payload is kept in the BLOB instead, so the
                // bytes are still cached.
                att.Data = bytes;
            }
        }
        else
        {
            att.Data = bytes;
        }
        // A failed save is only logged; the caller still returns the bytes, and the next call
        // fetches them again.
        try { await ctx.SaveChangesAsync(ct); }
        catch (Exception ex) { _log.Warn("Attachment cache save failed: {Err}", ex.Message); }
    }

    /// <summary>
    /// "inbox" maps straight to client.Inbox. Other roles are matched through FolderRoleMapper
    /// against the personal namespace's top-level folders and their direct children only, so deeper
    /// folders are not searched.
    /// </summary>
    private static async Task<IMailFolder?> ResolveFolderAsync(ImapClient client, string folderRole, CancellationToken ct)
    {
        if (string.Equals(folderRole, "inbox", StringComparison.OrdinalIgnoreCase))
            return client.Inbox;
        // 개인 namespace 자식 폴더(한 단계 하위까지)에서 role 매칭.
        try
        {
            var top = await ImapNamespaces.PersonalRoot(client).GetSubfoldersAsync(false, ct);
            foreach (var folder in top)
            {
                // The first folder whose mapped role equals folderRole, ignoring case, wins; a
                // parent is checked before its children.
                if (string.Equals(Lanrera.Windows.Imap.Sync.FolderRoleMapper.FromMailFolder(folder), folderRole, StringComparison.OrdinalIgnoreCase))
                    return folder;
                // Subfolders are listed only when the server flags HasChildren, which avoids one
                // LIST per leaf folder.
                if (folder.Attributes.HasFlag(FolderAttributes.HasChildren))
                {
                    var subs = await folder.GetSubfoldersAsync(false, ct);
                    foreach (var sub in subs)
                        if (string.Equals(Lanrera.Windows.Imap.Sync.FolderRoleMapper.FromMailFolder(sub), folderRole, StringComparison.OrdinalIgnoreCase))
                            return sub;
                }
            }
        }
        catch (Exception ex) { Log.Warning(ex, "[첨부매니저] 폴더 해석 LIST 실패 — 미해석 role={Role}", folderRole); }
        // Returned both when no folder matches and when LIST throws; the exception goes to the
        // static Serilog logger, not to _log.
        return null;
    }

    /// <summary>로그용 파일명·경로 태그 — 원문 대신 마스킹된 태그를 남긴다. 빈 값은 "(없음)".</summary>
    private static string FileTag(string? nameOrPath) =>
        !string.IsNullOrEmpty(nameOrPath)
            ? Lanrera.Windows.WorkflowEngine.Core.AiObservation.FileTag(nameOrPath)
            : "(없음)";

    /// <summary>파일 시스템 예외 진단 문자열 — 타입명+HRESULT(숫자)만 남긴다.</summary>
    private static string IoErr(Exception ex)
    {
        // Only the type name and HRESULT are kept, as in "IOException(0x80070020)", so paths and
        // messages do not reach the log.
        try { return $"{ex.GetType().Name}(0x{ex.HResult:X8})"; } catch { return "?"; }
    }
}
