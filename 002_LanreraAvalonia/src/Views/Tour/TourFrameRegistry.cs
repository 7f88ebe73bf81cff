using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.VisualTree;

namespace Lanrera.Avalonia.Views.Tour;

/// <summary>
/// Where the tour finds its targets: controls that carry a <c>FrameKey</c> (or were registered by
/// code) and virtual frames whose resolver returns a rectangle in screen pixels. The overlay asks
/// for a key's rectangle in its own coordinates and redraws on <see cref="Changed"/>.
/// </summary>
public static class TourFrameRegistry
{
    public static readonly AttachedProperty<string?> FrameKeyProperty =
        AvaloniaProperty.RegisterAttached<Control, string?>("FrameKey", typeof(TourFrameRegistry));

    private static readonly Dictionary<string, List<WeakReference<Control>>> Frames = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, Func<Rect?>> Virtuals = new(StringComparer.Ordinal);

    /// <summary>Raised when a frame is added or removed, or a virtual frame moved.</summary>
    public static event Action? Changed;

    static TourFrameRegistry()
    {
        FrameKeyProperty.Changed.AddClassHandler<Control>((control, e) =>
        {
            if (e.OldValue is string oldKey) Unregister(oldKey, control);
            if (e.NewValue is string newKey) Register(newKey, control);
        });
    }

    public static string? GetFrameKey(Control control) => control.GetValue(FrameKeyProperty);

    public static void SetFrameKey(Control control, string? value) => control.SetValue(FrameKeyProperty, value);

    public static void Register(string key, Control control)
    {
        if (!Frames.TryGetValue(key, out var list)) Frames[key] = list = new List<WeakReference<Control>>();
        list.RemoveAll(w => !w.TryGetTarget(out var c) || ReferenceEquals(c, control));
        list.Add(new WeakReference<Control>(control));
        Changed?.Invoke();
    }

    public static void Unregister(string key, Control control)
    {
        if (!Frames.TryGetValue(key, out var list)) return;
        list.RemoveAll(w => !w.TryGetTarget(out var c) || ReferenceEquals(c, control));
        if (list.Count == 0) Frames.Remove(key);
        Changed?.Invoke();
    }

    public static void RegisterVirtual(string key, Func<Rect?> resolver)
    {
        Virtuals[key] = resolver;
        Changed?.Invoke();
    }

    /// <summary>Removes the virtual frame only while it is still the given resolver.</summary>
    public static void UnregisterVirtual(string key, Func<Rect?> resolver)
    {
        if (Virtuals.TryGetValue(key, out var current) && current == resolver)
        {
            Virtuals.Remove(key);
            Changed?.Invoke();
        }
    }

    public static void NotifyVirtualChanged() => Changed?.Invoke();

    /// <summary>The shown control registered under the key (the latest one that is on screen).</summary>
    public static Control? Find(string? key)
    {
        if (key is null || !Frames.TryGetValue(key, out var list)) return null;
        return list
            .Select(w => w.TryGetTarget(out var c) ? c : null)
            .LastOrDefault(c => c is not null && c.IsEffectivelyVisible && TopLevel.GetTopLevel(c) is not null);
    }

    /// <summary>The key's rectangle in <paramref name="relativeTo"/>'s coordinates, or null.</summary>
    public static Rect? Resolve(string? key, Visual relativeTo)
    {
        if (key is null) return null;
        if (Find(key) is { } control
            && control.TranslatePoint(new Point(0, 0), relativeTo) is { } topLeft)
            return new Rect(topLeft, control.Bounds.Size);

        if (Virtuals.TryGetValue(key, out var resolver) && resolver() is { } screen
            && TopLevel.GetTopLevel(relativeTo) is not null)
        {
            var a = relativeTo.PointToClient(new PixelPoint((int)Math.Round(screen.X), (int)Math.Round(screen.Y)));
            var b = relativeTo.PointToClient(new PixelPoint((int)Math.Round(screen.Right), (int)Math.Round(screen.Bottom)));
            return new Rect(a, b);
        }
        return null;
    }
}
