using Avalonia.Controls.Primitives;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Lanrera.Avalonia.Views.Plan;
using Lanrera.Windows.Views.Plan;
using Xunit;
using static Lanrera.Tests.HeadlessSession;

namespace Lanrera.Tests;

/// <summary>The plan screen on the program's own view model: its tiers, the current plan and the billing switch.</summary>
public class P13PlanTests
{
    [AvaloniaFact]
    public void Plan_shows_tiers_current_plan_and_switches_billing()
    {
        var vm = Service<PlanViewModel>();
        var view = new PlanView { DataContext = vm };
        var window = Show(view);

        var texts = Texts(view).ToList();
        Assert.Contains(vm.CurrentPlanText, texts);
        Assert.Contains(vm.CurrentTierName, texts);
        Assert.All(vm.Tiers, t => Assert.Contains(t.Name, texts));
        Assert.All(vm.Tiers, t => Assert.Contains(t.Tagline, texts));
        Assert.Contains(vm.FreeLabel, texts);
        Assert.Contains(vm.TeamLabel, texts);

        // The billing switch is bound two-way to IsAnnual: flipping it shows the Pro card's other price.
        bool annual = vm.IsAnnual;
        var pro = vm.Tiers.Single(t => t.IsPro);
        string price = pro.PriceText;
        var toggle = Assert.Single(view.GetVisualDescendants().OfType<ToggleButton>());
        toggle.IsChecked = !annual;
        Settle(window);
        Assert.Equal(!annual, vm.IsAnnual);
        Assert.NotEqual(price, pro.PriceText);
        Assert.Contains(pro.PriceText, Texts(view));

        vm.IsAnnual = annual;
        window.Close();
    }
}
