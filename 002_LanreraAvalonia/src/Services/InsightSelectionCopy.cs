using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.VisualTree;

namespace Lanrera.Avalonia.Services;

/// <summary>Reads what the user has selected in the insight texts, and where the menu was asked for.</summary>
public static class InsightSelectionCopyService
{
    /// <summary>The selected text of every selectable text block under <paramref name="root"/>.</summary>
    public static IEnumerable<string> SelectedSegmentTexts(Control root) =>
        root.GetVisualDescendants().OfType<SelectableTextBlock>()
            .Select(t => t.SelectedText)
            .Where(t => !string.IsNullOrWhiteSpace(t))
            .ToList();

    /// <summary>The string Tag of the nearest tagged control from the source up, else "ledger".</summary>
    public static string ContextKey(object? sender, object? source)
    {
        for (var v = source as Visual; v != null && !ReferenceEquals(v, sender); v = v.GetVisualParent())
            if (v is Control { Tag: string key } && key.Length > 0) return key;
        return "ledger";
    }
}

/// <summary>The insights screen's context menu: copying the selected texts.</summary>
public static class InsightsContextMenuHelper
{
    /// <summary>Opens a copy menu when something is selected; returns false (no menu) otherwise.</summary>
    public static bool ShowLedgerContextMenu(Control owner, string contextKey, IEnumerable<string> segmentTexts, object? source)
    {
        var text = string.Join(Environment.NewLine, segmentTexts);
        if (text.Length == 0) return false;
        var copy = new MenuItem { Header = Lanrera.Windows.Insights.InsightLocalizer.L("common.copy"), Tag = contextKey };
        copy.Click += async (_, _) =>
        {
            if (TopLevel.GetTopLevel(owner)?.Clipboard is { } clipboard) await clipboard.SetTextAsync(text);
        };
        var menu = new ContextMenu { ItemsSource = new[] { copy } };
        menu.Open(source as Control ?? owner);
        return true;
    }
}
