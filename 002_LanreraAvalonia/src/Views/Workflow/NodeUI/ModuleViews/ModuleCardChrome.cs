/*
 * Builds the shared visual chrome for workflow module node cards: a squircle-shaped card with
 * headers, a docked output section, an overlay scrollbar and a bottom resize strip. Card stacks
 * header, optional fixed top and output in a DockPanel around a ScrollViewer whose height is
 * ModuleSize plus a per-node extra read from ModuleCardSizeStore, and it follows that store's
 * Changed event while the viewer is in the visual tree. Each card registers a selection applier in
 * a weak table, so ApplySelected can restyle the stroke, shadow and scrollbar gap in place; a tree
 * without an applier is searched through its logical children. The header, output and tag builders
 * are standalone pieces that callers compose, with colours tinted through WithAlpha and icon
 * fallback geometry taken from application resources.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Reactive;
using Avalonia.Styling;
using Avalonia.Threading;
using Lanrera.Avalonia.Controls;
using Lanrera.Avalonia.Views.Workflow.SettingsPanels;
using Lanrera.Windows.Views.Workflow.NodeUI.ModuleViews;
using Lanrera.Windows.Views.Workflow.SettingsPanels;
using Path = Avalonia.Controls.Shapes.Path;

namespace Lanrera.Avalonia.Views.Workflow.NodeUI.ModuleViews;

/// <summary>Shared chrome for module node cards: the card frame, headers,
/// output blocks, the overlay scrollbar and the resize handle.</summary>
internal static class ModuleCardChrome
{
    /// <summary>
    /// Serves as the card's fixed width and maximum width, and as the base scroll height that the
    /// stored per-node extra is added to.
    /// </summary>
    public const double ModuleSize = 320;
    /// <summary>
    /// Height of the bottom resize thumb; also the default OutputContainer padding.
    /// </summary>
    private const double BottomResizeStrip = 12;
    /// <summary>
    /// Width of the overlay scrollbar bars; also the subtitle line height, the font-size threshold
    /// in OutputHeaderRow and the text box height in OutputFieldTag.
    /// </summary>
    private const double MacBarWidth = 11;
    private const double MacBarInset = 3;    // the track's inset from the card's flat trailing edge
    /// <summary>
    /// Also the stroke thickness of an unselected card, so the scrollbar gap is 3 when unselected
    /// and 4 when selected.
    /// </summary>
    private const double MacBarGap = 1.5;    // the stroke's outset half-width + a sliver, so the gap is stroke-independent
    public const double CardRadius = 18.5;
    /// <summary>
    /// Keyed weakly by the card control, so an entry keeps no card alive; AddOrUpdate leaves one
    /// applier per control, and the latest registration wins.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Control, Action<bool>> SelectionAppliers = new();

    // MARK: - Editor persistence

    /// <summary>The per-node size-override key.</summary>
    public static string SizeKey(string workflowId, string nodeId)
        => ModuleCardSizeStore.Key(workflowId, nodeId);

    /// <summary>Forwards to the size store.</summary>
    public static void Remove(string sizeKey) => ModuleCardSizeStore.Remove(sizeKey);

    /// <summary>Forwards to the size store.</summary>
    public static void Clear() => ModuleCardSizeStore.Clear();

    // MARK: - Selection (the accent border)

    /// <summary>Record the card's selection applier — the single place the
    /// selected state maps to chrome (stroke weight + accent + the card
    /// shadow).</summary>
    internal static void RegisterSelectionApplier(Control target, Action<bool> apply)
        => SelectionAppliers.AddOrUpdate(target, apply);

    /// <summary>Recolor the card tree to match the current selection without
    /// rebuilding it. Falls back to a descendant crawl for trees without a
    /// registered applier.</summary>
    internal static void ApplySelected(Control? root, bool selected)
    {
        // A null root ends the walk, which also covers calls made before a card exists.
        if (root is null) return;
        // A registered control handles its own state, and the walk stops there, so controls below
        // it on that branch are not visited.
        if (SelectionAppliers.TryGetValue(root, out var apply))
        {
            apply(selected);
            return;
        }
        // An unregistered control passes the state down to each logical child, so cards nested
        // anywhere in a container are reached.
        foreach (var child in root.GetLogicalChildren().OfType<Control>())
            ApplySelected(child, selected);
    }

    // MARK: - Card

    /// <summary>The card: squircle silhouette, clipped body, accent stroke and
    /// optional drop shadow. The body docks header / fixed top / output around
    /// a scroll area whose height follows the stored size override.</summary>
    /// <summary>The standard card of a node; the same as <see cref="ModuleCardBits.Shell"/>.</summary>
    internal static Control Card(ModuleEditScope ctx, bool isSelected, Control content) =>
        ModuleCardBits.Shell(ctx, isSelected, content);

    /// <summary>
    /// An explicit fixedTop wins over sticky, which wins over extraHeader, so only one of the three
    /// is shown. A card without a sizeKey, or with resizing turned off, keeps its initial height
    /// and gets no resize strip.
    /// </summary>
    public static Control Card(string accentHex, bool isSelected, Control header, Control scrollBody, Control output,
        string? sizeKey = null, bool headerDivider = true, Control? fixedTop = null, bool dropShadow = false,
        bool enableResize = true, Control? sticky = null, bool frameMaxWidth = false, bool resizable = true,
        Control? extraHeader = null, bool moduleHeaderStyle = true)
    {
        // The sticky part and an extra header both stay fixed above the scroll area; a module-style
        // header draws its divider, a card that isn't resizable keeps its size.
        fixedTop ??= sticky ?? extraHeader;
        // Both flags must hold: a divider needs a module-style header, and resizing needs both
        // enableResize and resizable.
        headerDivider &= moduleHeaderStyle;
        enableResize &= resizable;
        // Scales both shadow opacities. Selected: 0.4 × 0.88 = 0.352, alpha byte 89. Unselected:
        // 0.12 × 0.88 = 0.1056, alpha byte 26. The byte cast in Shadow truncates.
        const double shadowScale = 0.88;
        var accent = NodeSettingsBuilder.HexBrush(accentHex).Color;
        // With frameMaxWidth the width is NaN, so the frame sizes to its content up to 320;
        // otherwise it is fixed at 320. Clipping comes from the squircle set in Reshape, not from
        // the bounds.
        var border = new Border
        {
            Width = frameMaxWidth ? double.NaN : ModuleSize,
            MaxWidth = ModuleSize,
            VerticalAlignment = VerticalAlignment.Top,
            Background = Brushes.Transparent,
            ClipToBounds = false
        };
        // The selection applier rewrites this captured local, and the scrollbar reads it through a
        // lambda, so the stroke width, the clip insets and the bar gap all follow the current
        // selection.
        var strokeW = isSelected ? 2.5 : MacBarGap;
        // When unselected, the accent is drawn with alpha 64 (hex 40) through WithAlpha. The
        // stroke ignores hit testing, so pointer input reaches the content under it.
        var stroke = new Path
        {
            Stroke = isSelected
                ? NodeSettingsBuilder.HexBrush(accentHex)
                : NodeSettingsBuilder.HexBrush(WithAlpha(accentHex, 64)),
            StrokeThickness = strokeW,
            StrokeJoin = PenLineJoin.Round,
            Stretch = Stretch.None,
            IsHitTestVisible = false
        };
        // Paints the card background behind the transparent border, so the body shows this fill
        // inside the clip.
        var silhouette = new Path
        {
            Fill = NodeSettingsBuilder.Brush("LanreraCardBrush", "LanreraSurfaceBrush"),
            Stretch = Stretch.None,
            IsHitTestVisible = false
        };
        Border? shadowHost = null;
        if (dropShadow)
        {
            // A Border is used because BoxShadow draws on one. Its 1-unit inset and 17.5 corner
            // radius approximate the squircle's outline for the shadow.
            shadowHost = new Border
            {
                Margin = new Thickness(1),
                CornerRadius = new CornerRadius(17.5),
                Background = Brushes.Transparent,
                IsHitTestVisible = false,
                BoxShadow = isSelected
                    ? Shadow(accent, 0.4 * shadowScale, 47, 4)
                    : Shadow(Colors.Black, 0.12 * shadowScale, 25, 4)
            };
        }

        // DockPanel lays children out in the order they are added. Top items stack downward,
        // bottom items stack upward, and the scroll host, added last, fills what remains.
        var body = new DockPanel();
        DockPanel.SetDock(header, Dock.Top);
        body.Children.Add(header);
        if (headerDivider)
        {
            var headerLine = Divider();
            DockPanel.SetDock(headerLine, Dock.Top);
            body.Children.Add(headerLine);
        }
        // The fixed top section always gets its own divider, whatever headerDivider says.
        if (fixedTop is not null)
        {
            DockPanel.SetDock(fixedTop, Dock.Top);
            body.Children.Add(fixedTop);
            var fixedLine = Divider();
            DockPanel.SetDock(fixedLine, Dock.Top);
            body.Children.Add(fixedLine);
        }
        DockPanel.SetDock(output, Dock.Bottom);
        ModuleCardBits.Part(output, "output");
        body.Children.Add(output);
        // The divider is added after the output, so it docks just above it.
        var outputLine = Divider();
        DockPanel.SetDock(outputLine, Dock.Bottom);
        body.Children.Add(outputLine);

        ModuleCardBits.PreparePromptBoxes(scrollBody, sizeKey);
        ModuleCardBits.MarkMacPlaceholders(scrollBody);
        ModuleCardBits.FixWrappingRows(scrollBody);
        // The initial scroll height is ModuleSize plus the stored extra. For example, an extra of
        // 100 gives 420.
        var startExtra = ModuleCardSizeStore.Get(sizeKey);
        // The native vertical bar is hidden because ScrollWithMacBar overlays its own. Horizontal
        // scrolling is disabled, so content is measured to the card width.
        var scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Height = ModuleSize + startExtra,
            Content = scrollBody
        };
        ModuleCardBits.LinkPromptGrowth(scrollBody, scroll, ModuleSize);
        // The stroke width is passed as a function so the bar always uses the current width.
        // resyncBar is handed back so the selection applier can reposition the bar after the width
        // changes.
        body.Children.Add(ScrollWithMacBar(scroll, () => strokeW, out var resyncBar));
        border.Child = body;

        // Holds the last non-empty bounds, so the selection applier can rebuild the geometry
        // without waiting for a new bounds notification.
        var lastBounds = default(Rect);
        void Reshape(Rect r)
        {
            // Empty bounds, as before the first layout, are ignored. A Reshape(default) call from
            // the applier is then a no-op.
            if (r.Width <= 0 || r.Height <= 0) return;
            lastBounds = r;
            // Three nested squircles are built. The silhouette fills the full bounds. The stroke
            // path is inset by half the width, because a stroke is centred on its path. The clip
            // is inset by the full width, so content stays inside the stroke. For a selected
            // 320×400 card: stroke at 1.25 with size 317.5×397.5 and radius 17.25, clip at 2.5
            // with size 315×395 and radius 16.
            silhouette.Data = Squircle(0, 0, r.Width, r.Height, CardRadius);
            stroke.Data = Squircle(strokeW / 2, strokeW / 2, r.Width - strokeW, r.Height - strokeW, CardRadius - strokeW / 2);
            border.Clip = Squircle(strokeW, strokeW, r.Width - strokeW * 2, r.Height - strokeW * 2, CardRadius - strokeW);
        }
        border.GetObservable(Visual.BoundsProperty).Subscribe(new AnonymousObserver<Rect>(Reshape));

        // Grid children draw in the order added: shadow, silhouette, content, then the stroke on
        // top.
        var card = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top
        };
        if (shadowHost is not null) card.Children.Add(shadowHost);
        card.Children.Add(silhouette);
        card.Children.Add(border);
        card.Children.Add(stroke);

        // Reapplies the same styling rules as construction. strokeW is updated first, so Reshape
        // and the scrollbar resync both use the new width.
        SelectionAppliers.AddOrUpdate(card, sel =>
        {
            strokeW = sel ? 2.5 : MacBarGap;
            stroke.Stroke = sel
                ? NodeSettingsBuilder.HexBrush(accentHex)
                : NodeSettingsBuilder.HexBrush(WithAlpha(accentHex, 64));
            stroke.StrokeThickness = strokeW;
            if (shadowHost is not null)
                shadowHost.BoxShadow = sel
                    ? Shadow(accent, 0.4 * shadowScale, 47, 4)
                    : Shadow(Colors.Black, 0.12 * shadowScale, 25, 4);
            Reshape(lastBounds);
            resyncBar();
        });

        // Without a key or with resizing disabled, the card never subscribes to the store and has
        // no resize strip.
        if (sizeKey is null || !enableResize) return card;

        // Sets this card's height to ModuleSize plus the extra value passed with the notification.
        void OnSizeChanged(string _, double v) => scroll.Height = ModuleSize + v;
        scroll.AttachedToVisualTree += (_, _) =>
        {
            // Removing before adding keeps one handler across repeated attachments. The height is
            // then read again, because changes made while detached were missed.
            ModuleCardSizeStore.Changed -= OnSizeChanged;
            ModuleCardSizeStore.Changed += OnSizeChanged;
            scroll.Height = ModuleSize + ModuleCardSizeStore.Get(sizeKey);
        };
        // Detaching unsubscribes, so the static store event stops holding this card's handler.
        scroll.DetachedFromVisualTree += (_, _) => ModuleCardSizeStore.Changed -= OnSizeChanged;
        // Added last, so the bottom strip sits above the content and receives drags.
        card.Children.Add(ResizeHandle(sizeKey, scroll, startExtra));
        return card;
    }

    /// <summary>The resize thumb: a strip across the bottom edge of the card —
    /// drag down to grow the node, up to shrink. The size is persisted through
    /// <see cref="ModuleCardSizeStore"/>.</summary>
    private static Control ResizeHandle(string sizeKey, ScrollViewer scroll, double startExtra)
    {
        // Minimal custom Thumb: a transparent surface with no default chrome.
        var thumb = new Thumb
        {
            Height = BottomResizeStrip,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Bottom,
            Cursor = new Cursor(StandardCursorType.SizeNorthSouth),
            Template = new FuncControlTemplate<Thumb>((_, _) => new Border
            {
                Background = Brushes.Transparent
            }),
            [ToolTip.TipProperty] = WorkflowLocalizer.L("wf.editorView.resizeNodes"),
        };
        // Holds the running extra height for the current drag.
        var extra = startExtra;
        // Each drag starts from the value currently stored for the key, not from the value the
        // card was built with.
        thumb.DragStarted += (_, _) => extra = ModuleCardSizeStore.Get(sizeKey);
        thumb.DragDelta += (_, ev) =>
        {
            // Adds each drag delta's Y and clamps the result to 0–800, giving scroll heights from
            // 320 to 1120. For example, 100 plus 30 gives 130, and 50 minus 200 clamps to 0.
            extra = Math.Clamp(extra + ev.Vector.Y, 0, 800);
            ModuleCardSizeStore.Set(sizeKey, extra);
            // Reading back from the store keeps the height equal to what the store holds after
            // Set.
            scroll.Height = ModuleSize + ModuleCardSizeStore.Get(sizeKey);
        };
        thumb.DragCompleted += (_, _) =>
        {
            // After Commit, the local extra and the height are both re-synced to the stored value.
            ModuleCardSizeStore.Commit(sizeKey);
            extra = ModuleCardSizeStore.Get(sizeKey);
            scroll.Height = ModuleSize + extra;
        };
        return thumb;
    }

    // MARK: - Headers

    public static Control HeaderStrong(string typeSymbol, string typeName, string accentHex, string? subtitle,
        Action? onDelete, IReadOnlyList<string>? validationIssues = null, bool hasError = false,
        bool keepEmptySubtitleLine = false, bool deletable = true)
    {
        // A node that can't be deleted shows no delete button.
        if (!deletable) onDelete = null;
        // A diagonal gradient runs from the full accent to the accent at alpha 179 (hex B3).
        var grad = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative)
        };
        grad.GradientStops.Add(new GradientStop(NodeSettingsBuilder.HexBrush(accentHex).Color, 0));
        grad.GradientStops.Add(new GradientStop(NodeSettingsBuilder.HexBrush(WithAlpha(accentHex, 179)).Color, 1));

        // The corner radius is 0 because the card's squircle clip shapes the outer corners.
        var root = new Border
        {
            Padding = new Thickness(12),
            Background = grad.ToImmutable(),
            CornerRadius = new CornerRadius(0)
        };

        // The glass square takes DockPanel's default left dock. The delete button is added before
        // the indicator, so it sits rightmost with the indicator to its left. The title stack,
        // added last, fills the middle and trims.
        var outer = new DockPanel();

        // { icon glass square } { title 14 semibold + subtitle 9 }
        var glass = new Border
        {
            Width = 28,
            Height = 28,
            CornerRadius = new CornerRadius(8),
            Margin = new Thickness(0, 0, 8, 0),
            Background
                = new SolidColorBrush(Color.FromArgb(38, 255, 255, 255), 1),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new SymbolIcon
            {
                Symbol = typeSymbol,
                PointSize = 14,
                FallbackSize = 16,
                Weight = Lanrera.Avalonia.Platform.SymbolWeight.Semibold,
                Brush = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
        outer.Children.Add(glass);

        if (onDelete is not null)
        {
            const double targetSide = 15.5;
            var del = new Border
            {
                Width = 13.5,
                Height = targetSide,
                Background = Brushes.Transparent,
                VerticalAlignment = VerticalAlignment.Center,
                Child = new SymbolIcon
                {
                    Symbol = "trash",
                    PointSize = 12,
                    FallbackData = Fallback("trash"),
                    FallbackSize = 14,
                    Brush = new SolidColorBrush(Color.FromArgb(153, 255, 255, 255), 1),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
            // Primary pointer down/up with a pointer-capture release: the
            // delete fires only when released inside the target.
            var pressed = false;
            // Only a left-button press arms the delete. Capturing the pointer makes the release
            // arrive at this border even if the pointer has moved off it.
            del.PointerPressed += (_, e) =>
            {
                if (!e.GetCurrentPoint(del).Properties.IsLeftButtonPressed) return;
                pressed = true;
                e.Pointer.Capture(del);
                e.Handled = true;
            };
            del.PointerReleased += (_, e) =>
            {
                var wasPressed = pressed;
                pressed = false;
                var p = e.GetPosition(del);
                // The release position is tested against the border's own bounds in local
                // coordinates. Together with the armed flag, this means that pressing outside, or
                // dragging out before releasing, deletes nothing.
                var inside = p.X >= 0 && p.Y >= 0 && p.X <= del.Bounds.Width && p.Y <= del.Bounds.Height;
                e.Pointer.Capture(null);
                e.Handled = true;
                if (wasPressed && inside) onDelete();
            };
            // A lost capture disarms the button, so a later release cannot fire without a fresh
            // press.
            del.PointerCaptureLost += (_, _) => pressed = false;
            DockPanel.SetDock(del, Dock.Right);
            outer.Children.Add(del);
        }

        // Validation indicator — only rendered when there is at least one
        // message; the full text rides the tooltip.
        if (validationIssues is { Count: > 0 } messages)
        {
            var indicatorSymbol = hasError ? "exclamationmark.triangle.fill" : "exclamationmark.circle.fill";
            // The icon is sized from the NativeFrames entry for the chosen symbol at size 14.
            var frame = ModuleCardBits.NativeFrames[(indicatorSymbol, 14)];
            var indicator = new SymbolIcon
            {
                Symbol = indicatorSymbol,
                FallbackData =
                    Fallback(indicatorSymbol),
                FallbackSize = 16,
                PointSize = 14,
                Width = frame.Item1,
                Height = frame.Item2,
                Brush = hasError
                    ? NodeSettingsBuilder.Brush("LanreraSystemYellowBrush")
                    : new SolidColorBrush(Color.FromArgb(179, 255, 255, 255), 1),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, onDelete is null ? 0 : 8, 0)
            };
            // Every issue is listed in the tooltip, one per line.
            ToolTip.SetTip(indicator, string.Join("\n", messages));
            DockPanel.SetDock(indicator, Dock.Right);
            outer.Children.Add(indicator);
        }

        var titleStack = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        titleStack.Children.Add(new TextBlock
        {
            Text = typeName,
            FontSize = 14,
            LineHeight = 17,
            FontWeight = FontWeight.SemiBold,
            Foreground = Brushes.White,
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        // A present subtitle gets a 9-point line with line height 11. Otherwise,
        // keepEmptySubtitleLine adds a 14-high spacer in its place.
        if (!string.IsNullOrEmpty(subtitle))
            titleStack.Children.Add(
                new TextBlock
                {
                    Text = subtitle,
                    FontSize = 9,
                    LineHeight = MacBarWidth,
                    Foreground
                        = new SolidColorBrush(Color.FromArgb(179, 255, 255, 255), 1),
                    TextTrimming = TextTrimming.CharacterEllipsis
                });
        else if (keepEmptySubtitleLine)
            // Holds the subtitle line so the header height doesn't change
            // between an empty and a filled subtitle.
            titleStack.Children.Add(new Border { Height = 14 });
        outer.Children.Add(titleStack);

        root.Child = outer;
        return root;
    }

    /// <summary>Subtle header: the practical strip every module uses.</summary>
    public static Control HeaderSubtle(string accentHex, string sfSymbol, string title,
        Control? rightAccessory, Control? belowRow = null)
    {
        // A vertical gradient runs from the card surface colour to the accent at alpha 20.
        var grad = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative)
        };
        grad.GradientStops.Add(new GradientStop(NodeSettingsBuilder.Brush("LanreraCardBrush", "LanreraSurfaceBrush").Color, 0));
        grad.GradientStops.Add(new GradientStop(NodeSettingsBuilder.HexBrush(WithAlpha(accentHex, 20)).Color, 1));

        var root = new Border
        {
            Padding = new Thickness(16),
            Background = grad.ToImmutable(),
            CornerRadius = new CornerRadius(0)
        };

        var col = new StackPanel();
        // The 12-unit bottom gap is added only when a row follows beneath.
        var row = new DockPanel { Margin = new Thickness(0, 0, 0, belowRow is null ? 0 : 12) };
        var glass = new Border
        {
            Width = 28,
            Height = 28,
            CornerRadius = new CornerRadius(8),
            Margin = new Thickness(0, 0, 8, 0),
            Background = NodeSettingsBuilder.HexBrush(WithAlpha(accentHex, 38)),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new SymbolIcon
            {
                Symbol = sfSymbol,
                Weight = Lanrera.Avalonia.Platform.SymbolWeight.Semibold,
                FallbackData = Fallback(sfSymbol),
                FallbackSize = 16,
                PointSize = 14,
                Brush = NodeSettingsBuilder.HexBrush(accentHex),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
        row.Children.Add(glass);
        // The accessory is docked right before the title is added, so the title takes the
        // remaining width and trims.
        if (rightAccessory is not null)
        {
            DockPanel.SetDock(rightAccessory, Dock.Right);
            row.Children.Add(rightAccessory);
        }
        row.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 15,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = NodeSettingsBuilder.Brush("LanreraSystemLabelBrush"),
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        col.Children.Add(row);
        if (belowRow is not null) col.Children.Add(belowRow);

        root.Child = col;
        return root;
    }

    /// <summary>The accent-tinted output wrapper; padding defaults to 12.</summary>
    public static Border OutputContainer(string accentHex, Control content, Thickness? padding = null)
        => new()
        {
            Padding = padding ?? new Thickness(BottomResizeStrip),
            Background = NodeSettingsBuilder.HexBrush(WithAlpha(accentHex, 8)),
            Child = content
        };

    /// <summary>"▸ Output data" + optional right capsule.</summary>
    public static Control OutputHeaderRow(string accentHex, string? typeCapsule = null, double fontSize = 11)
    {
        var row = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };

        // The capsule is docked right before the label stack is added, so the label fills the rest
        // of the row.
        if (typeCapsule is not null)
        {
            var capsule = new Border
            {
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(6, 2, 6, 2),
                Background = NodeSettingsBuilder.HexBrush(WithAlpha(accentHex, 26)),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = typeCapsule,
                    FontSize = 10,
                    FontWeight = FontWeight.Medium,
                    FontFamily = NodeSettingsBuilder.Mono,
                    Foreground = NodeSettingsBuilder.HexBrush(accentHex),
                    LineHeight = 13
                }
            };
            DockPanel.SetDock(capsule, Dock.Right);
            row.Children.Add(capsule);
        }

        var left = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        var output = new SymbolIcon
        {
            Symbol = "arrow.right.circle.fill",
            Weight = Lanrera.Avalonia.Platform.SymbolWeight.Regular,
            FallbackData = Fallback("arrow.right.circle.fill"),
            FallbackSize = fontSize + 2,
            PointSize = fontSize,
            Margin = new Thickness(0, 0, 8, 0),
            Brush = NodeSettingsBuilder.HexBrush(accentHex),
            VerticalAlignment = VerticalAlignment.Center
        };
        // The icon frame is fixed only when NativeFrames has an entry for this font size;
        // otherwise the icon sizes itself.
        if (ModuleCardBits.NativeFrames.TryGetValue(("arrow.right.circle.fill", fontSize), out var outFrame))
        {
            output.Width = outFrame.Item1;
            output.Height = outFrame.Item2;
        }
        left.Children.Add(output);
        // The label box is 14 high at the default font size of 11 or larger, and 13 below that.
        left.Children.Add(ModuleCardBits.SwiftUiBox(new TextBlock
        {
            FontSize = fontSize,
            FontWeight = FontWeight.SemiBold,
            Foreground = NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush"),
            VerticalAlignment = VerticalAlignment.Center,
            Text = WorkflowLocalizer.L("wf.outputData")
        }, fontSize >= MacBarWidth ? 14 : 13));
        row.Children.Add(left);
        return row;
    }

    /// <summary>One <c>output $name</c> tag.</summary>
    public static Control OutputFieldTag(string sfSymbol, string name, string accentHex)
    {
        var chip = new Border
        {
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(6, 3, 6, 3),
            Background = FillTertiary()
        };
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        var symbol = new SymbolIcon
        {
            Symbol = sfSymbol,
            Weight = Lanrera.Avalonia.Platform.SymbolWeight.Regular,
            FallbackData = Fallback(sfSymbol),
            FallbackSize = 10,
            PointSize = 8,
            Margin = new Thickness(0, 0, 3, 0),
            Brush = NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush"),
            VerticalAlignment = VerticalAlignment.Center
        };
        // The symbol frame is looked up at point size 8, matching PointSize, and is applied only
        // if found.
        if (ModuleCardBits.NativeFrames.TryGetValue((sfSymbol, 8), out var symbolFrame))
        {
            symbol.Width = symbolFrame.Item1;
            symbol.Height = symbolFrame.Item2;
        }
        row.Children.Add(symbol);
        row.Children.Add(
            ModuleCardBits.SwiftUiBox(new TextBlock
            {
                Text = name,
                FontSize = 9,
                FontWeight = FontWeight.Medium,
                Foreground
                    = NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush"),
                VerticalAlignment = VerticalAlignment.Center
            }, MacBarWidth));

        chip.Child = row;
        return chip;
    }

    /// <summary>Wrapping tag row — inter-tag 6, line 6.</summary>
    public static WrapPanel TagWrap() => new() { ItemSpacing = 6, LineSpacing = 6 };

    /// <summary>
    /// Tags are added in argument order. Passing no tags returns an empty wrap panel.
    /// </summary>
    public static WrapPanel TagFlow(params Control[] tags)
    {
        var wrap = TagWrap();
        foreach (var tag in tags) wrap.Children.Add(tag);
        return wrap;
    }

    /// One-pixel divider.
    public static Border Divider()
        => new()
        {
            Height = 1,
            Background = NodeSettingsBuilder.Brush("LanreraBorderBrush")
        };

    /// The card's overlay scrollbar: scroll viewport + track + thumb share one
    /// grid; the bars appear while scrolling or hovering the trailing strip and
    /// fade out after a second.
    private static Control ScrollWithMacBar(ScrollViewer scroll, Func<double> strokeW, out Action resync)
    {
        // Bars start hidden and ignore hit testing, so they never take scroll or pointer input
        // from the viewer.
        Border Bar(byte r, byte h, byte i)
        {
            var b = new Border
            {
                Width = MacBarWidth,
                CornerRadius = new CornerRadius(5.5),
                Background = new SolidColorBrush(Color.FromRgb(r, h, i), 1),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                IsHitTestVisible = false,
                IsVisible = false
            };
            return b;
        }

        var track = Bar(243, 243, 243);
        var thumb = Bar(122, 122, 122);
        track.Opacity = 0;
        thumb.Opacity = 0;
        // Both bars fade over 250 ms whenever their opacity changes.
        foreach (var b in new[] { track, thumb })
            b.Transitions = new Transitions
            {
                new DoubleTransition
                    { Property = Visual.OpacityProperty, Duration = TimeSpan.FromMilliseconds(250) }
            };

        // Fires once after one second: the tick stops the timer, and it hides the bars only if the
        // pointer is not hovering the strip.
        var hideTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        var hovering = false;
        hideTimer.Tick += (_, _) =>
        {
            hideTimer.Stop();
            if (hovering) return;
            track.Opacity = 0;
            thumb.Opacity = 0;
        };
        // Restarting the timer means each scroll or hover refresh pushes the hide back by a full
        // second.
        void ShowTransient()
        {
            track.Opacity = 1;
            thumb.Opacity = 1;
            hideTimer.Stop();
            hideTimer.Start();
        }

        // Recomputes bar visibility, height and position from extent, viewport and offset. It is
        // called from the size, offset and selection hooks.
        void Resize(Size _ = default)
        {
            var ext = scroll.Extent.Height;
            var view = scroll.Viewport.Height;
            // Content counts as overflowing only if it exceeds the viewport by more than 0.5.
            // Otherwise both bars are hidden and nothing else is computed.
            var overflowing = ext > view + 0.5; // short cards — no track at all
            if (track.IsVisible != overflowing) track.IsVisible = overflowing;
            if (thumb.IsVisible != overflowing) thumb.IsVisible = overflowing;
            if (!overflowing || view <= 0) return;
            // The track spans the viewport minus a 3-unit inset at the top and bottom. Writes that
            // would change a size by 0.5 or less are skipped.
            var trackH = Math.Max(0, view - MacBarInset - MacBarInset);
            if (double.IsNaN(track.Height) || Math.Abs(track.Height - trackH) > 0.5) track.Height = trackH;
            // The bar keeps clear of the card stroke, whatever its width.
            var gap = strokeW() + MacBarGap;
            var m = new Thickness(0, MacBarInset, gap, 0);
            if (track.Margin != m) track.Margin = m;
            // Thumb = track x viewport/contents, positioned by the scroll fraction.
            var thumbH = Math.Max(22, trackH * view / ext);
            var travel = Math.Max(1, ext - view);
            var top = MacBarInset + (trackH - thumbH) * Math.Clamp(scroll.Offset.Y / travel, 0, 1);
            if (double.IsNaN(thumb.Height) || Math.Abs(thumb.Height - thumbH) > 0.5) thumb.Height = thumbH;
            var tm = new Thickness(0, top, gap, 0);
            if (thumb.Margin != tm) thumb.Margin = tm;
        }

        scroll.GetObservable(ScrollViewer.ExtentProperty).Subscribe(new AnonymousObserver<Size>(Resize));
        scroll.GetObservable(ScrollViewer.ViewportProperty).Subscribe(new AnonymousObserver<Size>(Resize));
        var lastOffset = scroll.Offset;
        // Each offset change repositions the thumb, but the bars only appear when the vertical
        // offset moves by more than 0.5 and the thumb is visible.
        scroll.GetObservable(ScrollViewer.OffsetProperty).Subscribe(new AnonymousObserver<Vector>(o =>
        {
            Resize();
            if (Math.Abs(o.Y - lastOffset.Y) > 0.5 && thumb.IsVisible) ShowTransient();
            lastOffset = o;
        }));

        // The Grid overlays the right-aligned bars on top of the scroll viewer.
        var host = new Grid();
        host.Children.Add(scroll);
        host.Children.Add(track);
        host.Children.Add(thumb);
        host.PointerMoved += (_, e) =>
        {
            // The hover strip is measured from the right edge: 11 + stroke + 1.5 + 6. That is 20
            // units when unselected and 21 when selected.
            var inStrip = e.GetPosition(host).X > host.Bounds.Width - (MacBarWidth + strokeW() + MacBarGap + 6);
            // Staying inside the strip keeps the bars shown. Staying outside changes nothing.
            if (inStrip == hovering)
            {
                if (inStrip) ShowTransient();
                return;
            }
            // Entering the strip shows the bars only when there is content to scroll. Leaving it
            // starts the one-second fade.
            hovering = inStrip;
            if (inStrip && thumb.IsVisible) ShowTransient();
            else if (!inStrip)
            {
                // Exit is the same 1s fade as after a scroll.
                hideTimer.Stop();
                hideTimer.Start();
            }
        };
        host.PointerExited += (_, _) =>
        {
            hovering = false;
            hideTimer.Stop();
            hideTimer.Start();
        };
        // Hands the caller a way to re-run the layout, for when the stroke width changes but no
        // scroll property does.
        resync = () => Resize();
        return host;
    }

    /// Squircle outline: straight edges joined by cubic corners.
    public static Geometry Squircle(double x0, double y0, double w, double h, double r)
    {
        Point P(double px, double py) => new(x0 + px, y0 + py);

        // r is clamped to between 0 and half the shorter side.
        r = Math.Max(0, Math.Min(r, Math.Min(w, h) / 2));
        // b is how far each straight edge stops short of a corner; c and d are the control-point
        // offsets of the corner curves. For r = 18.5: b ≈ 28.28, c ≈ 17.86, d ≈ 2.07, with b
        // capped at half the shorter side.
        var b = Math.Min(r * 1.5286, Math.Min(w, h) / 2);
        var c = b * 0.6314;
        var d = b * 0.0733;
        var g = new StreamGeometry();
        using (var ctx = g.Open())
        {
            // The figure runs clockwise from the top edge, one line plus one cubic corner per
            // side, and ends closed and filled.
            ctx.BeginFigure(P(b, 0), true);
            ctx.LineTo(P(w - b, 0));
            ctx.CubicBezierTo(P(w - c, 0), P(w, d), P(w, b));
            ctx.LineTo(P(w, h - b));
            ctx.CubicBezierTo(P(w, h - d), P(w - c, h), P(w - b, h));
            ctx.LineTo(P(b, h));
            ctx.CubicBezierTo(P(c, h), P(0, h - d), P(0, h - b));
            ctx.LineTo(P(0, b));
            ctx.CubicBezierTo(P(0, d), P(c, 0), P(b, 0));
            ctx.EndFigure(true);
        }

        return g;
    }

    // MARK: - Accent resolution

    /// The accent color from the theme resource, as #RRGGBB, or the fallback.
    public static string AccentHex(string brushKey, string fallbackHex)
    {
        // Looks up the brush under the current theme variant and keeps only the RGB channels,
        // dropping alpha. The fallback is returned when there is no application, the key is
        // missing, or the resource is not a solid colour brush.
        if (global::Avalonia.Application.Current is { } app
            && app.TryGetResource(brushKey, app.ActualThemeVariant, out var brush)
            && brush is ISolidColorBrush sb)
        {
            var c = sb.Color;
            return $"#{c.R:X2}{c.G:X2}{c.B:X2}";
        }
        return fallbackHex;
    }

    /// The edit scope's accent, through <see cref="AccentHex(string,string)"/>.
    public static string AccentHex(ModuleEditScope ctx)
        => AccentHex(ctx.AccentBrushKey, ctx.AccentFallbackHex);

    /// <summary>
    /// The theme is checked at call time, so a returned brush does not follow a later theme switch.
    /// </summary>
    public static ISolidColorBrush FillTertiary()
        => global::Avalonia.Application.Current?.ActualThemeVariant == ThemeVariant.Dark
            ? new SolidColorBrush(Color.FromArgb(18, 255, 255, 255), 1)
            : new SolidColorBrush(Color.FromArgb(26, 142, 142, 147), 1);

    public static ISolidColorBrush FillQuaternary()
        => global::Avalonia.Application.Current?.ActualThemeVariant == ThemeVariant.Dark
            ? new SolidColorBrush(Color.FromArgb(10, 255, 255, 255), 1)
            : new SolidColorBrush(Color.FromArgb(13, 142, 142, 147), 1);

    /// <summary>
    /// A six-digit colour such as "#FF9500" with alpha 64 becomes "#40FF9500". Any other length
    /// comes back with only the '#' restored and the alpha ignored.
    /// </summary>
    public static string WithAlpha(string hex, byte alpha)
    {
        hex = hex.TrimStart('#');
        return hex.Length != 6 ? "#" + hex : $"#{alpha:X2}{hex}";
    }

    // MARK: - Icon fallbacks

    internal static Geometry? Fallback(string symbol)
        => SymbolFallbackGeometryConverter.KeyFor(symbol) is { } key
        && global::Avalonia.Application.Current is { } app
        && app.TryGetResource(key, app.ActualThemeVariant, out var g)
        && g is Geometry geometry ? geometry : null;

    // MARK: - Card shadow

    private static BoxShadows Shadow(Color color, double opacity, double blur, double offsetY)
        => new(new BoxShadow
        {
            OffsetX = 0,
            OffsetY = offsetY,
            Blur = blur,
            Spread = 0,
            Color = Color.FromArgb((byte)Math.Clamp(opacity * 255, 0, 255), color.R, color.G, color.B)
        });
}
