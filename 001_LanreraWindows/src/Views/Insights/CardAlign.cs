namespace Lanrera.Windows.Views.Insights;

/// <summary>Horizontal placement of a card line's pieces inside the line.</summary>
public enum CardAlign
{
    Start,
    Center,
    End,
}
