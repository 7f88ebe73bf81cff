namespace Lanrera.Windows.EmailLogic;

/// <summary>
/// 첨부 크기 가드. <see cref="AttachmentGate"/> 하나로 한도·사유 결정.
/// </summary>
public readonly record struct AttachmentGate(bool IsGraphAccount, bool HasDrive, bool HasOneDrive)
{
    public static AttachmentGate Default => new(IsGraphAccount: false, HasDrive: false, HasOneDrive: false);

    /// <summary>오프로드 경로에서 원본 파일이 넘으면 안 되는 한 줄 한도.</summary>
    public long EffectiveMax => this switch
    {
        { HasDrive: true } => AttachmentSizePolicy.DriveMaxFileSize,
        { IsGraphAccount: true, HasOneDrive: true } => AttachmentSizePolicy.OneDriveMaxFileSize,
        { IsGraphAccount: true } => AttachmentSizePolicy.GraphInlineRawLimit,
        _ => AttachmentSizePolicy.SmtpRawLimit,
    };

    /// <summary>인라인 시 와이어(wire) 합계 상한.</summary>
    public long WireGateLimit => IsGraphAccount
        ? AttachmentSizePolicy.ExchangeWireLimit
        : AttachmentSizePolicy.SmtpWireLimit;

    /// <summary>원본 바이트 기준으로 이 첨부가 드라이브로 오프로드되는지.</summary>
    public bool IsOffloaded(long rawBytes)
        => HasDrive && rawBytes > AttachmentSizePolicy.SmtpRawLimit
        || (IsGraphAccount && HasOneDrive && rawBytes > AttachmentSizePolicy.GraphInlineRawLimit);

    /// <summary>원본 한 건의 인라인 와이어 비용(Base64×1.37). 오프로드면 0.</summary>
    public long WireOf(long rawBytes)
        => IsOffloaded(rawBytes) ? 0 : (long)(rawBytes * AttachmentSizePolicy.Base64Factor);
}

/// <summary>
/// Size limits: wire limits are what the server accepts after Base64 encoding, raw limits are those
/// divided by the expansion factor.
/// </summary>
public static class AttachmentSizePolicy
{
    /// <summary>네이버/Gmail 공용 25 MB.</summary>
    public const long SmtpWireLimit = 26_214_400;

    /// <summary>Base64 부피 팽창 계수.</summary>
    public const double Base64Factor = 1.37;

    /// <summary>인라인 원본 허용 — 와이어 한도를 Base64 계수로 나눈 값.</summary>
    public static readonly long SmtpRawLimit = (long)(SmtpWireLimit / Base64Factor); // ≈ 19,134,598

    /// <summary>Exchange/Graph 와이어 한도(35 MB).</summary>
    public const long ExchangeWireLimit = 36_700_160;

    /// <summary>Drive 첨부 파일 한도 100 MB.</summary>
    public const long DriveMaxFileSize = 104_857_600;

    /// <summary>OneDrive 업로드 파일 한도(250 MiB).</summary>
    public const long OneDriveMaxFileSize = 262_144_000;

    /// <summary>최대 첨부 개수.</summary>
    public const int MaxAttachmentCount = 25;

    /// <summary>Graph 인라인 원본 허용 — 와이어 한도를 Base64 계수로 나눈 값.</summary>
    public static readonly long GraphInlineRawLimit = (long)(ExchangeWireLimit / Base64Factor); // ≈ 26,788,437

    /// <summary>
    /// 위험 확장자 — 발신·재시도가 끊는 차단 목록.
    /// </summary>
    public static readonly IReadOnlySet<string> BannedExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        // 실행 파일
        "exe", "bat", "cmd", "com", "scr", "msi", "js", "jar",
        // 스크립트
        "ps1", "ps1xml", "ps2", "psc1", "psm1",
        "vbs", "vbe", "vb", "jse", "wsf", "wsh", "ws", "wsc",
        "sct", "hta", "lnk", "pif", "scf", "url", "reg",
        // 설정/매니페스트
        "cpl", "msc", "msp", "mst", "inf", "ins", "isp",
        // 도움말/문서
        "chm", "hlp", "shb", "shs",
        // 패키지/라이브러리
        "appx", "appxbundle", "msix", "msixbundle", "application", "gadget", "jnlp",
    };

    /// <summary>
    /// 한 파일 1차 검증 — 개수·차단 확장자·크기(Unknown은 거부 = fail-closed).
    /// </summary>
    public static (AttachmentVerdict Verdict, long LimitBytes) CheckFile(
        AttachmentGate gate, int existingCount, string fileName, long? rawSize)
    {
        // The count is checked first, so a full list reports TooMany even for a banned or
        // oversized file.
        if (existingCount >= MaxAttachmentCount)
            return (AttachmentVerdict.TooMany, MaxAttachmentCount);

        // Only the last extension counts, so "a.exe.txt" passes as "txt"; a name without a dot
        // yields an empty extension, which is never blocked.
        var ext = Path.GetExtension(fileName ?? string.Empty).TrimStart('.');
        if (ext.Length > 0 && BannedExtensions.Contains(ext))
            return (AttachmentVerdict.BannedType, 0);

        // A missing or negative size is rejected rather than assumed small.
        if (rawSize is not { } raw || raw < 0)
            return (AttachmentVerdict.SizeUnknown, 0);

        var limit = gate.EffectiveMax;
        return raw > limit ? (AttachmentVerdict.TooLarge, limit) : (AttachmentVerdict.Ok, 0);
    }

    /// <summary>
    /// 전체 합 검증 — 인라인 항목만 와이어 비용으로 누적합니다(Graph 방향 포함).
    /// </summary>
    public static (AttachmentVerdict Verdict, long LimitBytes) CheckTotal(
        AttachmentGate gate, long runningWire, long rawSize)
    {
        // Offloaded files add nothing to the wire total; an inline file adds its size times 1.37,
        // truncated.
        if (!gate.IsOffloaded(rawSize) && runningWire + (long)(rawSize * Base64Factor) > gate.WireGateLimit)
            return (AttachmentVerdict.TotalTooLarge, gate.WireGateLimit);
        return (AttachmentVerdict.Ok, 0);
    }

    /// <summary>
    /// Uses WireOf per file, so it agrees with CheckTotal about which files are offloaded.
    /// </summary>
    public static long RunningWire(AttachmentGate gate, IEnumerable<long> existingRawSizes)
        => existingRawSizes.Sum(gate.WireOf);

    /// <summary>드라이브 권한이 없을 때, 오프로드하면 이 파일이 한도 안에 드는지(SE7-4).</summary>
    public static bool OffloadWouldFit(AttachmentGate gate, long rawSize)
        => !gate.HasDrive && !gate.HasOneDrive
            ? rawSize <= (gate.IsGraphAccount ? OneDriveMaxFileSize : DriveMaxFileSize)
            : false;

    /// <summary>사용자 문구 용 — 바이트를 MB(1048576)로 내림.</summary>
    public static long LimitMb(long bytes) => bytes / (1024L * 1024);
}
