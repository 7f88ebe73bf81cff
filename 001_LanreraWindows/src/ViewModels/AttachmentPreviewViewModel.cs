using System.Diagnostics;
using Serilog;

namespace Lanrera.Windows.ViewModels;

/// <summary>
/// 첨부 미리보기 오버레이 — 첨부 칩을 눌렀을 때 앱 안에서 바로 글을 보여주고(옵시디언/OpenWebUI 미리보기 UX)
/// 받기(다운로드) 버튼으로 받은편지함의 디스크 공간(<see cref="AttachmentStore"/> 받은편지함)
/// 밖 내 다운로드(Downloads) 폴더에 내 이름으로 저장합니다. 이미지는 그림으로, 글 파일은 앞부분을 글로 보여주고,
/// 그 밖의 파일은 미리볼 수 없다는 안내와 함께 OS 기본 앱으로 열 수 있게 합니다.
/// </summary>
public sealed class AttachmentPreviewViewModel
{
    /// <summary>글로 보여 줄 때 읽을 앞부분의 글자 수 상한(아주 큰 파일이 메모리를 잡아먹지 않게 — 앞의 일부만).</summary>
    internal const int TextPreviewLimit = 200_000;

    public string Path { get; }

    public string FileName { get; }

    public AttachmentPreviewKind Kind { get; }

    /// <summary>화면에 보일 글씨들(앱 문구 창고, 원칙 8).</summary>
    public string DownloadLabel => AppCopy.L("common.download");

    public string CloseLabel => AppCopy.L("common.close");

    public string OpenExternallyLabel => AppCopy.L("reading.attachmentOpenExternally");

    public string UnsupportedMessage => AppCopy.L("reading.attachmentPreviewUnsupported");

    private AttachmentPreviewViewModel(string path)
    {
        Path = path;
        FileName = System.IO.Path.GetFileName(path);
        // Kind is fixed at construction from the extension alone; file contents are never
        // inspected.
        Kind = Classify(path);
    }

    public static AttachmentPreviewViewModel For(string path) => new(path);

    /// <summary>파일 확장자로 미리볼 수 있는 종류(그림/글/그 밖)를 정한다.</summary>
    internal static AttachmentPreviewKind Classify(string path)
    {
        // A null path yields an empty extension, which falls through to Other.
        var ext = System.IO.Path.GetExtension(path ?? string.Empty);
        if (ImageExtensions.Contains(ext)) return AttachmentPreviewKind.Image;
        if (TextExtensions.Contains(ext)) return AttachmentPreviewKind.Text;
        return AttachmentPreviewKind.Other;
    }

    /// <summary>
    /// 글로 볼 첨부의 앞부분(최대 200,000자)을 미리보기용으로 읽습니다. 읽지 못하면(권한/잠김) null —
    /// 내용은 로깅에 싣지 않고(원칙 6·7) `Information`으로 종류명만 남깁니다(Warning 3000 예산, 00_state_snapshot).
    /// </summary>
    public string? ReadTextPreview()
    {
        try
        {
            // A byte order mark overrides the UTF-8 default, so UTF-16 files with a BOM still read
            // correctly.
            using var reader = new StreamReader(Path, System.Text.Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
            var buffer = new char[TextPreviewLimit];
            // ReadBlock fills until the limit or end of file, so the preview holds at most
            // TextPreviewLimit characters and a shorter file yields exactly its length.
            var read = reader.ReadBlock(buffer, 0, buffer.Length);
            return new string(buffer, 0, read);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only the exception type name is logged, never the message or file text.
            Log.Information("[첨부미리보기] 글을 못 읽음 — 미리 볼 수 없음으로 file={File} reason={Kind}", LogPrivacy.ShapeFiles(FileName), ex.GetType().Name);
            return null;
        }
    }

    /// <summary>
    /// 첨부 파일을 내 다운로드(Downloads) 폴더에 내 이름으로 저장하고 저장한 파일이 보이는 파일 창을 엽니다(받은편지함의 디스크 공간(<see cref="AttachmentStore"/> 받은편지함) 밖).
    /// 이름이 겹치면 `이름 (2).확장자`로 비켜 두어 다른 파일을 덮지 않는다. 저장에 실패하면 <see cref="ExportNotice"/>로 알린다.
    /// </summary>
    public async Task<bool> DownloadAsync()
    {
        try
        {
            var downloads = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Downloads");
            // The copy runs off the calling thread so a large attachment does not stall the UI.
            var saved = await Task.Run(() => CopyToDownloads(Path, FileName, downloads));
            Log.Information("[첨부미리보기] 다운로드 폴더에 저장 file={File}", LogPrivacy.ShapeFiles(FileName));
            // Revealing happens only after the copy returns, so the file manager points at a file
            // that exists.
            UserShell.RevealInFileManager(saved);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Other exception types are not caught here and propagate to the caller.
            Log.Warning("[첨부미리보기] 다운로드 실패 file={File} reason={Kind}", LogPrivacy.ShapeFiles(FileName), ex.GetType().Name);
            ExportNotice.SaveFailed();
            return false;
        }
    }

    /// <summary>원본(<paramref name="source"/>)을 다운로드 폴더(<paramref name="downloadsDir"/>)에 충돌 없는 이름(<paramref name="name"/>)으로 붙여넣고 저장한 경로를 돌려준다.</summary>
    internal static string CopyToDownloads(string source, string name, string downloadsDir)
    {
        Directory.CreateDirectory(downloadsDir);
        // GetFileName strips any directory part from the name, so the copy cannot land outside
        // downloadsDir.
        var destination = NonCollidingPath(downloadsDir, System.IO.Path.GetFileName(name));
        // overwrite false makes a file created between the existence check and the copy raise
        // IOException instead of being replaced.
        File.Copy(source, destination, overwrite: false);
        return destination;
    }

    /// <summary>다운로드 폴더(<paramref name="dir"/>) 안에서 이름(<paramref name="name"/>)이 겹치지 않는 경로를 정한다(`이름 (2).확장자`, `(3)`… — 기존 파일을 덮지 않음).</summary>
    internal static string NonCollidingPath(string dir, string name)
    {
        // Blank names fall back to "attachment" so the path never ends in just the folder.
        if (string.IsNullOrWhiteSpace(name)) name = "attachment";
        var candidate = System.IO.Path.Combine(dir, name);
        if (!File.Exists(candidate)) return candidate;
        var stem = System.IO.Path.GetFileNameWithoutExtension(name);
        var ext = System.IO.Path.GetExtension(name);
        // Tries "name (2).ext" through "name (9999).ext" before giving up on numbered names.
        for (var n = 2; n < 10_000; n++)
        {
            candidate = System.IO.Path.Combine(dir, $"{stem} ({n}){ext}");
            if (!File.Exists(candidate)) return candidate;
        }
        // After 9,998 collisions a GUID suffix gives a practically unique name without further
        // checks.
        return System.IO.Path.Combine(dir, $"{stem} ({Guid.NewGuid():N}){ext}");
    }

    /// <summary>OS 기본 앱으로 열기(원본 위치 그대로 — 다운로드 폴더에는 손대지 않음).</summary>
    public void OpenExternally()
    {
        try
        {
            // UseShellExecute hands the path to the OS file association; without it .NET would try
            // to run the file as a program.
            Process.Start(new ProcessStartInfo(Path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // Every exception is caught, because a missing file association must not crash the
            // preview.
            Log.Warning("[첨부미리보기] 기본 앱으로 열기 실패 file={File} reason={Kind}", LogPrivacy.ShapeFiles(FileName), ex.GetType().Name);
            ExportNotice.OpenFailed();
        }
    }

    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp",
    };

    private static readonly HashSet<string> TextExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".txt", ".md", ".csv", ".tsv", ".log", ".json", ".xml", ".yaml", ".yml", ".ini",
    };
}
