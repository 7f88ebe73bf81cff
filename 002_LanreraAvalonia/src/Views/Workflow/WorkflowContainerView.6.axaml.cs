/*
 * Hosts a workflow runner taken from the view model, built entirely in code, and sends the user
 * back to the daily focus screen when the runner ends. Setting the data context calls StartRunner,
 * which starts runner.Run on the thread pool and starts a second task that polls the runner every
 * 500 ms, copying its status and, where present, its active executor and state id into the view
 * model on the UI thread. When the run task completes, the main window switches to DAILY_FOCUS
 * through the shell view model's command, or its content is replaced with a view built here. Text
 * typed and submitted with Return goes to the runner's ResumeWith delegate if one is set,
 * otherwise to NudgeWithText. The mic button acts only for a LocalWorkflowRunner.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Lanrera.Windows.Views.Workflow;

namespace Lanrera.Avalonia.Views.Workflow;

/// <summary>
/// Duck-typing container view for the abstract IWorkflowRunner contract.
/// Returns to <see cref="DailyFocusView"/> when the runner finishes.
/// </summary>
public class WorkflowContainerView : UserControl
{
    /// <summary>
    /// Typed as object and set by StartRunner; OnMicClicked pattern-matches it against
    /// LocalWorkflowRunner.
    /// </summary>
    private object? _runner;
    /// <summary>
    /// The polling loop reads this field on every pass and stops once the task it refers to has
    /// completed.
    /// </summary>
    private Task? _runTask;
    private readonly Button _micButton;
    private readonly TextBlock _micLabel;
    private readonly TextBox _inputBox;

    public WorkflowContainerView()
    {
        // ── Mic button ────────────────────────────────────────────────────────
        _micButton = new Button
        {
            Content = "Say something…",
            HorizontalAlignment = HorizontalAlignment.Center,
            CornerRadius = new CornerRadius(24),
            Padding = new Thickness(20, 10),
            MinHeight = 0,
            MinWidth = 0,
        };
        _micLabel = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center };
        // Click handlers cannot await, so the task is discarded and the handler returns at once.
        _micButton.Click += (_, _) => _ = OnMicClicked();

        // ── Text input box ────────────────────────────────────────────────────
        _inputBox = new TextBox { Height = 0 };
        _inputBox.KeyDown += OnInputKeyDown;

        // ── Conversation log (most recent first) ──────────────────────────────
        var items = new global::Avalonia.Controls.ItemsControl { Margin = new Thickness(0, 4, 0, 0) };
        // Each ConversationEntry becomes a wrapping 12pt TextBlock whose text and colour are bound
        // to the entry's Text and IsUser.
        items.ItemTemplate = new global::Avalonia.Markup.Xaml.Templates.DataTemplate
        {
            DataType = typeof(WorkflowContainerViewModel.ConversationEntry),
            Content = new Func<IServiceProvider?, object?>(sp =>
            {
                var block = new TextBlock
                {
                    TextWrapping = global::Avalonia.Media.TextWrapping.Wrap,
                    FontSize = 12,
                };
                block.Bind(TextBlock.TextProperty,
                    new global::Avalonia.Data.Binding(nameof(WorkflowContainerViewModel.ConversationEntry.Text)));
                block.Bind(TextBlock.ForegroundProperty,
                    new global::Avalonia.Data.Binding(nameof(WorkflowContainerViewModel.ConversationEntry.IsUser))
                    {
                        // IsUser true gives white at alpha 220, false gives alpha 160, so the
                        // user's lines look brighter than the runner's.
                        Converter = new global::Avalonia.Data.Converters.FuncValueConverter<bool, IBrush>(u => u
                            ? new SolidColorBrush(Color.FromArgb(220, 255, 255, 255))
                            : new SolidColorBrush(Color.FromArgb(160, 255, 255, 255))),
                    });
                return new global::Avalonia.Controls.Templates.TemplateResult<Control>(
                    block, new global::Avalonia.Controls.NameScope());
            }),
        };
        // Conversation is resolved against the data context this control inherits.
        items.Bind(global::Avalonia.Controls.ItemsControl.ItemsSourceProperty,
            new global::Avalonia.Data.Binding(nameof(WorkflowContainerViewModel.Conversation)));

        var scroll = new global::Avalonia.Controls.ScrollViewer
        {
            // Past 220 pixels the log scrolls rather than growing the view.
            MaxHeight = 220,
            Margin = new Thickness(0, 8, 0, 0),
            Content = items,
        };

        // ── Layout: mic → label → input → log ────────────────────────────────
        var stack = new StackPanel
        {
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        stack.Children.Add(_micButton);
        stack.Children.Add(_micLabel);
        stack.Children.Add(_inputBox);
        stack.Children.Add(scroll);
        this.Content = stack;
    }

    private void OnInputKeyDown(object? sender, KeyEventArgs e)
    {
        // Other keys are left unhandled and reach the text box as usual.
        if (e.Key != global::Avalonia.Input.Key.Return) return;
        var text = _inputBox.Text?.Trim();
        // Whitespace-only input trims to empty and is ignored, leaving the box text and the key
        // event untouched.
        if (string.IsNullOrEmpty(text)) return;
        _inputBox.Text = string.Empty;
        e.Handled = true;

        if (DataContext is WorkflowContainerViewModel { Runner: { } runner })
        {
            // Check if the runner is suspended — if so, unblock it with this text
            var resumeProp = runner.GetType().GetProperty("ResumeWith");
            if (resumeProp?.GetValue(runner) is Action<string> resumeAction)
                _ = Task.Run(() => resumeAction(text));
            else
                runner.NudgeWithText(text);
        }
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        // Every data context change tries to start a runner; contexts without a runner return
        // early in StartRunner.
        base.OnDataContextChanged(e);
        StartRunner();
    }

    private void StartRunner()
    {
        if (DataContext is not WorkflowContainerViewModel { Runner: { } runner }) return;
        _runner = runner;
        var vm = (WorkflowContainerViewModel)DataContext;
        // Runs on the thread pool; this task's completion is what ends the polling loop below.
        _runTask = Task.Run(() => runner.Run());

        // Check if the runner has the extended properties (LocalWorkflowRunner)
        var executorProp = runner.GetType().GetProperty("ActiveExecutor");
        var stateIdProp = runner.GetType().GetProperty("ActiveWorkflowStateId");
        // Reflection lookups happen once per start; these flags decide which optional values are
        // read on each pass.
        var executorActive = executorProp != null;
        var stateIdActive = stateIdProp != null;

        _ = Task.Run(async () =>
        {
            while (!_runTask.IsCompleted)
            {
                var status = runner.CurrentStatus;
                string? activeExec = null;
                string? activeState = null;

                // A getter that throws leaves the value null, which then displays as empty text.
                if (executorActive) { try { activeExec = executorProp!.GetValue(runner) as string; } catch { } }
                if (stateIdActive) { try { activeState = stateIdProp!.GetValue(runner) as string; } catch { } }

                // View-model properties are set on the UI thread; awaiting the dispatch finishes
                // this pass's update before the delay starts.
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    if (executorActive)
                    {
                        vm.ActiveExecutorText = string.IsNullOrEmpty(activeExec) ? "" : activeExec;
                        // A null or empty executor name clears the text and hides the executor
                        // display.
                        vm.ActiveExecutorVisibility = string.IsNullOrEmpty(activeExec) ? false : true;
                    }
                    if (stateIdActive)
                        vm.ActiveStateText = string.IsNullOrEmpty(activeState) ? "" : activeState;
                    // A null or empty status is shown as "…".
                    vm.CurrentStatusText = string.IsNullOrEmpty(status) ? "…" : status;
                });

                // Completion of the run is therefore noticed up to about 500 ms late.
                await Task.Delay(500);
            }

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // Outside a classic desktop lifetime, or with no main window, nothing happens
                // after the run ends.
                if (Application.Current?.ApplicationLifetime
                    is IClassicDesktopStyleApplicationLifetime { MainWindow: { } mw })
                {
                    // Navigation goes through the shell view model when the window has one;
                    // otherwise the window content is replaced directly.
                    if (mw.DataContext is Lanrera.Avalonia.ViewModels.MainWindowViewModel shellVm)
                        shellVm.NavigateCommand.Execute("DAILY_FOCUS");
                    else
                        mw.Content = CreateDailyFocusApolloView();
                }
            });
        });
    }

    private async Task OnMicClicked()
    {
        // Runners of any other type make the mic button do nothing.
        if (_runner is Lanrera.Windows.Services.LocalWorkflowRunner runner)
            await runner.ListenAndActivate();
    }

    private static global::Avalonia.Controls.Control CreateDailyFocusApolloView()
    {
        var button = new global::Avalonia.Controls.Button
        {
            Content = "Start Daily Focus",
            HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Center,
        };
        // The command is resolved by name against whatever data context the button inherits once
        // it is placed in the window.
        button.Bind(global::Avalonia.Controls.Button.CommandProperty,
            new global::Avalonia.Data.Binding("StartDailyFocusCommand"));

        var stack = new global::Avalonia.Controls.StackPanel
        {
            Spacing = 8,
            HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Center,
            VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
        };
        stack.Children.Add(new global::Avalonia.Controls.TextBlock
        {
            Text = "Owlia: Apollo",
            Foreground = new global::Avalonia.Media.SolidColorBrush(global::Avalonia.Media.Color.FromArgb(255, 210, 215, 230)),
            FontSize = 16,
            HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Center,
        });
        stack.Children.Add(button);

        var border = new global::Avalonia.Controls.Border
        {
            Background = new global::Avalonia.Media.SolidColorBrush(global::Avalonia.Media.Color.FromArgb(235, 34, 46, 65)),
            BorderBrush = new global::Avalonia.Media.SolidColorBrush(global::Avalonia.Media.Color.FromArgb(255, 90, 130, 255)),
            BorderThickness = new global::Avalonia.Thickness(1),
            CornerRadius = new global::Avalonia.CornerRadius(12),
            Padding = new global::Avalonia.Thickness(24),
            MaxWidth = 420,
            Child = stack,
        };

        // The card above becomes the Header of a HoldFlowView built from DailyFocus.Content and
        // the shared BlockerViewModel instance.
        return new Lanrera.Avalonia.Controls.HoldFlowView(
            Lanrera.Systems.HoldFlow.DailyFocus.Content,
            Lanrera.Avalonia.ViewModels.BlockerViewModel.Instance)
        {
            Header = border,
        };
    }
}
