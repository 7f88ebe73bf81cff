/*
 * Static helpers that build brushes, symbol glyphs, buttons and a row list for the workflow views;
 * they keep no shared state, so they can be called in any order. Brushes are resolved from
 * resource keys or hex strings, and a lookup that finds nothing falls back to transparent or gray
 * rather than null.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using System.Reactive.Linq;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Styling;
using Lanrera.Avalonia.Controls;
using Lanrera.Avalonia.Platform;

namespace Lanrera.Avalonia.Views.Workflow.Views;

/// <summary>
/// Shared brush, glyph, button and list helpers for the workflow views.
/// </summary>
internal static class WorkflowViewsUi
{
    /// <summary>
    /// Tries the primary key, then the optional fallback key, then Brushes.Transparent, so callers
    /// never receive null.
    /// </summary>
    public static IBrush Brush(string key, string? fallbackKey = null)
        => ResourceKeyBrushConverter.Lookup(key) ?? (fallbackKey is null ? null : ResourceKeyBrushConverter.Lookup(fallbackKey)) ?? Brushes.Transparent;

    public static IBrush HexBrush(string hex)
        => AvaloniaColorBridge.ToBrush(hex) ?? Brushes.Transparent;

    public static IBrush Tint(string key, double opacity)
    {
        // Gray is used only when the resolved brush is not a solid color; an unresolved key yields
        // Brushes.Transparent, whose zero alpha makes the tint fully transparent.
        var color = (Brush(key) as ISolidColorBrush)?.Color ?? Colors.Gray;
        // Scales the resource color's own alpha rather than replacing it: a color with alpha 128
        // at opacity 0.5 gives 0.5 × 128 / 255 ≈ 0.251, which becomes alpha 64.
        return WithAlpha(color, opacity * color.A / 255d);
    }

    public static IBrush TintHex(string hex, double opacity)
        => WithAlpha(((ISolidColorBrush?)AvaloniaColorBridge.ToBrush(hex))?.Color ?? Colors.Gray, opacity);

    /// <summary>
    /// Expects opacity between 0 and 1; 0.5 gives 127.5, which Math.Round's default to-even
    /// rounding turns into 128.
    /// </summary>
    private static IBrush WithAlpha(Color color, double opacity)
        => new SolidColorBrush(Color.FromArgb(
            (byte)System.Math.Round(255 * opacity), color.R, color.G, color.B));

    public static Control GlyphText(string symbol, double size, IBrush? brush = null, SymbolWeight weight = SymbolWeight.Semibold)
        => new SymbolIcon
        {
            Symbol = symbol,
            PointSize = size,
            FallbackSize = size + 2,
            Weight = weight,
            Brush = brush,
            VerticalAlignment = VerticalAlignment.Center
        };

    public static Button PlainButton(Control content, string? tip = null)
    {
        var b = new Button { Classes = { "macPlain" }, Content = content, Padding = new Thickness(0), VerticalAlignment = VerticalAlignment.Center };
        // A tooltip is attached only when text is supplied.
        if (tip is not null) ToolTip.SetTip(b, tip);
        return b;
    }

    /// <summary>Ghost toolbar button: transparent, borderless, hand cursor.</summary>
    public static Button GhostButton(Control content, string? tip = null)
    {
        var b = new Button
        {
            Content = content,
            Padding = new Thickness(4),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Cursor = new Cursor(StandardCursorType.Hand),
            VerticalAlignment = VerticalAlignment.Center,
            Classes = { "ghost" }
        };
        if (tip is not null) ToolTip.SetTip(b, tip);
        return b;
    }

    /// <summary>Virtualized, no-white-chrome row list: native ListBox virtualization,
    /// with selection/hover backgrounds cleared so app colors show through.</summary>
    public static ListBox VirtualizedRows(IDataTemplate template)
    {
        var list = new ListBox
        {
            ItemTemplate = template,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        // With horizontal scrolling disabled, rows are limited to the list's width.
        ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
        ScrollViewer.SetVerticalScrollBarVisibility(list, ScrollBarVisibility.Auto);
        // Clears item padding and background so each row's template supplies its own colors.
        list.Styles.Add(new Style(x => x.OfType<ListBoxItem>())
        {
            Setters =
            {
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Left)
            }
        });
        // The combined selected-and-hover state is listed too, and each style targets the
        // ContentPresenter inside the item template, where the state highlight would otherwise
        // appear.
        foreach (var state in new[] { ":selected", ":pointerover", ":selected:pointerover" })
            list.Styles.Add(new Style(x => x.OfType<ListBoxItem>().Class(state)
                .Template().OfType<ContentPresenter>())
            { Setters = { new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent) } });
        return list;
    }
}
