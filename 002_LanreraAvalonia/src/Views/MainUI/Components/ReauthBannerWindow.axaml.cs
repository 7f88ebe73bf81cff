using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.VisualTree;
using Lanrera.Windows.Insights;

namespace Lanrera.Avalonia.Views.MainUI.Components;

/// <summary>
/// Top-of-window OAuth reauth prompt — a child floating window positioned
/// just below the top edge of the main window and above the content layer.
///
/// Position is <em>synced</em> to whichever control the host passes as the
/// anchor, because its layout depends on what the main window is showing.
///
/// The caller must derive the state from stored configs, never from the
/// account manager's runtime cache: that cache keeps entries across a prune,
/// so an account that left this machine would still read as needing reauth.
/// </summary>
internal sealed partial class ReauthBannerWindow : Window
{
    // Headroom: extra room kept above the card, applied as the card's top
    // margin so the window opens upward while it is active.
    public const double Headroom = 8;

    // True while the extra headroom is installed. The host toggles it off
    // once it is no longer needed, so the window shrinks back to card-tight.
    private bool _headroomActive;

    // Entrance/exit slide distance.
    public const double SlideDistance = 60;

    // Horizontal bleed around the card so its drop shadow is not clipped
    // by the window edge.
    public const double ShadowBleed = 12;
    public const double SideBleed = ShadowBleed;
    public const double CardInset = 20;
    const double FallbackCardHeight = 52;


    readonly Window _owner;
    readonly TranslateTransform _slide;
    bool _shown;

    public event EventHandler? ReconnectClicked;
    public event EventHandler? LaterClicked;

    // Raised when the card's rendered size changes (e.g. the error message
    // growing it by a line as it wraps), so the host can re-sync the
    // window bounds to keep the card flush as its height changes.
    public event EventHandler? CardSizeChanged;

    /// <summary>The rendered card — what the host animates the slide on.</summary>
    public Control CardVisual => CardStack;

    /// <summary>The card's slide transform — what the host animates the slide on.</summary>
    public TranslateTransform CardTransform => _slide;

    public ReauthBannerWindow(Window owner)
    {
        InitializeComponent();
        _owner = owner;

        // Owned top-level window with a transparent surface — rounded edges,
        // shadow bleed, and no opaque hole behind a non-rectangular shape.
        ShowActivated = false;
        Background = Brushes.Transparent;
        TransparencyLevelHint = [WindowTransparencyLevel.Transparent];

        // Keep the card's own TranslateTransform: the host animates its Y for
        // the slide.
        _slide = CardStack.RenderTransform as TranslateTransform ?? new TranslateTransform();
        CardStack.RenderTransform = _slide;
        // The top margin matches _headroomActive starting out true.
        CardStack.Margin = new Thickness(SideBleed, Headroom, SideBleed, 0);
        // The card starts at the same slid-up offset as the XAML start frame, -60, so the first
        // entrance does not jump.
        _slide.Y = -SlideDistance;
        _headroomActive = true;
        // Buttons use the capsule idiom: a plain Border holding a centered
        // TextBlock, pressed-state feedback, left-click only, and the release
        // point must still be inside the capsule.
        WireCapsule(ReconnectButton, () =>
            ReconnectClicked?.Invoke(this, EventArgs.Empty));
        WireCapsule(LaterButton, () =>
            LaterClicked?.Invoke(this, EventArgs.Empty));

        // Stay off-screen until the first SyncBounds fixes its position, so a
        // window that has not been shown yet never flashes at (0,0).
        Position = new PixelPoint(-32000, -32000);

        CardStack.SizeChanged += (_, _) =>
            CardSizeChanged?.Invoke(this, EventArgs.Empty);
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        Lanrera.Avalonia.Platform.WindowOverlayStyle.Current.Apply(this,
            Lanrera.Avalonia.Platform.OverlayBehavior.NoFocusSteal |
            Lanrera.Avalonia.Platform.OverlayBehavior.HiddenFromSwitcher);
    }

    public void ShowBanner()
    {
        // Repeated calls are no-ops, so the window is shown over its owner only once.
        if (_shown) return;
        _shown = true;
        Show(_owner);

        PlaceAboveOwnerIfBackground();
    }

    private void PlaceAboveOwnerIfBackground()
    {
        // Invoked once the window has been shown over its owner.
        Lanrera.Avalonia.Platform.WindowOverlayStyle.Current.KeepJustAboveOwner(this, _owner);
    }

    /// <summary>
    /// Fill in the dynamic parts. Called before the window is shown, and again
    /// if labels ever change — the visual is otherwise static. Pass a non-empty
    /// <paramref name="reconnectError"/> to reveal the inline failure row;
    /// passing null/empty keeps it collapsed so this one window serves both
    /// the clean prompt and the on-failure state.
    /// </summary>
    public void SetContent(string email, string? reconnectError = null)
    {
        EmailText.Text = email;
        ErrorText.Text = reconnectError ?? string.Empty;
        // The row is shown for any non-empty string, including whitespace-only text.
        ErrorRow.IsVisible = !string.IsNullOrEmpty(reconnectError);
        SubText.Text = InsightLocalizer.L("account.reauthRequired");
        ReconnectText.Text = InsightLocalizer.L("account.reconnect");
        LaterText.Text = InsightLocalizer.L("common.later");
    }

    /// <summary>
    /// Position this window so the card sits flush at the top edge of
    /// <paramref name="anchor"/>, spanning its width less a small inset.
    /// <paramref name="withHeadroom"/> adds the extra vertical room above the
    /// card; otherwise the window is card-tight (plus the shadow bleed).
    /// </summary>
    public void SyncBounds(Control anchor, bool withHeadroom)
    {
        // Calls before ShowBanner are ignored, and the window keeps its off-screen position.
        if (!_shown) return;
        var anchorWidth = anchor.Bounds.Width;
        // An anchor that has not been laid out yet has no usable width, so syncing waits for a
        // later call.
        if (anchorWidth <= 0) return;
        // No top-level, nothing to parent the banner to yet.
        if (TopLevel.GetTopLevel(anchor) == null) return;
        var headroom = withHeadroom ? Headroom : 0;
        // On first sync the card has never been measured; fall back to the
        // known rendered height so the window is born at the right size.
        var cardHeight = CardStack.Bounds.Height > 0
            ? CardStack.Bounds.Height
            : FallbackCardHeight;
        var inset = 8.0;
        PixelPoint origin;
        PixelPoint bottomRight;
        try
        {
            // The origin sits headroom pixels above the anchor's top edge and inset from its left,
            // so the window grows upward when headroom is on. With the anchor's top at screen
            // y=100 and Headroom 8, the window starts at y=92.
            origin = anchor.PointToScreen(new Point(inset, -headroom));
            // The bottom edge is the card height plus the shadow bleed below the anchor's top.
            // With a 52 card, 8 headroom and 12 bleed, that is 72 tall at scale 1. An 800-wide
            // anchor gives 800 - 2*8 = 784 wide.
            bottomRight = anchor.PointToScreen(
                new Point(anchorWidth - inset, cardHeight + ShadowBleed));
        }
        catch
        {
            // Transient during window transitions; retried on the next
            // host/layout trigger.
            return;
        }
        var x = origin.X;
        var y = origin.Y;
        // Clamped to at least one pixel so the window never gets a zero or negative size.
        var width = Math.Max(1, bottomRight.X - origin.X);
        var height = Math.Max(1, bottomRight.Y - origin.Y);

        // Avoid resizing on every step, but settle exactly when the
        // computed position/size drifts from the synced state.
        var scale = DesktopScaling > 0 ? DesktopScaling : 1.0;
        var logicalWidth = width / scale;
        var logicalHeight = height / scale;
        // Position is compared exactly in pixels, while the size allows half a logical unit of
        // rounding, so repeated syncs with unchanged geometry do not resize the window.
        if (Position.X == x && Position.Y == y &&
            Math.Abs(Width - logicalWidth) < 0.5 &&
            Math.Abs(Height - logicalHeight) < 0.5)
        {
            return;
        }

        Position = new PixelPoint(x, y);
        Width = logicalWidth;
        Height = logicalHeight;
    }

    /// <summary>
    /// Apply or release the extra vertical headroom. Turning it off shrinks
    /// the card's top margin back to zero. A no-op when already in the
    /// requested state.
    /// </summary>
    public void SetHeadroom(bool on)
    {
        if (_headroomActive == on) return;
        _headroomActive = on;
        CardStack.Margin = new Thickness(SideBleed, on ? Headroom : 0, SideBleed, 0);
        // Forces layout now so the new margin takes effect immediately and the card's size change
        // is reported to the host.
        UpdateLayout();
    }

    static void WireCapsule(Border capsule, Action act)
    {
        capsule.PointerPressed += (_, e) =>
        {
            if (!e.GetCurrentPoint(capsule).Properties.IsLeftButtonPressed)
                return;
            capsule.Classes.Add("down");
            e.Pointer.Capture(capsule);
            e.Handled = true;
        };
        capsule.PointerReleased += (_, e) =>
        {
            // The press handler only marks the capsule for a left-button press, so this check
            // drops releases whose press did not start on it.
            var wasDown = capsule.Classes.Contains("down");
            capsule.Classes.Remove("down");
            e.Pointer.Capture(null);
            e.Handled = true;
            var pos = e.GetPosition(capsule);
            // The action runs only if the pointer is released inside the capsule's own bounds.
            // Dragging off cancels it.
            if (wasDown && pos.X >= 0 && pos.Y >= 0 &&
                pos.X <= capsule.Bounds.Width && pos.Y <= capsule.Bounds.Height)
            {
                act();
            }
        };
        // If capture is taken away mid-press, the pressed look is cleared and no release will act.
        capsule.PointerCaptureLost += (_, _) =>
        {
            capsule.Classes.Remove("down");
        };
    }

    public void Destroy()
    {
        // Handlers are dropped first so no click or size event can reach the host during or after
        // teardown.
        ReconnectClicked = null;
        LaterClicked = null;
        CardSizeChanged = null;
        // The overlay style is released even if the window was never shown.
        Lanrera.Avalonia.Platform.WindowOverlayStyle.Current.Release(this);

        // Close runs at most once, and never for a window that was not shown.
        if (!_shown) return;
        _shown = false;
        try { Close(); } catch { }
    }
}
