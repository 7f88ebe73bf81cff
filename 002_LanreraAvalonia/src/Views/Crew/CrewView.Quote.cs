using Avalonia;
using Avalonia.Controls;

namespace Lanrera.Avalonia.Views.Crew;

public partial class CrewView
{
    /// <summary>A Markdown "&gt; " line: the paragraph indented behind a thin bar.</summary>
    private Control Quote(string content) => new Border
    {
        BorderThickness = new Thickness(3, 0, 0, 0),
        BorderBrush = ThemeBrush("LanreraBorderBrush"),
        Padding = new Thickness(8, 0, 0, 0),
        Margin = new Thickness(0, 2, 0, 2),
        Child = InlineParagraph(content),
    };
}
