/*
 * Immutable menu entry that pairs label and symbol text with a parameterless Apply callback.
 */
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Material.Icons;

namespace Lanrera.Windows.Views.Workflow.Views;

public sealed record SheetMenuItem(
    string                        Label,
    string                        Symbol,
    System.Action                 Apply);
