namespace Lanrera.Avalonia.Views.Workflow;

/// <summary>
/// The look of the container's "run once" button for one state: idle it is an accent-filled
/// button that starts a run; while a run is awaited it dims, shows the inline spinner in place of
/// the glyph and takes no clicks. Colours are theme keys faded by the given opacity.
/// </summary>
internal sealed record RunOnceChrome(
    string FillKey,
    double FillOpacity,
    string TintKey,
    double TintOpacity,
    string LabelKey,
    bool ShowSpinner,
    bool IsEnabled)
{
    private static readonly RunOnceChrome Idle =
        new("LanreraSemanticAccentBrush", 0.14, "LanreraSemanticAccentBrush", 1.0, "wfc.runOnce", false, true);

    private static readonly RunOnceChrome Running =
        new("LanreraSemanticAccentBrush", 0.08, "LanreraSemanticAccentBrush", 0.6, "wfc.running", true, false);

    public static RunOnceChrome For(bool running) => running ? Running : Idle;
}
