/*
 * Turns Markdown into PDF bytes with MigraDoc. Blocks splits the text into heading, table and
 * paragraph blocks, Render builds one Letter-sized section from them, and AddRuns fills each
 * paragraph or cell with runs from Runs. Runs splits bold spans, then splits each span wherever
 * kanji and non-kanji characters meet, so every run carries one of the two family names. The
 * nested Resolver turns those names into font bytes from the IPdfFontSource passed to Render. That
 * source is set only under RenderLock for the length of a single render.
 */
using System.IO;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Tables;
using MigraDocCore.Rendering;
using Lanrera.Windows.ViewModels;
using PdfSharpCore.Fonts;

namespace Lanrera.Windows.WorkflowEngine.Executors;

/// <summary>ドキュメント作成ツールの Markdown→PDF レンダラ（MigraDoc）。</summary>
/// <remarks>
/// Markdown は見出し / 表のみを構造化し、それ以外（段落等）は制御文字を除いた文字として描く（**強調** のみ太字）。
/// 日本語は 2 ファミリ（<see cref="TextFamily"/> / <see cref="KanjiFamily"/>）で描く：
/// 漢字ラン（CJK 統合漢字 U+4E00–U+9FFF / 互換漢字 U+F900–U+FAFF / 拡張 A U+3400–U+4DBF）は KanjiFamily、
/// それ以外（かな・英数・記号）は TextFamily。
/// フォントは <see cref="IPdfFontSource"/> から供給し、描画中だけ PdfSharp のグローバル FontResolver
/// （本ファイル末尾 <see cref="Resolver"/>）に渡す。供給元の切替えはロックで直列化する。
/// </remarks>
internal static class DocumentPDFRenderTool
{
    /// <summary>
    /// Sizes are in points. With 48 pt margins on all sides, the usable width is 612 − 96 = 516 pt,
    /// and table columns divide that width.
    /// </summary>
    internal const double PageWidth = 612d;   // Letter 8.5×11 in
    internal const double PageHeight = 792d;
    internal const double Margin = 48d;

    /// <summary>
    /// Blocks only produces heading levels 1 to 3, so the fallback size in Render applies to level
    /// 3.
    /// </summary>
    private const double BodySize = 12d;
    private const double H1Size = 24d;
    private const double H2Size = 18d;
    private const double H3Size = 14d;

    // 2 ファミリ（ランの種別でテキスト／漢字フォントを振分け）。
    private const string TextFamily = "LanreraPdfText";
    /// <summary>
    /// These names are not real fonts. Resolver.ResolveTypeface maps KanjiFamily to the Kanji faces
    /// and every other family to the Text faces, which is why the Normal style uses TextFamily.
    /// </summary>
    private const string KanjiFamily = "LanreraPdfKanji";

    internal enum BlockKind
    {
        Paragraph,
        Heading,
        Table
    }

    /// <remarks>Rows は Kind=Table でのみ有意（各行のセル文字列）。</remarks>
    internal sealed record Block(BlockKind Kind, string Text, int Level, IReadOnlyList<IReadOnlyList<string>> Rows);

    /// <summary>Markdown を PDF バイト列に描く（混合言語本文は漢字／非漢字ランで使い分ける）。供給元書替えは本ファイル末尾 <see cref="Resolver"/> のロック規約参照。</summary>
    public static byte[] Render(string markdown, string title, IPdfFontSource fonts)
    {
        var doc = new Document();
        Style normal = doc.Styles["Normal"];
        normal.Font.Name = TextFamily;
        normal.Font.Size = Unit.FromPoint(BodySize);

        Section section = doc.AddSection();
        section.PageSetup.PageWidth = Unit.FromPoint(PageWidth);
        section.PageSetup.PageHeight = Unit.FromPoint(PageHeight);
        section.PageSetup.LeftMargin = section.PageSetup.RightMargin
            = section.PageSetup.TopMargin = section.PageSetup.BottomMargin = Unit.FromPoint(Margin);

        // A null input is treated as empty. That gives no blocks, so the guard below adds a single
        // empty paragraph.
        List<Block> blocks = Blocks(markdown ?? string.Empty);
        if (blocks.Count == 0)
        {
            section.AddParagraph();    // Document が空要素を拒否するため最小 1 段落
        }

        foreach (Block block in blocks)
        {
            switch (block.Kind)
            {
                case BlockKind.Heading:
                {
                    // Level 1 gets 24 pt, level 2 gets 18 pt and anything else 14 pt. The spacing
                    // is two-thirds of the size, so an H1 gets 16.08 pt before and after.
                    double size = block.Level switch { 1 => H1Size, 2 => H2Size, _ => H3Size };
                    Paragraph heading = section.AddParagraph();
                    heading.Format.SpaceBefore = Unit.FromPoint(size * 0.67);
                    heading.Format.SpaceAfter = Unit.FromPoint(size * 0.67);
                    // KeepWithNext keeps the heading on the same page as the block that follows
                    // it.
                    heading.Format.KeepWithNext = true;
                    AddRuns(heading, block.Text, bold: true, size: size);
                    break;
                }
                case BlockKind.Table:
                {
                    // The widest row sets the column count. Cells always returns at least one
                    // element, so each row counts at least 1.
                    int cols = block.Rows.Max(r => r.Count);
                    if (cols == 0)
                    {
                        break;
                    }
                    Table table = section.AddTable();
                    table.Borders.Width = Unit.FromPoint(0.75);
                    table.TopPadding = table.BottomPadding = table.LeftPadding = table.RightPadding = Unit.FromPoint(4d);
                    // For example, 3 columns gives 516 / 3 = 172 pt each, so the table spans
                    // exactly from margin to margin.
                    double columnWidth = (PageWidth - Margin * 2) / cols;
                    for (int c = 0; c < cols; c++)
                    {
                        table.AddColumn(Unit.FromPoint(columnWidth));
                    }
                    for (int r = 0; r < block.Rows.Count; r++)
                    {
                        Row row = table.AddRow();
                        // Row 0 is marked as the heading row and is also drawn bold by the bold
                        // argument below.
                        if (r == 0)
                        {
                            row.HeadingFormat = true;
                        }
                        for (int c = 0; c < cols; c++)
                        {
                            // Rows shorter than the widest one are padded with empty cells, so
                            // every row has cols cells.
                            string cell = c < block.Rows[r].Count ? block.Rows[r][c] : string.Empty;
                            AddRuns(row.Cells[c].AddParagraph(), cell, bold: r == 0, size: BodySize);
                        }
                    }
                    // The empty paragraph after a table puts 6 pt of space between the table and
                    // the next block.
                    section.AddParagraph().Format.SpaceAfter = Unit.FromPoint(6d);
                    break;
                }
                default:
                {
                    Paragraph paragraph = section.AddParagraph();
                    paragraph.Format.SpaceAfter = Unit.FromPoint(BodySize);
                    AddRuns(paragraph, block.Text, bold: false, size: BodySize);
                    break;
                }
            }
        }

        // グローバル解決器の切替えは、並行する呼出しが互いの供給元を横取りする競合が起き得るため直列化する。
        lock (RenderLock)
        {
            // The finally block resets the source to null. A GetFont call outside a render then
            // finds no source and throws, instead of serving the previous caller's fonts.
            Resolver.Use(fonts);
            try
            {
                var renderer = new PdfDocumentRenderer { Document = doc };
                renderer.RenderDocument();
                using var ms = new MemoryStream();
                // closeStream: false keeps the MemoryStream open, so ToArray can still read it
                // after the save.
                renderer.PdfDocument.Save(ms, closeStream: false);
                return ms.ToArray();
            }
            finally
            {
                Resolver.Use(null);
            }
        }
    }

    /// <summary>Markdown を順に見出し / 表 / 段落のブロックへ分ける。</summary>
    internal static List<Block> Blocks(string markdown)
    {
        string[] lines = markdown.Replace("\r\n", "\n").Split('\n');
        var blocks = new List<Block>();
        var paragraph = new List<string>();
        // Consecutive non-blank lines are joined with single spaces into one paragraph, so "a\nb"
        // becomes "a b". A blank line, heading or table ends the paragraph.
        void Flush()
        {
            if (paragraph.Count > 0)
            {
                blocks.Add(new Block(BlockKind.Paragraph, string.Join(" ", paragraph), 0, Array.Empty<IReadOnlyList<string>>()));
                paragraph.Clear();
            }
        }
        int i = 0;
        while (i < lines.Length)
        {
            // Only spaces and tabs are trimmed, which is enough for the prefix checks below.
            string line = lines[i].Trim(' ', '\t');
            if (line.Length == 0)
            {
                Flush();
                i++;
                continue;
            }
            // The marker must be followed by a space. "#x" and "#### x" therefore fall through to
            // paragraph text, and the slice drops both the marker and that space.
            int level = line.StartsWith("### ", StringComparison.Ordinal) ? 3
                : line.StartsWith("## ", StringComparison.Ordinal) ? 2
                : line.StartsWith("# ", StringComparison.Ordinal) ? 1 : 0;
            if (level > 0)
            {
                Flush();
                blocks.Add(new Block(BlockKind.Heading, line[(level + 1)..], level, Array.Empty<IReadOnlyList<string>>()));
                i++;
                continue;
            }
            // This consumes every following line that starts with '|'. Separator rows such as
            // |---|:--:| are dropped, and i is left on the first non-table line, so the outer
            // continue does not skip a line.
            if (line.StartsWith('|'))
            {
                Flush();
                var rows = new List<IReadOnlyList<string>>();
                while (i < lines.Length)
                {
                    string row = lines[i].Trim(' ', '\t');
                    if (!row.StartsWith('|'))
                    {
                        break;
                    }
                    if (!IsSeparator(row))
                    {
                        rows.Add(Cells(row));
                    }
                    i++;
                }
                // A run of table lines made only of separator rows produces no block at all.
                if (rows.Count > 0)
                {
                    blocks.Add(new Block(BlockKind.Table, string.Empty, 0, rows));
                }
                continue;
            }
            paragraph.Add(line);
            i++;
        }
        // This emits a trailing paragraph that was not followed by a blank line.
        Flush();
        return blocks;
    }

    /// <summary>表行の 1 行をセル列に分解する（両端の「|」を除去）。</summary>
    internal static List<string> Cells(string row)
    {
        // For example, "| a | b |" becomes ["a", "b"] and a lone "|" becomes [""], so the list is
        // never empty.
        string body = row;
        if (body.StartsWith('|'))
        {
            body = body[1..];
        }
        if (body.EndsWith('|'))
        {
            body = body[..^1];
        }
        return body.Split('|').Select(c => c.Trim(' ', '\t')).ToList();
    }

    /// <summary>
    /// A row counts as a separator only if every cell is non-empty and holds only '-' or ':'. So "|
    /// |" is kept as a data row with one empty cell.
    /// </summary>
    private static bool IsSeparator(string row)
        => Cells(row).All(c => c.Length > 0 && c.All(ch => ch == '-' || ch == ':'));

    /// <summary>行内 **強調** を太字ラン、それ以外を通常ランへ解す。</summary>
    internal static List<Run> Runs(string text)
    {
        // Control characters are removed before the ** markers are searched, so the indexes below
        // refer to the cleaned text.
        string clean = Clean(text);
        var pieces = new List<(string Text, bool Bold)>();
        int i = 0;
        while (true)
        {
            // ** markers are paired left to right. "a **b** c" gives ("a ", plain), ("b", bold),
            // (" c", plain), while an unpaired "a **b" stays one plain piece with the asterisks
            // visible.
            int start = clean.IndexOf("**", i, StringComparison.Ordinal);
            if (start < 0)
            {
                break;
            }
            int end = clean.IndexOf("**", start + 2, StringComparison.Ordinal);
            if (end < 0)
            {
                break;
            }
            if (start > i)
            {
                pieces.Add((clean[i..start], false));
            }
            // "****" yields an empty bold piece, and the loop below adds no run for it because its
            // buffer stays empty.
            pieces.Add((clean[(start + 2)..end], true));
            i = end + 2;
        }
        if (i < clean.Length)
        {
            pieces.Add((clean[i..], false));
        }
        var runs = new List<Run>();
        foreach ((string pieceText, bool bold) in pieces)
        {
            // Each piece is split wherever the kanji test changes. "漢字ab" becomes a kanji run "漢字"
            // and a non-kanji run "ab"; kana count as non-kanji.
            var buffer = new System.Text.StringBuilder();
            bool? bufferKanji = null;
            foreach (char ch in pieceText)
            {
                bool kanji = IsKanji(ch);
                if (bufferKanji is { } k && k != kanji)
                {
                    runs.Add(new Run(buffer.ToString(), bold, k));
                    buffer.Clear();
                }
                bufferKanji = kanji;
                buffer.Append(ch);
            }
            if (buffer.Length > 0)
            {
                runs.Add(new Run(buffer.ToString(), bold, bufferKanji ?? false));
            }
        }
        return runs;
    }

    /// <param name="Kanji">true = 漢字ラン（CJK 統合漢字／互換漢字／拡張 A）＝漢字書体ファミリ。</param>
    internal readonly record struct Run(string Text, bool Bold, bool Kanji);

    /// <summary>漢字判定（CJK 統合漢字 U+4E00–U+9FFF / 互換漢字 U+F900–U+FAFF / 拡張 A U+3400–U+4DBF）。</summary>
    internal static bool IsKanji(char ch)
        => ch is >= '\u4E00' and <= '\u9FFF' || ch is >= '\uF900' and <= '\uFAFF' || ch is >= '\u3400' and <= '\u4DBF';

    /// <summary>タブ・改行以外の制御文字を除く。</summary>
    private static string Clean(string text)
        => new string(text.Where(c => c == '\t' || c == '\n' || c == '\r' || c >= ' ').ToArray());

    /// <summary>
    /// Block-level bold is OR-ed with each run's own bold. Size is set per run, and the family is
    /// chosen per run from its kanji flag.
    /// </summary>
    private static void AddRuns(Paragraph paragraph, string text, bool bold, double size)
    {
        foreach (Run run in Runs(text))
        {
            FormattedText formatted = paragraph.AddFormattedText(
                run.Text,
                run.Bold || bold ? TextFormat.Bold : TextFormat.NotBold);
            formatted.Font.Size = Unit.FromPoint(size);
            formatted.Font.Name = run.Kanji ? KanjiFamily : TextFamily;
        }
    }

    // グローバルな FontResolver の Use 切替えを直列化する単一ロック。
    private static readonly object RenderLock = new();

    /// <summary>描画時にフォントバイト列（<see cref="PdfFontFace"/> の名前で引く）を返す <see cref="IFontResolver"/>（PdfSharp）。供給元は <see cref="RenderLock"/> の内側でのみ切替える。</summary>
    private sealed class Resolver : IFontResolver
    {
        /// <summary>
        /// Instance is installed as PdfSharp's global resolver on the first non-null Use and is
        /// never removed. Later calls only swap _current.
        /// </summary>
        private static readonly Resolver Instance = new();
        private static IPdfFontSource? _current;
        private static bool _registered;
        /// <summary>
        /// Render calls this only while holding RenderLock: once with the caller's source, then
        /// with null in finally.
        /// </summary>
        public static void Use(IPdfFontSource? source)
        {
            _current = source;
            if (source != null && !_registered)
            {
                GlobalFontSettings.FontResolver = Instance;
                _registered = true;
            }
        }

        /// <summary>PdfSharpCore 가 이름 없는 글꼴에 쓰는 기본 패밀리 — 텍스트 패밀리.</summary>
        public string DefaultFontName => TextFamily;

        /// <summary>
        /// Italic is ignored. For example, (KanjiFamily, bold) returns face name "KanjiBold", which
        /// GetFont parses back into PdfFontFace.KanjiBold.
        /// </summary>
        public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic)
            => new(familyName == KanjiFamily
                ? (bold ? nameof(PdfFontFace.KanjiBold) : nameof(PdfFontFace.Kanji))
                : (bold ? nameof(PdfFontFace.TextBold) : nameof(PdfFontFace.Text)));

        /// <remarks>
        /// 未知の face 名には null を返す。供給元に該当フォントが無い場合は構成不整合として例外にする。
        /// </remarks>
        public byte[]? GetFont(string faceName)
        {
            // A face name that is not a PdfFontFace member returns null. A known face with no
            // current source, or with the source returning null, throws.
            if (!Enum.TryParse<PdfFontFace>(faceName, out PdfFontFace face))
            {
                return null;
            }
            byte[]? bytes = _current?.GetFont(face);
            if (bytes == null)
            {
                throw new InvalidOperationException("PDF font missing: " + faceName);
            }
            return bytes;
        }
    }
}
