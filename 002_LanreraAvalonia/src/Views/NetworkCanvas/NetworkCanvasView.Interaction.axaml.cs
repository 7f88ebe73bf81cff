using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using Lanrera.Avalonia.Views.EmailControl;
using Lanrera.Avalonia.Platform;
using Lanrera.Windows.NetworkCanvas;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Views.EmailControl;
using Lanrera.Windows.Views.NetworkCanvas;
using CommunityToolkit.Mvvm.Input;
using Serilog;

namespace Lanrera.Avalonia.Views.NetworkCanvas
{
    /// <summary>
    /// 네트워크 맵(조직 원 네트워크 캔버스) — Avalonia 포트.
    /// 뒤로 입력(Backspace·XButton1)은 이 뷰가 TopLevel 터널 핸들러로 직접 받는다.
    /// </summary>
    public partial class NetworkCanvasView : UserControl
    {
        /// <summary>보고 있는 화면 위로 그리는 그림의 토글 등장/퇴장.</summary>
        private static void ToggleTransient(Control target, bool show, int millis)
        {
            if (show)
            {
                target.IsVisible = true;
                // Adding "shown" one render tick after IsVisible turns true lets the control be
                // laid out in its hidden state first, so the class change plays as a transition.
                Dispatcher.UIThread.Post(() => target.Classes.Add("shown"),
                    DispatcherPriority.Render);
            }
            else
            {
                target.Classes.Remove("shown");
                // "shown" 벗기고 전환 끝나면 접는다 — 그 사이 다시 켜졌으면 그대로 둔다
                DispatcherTimer.RunOnce(() =>
                {
                    // A show that arrives before the timer fires re-adds "shown", so this check
                    // stops a stale hide from collapsing a control that was just shown again.
                    if (!target.Classes.Contains("shown"))
                        target.IsVisible = false;
                }, TimeSpan.FromMilliseconds(millis));
            }
        }

        private void AnimateSelectionBar()
        {
            // A missing view model counts as zero selected contacts and hides the bar.
            var show = (Vm?.Workspace.SelectedContactEmails.Count ?? 0) > 0;
            // The bar only toggles on an actual change between empty and non-empty selection, so
            // repeated selection updates do not restart its animation.
            if (show == _selectionBarShown) return;
            _selectionBarShown = show;
            ToggleTransient(SelectionActionBar, show, 180);
        }

        /// <summary>VM 속성 반응 — 스킨이 주입하는 캔버스 팔레트.</summary>
        private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (sender is not NetworkCanvasViewModel vm) return;
            if (e.PropertyName == nameof(NetworkCanvasViewModel.CanvasPalette))
            {
                // VM 이 팔레트로 확인하는 바인딩 TwoWay 구동이 이어 끝난 뒤로 미룬다
                // (구동 안에서 Resources 재바인딩하면 뷰 경계 모드가 흐트러진다)
                Dispatcher.UIThread.Post(() => ApplyCanvasPalette(vm.CanvasPalette));
            }
            else if (e.PropertyName == nameof(NetworkCanvasViewModel.IsCreatingOrgFromSelection)
                     && vm.IsCreatingOrgFromSelection)
            {
                // 「조직으로 묶기」 — 이름 입력 TextBox 가 그려진 뒤로 미룬다:
                // 속성 변경이 그리기 전에 오면 Focus() 가 조용히 빗나간다
                Dispatcher.UIThread.Post(() => SelNewOrgNameBox.Focus(),
                    DispatcherPriority.Input);
            }
        }

        /// <summary>캔버스 전용 브러시 리소스 재주입.</summary>
        private void ApplyCanvasPalette(CanvasPaletteArgb p)
        {
            Resources["NetCanvasBackgroundBrush"] = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(global::Avalonia.Media.Color.FromUInt32(p.Background));
            Resources["NetPanelBrush"] = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(global::Avalonia.Media.Color.FromUInt32(p.Panel));
            Resources["NetDividerBrush"] = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(global::Avalonia.Media.Color.FromUInt32(p.Divider));
            Resources["NetPrimaryTextBrush"] = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(global::Avalonia.Media.Color.FromUInt32(p.PrimaryText));
            Resources["NetSecondaryTextBrush"] = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(global::Avalonia.Media.Color.FromUInt32(p.SecondaryText));
            Resources["NetNeutralBubbleBrush"] = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(global::Avalonia.Media.Color.FromUInt32(p.NeutralBubble));
            // 조직 칩 외곽선·배경
            Resources["NetChipStrokeBrush"] = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(
                global::Avalonia.Media.Color.FromUInt32(p.SecondaryText), 0.3);
            Resources["NetChipFillBrush"] = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(
                global::Avalonia.Media.Color.FromUInt32(p.SecondaryText), 0.08);
            Resources["NetSecondaryHalfBrush"] = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(
                global::Avalonia.Media.Color.FromUInt32(p.SecondaryText), 0.5);
        }

        /// <summary>선택 액션바의 새 조직 이름란에서 Enter.</summary>
        private void OnSelNewOrgNameKeyDown(object? sender, KeyEventArgs e)
        {
            // Only Return is handled here; other keys fall through to the TextBox for normal
            // editing.
            if (e.Key != Key.Return) return;
            e.Handled = true;
            // 커밋이 선택 바를 닫으면 지금 누른 입력이 캔버스로 번진다 — 한 틱 뒤에 실행한다
            Dispatcher.UIThread.Post(() =>
            {
                var cmd = Vm?.CommitNewOrgFromSelectionCommand;
                if (cmd != null && cmd.CanExecute(null)) cmd.Execute(null);
            });
        }

        /// <summary>에디터 카드 붙은 직후: 등장(transient) + 이름 칸 포커스 — 수정이면 이름 전체 선택.</summary>
        private void OnOrgEditorCardAttached(object? sender, global::Avalonia.VisualTreeAttachmentEventArgs e)
        {
            if (sender is not Border card) return;
            // 붙은 뒤 한 틱 뒤에 "shown" 을 달아 등장 전환을 태운다.
            Dispatcher.UIThread.Post(() => card.Classes.Add("shown"),
                DispatcherPriority.Render);

            // FindControl returns null if the template has no name box; the card then still gets
            // its entrance without focus.
            var box = card.FindControl<TextBox>("OrgEditorNameBox");
            if (box != null)
            {
                // 수정(IsEdit)이면 기존 이름을 전체 선택해 바로 덮어쓴다.
                // 포커스는 그려진 뒤로 미룬다(TextBox 가 아직 그려지기 전이면 Focus 가 빗나간다)
                Dispatcher.UIThread.Post(() =>
                {
                    box.Focus();
                    // Select all only happens for an existing organization; a new one just gets
                    // the caret.
                    if (card.DataContext is OrgEditorCardModel em && em.IsEdit)
                        box.SelectAll();
                }, DispatcherPriority.Input);
            }
        }

        /// <summary>에디터 이름 칸: Enter 적용 / Esc 취소.</summary>
        private void OnOrgEditorNameKeyDown(object? sender, KeyEventArgs e)
        {
            var editor = (sender as Control)?.DataContext as OrgEditorCardModel;
            if (editor == null) return;
            if (e.Key == Key.Return)
            {
                e.Handled = true;
                // Commit is deferred like the selection bar commit, and CanExecute is checked at
                // run time because state may change in between.
                Dispatcher.UIThread.Post(() =>
                {
                    if (editor.CommitCommand.CanExecute(null)) editor.CommitCommand.Execute(null);
                });
            }
            else if (e.Key == Key.Escape)
            {
                e.Handled = true;
                // Cancel runs immediately; it is not guarded by CanExecute.
                editor.CancelCommand.Execute(null);
            }
        }

        /// <summary>잡은 원의 유령 그림. 재료는 VM 에서 받고 뷰는 지름만 더한다.</summary>
        private void ShowDragAdorner(string email, int count)
        {
            var vm = Vm;
            if (vm == null) return;
            try
            {
                // 유령 재료(색+채움배율+조직이름)는 VM 이 준다.
                var (avatar, luminance, organization) = vm.DragGhost(email, count);
                // The ghost diameter scales with the current canvas size, so the same luminance
                // gives a smaller ghost when the canvas is zoomed out.
                var diameter = BubbleViewport.DragGhostDiameter(luminance, CurrentScale(CanvasHost.Bounds.Size));
                DragAdorner.Configure(AvaloniaColorBridge.ToColor(avatar), organization, diameter);
                DragAdorner.IsVisible = true;
            }
            catch (Exception ex)
            {
                // 표시층 보조 — 준비가 실패하면 그림 없이 드래그한다
                Log.Debug(ex, "[NetworkCanvasView] 드래그 그림 준비 실패 — 그림 없이 드래그한다");
            }
        }

        private void HideDragAdorner() => DragAdorner.IsVisible = false;

        /// <summary>드래그 중 위치를 캔버스 안 좌표로 바꿔 유령 그림을 옮긴다.</summary>
        private void OnRootDragOver(object? sender, DragEventArgs e)
        {
            // Drag over events while no ghost is shown, such as after setup failed, are ignored.
            if (!DragAdorner.IsVisible) return;
            DragAdorner.UpdatePosition(e.GetPosition(CanvasHost));
        }

        /// <summary>메일 덮개를 화면 오른쪽부터 미끄러져 덮는다.</summary>
        private void ShowMailOverlay(IMailRow email)
        {
            // 첫 열림에만 만들고 이후 재사용한다.
            try
            {
                // The mail view model is resolved once and kept; if the service is not available
                // the throw sends control to the catch, which closes the mail in the view model so
                // it does not stay open without an overlay.
                _mailShellVm ??= AppServices.Provider?.GetService<EmailControlViewModel>()
                                 ?? throw new InvalidOperationException("EmailControlViewModel 미해석");
                if (_mailShell == null)
                {
                    _mailShell = new EmailWorkspaceView { DataContext = _mailShellVm };
                    MailOverlayContent.Content = _mailShell;
                    // A render transform moves no native window: the web views in the overlay follow its slide.
                    MailOverlayHost.PropertyChanged += (_, e) =>
                    {
                        if (e.Property != Visual.RenderTransformProperty) return;
                        foreach (var web in MailOverlayHost.GetVisualDescendants().OfType<NativeControlHost>())
                            web.TryUpdateNativeControlPosition();
                    };
                }
                _mailShellVm.Enter(email);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[Canvas] 메일 오버레이 호스팅 실패");
                Vm?.CloseMail();
                return;
            }
            // The host is only made visible after hosting succeeded; the failure path returns
            // before this.
            MailOverlayHost.IsVisible = true;
            AnimateMailOverlay(true);
        }

        /// <summary>덮개를 오른쪽으로 걷어 닫는다(펴지는 동작의 거울상).</summary>
        private void HideMailOverlay()
        {
            if (!MailOverlayHost.IsVisible) return;
            AnimateMailOverlay(false);
        }

        /// <summary>열고 닫기 공통 ease-in-out — transform 전이(레이아웃 재계산 없음).</summary>
        private static Transitions MailOverlayTransitions() => new Transitions
        {
            new TransformOperationsTransition
            {
                Property = Visual.RenderTransformProperty,
                Duration = MailOverlayDuration,
                Easing = new global::Avalonia.Animation.Easings.CubicEaseInOut(),
            },
        };

        /// <summary>열림/닫힘을 transform 으로 — 레이아웃을 매 틱 다시 돌리지 않는다.</summary>
        private void AnimateMailOverlay(bool toOpen)
        {
            // Max(1, ...) keeps the off-screen start offset positive even before layout has given
            // the view a width, so the overlay still starts outside the right edge.
            var fromRight = Math.Max(1, Bounds.Width);
            if (toOpen)
            {
                // 켜기 전엔 전환을 끈다 — 안 끄면 렌더 변환 초기값(0)에서 오른쪽으로 미끄러지기 시작한다.
                MailOverlayHost.Transitions = null;
                MailOverlayHost.RenderTransform = TranslateX(fromRight);
                // 시작값을 그린 뒤 전환을 붙이고 값만 바꾼다.
                Dispatcher.UIThread.Post(() =>
                {
                    MailOverlayHost.Transitions = MailOverlayTransitions();
                    MailOverlayHost.RenderTransform = TranslateX(0);
                }, DispatcherPriority.Render);
            }
            else
            {
                // 닫을 땐 전환이 없으면 붙인다.
                MailOverlayHost.Transitions ??= MailOverlayTransitions();
                MailOverlayHost.RenderTransform = TranslateX(fromRight);
                // 전환이 끝난 뒤, 그 사이 다시 열리지 않았으면 감춘다.
                DispatcherTimer.RunOnce(() =>
                {
                    // The timer only hides the host if no mail is open by then; a mail reopened
                    // during the slide out keeps the overlay visible.
                    if (Vm?.OpenedMail == null)
                        MailOverlayHost.IsVisible = false;
                }, MailOverlayDuration);
            }
        }

        /// <summary>가로 이동을 TransformOperations 로 만든다 — TransformOperationsTransition 이 보간한다.</summary>
        private static ITransform TranslateX(double x) =>
            global::Avalonia.Media.Transformation.TransformOperations.Parse(
                FormattableString.Invariant($"translateX({x}px)"));

        /// <summary>메일 덮개를 걷고 선택으로 돌아간다.</summary>
        private async Task CloseMailOverlayAsync()
        {
            var vm = Vm;
            if (vm == null) return;
            var shell = _mailShellVm;
            // With a mail shell present, its exit runs first and calls CloseMail itself when done;
            // without one, CloseMail runs directly.
            if (shell != null)
            {
                await shell.ExitAsync(vm.CloseMail);
                return;
            }
            vm.CloseMail();
        }

        /// <summary> 뒤로 입력을 핸들러 한 곳에 모은다.
        /// Backspace·마우스 뒤로버튼(XButton1)을 TopLevel 터널 단계에서 받는다. </summary>
        private void HookBackNav()
        {
            // The handlers are attached at most once per top level; calling again while connected
            // does nothing.
            if (_backNavTop != null) return;  // 이미 연결됨
            _backNavTop = TopLevel.GetTopLevel(this);
            // Before the view is attached there is no top level, so nothing is hooked and a later
            // call can try again.
            if (_backNavTop == null) return;
            _backNavTop.AddHandler(InputElement.KeyDownEvent, OnBackNavKeyDown, RoutingStrategies.Tunnel);
            _backNavTop.AddHandler(InputElement.PointerPressedEvent, OnBackNavPointerPressed, RoutingStrategies.Tunnel);
        }

        private void UnhookBackNav()
        {
            if (_backNavTop == null) return;
            _backNavTop.RemoveHandler(InputElement.KeyDownEvent, OnBackNavKeyDown);
            _backNavTop.RemoveHandler(InputElement.PointerPressedEvent, OnBackNavPointerPressed);
            // Clearing the reference allows HookBackNav to connect again, for example to a
            // different top level.
            _backNavTop = null;
        }

        /// <summary> 입력칸에 포커스가 있으면 뒤로 보내지 않는다 — 거기서 Backspace 는 글자 지우기다. </summary>
        private bool IsTextEntryFocused()
        {
            var focused = _backNavTop?.FocusManager?.GetFocusedElement();
            return focused is TextBox or AutoCompleteBox;
        }

        private void OnBackNavKeyDown(object? sender, KeyEventArgs e)
        {
            // Only plain Backspace counts as back; any modifier, or a key another handler already
            // took, passes through untouched.
            if (e.Handled || e.Key != Key.Back || e.KeyModifiers != KeyModifiers.None) return;
            if (IsTextEntryFocused()) return;  // 입력칸의 Backspace 는 입력칸 몫이다
            if (TryNavigateBack()) e.Handled = true;
        }

        private void OnBackNavPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            // The point is read relative to the top level, where the handler is attached; a press
            // already handled by something else is left alone.
            if (e.Handled || !e.GetCurrentPoint(_backNavTop).Properties.IsXButton1Pressed) return;
            if (TryNavigateBack()) e.Handled = true;
        }

        /// <summary> 한 단계 뒤로, 갈 데가 없으면 false.
        /// 메일 덮개가 열려 있으면 그게 앞단계 — 뒤로 입력은 덮개를 걷는다. </summary>
        private bool TryNavigateBack()
        {
            // The overlay is checked before the view model, so Back with mail open closes the mail
            // and does not also step back in the canvas.
            if (MailOverlayHost.IsVisible)
            {
                // The close runs without awaiting; the input is reported handled right away.
                _ = CloseMailOverlayAsync();
                return true;
            }
            return Vm?.NavigateBack() == true;
        }

        /// <summary>선택 액션바의 「조직에 넣기」: 조직 목록 MenuFlyout 을 버튼 위에 띄운다.</summary>
        private void OnAddToOrgClick(object? sender, RoutedEventArgs e)
        {
            var vm = Vm;
            if (vm == null) return;
            var targets = vm.AssignTargets;
            // With no organizations to assign to, no menu opens at all.
            if (targets.Count == 0) return;
            var flyout = new MenuFlyout { Placement = PlacementMode.Top };
            foreach (var org in targets)
            {
                var item = new MenuItem { Header = org.Name };
                // The id is copied into a local per loop pass so each menu item runs the command
                // with its own organization.
                var id = org.Id;
                item.Click += (_, _) => vm.AssignToOrgCommand.Execute(id);
                flyout.Items.Add(item);
            }
            flyout.ShowAt(AddToOrgButton);
        }

        private void OnOverlayKeyDown(object? sender, KeyEventArgs e)
        {
            // 메일 덮개가 보이는 동안 Esc 로 덮개를 걷는다.
            if (e.Handled || e.Key != Key.Escape || !MailOverlayHost.IsVisible) return;
            // Escape is marked handled before the async close starts, so it does not reach other
            // handlers while the overlay is closing.
            e.Handled = true;
            _ = CloseMailOverlayAsync();
        }
    }
}
