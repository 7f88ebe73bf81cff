using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Primitives.PopupPositioning;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using Avalonia.Utilities;
using Lanrera.Avalonia.Platform;
using Lanrera.Avalonia.Theme;
using Lanrera.Avalonia.Views.Workflow.ChatUI;
using Lanrera.Windows.Views.Workflow.Components.ViewModels;
using Serilog;

namespace Lanrera.Avalonia.Views.Workflow.Components;

/// <summary>이름칩 입력칸 — TextBox에 토큰 글자 배치기 + '/' 메뉴를 다는 마개.</summary>
public static class DataNodeInput
{
    /// <summary>입력칸 하나에 이름칩 동작을 단다.</summary>
    public static TextBox Attach(TextBox box, bool? singleLine = null)
    {
        // 이름칩 입력칸 틀이 있으면 입힌다 — 없으면 기본 틀은 건드리지 않는다.
        var template = DataNodeTextBoxTemplate.Shared;
        if (template != null) box.Template = template;
        // The session is not stored anywhere; it lives on through the handlers it subscribes on
        // the box, so it lasts as long as the box does.
        new Session(box, singleLine ?? !box.AcceptsReturn);
        return box;
    }

    /// <summary>
    /// Per-box state for the slash menu: the slash position is the single switch for whether the
    /// menu is considered open.
    /// </summary>
    private sealed class Session
    {
        private readonly TextBox _box;
        private readonly bool _singleLine;
        private readonly WinSlashMenuView _menu;
        private readonly Popup _popup;
        private readonly TokenLayer _layer;

        private TextPresenter? _presenter;
        private int _slash = -1;          // '/'의 위치 — 닫혔으면 -1
        private bool _inserting;          // 메뉴가 넣는 중 — 입력 처리기가 다시 여는 것을 막는다

        public Session(TextBox box, bool singleLine)
        {
            _box = box;
            _singleLine = singleLine;
            _layer = new TokenLayer { SingleLine = singleLine };
            _menu = new WinSlashMenuView();
            _popup = new Popup
            {
                Child = _menu,
                IsLightDismissEnabled = true,
                OverlayDismissEventPassThrough = true,
                Placement = PlacementMode.AnchorAndGravity,
                PlacementAnchor = PopupAnchor.BottomLeft,
                PlacementGravity = PopupGravity.BottomRight,
                VerticalOffset = 5,
            };
            // Light dismiss or any other close must also reset the slash position, or later caret
            // moves would keep refreshing a hidden menu.
            _popup.Closed += (_, _) => _slash = -1;
            _menu.OnSelect = OnSelect;

            box.TemplateApplied += OnTemplateApplied;
            // 이미 처리된 입력도 본다 — 버블 단계.
            box.AddHandler(InputElement.TextInputEvent, OnTextInputAfter,
                RoutingStrategies.Bubble, handledEventsToo: true);
            // 방향키·Esc는 입력칸 터널 단계에서 먼저 본다. Enter는 메뉴가 열렸을 때만 가로챈다.
            box.AddHandler(InputElement.KeyDownEvent, OnKeyDownTunnel,
                RoutingStrategies.Tunnel, handledEventsToo: false);
            box.TextChanged += OnTextChanged;
            box.PropertyChanged += (_, e) => { if (e.Property == TextBox.CaretIndexProperty) Refresh(); };
            box.LostFocus += OnLostFocus;
            box.DetachedFromVisualTree += (_, _) => Close();
        }

        /// <summary>틀이 입혀지면 글자 배치기를 본문 표시기 밑에 끼운다.</summary>
        private void OnTemplateApplied(object? sender, TemplateAppliedEventArgs e)
        {
            // Templates can be applied more than once; the layer and popup are removed from the
            // old panel first because a control cannot have two parents.
            if (_layer.Parent is Panel oldParent) oldParent.Children.Remove(_layer);
            if (_popup.Parent is Panel oldPopupParent) oldPopupParent.Children.Remove(_popup);
            _presenter = e.NameScope.Find<TextPresenter>("PART_TextPresenter");
            // Without a presenter inside a panel there is nowhere to put the layer, so chip
            // backgrounds and the menu are disabled for this template.
            if (_presenter?.Parent is not Panel parent)
            {
                _presenter = null;
                return;
            }

            if (_presenter is DataNodeTextPresenter dataNodePresenter)
            {
                dataNodePresenter.SingleLine = _singleLine;
            }

            _layer.Presenter = _presenter;
            // 글자 배치기를 표시기 밑의 층으로 — 사각형 위에 글자가 얹힌다.
            parent.Children.Insert(parent.Children.IndexOf(_presenter), _layer);
            // 메뉴는 글 편집 카드의 자식으로 올린다.
            parent.Children.Add(_popup);
            _popup.PlacementTarget = _presenter;
            // The layer draws from the presenter's layout, so it must redraw whenever the text,
            // the composing text or the presenter's size changes.
            _presenter.PropertyChanged += (_, pe) =>
            {
                if (pe.Property == TextPresenter.TextProperty
                    || pe.Property == TextPresenter.PreeditTextProperty
                    || pe.Property == Visual.BoundsProperty)
                {
                    _layer.InvalidateVisual();
                }
            };
        }

        /// <summary>'/' 기호 입력 — 여러 줄 칸에서만, 커서 바로 앞이 '/'이면 메뉴를 연다.</summary>
        private void OnTextInputAfter(object? sender, TextInputEventArgs e)
        {
            // The handler also sees input that is already handled, so it checks the real character
            // before the caret instead of trusting the event text alone.
            if (_singleLine || _inserting || e.Text is not { Length: > 0 } || !e.Text.EndsWith('/')) return;
            var text = _box.Text ?? string.Empty;
            var caret = _box.CaretIndex - 1;
            if (caret >= 0 && caret < text.Length && text[caret] == '/') Open(caret);
        }

        /// <summary>글이 바뀌면 글자 배치기를 새로 그리게 하고, 열린 메뉴면 질의를 새로 잰다.</summary>
        private void OnTextChanged(object? sender, TextChangedEventArgs e)
        {
            _layer.InvalidateVisual();
            // Text set by the menu itself or changed while unfocused must not reopen or re-query
            // the menu.
            if (_inserting || !_box.IsFocused) return;
            if (_singleLine)
            {
                // 한 줄 칸에서는 메뉴를 여는 입력처리기가 안 걸린다 — 끝의 '/'로 연다.
                var text = _box.Text ?? string.Empty;
                if (text.EndsWith('/')) { Open(text.Length - 1); return; }
                if (_slash < 0) return;
                // In a single-line box the query always runs from the last '/' to the end of the
                // text, so the anchor follows that slash.
                var slash = text.LastIndexOf('/');
                if (slash < 0) { Close(); return; }
                _slash = slash;
            }
            Refresh();
        }

        /// <summary>질의와 자리를 새로 재고, 더는 걸맞지 않으면 닫는다.</summary>
        private void Refresh()
        {
            if (_slash < 0 || _inserting) return;
            var text = _box.Text ?? string.Empty;
            // Single-line boxes always query to the end of the text; the caret is clamped because
            // it can briefly exceed a shortened text.
            var caret = _singleLine ? text.Length : Math.Min(_box.CaretIndex, text.Length);
            var query = DataNodeInputViewModel.SlashQuery(text, _slash, caret);
            if (query == null) { Close(); return; }
            _menu.SearchQuery = query;
        }

        /// <summary>'/' 바로 밑을 계산해 메뉴를 그 자리에 앵커로 단다 — 한 줄 칸은 칸 전체를
        /// 기준으로 그 밑에 연다.</summary>
        private void Open(int slash)
        {
            if (_presenter is null) return;
            _slash = slash;
            _menu.SearchQuery = string.Empty;
            // Hit-testing one past the slash gives the rectangle just after it; the index is
            // clamped so a slash at the end stays in range.
            var rect = _presenter.TextLayout.HitTestTextPosition(Math.Min(slash + 1, (_box.Text ?? string.Empty).Length));
            _popup.PlacementRect = _singleLine
                ? new Rect(_presenter.Bounds.Size)
                : new Rect(rect.X, rect.Y, 1, rect.Height);
            _popup.IsOpen = true;
        }

        private void Close()
        {
            _slash = -1;
            if (_popup.IsOpen) _popup.IsOpen = false;
        }

        /// <summary>메뉴가 열려 있을 때의 조작 — 입력칸에서 터널 단계로 낚아챈다.</summary>
        private void OnKeyDownTunnel(object? sender, KeyEventArgs e)
        {
            // IME 조합 중이면 키를 잡지 않는다 — 조합이 우선.
            if (IsComposing()) return;
            // Keys pass through untouched unless the menu is actually showing, so Enter still
            // inserts newlines normally.
            if (_slash < 0 || !_popup.IsOpen) return;
            switch (e.Key)
            {
                case Key.Up: _menu.MoveSelection(-1); e.Handled = true; break;
                case Key.Down: _menu.MoveSelection(1); e.Handled = true; break;
                case Key.Enter: _menu.SelectCurrent(); e.Handled = true; break;
                case Key.Escape: Close(); e.Handled = true; break;
            }
        }

        /// <summary>IME 조합 중이면 '/' 메뉴·방향키 가로채기를 멈춘다.</summary>
        private bool IsComposing() => _presenter?.PreeditText is { Length: > 0 };

        /// <summary>메뉴 항목 선택 — '/'부터 커서까지를 이름칩으로 바꾼다.</summary>
        private void OnSelect(DataNodeMenuItem item)
        {
            if (_slash < 0) return;
            var text = _box.Text ?? string.Empty;
            var caret = _singleLine ? text.Length : Math.Min(_box.CaretIndex, text.Length);
            // The query is checked again at selection time, since the text may have changed after
            // the menu last refreshed.
            if (DataNodeInputViewModel.SlashQuery(text, _slash, caret) == null) { Close(); return; }
            var (next, newCaret) = DataNodeInputViewModel.Insert(text, _slash, caret, item.Placeholder);
            // The flag is held while Text and CaretIndex are set, so the change and caret handlers
            // do not reopen or close the menu mid-insert; finally clears it even if setting
            // throws.
            _inserting = true;
            try
            {
                _box.Text = next;
                _box.CaretIndex = newCaret;
            }
            finally
            {
                _inserting = false;
            }
            Close();
            // Focus goes back to the box because clicking a menu item may have moved it.
            _box.Focus();
        }

        private void OnLostFocus(object? sender, FocusChangedEventArgs e)
        {
            // Focus moving into the menu through a click must not close it before the selection
            // arrives.
            if (!_menu.IsPointerOver) Close();
        }
    }

    /// <summary>입력칸 표시기 밑의 글자 배치기 — 토큰 범위마다 토큰 색으로 옅게 칠한 라운드 사각형 +
    /// 테두리를 그리고, 그 위에 표시기(글자)가 얹힌다. IME 조합 중에는 조합 글만큼 자리를 밀고,
    /// 커서가 든 토큰은 뺀다.</summary>
    private sealed class TokenLayer : Control
    {
        public TextPresenter? Presenter { get; set; }
        public bool SingleLine { get; set; }

        public TokenLayer()
        {
            IsHitTestVisible = false; // 클릭·포커스는 TextBox가 받는다
            Focusable = false;
        }

        public override void Render(DrawingContext context)
        {
            var presenter = Presenter;
            if (presenter is null) return;
            var tokens = DataNodeInputViewModel.Tokens(presenter.Text, SingleLine);
            if (tokens.Count == 0) return;
            var preedit = presenter.PreeditText?.Length ?? 0;
            var caret = presenter.CaretIndex;
            var layout = presenter.TextLayout;
            // Layout coordinates are relative to the presenter, so they are shifted into this
            // layer's space; if no translation exists the origin stays at zero.
            var origin = presenter.TranslatePoint(default, this) ?? default;
            foreach (var t in tokens)
            {
                var start = t.Start;
                if (preedit > 0)
                {
                    // 조합 글은 커서 자리에 끼워 그려진다 — 커서가 토큰 안이면 건너뛰고,
                    // 커서 뒤의 토큰은 조합 글 길이만큼 민다.
                    if (caret > t.Start && caret < t.Start + t.Length) continue;
                    // Composing text is drawn at the caret, so later tokens shift right by its
                    // length; for example, caret 3, preedit 2 and a token at 5 draw from 7.
                    if (t.Start >= caret) start += preedit;
                }
                var tint = AvaloniaColorBridge.ToColor(t.ColorHex) ?? Colors.Gray;
                // Alpha 0x1F is 31 of 255, about 12%; alpha 0x40 is 64 of 255, 25%.
                var fill = new SolidColorBrush(Color.FromArgb(0x1F, tint.R, tint.G, tint.B)); // 12%
                var border = new Pen(new SolidColorBrush(Color.FromArgb(0x40, tint.R, tint.G, tint.B)), 0.5); // 25%
                // 여러 줄에 걸친 토큰은 여러 조각 — 조각마다 한 사각형
                foreach (var rect in layout.HitTestTextRange(start, t.Length))
                {
                    // Zero-width pieces, such as a bare line break, get no rectangle.
                    if (rect.Width <= 0) continue;
                    // 좌우는 2, 위아래는 1만큼 여유를 둔다.
                    var box = new Rect(origin.X + rect.X - 2, origin.Y + rect.Y - 1, rect.Width + 4, rect.Height + 2);
                    context.DrawRectangle(fill, border, new RoundedRect(box, 4));
                }
            }
        }
    }
}
