using Avalonia.Controls;

namespace Lanrera.Avalonia.Views.Insights;

/// <summary>
/// Code-behind is empty; all cells bind reflectively to Data.Entity in the XAML.
/// </summary>
public partial class InsightCrossTableListView : UserControl;
