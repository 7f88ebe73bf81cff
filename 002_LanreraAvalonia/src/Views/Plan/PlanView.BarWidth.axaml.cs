/*
 * Sets a bar's Width once from the first double assigned to its Tag, through a property-change
 * handler that removes itself.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using Lanrera.Windows.Views.Plan;

namespace Lanrera.Avalonia.Views.Plan;

public partial class PlanView : UserControl
{
    private static void ApplyWidthFromTag(Border bar)
    {
        void OnTagChanged(object? s, AvaloniaPropertyChangedEventArgs args)
        {
            if (args.Property != Control.TagProperty || args.NewValue is not double width)
                return;
            // Unsubscribing makes this one-shot, so later Tag changes leave Width alone;
            // non-double Tags keep waiting.
            bar.PropertyChanged -= OnTagChanged;
            bar.Width = width;
        }

        bar.PropertyChanged += OnTagChanged;
    }
}
