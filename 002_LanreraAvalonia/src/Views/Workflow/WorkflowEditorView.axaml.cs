/*
 * Code-behind for the workflow editor. It handles collapsing, expanding and sizing the node
 * palette, pushes theme colours into the graph canvas, and reacts to view-model changes by
 * redrawing, refreshing validation, showing a rejection toast, opening the connection-point menu
 * or switching the palette into add mode. It also sets the canvas viewport through zoom, reset and
 * first-time fit. Zoom and reset change the shared _scale and _offset fields and then call
 * RenderFrame. WorkflowEditorPrefs persists both the palette collapsed flag and the per-workflow
 * canvas position, so choices survive across sessions.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Reactive;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Lanrera.Avalonia.Controls;
using Lanrera.Avalonia.Views.Tour;
using Lanrera.Windows.NetworkCanvas.Models;
using Lanrera.Windows.Services;
using Lanrera.Windows.Views.Tour;
using Lanrera.Windows.Views.Workflow.Model;
using Lanrera.Windows.Views.Workflow.SettingsPanels;
using Lanrera.Windows.Views.Workflow.ViewModels;
using Lanrera.Windows.WorkflowEngine.Core;
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Lanrera.Avalonia.Views.Workflow;

/// <summary>
/// WorkflowEditorView UI 逻辑。
/// </summary>
public partial class WorkflowEditorView : UserControl {
    private void LocalizeStaticStrings() {
        // Falls back to the localized default title when no view model is attached yet.
        PaletteTitle.Text = Vm?.PaletteTitle ?? WorkflowLocalizer.L("wf.editorView.node");

        // 工具提示字符串
        ToolTip.SetTip(PaletteCollapseButton, WorkflowLocalizer.L("wf.editorView.collapsePalette"));
        ToolTip.SetTip(DataNodeButton, WorkflowLocalizer.L("wf.editorView.dataNode"));
        ToolTip.SetTip(DataNodeButtonCollapsed, WorkflowLocalizer.L("wf.editorView.dataNode"));

        // 应用持久化的折叠状态；EditorColumns 尺寸变化时重算面板尺寸
        ApplyPaletteCollapsed(WorkflowEditorPrefs.PaletteCollapsed);
        // Every change to the editor columns' bounds re-runs ApplyPaletteFrame, so the palette
        // height tracks window resizes.
        EditorColumns.GetObservable(BoundsProperty).Subscribe(new AnonymousObserver<Rect>(_ => ApplyPaletteFrame()));

        ToolTip.SetTip(DataNodeButton, WorkflowLocalizer.L("wf.editorView.dataNode"));
        ToolTip.SetTip(ZoomInButton, WorkflowLocalizer.L("wf.editorView.zoomIn"));
        ToolTip.SetTip(ZoomOutButton, WorkflowLocalizer.L("wf.editorView.zoomOut"));
        ToolTip.SetTip(ResetZoomButton, WorkflowLocalizer.L("wf.editorView.resetZoom"));
    }

    // -------------------------------------------------------------------------
    // 节点面板：折叠 / 展开 / 分组构建
    // -------------------------------------------------------------------------

    // 应用折叠状态：切换大面板/窄面板可见性并刷新背板
    private void ApplyPaletteCollapsed(bool collapsed) {
        // Exactly one of the two palettes is visible at a time: the full one when expanded, the
        // narrow strip when collapsed.
        PaletteRoot.IsVisible = !collapsed;
        PaletteCollapsed.IsVisible = collapsed;
        RefreshBackdrops();
    }

    private void ApplyPaletteFrame() {
        // Rounds to the nearest multiple of 4 using banker's rounding at the midpoint. For
        // example, 669 gives 668 and 670 gives 672, which keeps small height jitters from resizing
        // the palette.
        static double Quantize(double v) => Math.Round(v / 4) * 4;
        var width = ValidationPanelWidth;
        // The height is the canvas height minus a 12-pixel margin and TutorialCardLeft, but never
        // below 100. For example, 700 - 12 - 20 = 668.
        var availableHeight = Math.Max(100, CanvasHost.Bounds.Height - 12 - TutorialCardLeft);
        var height = Quantize(availableHeight);
        // Writes only when the width is unset (NaN) or off by more than half a pixel, so a bounds
        // notification that leaves the size unchanged doesn't assign it again.
        if (double.IsNaN(PaletteRoot.Width) || Math.Abs(PaletteRoot.Width - width) > 0.5) {
            PaletteRoot.Width = width;
        }

        if (double.IsNaN(PaletteRoot.Height) || Math.Abs(PaletteRoot.Height - height) > 0.5) {
            PaletteRoot.Height = height;
        }
    }

    // 折叠按鈕：保存偏好 → 折叠大面板 → 展开窄面板
    private void OnPaletteCollapseClick(object sender, RoutedEventArgs e) {
        // The preference is stored before the layout is updated, so the collapsed state is
        // persisted even if nothing else changes.
        WorkflowEditorPrefs.PaletteCollapsed = true;
        ApplyPaletteCollapsed(true);
    }

    // 展开按鈕（窄面板）：保存偏好 → 展开大面板 → 收起窄面板
    private void OnPaletteExpandClick(object sender, RoutedEventArgs e) {
        WorkflowEditorPrefs.PaletteCollapsed = false;
        ApplyPaletteCollapsed(false);
    }

    private void OnChatOpened() {
        // Chat events may arrive off the UI thread; the method re-posts itself to the UI
        // dispatcher and returns, because it touches controls.
        if (!Dispatcher.UIThread.CheckAccess()) {
            Dispatcher.UIThread.Post(OnChatOpened);
            return;
        }

        // Nothing to do when the palette is already collapsed.
        if (WorkflowEditorPrefs.PaletteCollapsed) {
            return;
        }

        var tutorial = TourManager.Shared.WorkflowTutorial;
        // While the workflow tutorial card is showing, the palette is left open so the tutorial's
        // view isn't disturbed.
        if (tutorial != null && tutorial.IsVisible) {
            return;
        }

        // Auto-collapsing is persisted like a manual click, so the palette stays collapsed
        // afterwards.
        WorkflowEditorPrefs.PaletteCollapsed = true;
        ApplyPaletteCollapsed(true);
    }

    // 构建左侧节点面板：绑定分组数据源
    private void BuildPalette() {
        // The template ignores its item and builds a fresh group control for each entry; the
        // group's data reaches it as the container's DataContext.
        PaletteItems.ItemTemplate = new FuncDataTemplate<object>((_, _) => CreatePaletteGroup());
        PaletteItems.ItemsSource = WorkflowNodeTypeUI.PaletteGroups;
    }

    // -------------------------------------------------------------------------
    // 主题/画布重绘
    // -------------------------------------------------------------------------

    // 强调色应用后刷新 Canvas 颜色缓存
    private void OnAccentApplied() {
        // Reuses the full theme-change path, so an accent change refreshes the canvas colours and
        // redraws.
        OnThemeChanged(null, EventArgs.Empty);
    }

    // 主题变化处理：刷新 Canvas 颜色 + 展开卡片重挂载 + 重绘
    private void OnThemeChanged(object? sender, EventArgs e) {
        ApplyThemeColors();

        // 展开卡片的颜色烙印在 UI 树上，跟随主题需要整卡重挂载
        if (_expandedNodeId != null) {
            // The card is remounted only when the actual theme variant differs from the one it was
            // built under. An accent change alone keeps the variant and skips the remount.
            var current = Application.Current?.ActualThemeVariant;
            if (current != null && current != _expandedThemeVariant) {
                RebuildExpandedCard();
            }
        }

        // Redraws in every case, because canvas colours may have changed even when no card was
        // remounted.
        RenderFrame();
    }

    // 保持展开状态、换主题变体地重挂载一次展开卡片(由调用方决定重绘帧)
    private void RebuildExpandedCard() {
        // The id is copied first so the remount uses the node that was expanded before the
        // collapse step. If that node no longer exists, the card is simply left as is.
        var id = _expandedNodeId;
        if (id == null || Vm is not { } vm || !vm.HasNode(id)) {
            return;
        }

        CollapseExpandedNode();
        MountExpandedCard(id, vm);
    }

    // 从应用资源读取 Lanrera* 颜色键覆盖画布绘制色
    private void ApplyThemeColors() {
        // Each canvas colour comes from an app resource for the current theme variant. When the
        // resource is missing, a fixed dark-style fallback is used.
        GraphCanvas.CardColor = ResColor("LanreraCardBrush",              Color.FromArgb(255, 38, 38, 40));
        GraphCanvas.BorderStrongColor = ResColor("LanreraBorderStrongBrush",  Color.FromArgb(255, 90, 90, 95));
        GraphCanvas.TextColor = ResColor("LanreraTextBrush",               Color.FromArgb(255, 232, 232, 236));
        GraphCanvas.TextSecondaryColor = ResColor("LanreraTextSecondaryBrush",     Color.FromArgb(255, 171, 171, 175));
        GraphCanvas.AccentColor = ResColor("LanreraAccentBrush",             Color.FromArgb(255, 10, 132, 255));
        GraphCanvas.BrandBlueColor = ResColor("LanreraBrandBlue",              Color.FromArgb(255, 51, 128, 230));
        GraphCanvas.DotColor = ResColor("LanreraCanvasDotBrush",           Color.FromArgb(17, 255, 255, 255));
        GraphCanvas.RunningColor = ResColor("LanreraSystemBlueBrush",         Color.FromArgb(255, 0, 136, 255));
        GraphCanvas.RunSuccessColor = ResColor("LanreraSystemGreenBrush",        Color.FromArgb(255, 52, 199, 89));
        // Run failure and diagnostic error both read the same red resource key.
        GraphCanvas.RunFailureColor = ResColor("LanreraSystemRedBrush",          Color.FromArgb(255, 255, 56, 60));
        GraphCanvas.DiagErrorColor = ResColor("LanreraSystemRedBrush",          Color.FromArgb(255, 255, 56, 60));
        GraphCanvas.DiagWarningColor = ResColor("LanreraSystemYellowBrush",       Color.FromArgb(255, 255, 204, 0));
        GraphCanvas.SemanticWarningColor = ResColor("LanreraWarningBrush",          Color.FromArgb(255, 255, 159, 10));
        // IsDark is false when there is no application or the variant isn't Dark.
        GraphCanvas.IsDark = Application.Current?.ActualThemeVariant == ThemeVariant.Dark;
    }

    // 取应用全局资源颜色;缺失/类型不符时回退。跟随 ActualThemeVariant 取当前变体的值(明暗模式可区分)
    private static Color ResColor(string key, Color fallback) {
        var app = Application.Current;
        // Resources may be defined as either a solid brush or a bare Color; both are accepted. Any
        // other type, or a missing key, yields the fallback.
        if (app is not null && app.TryGetResource(key, app.ActualThemeVariant, out var v)) {
            if (v is ISolidColorBrush b) {
                return b.Color;
            }

            if (v is Color c) {
                return c;
            }
        }

        return fallback;
    }

    // -------------------------------------------------------------------------
    // 值变化 → Canvas 重绘 / 诊断刷新
    // -------------------------------------------------------------------------

    // 图模型变化时触发重绘 + 校验刷新
    private void OnGraphChanged() {
        // Post: 延后到下一轮事件循环再重绘与刷新校验
        Dispatcher.UIThread.Post(() => {
            RenderFrame();
            UpdateValidationPanel();
        });
    }

    // ViewModel 属性变化分发：外部重载 + 运行态重绘 + 连线拒绝提示 + 连接点菜单 + 节点选择
    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e) {
        // Property names not listed here are ignored.
        switch (e.PropertyName) {
            case nameof(WorkflowEditorViewModel.ExternalReloadToken):
                // 外部整体重载：重绘
                RenderFrame();
                break;
            case nameof(WorkflowEditorViewModel.RunStateToken):
                // 运行态变化：重绘
                RenderFrame();
                break;
            case nameof(WorkflowEditorViewModel.ConnectionRejectToken):
                // 连线被拒：提示原因
                ShowConnectRejectToast(Vm?.ConnectionRejectMessage);
                break;
            case nameof(WorkflowEditorViewModel.ShowConnectionPointMenu):
                // 从"连线点"放开触发创建菜单：把菜单挂到对应连接点
                UpdateConnectionPointMenu();
                break;
            case nameof(WorkflowEditorViewModel.ShowNodePicker):
                // 从"连线点"松手触发节点选择：切换节点面板为"添加模式"
                ApplyPaletteAddMode();
                break;
        }
    }

    // 把"连接点菜单"渲染到对应连接点(锚点为 ConnectionMenuPopup);
    // ShowConnectionPointMenu==false 时关闭
    private void UpdateConnectionPointMenu() {
        var vm = Vm;
        if (vm == null) {
            return;
        }

        // When the view model no longer wants the menu, the popup is closed and nothing is
        // rebuilt. Closing raises OnConnectionMenuClosed, but the flag is already false there, so
        // no second dismiss happens.
        if (!vm.ShowConnectionPointMenu) {
            if (ConnectionMenuPopup.IsOpen) {
                ConnectionMenuPopup.IsOpen = false;
            }

            return;
        }

        var bg = ResourceBrush("LanreraCardBrush", Brushes.White);
        // The menu content is rebuilt from ConnectionPointMenuItems each time it opens, so labels
        // and colours reflect the current items and theme.
        var column = new StackPanel();
        foreach (var item in vm.ConnectionPointMenuItems()) {
            if (item.DividerBefore) {
                column.Children.Add(new Border {
                    Height = 1,
                    Margin = new Thickness(8, 0),
                    Background = ResourceBrush("LanreraSeparatorBrush", Brushes.LightGray) });
            }

            // Destructive items draw both their icon and their label in the red brush.
            var fg = item.IsDestructive ? ResourceBrush("LanreraSystemRedBrush", Brushes.Red) : ResourceBrush("LanreraTextBrush", Brushes.Black);

            var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
            content.Children.Add(new SymbolIcon {
                Symbol = item.Icon,
                PointSize = 14,
                FallbackSize = 14,
                Width = 20,
                Brush = fg,
                VerticalAlignment = VerticalAlignment.Center });
            content.Children.Add(new TextBlock {
                Text = item.Label,
                FontSize = 13,
                Foreground = fg,
                VerticalAlignment = VerticalAlignment.Center });

            var row = new Border {
                Padding = new Thickness(12, 10),
                Background = bg,
                Cursor = new Cursor(StandardCursorType.Hand),
                Child = content };
            // The action is captured per row, so each row's handler dispatches its own item's
            // action.
            var action = item.Action;
            row.PointerReleased += (_, e) => {
                // Only a left-button release triggers the action; the event is marked handled so
                // it doesn't reach controls underneath.
                if (e.InitialPressMouseButton != MouseButton.Left) {
                    return;
                }

                e.Handled = true;
                vm.HandleConnectionPointAction(action);
            };
            column.Children.Add(row);
        }

        var panel = new Border {
            Width = 180,
            CornerRadius = new CornerRadius(10),
            ClipToBounds = true,
            Background = bg,
            BorderBrush = ResourceBrush("LanreraFillTertiaryBrush", Brushes.LightGray),
            BorderThickness = new Thickness(1),
            Child = column };
        // The 40-pixel margin leaves room for the 40-pixel shadow blur inside the popup, so the
        // shadow isn't cut off.
        var shadowHost = new Border { CornerRadius = new CornerRadius(10), Margin = new Thickness(40), BoxShadow = BoxShadows.Parse("0 4 40 0 #22000000"), Child = panel, Background = Brushes.Transparent };
        // Presses inside the menu, including its transparent margin, stop here and don't bubble
        // further.
        shadowHost.PointerPressed += (_, e) => e.Handled = true;
        ConnectionMenuPopup.Child = shadowHost;
        var p = vm.ConnectionPointPosition;
        // A 1×1 placement rectangle anchors the popup at the connection point's position.
        ConnectionMenuPopup.PlacementRect = new Rect(p.X, p.Y, 1, 1);
        ConnectionMenuPopup.IsOpen = true;
    }

    // Popup 被外部关闭时同步回 ViewModel
    private void OnConnectionMenuClosed(object? sender, EventArgs e) {
        // Syncs the view model only if it still thinks the menu is open. This covers light-dismiss
        // and avoids re-dismissing after a close the view model started.
        if (Vm is { ShowConnectionPointMenu: true } vm) {
            vm.DismissConnectionMenu();
        }
    }

    // 节点面板"添加模式"样式应用：ShowNodePicker 时设置 addMode 类 + 显示返回/关闭按钮、隐藏折叠键
    private void ApplyPaletteAddMode() {
        var adding = Vm?.ShowNodePicker == true;
        // The addMode class switches the palette's styling while the node picker is active.
        PaletteRoot.Classes.Set("addMode", adding);
        // 标题取 ViewModel 的 PaletteTitle；添加模式下由返回/关闭按钮替代折叠键
        PaletteTitle.Text = Vm?.PaletteTitle ?? WorkflowLocalizer.L("wf.editorView.node");
        PaletteAddModeBackButton.IsVisible = adding;
        PaletteAddModeCloseButton.IsVisible = adding;
        PaletteCollapseButton.IsVisible = !adding;
        // 展开态跟随：退出添加模式后恢复分类展开偏好
        foreach (var row in PaletteItems.GetVisualDescendants().OfType<Border>()
                     .Where(b => b.Classes.Contains("paletteItem"))) {
            if (row.Tag is string key) {
                ApplyPaletteExpansion(row, !adding && _expandedPaletteKeys.Contains(key));
            }
        }
    }

    // 添加模式顶部"×"：关闭节点选择
    private void OnPaletteAddModeDismissClick(object? sender, RoutedEventArgs e) {
        Vm?.DismissNodePicker();
    }

    // 解析资源画笔：跟随当前主题变体,缺失时回退
    private IBrush ResourceBrush(string key, IBrush fallback) =>
        this.TryFindResource(key, ActualThemeVariant, out var v) && v is IBrush b ? b : fallback;

    // 连线被拒横幅——短暂显示后自动消失
    private CancellationTokenSource? _connectRejectHideCts;

    private void ShowConnectRejectToast(string? message) {
        // Empty or whitespace messages show nothing.
        if (string.IsNullOrWhiteSpace(message)) {
            return;
        }

        ConnectRejectText.Text = message;
        ConnectRejectToast.IsVisible = true;
        // The previous hide timer is cancelled, so the toast stays up for 3.5 s after the latest
        // rejection. For example, rejections at 0 s and 2 s hide it at 5.5 s.
        _connectRejectHideCts?.Cancel();
        _connectRejectHideCts?.Dispose();
        var cts = new CancellationTokenSource();
        _connectRejectHideCts = cts;
        _ = HideConnectRejectToastLaterAsync(cts.Token);
    }

    private async Task HideConnectRejectToastLaterAsync(CancellationToken token) {
        try {
            // A cancelled delay means a newer toast owns the hide, so this call exits without
            // hiding.
            await Task.Delay(3500, token);
        } catch (OperationCanceledException) {
            return;
        }

        // Also covers cancellation that lands after the delay completes but before this
        // continuation runs.
        if (token.IsCancellationRequested) {
            return;
        }

        ConnectRejectToast.IsVisible = false;
    }

    // -------------------------------------------------------------------------
    // 视口按钮：缩放 / 重置
    // -------------------------------------------------------------------------

    // 画布基础尺寸（计算视口需要）
    private double CanvasW => CanvasHost.Bounds.Width;

    private double CanvasH => CanvasHost.Bounds.Height;

    // Canvas 缩放按鈕（+/-）
    private void OnZoomIn(object? sender, RoutedEventArgs e) => ApplyZoom(Math.Min(2.0, _scale + 0.1));

    private void OnZoomOut(object? sender, RoutedEventArgs e) => ApplyZoom(Math.Max(0.5, _scale - 0.1));

    private void OnResetZoom(object? sender, RoutedEventArgs e) {
        var (left, right) = OverlayInsets();

        // 视口复位回到免遮挡可视域中心
        if (Vm is { Nodes: { Count: > 0 } nodes }) {
            (_scale, var x, var y) = WorkflowCanvasViewport.Initial(
                CanvasW,
                CanvasH,
                nodes.Min(n => n.Position.X),
                nodes.Min(n => n.Position.Y),
                nodes.Max(n => n.Position.X),
                nodes.Max(n => n.Position.Y),
                left,
                right,
                1.0);
            _offset = new Vector(x, y);
        }
        else {
            _scale = 1.0;
            (var ox, var oy) = WorkflowCanvasViewport.Empty(CanvasW, CanvasH, left, right);
            _offset = new Vector(ox, oy);
        }

        RenderFrame();
    }

    // 面板免遮挡可视域的边距(节点面板可见则留出左边距、验证摘要展开则留出右边距)
    // 布局测量是异步的:出现事件可能早于实测宽度,故宽度取设计常量,可见性取摘要当前状态
    private (double Left, double Right) OverlayInsets() {
        // Both insets use the same design width plus 12-pixel gaps on either side. For example, a
        // width of 260 gives 284.
        var panelWidth = ValidationPanelWidth;
        var left = PaletteRoot.IsVisible ? 12 + panelWidth + 12 : 0;
        // The right inset applies only when the validation panel is visible and not collapsed.
        var right = ValidationPanel.IsVisible && !_validationCollapsed ? 12 + panelWidth + 12 : 0;
        return (left, right);
    }

    // 以视口中心为锚做缩放
    private void ApplyZoom(double newScale) {
        // Scales closer than 1e-6 count as unchanged, so clamped clicks at a limit don't redraw.
        if (Math.Abs(newScale - _scale) < 1e-6) {
            return;
        }

        var center = new Point(CanvasW / 2, CanvasH / 2);
        (var mx, var my) = Vm?.ScreenToModel(ToModel(center), _scale, ToModel(_offset)) ?? (0, 0);
        _scale = newScale;
        // Moves the offset so that same model point stays at the centre. For example, centre
        // (400,300), point (100,50) and scale 1.5 give offset (250,225).
        _offset = new Vector(center.X - mx * _scale, center.Y - my * _scale);
        RenderFrame();
    }

    // 首次进入时适配视口：优先恢复保存的位置，否则适配到全部节点（避免 Render 内改状态）
    private void FitIfNeeded() {
        // Runs once per viewport initialization and waits until the canvas has a real width.
        if (_viewportInitialized || Vm is not { } vm || CanvasW < 1) {
            return;
        }

        // A saved position for this workflow Id takes precedence over fitting.
        if (WorkflowEditorPrefs.TryGetCanvas(vm.Workflow.Id, out var ox, out var oy, out var ozoom)) {
            _scale = ozoom;
            _offset = new Vector(ox, oy);
            _viewportInitialized = true;
            return;
        }

        var (left, right) = OverlayInsets();
        double x, y;
        // An empty graph gets scale 1 and a centred empty viewport instead of a bounding-box fit.
        if (vm.Nodes.Count == 0) {
            _scale = 1.0;
            (x, y) = WorkflowCanvasViewport.Empty(CanvasW, CanvasH, left, right);
        }
        else {
            (_scale, x, y) = WorkflowCanvasViewport.Initial(
                CanvasW,
                CanvasH,
                vm.Nodes.Min(n => n.Position.X),
                vm.Nodes.Min(n => n.Position.Y),
                vm.Nodes.Max(n => n.Position.X),
                vm.Nodes.Max(n => n.Position.Y),
                left,
                right,
                0.5);
        }

        _offset = new Vector(x, y);

        _viewportInitialized = true;
    }

    // 保存画布位置
    private void SaveCanvasState(WorkflowEditorViewModel? vm) {
        // Skips saving before the viewport was ever set, which would store defaults, and while the
        // tutorial is focusing a node, so that temporary view isn't persisted.
        if (vm == null || !_viewportInitialized || _tutorialFocusNodeId != null) {
            return;
        }

        WorkflowEditorPrefs.SetCanvas(vm.Workflow.Id, _offset.X, _offset.Y, _scale);
    }
}
