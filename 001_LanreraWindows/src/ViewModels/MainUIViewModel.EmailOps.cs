/*
 * Re-raises change notifications for the empty-state and load-error properties whenever the
 * loading flag changes.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using Lanrera.Windows.EmailLogic;
using Lanrera.Windows.Models;
namespace Lanrera.Windows.ViewModels;

public partial class MainUIViewModel
{
    /// <summary>
    /// The MVVM toolkit calls this hook after IsLoading takes its new value.
    /// </summary>
    partial void OnIsLoadingChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowEmptyState));
        OnPropertyChanged(nameof(ShowLoadErrorState));
    }
}
