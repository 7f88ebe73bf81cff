/*
 * Builds, entirely in code, a fixed-width popover menu listing data-node placeholders grouped by
 * category, taken from DataNodeInputViewModel.Groups. BuildMenu lays out a header, a divider and a
 * scrolling list. BuildCategorySection adds one titled section per group, and BuildRow adds one
 * clickable row per item, storing the item's placeholder string in the row's Tag. A left-button
 * release on a row hands that Tag to the editor view model set through Vm, then raises
 * ItemSelected so the host can close the popover. Brush and colour lookups fall back to gray when
 * a resource key or hex value cannot be resolved.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Lanrera.Avalonia.Controls;
using Lanrera.Avalonia.Platform;
using Lanrera.Avalonia.Theme;
using Lanrera.Avalonia.Views.Workflow.NodeUI.ModuleViews;
using Lanrera.Windows.Views.Workflow.Components.ViewModels;
using Lanrera.Windows.Views.Workflow.SettingsPanels;
using Lanrera.Windows.Views.Workflow.ViewModels;

namespace Lanrera.Avalonia.Views.Workflow.Components;

/// <summary>
/// 데이터 노드 플레이스홀더 부착 메뉴 — 카테고리별 데이터 노드 플레이스홀더 목록.
/// 클릭 시 VM.InsertDataPlaceholder 를 호출한다.
/// </summary>
public sealed class WinDataNodeMenu : UserControl
{
    /// <summary>
    /// Width is fixed but height is only capped, so sections taller than 400 scroll vertically
    /// inside the scroll viewer.
    /// </summary>
    public const double MenuWidth = 300;
    public const double MenuMaxHeight = 400;

    /// <summary>
    /// Read only at click time, so the menu can be built before a view model is assigned, and the
    /// view model can be swapped later without rebuilding.
    /// </summary>
    private WorkflowEditorViewModel? _vm;

    /// <summary>항목 선택 후 팝오버를 닫으라는 신호.</summary>
    public event Action? ItemSelected;

    public WorkflowEditorViewModel? Vm { get => _vm; set => _vm = value; }

    public WinDataNodeMenu()
    {
        Width = MenuWidth;
        MaxHeight = MenuMaxHeight;
        // The whole tree is built once here; the group list is not read again afterwards.
        Content = BuildMenu();
    }

    private Control BuildMenu()
    {
        var root = new Border();
        // With LastChildFill, the scroll viewer is added last and has no dock set, so it takes
        // whatever height remains under the top-docked header and divider.
        var grid = new DockPanel { LastChildFill = true };

        // 헤더.
        var header = new StackPanel { Margin = new Thickness(12, 10, 12, 6) };
        header.Children.Add(new TextBlock
        {
            Text = WorkflowLocalizer.L("wf.bar.h3"),
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            Foreground = Brush("LanreraSystemSecondaryLabelBrush", "LanreraTextSecondaryBrush"),
        });
        header.Children.Add(new KoreanTextBlock
        {
            Text = WorkflowLocalizer.L("wf.bar.h4"),
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 0, 0),
            Foreground = Brush("LanreraTextSecondaryBrush"),
        });
        // The header and divider must be added before the scroll viewer, because DockPanel docks
        // children in order and only the last one fills.
        DockPanel.SetDock(header, Dock.Top);
        grid.Children.Add(header);

        var divider = new Border { Height = 1, Background = Brush("LanreraBorderBrush"), Opacity = 0.5 };
        DockPanel.SetDock(divider, Dock.Top);
        grid.Children.Add(divider);

        // Horizontal scrolling is disabled, so long descriptions are held to the menu width and
        // cut off by their ellipsis instead of widening the content.
        var sv = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Padding = new Thickness(0, 4, 0, 8),
        };
        var stack = new StackPanel();
        // Groups is called with an empty string, and each returned group becomes one section, in
        // the order given.
        foreach (var group in DataNodeInputViewModel.Groups(string.Empty))
            stack.Children.Add(BuildCategorySection(group));
        sv.Content = stack;
        grid.Children.Add(sv);

        root.Child = grid;
        return root;
    }

    private Control BuildCategorySection(DataNodeMenuGroup group)
    {
        // One brush from the group's hex colour tints the section icon; an unparsable hex gives
        // gray through HexColor.
        var color = HexBrush(group.ColorHex);
        var section = new StackPanel { Margin = new Thickness(0, 4, 0, 4) };

        var header = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(12, 4, 12, 2) };
        header.Children.Add(new SymbolIcon
        {
            Symbol = group.IconName,
            Weight = SymbolWeight.Regular,
            FallbackData = ModuleCardChrome.Fallback(group.IconName),
            FallbackSize = 13,
            PointSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0),
            Brush = color,
        });
        header.Children.Add(new TextBlock
        {
            Text = group.Name,
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = Brush("LanreraTextSecondaryBrush"),
        });
        section.Children.Add(header);

        foreach (var item in group.Items)
            section.Children.Add(BuildRow(item));

        return section;
    }

    private Control BuildRow(DataNodeMenuItem item)
    {
        // Each item has its own colour, used as the fill of the 28×28 icon box under a white
        // glyph.
        var iconColor = new SolidColorBrush(HexColor(item.ColorHex));
        var row = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 8, 12, 8),
            Background = Brushes.Transparent,
            Cursor = new Cursor(StandardCursorType.Hand),
            Tag = item.Placeholder,
        };

        var dock = new DockPanel();

        // 좌측 색 아이콘 박스.
        var iconBox = new Border
        {
            Width = 28,
            Height = 28,
            CornerRadius = new CornerRadius(6),
            Background = iconColor,
            Margin = new Thickness(0, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        iconBox.Child = new SymbolIcon
        {
            Symbol = item.IconName,
            Weight = SymbolWeight.Regular,
            FallbackData = ModuleCardChrome.Fallback(item.IconName),
            FallbackSize = 16,
            PointSize = 14,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Brush = Brushes.White,
        };
        DockPanel.SetDock(iconBox, Dock.Left);
        dock.Children.Add(iconBox);

        var labelPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var titleRow = new StackPanel { Orientation = Orientation.Horizontal };
        titleRow.Children.Add(new TextBlock
        {
            Text = item.Name,
            FontSize = 13,
            FontWeight = FontWeight.Medium,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = Brush("LanreraTextBrush"),
        });
        titleRow.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(6, 1, 6, 1),
            Margin = new Thickness(6, 0, 0, 0),
            Background = Brush("LanreraBorderLightBrush", "LanreraBorderBrush"),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = item.Placeholder,
                FontSize = 11,
                FontWeight = FontWeight.Medium,
                FontFamily = AppFonts.Mono,
                Foreground = Brush("LanreraTextSecondaryBrush"),
            },
        });
        labelPanel.Children.Add(titleRow);
        labelPanel.Children.Add(new TextBlock
        {
            Text = item.Description,
            FontSize = 11,
            Margin = new Thickness(0, 2, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis,
            Foreground = Brush("LanreraTextSecondaryBrush"),
        });
        dock.Children.Add(labelPanel);

        row.Child = dock;
        // Hover swaps the background to the tertiary fill, and leaving the row sets it back to
        // transparent.
        row.PointerEntered += (_, _) => row.Background = ModuleCardChrome.FillTertiary();
        row.PointerExited += (_, _) => row.Background = Brushes.Transparent;
        // The handler is attached to release rather than press, so the insert happens on button
        // up.
        row.PointerReleased += OnRowClick;
        return row;
    }

    private void OnRowClick(object? sender, PointerReleasedEventArgs e)
    {
        // Only a release whose press began with the left button counts; right and middle clicks do
        // nothing.
        if (e.InitialPressMouseButton != MouseButton.Left) return;
        // The sender must be a control whose Tag is a string; every row built in BuildRow meets
        // this, with Tag set to its item's placeholder.
        if (sender is not Control { Tag: string placeholder }) return;
        // With no view model assigned the insert is skipped, but ItemSelected below still fires,
        // so the popover closes anyway.
        _vm?.InsertDataPlaceholder(placeholder);
        ItemSelected?.Invoke();
    }

    // ─────────────────────────────────────────────
    // Resource Lookup Helpers
    // ─────────────────────────────────────────────

    private static IBrush Brush(string key, string? fallbackKey = null)
        => ResourceKeyBrushConverter.Lookup(key) ?? (fallbackKey != null ? ResourceKeyBrushConverter.Lookup(fallbackKey) : null) ?? Brushes.Gray;

    /// <summary>
    /// Returns gray when AvaloniaColorBridge cannot convert the string, so an item with a bad hex
    /// still gets a visible gray icon box.
    /// </summary>
    private static Color HexColor(string hex)
        => AvaloniaColorBridge.ToColor(hex) ?? Colors.Gray;

    /// <summary>
    /// Makes a new brush from HexColor on every call, so the same gray fallback applies to group
    /// icons.
    /// </summary>
    private static IBrush HexBrush(string hex)
        => new SolidColorBrush(HexColor(hex));
}
