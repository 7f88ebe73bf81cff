/*
 * Maps an agent progress phase to its localized label; the Execute phase shows the current step
 * title instead, and falls back to a generic running label when that title is null or empty.
 */
using Lanrera.Windows.Views.Workflow.SettingsPanels;

namespace Lanrera.Windows.Views.Workflow.ViewModels;

public static class AgentPhaseLabelTool
{
    public static string Label(AgentProgressViewModel.Phase phase, string stepTitle)
    {
        // Any phase value outside the four listed falls through to null, so a caller can receive
        // null here.
        return phase switch
        {
            AgentProgressViewModel.Phase.Assess => WorkflowLocalizer.L("wf.agent.phase.assess"),
            AgentProgressViewModel.Phase.Plan => WorkflowLocalizer.L("wf.agent.phase.plan"),
            AgentProgressViewModel.Phase.Execute => string.IsNullOrEmpty(stepTitle) ? WorkflowLocalizer.L("agent.running") : stepTitle,
            AgentProgressViewModel.Phase.Reflect => WorkflowLocalizer.L("wf.agent.phase.reflect"),
            _ => null
        };
    }
}
