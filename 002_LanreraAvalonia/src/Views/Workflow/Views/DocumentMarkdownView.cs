/*
 * Renders a markdown-style string as a vertical stack of selectable Avalonia text controls. The
 * constructor hands the text to DocumentMarkdownBlocks.Parse and turns each block into one control
 * through BlockView. Paragraph-like blocks go through Paragraph, where InlineRuns builds formatted
 * runs and LinkRun carries a target Uri. Every text block gets a copy-key handler from WireCopy.
 * Blocks that contain links also get pointer handlers, which hit-test the text layout to find the
 * link under the pointer and open it through the top level's launcher. The only shared state is
 * the two static cursors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using Lanrera.Avalonia.Controls;
using Lanrera.Avalonia.Theme;

namespace Lanrera.Avalonia.Views.Workflow.Views;

public sealed class DocumentMarkdownView : UserControl
{
    /// <summary>
    /// BodySpacing is used three times: as the stack spacing, as paragraph line spacing, and as a
    /// negative bottom margin. ListIndentStep is both the indent per nesting level and the minimum
    /// width of a numbered marker.
    /// </summary>
    private const double BodySize = 13, BodyLine = 16, BodySpacing = 3, ListIndentStep = 18;

    public DocumentMarkdownView(string text)
    {
        StackPanel stack = new()
        {
            Spacing = BodySpacing
        };
        // Each parsed block yields exactly one child control, added in parse order.
        foreach (Windows.Views.Workflow.Views.DocBlock block in Windows.Views.Workflow.Views.DocumentMarkdownBlocks.Parse(text))
        {
            stack.Children.Add(BlockView(block));
        }
        Content = stack;
    }

    // Mac `MarkdownBlockView`와 블록별로 짝짓고, 블록 사이 간격은 `StackPanel` 쪽 `BodySpacing`에서 준다(Mac VStack spacing 3과 같음).
    private static Control BlockView(Windows.Views.Workflow.Views.DocBlock block)
    {
        switch (block.Kind)
        {
            case Windows.Views.Workflow.Views.DocBlockKind.Heading:
                return Heading(block.Level, block.Content);
            case Windows.Views.Workflow.Views.DocBlockKind.Divider:
                return new Border
                {
                    Height = 1,
                    Margin = new Thickness(0, 6),
                    Background = WorkflowViewsUi.Brush("LanreraWorkspaceSeparatorBrush")
                };
            case Windows.Views.Workflow.Views.DocBlockKind.Bullet:
                // 홀수 단계는 속이 빈 점으로 구분한다.
                return ListRow(block.Indent % 2 == 1 ? "◦" : "•", block.Content, false, block.Indent);
            case Windows.Views.Workflow.Views.DocBlockKind.Numbered:
                // For example, Number 3 becomes the marker "3."; passing true selects the
                // monospaced, right-aligned marker and a base margin of 4 instead of 6.
                return ListRow(block.Number + ".", block.Content, true, block.Indent);
            case Windows.Views.Workflow.Views.DocBlockKind.Blockquote:
                return Blockquote(block.Content);
            case Windows.Views.Workflow.Views.DocBlockKind.CodeBlock:
                return CodeBlock(block.Content);
            case Windows.Views.Workflow.Views.DocBlockKind.Blank:
                return new Border { Height = 8 };
            case Windows.Views.Workflow.Views.DocBlockKind.Checkbox:
                return CheckboxRow(block.Checked, block.Content, block.Indent);
            case Windows.Views.Workflow.Views.DocBlockKind.Table:
                // Null header or rows become empty lists. An empty header produces no columns and
                // no cells, only the outer border around an empty grid.
                return Table(block.Header ?? [], block.Rows ?? []);
            default:
                return Paragraph(block.Content);
        }
    }

    // `- [ ]`/`- [x]` 체크 항목. 체크된 항목은 흐리게 그린다.
    private static Control CheckboxRow(bool isChecked, string content, int indent = 0)
    {
        // The left margin grows by ListIndentStep per level; for example, indent 2 gives 6 + 2 ×
        // 18 = 42.
        DockPanel row = new()
        {
            Margin = new Thickness(6 + indent * ListIndentStep, 0, 0, 0)
        };
        var box = new Controls.SymbolIcon
        {
            Symbol = isChecked ? "checkmark.square.fill" : "square",
            PointSize = BodySize,
            FallbackSize = 14,
            Weight = Platform.SymbolWeight.Regular,
            Brush = WorkflowViewsUi.Brush(isChecked ? "LanreraLinkBlueBrush" : "LanreraSystemSecondaryLabelBrush"),
            Margin = new Thickness(0, 1, 6, 0),
            VerticalAlignment = VerticalAlignment.Top
        };
        // The icon is docked left and added first, so the paragraph added last fills the remaining
        // width.
        DockPanel.SetDock(box, Dock.Left);
        row.Children.Add(box);

        SelectableTextBlock tb = Paragraph(content);
        // The opacity applies to the whole paragraph, including any link runs inside it.
        tb.Opacity = isChecked ? 0.6 : 1;
        row.Children.Add(tb);
        return row;
    }

    // `MarkdownTableView` — 열은 너비를 고르게 나눠 갖는다. 셀마다 테두리와 배경을 가진 `Border`.
    private static Control Table(IReadOnlyList<string> header, IReadOnlyList<IReadOnlyList<string>> rows)
    {
        Grid grid = new();
        // There is one star column per header cell, so all columns share the width equally. Row
        // cells beyond the header count are skipped further down, and short rows leave their
        // trailing cells empty.
        for (var i = 0; i < header.Count; i++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
        }

        // The loop runs rows.Count + 1 times because grid row 0 holds the header and data row r
        // sits at grid row r + 1.
        for (var r = 0; r <= rows.Count; r++)
        {
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        }

        IBrush line = WorkflowViewsUi.Brush("LanreraWorkspaceSeparatorBrush");
        void Cell(string text, int r, int i, bool head)
        {
            SelectableTextBlock tb = Selectable(BodySize, BodyLine);
            tb.Text = KoreanLineBreak.KeepAll(text);
            if (head)
            {
                tb.FontWeight = FontWeight.SemiBold;
            }

            WireCopy(tb);
            // With 3 columns and 2 data rows, grid row indices run 0 to 2. Cell (row 2, column 2)
            // therefore gets no right or bottom line, cell (row 0, column 1) gets both, and cell
            // (row 2, column 0) gets only a right line.
            Border cell = new()
            {
                Padding = new Thickness(8, 5),
                Child = tb,
                BorderBrush = line,
                // 바깥쪽 선은 표를 두른 테두리색과 겹치니 안쪽 가장자리에만 긋는다.
                BorderThickness = new Thickness(0, 0, i < header.Count - 1 ? 1 : 0, r < rows.Count ? 1 : 0),
                Background = head ? WorkflowViewsUi.Tint("LanreraSystemLabelBrush", 0.04) : Brushes.Transparent
            };
            Grid.SetRow(cell, r);
            Grid.SetColumn(cell, i);
            grid.Children.Add(cell);
        }

        for (var i = 0; i < header.Count; i++)
        {
            Cell(header[i], 0, i, true);
        }

        for (var r = 0; r < rows.Count; r++)
        {
            for (var i = 0; i < header.Count && i < rows[r].Count; i++)
            {
                Cell(rows[r][i], r + 1, i, false);
            }
        }

        // ClipToBounds makes the rounded corners clip the tinted header cells as well as the inner
        // lines.
        return new Border
        {
            BorderBrush = line,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            ClipToBounds = true,
            Margin = new Thickness(0, 3),
            Child = grid
        };
    }

    /// <summary>
    /// Level 1 gives 20/24 bold with 12 above and 4 below, and level 2 gives 16/19 bold. Any other
    /// level, including 0 or values above 3, falls to 14/17 semibold.
    /// </summary>
    private static Control Heading(int level, string content)
    {
        (double size, double height, FontWeight weight, double before, double after) = level switch
        {
            1 => (20, 24, FontWeight.Bold, 12, 4),
            2 => (16, 19, FontWeight.Bold, 10, 3),
            _ => (14, 17, FontWeight.SemiBold, 8, 2)
        };

        SelectableTextBlock tb = Selectable(size, height);
        tb.FontWeight = weight;
        // 한글 헤딩은 어절 중간에서 쪼개지지 않게 한다(Mac `.lineBreakStrategy(.hangul)`와 같은 뜻).
        tb.Text = KoreanLineBreak.KeepAll(content);
        // The per-level top and bottom gaps come from the margin, not from the stack, so they add
        // to BodySpacing.
        tb.Margin = new Thickness(0, before, 0, after);
        WireCopy(tb);
        return tb;
    }

    // `MarkdownListRow`. marker는 일반 본문처럼 행간 16으로, 본문과 남는 셀 위쪽에 걸치게 붙인다.
    private static Control ListRow(string marker, string content, bool mono, int indent = 0)
    {
        // Numbered rows start 2 points further left than bullets because their marker is at least
        // ListIndentStep wide and right-aligned.
        DockPanel row = new()
        {
            Margin = new Thickness((mono ? 4 : 6) + indent * ListIndentStep, 0, 0, 0)
        };
        var markerText = new TextBlock
        {
            Text = marker,
            FontSize = BodySize,
            LineHeight = BodyLine,
            Foreground = WorkflowViewsUi.Brush("LanreraSystemSecondaryLabelBrush"),
            Margin = new Thickness(0, 1, 6, 0),
            VerticalAlignment = VerticalAlignment.Top
        };
        if (mono)
        {
            markerText.FontFamily = AppFonts.MonoWithUiFallback;
            markerText.FontWeight = FontWeight.Medium;
            // `.frame(minWidth: 18, alignment: .trailing)` — 번호가 늘어도 오른쪽이 맞는다.
            markerText.MinWidth = ListIndentStep;
            markerText.TextAlignment = TextAlignment.Right;
        }
        DockPanel.SetDock(markerText, Dock.Left);
        row.Children.Add(markerText);

        // The paragraph is the last child, so it takes the width left after the marker.
        row.Children.Add(Paragraph(content));
        return row;
    }

    // `MarkdownQuoteBlockView` — 좁은 막대에 본문을 옆에 둔다.
    private static Control Blockquote(string content)
    {
        DockPanel row = new()
        {
            Margin = new Thickness(0, 2)
        };
        // The bar has a width but no height, so the dock panel stretches it to the full height of
        // the quoted text.
        var bar = new Border
        {
            Width = 3,
            CornerRadius = new CornerRadius(1),
            Background = WorkflowViewsUi.Tint("LanreraSystemBlueBrush", 0.4)
        };
        DockPanel.SetDock(bar, Dock.Left);
        row.Children.Add(bar);

        SelectableTextBlock tb = Paragraph(content);
        // The left margin of 12 separates the text from the bar; the small top and bottom margins
        // offset the text inside the bar's span.
        tb.Margin = new Thickness(12, 4, 0, 1);
        row.Children.Add(tb);
        return row;
    }

    // `MarkdownCodeBlockView` — 행간·폭은 도구 화면(`GitHistoryView`)에서 쓰는 `SelectableTextBlock`과 같고,
    // 배경·여백만 Mac 코드 블록과 맞춘다.
    private static Control CodeBlock(string code)
    {
        // Code text is set as-is: it gets no inline parsing and no KeepAll pass, unlike headings,
        // paragraphs and table cells.
        SelectableTextBlock tb = Selectable(12, 15);
        tb.FontFamily = AppFonts.MonoWithUiFallback;
        tb.Text = code;
        WireCopy(tb);
        return new Border
        {
            Padding = new Thickness(11),
            Margin = new Thickness(0, 3),
            Background = WorkflowViewsUi.Tint("LanreraSystemLabelBrush", 0.04),
            BorderBrush = WorkflowViewsUi.Tint("LanreraSystemLabelBrush", 0.08),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Child = tb
        };
    }

    private static SelectableTextBlock Paragraph(string content)
    {
        // Mac `MarkdownParagraphView`와 같은 SwiftUI 본문서(행간 3)로 그린다.
        SelectableTextBlock tb = Selectable(BodySize, BodyLine);
        tb.LineSpacing = BodySpacing;
        // The stack adds BodySpacing between children and this margin removes the same amount, so
        // the net gap below a paragraph is zero.
        tb.Margin = new Thickness(0, 0, 0, -BodySpacing);
        foreach (Inline run in InlineRuns(content))
        {
            // The code assumes Inlines is non-null on a freshly created block.
            tb.Inlines!.Add(run);
        }

        // 링크가 섞인 줄만 탭을 받는다 — 글자 선택 드래그를 가로채지 않게.
        if (tb.Inlines!.Any(i => i is LinkRun))
        {
            WireLinks(tb);
        }
        WireCopy(tb);
        return tb;
    }

    // `MarkdownInlineText` — 굵게·기울임·코드·취소선은 `Run` 서식으로, 링크는 라벨만 색을 입힌다.
    private static Inline[] InlineRuns(string content)
    {
        // Every inline piece's text goes through KeepAll, code spans included. A Link piece whose
        // Target is null falls to the default case and becomes an unstyled run.
        return Windows.Views.Workflow.Views.DocumentMarkdownBlocks.ParseInline(content).Select(p =>
        {
            string text = KoreanLineBreak.KeepAll(p.Text);
            switch (p.Kind)
            {
                case Windows.Views.Workflow.Views.DocInlineKind.Bold:
                    return new Run(text) { FontWeight = FontWeight.Bold };
                case Windows.Views.Workflow.Views.DocInlineKind.Italic:
                    return new Run(text) { FontStyle = FontStyle.Italic };
                case Windows.Views.Workflow.Views.DocInlineKind.Code:
                    return new Run(text) { FontFamily = AppFonts.MonoWithUiFallback };
                case Windows.Views.Workflow.Views.DocInlineKind.Strike:
                    return new Run(text) { TextDecorations = TextDecorations.Strikethrough };
                case Windows.Views.Workflow.Views.DocInlineKind.Link when p.Target != null:
                    return new LinkRun(text, p.Target)
                    {
                        Foreground = WorkflowViewsUi.Brush("LanreraSystemLinkBrush")
                    };
                default:
                    return (Inline)new Run(text);
            }
        }).ToArray();
    }

    /// <summary>
    /// All text in this view shares these wrapping, colour and selection settings; callers override
    /// only size, line height, weight or font.
    /// </summary>
    private static SelectableTextBlock Selectable(double size, double line) => new KoreanSelectableTextBlock
    {
        FontSize = size,
        LineHeight = line,
        TextWrapping = TextWrapping.Wrap,
        Foreground = WorkflowViewsUi.Brush("LanreraSystemLabelBrush"),
        SelectionBrush = WorkflowViewsUi.Brush("LanreraSelectionBrush")
    };

    /// <summary>
    /// These static cursors are created once and reused by every link-bearing block in every
    /// instance.
    /// </summary>
    private static readonly Cursor HandCursor = new(StandardCursorType.Hand);
    private static readonly Cursor TextCursor = new(StandardCursorType.Ibeam);

    // `MarkdownLinkSpan` — 링크 위에서는 손가락 커서를 보이고, 클릭하면 연다.
    private static void WireLinks(SelectableTextBlock tb)
    {
        // Passing true for handled events lets the release still reach this handler even if the
        // selectable text block has already marked it handled during selection.
        tb.AddHandler(PointerReleasedEvent, (_, e) =>
        {
            if (e.InitialPressMouseButton != MouseButton.Left)
            {
                return;
            }

            // 드래그로 고른 범위가 있으면 링크를 여는 것은 아니다.
            if (tb.SelectionStart != tb.SelectionEnd)
            {
                return;
            }

            if (LinkAt(tb, e.GetPosition(tb)) is not { } target)
            {
                return;
            }

            e.Handled = true;
            // The task is not awaited; OpenLinkAsync catches and logs its own failures.
            _ = OpenLinkAsync(tb, target);
        }, RoutingStrategies.Bubble, true);
        // The cursor is recomputed on every pointer move, so it switches back to the I-beam as
        // soon as the pointer leaves a link's span.
        tb.PointerMoved += (_, e) =>
            tb.Cursor = LinkAt(tb, e.GetPosition(tb)) != null ? HandCursor : TextCursor;
    }

    /// <summary>
    /// Maps a hit position to an inline by summing inline lengths in order. For example, with runs
    /// "ab" (length 2) and link "cde" (length 3), position 3 falls in [2, 5) and returns the link's
    /// target. This relies on InlineLength matching the layout's text positions.
    /// </summary>
    private static Uri? LinkAt(TextBlock tb, Point point)
    {
        if (tb.Inlines is not { } inlines)
        {
            return null;
        }

        TextHitTestResult hit = tb.TextLayout.HitTestPoint(point);
        if (!hit.IsInside)
        {
            return null;
        }

        var offset = 0;
        foreach (Inline inline in inlines)
        {
            var length = InlineLength(inline);
            if (hit.TextPosition >= offset && hit.TextPosition < offset + length)
            {
                return (inline as LinkRun)?.Target;
            }

            offset += length;
        }

        return null;
    }

    /// <summary>
    /// A Run counts its text length (0 when null), and a Span counts its children recursively. Any
    /// other inline counts as one position.
    /// </summary>
    private static int InlineLength(Inline inline) => inline switch
    {
        Run run => run.Text?.Length ?? 0,
        Span span => span.Inlines.Sum(InlineLength),
        _ => 1
    };

    /// <summary>
    /// A plain run that also stores the Uri, so LinkAt can recognise links by type.
    /// </summary>
    private sealed class LinkRun(string text, Uri target) : Run(text)
    {
        public Uri Target { get; } = target;
    }

    // `NSWorkspace.open` — 파일이든 웹이든 OS 기본 핸들러로 연다.
    private static async System.Threading.Tasks.Task OpenLinkAsync(Visual anchor, Uri target)
    {
        // Without a top level or launcher, the click is only logged at debug level and nothing
        // opens.
        global::Avalonia.Platform.Storage.ILauncher? launcher = TopLevel.GetTopLevel(anchor)?.Launcher;
        if (launcher == null)
        {
            Serilog.Log.Debug("[워크플로/문서] 링크 열기 → no_launcher scheme={Scheme}", target.Scheme);
            return;
        }

        try
        {
            // A false result is logged with only the scheme and the length of the Uri; the
            // exception path below records only the exception type name.
            if (!await launcher.LaunchUriAsync(target))
            {
                Serilog.Log.Information("[워크플로/문서] 링크 열기 → refused scheme={Scheme} len={Len}",
                    target.Scheme, target.OriginalString.Length);
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning("[워크플로/문서] 링크 열기 → failed code={Code} scheme={Scheme}",
                ex.GetType().Name, target.Scheme);
        }
    }

    // 읽기 전용 `SelectableAppTextView`의 Cmd+C 복사와 같은 방식. 줄바꿈용으로 끼워 넣은 `U+2060`은 제거한다(원본 텍스트로 복사).
    private static void WireCopy(SelectableTextBlock tb)
    {
        // A tunnelling handler sees the key before the text block does. Either the logical key C
        // or the physical C key position matches, so the shortcut also works when the layout maps
        // that key to another character.
        tb.AddHandler(KeyDownEvent, (_, e) =>
        {
            if ((e.Key != Key.C && e.PhysicalKey != PhysicalKey.C) || !IsCommandChord(tb, e.KeyModifiers))
            {
                return;
            }

            var selected = tb.SelectedText;
            // With no selection the event stays unhandled and continues routing.
            if (selected == null || selected.Length <= 0)
            {
                return;
            }

            e.Handled = true;
            _ = CopyAsync(tb, selected.Replace("\u2060", string.Empty));
        }, RoutingStrategies.Tunnel);
    }

    private static async System.Threading.Tasks.Task CopyAsync(Visual anchor, string text)
    {
        // If no top level or clipboard is found, the copy is only logged and the selection is left
        // untouched.
        IClipboard? clipboard = TopLevel.GetTopLevel(anchor)?.Clipboard;
        if (clipboard == null)
        {
            Serilog.Log.Debug("[워크플로/문서] 본문 복사 → no_clipboard len={Len}", text.Length);
            return;
        }

        try
        {
            await clipboard.SetTextAsync(text);
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning("[워크플로/문서] 본문 복사 → failed code={Code} len={Len}", ex.GetType().Name, text.Length);
        }
    }

    /// <summary>
    /// When platform settings are missing or report no command modifier, either Control or Meta
    /// counts. Otherwise every bit of the reported modifier must be present, and extra modifiers
    /// are allowed, so Ctrl+Shift+C still passes where Ctrl is the command key.
    /// </summary>
    private static bool IsCommandChord(Visual v, KeyModifiers mods)
    {
        // macOS는 Command(=Meta), Windows/Linux는 Ctrl이 명령 수식키다.
        KeyModifiers command = v.GetPlatformSettings()?.HotkeyConfiguration.CommandModifiers ?? KeyModifiers.None;
        return command == KeyModifiers.None
            ? (mods & (KeyModifiers.Control | KeyModifiers.Meta)) != 0
            : (mods & command) == command;
    }
}
