using Avalonia;
using Avalonia.Controls;

namespace Lanrera.Avalonia.Views.Insights;

#nullable enable

/// <summary>
/// One expanded insight row with its drill-down content.
/// </summary>
public partial class InsightDrilldownView : UserControl
{
    #region Constructor

    #endregion
}
