using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Lanrera.Windows.Views.Tour;
using Serilog;

namespace Lanrera.Avalonia.Views.Tour;

/// Adapter que satisface ITourOverlayHost hosteable el TourOverlay Avalonia.
public sealed class TourOverlayHost : ITourOverlayHost
{
    /// <summary>
    /// Created lazily and reused across Attach calls, so re-attaching rebinds the same overlay
    /// instead of stacking new ones.
    /// </summary>
    private TourOverlay? _overlay;

    public bool Attach(TourState state)
    {
        try
        {
            var main = (global::Avalonia.Application.Current?.ApplicationLifetime
                        as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
            // Needs a Panel root to host a child; a null lifetime, a null window or non-panel
            // content all land here.
            if (main?.Content is not Panel host)
            {
                Log.Warning("[Tour] MainWindow content is not a Panel — overlay attach skipped");
                return false;
            }

            _overlay ??= new TourOverlay();
            _overlay.Bind(state);

            // Guards against inserting the same overlay twice when Attach is called again during a
            // tour.
            if (!host.Children.Contains(_overlay))
            {
                // Insert near the end so the overlay renders above page content but below any
                // modal/dialog overlays the host may have.
                var insertAt = Math.Max(host.Children.Count - 1, 0);
                host.Children.Insert(insertAt, _overlay);
            }
            return true;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[Tour] Avalonia overlay attach failed");
            return false;
        }
    }

    public void Detach()
    {
        // Does nothing if the overlay was never created or is already detached.
        if (_overlay?.Parent is Panel host)
            host.Children.Remove(_overlay);
    }
}
