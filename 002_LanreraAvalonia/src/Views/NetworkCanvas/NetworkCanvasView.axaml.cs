/*
 * Handles the canvas's pointer release, wheel, pinch and hover, the organization cards' buttons
 * and drag-drop, and the tutorial and network tour hooks. It also coalesces mail-pool refreshes
 * and presents the mail action overlays. Pointer state (_panning, _dragStart, _didDrag,
 * _pressedEmail) is read and reset on release, and view state (_pan, _zoom) is changed by wheel,
 * pinch and fit. Most view changes finish with RenderFrame. Workspace property changes are routed
 * by kind into mail-pool refresh, repacking, the action-sheet overlay, the error notice and the
 * opened-mail overlay.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Lanrera.Avalonia.Controls;
using Lanrera.Avalonia.Platform;
using Lanrera.Avalonia.Views.MainUI.EmailList;
using Lanrera.Avalonia.Views.Proposal;
using Lanrera.Windows.NetworkCanvas.Models;
using Lanrera.Windows.Views.NetworkCanvas;
using Lanrera.Windows.Views.Tour;

namespace Lanrera.Avalonia.Views.NetworkCanvas;

public partial class NetworkCanvasView
{
    // canvas 포인터: Avalonia 가 capture 한 뒤에는 창 밖에서 움직여도 이벤트가 여기로 온다 —
    // 드래그·입력이 항상 canvas 에서 종료되게 포인터를 여기 붙잡아 둔다.
    private void OnCanvasPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        // Capture is released before any early return, so ending a pan also frees the pointer.
        e.Pointer.Capture(null);

        // A pan release only ends the pan; the lasso hiding and state reset further down are not
        // reached on this path.
        if (_panning) { _panning = false; return; }

        // Measured against CanvasHost, the same space the drag start point was recorded in.
        var released = e.GetPosition(CanvasHost);
        if (_didDrag && _dragStart is { } start)
        {
            // Both corners are converted to world space for EmailsInside, and Min/Abs normalise
            // the rectangle so any drag direction works; world corners (100,80) and (40,20) give
            // x=40, y=20, width 60, height 60.
            var w0 = ToWorld(start);
            var w1 = ToWorld(released);
            // 라쏘로 잡힌 직원을 선택하고, 잡힌 직원이 있으면 메일 탭으로 전환한다.
            var swept = Vm?.EmailsInside(Math.Min(w0.X, w1.X), Math.Min(w0.Y, w1.Y),
                                         Math.Abs(w0.X - w1.X), Math.Abs(w0.Y - w1.Y))
                        ?? Array.Empty<string>();
            // Selection is replaced rather than extended, so a sweep that catches nobody passes an
            // empty list.
            Vm?.Workspace.Select(swept, additive: false);
            // The mail tab opens only when the sweep caught at least one person.
            if (swept.Count > 0 && Vm is { } singlePersonVm)
            {
                singlePersonVm.RightTabMail = true;
            }
        }
        else if (_pressedEmail is { } email)
        {
            // 단일 클릭 — 선택 후 메일 탭으로. shift = 토글.
            if (Vm is { } vm)
            {
                // Shift toggles the one clicked email; without it the selection becomes just that
                // email.
                if (e.KeyModifiers.HasFlag(KeyModifiers.Shift))
                {
                    vm.Workspace.ToggleSelection(email);
                }
                else
                {
                    vm.Workspace.Select([email], additive: false);
                }
                vm.RightTabMail = true;
            }
        }

        // Reset runs after either branch, and also when the release was neither a drag nor a press
        // on a person, so the next press starts clean.
        HideLasso();
        _dragStart = null;
        _didDrag = false;
        _pressedEmail = null;
        RenderFrame();
    }

    private void OnCanvasPointerWheel(object? sender, PointerWheelEventArgs e)
    {
        // When no scroll info is available, IsPrecise is passed as null and the device deltas as
        // 0, leaving BubbleViewport.Scroll only the event's own Delta.
        var os = ScrollEventInfo.Current.Current;
        var (x, y) = BubbleViewport.Scroll(
            _pan.X, _pan.Y, e.Delta.X, e.Delta.Y,
            os?.IsPrecise, os?.DeltaX ?? 0, os?.DeltaY ?? 0);
        _pan = new Vector(x, y);
        RenderFrame();
        // Marking the wheel handled keeps it from reaching outer scroll containers.
        e.Handled = true;
    }

    // 캔버스 pinch — 포인터 아래가 고정되도록
    private void OnCanvasMagnify(object? sender, PointerDeltaEventArgs e)
    {
        var anchor = e.GetPosition(CanvasHost);
        var canvasSize = CanvasHost.Bounds.Size;
        // The pinch amount is e.Delta.X; the anchor and canvas size let Magnify return a pan that
        // keeps the point under the fingers fixed.
        var (zoom, panX, panY) = BubbleViewport.Magnify(
            _zoom, _pan.X, _pan.Y, e.Delta.X, anchor.X, anchor.Y,
            canvasSize.Width, canvasSize.Height);
        e.Handled = true;
        // If Magnify returns the same zoom, as at a limit, pan is left as is and nothing is
        // redrawn.
        if (zoom == _zoom) return;
        _zoom = zoom;
        _pan = new Vector(panX, panY);
        RenderFrame();
    }

    private void OnCanvasPointerExited(object? sender, PointerEventArgs e)
    {
        HoverTip.IsVisible = false;
    }

    private void OnFitToScreen(object? sender, RoutedEventArgs e)
    {
        // Fit resets to zoom 1 and zero pan.
        _zoom = 1.0;
        _pan = default;
        RenderFrame();
    }

    private void ShowLasso(Point a, Point b)
    {
        // The lasso rectangle is placed by its top-left margin in canvas coordinates, normalised
        // like the world rectangle on release.
        LassoRect.Margin = new Thickness(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), 0, 0);
        LassoRect.Width = Math.Abs(a.X - b.X);
        LassoRect.Height = Math.Abs(a.Y - b.Y);
        LassoRect.IsVisible = true;
    }

    private void HideLasso()
    {
        LassoRect.IsVisible = false;
    }

    // 툴팁은 말풍선에 걸린 이메일만 — 직원·조직 카드는 담지 않는다
    private void UpdateHover(Point p)
    {
        // A miss, or a hit with no email in the tuple's second element, hides the tip.
        if (BubbleAt(p) is not (_, var email))
        {
            HoverTip.IsVisible = false;
            return;
        }

        HoverText.Text = email;
        // The tip is offset 12 px right of and below the pointer so it does not sit under the
        // cursor.
        HoverTip.Margin = new Thickness(p.X + 12, p.Y + 12, 0, 0);
        HoverTip.IsVisible = true;
    }

    private void OnOrgCardAttached(object? sender, VisualTreeAttachmentEventArgs e)
    {
        // The Tag string marks a card whose handlers are already attached, so reattaching never
        // adds duplicates; a card that already has any string Tag is skipped.
        if (sender is not Border card || card.Tag is string) return;
        card.Tag = "dnd";
        card.AddHandler(DragDrop.DragEnterEvent, OnOrgCardDragEnter, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        // DragOver shares the enter handler, so the drop effect and highlight are reasserted on
        // every move.
        card.AddHandler(DragDrop.DragOverEvent, OnOrgCardDragEnter, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        card.AddHandler(DragDrop.DragLeaveEvent, OnOrgCardDragLeave, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        // Drops on an organization card go to the shared world-card drop handler.
        card.AddHandler(DragDrop.DropEvent, OnWorldCardDrop, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    // 조직 카드 클릭 = 조직 컨텍스트 열기
    private void OnOrgCardOpen(object? sender, PointerReleasedEventArgs e)
    {
        if (Vm is not { } vm) return;
        // The organization id comes from the sender's DataContext; other senders are ignored.
        if (sender is not Control { DataContext: OrganizationCardItem card }) return;
        vm.Workspace.OpenOrganization(card.Id);
    }

    // 카드 버튼: 바깥 카드 클릭보다 안쪽 버튼이 먼저 처리하고 전파를 끊는다
    private void OnOrgCardEditClick(object? sender, RoutedEventArgs e)
    {
        // Handled is set before the checks, so the outer card never sees the click even when there
        // is no view model.
        e.Handled = true;
        if (Vm is not { } vm) return;
        if (sender is not Control { DataContext: OrganizationCardItem card }) return;
        vm.BeginEditOrgCommand.Execute(card.Id);
    }

    // 페이로드가 OrgDropFormat 일 때만 drop 대상으로 받는다 — 그 외 드래그엔 반응하지 않음.
    private void OnOrgCardDragEnter(object? sender, DragEventArgs e)
    {
        if (sender is not Border card) return;
        // A foreign payload is refused and marked handled, so no parent offers a drop for it
        // either.
        if (!e.DataTransfer.Contains(OrgDropFormat))
        {
            e.DragEffects = DragDropEffects.None;
            e.Handled = true;
            return;
        }
        // The guard keeps the class from being added twice, since DragOver repeats the call.
        if (!card.Classes.Contains("dropTarget")) card.Classes.Add("dropTarget");
        e.DragEffects = DragDropEffects.Copy;
        e.Handled = true;
    }

    private void OnOrgCardDragLeave(object? sender, RoutedEventArgs e)
    {
        (sender as Border)?.Classes.Remove("dropTarget");
    }

    private void OnTutorialPhaseChanged()
    {
        // UI 갱신은 Avalonia 속성이라 UI 스레드에서만
        Dispatcher.UIThread.Post(ApplyTutorialPhase);
    }

    private void ApplyTutorialPhase()
    {
        if (Vm is not { } vm) return;
        TutorialIntroOverlay.IsVisible = vm.ShowTutorialIntro;
        NextTutorialButton.IsVisible = vm.ShowNextTutorialButton;
        // Organization suggestions are requested automatically only when the view model reports it
        // needs them.
        if (vm.NeedsOrgSuggestionAutoRequest)
        {
            vm.RequestTutorialOrgSuggestions();
        }
    }

    private void OnTutorialStartClick(object? sender, RoutedEventArgs e)
    {
        Vm?.StartTutorial();
    }

    private void OnNextTutorialClick(object? sender, RoutedEventArgs e)
    {
        Vm?.GoNextTutorial();
    }

    private void OnExitPromptRequested()
    {
        // The exit prompt is also moved onto the UI thread before the view model presents it.
        Dispatcher.UIThread.Post(() =>
        {
            Vm?.PresentExitPromptIfKept();
        });
    }

    // AI 조직 추천은 바로 호출하지 않고 선택 팝업을 연다 (선택 사항 + 메모 → Get Suggestions)
    private void OnOpenGuidancePopupClick(object? sender, RoutedEventArgs e)
    {
        // Nothing opens while a suggestion request is in flight, and each opening resets the
        // choices and clears the note.
        if (Vm is not { } vm || vm.Workspace.IsRequestingSuggestions) return;

        GranAffiliation.IsChecked = true;
        ScopeWork.IsChecked = true;
        GuidanceNoteBox.Text = string.Empty;
        GuidancePopupOverlay.IsVisible = true;
        GuidancePopupCard.Classes.Add("shown");
    }

    private void OnGuidanceCancelClick(object? sender, RoutedEventArgs e) => CloseGuidancePopup();

    private void OnGuidanceGetClick(object? sender, RoutedEventArgs e)
    {
        if (Vm is not { } vm || vm.Workspace.IsRequestingSuggestions) return;

        CloseGuidancePopup();
        // The controls are read after CloseGuidancePopup, which still works because the overlay is
        // only hidden 200 ms later. The returned task is not awaited.
        vm.RequestSuggestionsAsync(
            GranMailType.IsChecked == true,
            ScopeAll.IsChecked == true,
            GuidanceNoteBox.Text ?? string.Empty);
    }

    private void CloseGuidancePopup()
    {
        GuidancePopupCard.Classes.Remove("shown");
        // The shown class goes first, and the overlay stays visible for 200 ms before it is
        // hidden.
        DispatcherTimer.RunOnce(() => GuidancePopupOverlay.IsVisible = false,
            TimeSpan.FromMilliseconds(200));
    }

    // ---------- 네트워크 튜토리얼 ----------

    private void HookNetworkTour()
    {
        // The flag keeps the three tour events from being subscribed twice; Unhook clears it and
        // removes the same handlers.
        if (_tourHooked) return;
        _tourHooked = true;
        var state = TourManager.Shared.Network;
        state.PropertyChanged += OnNetworkTourPropertyChanged;
        state.OnStepChanged += OnNetworkTourStepChanged;
        state.OnDismiss += OnNetworkTourDismiss;
    }

    private void UnhookNetworkTour()
    {
        if (!_tourHooked) return;
        _tourHooked = false;
        var state = TourManager.Shared.Network;
        state.PropertyChanged -= OnNetworkTourPropertyChanged;
        state.OnStepChanged -= OnNetworkTourStepChanged;
        state.OnDismiss -= OnNetworkTourDismiss;
    }

    // 투어가 보이게 되면 투어 대상(직원·조직)을 준비한다.
    // 캔버스 튜토리얼이 진행 중이면 네트워크 투어는 건너뛴다.
    private void OnNetworkTourPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only changes of the tour's visibility matter, and only when it becomes visible.
        if (e.PropertyName != nameof(TourState.IsVisible)) return;
        var tour = TourManager.Shared.Network;
        if (!tour.IsVisible) return;

        if (Vm is { IsTutorialActive: true })
        {
            // Posted work re-checks visibility before calling Skip and then ResetCompletion, in
            // that order.
            Dispatcher.UIThread.Post(() =>
            {
                if (!tour.IsVisible) return;
                tour.Skip();
                tour.ResetCompletion();
            });
            return;
        }

        // The preparation task is started without being awaited.
        _ = PrepareNetworkTourTargetsAsync();
    }

    private async System.Threading.Tasks.Task PrepareNetworkTourTargetsAsync()
    {
        // The running flag lets only one preparation run at a time; the finally block clears it on
        // every exit, early returns included.
        if (_tourPrepRunning || Vm is not { } vm) return;
        _tourPrepRunning = true;
        try
        {
            await WaitForCanvasLoadAsync(vm);
            // The tour may have been hidden during the wait, in which case no targets are chosen.
            if (!TourManager.Shared.Network.IsVisible) return;

            var liveContacts = vm.AllContacts;
            // Demo data is used only when there are neither contacts nor organizations. Otherwise
            // the person is the contact with the most emails (counts 3, 12, 7 pick the 12) and the
            // org is the first node.
            var useDemoData = liveContacts.Count == 0 && vm.OrganizationNodes.Count == 0;
            _tourPersonEmail = useDemoData
                ? vm.TourDemoPersonEmail
                : System.Linq.Enumerable.FirstOrDefault(
                    System.Linq.Enumerable.OrderByDescending(
                        liveContacts, (CapsuleNode c) => c.EmailCount))?.Email;
            _tourOrgId = useDemoData
                ? vm.TourDemoOrgId
                : System.Linq.Enumerable.FirstOrDefault(vm.OrganizationNodes)?.Id;

            // 목표가 잡힌 시점에만 체험판 데이터로 교체 (로딩 중 0건 오판 방지)
            if (useDemoData) vm.ActivateTourDemo();
        }
        finally
        {
            _tourPrepRunning = false;
        }
    }

    private static async System.Threading.Tasks.Task WaitForCanvasLoadAsync(
        NetworkCanvasViewModel vm)
    {
        // Returns at once when nothing is loading.
        if (!vm.IsLoading) return;

        // Continuations run asynchronously, so the awaiting code does not run inside the
        // PropertyChanged callback.
        var tcs = new System.Threading.Tasks.TaskCompletionSource<bool>(
            System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
        void Handler(object? _, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(NetworkCanvasViewModel.IsLoading) && !vm.IsLoading)
                tcs.TrySetResult(true);
        }
        vm.PropertyChanged += Handler;
        try
        {
            // Loading is checked again after subscribing, in case it finished between the first
            // check and the subscription.
            if (vm.IsLoading)
                await System.Threading.Tasks.Task.WhenAny(
                    tcs.Task,
                    System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(15)));
        }
        finally
        {
            // The handler is removed on every path so the view model does not keep a reference to
            // it.
            vm.PropertyChanged -= Handler;
        }
    }

    // 투어 단계에 맞춰 컨텍스트 패널 상태 조정
    private void OnNetworkTourStepChanged(TourStep step)
    {
        if (Vm is not { } vm) return;
        var ws = vm.Workspace;
        // Most steps clear the selection, close any organization and show the organization tab.
        // PersonMailView instead selects the tour person on the mail tab, and OrgSelect opens the
        // tour organization.
        switch (step.Id)
        {
            case (int)NetworkTourStep.Canvas:
            case (int)NetworkTourStep.PersonSelect:
            case (int)NetworkTourStep.Lasso:
                ws.ClearSelection();
                ws.CloseOrganization();
                vm.RightTabOrganization = true;
                break;
            case (int)NetworkTourStep.MailScope:
                ws.ClearSelection();
                ws.CloseOrganization();
                vm.RightTabMail = true;
                break;
            case (int)NetworkTourStep.PersonMailView:
                ws.CloseOrganization();
                vm.RightTabMail = true;
                // Selection happens only when a non-empty tour email was chosen.
                if (_tourPersonEmail is { Length: > 0 } email) ws.Select([email], additive: false);
                break;
            case (int)NetworkTourStep.OrgFilterMenu:
                ws.ClearSelection();
                ws.CloseOrganization();
                vm.RightTabOrganization = true;
                break;
            case (int)NetworkTourStep.OrgSelect:
                ws.ClearSelection();
                vm.RightTabOrganization = true;
                if (_tourOrgId is { } orgId) ws.OpenOrganization(orgId);
                break;
            default:
                ws.ClearSelection();
                ws.CloseOrganization();
                vm.RightTabOrganization = true;
                break;
        }
    }

    private void OnNetworkTourDismiss()
    {
        // Targets are cleared before the view model check, so they are cleared even when no view
        // model is present.
        _tourPersonEmail = null;
        _tourOrgId = null;
        if (Vm is not { } vm) return;
        vm.Workspace.ClearSelection();
        vm.Workspace.CloseOrganization();
        vm.RightTabOrganization = true;
        // 투어 종료 — 실제 자료로 되돌린다
        vm.DeactivateTourDemo();
    }

    // ---------- Mail pool refresh ----------

    // 라쏘·선택·범위 변화는 한 루프에서 합쳐 항목 생성 + 풀 조회를 한 번만 한다.
    private void ScheduleMailPoolRefresh()
    {
        // The flag coalesces calls: any number of requests before the posted work runs give one
        // refresh.
        if (_mailPoolRefreshQueued) return;
        _mailPoolRefreshQueued = true;
        // Background 우선순위로 미뤄 선택·범위 변경이 모두 반영된 뒤 읽는다.
        Dispatcher.UIThread.Post(() =>
        {
            // The flag is cleared before refreshing, so a change raised during the refresh can
            // queue another pass.
            _mailPoolRefreshQueued = false;
            RefreshMailPool();
        }, DispatcherPriority.Background);
    }

    private void RefreshMailPool()
    {
        // Refresh happens only while the mail tab is showing.
        if (Vm is not { RightTabMail: true } vm) return;
        var wm = vm.Workspace;
        if (vm.ScopeIsOrganization)
        {
            // When the scoped organization is not among the nodes, nothing is fetched.
            var org = vm.OrganizationNodes.FirstOrDefault(o => o.Id == wm.Scope.OrganizationId);
            if (org is not null) vm.FetchRelatedEmailsAsync(org);
            return;
        }

        // Exactly one selected contact loads that person's related mail; zero or several load
        // recent mail.
        if (wm.SelectedContactEmails.Count == 1)
        {
            vm.FetchRelatedEmailsAsync(wm.SelectedContactEmails[0]);
        }
        else
        {
            vm.LoadRecentEmailsAsync();
        }
    }

    private void OnSelectionChangedForMailPool(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // A selection change redraws the canvas, queues a mail refresh and animates the selection
        // bar.
        RenderFrame();
        ScheduleMailPoolRefresh();
        AnimateSelectionBar();
    }

    // 컨테이너가 준비될 때 홀·짝 행과 첫 행을 분류한다.
    private void OnMailContainerPrepared(object? sender, ContainerPreparedEventArgs e)
    {
        // Odd indexes (1, 3, 5…) are odd rows, and index 0 is the first row.
        MailCellContainer.Classify(e.Container, e.Container.DataContext, e.Index % 2 != 0, e.Index == 0);
    }

    // 창이 비활성(Inactive)이 되면 메일 리스트에 windowInactive 클래스를 붙인다
    private void AttachMailWindowActive()
    {
        // Detaching first lets this run again without stacking handlers on the old or new window.
        DetachMailWindowActive();
        _mailActivationHost = TopLevel.GetTopLevel(this) as WindowBase;
        if (_mailActivationHost is null)
        {
            // Without a window host the list is treated as active.
            MailListBox.Classes.Set("windowInactive", false);
            return;
        }
        _mailActivationHost.Activated += OnMailHostActivated;
        _mailActivationHost.Deactivated += OnMailHostDeactivated;
        // The initial class reflects the window's current activation, since the events only report
        // later changes.
        MailListBox.Classes.Set("windowInactive", !_mailActivationHost.IsActive);
    }

    private void DetachMailWindowActive()
    {
        if (_mailActivationHost is null) return;
        _mailActivationHost.Activated -= OnMailHostActivated;
        _mailActivationHost.Deactivated -= OnMailHostDeactivated;
        _mailActivationHost = null;
    }

    private void OnMailHostActivated(object? sender, EventArgs e) => MailListBox.Classes.Set("windowInactive", false);
    private void OnMailHostDeactivated(object? sender, EventArgs e) => MailListBox.Classes.Set("windowInactive", true);

    private void OnWorkspacePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // The checks are independent, so one property change can trigger several of these
        // reactions.
        if (Vm is { } mailListVm && mailListVm.IsMailPoolSourceChange(e.PropertyName))
        {
            ScheduleMailPoolRefresh();
        }
        if (Vm is { } metric && metric.IsRepackTrigger(e.PropertyName))
        {
            Repack(false);
        }
        // 액션 시트는 오버레이로 띄운다
        if (Vm is { } actions && actions.IsActionSheetChange(e.PropertyName))
        {
            SyncMailActionPopup();
        }
        // 액션 실패는 리스트를 밀지 않고 알림창으로 알린다
        if (Vm is { } action && action.IsActionErrorChange(e.PropertyName))
        {
            SurfaceMailActionError();
        }
        if (Vm is { } opened && opened.IsOpenedEmailChange(e.PropertyName))
        {
            // A null opened mail hides the overlay.
            if (opened.OpenedMail is { } mail) ShowMailOverlay(mail);
            else HideMailOverlay();
        }
    }

    // 시트 종류에 맞는 오버레이 패널을 열고, 시트가 없으면 닫는다.
    private void SyncMailActionPopup()
    {
        // Without an active sheet, any open overlay is closed at once.
        if (Vm?.ActiveMailActionSheetRows is not { } sheet)
        {
            _mailActionOverlay?.CloseNow();
            return;
        }
        _ = OpenMailActionPanelAsync(sheet);
    }

    private async System.Threading.Tasks.Task OpenMailActionPanelAsync(
        (string Kind, System.Collections.Generic.IReadOnlyList<Lanrera.Windows.ViewModels.IMailRow> Mails) sheet)
    {
        // An empty mail list opens nothing.
        if (Vm is not { } vm || sheet.Mails.Count == 0) return;
        var mails = sheet.Mails;
        // 시트가 바뀌었으면 이 패널은 버린다 (사용자가 바꾼 자리에 늦게 도착한 응답이 시트를 여는 일 방지)
        bool StillCurrent() => vm.ActiveMailActionSheetRows is { } s
                               && s.Item1 == sheet.Kind
                               && s.Item2.Count == mails.Count
                               && s.Item2[0] == mails[0];

        // 패널별로 닫힘(dismiss)이 시트 상태를 정리하게 한다 — 어떤 오버레이 소멸 경로에서도 시트가
        // 닫힌 채 남지 않는다
        Control panel;
        switch (sheet.Kind)
        {
            case "share":
            {
                // The share panel is wrapped with AsOverlayCard; the other panels are presented as
                // they are.
                var share = new SharePopover();
                share.Configure(mails);
                share.Dismissed += () => vm.CloseMailActionSheet();
                // Success clears the mail selection and shows a success banner; failure shows the
                // error message, or the fail title when there is none; either way the sheet then
                // closes.
                share.ShareCompleted += result =>
                {
                    if (result.Ok)
                    {
                        vm.Workspace.ClearMailSelection();
                        Lanrera.Windows.ViewModels.UserNotice.Banner(L("share.success.title"),
                            L("share.success.body"));
                    }
                    else
                    {
                        Lanrera.Windows.ViewModels.UserNotice.Banner(L("share.fail.title"),
                            result.ErrorMessage ?? L("share.fail.title"));
                    }
                    vm.CloseMailActionSheet();
                };
                panel = share.AsOverlayCard();
                break;
            }
            case "remind":
            {
                var remind = new RemindPopover();
                remind.Configure(mails);
                remind.Dismissed += () => vm.CloseMailActionSheet();
                remind.Completed += () => vm.CloseMailActionSheet();
                panel = remind;
                break;
            }
            case "label":
            {
                // Only this case awaits, so only it re-checks StillCurrent, which compares kind,
                // row count and the first row.
                var loaded = await vm.BuildMailLabelPanelAsync();
                if (!StillCurrent()) return;
                // With no label panel data the sheet is closed instead of opening an empty panel.
                if (loaded is null)
                {
                    vm.CloseMailActionSheet();
                    return;
                }
                // A blocked result shows a notice instead of the label picker.
                if (loaded.IsBlocked)
                {
                    var blocked = new Lanrera.Avalonia.Views.MainUI.Components.MailSelectionNotice();
                    blocked.Configure(loaded);
                    blocked.Dismissed += () => vm.CloseMailActionSheet();
                    panel = blocked;
                }
                else
                {
                    var picker = new Lanrera.Avalonia.Views.MainUI.Components.LabelPickerPopover();
                    picker.Configure(loaded);
                    picker.Dismissed += () => vm.CloseMailActionSheet();
                    panel = picker;
                }
                break;
            }
            default:
                // An unknown kind closes the sheet, so it does not stay open with no panel.
                vm.CloseMailActionSheet();
                return;
        }
        // host 를 필드에 저장하고, 닫힐 때 같은 인스턴스일 때만 시트 상태를 정리한다 —
        // 늦게 닫힌 이전 오버레이가 새로 연 시트를 닫지 않게 한다
        var host = WindowOverlayHost.Present(this, panel, 0x40000000u, this, false, false, true);
        // The field is set even when Present returns null, so an older overlay's Closed handler no
        // longer matches.
        _mailActionOverlay = host;
        if (host is null) return;
        host.Closed += (_, _) =>
        {
            if (!ReferenceEquals(_mailActionOverlay, host)) return;
            _mailActionOverlay = null;
            // The sheet is closed only if it is still active, so an already-closed sheet is not
            // closed twice.
            if (Vm?.ActiveMailActionSheet is not null) Vm!.CloseMailActionSheet();
        };
    }

    private void SurfaceMailActionError()
    {
        var message = Vm?.MailActionErrorMessage;
        // A null or empty message shows nothing and leaves the error in place.
        if (string.IsNullOrEmpty(message)) return;
        Lanrera.Windows.ViewModels.UserPrompt.Notify(L("network.actionFailed"), message, L("common.ok"));
        // The error is consumed after the notice, so the same error is not shown again.
        Vm?.ConsumeMailActionError();
    }
}
