using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Lanrera.Avalonia.Views.NetworkCanvas;
using Lanrera.Windows.NetworkCanvas;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Views.NetworkCanvas;
using Xunit;
using static Lanrera.Tests.HeadlessSession;

namespace Lanrera.Tests;

/// <summary>The canvas tutorial's AI organisation step ends in its exit prompt when nothing comes back to propose.</summary>
public class P13aNetworkTutorialPromptTests
{
    [AvaloniaFact]
    public void Tutorial_org_step_with_nothing_to_propose_offers_the_exit_prompt()
    {
        var tutorial = CanvasTutorialStateManager.Shared;
        var wasCompleted = tutorial.Phase == CanvasTutorialPhase.Completed;
        var previous = UserPrompt.Presenter;
        var vm = Service<NetworkCanvasViewModel>();
        var exitLabels = vm.ExitPromptChoices.Select(c => c.Label).ToList();
        var asked = 0;
        // Offline there is no consent to send contacts, so the request comes back empty; the user stays on the canvas.
        UserPrompt.Presenter = (_, _, choices, _) =>
        {
            if (!choices.Select(c => c.Label).SequenceEqual(exitLabels)) return 0;
            asked++;
            return 1;
        };
        var window = Show(new NetworkCanvasView { DataContext = vm });
        try
        {
            tutorial.ResetTutorialPhase(preserveCompletion: false);
            vm.StartTutorial();
            for (var i = 0; i < 100 && asked == 0; i++)
            {
                Settle(window);
                Thread.Sleep(50);
            }

            Assert.NotEqual(0, asked); // once for each canvas view on the model (the main window may hold one too)
            Assert.Equal(CanvasTutorialPhase.CanvasExplore, tutorial.Phase);
            Assert.True(tutorial.HasRequestedOrgSuggestion);
        }
        finally
        {
            UserPrompt.Presenter = previous;
            tutorial.ResetTutorialPhase(preserveCompletion: wasCompleted);
            Dispatcher.UIThread.RunJobs();
            window.Close();
        }
    }
}
