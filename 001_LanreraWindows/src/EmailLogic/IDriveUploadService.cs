namespace Lanrera.Windows.EmailLogic;

/// <summary>
/// 「외부 저장소 오프로드」가 저장소에 접근하는 자리의 계약. 구현은 프로바이더별로 있다 —
/// Google <see cref="DriveUploadService"/>, Outlook <see cref="OneDriveUploadService"/>.
///
/// <para/><see cref="DriveAttachmentInterceptor"/>는 Google/Outlook을 분기해 <b>둘 다</b> 오프로드한다.
/// </summary>
public interface IDriveUploadService
{
    /// <summary>이 계정의 accessToken이 저장소 스코프를 갖는지(스코프를 받았는지). — 없으면 <b>건너뛴다(폴백)</b>.</summary>
    Task<bool> HasDriveScopeAsync(string accountEmail, CancellationToken ct = default);

    /// <summary>공개 링크만 돌려준다.</summary>
    Task<string> UploadAsync(string accountEmail, byte[] fileData, string filename, CancellationToken ct = default);

    /// <summary>링크와 함께, 발송 실패 시 되지우기용 <see cref="UploadedFile.FileId"/>도 돌려준다.</summary>
    async Task<UploadedFile> UploadTrackedAsync(string accountEmail, byte[] fileData, string filename, CancellationToken ct = default)
        => new(Link: await UploadAsync(accountEmail, fileData, filename, ct).ConfigureAwait(false), FileId: null);

    /// <summary>
    /// 발송이 끝내 실패했을 때 올린 파일을 지운다. 기본 구현은 지우지 않고 false를 돌려준다.
    /// </summary>
    Task<bool> DeleteUploadedAsync(string accountEmail, string fileId, CancellationToken ct = default)
        => Task.FromResult(false);
}

/// <summary>
/// 오프로드해 올린 결과 — 공개 링크(<see cref="Link"/>)와, 발송이 실패했을 때 지우기 위한
/// <see cref="FileId"/>.
/// </summary>
public sealed record UploadedFile(string Link, string? FileId);

/// <summary>발송에 올린(아직 살아 있을) 파일 하나의 추적 정보 — 지울 때 계정·프로바이더·ID가 필요하다.</summary>
public sealed record OffloadedFile(string Provider, string AccountEmail, string FileId);
