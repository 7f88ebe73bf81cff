using System;
using System.Collections.Generic;
using System.IO;
using Lanrera.Windows.EmailLogic;
using Serilog;

namespace Lanrera.Windows.EmailControl;

/// <summary>
/// 연결 파일의 크기·개수·차단 형식을 이미 디스크에 있는 경로로 점검한다 — Swift
/// `ComposeAttachmentPolicy` + 각 UI 호출부의 경로 버전과 대응.
///
/// 사람이 마주하는 모든 문구는 i18n 사전의 다국어 버전을 쓴다 — 영어 UI 에서 한글이
/// 섞여 나오면 안 된다(메일 송신이 이 경로를 탄다).
/// </summary>
public static class ComposeAttachmentValidator
{
    /// <summary>SMTP 직접 송부 보안 상한. 25MB 초과는 중계에서 보통 전송 실패한다.</summary>
    public const long SmtpMaxBytes = 26_214_400;     // 25 MB
    /// <summary>
    /// Cap applied when Drive offload is on; 104,857,600 bytes is 100 × 1,048,576.
    /// </summary>
    public const long DriveMaxBytes = 104_857_600;   // 100 MB

    /// <summary>중복 판정에서 비교하는 앞부분 바이트 수.</summary>
    public const int DuplicateProbeBytes = 4096;

    public static IReadOnlySet<string> BannedExtensions => AttachmentSizePolicy.BannedExtensions;

    /// <summary>크기 초과로 막혔지만 오프로드하면 보낼 수 있는 파일 — 원본 크기와 경고 문구를 함께 내보낸다.</summary>
    public sealed record OffloadCandidate(string Path, long RawSize, string Warning);

    public sealed record AttachmentValidationResult(
        IReadOnlyList<string> Accepted,
        IReadOnlyList<string> Warnings)
    {
        public IReadOnlyList<OffloadCandidate> OffloadCandidates { get; init; } = Array.Empty<OffloadCandidate>();
    }

    public static AttachmentValidationResult Validate(
        IEnumerable<string> paths, bool driveEnabled = false)
        => Validate(paths, new AttachmentGate(false, driveEnabled, false), 0, 0L);

    /// <summary>게이트를 명시한 경로 버전 — 임계값은 <see cref="AttachmentGate.ThresholdMb"/>에서 온다.</summary>
    public static AttachmentValidationResult Validate(
        IEnumerable<string> paths, AttachmentGate gate,
        int existingCount, long existingWire)
    {
        var accepted = new List<string>();
        var warnings = new List<string>();
        var offload = new List<OffloadCandidate>();
        // 기존 파일 개수(setupOutboundFolder 가 건 폴더 파일 포함)까지 합쳐 판단.
        // 기준을 호출부마다 달리 두면 그 차이만큼 사용자 체감이 갈린다.
        var count = existingCount;
        // 그 위에 이미 실려 있는 파일들의 전송 크기를 합쳐 둔다 — 앞에 담아 둔 파일까지
        // 더해 전체 크기 상한을 넘는지 판단하기 위해서다.
        var wire = existingWire;
        foreach (var path in paths)
        {
            // Blank entries are skipped silently: no warning, no count.
            if (string.IsNullOrWhiteSpace(path)) continue;
            var name = Path.GetFileName(path);
            if (string.IsNullOrEmpty(name)) name = path;

            long? size;
            try
            {
                var fi = new FileInfo(path);
                // A missing file gets a null size, which the policy turns into a size-unknown
                // warning instead of an exception.
                size = fi.Exists ? fi.Length : null;  // 사라진 파일 → "크기를 알 수 없다"
            }
            catch (Exception ex)
            {
                Log.Debug("[첨부 게이트] 크기를 못 읽음 error={Error}", ex.GetType().Name);
                size = null;
            }

            // Count and wire include only files accepted so far, so the order of paths decides
            // which file hits a count or total limit first.
            var why = Judge(gate, count, wire, name, size);
            if (why is not null)
            {
                warnings.Add(why);
                // 오프로드 후보 — 파일 하나가 크기 초과로 막혔지만 오프로드하면 들어가는 파일만 받는다.
                // 판정은 바꾸지 않고 후보만 드러낸다(창이 자동 시도 안 함).
                if (size is { } raw &&
                    AttachmentSizePolicy.CheckFile(gate, count, name, raw).Item1 == AttachmentVerdict.TooLarge
                    && AttachmentSizePolicy.OffloadWouldFit(gate, raw))
                    offload.Add(new OffloadCandidate(path, raw, why));
            }
            else
            {
                accepted.Add(path);
                count++;
                // Size is not null here because Judge only passes files whose size is known; the
                // running total uses the wire size, not the raw size.
                wire += gate.WireOf(size!.Value);
            }
        }
        return new AttachmentValidationResult(accepted, warnings)
        {
            OffloadCandidates = offload
        };
    }

    /// <summary>차단 이유 메시지 또는 null(통과). 판단 규칙은 AttachmentSizePolicy 가
    /// 가진다 — UI 가 임계값을 따로 갖지 않는다(규칙-코드 동기화).</summary>
    private static string? Judge(AttachmentGate gate, int count, long wire, string name, long? size)
    {
        var (verdict, detail) = AttachmentSizePolicy.CheckFile(gate, count, name, size);
        if (verdict == AttachmentVerdict.Ok)
            (verdict, detail) = AttachmentSizePolicy.CheckTotal(gate, wire, size!.Value);
        return verdict switch
        {
            AttachmentVerdict.Ok => null,
            AttachmentVerdict.TooMany => AttachmentLoc.L("ec.attach.tooMany", detail.ToString()!),
            AttachmentVerdict.BannedType =>
                AttachmentLoc.L("ec.attach.bannedType", name),
            AttachmentVerdict.SizeUnknown =>
                SizeUnknownWarning(name),
            AttachmentVerdict.TooLarge =>
                SizeExceededWarning(name, $"{AttachmentSizePolicy.LimitMb(detail)}MB"),
            _ => AttachmentLoc.L("ec.attach.totalTooLarge",
                $"{AttachmentSizePolicy.LimitMb(detail)}MB"),
        };
    }

    /// <summary>
    /// 외부 원천에서 로드된 첨부 메타데이터를 검증한다 — 드로프트/IPC/BFF 가 디스크 경로 없이
    /// 보낸 첨부 목록에 실제 크기 상한(SMTP 25MB / Drive 100MB) 이 코드 경로에서 강제되지
    /// 않는 취약점을 닫는 공용 헬퍼.
    /// </summary>
    public static (IReadOnlyList<T> Accepted, IReadOnlyList<string> Warnings)
        ValidateMetadata<T>(IEnumerable<T> items, Func<T, string> nameOf, Func<T, long> sizeOf,
                            bool driveEnabled = false)
        => ValidateMetadata(items, nameOf, sizeOf, new AttachmentGate(false, driveEnabled, false), 0, 0L);

    /// <summary>게이트·기존 개수·기존 전송 크기를 명시한 메타데이터 버전.</summary>
    public static (IReadOnlyList<T> Accepted, IReadOnlyList<string> Warnings)
        ValidateMetadata<T>(IEnumerable<T> items, Func<T, string> nameOf, Func<T, long> sizeOf,
                            AttachmentGate gate, int existingCount, long existingWire)
    {
        var accepted = new List<T>();
        var warnings = new List<string>();
        var count = existingCount;
        var wire = existingWire;
        foreach (var item in items)
        {
            if (item is null) continue;
            var name = nameOf(item);
            // A blank name still gets judged and shows up in warnings under a placeholder.
            if (string.IsNullOrWhiteSpace(name)) name = "(no name)";
            // Negative sizes from callers are clamped to zero so they cannot lower the running
            // total.
            var size = Math.Max(0L, sizeOf(item));
            var why = Judge(gate, count, wire, name, size);
            if (why is not null) warnings.Add(why);
            else
            {
                accepted.Add(item);
                count++;
                wire += gate.WireOf(size);
            }
        }
        return (accepted, warnings);
    }

    /// <summary>
    /// 이 작성창에서 이미 첨부된 경로들과 같은 파일인지 확인한다 — IMAP 이 같은 메일을
    /// 창마다 따로 열어도 내려받을 파일 이름이 같으니([명천사-98]), 이미 받아낸 파일을
    /// 다시 첨부하면 파일만 적고 내용은 처음 받을 때 것인 채로 굳는다(사용자 제보: 받은
    /// 것과 보내는 것이 달랐다).
    /// </summary>
    /// <returns>같다고 판단해 다시 쓰지 않은 기존 파일의 경로 — 새로 첨부하지 않았으면 토스트도 내지 않는다.</returns>
    /// <remarks>
    /// 비교는 (길이, 앞 <see cref="DuplicateProbeBytes"/> 바이트) — 해시로
    /// 전부 읽으면 큰 파일에서 클릭 경로가 느려진다. 꼬리가 다르지만 앞이 같은
    /// 산출물은 드물고 되돌려도 화면만 덜 갱신된다.
    /// </remarks>
    public static string? FindDuplicateAttachment(string? candidatePath,
                                                  IEnumerable<string> existingPaths)
    {
        // Null existing paths mean nothing to compare against, so the answer is no duplicate.
        if (string.IsNullOrWhiteSpace(candidatePath) || existingPaths is null) return null;
        // Windows 에서는 OrdinalIgnoreCase — 같은 파일의 자동 완성 경로는 대소문자가 다를 수 있다.
        var name = Path.GetFileName(candidatePath);
        if (string.IsNullOrEmpty(name)) name = candidatePath;
        long candidateSize;
        bool candidateExists;
        try
        {
            var info = new FileInfo(candidatePath);
            candidateExists = info.Exists;
            candidateSize = candidateExists ? info.Length : -1;
        }
        catch { candidateExists = false; candidateSize = -1; }

        foreach (var existing in existingPaths)
        {
            if (string.IsNullOrWhiteSpace(existing)) continue;
            // An identical path, ignoring case, counts as a duplicate even when the file no longer
            // exists.
            if (string.Equals(existing, candidatePath, StringComparison.OrdinalIgnoreCase))
                return existing;   // 같은 경로는 어떤 경우에도 같은 파일 — 파일을 읽지 않아도 된다
            // Past this point content must be read, so a missing or unreadable candidate cannot
            // match any other path.
            if (!candidateExists) continue;
            if (!string.Equals(Path.GetFileName(existing), name, StringComparison.OrdinalIgnoreCase))
                continue;
            try
            {
                var info = new FileInfo(existing);
                // Equal length is required first, which cheaply rules out most different files
                // before opening them.
                if (!info.Exists || info.Length != candidateSize) continue;
            }
            catch { continue; }
            try
            {
                if (LeadingBytesEqual(existing, candidatePath, DuplicateProbeBytes))
                    return existing;   // 이름과 크기, 앞 바이트가 같으면 다시 쓰지 않는다
            }
            catch { /* 읽지 못하면 같다고 단정하지 않고 그대로 다시 쓴다 */ }
        }
        return null;
    }

    private static bool LeadingBytesEqual(string pathA, string pathB, int probeBytes)
    {
        using var a = File.OpenRead(pathA);
        using var b = File.OpenRead(pathB);
        var bufA = new byte[probeBytes];
        var bufB = new byte[probeBytes];
        // ReadAtLeast — Windows(클라우드 오프로드 스텁 포함) 파일 스트림은
        // 단일 Read 가 버퍼를 채우지 않을 수 있다. 짧은 읽기가 두 단일 Read 에 걸쳐 달라질
        // 수 있는 flake 를 제거한다. EOF 에 먼저 닿으면 읽은 만큼만 비교한다.
        var ra = a.ReadAtLeast(bufA, probeBytes, throwOnEndOfStream: false);
        var rb = b.ReadAtLeast(bufB, probeBytes, throwOnEndOfStream: false);
        // For example, two 10,000-byte files differing only after byte 4096 are treated as the
        // same; two 100-byte files compare all 100 bytes.
        return ra == rb && ((ReadOnlySpan<byte>)bufA).Slice(0, ra)
            .SequenceEqual(((ReadOnlySpan<byte>)bufB).Slice(0, rb));
    }

    // 경고 문구의 조각 — 다국어 사전에서 고른다.
    private static string SizeUnknownWarning(string name)
        => AttachmentLoc.L("ec.attach.sizeUnknown", name);

    private static string SizeExceededWarning(string name, string limitDesc)
        => AttachmentLoc.L("ec.attach.tooLarge", name, limitDesc);
}
