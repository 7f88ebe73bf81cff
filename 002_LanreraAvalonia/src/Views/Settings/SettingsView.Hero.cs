using Avalonia;
using Avalonia.Controls;

namespace Lanrera.Avalonia.Views.Settings;

public partial class SettingsView
{
    /// <summary>
    /// Before the category changes, copies the hero text that is showing into its ghost and lays
    /// the ghost over it (its height pinned, the live text pulled up under it), so the old text
    /// can fade out while the new one fades in. <see cref="HideGhost"/> undoes this.
    /// </summary>
    void WipeHero(TextBlock ghost, TextBlock live)
    {
        double h = live.Bounds.Height;
        ghost.Text = live.Text;
        ghost.Height = h;
        ghost.Margin = new Thickness(0, 0, 0, -h);
        SetOpacityNow(ghost, 1.0);
        ghost.IsVisible = true;
    }
}
