using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using Avalonia.Utilities;
using Lanrera.Avalonia.Platform;
using Lanrera.Windows.Views.Workflow.Components.ViewModels;
using Serilog;

namespace Lanrera.Avalonia.Views.Workflow.Components;

/// <summary>이름칩 입력칸 TextBox 틀 안의 글자 배치기 — 본문은 평이하게, 이름칩 범위만 토큰 색과
/// 글꼴로 올린다. 칸 배경의 라운드 사각형은 DataNodeInput 글자 배치기가 그린다.</summary>
public sealed class DataNodeTextPresenter : TextPresenter
{
    private bool _singleLine;
    private bool _mailTemplateChips;

    // 스타일은 TextPresenter의 것을 그대로 받는다.
    protected override Type StyleKeyOverride => typeof(TextPresenter);

    /// <summary>한 줄 칸 여부 — 바뀌면 글자 배치를 다시 잰다.</summary>
    public bool SingleLine
    {
        get => _singleLine;
        set { if (_singleLine != value) { _singleLine = value; InvalidateTextLayout(); InvalidateMeasure(); } }
    }

    /// <summary>메일 틀 이름칩 모드 — 이름칩 범위를 테마 자원의 색과 고정폭 글꼴로 그린다.</summary>
    public bool MailTemplateChips
    {
        get => _mailTemplateChips;
        set { if (_mailTemplateChips != value) { _mailTemplateChips = value; InvalidateTextLayout(); InvalidateMeasure(); } }
    }

    /// <summary>메일 틀 이름칩 모드에서는 자원·테마가 바뀌면 색을 새로 잡도록 다시 배치한다.</summary>
    public DataNodeTextPresenter()
    {
        // Mail chip brushes are looked up from resources while the layout is built, so a resource
        // or theme change needs a new layout; normal chips use fixed hex colours and skip this.
        ResourcesChanged += (_, _) =>
        {
            if (!_mailTemplateChips) return;
            InvalidateTextLayout();
            InvalidateVisual();
        };
        ActualThemeVariantChanged += (_, _) =>
        {
            if (!_mailTemplateChips) return;
            InvalidateTextLayout();
            InvalidateVisual();
        };
    }

    /// <summary>메일 틀 이름칩 색 — field는 주황, 나머지는 강조색. 자원이 없으면 고정 색.</summary>
    private IBrush MailChipBrush(string? tag)
    {
        var key = tag == "field" ? "LanreraSystemOrangeBrush" : "LanreraAccentColorBrush";
        var found = this.TryFindResource(key, ActualThemeVariant, out var value);
        // The fallbacks are used when the resource is missing or is not a brush.
        return found && value is IBrush b
            ? b
            : new SolidColorBrush(tag == "field"
                ? Color.FromRgb(0xFF, 0x95, 0x00)
                : Color.FromRgb(0x00, 0x7A, 0xFF));
    }

    /// <summary>기본 배치 위에 이름칩 범위별 글자 속성(글꼴·크기·색·조합 밑줄)을 입힌 배치를 만든다.</summary>
    protected override TextLayout CreateTextLayout()
    {
        var layout = base.CreateTextLayout();
        // 가리기 글은 기본 배치 그대로
        if (PasswordChar != default && !RevealPassword) return layout;
        var tint = ShowSelectionHighlight && SelectionForegroundBrush != null;
        var key = _mailTemplateChips ? global::Lanrera.Windows.Views.EmailControl.TemplateChipRanges.TextRuns(Text, CaretIndex, PreeditText, SelectionStart, SelectionEnd, tint) : DataNodeInputViewModel.TextRuns(Text, SingleLine, CaretIndex, PreeditText, SelectionStart, SelectionEnd, tint);
        // With no ranges the base layout is returned as is, and no second layout is built.
        if (key.Count == 0) return layout;
        try
        {
            var face = new Typeface(FontFamily, FontStyle, FontWeight, FontStretch);
            var tokenFont  = _mailTemplateChips ? MailChipFont : DataNodeInputViewModel.TokenFont(FontSize, SingleLine);
            var tokenFace = new Typeface(
                tokenFont.Monospace ? global::Lanrera.Avalonia.Theme.AppFonts.MonoWithUiFallback : global::Lanrera.Avalonia.Theme.AppFonts.Ui,
                FontStyle.Normal, FontWeight.Medium, FontStretch.Normal);
            var runs = key.Select((r) =>
            {
                var tag = r.TokenColorHex != null;
                return new ValueSpan<TextRunProperties>(r.Start, r.Length, new GenericTextRunProperties(
                    tag ? tokenFace : face,
                    tag ? tokenFont.Size : FontSize,
                    r.Composing ? TextDecorations.Underline : null,
                    r.Selected ? SelectionForegroundBrush : r.TokenColorHex == null ? Foreground : _mailTemplateChips ? MailChipBrush(r.TokenColorHex) : AvaloniaColorBridge.ToBrush(r.TokenColorHex) ?? Foreground,
                    null, BaselineAlignment.Baseline, null, FontFeatures));
            }).ToList();
            // The ranges are measured against the text with the composing text inserted, so the
            // new layout must be built from the same combined text.
            var next = new TextLayout(CombinedText(), face, FontSize, Foreground,
                TextAlignment, TextWrapping, flowDirection: FlowDirection, maxWidth: layout.MaxWidth, maxHeight: layout.MaxHeight,
                lineHeight: LineHeight, letterSpacing: LetterSpacing, textDecorations: null, fontFeatures: FontFeatures, textStyleOverrides: runs);
            // The base layout is disposed only once the replacement exists; on failure it is
            // returned and still in use.
            layout.Dispose();
            return next;
        }
        catch (Exception ex)
        {
            // Only the first failure is logged, because layouts are rebuilt on every edit and
            // would flood the log.
            if (!_failureLogged)
            {
                _failureLogged = true;
                Log.Warning("[DataNodeInput] 토큰 글자 배치 실패 — 기본 배치로 그림 · 조각 {Runs} · {Error}", key.Count, ex.GetType().Name);
            }
            return layout;
        }
    }

    /// <summary>IME 조합 글을 커서 자리에 끼운 글 — 조각 범위가 이 글을 기준으로 잡힌다.</summary>
    private string CombinedText()
    {
        var text = Text;
        var preedit = PreeditText;
        if (string.IsNullOrEmpty(preedit)) return text;
        if (string.IsNullOrEmpty(text)) return preedit;
        // The caret is clamped so a stale index past the end cannot make the span slicing throw.
        var caret = Math.Clamp(CaretIndex, 0, text.Length);
        return string.Concat(text.AsSpan(0, caret), preedit, text.AsSpan(caret));
    }

    private bool _failureLogged;
    private static readonly DataNodeTokenFont MailChipFont = new(12, Monospace: true);
}
