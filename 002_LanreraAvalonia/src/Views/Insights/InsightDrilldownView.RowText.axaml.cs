/*
 * Builds one row's TextBlock, with its text bound to a DataContext property path and its
 * foreground tracking a named brush resource.
 */
using Microsoft.Extensions.DependencyInjection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Lanrera.Avalonia.Controls;
using Lanrera.Avalonia.Services;
using Lanrera.Windows.Views.Insights;

namespace Lanrera.Avalonia.Views.Insights;

public partial class InsightDrilldownView : UserControl
{

    private static TextBlock CreateRowText(string path, double fontSize, FontWeight? fontWeight, string brushKey, bool trimmed)
    {
        var text = new TextBlock { FontSize = fontSize };
        // A null weight keeps the TextBlock's inherited default.
        if (fontWeight.HasValue)
        {
            text.FontWeight = fontWeight.Value;
        }
        if (trimmed)
        {
            // Text too long for the row ends in an ellipsis at a character boundary.
            text.TextTrimming = TextTrimming.CharacterEllipsis;
        }
        text.Bind(TextBlock.TextProperty, new Binding(path));
        // The resource observable pushes a new value whenever the keyed resource changes, so the
        // brush follows theme switches.
        text.Bind(TextBlock.ForegroundProperty, text.GetResourceObservable(brushKey));
        return text;
    }
}
