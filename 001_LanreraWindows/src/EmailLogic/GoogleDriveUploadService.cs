/*
 * Uploads a file to Google Drive for an account and returns a view link plus the Drive file id.
 * UploadTrackedAsync checks the Drive scope, gets a bearer token from AccessTokenManager and posts
 * a multipart upload. It then grants reader permission to anyone with the link; if that sharing
 * step fails, the file is deleted through DeleteUploadedAsync before the exception is thrown.
 * Failures surface as GoogleDriveUploadException, where -1 means no HTTP status was available.
 * OneDriveUploadException follows the same -1 convention for Graph.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Lanrera.Windows.Logger;
using Lanrera.Windows.Manager.Auth;
using Lanrera.Windows.ViewModels;

namespace Lanrera.Windows.EmailLogic;

/// <summary>OneDrive 업로드 실패 — StatusCode 는 Graph HTTP 상태(네트워크 오류·응답 없음은 -1).</summary>
public sealed class OneDriveUploadException : Exception
{
    /// <summary>
    /// The Graph HTTP status, or -1 when the exception wraps another one through the
    /// inner-exception constructor.
    /// </summary>
    public int StatusCode { get; }

    public OneDriveUploadException(string message, int statusCode) : base(message) => StatusCode = statusCode;

    public OneDriveUploadException(string message, Exception inner) : base(message, inner) => StatusCode = -1;
}

/// <summary>Google Drive 업로드 실패 — NoDriveScope 면 계정에 Drive 권한이 없다(오프로드 건너뜀).</summary>
public sealed class GoogleDriveUploadException : Exception
{
    public int StatusCode { get; }
    /// <summary>
    /// True when the scope check fails before any request is made, and also whenever Drive answers
    /// the upload or sharing request with 403.
    /// </summary>
    public bool NoDriveScope { get; }

    public GoogleDriveUploadException(string message, int statusCode, bool noDriveScope = false) : base(message)
    {
        StatusCode = statusCode;
        NoDriveScope = noDriveScope;
    }
}

/// <summary>
/// Google 계정의 외부 저장소 오프로드 — Drive v3 에 파일을 올리고 링크가 있는 사람은 볼 수 있게 공유한 뒤
/// 보기 링크를 돌려준다. 발송이 실패하면 올린 파일을 지운다.
/// </summary>
public sealed class GoogleDriveUploadService : IDriveUploadService
{
    private const string DriveBase = "https://www.googleapis.com/drive/v3";
    private const string UploadBase = "https://www.googleapis.com/upload/drive/v3";

    private readonly AccessTokenManager _tokens;
    private readonly IHttpClientFactory _httpFactory;
    private readonly ImapLogger _log;

    public GoogleDriveUploadService(AccessTokenManager tokens, IHttpClientFactory httpFactory, ImapLogger log)
    {
        _tokens = tokens;
        _httpFactory = httpFactory;
        _log = log;
    }

    /// <summary>
    /// Reads the scope synchronously from the token manager and wraps it in a completed task.
    /// </summary>
    public Task<bool> HasDriveScopeAsync(string accountEmail, CancellationToken ct = default)
        => Task.FromResult(_tokens.HasDriveScope(accountEmail));

    /// <summary>
    /// Returns only the link. Callers that may need to delete the file later should use
    /// UploadTrackedAsync, which also yields the file id.
    /// </summary>
    public async Task<string> UploadAsync(string accountEmail, byte[] fileData, string filename, CancellationToken ct = default)
        => (await UploadTrackedAsync(accountEmail, fileData, filename, ct).ConfigureAwait(false)).Link;

    public async Task<UploadedFile> UploadTrackedAsync(string accountEmail, byte[] fileData, string filename, CancellationToken ct = default)
    {
        // Checked before any token request, so an account without Drive scope fails with 403 and
        // NoDriveScope set, and no network call is made.
        if (!_tokens.HasDriveScope(accountEmail))
            throw new GoogleDriveUploadException("Google Drive 권한이 없습니다.", 403, noDriveScope: true);
        var token = await _tokens.GetAccessTokenAsync(accountEmail);
        if (string.IsNullOrEmpty(token))
            throw new GoogleDriveUploadException("Google 토큰을 가져올 수 없습니다.", -1);

        // Size is logged in MiB with one decimal; a 3,145,728-byte file logs as 3.0.
        _log.Info("[DriveUpload] 업로드 시작: {Size}MB acct={Email}",
            (fileData.Length / (1024.0 * 1024)).ToString("0.0"), LogPrivacy.MaskEmails(accountEmail));

        var client = _httpFactory.CreateClient();
        string fileId;
        string? link;
        // multipart/related: JSON metadata part, then the file bytes.
        using (var req = new HttpRequestMessage(HttpMethod.Post, UploadBase + "/files?uploadType=multipart&fields=id,webViewLink"))
        {
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            // The multipart upload expects the JSON metadata part first and the bytes second. The
            // fields parameter in the URL limits the response to the id and webViewLink read
            // below.
            var content = new MultipartContent("related");
            content.Add(new StringContent(JsonSerializer.Serialize(new { name = filename }), Encoding.UTF8, "application/json"));
            var bytes = new ByteArrayContent(fileData);
            bytes.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            content.Add(bytes);
            req.Content = content;
            using var resp = await SendAsync(client, req, ct);
            var body = await resp.Content.ReadAsStringAsync(ct);
            // Any non-2xx status throws with that status, and a 403 also sets NoDriveScope.
            if (!resp.IsSuccessStatusCode)
                throw new GoogleDriveUploadException($"Google Drive 오류 ({(int)resp.StatusCode}): 업로드", (int)resp.StatusCode,
                    noDriveScope: (int)resp.StatusCode == 403);
            using var doc = JsonDocument.Parse(body);
            // A missing or null id becomes the empty string, which the check after this block
            // turns into an exception. A missing webViewLink is replaced by a built link at the
            // end.
            fileId = doc.RootElement.TryGetProperty("id", out var id) ? id.GetString() ?? string.Empty : string.Empty;
            link = doc.RootElement.TryGetProperty("webViewLink", out var l) ? l.GetString() : null;
        }
        if (fileId.Length == 0)
            throw new GoogleDriveUploadException("업로드 응답에 파일 id 없음", -1);

        // The same token and HttpClient serve the second request; the id is URL-escaped into the
        // path.
        using (var req = new HttpRequestMessage(HttpMethod.Post, DriveBase + "/files/" + Uri.EscapeDataString(fileId) + "/permissions"))
        {
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            // Role reader with type anyone lets whoever holds the link view the file.
            req.Content = new StringContent("{\"role\":\"reader\",\"type\":\"anyone\"}", Encoding.UTF8, "application/json");
            using var resp = await SendAsync(client, req, ct);
            if (!resp.IsSuccessStatusCode)
            {
                // An unshared file would give recipients a dead link, so the upload is undone.
                await DeleteUploadedAsync(accountEmail, fileId, ct);
                throw new GoogleDriveUploadException($"Google Drive 오류 ({(int)resp.StatusCode}): 공유 설정", (int)resp.StatusCode,
                    noDriveScope: (int)resp.StatusCode == 403);
            }
        }
        _log.Info("[DriveUpload] 업로드 완료 acct={Email}", LogPrivacy.MaskEmails(accountEmail));
        // Without a webViewLink in the response, the standard Drive view link is built from the
        // file id.
        return new UploadedFile(link ?? $"https://drive.google.com/file/d/{fileId}/view", fileId);
    }

    private static async Task<HttpResponseMessage> SendAsync(HttpClient client, HttpRequestMessage req, CancellationToken ct)
    {
        try { return await client.SendAsync(req, ct); }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            throw new GoogleDriveUploadException("Google Drive 네트워크 오류: " + ex.Message, -1);
        }
    }

    /// <summary>올린 파일을 지운다 — 2xx 또는 404(이미 없음)면 true.</summary>
    public async Task<bool> DeleteUploadedAsync(string accountEmail, string fileId, CancellationToken ct = default)
    {
        // Only caller cancellation escapes. A missing token, a failing status and a transport
        // error each log a warning and return false.
        try
        {
            var token = await _tokens.GetAccessTokenAsync(accountEmail);
            if (string.IsNullOrEmpty(token)) { _log.Warn("[DriveUpload] 올린 파일 지우기 건너뜀 — 토큰 없음"); return false; }
            using var req = new HttpRequestMessage(HttpMethod.Delete, DriveBase + "/files/" + Uri.EscapeDataString(fileId));
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            // Takes a fresh client from the factory because this method can run on its own, long
            // after the upload.
            using var resp = await _httpFactory.CreateClient().SendAsync(req, ct);
            var code = (int)resp.StatusCode;
            // 404 counts as success, so deleting a file that is already gone still returns true;
            // 204 gives true, and 403 gives false.
            if (code == 404 || (code >= 200 && code < 300)) return true;
            _log.Warn("[DriveUpload] 올린 파일 지우기 실패 status={Status}", code);
            return false;
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _log.Warn("[DriveUpload] 올린 파일 지우기 실패 kind={Kind}", ex.GetType().Name);
            return false;
        }
    }
}
