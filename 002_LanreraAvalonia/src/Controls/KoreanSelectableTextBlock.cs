using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;

namespace Lanrera.Avalonia.Controls;

public class KoreanSelectableTextBlock : SelectableTextBlock
{
    protected override Type StyleKeyOverride => typeof(SelectableTextBlock);

    private int[] _at = [];        // 줄을 바꿀 자리. 없으면 []
    private bool _known;           // 이미 셈했는가
    private LayoutKey _key;        // 무엇을 셈했는가

    public KoreanSelectableTextBlock()
    {
        AddHandler(SelectableTextBlock.CopyingToClipboardEvent,
            OnCopying, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    /// <summary>
    /// 줄나눔이 켜져 있을 때만 줄을 바꿀 자리를 셈한다. 같은 틀이면 전에 셈한 자리를 다시 쓴다.
    /// </summary>
    protected override TextLayout CreateTextLayout(string text)
    {
        // With no wrapping or a single allowed line there are no breaks to move, so the base
        // layout is returned and the cache is left untouched.
        if (TextWrapping == TextWrapping.NoWrap || MaxLines == 1)
            return base.CreateTextLayout(text);

        // 빈 글 — 셈할 것이 없다.
        var runs = _textRuns;
        if (runs == null && string.IsNullOrEmpty(text))
            return base.CreateTextLayout(text);

        // The key holds the runs list or the string itself, compared through the record's default
        // equality, so a new runs list or new text string counts as a new layout and the breaks
        // are computed again.
        var key = Key(runs ?? (object)text);
        if (_known && _key.Equals(key))
        {
            // 같은 틀 — 전에 셈한 자리를 다시 쓴다.
            return _at.Length > 0 ? Layout(runs, text, _at) : base.CreateTextLayout(text);
        }

        var layout = base.CreateTextLayout(text);
        // Runs are flattened so that break indexes are counted in the same character positions
        // that RunsWithBreaks later uses; non-text runs keep their length via U+FFFC, e.g. a
        // 1-long inline object shifts every later index by one.
        var at = Decide(layout, runs == null ? text : Flatten(runs));

        var shown = layout;
        if (at.Length > 0)
        {
            var check = Layout(runs, text, at);
            // Only accept the moved breaks if the new layout has the same number of lines and ends
            // at the same text index as the plain one; otherwise the moved breaks would change
            // height or drop text, so the plain layout is kept and an empty result is remembered.
            if (check.TextLines.Count == layout.TextLines.Count && End(check) == End(layout))
            {
                // The plain layout is no longer used once the checked one replaces it, so it is
                // disposed here.
                layout.Dispose();
                shown = check;
            }
            else
            {
                // 줄 수나 끝 자리가 달라졌다 — 버리고 원래 틀을 쓴다.
                check.Dispose();
                at = [];
            }
        }

        _known = true;
        _key = key;
        _at = at;
        return shown;
    }

    /// <summary>줄을 바꿀 자리를 낱글자 차례로 고른다. 없으면 <c>[]</c></summary>
    private int[] Decide(TextLayout layout, string flat)
    {
        var lines = layout.TextLines;
        if (lines.Count < 2                          // 한 줄 글 — 할 일이 없다
            || TextAlignment == TextAlignment.Justify // 양쪽 맞춤 — 건드리지 않는다
            || lines[^1].HasCollapsed)               // 잘린 글 — 건드리지 않는다
            return [];

        var at = KoreanLineBreak.PushOutAt(
            flat,
            KoreanTextBlock.Spans(layout),
            KoreanTextBlock.LastBreak,
            (from, until) => KoreanTextBlock.WidthIn(layout, from, until));

        if (at.Length == 0)
            return at;

        // 밀어낼 낱말 바로 앞이 빈칸일 때만, 그 빈칸을 줄바꿈 자리로 삼는다
        var kept = new List<int>(at.Length);
        // A chosen index is kept only when the character before it is a space, and that space
        // becomes the break, so the text length never changes; a word with no space before it is
        // left where it is.
        foreach (var at0 in at)
            if (at0 > 0 && flat[at0 - 1] == ' ')
                kept.Add(at0 - 1);
        return [.. kept];
    }

    /// <summary>
    /// 고른 자리마다 줄을 바꾼 틀. 갈래가 없으면 글을, 있으면 갈래를 바꿔 셈한다.
    /// </summary>
    private TextLayout Layout(IReadOnlyList<TextRun>? runs, string text, int[] at)
    {
        if (runs == null)
            return base.CreateTextLayout(WithBreaks(text, at));

        // _textRuns is swapped only for the base call and restored in finally, so the control's
        // own runs never keep the '\n' characters, even if layout throws.
        var before = _textRuns;
        _textRuns = RunsWithBreaks(runs, at);
        try { return base.CreateTextLayout(text); }
        finally { _textRuns = before; }
    }

    /// <summary>틀을 가르는 것은 글 · 글 칸의 너비 · 글꼴과 줄 설정이다</summary>
    private LayoutKey Key(object source) => new(
        source, GetMaxSizeFromConstraint().Width,
        FontFamily, FontStyle, FontWeight, FontStretch,
        FontSize, LetterSpacing, LineHeight, LineSpacing,
        MaxLines, TextWrapping, TextTrimming);

    /// <summary>고른 자리의 낱글자를 '\n' 으로 바꾼 글</summary>
    private static string WithBreaks(string text, int[] at)
    {
        var chars = text.ToCharArray();
        foreach (var a in at)
            if (a >= 0 && a < chars.Length)
                chars[a] = '\n';
        return new string(chars);
    }

    /// <summary>
    /// 고른 자리가 든 글 갈래에서 그 낱글자를 '\n' 으로 바꾼 갈래 목록.
    /// 다른 갈래는 건드리지 않는다.
    /// </summary>
    private static IReadOnlyList<TextRun> RunsWithBreaks(IReadOnlyList<TextRun> runs, int[] at)
    {
        var before = new List<TextRun>(runs.Count);
        var offset = 0;
        foreach (var run in runs)
        {
            var length = run.Length;
            var hit = false;
            foreach (var a in at)
                if (a >= offset && a < offset + length)
                {
                    hit = true;
                    break;
                }
            // Only TextCharacters with properties can be rebuilt; any other run hit by an index is
            // kept as is, and the '\n' is then missing in that run.
            if (hit && run is TextCharacters characters && characters.Properties is { } properties)
            {
                var text = characters.Text.ToArray();
                foreach (var a in at)
                    if (a >= offset && a < offset + length)
                        text[a - offset] = '\n';
                before.Add(new TextCharacters(new string(text), properties));
            }
            else
            {
                before.Add(run);
            }
            offset += length;
        }
        return before;
    }

    /// <summary>갈래들을 이은 글 — 글이 아닌 갈래는 그 길이만큼 U+FFFC 로 채운다</summary>
    private static string Flatten(IReadOnlyList<TextRun> runs)
    {
        var text = new StringBuilder();
        foreach (var run in runs)
            if (run is TextCharacters characters)
                text.Append(characters.Text.Span);
            else
                text.Append('\uFFFC', run.Length);
        return text.ToString();
    }

    /// <summary>마지막 글줄의 끝 자리</summary>
    private static int End(TextLayout layout)
    {
        var line = layout.TextLines[^1];
        return line.FirstTextSourceIndex + line.Length;
    }

    /// <summary>고른 글에 U+2060 이 있으면 그것을 뺀 글을 복사한다</summary>
    private void OnCopying(object? sender, RoutedEventArgs e)
    {
        var selected = SelectedText;
        if (string.IsNullOrEmpty(selected) || selected.IndexOf('\u2060') < 0)
            return;

        // The copy is marked handled before the clipboard call so the default copy does not also
        // put the unstripped text on the clipboard.
        e.Handled = true;
        // The task is not awaited; CopyAsync catches its own failures and only logs them.
        _ = CopyAsync(selected.Replace("\u2060", string.Empty));
    }

    private async Task CopyAsync(string text)
    {
        if (TopLevel.GetTopLevel(this)?.Clipboard is not { } clipboard)
        {
            Serilog.Log.Debug("[글 칸] 고른 글 복사 → no_clipboard len={Len}", text.Length);
            return;
        }

        try { await clipboard.SetTextAsync(text); }
        catch (Exception e)
        {
            Serilog.Log.Warning("[글 칸] 고른 글 복사 → failed code={Code} len={Len}", e.GetType().Name, text.Length);
        }
    }

    /// <summary>
    /// 화면낭독기에는 U+2060 을 뺀 글을 읽힌다.
    /// </summary>
    protected override AutomationPeer OnCreateAutomationPeer()
        => new StrippedNamePeer(this);

    /// <summary>글 칸의 이름에서 U+2060 을 떼어 놓는다</summary>
    private sealed class StrippedNamePeer(TextBlock owner) : TextBlockAutomationPeer(owner)
    {
        /// <summary>
        /// Only the reported name is stripped; the displayed text still holds U+2060.
        /// </summary>
        protected override string? GetNameCore()
            => base.GetNameCore()?.Replace("\u2060", string.Empty);
    }

    /// <summary>
    /// 셈한 틀의 입력 — 같으면 전에 셈한 자리를 다시 쓴다.
    /// </summary>
    private readonly record struct LayoutKey(
        object Source,
        double MaxWidth,
        FontFamily Family,
        FontStyle Style,
        FontWeight Weight,
        FontStretch Stretch,
        double Size,
        double LetterSpacing,
        double LineHeight,
        double LineSpacing,
        int MaxLines,
        TextWrapping Wrapping,
        TextTrimming Trimming);
}
