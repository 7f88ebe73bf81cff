/*
 * Holds the address typed for a new monitored account, which AddAccount trims, checks and clears
 * only after a successful add.
 */
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.Views.Crew;

public partial class CrewViewModel : ObservableObject
{
    [ObservableProperty]
    private string _newAccountEmail = string.Empty;
}
