/*
 * Registers value converters and a card-text data template in this card's own resource dictionary,
 * so the card's bindings and templates can find them by key.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Lanrera.Avalonia.Converters;
using Lanrera.Avalonia.Views.Insights.Charts;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Views.Insights;
using Avalonia.Layout;

namespace Lanrera.Avalonia.Views.Insights;

public partial class InsightSectionCardView : UserControl
{
    private void AddCardResources()
    {
        // Each key can be added once, so this runs once per card instance.
        Resources.Add("ArgbBrushConverter", new ArgbBrushConverter());
        Resources.Add("ArgbColorConverter", new Charts.ArgbColorConverter());
        Resources.Add("OptionalArgbBrushConverter", new OptionalArgbBrushConverter());
        Resources.Add("CardLayoutConverter", new CardLayoutConverter());
        Resources.Add("CardWeightConverter", new CardWeightConverter());
        // Both lambda arguments are ignored, so every CardText item gets a freshly built section
        // title.
        Resources.Add("CardTextTemplate", new FuncDataTemplate<CardText>((_, _) => BuildSectionTitle()));
    }
}
