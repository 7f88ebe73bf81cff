using System.Net.Http.Headers;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Lanrera.Windows.Manager.Auth;
using Lanrera.Windows.Logger;
using Lanrera.Windows.ViewModels;

namespace Lanrera.Windows.EmailLogic;

/// <summary>
/// §7.1 — non-Gmail account attachment upload target.
/// Ensures an <c>Lanrera Attachments</c> folder in the user's OneDrive, opens an upload
/// session for <c>&lt;filename&gt;</c> inside it, PUTs the blob in 320-KiB-multiple
/// chunks, then calls <c>createLink</c> with <c>{"type":"view","scope":"anonymous"}</c>
/// and returns <c>link.webUrl</c>.
/// </summary>
public sealed class OneDriveUploadService : IDriveUploadService
{
    private const string GraphBase = "https://graph.microsoft.com/v1.0";
    /// <summary>
    /// Graph upload sessions require every chunk except the last to be a multiple of 320 KiB;
    /// changing the factor 12 keeps that rule, changing 320 * 1024 breaks it.
    /// </summary>
    private const int UploadChunkSize = 320 * 1024 * 12;  // 3,932,160 = 320 KiB × 12 (spec multiple)
    private const string UploadFolder = "Lanrera Attachments";

    private readonly AccessTokenManager _tokens;
    private readonly IHttpClientFactory _httpFactory;
    private readonly ImapLogger _log;

    public OneDriveUploadService(AccessTokenManager tokens, IHttpClientFactory httpFactory, ImapLogger log)
    {
        _tokens = tokens;
        _httpFactory = httpFactory;
        _log = log;
    }

    /// <summary>
    /// True when the account's Graph token carries the OneDrive scope and so the
    /// account can upload. Warms a token first so the scope check sees a fresh
    /// token; a failed warm-up is only logged.
    /// </summary>
    public async Task<bool> HasDriveScopeAsync(string accountEmail, CancellationToken ct = default)
    {
        // The warm-up result is discarded; only the scope check below decides the answer, so a
        // failed refresh can still return true from an earlier token.
        try { await _tokens.GetGraphAccessTokenAsync(accountEmail); }
        catch (Exception ex)
        {
            _log.Warn("[OneDriveUpload] 스코프 확인용 토큰 워밍 실패: {Err}", ex.Message);
        }
        return _tokens.HasOneDriveScope(accountEmail);
    }

    public async Task<string> UploadAsync(string accountEmail, byte[] fileData, string filename, CancellationToken ct = default)
    {
        return (await UploadTrackedAsync(accountEmail, fileData, filename, ct).ConfigureAwait(false)).Link;
    }

    /// <summary>
    /// Deletes an uploaded OneDrive item. Best-effort — true on 404 (an item
    /// already gone counts as deleted) or any 2xx.
    /// </summary>
    public async Task<bool> DeleteUploadedAsync(string accountEmail, string fileId, CancellationToken ct = default)
    {
        try
        {
            var token = await _tokens.GetGraphAccessTokenAsync(accountEmail);
            if (string.IsNullOrEmpty(token)) { _log.Warn("[OneDriveUpload] 올린 파일 지우기 건너뜀 — 토큰 없음"); return false; }
            var client = _httpFactory.CreateClient();
            using var req = new HttpRequestMessage(HttpMethod.Delete, GraphBase + "/me/drive/items/" + EncodePathSegment(fileId));
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var resp = await client.SendAsync(req, ct);
            var code = (int)resp.StatusCode;
            // A 404 counts as success, so a repeated delete of the same item returns true.
            if (code == 404 || (code >= 200 && code < 300)) return true;
            _log.Warn("[OneDriveUpload] 올린 파일 지우기 실패 status={Status}", code);
            return false;
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _log.Warn("[OneDriveUpload] 올린 파일 지우기 실패 kind={Kind}", ex.GetType().Name);
            return false;
        }
    }

    public async Task<UploadedFile> UploadTrackedAsync(string accountEmail, byte[] fileData, string filename, CancellationToken ct = default)
    {
        var token = await _tokens.GetGraphAccessTokenAsync(accountEmail);
        if (string.IsNullOrEmpty(token))
            throw new OneDriveUploadException("Microsoft Graph 토큰을 가져올 수 없습니다.", -1);

        _log.Info("[OneDriveUpload] 업로드 시작: {File} ({Size}MB) acct={Email}",
            FileForLog(filename), ((long)fileData.Length / (1024.0 * 1024)).ToString("0.0"), LogPrivacy.MaskEmails(accountEmail));

        // The folder is resolved on every upload, costing at least one GET per call.
        var folderId = await EnsureUploadFolderAsync(token, ct);

        var encFile = EncodePathSegment(filename);
        var sessionUrl = $"{GraphBase}/me/drive/items/{EncodePathSegment(folderId)}:/{encFile}:/createUploadSession";
        // With "rename", a name clash makes Graph pick a new name instead of failing, so a repeat
        // upload of the same filename still succeeds.
        var sessionPayload = "{\"item\":{\"@microsoft.graph.conflictBehavior\":\"rename\"}}";

        Uri uploadUrl;
        try
        {
            var client = _httpFactory.CreateClient();
            using var sreq = new HttpRequestMessage(HttpMethod.Post, sessionUrl);
            sreq.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            sreq.Content = new StringContent(sessionPayload, Encoding.UTF8, "application/json");
            using var sresp = await client.SendAsync(sreq, ct);
            var sdata = await sresp.Content.ReadAsStringAsync(ct);
            var scode = (int)sresp.StatusCode;
            string? uploadUrlStr = null;
            if (scode is 200 or 201)
            {
                try
                {
                    using var doc = JsonDocument.Parse(sdata);
                    if (doc.RootElement.TryGetProperty("uploadUrl", out var u))
                        uploadUrlStr = u.GetString();
                }
                catch { }
            }
            // The upload URL from the response is only used if it is absolute https, because every
            // chunk is sent to it.
            if (uploadUrlStr == null || !Uri.TryCreate(uploadUrlStr, UriKind.Absolute, out var uri)
                                      || !string.Equals(uri.Scheme, "https", StringComparison.OrdinalIgnoreCase))
            {
                throw new OneDriveUploadException(
                    $"OneDrive 오류 ({scode}): createUploadSession [req-id {GraphRequestId(sresp)}] — {GraphErrorForLog(sdata)}",
                    scode);
            }
            uploadUrl = uri;
        }
        catch (OneDriveUploadException) { throw; }
        catch (Exception ex) { throw new OneDriveUploadException("OneDrive 네트워크 오류: " + ex.Message, ex); }

        var total = fileData.Length;
        var offset = 0;
        string? itemId = null;
        // A zero-length file never enters this loop, so itemId stays null and the upload fails
        // below.
        while (offset < total)
        {
            // Computed in int; a byte[] is limited to int range, so offset + UploadChunkSize stays
            // in range for any array that can exist.
            var end = Math.Min(offset + UploadChunkSize, total);
            var count = end - offset;
            var chunk = new byte[count];
            Array.Copy(fileData, offset, chunk, 0, count);

            try
            {
                var client = _httpFactory.CreateClient();
                // No Authorization header here; the session uploadUrl is pre-authorised and is
                // sent as returned.
                using var sreq = new HttpRequestMessage(HttpMethod.Put, uploadUrl);
                var content = new ByteArrayContent(chunk);
                content.Headers.ContentLength = count;
                // Content-Range end is inclusive: a 5,000,000-byte file sends "bytes
                // 0-3932159/5000000" and then "bytes 3932160-4999999/5000000".
                content.Headers.ContentRange = new ContentRangeHeaderValue(offset, end - 1, total);
                sreq.Content = content;
                using var sresp = await client.SendAsync(sreq, ct);
                var sdata = await sresp.Content.ReadAsStringAsync(ct);
                var scode = (int)sresp.StatusCode;
                // 202 means more chunks are expected; 200 or 201 means the file is done and
                // carries the driveItem.
                if (scode is not (200 or 201 or 202))
                    throw new OneDriveUploadException(
                        $"OneDrive 오류 ({scode}): chunk PUT 실패 offset {offset} [req-id {GraphRequestId(sresp)}] — {GraphErrorForLog(sdata)}",
                        scode);
                // Only the final response carries the item id; if the last chunk does not return
                // one, the check below fails the upload.
                if (scode is 200 or 201)
                {
                    try
                    {
                        using var doc = JsonDocument.Parse(sdata);
                        if (doc.RootElement.TryGetProperty("id", out var id)) itemId = id.GetString();
                    }
                    catch { }
                }
            }
            catch (OneDriveUploadException) { throw; }
            catch (Exception ex) { throw new OneDriveUploadException("OneDrive 네트워크 오류: " + ex.Message, ex); }

            offset = end;
        }

        if (string.IsNullOrEmpty(itemId))
            throw new OneDriveUploadException("업로드 완료 응답에 driveItem id 없음", -1);

        var linkUrl = GraphBase + "/me/drive/items/" + EncodePathSegment(itemId) + "/createLink";
        var linkPayload = "{\"type\":\"view\",\"scope\":\"anonymous\"}";
        try
        {
            var client = _httpFactory.CreateClient();
            using var sreq = new HttpRequestMessage(HttpMethod.Post, linkUrl);
            sreq.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            sreq.Content = new StringContent(linkPayload, Encoding.UTF8, "application/json");
            using var sresp = await client.SendAsync(sreq, ct);
            var sdata = await sresp.Content.ReadAsStringAsync(ct);
            var scode = (int)sresp.StatusCode;
            string? webUrl = null;
            if (scode is 200 or 201)
            {
                try
                {
                    using var doc = JsonDocument.Parse(sdata);
                    if (doc.RootElement.TryGetProperty("link", out var link)
                        && link.TryGetProperty("webUrl", out var wu)) webUrl = wu.GetString();
                }
                catch { }
            }
            if (string.IsNullOrEmpty(webUrl))
                throw new OneDriveUploadException(
                    $"OneDrive 오류 ({scode}): createLink [req-id {GraphRequestId(sresp)}] — {GraphErrorForLog(sdata)}",
                    scode);
            _log.Info("[OneDriveUpload] 업로드 완료 — 공유 링크 생성됨 host={Host} 길이={Len} 바이트={Bytes}",
                LinkHost(webUrl), webUrl.Length, total);
            return new UploadedFile(webUrl, itemId);
        }
        catch (OneDriveUploadException) { throw; }
        catch (Exception ex) { throw new OneDriveUploadException("OneDrive 네트워크 오류: " + ex.Message, ex); }
    }

    // Get-or-create: GET the folder; if missing, create it with conflictBehavior
    // fail; if the create yields no id (e.g. 409), GET it once more.
    private async Task<string> EnsureUploadFolderAsync(string token, CancellationToken ct)
    {
        var encFolder = EncodePathSegment(UploadFolder);

        // Step 1: GET existing folder.
        var existingId = await FetchFolderIdAsync(encFolder, token, ct);
        if (existingId != null) return existingId;

        // Step 2: create it.
        var createUrl = $"{GraphBase}/me/drive/root/children";
        // "fail" makes a concurrent create return 409 instead of a renamed duplicate folder, which
        // the retry GET below then resolves.
        var createPayload = "{\"name\":\"Lanrera Attachments\",\"folder\":{},\"@microsoft.graph.conflictBehavior\":\"fail\"}";

        string cdata; HttpResponseMessage cresp;
        try
        {
            var client = _httpFactory.CreateClient();
            using var creq = new HttpRequestMessage(HttpMethod.Post, createUrl);
            creq.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            creq.Content = new StringContent(createPayload, Encoding.UTF8, "application/json");
            cresp = await client.SendAsync(creq, ct);
            cdata = await cresp.Content.ReadAsStringAsync(ct);
        }
        catch (Exception ex) { throw new OneDriveUploadException("OneDrive 네트워크 오류: " + ex.Message, ex); }

        // cresp is kept open past the try so its request-id header can go into the error message.
        using (cresp)
        {
            var ccode = (int)cresp.StatusCode;
            if (ccode is 200 or 201)
            {
                try
                {
                    using var doc = JsonDocument.Parse(cdata);
                    if (doc.RootElement.TryGetProperty("id", out var id))
                    {
                        var s = id.GetString();
                        if (!string.IsNullOrEmpty(s)) return s;
                    }
                }
                catch { }
            }

            // 409 (nameAlreadyExists) or any non-2xx: do one GET and use that id.
            var retryId = await FetchFolderIdAsync(encFolder, token, ct);
            if (retryId != null) return retryId;

            throw new OneDriveUploadException(
                $"OneDrive 오류 ({ccode}): 폴더 보장 실패 [req-id {GraphRequestId(cresp)}] — {GraphErrorForLog(cdata)}",
                ccode);
        }
    }

    // Returns the folder's drive item id, or null on any non-200 (caller reports).
    private async Task<string?> FetchFolderIdAsync(string encFolder, string token, CancellationToken ct)
    {
        try
        {
            var client = _httpFactory.CreateClient();
            using var greq = new HttpRequestMessage(HttpMethod.Get, $"{GraphBase}/me/drive/root:/{encFolder}");
            greq.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var gresp = await client.SendAsync(greq, ct);
            // Any non-200, including 404 for a missing folder, returns null without reading the
            // body.
            if (gresp.StatusCode != System.Net.HttpStatusCode.OK) return null;
            var gdata = await gresp.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(gdata);
            if (doc.RootElement.TryGetProperty("id", out var id))
            {
                var s = id.GetString();
                if (!string.IsNullOrEmpty(s)) return s;
            }
        }
        catch { /* fall through */ }
        return null;
    }

    // §19.8 — Graph request correlation id (response header; present on most responses).
    private static string GraphRequestId(HttpResponseMessage resp)
    {
        // request-id is preferred over client-request-id; only the first value of either header is
        // used.
        if (resp.Headers.TryGetValues("request-id", out var ids))
            foreach (var v in ids) return v;
        if (resp.Headers.TryGetValues("client-request-id", out var cids))
            foreach (var v in cids) return v;
        return "-";
    }

    // §23.3 — Graph error bodies are {"error":{"code":"...","innerError":{"code":"..."}}}.
    // Only well-formed error codes and the body length go to the log, never the raw body.
    internal static string GraphErrorForLog(string body)
    {
        if (string.IsNullOrEmpty(body)) return "(empty body)";
        try
        {
            string? outer = null, inner = null;
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("error", out var err)
                && err.ValueKind == JsonValueKind.Object)
            {
                outer = CodeToken(err, "code");
                if (err.TryGetProperty("innerError", out var ie) && ie.ValueKind == JsonValueKind.Object)
                    inner = CodeToken(ie, "code");
            }
            // Without a usable outer code only the body length is logged, so unparsed text never
            // reaches the log.
            if (outer == null) return "body " + body.Length + " chars";
            return inner != null
                ? "code=" + outer + " · inner=" + inner + " · body " + body.Length + " chars"
                : "code=" + outer + " · body " + body.Length + " chars";
        }
        catch { return "body " + body.Length + " chars"; }
    }

    private static string? CodeToken(JsonElement obj, string name)
    {
        if (!obj.TryGetProperty(name, out var e) || e.ValueKind != JsonValueKind.String) return null;
        var s = e.GetString();
        if (string.IsNullOrEmpty(s)) return null;
        // Real Graph error codes are ASCII identifiers — anything else is never
        // emitted verbatim (address-shaped values would otherwise ride through).
        if (s.Length > 64) return "?";
        foreach (char c in s)
            if (!(char.IsAsciiLetterOrDigit(c) || c == '_' || c == '-' || c == '.')) return "?";
        return s;
    }

    // Host only, never the raw link — it is the recipient-facing sharing link
    // and can carry a user identifier. Host-only is sufficient for debuggability.
    internal static string LinkHost(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) return "?";
        return LogPrivacy.SafeHost(u.Host);
    }

    // Bounded attachment filename tag for a log line instead of the raw attachment name.
    private static string FileForLog(string? name)
    {
        // Logging helpers must not break an upload, so any failure here yields "?".
        try { return Lanrera.Windows.WorkflowEngine.Core.AiObservation.FileTag(name); }
        catch { return "?"; }
    }

    /// <summary>
    /// Escapes '/', so a filename containing a slash stays one path segment instead of creating
    /// subfolders.
    /// </summary>
    private static string EncodePathSegment(string s) => Uri.EscapeDataString(s);
}
