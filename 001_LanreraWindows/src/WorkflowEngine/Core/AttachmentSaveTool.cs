using System.Threading;
using System.Threading.Tasks;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// SaveAttachment 노드의 순수 의사결정 + 저장 로직.
///   - PassesFilters: 확장자/크기 필터 통과 여부
///   - UniquePath:    충돌 시 " (N)" suffix 자동 부여
///   - SaveAsync:     byte[] 본문 + 대상 디렉터리 → disk write. 필터 외 확장자/크기는
///                    FilteredOut, byte 0 은 MissingSource 로 분류.
/// </summary>
public static class AttachmentSaveTool
{
    /// <summary>확장자 필터 통과 여부 검사. extFilter가 empty/null이면 항상 true.</summary>
    public static bool PassesExtFilter(string filename, IReadOnlyList<string>? extFilter)
    {
        // A null or empty filter list means no extension restriction, so every file passes.
        if (extFilter is null || extFilter.Count == 0) return true;
        // The file's extension has its dot stripped and is lowercased, so "Report.PDF" matches
        // filter entries "pdf", ".pdf" or "PDF".
        var ext = Path.GetExtension(filename).TrimStart('.').ToLowerInvariant();
        return extFilter.Any(e => (e ?? string.Empty).TrimStart('.').ToLowerInvariant() == ext);
    }

    /// <summary>byteCount 범위 검사. minSize=0/maxSize=Int.Max 가 기본값 (제약 없음).</summary>
    public static bool PassesSizeRange(int byteCount, int minSize = 0, int maxSize = int.MaxValue)
        => byteCount >= minSize && byteCount <= maxSize;

    /// <summary>
    /// 본 노드의 통합 필터 — 확장자 통과 + size 범위 통과.
    /// </summary>
    public static bool PassesFilters(
        string filename,
        int size,
        IReadOnlyList<string>? extFilter = null,
        int minSize = 0,
        int maxSize = int.MaxValue)
        => PassesExtFilter(filename, extFilter) && PassesSizeRange(size, minSize, maxSize);

    /// <summary>
    /// 충돌 시 " (N)" suffix 자동 부여. overwrite=true 면 원본 경로 그대로.
    /// </summary>
    public static string UniquePath(string dir, string filename, bool overwrite)
    {
        var name = LeafName(filename);
        var path = Path.Combine(dir, name);
        if (overwrite || !File.Exists(path)) return path;

        var stem = Path.GetFileNameWithoutExtension(name);
        var ext = Path.GetExtension(name);
        var n = 1;
        // The loop probes " (1)", " (2)", and so on until a free name is found, e.g. "a.txt"
        // becomes "a (1).txt" and then "a (2).txt". Another writer can still take that name
        // between the check and the write.
        while (File.Exists(path))
        {
            path = Path.Combine(dir, $"{stem} ({n}){ext}");
            n++;
        }
        return path;
    }

    /// <summary>경로 구성요소를 제거한 파일 이름만 반환.</summary>
    private static string LeafName(string filename)
    {
        // Only the leaf name is kept, so a name like "..\\x.exe" cannot place the file outside the
        // target directory.
        var name = Path.GetFileName(filename ?? string.Empty);
        // An empty leaf name, "." or ".." cannot name a file, so these throw instead of resolving
        // to the directory itself.
        if (name.Length == 0 || name == "." || name == "..")
            throw new ArgumentException("Invalid attachment file name.", nameof(filename));
        return name;
    }

    /// <summary>대상 디렉터리가 없으면 생성.</summary>
    public static void EnsureDirectory(string path) => Directory.CreateDirectory(path);

    /// <summary>
    /// 인메모리 바이트 배열을 대상 디렉터리에 저장.
    /// 판정 순서: ext → empty → size.
    /// </summary>
    public static async Task<AttachmentSaveOutcome> SaveAsync(
        byte[] data,
        string filename,
        string directory,
        bool overwrite = false,
        IReadOnlyList<string>? extFilter = null,
        int minSize = 0,
        int maxSize = int.MaxValue,
        CancellationToken ct = default)
    {
        // The extension check runs first, so a blocked type is reported as FilteredOut even when
        // its data is empty.
        if (!PassesExtFilter(filename, extFilter))
            return new AttachmentSaveOutcome(AttachmentSaveResult.FilteredOut, null);

        // Empty or null data is reported as MissingSource before the size check, so minSize=0
        // never lets a zero-byte file be saved.
        if (data is null || data.Length == 0)
            return new AttachmentSaveOutcome(AttachmentSaveResult.MissingSource, null);

        if (!PassesSizeRange(data.Length, minSize, maxSize))
            return new AttachmentSaveOutcome(AttachmentSaveResult.FilteredOut, null);

        // The directory is created before the name lookup, because File.Exists on a missing
        // directory would always report the base name as free.
        EnsureDirectory(directory);
        var destPath = UniquePath(directory, filename, overwrite);
        await File.WriteAllBytesAsync(destPath, data, ct).ConfigureAwait(false);
        return new AttachmentSaveOutcome(AttachmentSaveResult.Saved, destPath);
    }
}
