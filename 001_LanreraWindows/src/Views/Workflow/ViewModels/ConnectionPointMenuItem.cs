namespace Lanrera.Windows.Views.Workflow.ViewModels;

/// <summary>
/// One row in the output circle's connection context menu.
/// </summary>
public sealed record ConnectionPointMenuItem(
    string                Label,
    string                Icon,
    bool                  IsDestructive,
    bool                  DividerBefore,
    ConnectionPointAction Action);
