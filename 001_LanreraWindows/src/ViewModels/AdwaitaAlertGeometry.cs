namespace Lanrera.Windows.ViewModels;

/// <summary>
/// The geometry verdict for one button: declared natural width and ideal
/// visual role.
/// </summary>
public readonly record struct AlertButtonSpec(double LabelWidth, PromptRole Role);

/// <summary>
/// One button's plan: which input, which fill the button wears, and its
/// rectangle.
/// </summary>
public sealed record AlertButtonPlace(int Index, AlertButtonFill Fill, double X, double Y, double Width);

/// <summary>
/// The whole sheet plan: the width, whether the buttons sit horizontally,
/// the placed buttons, and the button-area height.
/// </summary>
public sealed record AlertPlan(
    double Width,
    bool Horizontal,
    IReadOnlyList<AlertButtonPlace> Buttons,
    double ButtonAreaHeight);
