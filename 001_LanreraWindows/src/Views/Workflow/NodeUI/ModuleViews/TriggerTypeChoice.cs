/*
 * Holds one trigger-type option for display plus its apply action.
 */
namespace Lanrera.Windows.Views.Workflow.NodeUI.ModuleViews;

internal sealed record TriggerTypeChoice(string Label, string Icon, bool IsSelected, Action Apply);
