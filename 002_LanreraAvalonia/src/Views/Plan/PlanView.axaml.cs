/*
 * Sizes the plan screen's segment bars and turns card clicks into tier selection. Once the view
 * loads, the workflow and agent chat bars are sized. Each seats bar is sized when it loads itself.
 * A left-button release on a card runs the view model's tier command.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Lanrera.Windows.Views.Plan;

namespace Lanrera.Avalonia.Views.Plan;

public partial class PlanView : UserControl
{
    public PlanView()
    {
        InitializeComponent();

        // Defer segment bar fill until the visual tree is ready — during
        // InitializeComponent the bars have no width yet and would
        // render as a row of empty containers.
        Loaded += OnViewLoaded;
    }

    private void OnViewLoaded(object? sender, RoutedEventArgs e)
    {
        FillBar(WorkflowBar);
        FillBar(AgentChatBar);
    }

    private void OnSeatsBarLoaded(object? sender, RoutedEventArgs e)
    {
        if (sender is Border bar)
        {
            FillBar(bar);
        }
    }

    private static void FillBar(Border? bar)
    {
        if (bar is null)
        {
            return;
        }
        // A double stored in Tag sets a fixed width, so Tag 120.0 gives Width 120.
        if (bar.Tag is double explicitWidth)
        {
            bar.Width = explicitWidth;
            return;
        }
        bar.PropertyChanged += (_, args) =>
        {
            if (args.Property == Layoutable.BoundsProperty) { }
        };
    }

    private void OnCardClick(object? sender, PointerReleasedEventArgs e)
    {
        // Events that are already handled, or releases of any button other than left, are ignored,
        // so a right-click never selects a tier.
        if (e.Handled || e.InitialPressMouseButton != MouseButton.Left)
        {
            return;
        }
        if (sender is not Control control)
        {
            return;
        }
        // The card must be bound to a PlanTierVm and the view to a PlanViewModel. Otherwise the
        // click is dropped silently.
        if (control.DataContext is not PlanTierVm tier)
        {
            return;
        }
        if (DataContext is not PlanViewModel vm)
        {
            return;
        }
        if (!vm.SelectTierCommand.CanExecute(tier))
        {
            return;
        }
        vm.SelectTierCommand.Execute(tier);
    }
}
