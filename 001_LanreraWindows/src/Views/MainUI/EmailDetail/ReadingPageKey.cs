namespace Lanrera.Windows.Views.MainUI.EmailDetail;

/// <summary>A page key relayed from the reading pane's web view (bare keys and the action letters).</summary>
public enum ReadingPageKey
{
    Left,
    Right,
    Enter,
    Escape,
    Delete,
    D,
    A,
    V,
    F,
    S,
    R,
    C,
}
