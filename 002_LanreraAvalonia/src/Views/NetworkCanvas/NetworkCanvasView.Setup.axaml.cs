/*
 * Prepares the network canvas when the view enters the visual tree. It wires view-model events and
 * tutorial hooks, loads data only if the model holds no nodes and is not already loading, and then
 * lays out the canvas and runs the follow-up steps. It also handles dropping dragged account IDs
 * onto an organization card by turning them into a selection and assigning it to that
 * organization. Static helpers build the canvas's shared resources, including brushes that follow
 * the LanreraAccent resource.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Lanrera.Avalonia.Converters;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Views.NetworkCanvas;
using Serilog;

namespace Lanrera.Avalonia.Views.NetworkCanvas;

/// <summary>
/// 네트워크 뷰 — 하나의 무한 캔버스에 조직·연락처 노드를 배치한다.
/// </summary>
public partial class NetworkCanvasView : UserControl
{
    /// <summary>
    /// 뷰가 화면에 올라간 직후 VM 배선·튜토리얼 훅을 걸고, 비어 있으면 데이터를 읽은 뒤 배치한다.
    /// </summary>
    private async void OnViewAttached(object? sender, VisualTreeAttachmentEventArgs e)
    {
        // Because the handler is async void, this catch keeps an exception from reaching the
        // dispatcher; every step after the failing one is skipped.
        try
        {
            if (Vm is { } vm)
            {
                // Keeps a reference to the model whose events were attached here.
                _hookedVm = vm;
                AttachVmEvents(vm);
            }

            AttachMailWindowActive();

            // ── 튜토리얼 단계 훅 ─────────────────────────────────
            if (Vm is { } vm2)
            {
                // Removing before adding leaves exactly one subscription even when the view is
                // attached more than once.
                vm2.TutorialPhaseChanged -= OnTutorialPhaseChanged;
                vm2.TutorialPhaseChanged += OnTutorialPhaseChanged;
                vm2.SubscribeTutorial();
            }
            HookNetworkTour();

            // Loading runs only when both node collections are empty and no load is in progress,
            // so an already populated model is reused as is.
            if (Vm is { } vm3
                && vm3.AllContactNodes.Count is 0
                && vm3.OrganizationNodes.Count is 0
                && !vm3.IsLoading)
            {
                // ConfigureAwait(true) resumes on the captured UI context, so the layout steps
                // below continue there.
                await vm3.LoadDataAsync().ConfigureAwait(true);
            }

            // Runs after the optional load, so the layout sees any nodes it loaded.
            Repack(initial: true);
            AnimateSelectionBar();
            ScheduleMailPoolRefresh();
            ApplyTutorialPhase();
            if (Vm is { IsStuckAfterOrgSuggestion: true } vm4)
            {
                // Posting defers the exit prompt until the current setup pass has finished.
                Dispatcher.UIThread.Post(vm4.PresentExitPrompt);
            }

            Vm?.ClearOpenedMailOnEnter();

            HookBackNav();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[NetworkCanvasView] 화면 준비 실패 — 남은 준비를 건너뛴다");
        }
    }

    private async void OnWorldCardDrop(object? sender, DragEventArgs e)
    {
        (sender as Border)?.Classes.Remove("dropTarget");
        var vm = Vm;
        // Drops without the organization format are ignored and left unhandled.
        if (vm == null || !e.DataTransfer.Contains(OrgDropFormat)) return;

        var cardItem = (sender as Control)?.DataContext as OrganizationCardItem;
        if (cardItem == null) return;

        // A missing payload becomes an empty string, which splits to no IDs and returns early;
        // "a\n\nb" yields two IDs because empty entries are removed.
        var payload = e.DataTransfer.TryGetValue(OrgDropFormat) ?? string.Empty;
        // 끌어 온 계정 ID(개행 구분)를 선택으로 바꾼 뒤 조직에 배정한다.
        var ids = payload.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        if (ids.Length == 0) return;

        // Because additive is false, any existing selection is replaced and only the dropped
        // accounts are assigned.
        vm.Workspace.Select(ids, additive: false);
        try
        {
            await vm.Workspace.AssignSelectionToOrganizationAsync(cardItem.Id).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            // The failure is logged and shown as a banner instead of being thrown, since nothing
            // awaits this handler.
            Log.Error(ex, "[네트워크캔버스] 조직 드롭 배정 실패 org={Org} 대상={N}명",
                cardItem.Id, ids.Length);
            UserNotice.Banner(AppCopy.L("network.actionFailed"),
                AppCopy.L("network.orgDropFailedBody"));
        }

        // Reached only after a drop has been processed; every early return leaves the event
        // unhandled.
        e.Handled = true;
    }

    /// <summary>캔버스 공용 리소스(강조 브러시·색 브러시·변환기·프레젠터 템플릿)를 선언 순서대로 만든다.</summary>
    private static List<object> CreateCanvasResources(Control host)
    {
        // The entries carry no keys, so any code that reads them by position depends on this
        // order, and inserting or removing an entry shifts every later index.
        return new List<object>
        {
            CreateAccentBrush(host, 0.05),
            new SolidColorBrush(Color.FromUInt32(0xFFF1F1F1)),
            new SolidColorBrush(Color.FromUInt32(0xFFD4D4D4)),
            new SolidColorBrush(Color.FromUInt32(0xFFF4F4F4)),
            new SolidColorBrush(Color.FromUInt32(0xFFF5F5F5)),
            new SolidColorBrush(Color.FromUInt32(0xB4000000)),
            new SolidColorBrush(Color.FromUInt32(0x37000000)),
            CreateAccentBrush(host, 0.08),
            new SolidColorBrush(Color.FromUInt32(0xFF24242B)),
            new SolidColorBrush(Color.FromUInt32(0xFF1F1F21)),
            new SolidColorBrush(Color.FromUInt32(0xFF212124)),
            new SolidColorBrush(Color.FromUInt32(0xFF25252C)),
            new SolidColorBrush(Color.FromUInt32(0xBFFFFFFF)),
            new SolidColorBrush(Color.FromUInt32(0x36FFFFFF)),
            new ArgbBrushConverter(),
            new Workflow.HexBrushConverter(),
            new IconKeyGeometryConverter(),
            CreateAccentBrush(host, 0.1),
            CreateAccentBrush(host, 0.5),
            CreateAccentBrush(host, 0.7),
            new SolidColorBrush(Color.FromUInt32(0x59000000)),
            CreateAccentBrush(host, 0.12),
            new SolidColorBrush(Color.FromUInt32(0xFFF7F9FA)),
            new SolidColorBrush(Color.FromUInt32(0xFFFFFFFF)),
            new SolidColorBrush(Color.FromUInt32(0x14000000)),
            new SolidColorBrush(Color.FromUInt32(0xD9000000)),
            new SolidColorBrush(Color.FromUInt32(0x73000000)),
            new SolidColorBrush(Color.FromUInt32(0x14000000)),
            new SolidColorBrush(Color.FromUInt32(0x23000000)),
            new SolidColorBrush(Color.FromUInt32(0x09000000)),
            new SolidColorBrush(Color.FromUInt32(0x3A000000)),
            CreatePresenterTemplate("ActionPresenter", HorizontalAlignment.Center),
            CreatePresenterTemplate("MenuPresenter", HorizontalAlignment.Left),
        };
    }

    /// <summary>강조색(LanreraAccent)을 동적으로 따르는 반투명 브러시.</summary>
    private static SolidColorBrush CreateAccentBrush(Control host, double opacity)
    {
        // The opacity stays fixed while the color tracks the resource, so a change to the accent
        // keeps each brush's transparency.
        var brush = new SolidColorBrush { Opacity = opacity };
        // The lookup starts from the host control, so the color is whatever LanreraAccent resolves
        // to from that control's place in the tree.
        brush.Bind(SolidColorBrush.ColorProperty, host.GetResourceObservable("LanreraAccent"));
        return brush;
    }

    /// <summary>배경·여백·내용을 템플릿에서 받아 세로 가운데로 놓는 프레젠터 템플릿.</summary>
    private static IControlTemplate CreatePresenterTemplate(string name, HorizontalAlignment horizontal)
    {
        return new FuncControlTemplate<TemplatedControl>((owner, scope) =>
        {
            var presenter = new ContentPresenter { Name = name };
            presenter.Bind(ContentPresenter.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
            presenter.Bind(ContentPresenter.PaddingProperty, new TemplateBinding(TemplatedControl.PaddingProperty));
            presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
            // Setting at template priority lets a local value on the presenter still take
            // precedence.
            presenter.SetValue(ContentPresenter.HorizontalContentAlignmentProperty, horizontal, BindingPriority.Template);
            presenter.SetValue(ContentPresenter.VerticalContentAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);
            // Registering the presenter in the template's name scope lets it be found by name,
            // such as ActionPresenter or MenuPresenter.
            presenter.RegisterInNameScope(scope);
            return presenter;
        });
    }
}
