/*
 * Makes a Button look like a text link, keeping Button's theme styles but clearing its chrome and
 * taking the accent brush for text.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace Lanrera.Avalonia.Controls;

/// <summary>A button drawn as a text link: no chrome, accent text, hand cursor.</summary>
public class LanreraLinkButton : Button
{
    /// <summary>
    /// Without this, theme styles keyed to Button would not match this subclass.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(Button);

    public LanreraLinkButton()
    {
        Background = Brushes.Transparent;
        BorderThickness = new global::Avalonia.Thickness(0);
        Padding = new global::Avalonia.Thickness(0);
        Cursor = new Cursor(StandardCursorType.Hand);
        VerticalAlignment = VerticalAlignment.Center;
        // Follows later changes to the resource.
        this.Bind(ForegroundProperty, this.GetResourceObservable("LanreraAccentBrush"));
    }
}
