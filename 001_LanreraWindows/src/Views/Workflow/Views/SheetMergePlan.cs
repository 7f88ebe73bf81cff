using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Material.Icons;
using Lanrera.Windows.WorkflowEngine.Core.ValueTypes;
using Lang = Lanrera.Windows.Resources.Localization.Strings;

namespace Lanrera.Windows.Views.Workflow.Views;

/// <summary>
/// WarningBody is shown only when the compared workflows differ; IsIdentical lets the merge be
/// skipped.
/// </summary>
public sealed record SheetMergePlan(
    bool                          IsIdentical,
    string                        WarningBody);
