/*
 * Keeps an overlay showing the date section that the list's top visible item falls under, hidden
 * at the top of the list and while that section's own header is fully in view. It also forwards
 * wheel input to the scroll viewer, and keeps a "scrolling" class on the list until 150 ms pass
 * with no call to MarkScrolling. Update needs header indices in ascending order, as HeaderIndices
 * produces them.
 */
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using Lanrera.Windows.ViewModels;

namespace Lanrera.Avalonia.Views.MainUI.EmailList;

internal sealed class StickyDateHeader
{
    public const double HeaderHeight = 32;
    private readonly ListBox _list;
    private readonly ContentControl _overlay;
    private DispatcherTimer? _scrollIdleTimer;

    public StickyDateHeader(ListBox list, ContentControl overlay)
    {
        _list = list;
        _overlay = overlay;
        // Update and Hide shift the overlay through a TranslateTransform, so one is installed here
        // if another transform is in place.
        if (_overlay.RenderTransform is not TranslateTransform)
            _overlay.RenderTransform = new TranslateTransform();
    }

    public static List<int> HeaderIndices(IReadOnlyList<object> flat)
    {
        List<int> indices = new();
        for (int i = 0; i < flat.Count; i++)
            if (flat[i] is EmailDateSection) indices.Add(i);
        return indices;
    }

    public void Update(ScrollViewer? sv, IReadOnlyList<int> headerFlatIndices, IReadOnlyList<object> flat)
    {
        // Within half a pixel of the top, the real first header is in view, so no overlay is
        // shown.
        if (sv is null || headerFlatIndices.Count == 0 || sv.Offset.Y <= 0.5)
        {
            Hide();
            return;
        }

        int topVisibleFlatIndex = int.MaxValue;
        double topVisibleY = 0;
        // Finds the smallest flat index among realized, visible containers whose bottom lies below
        // the list's top edge; a container scrolled fully above that edge is skipped.
        foreach (var container in _list.GetRealizedContainers())
        {
            if (!container.IsVisible) continue;
            int flatIndex = _list.IndexFromContainer(container);
            if (flatIndex < 0) continue;
            var topLeft = container.TranslatePoint(default, _list);
            if (topLeft is null || topLeft.Value.Y + container.Bounds.Height <= 0) continue;
            if (flatIndex < topVisibleFlatIndex)
            {
                topVisibleFlatIndex = flatIndex;
                topVisibleY = topLeft.Value.Y;
            }
        }

        if (topVisibleFlatIndex == int.MaxValue) { Hide(); return; }

        int pos = BinarySearch(headerFlatIndices, topVisibleFlatIndex);
        // When there is no exact match, the complement gives the insertion point, and one before
        // it is the header above the item. Example: with headers [0, 5, 12] and top item 7, the
        // search returns ~2, so pos becomes 1 and header 5 is used.
        if (pos < 0) pos = ~pos - 1;
        if (pos < 0) { Hide(); return; }

        int activeHeaderFlat = headerFlatIndices[pos];
        // A header that is itself the top item, and not cut off, is already fully visible, so the
        // overlay is hidden.
        if (activeHeaderFlat == topVisibleFlatIndex && topVisibleY >= 0) { Hide(); return; }
        if (activeHeaderFlat >= flat.Count || flat[activeHeaderFlat] is not EmailDateSection section) { Hide(); return; }

        double shiftY = 0;
        if (pos + 1 < headerFlatIndices.Count)
        {
            var nextHeaderContainer = _list.ContainerFromIndex(headerFlatIndices[pos + 1]);
            if (nextHeaderContainer is not null)
            {
                var nextHeaderTopLeft = nextHeaderContainer.TranslatePoint(default, _list);
                // As the next header comes within HeaderHeight of the top, the overlay is pushed
                // up out of its way, by no more than its full height. Example: a next header at y
                // 20 gives a shift of -12.
                if (nextHeaderTopLeft is not null && nextHeaderTopLeft.Value.Y < HeaderHeight)
                    shiftY = System.Math.Max(-HeaderHeight, nextHeaderTopLeft.Value.Y - HeaderHeight);
            }
        }

        // Each property is written only when its value differs, which skips writes that would
        // change nothing.
        if (!ReferenceEquals(_overlay.Content, section))
            _overlay.Content = section;
        var tt = _overlay.RenderTransform as TranslateTransform;
        if (tt is not null && System.Math.Abs(tt.Y - shiftY) > 0.01)
            tt.Y = shiftY;
        if (!_overlay.IsVisible)
            _overlay.IsVisible = true;
    }

    public void Hide()
    {
        // Returns early when the overlay is already hidden and empty; otherwise it clears the
        // overlay and resets the shift.
        if (!_overlay.IsVisible && _overlay.Content is null) return;
        _overlay.IsVisible = false;
        _overlay.Content = null;
        if (_overlay.RenderTransform is TranslateTransform tt) tt.Y = 0;
    }

    public static void ForwardWheel(ScrollViewer? sv, global::Avalonia.Input.PointerWheelEventArgs e)
    {
        if (sv is null) return;
        double maxOff = System.Math.Max(0, sv.Extent.Height - sv.Viewport.Height);
        // Each unit of wheel delta scrolls 50, clamped between 0 and extent minus viewport.
        // Example: at offset 100, a delta of 1 moves to 50. Marking the event handled stops it
        // from scrolling anything else.
        double newY = System.Math.Clamp(sv.Offset.Y - e.Delta.Y * 50, 0, maxOff);
        sv.Offset = new Vector(sv.Offset.X, newY);
        e.Handled = true;
    }

    public void MarkScrolling()
    {
        if (!_list.Classes.Contains("scrolling"))
            _list.Classes.Add("scrolling");
        if (_scrollIdleTimer is null)
        {
            _scrollIdleTimer = new DispatcherTimer { Interval = System.TimeSpan.FromMilliseconds(150) };
            _scrollIdleTimer.Tick += OnScrollIdleTick;
        }
        // Restarting the timer on every call keeps the class on until 150 ms pass with no further
        // call.
        _scrollIdleTimer.Stop();
        _scrollIdleTimer.Start();
    }

    /// <summary>
    /// Stops a pending idle tick; the "scrolling" class is not removed here.
    /// </summary>
    public void StopScrolling() => _scrollIdleTimer?.Stop();

    private void OnScrollIdleTick(object? sender, System.EventArgs e)
    {
        _scrollIdleTimer?.Stop();
        _list.Classes.Remove("scrolling");
    }

    /// <summary>
    /// Returns the index of value in an ascending list, or the bitwise complement of its insertion
    /// point when it is absent, the same contract as List.BinarySearch.
    /// </summary>
    private static int BinarySearch(IReadOnlyList<int> list, int value)
    {
        int lo = 0, hi = list.Count - 1;
        while (lo <= hi)
        {
            int mid = lo + ((hi - lo) >> 1);
            int cmp = list[mid].CompareTo(value);
            if (cmp == 0) return mid;
            if (cmp < 0) lo = mid + 1;
            else hi = mid - 1;
        }
        return ~lo;
    }
}
