/*
 * Immutable record of two values: an IsIdentical flag and a WarningBody string.
 */
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Material.Icons;

namespace Lanrera.Windows.Views.Workflow.Views;

public sealed record SheetMergePlan(
    bool                          IsIdentical,
    string                        WarningBody);
