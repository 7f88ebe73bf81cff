/*
 * Builds a fixed-size floating command menu in code and keeps it in step with a query string that
 * the host supplies. Setting SearchQuery strips leading slashes, asks DataNodeInputViewModel for
 * the matching groups, flattens them into one ordered list, and rebuilds the category sections and
 * rows, recording each row by item key. The host drives the keyboard through MoveSelection and
 * SelectCurrent, and pointer hover also moves the selection. Both paths share _selectedIndex and
 * _hoveredKey, and UpdateSelectionHighlight repaints every recorded row from them. A pick, by
 * Enter or by left click, is only reported through OnSelect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Lanrera.Avalonia.Controls;
using Lanrera.Avalonia.Platform;
using Lanrera.Avalonia.Theme;
using Lanrera.Avalonia.Views.Workflow.NodeUI.ModuleViews;
using Lanrera.Windows.Views.Workflow.Components.ViewModels;
using Lanrera.Windows.Views.Workflow.SettingsPanels;

namespace Lanrera.Avalonia.Views.Workflow.ChatUI;

/// <summary>
/// The chat composer's "/" command popover. Floats above the composer:
/// 320×420 content card with a soft 53-radius black shadow, a title header,
/// an search chip that appears once the user types past the slash, a
/// scrollable lane with colored category headers + rows, and a key-accurate
/// footer (↑↓ navigate, ⏎ select, esc close). The parent positions it via
/// Margin.
/// </summary>
public sealed class WinSlashMenuView : UserControl
{
    /// <summary>
    /// Outer margin around the shadowed card, so the 53-blur shadow has room to render inside the
    /// control's bounds. The bottom is 8 larger than the other sides, which equals the shadow's
    /// downward OffsetY of 8. The shadow colour is black at round(255 × 0.132) = 34 alpha.
    /// </summary>
    internal static readonly Thickness ShadowPad = new(32, 32, 32, 40);

    /// <summary>
    /// Raw query as set by the host, possibly still starting with "/". It is never null because the
    /// setter maps null to "".
    /// </summary>
    private string _searchQuery = "";
    /// <summary>
    /// Index into _flat, not into the visual tree. It can point past the end when _flat is empty,
    /// and SelectedItem then yields null.
    /// </summary>
    private int _selectedIndex;
    /// <summary>
    /// Every item from every group, in group order then item order, so arrow-key movement crosses
    /// category boundaries seamlessly.
    /// </summary>
    private List<DataNodeMenuItem> _flat = [];

    // Built-once structure; rows recolor on selection change.
    private readonly Dictionary<string, (Border Row, Border Strip, Color Tint)> _rowByKey = [];
    /// <summary>
    /// Holds one section per group. It is cleared and refilled on every Rebuild.
    /// </summary>
    private readonly StackPanel _lane;
    private readonly ScrollViewer _scroll;
    private readonly TextBlock _searchChipText;
    private readonly Border _searchChip;
    private readonly TextBlock _footerCount;
    private readonly Border _emptyView;
    private readonly Border _contentBorder;
    private readonly Border _shadowHost;
    /// <summary>
    /// Key of the row under the pointer, or null. It is reset on Rebuild because the rows it
    /// referred to are discarded.
    /// </summary>
    private string? _hoveredKey;

    /// <summary>
    /// Raised with the chosen item on Enter (SelectCurrent) or on a left-button release over a row.
    /// </summary>
    public Action<DataNodeMenuItem>? OnSelect { get; set; }

    /// ESC / dismiss button — the parent sets Text="" and hides the popover.
    public Action? OnDismiss { get; set; }

    /// The "/" text = query while the menu is up. A leading "/" is stripped.
    public string SearchQuery
    {
        get => _searchQuery;
        // Null becomes "", and assigning the current value is a no-op, so repeated identical text
        // does not rebuild the rows or lose the selection.
        set
        {
            var v = value ?? "";
            if (_searchQuery == v) return;
            _searchQuery = v;
            // The selection returns to the first item before Rebuild runs, because the old index
            // may not exist in the new result list.
            _selectedIndex = 0;
            Rebuild();
        }
    }

    /// <summary>
    /// Count of the flattened list from the last Rebuild. It is 0 when the query matches nothing.
    /// </summary>
    public int ItemCount => _flat.Count;

    /// <summary>
    /// Bounds-checked lookup. For example, with three items and index 3 it returns null instead of
    /// throwing.
    /// </summary>
    private DataNodeMenuItem? SelectedItem =>
        _selectedIndex >= 0 && _selectedIndex < _flat.Count ? _flat[_selectedIndex] : null;

    public WinSlashMenuView()
    {
        // The floating card.
        _contentBorder = new Border
        {
            Width = 320,
            Height = 420,
            CornerRadius = new CornerRadius(12),
            Background = Brush("LanreraNavBackgroundBrush", "LanreraCardBrush"),
            BorderBrush = Brush("LanreraBorderMediumBrush", "LanreraBorderBrush"),
            BorderThickness = new Thickness(1),
            ClipToBounds = true,
        };

        // Content card + soft shadow. Padding-wrapped so the rounded (53r)
        // shadow isn't clipped by the allocated bounds.
        _shadowHost = new Border
        {
            CornerRadius = new CornerRadius(12),
            Background = Brushes.Transparent,
            Margin = ShadowPad,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            BoxShadow = new BoxShadows(new BoxShadow
            {
                OffsetX = 0, OffsetY = 8, Blur = 53, Spread = 0,
                Color = Color.FromArgb((byte)Math.Round(255 * 0.132), 0, 0, 0),
            }),
            Child = _contentBorder,
        };

        // The DockPanel lays out its docked children in insertion order: header and divider at the
        // top, then the footer at the bottom. The last child added fills what space remains.
        var main = new DockPanel();

        // Header.
        var (header, searchChip, searchChipText) = BuildHeader();
        DockPanel.SetDock(header, Dock.Top);
        main.Children.Add(header);
        _searchChip = searchChip;
        _searchChipText = searchChipText;

        // A one-pixel rule separating the header from the list.
        var divider = Divider();
        DockPanel.SetDock(divider, Dock.Top);
        main.Children.Add(divider);

        // Footer.
        var (footer, footerCount) = BuildFooter();
        DockPanel.SetDock(footer, Dock.Bottom);
        main.Children.Add(footer);
        _footerCount = footerCount;

        // Lane (scrolls) + empty view; empty view sits over the lane when the
        // query matches nothing.
        _emptyView = BuildEmptyView();

        // Spacing of 2 between category sections. Each section adds its own 4-pixel spacing
        // between its header and rows.
        _lane = new StackPanel { Orientation = Orientation.Vertical, Spacing = 2, Margin = new Thickness(10, 8) };
        // Vertical scrolling only. Horizontal scrolling is disabled, so rows are sized to the card
        // width and long descriptions are trimmed rather than scrolled.
        _scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = global::Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = global::Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Content = _lane,
        };

        // The Grid stacks the scroll area and the empty view in the same cell. Rebuild shows
        // exactly one of them.
        var middle = new Grid();
        middle.Children.Add(_scroll);
        middle.Children.Add(_emptyView);
        // Added last so it becomes the DockPanel's fill child between the header and the footer.
        main.Children.Add(middle);

        _contentBorder.Child = main;
        Content = _shadowHost;

        // Runs only after every readonly field above is assigned, because Rebuild writes to the
        // lane, the search chip, the footer count and the empty view.
        Rebuild();
    }

    private Border Divider() => new() { Height = 1, Background = Brush("LanreraBorderStrongBrush", "LanreraBorderBrush") };

    private (Control Header, Border Chip, TextBlock ChipText) BuildHeader()
    {
        // The theme blue is read once here, so the header's colours reflect the theme variant
        // active at construction.
        var blue = SystemBlue();

        // Children are docked in order: icon tile left, search chip right, and the title stack
        // last so it takes the remaining width.
        var row = new DockPanel { Margin = new Thickness(14, 12) };

        // Icon tile.
        var tile = new Border
        {
            Width = 28, Height = 28, CornerRadius = new CornerRadius(14),
            Background = WithOpacity(blue, 0.10),
            Margin = new Thickness(0, 0, 8, 0),
            Child = new SymbolIcon
            {
                Symbol = "at.badge.plus",
                PointSize = 12,
                Weight = SymbolWeight.Semibold,
                FallbackData = ModuleCardChrome.Fallback("at.badge.plus"),
                FallbackSize = 14,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Brush = new SolidColorBrush(blue),
            },
        };
        DockPanel.SetDock(tile, Dock.Left);
        row.Children.Add(tile);

        // Search chip — rightmost, only while a query is typed.
        var chipText = new TextBlock
        {
            FontSize = 10,
            FontWeight = FontWeight.Medium,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = new SolidColorBrush(blue),
        };
        var chipInner = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        chipInner.Children.Add(new SymbolIcon
        {
            Symbol = "magnifyingglass",
            FallbackData = ModuleCardChrome.Fallback("magnifyingglass"),
            FallbackSize = 11, PointSize = 9,
            VerticalAlignment = VerticalAlignment.Center,
            Brush = new SolidColorBrush(blue),
        });
        chipInner.Children.Add(chipText);
        // Pill shape through a 999 radius, which exceeds half of any chip height. It starts hidden
        // and Rebuild toggles it from the normalized query length.
        var chip = new Border
        {
            CornerRadius = new CornerRadius(999),
            Padding = new Thickness(8, 4),
            Background = WithOpacity(blue, 0.10),
            VerticalAlignment = VerticalAlignment.Center,
            IsVisible = false,
            Child = chipInner,
        };
        // Must be added before the title stack; otherwise the undocked title would be the fill
        // child and the chip would be placed after it.
        DockPanel.SetDock(chip, Dock.Right);
        row.Children.Add(chip);

        // Title stack.
        var title = new StackPanel { Orientation = Orientation.Vertical, Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        title.Children.Add(new TextBlock
        {
            Text = WorkflowLocalizer.L("wf.dataNode.h1"),
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            Foreground = Brush("LanreraSystemLabelBrush"),
        });
        title.Children.Add(new TextBlock
        {
            Text = WorkflowLocalizer.L("wf.dataNode.h2"),
            FontSize = 10,
            Foreground = Brush("LanreraSystemSecondaryLabelBrush"),
        });
        row.Children.Add(title);

        // The chip and its text are returned so the constructor can store them in fields for
        // Rebuild to update.
        return (row, chip, chipText);
    }

    /// <summary>
    /// Centered placeholder shown instead of the scroll area when no item matches. It starts
    /// hidden.
    /// </summary>
    private Border BuildEmptyView()
    {
        var stack = new StackPanel
        {
            Orientation = Orientation.Vertical,
            Spacing = 12,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };

        var circle = new Border
        {
            Width = 50, Height = 50, CornerRadius = new CornerRadius(25),
            Background = ModuleCardChrome.FillTertiary(),
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = new SymbolIcon
            {
                Symbol = "magnifyingglass",
                FallbackData = ModuleCardChrome.Fallback("magnifyingglass"),
                FallbackSize = 22, PointSize = 20,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Brush = Brush("LanreraSystemSecondaryLabelBrush"),
            },
        };
        stack.Children.Add(circle);

        var text = new StackPanel { Orientation = Orientation.Vertical, Spacing = 4 };
        text.Children.Add(new TextBlock
        {
            Text = WorkflowLocalizer.L("wf.dataNode.h3"),
            FontSize = 13,
            FontWeight = FontWeight.Medium,
            HorizontalAlignment = HorizontalAlignment.Center,
            Foreground = Brush("LanreraSystemLabelBrush"),
        });
        text.Children.Add(new TextBlock
        {
            Text = WorkflowLocalizer.L("wf.dataNode.h4"),
            FontSize = 11,
            HorizontalAlignment = HorizontalAlignment.Center,
            Foreground = Brush("LanreraSystemSecondaryLabelBrush"),
        });
        stack.Children.Add(text);

        // The Border wrapper is what Rebuild toggles through IsVisible.
        return new Border { IsVisible = false, Child = stack };
    }

    /// <summary>
    /// Returns the footer bar and its count text block, which Rebuild fills with the localized item
    /// count.
    /// </summary>
    private (Control Footer, TextBlock Count) BuildFooter()
    {
        // Local helper for one icon-plus-label hint, used for the navigate and select hints.
        Control Hint(string symbol, string label)
        {
            var s = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
            s.Children.Add(new SymbolIcon
            {
                Symbol = symbol,
                PointSize = 9, FallbackSize = 11,
                FallbackData = ModuleCardChrome.Fallback(symbol),
                Brush = Brush("LanreraSystemSecondaryLabelBrush"),
                VerticalAlignment = VerticalAlignment.Center,
            });
            s.Children.Add(new TextBlock
            {
                Text = label,
                FontSize = 10,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = Brush("LanreraSystemSecondaryLabelBrush"),
            });
            return s;
        }

        var bar = new Border { Padding = new Thickness(14, 10), Background = ModuleCardChrome.FillQuaternary() };
        var grid = new DockPanel();

        var hints = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16 };
        hints.Children.Add(Hint("arrow.up.arrow.down", WorkflowLocalizer.L("cal.guideNavTitle")));
        hints.Children.Add(Hint("return", WorkflowLocalizer.L("wf.settings.h94")));
        // The escape hint uses a small mono-font key cap instead of a symbol, so it is built
        // separately from Hint.
        var esc = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        esc.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(4, 2),
            Background = Brush("LanreraBorderLightBrush", "LanreraBorderBrush"),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = "esc", FontSize = 9, FontWeight = FontWeight.Medium,
                FontFamily = AppFonts.Mono, Foreground = Brush("LanreraSystemSecondaryLabelBrush"),
            },
        });
        esc.Children.Add(new TextBlock
        {
            Text = WorkflowLocalizer.L("common.close"),
            FontSize = 10,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = Brush("LanreraSystemSecondaryLabelBrush"),
        });
        hints.Children.Add(esc);
        DockPanel.SetDock(hints, Dock.Left);
        grid.Children.Add(hints);

        // Added last without docking, so it fills the rest of the footer, and its right alignment
        // pushes the text to the far edge.
        var count = new TextBlock
        {
            FontSize = 10,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = Brush("LanreraSystemSecondaryLabelBrush"),
        };
        grid.Children.Add(count);

        bar.Child = grid;
        return (bar, count);
    }

    // ════════════════ Data ════════════════

    private void Rebuild()
    {
        // TrimStart removes every leading slash. For example, "/da" becomes "da" and "//x" becomes
        // "x", while a lone "/" becomes "" and hides the search chip.
        var normalized = _searchQuery.TrimStart('/');
        var groups = DataNodeInputViewModel.Groups(normalized);
        // Flattened once per rebuild so the keyboard index, ItemCount and the footer count all use
        // the same list.
        _flat = groups.SelectMany(g => g.Items).ToList();

        // The key map, hover state and lane are all cleared together. Stale entries would
        // otherwise keep repainting detached rows.
        _rowByKey.Clear();
        _hoveredKey = null;
        _lane.Children.Clear();

        _searchChip.IsVisible = normalized.Length > 0;
        _searchChipText.Text = normalized;
        // The count is updated before the empty check, so the footer also shows zero when nothing
        // matches.
        _footerCount.Text = WorkflowLocalizer.L("wf.dataNode.itemCount", _flat.Count);

        // When nothing matches, the method returns early: no sections are built and no highlight
        // pass runs.
        if (_flat.Count == 0)
        {
            _emptyView.IsVisible = true;
            _scroll.IsVisible = false;
            return;
        }
        _emptyView.IsVisible = false;
        _scroll.IsVisible = true;

        // Each group becomes one section. BuildRow, called from inside, registers every row in
        // _rowByKey for later repainting.
        foreach (var group in groups)
            _lane.Children.Add(BuildCategorySection(group));

        // Paints the selection (index 0 after a query change) onto the freshly built rows.
        UpdateSelectionHighlight();
        // Resets the scroll area to the top, so a new result list is not shown at the previous
        // offset.
        _scroll.Offset = new Vector(0, 0);
    }

    private Control BuildCategorySection(DataNodeMenuGroup group)
    {
        // An unparseable hex value gives gray through HexColor.
        var tint = HexColor(group.ColorHex);

        var section = new StackPanel { Orientation = Orientation.Vertical, Spacing = 4 };

        // Category header.
        var header = new DockPanel { Margin = new Thickness(4, 8, 4, 4) };
        // The group icon sits on its tint at 20% opacity, a stronger backing than the 10% used for
        // item tiles.
        var iconDot = new Border
        {
            Width = 18, Height = 18, CornerRadius = new CornerRadius(9),
            Background = WithOpacity(tint, 0.20),
            Margin = new Thickness(0, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new SymbolIcon
            {
                Symbol = group.IconName,
                Weight = SymbolWeight.Semibold,
                FallbackData = ModuleCardChrome.Fallback(group.IconName),
                FallbackSize = 11, PointSize = 9,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Brush = new SolidColorBrush(tint),
            },
        };
        DockPanel.SetDock(iconDot, Dock.Left);
        header.Children.Add(iconDot);

        var name = new TextBlock
        {
            Text = group.Name,
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0),
            Foreground = Brush("LanreraSystemSecondaryLabelBrush"),
        };
        DockPanel.SetDock(name, Dock.Left);
        header.Children.Add(name);

        // Not docked, so this line fills the header width left after the dot and the name.
        var rule = new Border
        {
            Height = 1,
            VerticalAlignment = VerticalAlignment.Center,
            Background = Brush("LanreraBorderLightBrush", "LanreraBorderBrush"),
        };
        header.Children.Add(rule);

        section.Children.Add(header);

        foreach (var item in group.Items)
            section.Children.Add(BuildRow(item));

        return section;
    }

    /// <summary>
    /// Builds one selectable row and wires its pointer handlers. The row, its icon tile and its
    /// tint are stored by item key for UpdateSelectionHighlight.
    /// </summary>
    private Control BuildRow(DataNodeMenuItem item)
    {
        var tint = HexColor(item.ColorHex);
        // A transparent one-pixel border is reserved from the start, so showing the selected
        // border later does not shift the row's content.
        var row = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(8, 6),
            Background = Brushes.Transparent,
            BorderBrush = Brushes.Transparent,
            BorderThickness = new Thickness(1),
            Cursor = new Cursor(StandardCursorType.Hand),
        };

        var grid = new DockPanel();

        // ── Icon tile (32 r6) ──
        var tile = new Border
        {
            Width = 32, Height = 32, CornerRadius = new CornerRadius(6),
            Background = WithOpacity(tint, 0.10),
            Margin = new Thickness(0, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new SymbolIcon
            {
                Symbol = item.IconName,
                Weight = SymbolWeight.Medium,
                FallbackData = ModuleCardChrome.Fallback(item.IconName),
                FallbackSize = 15, PointSize = 13,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Brush = new SolidColorBrush(tint),
            },
        };
        DockPanel.SetDock(tile, Dock.Left);
        grid.Children.Add(tile);

        // ── Chip badge (@name / $name) ──
        var chipText = new TextBlock
        {
            Text = item.ChipText,
            FontSize = 9,
            FontWeight = FontWeight.Medium,
            FontFamily = AppFonts.Mono,
            Foreground = new SolidColorBrush(tint),
        };
        // Docked right before the text stack is added, so the name and description take the middle
        // width between the tile and the chip.
        var chip = new Border
        {
            CornerRadius = new CornerRadius(999),
            Padding = new Thickness(6, 3),
            Background = WithOpacity(tint, 0.10),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0),
            Child = chipText,
        };
        DockPanel.SetDock(chip, Dock.Right);
        grid.Children.Add(chip);

        // ── Text stack ──
        var textStack = new StackPanel { Orientation = Orientation.Vertical, Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        // Names wrap onto several lines, while the description below stays on one line with an
        // ellipsis.
        textStack.Children.Add(new KoreanTextBlock
        {
            Text = item.Name,
            FontSize = 12,
            FontWeight = FontWeight.Medium,
            Foreground = Brush("LanreraSystemLabelBrush"),
            TextWrapping = TextWrapping.Wrap,
        });
        textStack.Children.Add(new TextBlock
        {
            Text = item.Description,
            FontSize = 10,
            Foreground = Brush("LanreraSystemSecondaryLabelBrush"),
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        grid.Children.Add(textStack);

        row.Child = grid;

        // Hovering also moves the keyboard selection to this item, so later arrow presses continue
        // from the row under the pointer.
        row.PointerEntered += (_, _) =>
        {
            _hoveredKey = item.Key;
            // The index is found by key in the current flat list. If the key is not there, only
            // the hover mark changes.
            var idx = _flat.FindIndex(x => x.Key == item.Key);
            if (idx >= 0) _selectedIndex = idx;
            UpdateSelectionHighlight();
        };
        // The hover is cleared only if it still belongs to this row, so leaving one row after
        // another has been entered does not wipe the newer hover.
        row.PointerExited += (_, _) =>
        {
            if (_hoveredKey == item.Key) { _hoveredKey = null; UpdateSelectionHighlight(); }
        };
        // A click selects on release, not on press.
        row.PointerReleased += (_, e) =>
        {
            // Only a press that started with the left button picks the item. Right and middle
            // clicks do nothing.
            if (e.InitialPressMouseButton != MouseButton.Left) return;
            OnSelect?.Invoke(item);
        };

        // Keyed by item.Key. If two items share a key, the later row replaces the earlier one here
        // and only that one is repainted.
        _rowByKey[item.Key] = (row, tile, tint);
        return row;
    }

    // ════════════════ Keyboard (host-driven) ════════════════

    /// Arrow keys — clamped, scrolls the selected row into view.
    public void MoveSelection(int offset)
    {
        // A move that would leave the list is ignored rather than clamped to the nearest end. For
        // example, with five items at index 4, an offset of +1 gives 5 and returns without any
        // change.
        var newIndex = _selectedIndex + offset;
        if (newIndex < 0 || newIndex >= _flat.Count) return;
        _selectedIndex = newIndex;
        UpdateSelectionHighlight();
        ScrollSelectedIntoView();
    }

    /// Enter — picks the highlighted row.
    public void SelectCurrent()
    {
        // Does nothing when the list is empty or the index is out of range.
        if (SelectedItem is { } item) OnSelect?.Invoke(item);
    }

    // ════════════════ Selection paint ════════════════

    private void UpdateSelectionHighlight()
    {
        // Repaints every recorded row from the current selection and hover. The theme blue is read
        // again on each pass.
        var sel = SelectedItem;
        var blue = SystemBlue();
        foreach (var (key, item) in _rowByKey)
        {
            var (row, strip, tint) = item;
            // Rows are matched by key, not by position, so the dictionary's enumeration order does
            // not matter.
            var isSel = sel is not null && key == sel.Key;
            var isHover = key == _hoveredKey;

            // Selection takes priority over hover: blue at round(255 × 0.15) = 38 alpha, then the
            // tertiary fill for a hovered row that is not selected, and transparent otherwise.
            row.Background = isSel
                ? WithOpacity(blue, 0.15)
                : (isHover ? (IBrush)ModuleCardChrome.FillTertiary() : Brushes.Transparent);
            // Only the selected row gets a border: blue at 30%, which Math.Round takes from 76.5
            // to 76 alpha.
            row.BorderBrush = isSel ? WithOpacity(blue, 0.30) : (IBrush)Brushes.Transparent;

            // The value stored as Strip is the row's icon tile. Its tint backing rises from 10%
            // (26 alpha) to 20% (51 alpha) when the row is selected or hovered.
            strip.Background = WithOpacity(tint, isSel || isHover ? 0.20 : 0.10);
        }
    }

    private void ScrollSelectedIntoView()
    {
        // Asks the enclosing ScrollViewer to reveal the selected row. Nothing happens if the
        // selected key has no recorded row.
        if (SelectedItem is { } sel && _rowByKey.TryGetValue(sel.Key, out var pair))
            pair.Row.BringIntoView();
    }

    // ════════════════ Helpers ════════════════

    private static IBrush Brush(string key, string? fallbackKey = null) =>
        ResourceKeyBrushConverter.Lookup(key)
        ?? (fallbackKey is not null ? ResourceKeyBrushConverter.Lookup(fallbackKey) : null)
        ?? Brushes.Gray;

    /// <summary>
    /// Falls back to gray when AvaloniaColorBridge cannot produce a colour, so every tint always
    /// has a value.
    /// </summary>
    private static Color HexColor(string hex) => AvaloniaColorBridge.ToColor(hex) ?? Colors.Gray;

    /// <summary>
    /// Keeps the colour's RGB and replaces its alpha with round(255 × opacity). For example, 0.10
    /// gives 25.5, which rounds to even 26.
    /// </summary>
    private static IBrush WithOpacity(Color c, double opacity) =>
        new SolidColorBrush(Color.FromArgb((byte)Math.Round(255 * opacity), c.R, c.G, c.B));

    /// System blue (light #007AFF / dark #0A84FF), chosen by the app's
    /// current theme variant.
    private static Color SystemBlue()
        => global::Avalonia.Application.Current?.ActualThemeVariant == global::Avalonia.Styling.ThemeVariant.Dark
            ? Color.FromRgb(10, 132, 255)
            : Color.FromRgb(0, 122, 255);
}
