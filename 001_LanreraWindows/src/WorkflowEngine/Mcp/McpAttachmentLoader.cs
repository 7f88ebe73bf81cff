/*
 * Gives MCP tools access to one email's attachments. LoadAttachmentBytesAsync identifies the email
 * through the data source and finds one attachment by name. It then takes the bytes from memory,
 * then a local file, then an IMAP download through the account's resolved endpoint.
 * SaveAttachmentsAsync writes every matching non-inline attachment into a folder and reports a
 * status dictionary per file instead of throwing. Every write goes through ContainedPath, so a
 * name taken from the mail cannot place a file outside the chosen folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lanrera.Windows.Imap;
using Lanrera.Windows.Models;
using Lanrera.Windows.WorkflowEngine.Core;
using Serilog;

namespace Lanrera.Windows.WorkflowEngine.Mcp;

public sealed class McpAttachmentLoader : IMcpAttachmentLoader
{
    private readonly McpMailDataSource _data;
    private readonly AttachmentManager _attachments;
    private readonly IWorkflowMailEndpointResolver _endpoints;

    public McpAttachmentLoader(McpMailDataSource data, AttachmentManager attachments, IWorkflowMailEndpointResolver endpoints)
    {
        _data = data;
        _attachments = attachments;
        _endpoints = endpoints;
    }

    /// <summary>
    /// Found is false only when the email cannot be identified. If the email is found but no
    /// attachment has that name, the result is (null, null, true). If the attachment exists but no
    /// bytes can be obtained, Data is null and MimeType is still set.
    /// </summary>
    public async Task<(byte[]? Data, string? MimeType, bool Found)> LoadAttachmentBytesAsync(
        string emailId,
        string filename,
        CancellationToken ct = default)
    {
        var email = await _data.IdentifyOneAsync(emailId, ct);
        if (email == null) return (null, null, false);

        var attachment = FindAttachment(email, filename);
        if (attachment == null) return (null, null, true);

        var data = await FetchBytesAsync(email, attachment, ct);
        return (data, attachment.MimeType, true);
    }

    public async Task<IReadOnlyList<Dictionary<string, object?>>?> SaveAttachmentsAsync(
        string emailId,
        string filename,
        string saveDirectory,
        CancellationToken ct = default)
    {
        var email = await _data.IdentifyOneAsync(emailId, ct);
        if (email == null) return null;

        var results = new List<Dictionary<string, object?>>();
        // An empty filename selects every non-inline attachment. Attachments without a filename
        // are dropped because there would be nothing to name the saved file.
        var matches = (email.Body?.Attachments ?? [])
            .Where(a => !a.IsInline)
            .Where(a => string.IsNullOrEmpty(filename) || string.Equals(a.Filename, filename, StringComparison.OrdinalIgnoreCase))
            .Where(a => a.Filename is not null)
            .ToList();

        // A failure here is not fatal. The later write fails for each attachment instead and is
        // recorded as that file's "error" entry.
        try { Directory.CreateDirectory(saveDirectory); }
        catch (Exception ex)
        {
            // 폴더 생성 실패는 본 저장 단계에서 다시 드러난다 — 여기선 흔적만.
            Log.Debug("[McpAttachmentLoader] 저장 폴더 만들기 실패 — 저장에서 다시 드러난다 code={Code}", ex.GetType().Name);
        }

        foreach (var att in matches)
        {
            var name = att.Filename!;
            try
            {
                // Any non-null Data is written, even an empty array. FetchBytesAsync, by contrast,
                // only accepts non-empty Data.
                if (att.Data != null)
                {
                    var path = ContainedPath(saveDirectory, name, att);
                    await File.WriteAllBytesAsync(path, att.Data, ct);
                    results.Add(Entry(name, path, "saved"));
                    continue;
                }

                if (!string.IsNullOrEmpty(att.LocalPath) && File.Exists(att.LocalPath))
                {
                    var path = ContainedPath(saveDirectory, name, att);
                    // With overwrite set to false, Copy throws if the target already exists. The
                    // catch below turns that into an "error" entry for this file.
                    File.Copy(att.LocalPath, path, overwrite: false);
                    results.Add(Entry(name, path, "copied"));
                    continue;
                }

                // 파일엔 없을 수 있고 메일 서버엔 있을 수 있다 — 여기서 받아오면 남는다.
                var part = att.PartID ?? att.ContentID;
                // A download needs both a part or content ID and an account. Without them the file
                // is reported as "no_data_available" rather than "download_failed".
                if (!string.IsNullOrEmpty(part) && !string.IsNullOrEmpty(email.AccountEmail))
                {
                    var data = await DownloadAsync(email, att, ct);
                    if (data is { Length: > 0 })
                    {
                        var path = ContainedPath(saveDirectory, name, att);
                        await File.WriteAllBytesAsync(path, data, ct);
                        results.Add(Entry(name, path, "downloaded"));
                        continue;
                    }

                    Log.Warning("[McpAttachmentLoader] 첨부 내려받기 실패 — download_failed {File}", AiObservation.FileTag(name));
                    results.Add(new Dictionary<string, object?>
                    {
                        ["filename"] = name,
                        ["status"] = "download_failed"
                    });
                    continue;
                }

                results.Add(new Dictionary<string, object?>
                {
                    ["filename"] = name,
                    ["status"] = "no_data_available"
                });
            }
            catch (Exception ex)
            {
                // Any exception, including cancellation of the token, becomes an entry with the
                // exception message, and the loop moves on to the next attachment.
                results.Add(new Dictionary<string, object?>
                {
                    ["filename"] = name,
                    ["error"] = ex.Message
                });
                Log.Warning(ex, "[McpAttachmentLoader] save 실패: {File} 원인={Kind}", AiObservation.FileTag(name), ex.GetType().Name);
            }
        }

        return results;
    }

    /// <summary>
    /// Builds the success entry shape shared by the saved, copied and downloaded cases.
    /// </summary>
    private static Dictionary<string, object?> Entry(string name, string path, string status)
        => new()
        {
            ["filename"] = name,
            ["path"] = path,
            ["status"] = status
        };

    /// <summary>
    /// 첨부 이름은 메일 제작자가 정한다 — 디스크에 닿기 전에 저장 폴더 경계를 지킨다.
    /// 경계 밖(절대경로·<code>..</code>)이면 연결하지 않고 정해진 이름으로 저장한다.
    /// </summary>
    private static string ContainedPath(string saveDirectory, string name, EmailAttachmentEntity att)
    {
        // A null result is what triggers the fallback name. Otherwise the sandboxed joined path is
        // used.
        var safe = WorkflowPathSandbox.SafeJoin(saveDirectory, name, 200);
        if (safe == null)
        {
            // 이름이 비었거나 경로 구분자뿐이면 정해진 이름으로 — 흔적만 남기고 저장은 계속한다.
            var fallback = $"attachment-{att.Id:N}{SafeExtension(name)}";
            Log.Warning("[McpAttachmentLoader] 첨부 이름이 저장 폴더를 벗어나거나 비어 대체 이름으로 저장 원본={File} → {Fallback}",
                AiObservation.FileTag(name), fallback);
            // If the fallback itself is also rejected, it is combined directly. The fallback is
            // built only from the attachment Id and an extension that SafeExtension has
            // restricted.
            safe = WorkflowPathSandbox.SafeJoin(saveDirectory, fallback, 200) ?? Path.Combine(saveDirectory, fallback);
        }

        // Only the file-name part of the sandboxed path goes to UniquePath, together with the save
        // directory, so any folder parts of the mail-supplied name are discarded.
        return AttachmentSaveTool.UniquePath(saveDirectory, Path.GetFileName(safe), false);
    }

    private async Task<byte[]?> FetchBytesAsync(EmailEntity email, EmailAttachmentEntity att, CancellationToken ct)
    {
        // Empty in-memory Data is treated as absent and falls through to the local file and then
        // the server.
        if (att.Data is { Length: > 0 }) return att.Data;

        // 로컬에 남아 있으면 그대로 — 파일이 없으면 서버에서 받는다.
        if (!string.IsNullOrEmpty(att.LocalPath) && File.Exists(att.LocalPath))
        {
            // A read error is only logged, and control continues to the download below.
            try { return await File.ReadAllBytesAsync(att.LocalPath, ct); }
            catch (Exception ex)
            {
                // 사라졌으면 서버에서 받는다 — 여기선 흔적만.
                Log.Debug("[McpAttachmentLoader] 로컬 첨부 읽기 실패 — 서버에서 받는다 code={Code}", ex.GetType().Name);
            }
        }

        return await DownloadAsync(email, att, ct);
    }

    private async Task<byte[]?> DownloadAsync(EmailEntity email, EmailAttachmentEntity att, CancellationToken ct)
    {
        var account = email.AccountEmail;
        var part = att.PartID ?? att.ContentID;
        // Returns null, meaning no bytes, when the account or part is missing or the resolver
        // knows no IMAP endpoint for the account.
        if (string.IsNullOrEmpty(account) || string.IsNullOrEmpty(part)) return null;
        // 어느 서버에서 받아야 하는가는 계정 모델이 알고 있다 — 엔트리의 IMAP 호스트에 기대지 않는다.
        if (_endpoints.ImapEndpoint(account) is not { } endpoint)
            return null;
        var (imapHost, imapPort) = endpoint;
        var folderRole = NormalizeFolderRole(email.FolderRole);
        return await _attachments.GetAttachmentAsync(
            att.Id,
            account,
            imapHost,
            imapPort,
            folderRole,
            email.Uid,
            part,
            ct);
    }

    /// <summary>
    /// Duplicate names resolve to the first case-insensitive match in the attachment list.
    /// </summary>
    private static EmailAttachmentEntity? FindAttachment(EmailEntity email, string filename)
    {
        if (email == null) return null;
        var body = email.Body;
        if (body == null) return null;
        return body.Attachments.FirstOrDefault(a => string.Equals(a.Filename, filename, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Example: "sent, received" splits to ["sent","received"], "received" is chosen and mapped to
    /// "inbox". "archive,sent" gives "archive". Null, empty, or ", ," gives "inbox".
    /// </summary>
    private static string NormalizeFolderRole(string? folderRole)
    {
        if (string.IsNullOrEmpty(folderRole)) return "inbox";
        var parts = folderRole.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var role = parts.FirstOrDefault(p => p == "received" || p == "inbox") ?? parts.FirstOrDefault() ?? "inbox";
        return role == "received" ? "inbox" : role;
    }

    /// <summary>
    /// Returns the sanitized extension only if it is a dot followed by letters or digits; anything
    /// else gives an empty string. For a name with no extension, the fallback is therefore just
    /// "attachment-" followed by the Id.
    /// </summary>
    private static string SafeExtension(string name)
    {
        // 확장자를 그대로 꺼내지 않는다 — 어디에 회신됐든 쓰는 순간 깨끗하다.
        var ext = FilenameTool.SanitizeName(Path.GetExtension(name ?? string.Empty), 11, false);
        // 대체 이름(Path.Combine)에서 구분자로 잡히지 않도록, 점+영숫자만 허용한다.
        return ext.Length > 1 && ext[0] == '.' && ext.Skip(1).All(char.IsLetterOrDigit) ? ext : string.Empty;
    }
}
