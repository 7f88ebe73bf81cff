/*
 * Drives the workflow screens through Avalonia's headless windows the way a user would, then
 * checks both the view models and the texts the visual tree shows. Each test opens the container
 * view over a view model taken from the program's service container. It then acts through clicks,
 * double clicks or pointer drags and settles the window before reading anything. The helper
 * openers build on each other: OpenContainer signs in and shows the container,
 * OpenNewWorkflowEditor adds a fresh workflow and finds its editor and canvas, and OpenDebugPanel
 * opens the debug window from the top bar. The sign-in flag and the shared debug log store are
 * static, so their state carries from one test to the next.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Lanrera.Avalonia.Views.Workflow;
using Lanrera.Avalonia.Views.Workflow.ChatUI;
using Lanrera.Avalonia.Views.Workflow.Editor;
using Lanrera.Avalonia.Views.Workflow.NodeUI.ModuleViews;
using Lanrera.Avalonia.Views.Workflow.Views;
using Lanrera.Windows.NetworkCanvas.Models;
using Lanrera.Windows.Views.Workflow;
using Lanrera.Windows.Views.Workflow.ViewModels;
using Lanrera.Windows.WorkflowEngine.Core;
using Lanrera.Windows.WorkflowEngine.Models;
using Lanrera.Windows.WorkflowEngine.Store;
using Xunit;
using static Lanrera.Tests.HeadlessSession;

namespace Lanrera.Tests;

/// <summary>The workflow screens open on the container's view model from the app's container and show what it holds.</summary>
public class P11WorkflowViewsTests
{
    /// <summary>
    /// Static, so the account is opened once and every later test in the class reuses it.
    /// </summary>
    private static bool _signedIn;

    /// <summary>
    /// Returns the view model, the view bound to it and the window that shows it; each caller
    /// closes that window when it finishes.
    /// </summary>
    private static async Task<(WorkflowContainerViewModel Vm, WorkflowContainerView View, Window Window)> OpenContainer()
    {
        // Workflows and sheets live in the signed-in account's file, which the start path opens for that account.
        if (!_signedIn)
        {
            await Service<WorkflowPersistenceController>().OpenAccountAsync("p11@example.com");
            // Set only after the open completes, so if the open throws, the next test tries again.
            _signedIn = true;
        }
        // The rail's GoToWorkflow shows the container on a fresh container view model from the program's host.
        var vm = Service<WorkflowContainerViewModel>();
        var view = new WorkflowContainerView { DataContext = vm };
        return (vm, view, Show(view));
    }

    /// <summary>A user's click on a shown button, or on the button around a named part (tab labels).</summary>
    private static void Click(Control part, Window window)
    {
        // A part that is not itself a Button is mapped to its nearest Button ancestor, such as the
        // Border of a tab label; a part with no such ancestor fails with a NullReferenceException
        // on the next line.
        var button = part as Button ?? part.FindAncestorOfType<Button>()!;
        // Visibility is checked up the whole tree, so a button hidden by a collapsed parent fails
        // the test instead of firing a handler no user could reach.
        Assert.True(button.IsEffectivelyVisible);
        // Click is raised directly rather than through pointer input, so hit testing and pointer
        // position play no part in it.
        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Settle(window);
    }

    [AvaloniaFact]
    public async Task Container_lists_the_workflows_and_a_row_opens_its_editor()
    {
        var (vm, view, window) = await OpenContainer();
        vm.Host.CreateNewWorkflow();
        // The id is read right after creation, while the new workflow is the selected one.
        var id = vm.Host.SelectedWorkflow!.Id;
        vm.Host.RenameSelectedWorkflow("P11 invoice triage");
        // After deselecting, the row click is what must select the workflow again, and the asserts
        // below check that it does.
        vm.Host.DeselectWorkflow();
        Settle(window);

        Click(view.FindControl<Border>("WorkflowsTabBg")!, window);
        var list = view.FindControl<ItemsControl>("WorkflowsListPanel")!;
        // Rows carry the workflow id in Tag, which finds this row even when earlier tests have
        // left other workflows in the same account.
        var row = list.GetVisualDescendants().OfType<Button>().First(b => Equals(b.Tag, id));
        Assert.Contains("P11 invoice triage", Texts(row));
        Click(row, window);

        Assert.Equal(id, vm.Host.SelectedWorkflow?.Id);
        Assert.Equal("P11 invoice triage", view.FindControl<TextBlock>("TopBarTitle")!.Text);
        // Only one editor may be in the tree once the row is opened.
        Assert.Single(view.GetVisualDescendants().OfType<WorkflowEditorView>());
        window.Close();
    }

    /// <summary>A new workflow opened in the editor, with the canvas that draws it.</summary>
    private static async Task<(WorkflowContainerViewModel Vm, WorkflowEditorView Editor, WorkflowCanvasControl Canvas, Window Window)> OpenNewWorkflowEditor()
    {
        var (vm, view, window) = await OpenContainer();
        vm.Host.CreateNewWorkflow();
        Settle(window);
        var editor = Assert.Single(view.GetVisualDescendants().OfType<WorkflowEditorView>());
        // Assert.Single both finds the editor and its canvas and checks that there is exactly one
        // of each.
        return (vm, editor, Assert.Single(editor.GetVisualDescendants().OfType<WorkflowCanvasControl>()), window);
    }

    [AvaloniaFact]
    public async Task Editor_draws_the_workflow_nodes_and_a_double_click_opens_a_node_card()
    {
        var (vm, editor, canvas, window) = await OpenNewWorkflowEditor();
        var frame = canvas.Frame!;
        var editorVm = vm.Host.ActiveEditor!;
        // Sorted names are compared with sorted titles, so the drawing order does not matter, but
        // a missing or extra node does.
        Assert.Equal(editorVm.Nodes.Select(n => n.Name).Order(), frame.Scene.Nodes.Select(n => n.Title).Order());

        var node = frame.Scene.Nodes[0];
        // Maps the node's scene position through the frame's current scale and offset into the
        // canvas control's coordinates.
        var at = new CanvasTransformTool(frame.Scale, new VectorD(frame.OffsetX, frame.OffsetY)).ToScreen(new PointD(node.X, node.Y));
        // The canvas coordinates are then converted to window coordinates, which the simulated
        // mouse uses.
        var point = canvas.TranslatePoint(new Point(at.X, at.Y), window)!.Value;
        // Two press and release pairs at one point, with no settling between them, make the double
        // click.
        for (var i = 0; i < 2; i++)
        {
            window.MouseDown(point, MouseButton.Left);
            window.MouseUp(point, MouseButton.Left);
        }
        Settle(window);

        Assert.Single(editor.GetVisualDescendants().OfType<WorkflowModuleView>());
        Assert.True(editorVm.IsNodeSelected(node.Id));
        window.Close();
    }

    [AvaloniaFact]
    public async Task A_step_dragged_from_the_palette_onto_the_link_is_inserted_into_it()
    {
        // Opening a chat collapses the palette as a saved preference; start from the expanded palette a new user sees.
        WorkflowEditorPrefs.PaletteCollapsed = false;
        var (vm, editor, canvas, window) = await OpenNewWorkflowEditor();
        var frame = canvas.Frame!;
        // A new workflow's scene is expected to hold exactly one link, and the test fails here
        // otherwise.
        var link = Assert.Single(frame.Scene.Edges);
        var t = new CanvasTransformTool(frame.Scale, new VectorD(frame.OffsetX, frame.OffsetY));
        var (a, b) = (t.ToScreen(new PointD(link.StartX, link.StartY)), t.ToScreen(new PointD(link.EndX, link.EndY)));
        // Midpoint of the link's screen ends: ends at (100, 40) and (300, 120) give (200, 80).
        var to = canvas.TranslatePoint(new Point((a.X + b.X) / 2, (a.Y + b.Y) / 2), window)!.Value;
        // Palette items carry their node type's name in Tag.
        var item = editor.GetVisualDescendants().OfType<Border>().First(x => Equals(x.Tag, nameof(WorkflowNodeType.ActionComposeMail)));
        // Presses 40 pixels in from the item's left edge, at half its height.
        var from = item.TranslatePoint(new Point(40, item.Bounds.Height / 2), window)!.Value;

        window.MouseDown(from, MouseButton.Left);
        // A short first move with the button held starts the drag from the item before the pointer
        // jumps to the link's midpoint.
        window.MouseMove(new Point(from.X + 10, from.Y), RawInputModifiers.LeftMouseButton);
        window.MouseMove(to, RawInputModifiers.LeftMouseButton);
        window.MouseUp(to, MouseButton.Left);
        Settle(window);

        var editorVm = vm.Host.ActiveEditor!;
        var added = Assert.Single(editorVm.Nodes, n => n.NodeType == WorkflowNodeType.ActionComposeMail);
        // Two connections are expected after the insert: the single link is split into one link
        // into the new step and one out of it.
        Assert.Equal(2, editorVm.Connections.Count);
        Assert.Contains(editorVm.Connections, c => c.ToNodeId == added.Id);
        Assert.Contains(editorVm.Connections, c => c.FromNodeId == added.Id);
        window.Close();
    }

    [AvaloniaFact]
    public async Task A_link_drag_cut_off_before_the_release_connects_nothing()
    {
        var (vm, _, canvas, window) = await OpenNewWorkflowEditor();
        var editorVm = vm.Host.ActiveEditor!;
        var frame = canvas.Frame!;
        var link = Assert.Single(frame.Scene.Edges);
        var t = new CanvasTransformTool(frame.Scale, new VectorD(frame.OffsetX, frame.OffsetY));
        var (a, b) = (t.ToScreen(new PointD(link.StartX, link.StartY)), t.ToScreen(new PointD(link.EndX, link.EndY)));
        // The removed link's ends, in window coordinates, become the start and end of the drag.
        var (from, to) = (canvas.TranslatePoint(new Point(a.X, a.Y), window)!.Value, canvas.TranslatePoint(new Point(b.X, b.Y), window)!.Value);
        // The link is removed only after its ends are read from the scene, leaving the two ports
        // free for the drag to connect.
        editorVm.RemoveConnection(Assert.Single(editorVm.Connections).Id);
        Settle(window);

        // The pointer is taken from the canvas (a system dialog, a focus change) while the link's end is on the port.
        EventHandler<PointerEventArgs> takeAway = (_, e) => e.Pointer.Capture(null);
        window.MouseDown(from, MouseButton.Left);
        window.MouseMove(to, RawInputModifiers.LeftMouseButton);
        // Registered with handledEventsToo so it still runs when the canvas marks the move
        // handled; it drops capture during the second move only.
        window.AddHandler(InputElement.PointerMovedEvent, takeAway, handledEventsToo: true);
        window.MouseMove(to, RawInputModifiers.LeftMouseButton);
        // Removed before the release, so the drag is ended by the loss of capture and not by the
        // release.
        window.RemoveHandler(InputElement.PointerMovedEvent, takeAway);
        window.MouseUp(to, MouseButton.Left);
        Settle(window);
        Assert.Empty(editorVm.Connections);

        // The same drag without the capture loss must connect the ports, which shows the first
        // attempt failed only because of the cut.
        window.MouseDown(from, MouseButton.Left);
        window.MouseMove(to, RawInputModifiers.LeftMouseButton);
        window.MouseUp(to, MouseButton.Left);
        Settle(window);
        Assert.Single(editorVm.Connections);
        window.Close();
    }

    [AvaloniaFact]
    public async Task A_conversation_row_opens_the_chat_panel_on_its_messages()
    {
        var (vm, view, window) = await OpenContainer();
        var conv = vm.Conversations.CreateConversation("P11 supplier follow-up");
        vm.Conversations.AppendMessage(conv.Id, new WorkflowChatMessage(ChatRole.User, "Which suppliers are late?"));
        vm.Conversations.AppendMessage(conv.Id, new WorkflowChatMessage(ChatRole.Assistant, "Two suppliers are late this week."));
        Settle(window);

        // Conversation rows carry the conversation id in Tag.
        var row = view.FindControl<ItemsControl>("IndependentList")!.GetVisualDescendants().OfType<Button>().First(b => Equals(b.Tag, conv.Id));
        Click(row, window);

        var chat = view.FindControl<WorkflowChatPanel>("ChatPanel")!;
        Assert.True(chat.IsVisible);
        var texts = Texts(chat).ToList();
        Assert.Contains(texts, t => t.Contains("Which suppliers are late?"));
        Assert.Contains(texts, t => t.Contains("Two suppliers are late this week."));
        window.Close();
    }

    [AvaloniaFact]
    public async Task A_chat_panel_shown_again_shows_the_conversation_opened_after()
    {
        var (vm, _, window) = await OpenContainer();
        // The panel is bound straight to the container's chat view model rather than reached
        // through the container view.
        var chat = new WorkflowChatPanel { DataContext = vm.Chat };
        window.Content = chat;
        Settle(window);
        // The panel leaves the window and comes back under the same view model.
        window.Content = null;
        Settle(window);
        window.Content = chat;
        Settle(window);

        // The conversation is created and loaded only after the panel has come back, so the assert
        // shows whether the re-attached panel follows later changes to the view model.
        var conv = vm.Conversations.CreateConversation("P11 shown again");
        vm.Conversations.AppendMessage(conv.Id, new WorkflowChatMessage(ChatRole.User, "Which invoices are still open?"));
        vm.Chat.LoadConversation(conv);
        Settle(window);

        Assert.Contains(Texts(chat), t => t.Contains("Which invoices are still open?"));
        window.Close();
    }

    [AvaloniaFact]
    public async Task Database_tab_shows_the_rows_of_the_workflow_sheet()
    {
        var (vm, view, window) = await OpenContainer();
        vm.Host.CreateNewWorkflow();
        // CSV text with a header row and two data rows is imported as a new sheet of the selected
        // workflow; cells such as Acme and Busan are then looked for among the database view's
        // texts.
        Service<WorkflowDataSheetStore>().ImportCsvAsNewSheet(vm.Host.SelectedWorkflow!.Id, "Supplier,City\nAcme,Seoul\nGlobex,Busan", "P11 suppliers");
        Settle(window);

        Click(view.FindControl<Border>("TabDatabaseBg")!, window);

        var db = Assert.Single(view.GetVisualDescendants().OfType<WorkflowDatabaseView>());
        var texts = Texts(db).ToList();
        Assert.Contains("Acme", texts);
        Assert.Contains("Busan", texts);
        window.Close();
    }

    /// <summary>The top bar's debug button, shown while a workflow is open, opens the debug log window.</summary>
    private static async Task<(WorkflowDebugPanel Panel, Window Window)> OpenDebugPanel()
    {
        var (vm, view, window) = await OpenContainer();
        vm.Host.CreateNewWorkflow();
        Settle(window);
        // The debug button is found by its Tag across the whole container view, and Single fails
        // if it is missing or appears twice.
        Click(view.GetVisualDescendants().OfType<Button>().Single(b => Equals(b.Tag, "debugPanel")), window);
        // The panel opens as a window of its own, so it is looked up in the desktop lifetime's
        // window list rather than inside the container view.
        var desktop = (IClassicDesktopStyleApplicationLifetime)Application.Current!.ApplicationLifetime!;
        // Last picks the newest debug window when more than one is listed.
        var panel = desktop.Windows.OfType<WorkflowDebugPanel>().Last();
        Settle(panel);
        return (panel, window);
    }

    [AvaloniaFact]
    public async Task Debug_button_opens_the_panel_on_the_logged_entries()
    {
        // The store is shared and static, so it is cleared first to keep entries from other tests
        // out of the panel.
        WorkflowDebugLogStore.Shared.Clear();
        WorkflowDebugLogStore.Shared.Append(new WorkflowDebugEntry("node-p11-debug", "aiRequest", "prompt", "reply", 42, DateTime.UtcNow));
        var (panel, window) = await OpenDebugPanel();

        var texts = Texts(panel).ToList();
        // The panel shows the node id "node-p11-debug" as "node-p11…" and the entry's 42 as
        // "42ms".
        Assert.Contains("node-p11…", texts);
        Assert.Contains("aiRequest", texts);
        Assert.Contains("42ms", texts);
        // The debug window is closed on its own, apart from the container window.
        panel.Close();
        window.Close();
    }

    [AvaloniaFact]
    public async Task Debug_phase_chip_keeps_only_the_entries_of_that_phase()
    {
        WorkflowDebugLogStore.Shared.Clear();
        WorkflowDebugLogStore.Shared.Append(new WorkflowDebugEntry("node-ai", "aiRequest", "", "", 11, DateTime.UtcNow));
        WorkflowDebugLogStore.Shared.Append(new WorkflowDebugEntry("node-tool", "toolExecution", "", "", 22, DateTime.UtcNow));
        var (panel, window) = await OpenDebugPanel();

        // Filter chips carry their phase name in Tag.
        var chip = panel.FindControl<ItemsControl>("FilterBar")!.GetVisualDescendants().OfType<Button>().Single(b => Equals(b.Tag, "toolExecution"));
        // Passing the panel makes Click settle the debug window, where the chip lives.
        Click(chip, panel);

        // Texts are read from the entry list only, so the durations checked come from the entries
        // the filter kept.
        var texts = Texts(panel.FindControl<ItemsControl>("EntryList")!).ToList();
        Assert.Contains("22ms", texts);
        Assert.DoesNotContain("11ms", texts);
        panel.Close();
        window.Close();
    }
}
