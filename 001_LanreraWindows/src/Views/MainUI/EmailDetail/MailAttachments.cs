/*
 * Static helpers that reload a mail's body and attachment rows from the email repository resolved
 * through AppServices, and turn an attachment record into its bytes and display name. The body
 * loaders check NeedsBodyLoad, read the mail by id and pass the result to MergeBody, which fills
 * the existing body object in place instead of replacing it. Attachment resolution tries the
 * in-memory Data first, then the LocalPath file, then asks AttachmentManager to fetch the part
 * using the owning user's IMAP host and port, logging a reason wherever it gives up. Services come
 * from a factory so the missing-DI path can be exercised on its own.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Lanrera.Windows.Imap;
using Lanrera.Windows.Manager;
using Lanrera.Windows.Manager.Auth;
using Lanrera.Windows.Models;
using Lanrera.Windows.Repositories;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.WorkflowEngine.Core;
using Serilog;

namespace Lanrera.Windows.Views.MainUI.EmailDetail;

/// <summary>
/// 메일 본문 첨부 열기(리딩펜). 첨부 리본은 디태치된 <c>EmailAttachmentEntity</c>를 갖는데,
/// 본문 JSON은 <c>PartID</c>·<c>Data</c>·<c>LocalPath</c>를 떨어뜨릴 수 있다.
/// 그래서 폴백: ① <c>Data</c> ② <c>LocalPath</c> 캐시 파일 ③ <c>PartID</c>(없으면 <c>ContentID</c>,
/// 둘 다 없으면 지연 복구)로 <c>AttachmentManager.GetAttachmentAsync</c> 호출.
/// 표시·우클릭이 이 헬퍼 하나를 공유하고, 실패는 조용한 <c>false</c>가 아니라 사유 로그로 드러난다.
/// </summary>
internal static class MailAttachments
{
    /// <summary>본문이 이미 첨부를 광고하는지 — 첨부 힌트·개수 또는 인라인 cid 참조로 판별.</summary>
    public static bool BodyExpectsAttachments(EmailBodyEntity? body)
    {
        if (body == null) return false;
        // A hint or a positive count answers true before any regex scan is done.
        if (body.HasAttachmentsHint || body.AttachmentsCount > 0) return true;
        // The plain body is scanned only when the HTML body is null; an empty but non-null HTML
        // body is kept, so the result is false in that case.
        var html = body.ImapHtmlBody ?? body.ImapPlainBody;
        return !string.IsNullOrEmpty(html) && MailBodyHtml.InlineCidRefRegex.IsMatch(html);
    }

    /// <summary>DB에서 본문+첨부를 다시 로드해 붙은 것이 있으면 반환(없으면 null).</summary>
    public static async Task<System.Collections.Generic.ICollection<EmailAttachmentEntity>?> FetchStoredAsync(string account, string mailId)
    {
        // A missing provider or repository is logged and returns null, which callers see the same
        // way as a mail with no stored attachments.
        var repo = AppServices.Provider?.GetService<IEmailRepository>();
        if (repo == null)
        {
            Log.Warning("[리딩펜/첨부] 조회 중단 — 저장소 미해석 mail={Mail}", LogPrivacy.MailTag(mailId));
            return null;
        }
        var entity = await repo.GetByIdAsync(account, mailId);
        // This is null when either the mail row or its body row is absent; the debug log below
        // records which one.
        var list = entity?.Body?.Attachments;
        Log.Debug("[리딩펜/첨부] DB 조회 완료 mail={Mail} 계정={Acct} 메일행={Row} 본문행={Body} 첨부행={N} (인라인 {Inline})",
            mailId, LogPrivacy.MaskEmails(account),
            entity == null ? "없음" : "있음",
            entity?.Body == null ? "없음" : "있음",
            list?.Count ?? 0,
            list?.Count(a => a.IsInline) ?? 0);
        // This can be an empty collection rather than null when the body exists but has no
        // attachment rows.
        return list;
    }

    /// <summary>
    /// 본문이 아직 로드되지 않았으면 DB에서 다시 읽어 같은 <see cref="EmailEntity"/>에 본문 필드를 채운다.
    /// </summary>
    public static async Task<bool> HydrateBodyAsync(string account, EmailEntity email)
    {
        // This returns false when no load was needed, so true means body fields were actually
        // merged.
        if (!EmailBodyEntity.NeedsBodyLoad(email.Body)) return false;
        var repo = AppServices.Provider?.GetService<IEmailRepository>();
        if (repo == null)
        {
            Log.Warning("[리딩펜/본문] 조회 중단 — 저장소 미해석 mail={Mail}", LogPrivacy.MailTag(email.Id));
            return false;
        }

        var entity = await repo.GetByIdAsync(account, email.Id);
        return MergeBody(email, entity?.Body);
    }

    /// <summary>메일 목록 소스 선로딩 전용 — DB 읽기를 스레드풀에서 수행해 UI 스레드 블로킹 방지.</summary>
    public static async Task<bool> HydrateBodyOffThreadAsync(string account, EmailEntity email)
    {
        if (!EmailBodyEntity.NeedsBodyLoad(email.Body)) return false;
        var repo = AppServices.Provider?.GetService<IEmailRepository>();
        if (repo == null)
        {
            Log.Warning("[리딩펜/본문] 선로딩 중단 — 저장소 미해석 mail={Mail}", LogPrivacy.MailTag(email.Id));
            return false;
        }

        var id = email.Id;
        // Task.Run moves the repository call, including any synchronous work before its first
        // await, onto the thread pool; the id is copied to a local before the lambda captures it.
        var entity = await Task.Run(() => repo.GetByIdAsync(account, id));
        // The body may have been filled by another path while awaiting, so the check is repeated
        // to avoid overwriting it with this read.
        if (!EmailBodyEntity.NeedsBodyLoad(email.Body))
            return false;
        return MergeBody(email, entity?.Body);
    }

    private static bool MergeBody(EmailEntity email, EmailBodyEntity? src)
    {
        if (src == null)
        {
            // A header stub with no stored body row is dropped, so callers see a null body instead
            // of a placeholder.
            if (email.Body is { IsHeaderStub: true }) email.Body = null;
            return false;
        }
        if (email.Body == null)
        {
            email.Body = src;
            return true;
        }
        // 행 정체성은 유지, 본문 필드만 채운다.
        email.Body.ImapHtmlBody = src.ImapHtmlBody;
        email.Body.ImapPlainBody = src.ImapPlainBody;
        email.Body.Content = src.Content;
        email.Body.HasBodyContent = src.HasBodyContent;
        email.Body.BodyFetchStatus = src.BodyFetchStatus;
        email.Body.IsHeaderStub = false;
        email.Body.HtmlLenHint = null;
        email.Body.PlainLenHint = null;
        email.Body.ContentLenHint = null;
        return true;
    }

    public static Task<(byte[] Bytes, string Name)?> ResolveBytesAsync(IMailAttachment att, IMailRow email)
    {
        // Only the concrete entity types can be resolved; any other implementation gets null with
        // no log entry.
        if (att is EmailAttachmentEntity e && email is EmailEntity ent)
            return ResolveBytesAsync(e, ent);
        return Task.FromResult<(byte[] Bytes, string Name)?>(null);
    }

    /// <summary>표시·우클릭이 공유하는 해석 — 실패 사유를 로그로 남긴다(조용한 실패 제거).</summary>
    public static Task<(byte[] Bytes, string Name)?> ResolveBytesAsync(EmailAttachmentEntity att, EmailEntity email) =>
        ResolveBytesAsync(att, email, () => (
            AppServices.Get<AttachmentManager>(),
            AppServices.Get<UserManager>()));

    // services 주입으로 경로별 진단을 테스트에서 격리(DI 해결 부재 분리 검증).
    internal static async Task<(byte[] Bytes, string Name)?> ResolveBytesAsync(
        EmailAttachmentEntity att,
        EmailEntity email,
        Func<(AttachmentManager? Attachments, UserManager? Users)> services)
    {
        // For example, with a null Filename and ContentID "img1" the name is "img1", and with both
        // missing it is "attachment".
        var name = !string.IsNullOrEmpty(att.Filename) ? att.Filename! : (att.ContentID ?? "attachment");

        // An empty array counts as a cache miss and falls through to the next source.
        if (att.Data is { Length: > 0 })
        {
            Log.Information("[리딩펜/첨부열기] 캐시 적중(Data) 파일={File} 바이트={Len} attId={AttId} mail={Mail}",
                FileTag(name), att.Data.Length, att.Id, LogPrivacy.MailTag(email.Id));
            return (att.Data, name);
        }
        if (!string.IsNullOrEmpty(att.LocalPath) && System.IO.File.Exists(att.LocalPath))
        {
            Log.Information("[리딩펜/첨부열기] 캐시 적중(LocalPath) 파일={File} 경로={Path} attId={AttId} mail={Mail}",
                FileTag(name), FileTag(att.LocalPath), att.Id, LogPrivacy.MailTag(email.Id));
            // An I/O error here, such as the file vanishing after the Exists check, is not caught
            // and reaches the caller.
            var bytes = await System.IO.File.ReadAllBytesAsync(att.LocalPath);
            return (bytes, name);
        }

        var account = email.AccountEmail;
        // PartID wins over ContentID; for example, a null PartID and ContentID "x" give partId "x"
        // and source "ContentID", while both null give an empty spec.
        var partId = att.PartID ?? att.ContentID ?? string.Empty;
        var specSource = partId.Length == 0 ? "없음(지연 복구)"
            : att.PartID != null ? "PartID" : "ContentID";
        // The account is checked before services are resolved, so this reason is logged even when
        // DI is unavailable.
        if (string.IsNullOrEmpty(account))
        {
            Log.Warning("[리딩펜/첨부열기] 중단 — 사유=원본 메일 계정 없음 PartID={P} ContentID={C} 파일={File} mail={Mail}",
                att.PartID ?? "(없음)", string.IsNullOrEmpty(att.ContentID) ? "(없음)" : LogPrivacy.Pseudonym(att.ContentID!),
                FileTag(att.Filename), LogPrivacy.MailTag(email.Id));
            return null;
        }

        // The factory runs only after both cache checks miss, so cache hits never need the
        // managers.
        var (attachments, users) = services();
        if (attachments == null || users == null)
        {
            Log.Warning("[리딩펜/첨부열기] 중단 — 사유=DI 미해결 AttachmentManager={A} UserManager={U}",
                attachments == null ? "없음" : "있음", users == null ? "없음" : "있음");
            return null;
        }
        var user = await users.GetAsync(account);
        if (user == null)
        {
            Log.Warning("[리딩펜/첨부열기] 중단 — 사유=계정 행 없음(UserStore) 계정={Acct} 파일={File} mail={Mail}",
                LogPrivacy.MaskEmails(account), FileTag(name), LogPrivacy.MailTag(email.Id));
            return null;
        }
        // The host falls back to the provider's policy host, and a zero or negative port becomes
        // 993.
        var host = user.ImapHost ?? DeriveHost(user.Provider);
        var port = user.ImapPort > 0 ? user.ImapPort : 993;
        Log.Information("[리딩펜/첨부열기] AttachmentManager 호출 계정={Acct} provider={Prov} host={Host}:{Port} folder={Folder} uid={Uid} partId길이={PLen} 스펙={Src} 파일={File}",
            LogPrivacy.MaskEmails(account), user.Provider ?? "(없음)", host, port, email.FolderRole ?? "inbox", email.Uid, partId.Length, specSource, FileTag(name));
        // The folder falls back to "inbox", the same value written to the log above.
        var bytes2 = await attachments.GetAttachmentAsync(att.Id, account, host, port, email.FolderRole ?? "inbox", email.Uid, partId);
        // Both a null result and an empty array are treated as failure.
        if (bytes2 is not { Length: > 0 })
        {
            Log.Warning("[리딩펜/첨부열기] 중단 — 사유=바이트 0 (AttachmentManager 반환) 스펙={Src} 파일={File} attId={AttId}",
                specSource, FileTag(name), att.Id);
            return null;
        }
        return (bytes2, name);
    }

    /// <summary>
    /// Only the first element of the resolved host pair is used; the null-forgiving operator does
    /// not check its value.
    /// </summary>
    private static string DeriveHost(string? provider) => MailProviderPolicy.ResolveHosts(provider).Item1!;

    /// <summary>파일명/경로 민감 토큰 마스킹(확장자 보존 — AiObservation 가명화 재사용).</summary>
    private static string FileTag(string? nameOrPath) =>
        string.IsNullOrEmpty(nameOrPath) ? "(없음)" : AiObservation.FileTag(nameOrPath!);
}
