using System.Collections.Concurrent;
using Avalonia.Platform;
using Lanrera.Windows.ViewModels;
using Serilog;

namespace Lanrera.Avalonia.Platform;

/// <summary>
/// <see cref="IPdfFontSource"/>의 아발론 구현이다. OS의 글꼴 탐색을 거치지 않고 앱 자산의 글꼴 파일을 읽는다.
/// 한 번 읽은 바이트는 메모리에 담아 두어 다시 읽지 않는다.
/// </summary>
internal sealed class AvaloniaPdfFontSource : IPdfFontSource
{
    /// <summary>글꼴 면마다 읽을 자산 주소다 — 본문 면은 Pretendard, 강조 면은 Noto Sans JP 한자 글꼴이다.</summary>
    private static readonly IReadOnlyDictionary<PdfFontFace, string> Uris = new Dictionary<PdfFontFace, string>
    {
        [PdfFontFace.Text] = "avares://Lanrera/Assets/PdfFonts/Pretendard-Regular.ttf",
        [PdfFontFace.TextBold] = "avares://Lanrera/Assets/PdfFonts/Pretendard-Bold.ttf",
        [PdfFontFace.Kanji] = "avares://Lanrera/Assets/Fonts/NotoSansJP-Regular-kanji.ttf",
        [PdfFontFace.KanjiBold] = "avares://Lanrera/Assets/Fonts/NotoSansJP-Bold-kanji.ttf",
    };

    private readonly ConcurrentDictionary<PdfFontFace, byte[]?> _cache = new();

    public byte[]? GetFont(PdfFontFace face)
    {
        // Failed reads are not cached, so a broken asset is retried, and logged, on every call.
        if (_cache.TryGetValue(face, out var cached)) return cached;
        // Faces that are missing from the table return null without any logging.
        if (!Uris.TryGetValue(face, out var uri)) return null;
        try
        {
            using var source = AssetLoader.Open(new Uri(uri));
            using var memory = new MemoryStream();
            source.CopyTo(memory);
            // GetOrAdd keeps whichever copy was stored first when threads race, so every caller
            // shares one array.
            return _cache.GetOrAdd(face, memory.ToArray());
        }
        catch (Exception e)
        {
            Log.Warning("[PdfFont] PDF 글꼴 자산을 못 읽음 face={Face} ({Kind})", face, e.GetType().Name);
            return null;
        }
    }
}
