using System;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Lanrera.Avalonia.Theme;
using Lanrera.Windows.Views.Settings;

namespace Lanrera.Avalonia.Views.Settings;

public partial class SettingsView : UserControl
{
    /// <summary>
    /// Picks the first non-empty value from its inputs.
    /// </summary>
    public static readonly CoalesceMultiConverter CoalesceConv = new();

    /// <summary>
    /// Returns true when the first bound email appears in the second bound
    /// list of secondary emails.
    /// </summary>
    public static readonly EmailInSetConverter EmailInSetConv = new();

    /// <summary>
    /// Easing for the hero / body cross-fade: a gentle ease-in-out with the
    /// SplineEasing control points (0.42, 0, 0.58, 1).
    /// </summary>
    private static readonly Easing EaseInOut = new SplineEasing(
        new KeySpline(0.42, 0, 0.58, 1));
    /// <summary>
    /// Length of one fade step in the cross-fade (180 ms).
    /// </summary>
    private static readonly TimeSpan FadeDuration = TimeSpan.FromSeconds(0.18);

    /// <summary>
    /// Category ordering as it appears in the rail.
    /// </summary>
    private static readonly SettingsCategory[] AllCategories = new[]
    {
        SettingsCategory.Account,
        SettingsCategory.Touring,
        SettingsCategory.Ai,
        SettingsCategory.General,
    };

    /// <summary>
    /// Weakly keyed, so an entry never keeps a detached control alive.
    /// </summary>
    private static readonly ConditionalWeakTable<Control, object> FadeTokens = new();

    private static readonly SwiftUISpring AccountRowSpring = new(0.45, 0.82);

    internal static void SyncGhost(TextBlock ghost, TextBlock live)
    {
        // Copy the text first so the ghost shows the old content when it takes over.
        ghost.Text = live.Text;
        // The ghost starts at the live element's current opacity, so the fade begins from what is
        // already shown with no jump.
        SetOpacityNow(ghost, live.Opacity);
        // Match the live element's measured height and pull the following
        // layout back by that height so the ghost overlaps the live copy.
        ghost.Height = live.Bounds.Height;
        // A negative bottom margin equal to the live height cancels the ghost's own height in the
        // layout, so the live copy sits in the same place and the two overlap.
        ghost.Margin = new Thickness(0, 0, 0, -live.Bounds.Height);
    }
}
