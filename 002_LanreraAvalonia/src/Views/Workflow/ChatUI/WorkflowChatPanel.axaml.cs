using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Platform;
using Avalonia.Threading;
using Lanrera.Avalonia.Controls;
using Lanrera.Avalonia.Theme;
using Lanrera.Windows.Views.Workflow.ViewModels;
using Brushes = Avalonia.Media.Brushes;

namespace Lanrera.Avalonia.Views.Workflow.ChatUI;

/// <summary>
/// 워크플로 AI 채팅 패널 — macOS SwiftUI 의 <c>WorkflowAIChatView</c> 와 동일 구조.
/// 라이트 배경 + 파란 강조 + 말풍선/선택 버튼 + 슬래시 명령 팝업.
/// </summary>
public partial class WorkflowChatPanel : UserControl
{
    private static readonly SwiftUISpring AskSpring = new(response: 0.3, dampingFraction: 0.85);

    private static readonly SplineEasing SwiftUIEaseInOut =
        new(new KeySpline(0.42, 0, 0.58, 1));

    /// <summary>
    /// 스크롤-투-바텀 버튼 등장/퇴장 애니메이션 (macOS SwiftUI 의
    /// <c>.transition(.scale(0,.center).combined(with:.opacity))</c> 1:1).
    /// 등장 시 먼저 <c>scale(0)</c>/opacity 0 으로 세트 → 다음 UI 패스에서
    /// <c>scale(1)</c>/opacity 1 로 풀어 RenderTransform·Opacity 트랜지션(0.2s easeInOut)을
    /// 돌린다. 퇴장은 scale(0)+opacity 0 을 주고 0.2s 뒤 <c>IsVisible = false</c>.
    /// <c>_scrollButtonSeq</c> 단조 토큰으로 비동기 틱 사이 상태 전환을 정리한다.
    /// </summary>
    private void AnimateScrollToBottomButton(bool show)
    {
        var btn = ScrollToBottomButton;
        // Repeating the current state is a no-op, so the token only advances on a real change.
        if (show == _scrollButtonShown) return;
        _scrollButtonShown = show;
        var seq = ++_scrollButtonSeq;

        // Scaling from the center makes the button grow and shrink in place.
        btn.RenderTransformOrigin = RelativePoint.Center;
        // Transitions are created once and reused on later calls.
        btn.Transitions ??= new Transitions
        {
            new TransformOperationsTransition
            {
                Property = Visual.RenderTransformProperty,
                Duration = TimeSpan.FromMilliseconds(200),
                Easing = SwiftUIEaseInOut,
            },
            new DoubleTransition
            {
                Property = Visual.OpacityProperty,
                Duration = TimeSpan.FromMilliseconds(200),
                Easing = SwiftUIEaseInOut,
            },
        };

        if (show)
        {
            if (!btn.IsVisible)
            {
                // 숨김 상태에서는 트랜지션 없이 시작 상태(scale(0)/opacity 0)를 바로 세트
                var t = btn.Transitions;
                // Transitions are detached so the start state lands instantly; with them attached
                // the button would animate from its old values instead of from scale(0).
                btn.Transitions = null;
                btn.RenderTransform = TransformOperations.Parse("scale(0)");
                btn.Opacity = 0;
                btn.IsVisible = true;
                btn.Transitions = t;
            }
            // Posted at Render priority so the scale(0)/opacity 0 start state is applied first and
            // the change to scale(1) runs as a transition.
            Dispatcher.UIThread.Post(() =>
            {
                // A newer show or hide call bumps the token, so this stale post must not undo it.
                if (seq != _scrollButtonSeq) return;
                btn.RenderTransform = TransformOperations.Parse("scale(1)");
                btn.Opacity = 1;
            }, DispatcherPriority.Render);
        }
        else
        {
            btn.RenderTransform = TransformOperations.Parse("scale(0)");
            btn.Opacity = 0;
            // Hidden only after the 200 ms fade, so the scale-down and fade stay visible.
            DispatcherTimer.RunOnce(() =>
            {
                // 그 사이 다시 등장했으면 숨기지 않음 (_scrollButtonShown 재검증 없이 seq 만)
                if (seq == _scrollButtonSeq) btn.IsVisible = false;
            }, TimeSpan.FromMilliseconds(200));
        }
    }

    private void OnScrollToBottomClick(object? sender, RoutedEventArgs e)
    {
        // Clicking re-arms bottom-following so newer messages keep the view at the end.
        _stickToBottom = true;
        ScrollToBottom();
    }

    private void ScrollToBottom()
    {
        // Posted at Background priority so layout of newly added messages is done before scrolling
        // to the end.
        Dispatcher.UIThread.Post(() =>
        {
            MessageScroll.ScrollToEnd();
            SetScrollToBottomVisible(false);
        }, DispatcherPriority.Background);
    }

    private void OnSlashPopupClosed(object? sender, EventArgs e)
    {
        // -1 marks that no slash command is being typed.
        _slashStart = -1;
    }

    private void OnAskTextChanged(object? sender, TextChangedEventArgs e)
    {
        SyncAskText();
    }

    private void OnChromeRefreshRequested(object? sender, EventArgs e)
    {
        BuildModeMenu();
        UpdateModeChrome();
        UpdateSendButton();
        var row = _vm?.PendingAskUserRow;
        if (row != null)
            SetAskConfirmEnabled(CanConfirmAsk(row));
    }

    private void OnPresetHostSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        LayoutPresetGrid();
    }

    private bool IsSelectedAskChoice(ChatAskChoiceRow choice)
    {
        return choice.Id == _askSelectedId;
    }

    private void FocusAskTextInput()
    {
        AskTextInput.Focus();
        // The caret goes to the end, or 0 when the text is null.
        AskTextInput.CaretIndex = AskTextInput.Text?.Length ?? 0;
    }
}
