/*
 * Keeps keyboard focus usable in a two-stage builder sheet and maps Escape and Enter to view-model
 * commands. Two bubbling handlers, which also fire for already-handled events, remember the last
 * focused text box and restore it after a pointer release. Whenever HasResult toggles, focus is
 * moved back to the parent element if it now sits outside the sheet's visible elements. The
 * PropertyChanged subscription exists only while the control is attached to the visual tree.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Lanrera.Windows.Views.EmailControl;

namespace Lanrera.Avalonia.Views.EmailControl;

public partial class PersonaAITemplateBuilderSheet : UserControl, IPersonaSheet
{
    // Click 으로 포커스가 텍스트박스를 벗어난 뒤에도 키보드는 이 박스로 보낸다.
    private TextBox? _lastText;
    /// <summary>
    /// Holds the exact instance that was subscribed, so the handler is removed from it even if
    /// DataContext changes later.
    /// </summary>
    private PersonaSidebarViewModel? _vm;

    public PersonaAITemplateBuilderSheet()
    {
        InitializeComponent();
        // 텍스트 상자가 포커스를 받을 때마다 마지막 텍스트 상자 기억.
        AddHandler(InputElement.GotFocusEvent, OnSheetGotFocus, RoutingStrategies.Bubble, true);
        // 배경 클릭은 기본 핸들러가 패널로 포커스를 옮겨 텍스트 상자가 비활성화 모양이 된다 — 릴리스 때 기억한 상자로 되돌린다.
        AddHandler(InputElement.PointerReleasedEvent, OnSheetPointerReleased, RoutingStrategies.Bubble, true);
    }

    private PersonaSidebarViewModel? Vm => DataContext as PersonaSidebarViewModel;

    protected override void OnAttachedToVisualTree(global::Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        // Unsubscribing first keeps a reattach from adding a second handler.
        if (_vm != null) _vm.PropertyChanged -= OnVmPropertyChanged;
        _vm = Vm;
        if (_vm != null) _vm.PropertyChanged += OnVmPropertyChanged;
    }

    protected override void OnDetachedFromVisualTree(global::Avalonia.VisualTreeAttachmentEventArgs e)
    {
        if (_vm != null) _vm.PropertyChanged -= OnVmPropertyChanged;
        _vm = null;
        base.OnDetachedFromVisualTree(e);
    }

    /// <summary>
    /// In the result stage the name box gets focus, otherwise the instruction box; posting defers
    /// the focus call until queued work ahead of Input priority has run.
    /// </summary>
    public void FocusFirst() =>
        Dispatcher.UIThread.Post(() => (Vm?.HasResult == true ? TemplateNameBox : InstructionBox).Focus(),
            DispatcherPriority.Input);

    private void OnSheetGotFocus(object? sender, FocusChangedEventArgs e)
    {
        if (e.Source is TextBox tb) _lastText = tb;
    }

    private void OnSheetPointerReleased(object? sender, PointerReleasedEventArgs e) =>
        Dispatcher.UIThread.Post(() =>
        {
            // A click that landed in a text box already left focus there.
            if (TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() is TextBox) return;
            // The remembered box is reused only while still visible; otherwise the parent takes
            // focus.
            if (_lastText is { IsEffectivelyVisible: true } tb) tb.Focus();
            else HostPanel()?.Focus();
        }, DispatcherPriority.Input);

    private void OnVmPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(PersonaSidebarViewModel.HasResult)) return;
        // Deferring to Input priority runs the focus check after this change notification is
        // handled.
        Dispatcher.UIThread.Post(KeepFocusAfterStageChange, DispatcherPriority.Input);
    }

    // HasResult 토글로 단계가 바뀌면 포커스가 숨겨진 요소에 남을 수 있다.
    // 시트 안의 보이는 요소나 호스트 패널에 포커스가 없으면 호스트 패널로 되돌린다.
    private void KeepFocusAfterStageChange()
    {
        if (_vm == null) return;
        var host = HostPanel();
        var focused = TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() as Visual;
        if (focused is { IsEffectivelyVisible: true }
            && (this.IsVisualAncestorOf(focused) || focused == host)) return;
        // Forgets a box that the stage change hid, so a later release does not refocus it.
        if (_lastText is { IsEffectivelyVisible: false }) _lastText = null;
        host?.Focus();
    }

    /// <summary>
    /// Null when the direct visual parent is not an InputElement.
    /// </summary>
    private InputElement? HostPanel() => this.GetVisualParent() as InputElement;

    public void HandleSheetKey(KeyEventArgs e)
    {
        var vm = Vm;
        if (vm == null) return;
        if (e.Key == Key.Escape) { vm.CancelAIBuilderCommand.Execute(null); e.Handled = true; return; }
        if (e.Key == Key.Return)
        {
            if (e.Source is TextBox) return;            // 텍스트 상자 안의 Enter 는 상자에 맡긴다
            if (vm.HasResult)
            {
                if (vm.SaveGeneratedCommand.CanExecute(null)) vm.SaveGeneratedCommand.Execute(null);
            }
            else if (vm.GenerateCommand.CanExecute(null)) vm.GenerateCommand.Execute(null);
            // Enter is consumed even when the command could not execute.
            e.Handled = true;
        }
    }
}
