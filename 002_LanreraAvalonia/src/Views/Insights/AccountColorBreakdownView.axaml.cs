using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Lanrera.Avalonia.Views.Insights;

/// <summary>
/// Detected-category color-mix visualizations.
/// </summary>
public partial class AccountColorBreakdownView : UserControl
{
}
