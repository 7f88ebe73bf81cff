using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Lanrera.Avalonia.Controls;
using Lanrera.Avalonia.Platform;
using Lanrera.Avalonia.Views.Workflow.Components;
using Lanrera.Avalonia.Views.Workflow.SettingsPanels;
using Lanrera.Windows.Views.Workflow.NodeUI;
using Lanrera.Windows.Views.Workflow.NodeUI.ModuleViews;
using Lanrera.Windows.Views.Workflow.SettingsPanels;

namespace Lanrera.Avalonia.Views.Workflow.NodeUI.ModuleViews;

/// <summary>Small building blocks shared by the module cards: the card shell, field labels,
/// plain and prompt fields, pills, segmented pickers, switches, icons and the passes that
/// <see cref="ModuleCardChrome.Card"/> runs over a card body.</summary>
internal static class ModuleCardBits
{
    /// <summary>Part key of a field group inside a card body.</summary>
    private static readonly AttachedProperty<string?> PartKeyProperty =
        AvaloniaProperty.RegisterAttached<Control, string?>("PartKey", typeof(ModuleCardBits));

    /// <summary>Prompt boxes that grow with the card: each box and its base height.</summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<TextBox, object> PromptBaseHeights = new();

    /// <summary>Symbol frames (width, height) at a point size, as the native symbols draw them.</summary>
    public static readonly IReadOnlyDictionary<(string Symbol, double PointSize), (double, double)> NativeFrames =
        new Dictionary<(string, double), (double, double)>
        {
            [("exclamationmark.triangle.fill", 14)] = (17, 15),
            [("exclamationmark.circle.fill", 14)] = (16, 16),
            [("arrow.right.circle.fill", 11)] = (12, 12),
            [("arrow.right.circle.fill", 10)] = (11, 11),
        };

    // MARK: - Card

    /// <summary>The standard card for a module: strong header, the given body and the output
    /// block, redrawn when the graph changes.</summary>
    public static Control Shell(ModuleEditScope ctx, bool isSelected, Control content)
    {
        var vm = ctx.Vm;
        var nodeId = ctx.NodeId;
        string accent = ModuleCardChrome.AccentHex(ctx);
        var header = ModuleCardChrome.HeaderStrong(
            ctx.TypeSymbol, ctx.TypeName, accent, ctx.HeaderSubtitle,
            () => vm.DeleteNode(nodeId), ctx.ValidationMessages, vm.HasErrors(nodeId));

        var output = GenericModuleCard.OutputBlock(vm, nodeId, ctx.Node, accent);

        return ModuleCardChrome.Card(accent, isSelected, header, content, output,
            sizeKey: ModuleCardChrome.SizeKey(vm.Workflow.Id, nodeId));
    }

    /// <summary>Names a field group of the card by its part key and returns it.</summary>
    public static T Part<T>(T control, string key) where T : Control
    {
        control.SetValue(PartKeyProperty, key);
        return control;
    }

    // MARK: - Brushes

    /// <summary>The brush's colour at the given opacity.</summary>
    public static IBrush Tint(IBrush brush, double opacity)
        => brush is ISolidColorBrush s ? new SolidColorBrush(s.Color, Math.Clamp(opacity, 0, 1) * s.Opacity) : brush;

    /// <summary>The brush's colour with its alpha scaled by factor.</summary>
    public static IBrush Fade(IBrush brush, double factor)
    {
        if (brush is not ISolidColorBrush s) return brush;
        var c = s.Color;
        return new SolidColorBrush(Color.FromArgb((byte)Math.Clamp(c.A * factor, 0, 255), c.R, c.G, c.B), s.Opacity);
    }

    public static ISolidColorBrush SwitchOnBrush()
        => NodeSettingsBuilder.Brush("LanreraSystemGreenBrush", "LanreraAccentColorBrush");

    public static ISolidColorBrush SwitchOffBrush()
        => Application.Current?.ActualThemeVariant == ThemeVariant.Dark
            ? new SolidColorBrush(Color.FromArgb(41, 255, 255, 255))
            : new SolidColorBrush(Color.FromArgb(41, 120, 120, 128));

    public static ISolidColorBrush SwitchKnobBrush() => new SolidColorBrush(Colors.White);

    // MARK: - Text

    public static Control FieldLabel(string text) => new TextBlock
    {
        Text = text,
        FontSize = 10,
        FontWeight = FontWeight.SemiBold,
        Foreground = NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush"),
    };

    public static Control HintText(string text, double fontSize = 9) => new KoreanTextBlock
    {
        Text = text,
        FontSize = fontSize,
        TextWrapping = TextWrapping.Wrap,
        Foreground = NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush"),
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>A section caption: a small symbol before a semibold title.</summary>
    public static Control SectionHead(string symbol, string text)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
        var brush = NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush");
        row.Children.Add(Icon(symbol, 9, brush));
        row.Children.Add(new TextBlock
        {
            Text = text,
            FontSize = 10,
            FontWeight = FontWeight.SemiBold,
            Foreground = brush,
            VerticalAlignment = VerticalAlignment.Center,
        });
        return row;
    }

    /// <summary>Sizes a control to its content (no stretching), never narrower than minWidth.</summary>
    public static T SwiftUiBox<T>(T content, double minWidth = 0) where T : Control
    {
        content.HorizontalAlignment = HorizontalAlignment.Left;
        content.VerticalAlignment = VerticalAlignment.Center;
        content.MinWidth = minWidth;
        return content;
    }

    // The option's icon goes before its label when an icon size is asked for.
    private static Control SegmentContent(NodeOption option, double iconSize, TextBlock label)
    {
        if (iconSize <= 0 || string.IsNullOrEmpty(option.Icon)) return label;
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 3, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        row.Children.Add(new SymbolIcon { Symbol = option.Icon, PointSize = iconSize, FallbackSize = iconSize, Brush = label.Foreground, VerticalAlignment = VerticalAlignment.Center });
        row.Children.Add(label);
        return row;
    }

    public static Control MiniBadge(string text, string accentHex) => new Border
    {
        CornerRadius = new CornerRadius(4),
        Padding = new Thickness(5, 1),
        Margin = new Thickness(6, 0, 0, 0),
        VerticalAlignment = VerticalAlignment.Center,
        Background = NodeSettingsBuilder.HexBrush(ModuleCardChrome.WithAlpha(accentHex, 26)),
        Child = new TextBlock
        {
            Text = text,
            FontSize = 8,
            FontWeight = FontWeight.SemiBold,
            Foreground = NodeSettingsBuilder.HexBrush(accentHex),
        },
    };

    // MARK: - Icons

    public static Control Icon(string symbol, double size, IBrush brush) => new SymbolIcon
    {
        Symbol = symbol,
        Weight = SymbolWeight.Regular,
        FallbackData = ModuleCardChrome.Fallback(symbol),
        FallbackSize = size + 2,
        PointSize = size,
        Brush = brush,
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>An icon in the frame the native symbol takes at this size, where that is known.</summary>
    public static Control NativeIcon(string symbol, double size, IBrush brush)
    {
        var icon = Icon(symbol, size, brush);
        if (NativeFrames.TryGetValue((symbol, size), out var frame))
        {
            icon.Width = frame.Item1;
            icon.Height = frame.Item2;
        }
        return icon;
    }

    /// <summary>A symbol beside wrapped secondary text; a NaN line height leaves both at their natural height.</summary>
    public static DockPanel IconLine(string symbol, IBrush brush, string text, double iconSize, double fontSize, double lineHeight, double gap = 5)
    {
        var row = new DockPanel();
        var icon = Icon(symbol, iconSize, brush);
        icon.Width = lineHeight;
        icon.Margin = new Thickness(0, 0, gap, 0);
        icon.VerticalAlignment = VerticalAlignment.Top;
        DockPanel.SetDock(icon, Dock.Left);
        row.Children.Add(icon);
        row.Children.Add(new KoreanTextBlock
        {
            Text = text,
            FontSize = fontSize,
            LineHeight = lineHeight,
            TextWrapping = TextWrapping.Wrap,
            Foreground = NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush"),
        });
        return row;
    }

    /// <summary>A description box: accent symbol and wrapped text on an accent tint.</summary>
    public static Control InfoBox(string symbol, string text, string accentHex,
        double iconSize = 11, double fontSize = 10, double alpha = 0.06)
    {
        var accent = NodeSettingsBuilder.HexBrush(accentHex);
        var row = IconLine(symbol, accent, text, iconSize, fontSize, double.NaN, gap: 8);
        return new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10, 8),
            Background = Tint(accent, alpha),
            Child = row,
        };
    }

    /// <summary>A note line: accent symbol beside wrapped secondary text.</summary>
    public static Control NoteRow(string symbol, string text, string accentHex, double iconSize, double fontSize)
    {
        var row = IconLine(symbol, NodeSettingsBuilder.HexBrush(accentHex), text, iconSize, fontSize, double.NaN, gap: 6);
        row.Margin = new Thickness(12, 10);
        return row;
    }

    // MARK: - Lines and strokes

    public static Control FaintDivider() => new Border
    {
        Height = 1,
        Margin = new Thickness(12, 0),
        Background = Fade(NodeSettingsBuilder.Brush("LanreraBorderMediumBrush", "LanreraBorderBrush"), 0.5),
    };

    /// <summary>A hairline edge around the box.</summary>
    public static T EdgeStroke<T>(T box) where T : Border
    {
        box.BorderBrush = NodeSettingsBuilder.Brush("LanreraBorderMediumBrush", "LanreraBorderBrush");
        box.BorderThickness = new Thickness(1);
        return box;
    }

    /// <summary>Draws the stroke over the field's edge with the given corner radius.</summary>
    public static void OverlayStroke(TemplatedControl field, IBrush stroke, double radius)
    {
        field.BorderBrush = stroke;
        field.BorderThickness = new Thickness(1);
        field.CornerRadius = new CornerRadius(radius);
    }

    /// <summary>Keeps the field's own background and stroke while hovered or focused.</summary>
    public static void MarkPlainStroke(TextBox field)
    {
        var background = field.Background;
        var stroke = field.BorderBrush;
        var thickness = field.BorderThickness;
        foreach (var state in new[] { ":pointerover", ":focus" })
        {
            field.Styles.Add(new Style(x => x.OfType<TextBox>().Class(state).Template().OfType<Border>().Name("PART_BorderElement"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, background),
                    new Setter(Border.BorderBrushProperty, stroke),
                    new Setter(Border.BorderThicknessProperty, thickness),
                },
            });
        }
    }

    // MARK: - Fields

    /// <summary>A borderless filled field with the given metrics.</summary>
    public static TextBox PlainField(TextBox box, double fontSize = 12, double lineHeight = 15,
        double hPad = 8, double vPad = 8, double radius = 6, IBrush? background = null,
        bool fillWidth = true, bool multiline = false)
    {
        box.FontSize = fontSize;
        box.LineHeight = lineHeight;
        box.MinHeight = 0;
        box.Padding = new Thickness(hPad, vPad);
        box.CornerRadius = new CornerRadius(radius);
        box.Background = background ?? ModuleCardChrome.FillTertiary();
        box.BorderThickness = new Thickness(0);
        box.Foreground = NodeSettingsBuilder.Brush("LanreraSystemLabelBrush");
        box.HorizontalAlignment = fillWidth ? HorizontalAlignment.Stretch : HorizontalAlignment.Left;
        box.VerticalContentAlignment = VerticalAlignment.Center;
        box.AcceptsReturn = multiline;
        box.TextWrapping = multiline ? TextWrapping.Wrap : TextWrapping.NoWrap;
        MarkPlainStroke(box);
        return box;
    }

    /// <summary>A field on an accent-neutral fill; inset is (corner radius, horizontal padding,
    /// vertical padding, stroke opacity).</summary>
    public static TextBox Field(TextBox box, double fontSize = 11, double fillAlpha = 0.08,
        (double Radius, double HPad, double VPad, double StrokeOpacity)? inset = null)
    {
        var (radius, hPad, vPad, strokeOpacity) = inset ?? (6, 8, 6, 0.2);
        var label = NodeSettingsBuilder.Brush("LanreraSystemLabelBrush");
        box.FontSize = fontSize;
        box.MinHeight = 0;
        box.Padding = new Thickness(hPad, vPad);
        box.CornerRadius = new CornerRadius(radius);
        box.Background = Tint(NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush"), fillAlpha);
        box.Foreground = label;
        OverlayStroke(box, Tint(label, strokeOpacity), radius);
        MarkPlainStroke(box);
        return box;
    }

    /// <summary>A prompt editor filling the width, with a tinted background while focused.</summary>
    public static TextBox FillEditor(TextBox box, double fontSize = 11, double vPad = 5, double hPad = 6,
        IBrush? focusBackground = null,
        (double Radius, double HPad, double VPad, double StrokeOpacity)? inset = null)
    {
        var (radius, _, _, strokeOpacity) = inset ?? (8, hPad, vPad, 0.3);
        box.FontSize = fontSize;
        box.Padding = new Thickness(hPad, vPad);
        box.HorizontalAlignment = HorizontalAlignment.Stretch;
        box.Background = ModuleCardChrome.FillQuaternary();
        box.Foreground = NodeSettingsBuilder.Brush("LanreraSystemLabelBrush");
        OverlayStroke(box, Tint(NodeSettingsBuilder.Brush("LanreraSystemSecondaryLabelBrush"), strokeOpacity), radius);
        MarkPlainStroke(box);
        if (focusBackground is not null)
        {
            var rest = box.Background;
            box.GotFocus += (_, _) => box.Background = focusBackground;
            box.LostFocus += (_, _) => box.Background = rest;
        }
        return box;
    }

    /// <summary>A card field: the plain field look at the given font size.</summary>
    public static TextBox CardField(TextBox box, double fontSize = 12)
        => PlainField(box, fontSize, fontSize + 3, 8, 6, 6);

    /// <summary>A field that takes data-node chips: plain look, wrapped text.</summary>
    public static TextBox DataNodeEditor(TextBox box, double fontSize, bool fillWidth) =>
        DataNodeEditor(box, fontSize, double.NaN, fillWidth);

    public static TextBox DataNodeEditor(TextBox box, double fontSize = 12, double lineHeight = double.NaN,
        bool fillWidth = true)
    {
        PlainField(box, fontSize, double.IsNaN(lineHeight) ? fontSize + 4 : lineHeight, 8, 6, 6, null, fillWidth,
            box.AcceptsReturn);
        box.VerticalContentAlignment = VerticalAlignment.Top;
        return box;
    }

    /// <summary>Puts the data-node chips and '/' menu on the box.</summary>
    public static TextBox Attach(this TextBox box, bool? singleLine = null) => DataNodeInput.Attach(box, singleLine);

    // MARK: - Choices

    /// <summary>A tappable capsule, filled with the accent when selected.</summary>
    public static Control Pill(string label, bool isSelected, string accentHex, Action onTap, string? icon = null,
        double fontSize = 9, double hPad = 8, double vPad = 4)
    {
        var accent = NodeSettingsBuilder.HexBrush(accentHex);
        IBrush fore = isSelected ? Brushes.White : NodeSettingsBuilder.Brush("LanreraSystemLabelBrush");
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        if (!string.IsNullOrEmpty(icon)) row.Children.Add(Icon(icon, fontSize, fore));
        row.Children.Add(new TextBlock
        {
            Text = label,
            FontSize = fontSize,
            FontWeight = isSelected ? FontWeight.SemiBold : FontWeight.Medium,
            Foreground = fore,
            VerticalAlignment = VerticalAlignment.Center,
        });
        var pill = new Border
        {
            CornerRadius = new CornerRadius(999),
            Padding = new Thickness(hPad, vPad),
            Background = isSelected ? accent : ModuleCardChrome.FillTertiary(),
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = row,
        };
        pill.PointerPressed += (_, e) =>
        {
            if (!e.GetCurrentPoint(pill).Properties.IsLeftButtonPressed) return;
            e.Handled = true;
            onTap();
        };
        return pill;
    }

    /// <summary>The options as a wrapping row of pills; each pill applies its option.</summary>
    public static Control ToggleRow(IReadOnlyList<NodeOption> options, string accentHex,
        double fontSize = 9, double iconSize = 9, double hPad = 8, double vPad = 4)
    {
        var wrap = new WrapPanel { ItemSpacing = 4, LineSpacing = 4 };
        foreach (var option in options)
        {
            var pill = Pill(option.Label, option.IsSelected, accentHex, option.Apply,
                string.IsNullOrEmpty(option.Icon) ? null : option.Icon, fontSize, hPad, vPad);
            if (pill is Border { Child: StackPanel row } && row.Children.FirstOrDefault() is SymbolIcon si)
            {
                si.PointSize = iconSize;
                si.FallbackSize = iconSize + 2;
            }
            wrap.Children.Add(pill);
        }
        return wrap;
    }

    /// <summary>A segmented picker: one equal segment per option, the selected one raised.</summary>
    public static Control Segmented(IReadOnlyList<NodeOption> options, string accentHex,
        double height = 24, double fontSize = 10, double radius = 6, double width = double.NaN, double iconSize = 0)
    {
        var grid = new UniformGrid { Rows = 1, Columns = Math.Max(1, options.Count) };
        foreach (var option in options)
        {
            var segment = new Border
            {
                CornerRadius = new CornerRadius(Math.Max(0, radius - 2)),
                Margin = new Thickness(2),
                Background = option.IsSelected
                    ? NodeSettingsBuilder.Brush("LanreraCardBrush", "LanreraSurfaceBrush")
                    : Brushes.Transparent,
                BoxShadow = option.IsSelected
                    ? new BoxShadows(new BoxShadow { OffsetY = 1, Blur = 2, Color = Color.FromArgb(30, 0, 0, 0) })
                    : default,
                Cursor = new Cursor(StandardCursorType.Hand),
                Child = SegmentContent(option, iconSize, new TextBlock
                {
                    Text = option.Label,
                    FontSize = fontSize,
                    FontWeight = option.IsSelected ? FontWeight.SemiBold : FontWeight.Medium,
                    Foreground = option.IsSelected
                        ? NodeSettingsBuilder.HexBrush(accentHex)
                        : NodeSettingsBuilder.Brush("LanreraSystemLabelBrush"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                }),
            };
            var apply = option.Apply;
            segment.PointerPressed += (_, e) =>
            {
                if (!e.GetCurrentPoint(segment).Properties.IsLeftButtonPressed) return;
                e.Handled = true;
                apply();
            };
            grid.Children.Add(segment);
        }
        return new Border
        {
            Height = height,
            Width = width,
            CornerRadius = new CornerRadius(radius),
            Background = ModuleCardChrome.FillTertiary(),
            Child = grid,
        };
    }

    /// <summary>Turns the tag into a button that opens the options as a menu.</summary>
    public static Control MenuTag(Control tag, IReadOnlyList<NodeOption> options, double minWidth)
    {
        var flyout = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedLeft };
        foreach (var option in options)
        {
            var apply = option.Apply;
            var item = new MenuItem { Header = option.Label, MinWidth = minWidth };
            if (option.IsSelected) item.Icon = Icon("checkmark", 10, NodeSettingsBuilder.Brush("LanreraSystemLabelBrush"));
            item.Click += (_, _) => apply();
            flyout.Items.Add(item);
        }
        var host = new Border { Background = Brushes.Transparent, Cursor = new Cursor(StandardCursorType.Hand), Child = tag };
        host.PointerPressed += (_, e) =>
        {
            if (!e.GetCurrentPoint(host).Properties.IsLeftButtonPressed) return;
            e.Handled = true;
            flyout.ShowAt(host);
        };
        return host;
    }

    /// <summary>A − / + pair: the first action on +, the second on −.</summary>
    public static Control Stepper(Action increment, Action decrement)
    {
        Control Step(string symbol, Action act)
        {
            var b = new Border
            {
                Width = 18,
                Height = 18,
                CornerRadius = new CornerRadius(4),
                Background = ModuleCardChrome.FillTertiary(),
                Cursor = new Cursor(StandardCursorType.Hand),
                Child = Icon(symbol, 8, NodeSettingsBuilder.Brush("LanreraSystemLabelBrush")),
            };
            ((Control)b.Child).HorizontalAlignment = HorizontalAlignment.Center;
            b.PointerPressed += (_, e) =>
            {
                if (!e.GetCurrentPoint(b).Properties.IsLeftButtonPressed) return;
                e.Handled = true;
                act();
            };
            return b;
        }
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        row.Children.Add(Step("minus", decrement));
        row.Children.Add(Step("plus", increment));
        return row;
    }

    /// <summary>A folder button that opens the system picker (folders, or files when
    /// pickFiles) and hands the picked path on.</summary>
    public static Control FolderPickButton(string accentHex, Action<string> picked, bool pickFiles = false)
    {
        var button = new Border
        {
            Width = 26,
            CornerRadius = new CornerRadius(5),
            Background = NodeSettingsBuilder.HexBrush(ModuleCardChrome.WithAlpha(accentHex, 26)),
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = Icon("folder", 10, NodeSettingsBuilder.HexBrush(accentHex)),
        };
        ((Control)button.Child).HorizontalAlignment = HorizontalAlignment.Center;
        button.PointerPressed += async (_, e) =>
        {
            if (!e.GetCurrentPoint(button).Properties.IsLeftButtonPressed) return;
            e.Handled = true;
            if (TopLevel.GetTopLevel(button)?.StorageProvider is not { } storage) return;
            IStorageItem? item = pickFiles
                ? (await storage.OpenFilePickerAsync(new FilePickerOpenOptions { AllowMultiple = false })).FirstOrDefault()
                : (await storage.OpenFolderPickerAsync(new FolderPickerOpenOptions { AllowMultiple = false })).FirstOrDefault();
            if (item?.TryGetLocalPath() is { Length: > 0 } path) picked(path);
        };
        return button;
    }

    // MARK: - Switch

    private const double SwitchWidth = 32;
    private const double SwitchHeight = 18;
    private const double KnobSize = 14;
    private const double KnobInset = 2;

    /// <summary>The switch track with its knob; the track colour shows the state.</summary>
    public static Border Switch(bool on) => new()
    {
        Width = SwitchWidth,
        Height = SwitchHeight,
        CornerRadius = new CornerRadius(SwitchHeight / 2),
        Background = on ? SwitchOnBrush() : SwitchOffBrush(),
        VerticalAlignment = VerticalAlignment.Center,
        Cursor = new Cursor(StandardCursorType.Hand),
        Child = SwitchKnob(on),
    };

    public static Border SwitchKnob(bool on) => new()
    {
        Width = KnobSize,
        Height = KnobSize,
        CornerRadius = new CornerRadius(KnobSize / 2),
        Background = SwitchKnobBrush(),
        HorizontalAlignment = HorizontalAlignment.Left,
        VerticalAlignment = VerticalAlignment.Center,
        Margin = SwitchKnobMargin(on),
        BoxShadow = new BoxShadows(new BoxShadow { OffsetY = 1, Blur = 2, Color = Color.FromArgb(50, 0, 0, 0) }),
    };

    public static Thickness SwitchKnobMargin(bool on)
        => new(on ? SwitchWidth - KnobSize - KnobInset : KnobInset, 0, 0, 0);

    // MARK: - Card body passes

    /// <summary>Every control under root, in logical order.</summary>
    public static IEnumerable<Control> Descendants(Control root)
        => root.GetLogicalDescendants().OfType<Control>();

    /// <summary>Notes the base height of each fixed-height prompt box of a resizable card, so it
    /// can grow with the card.</summary>
    public static void PreparePromptBoxes(Control scrollBody, string? sizeKey)
    {
        if (sizeKey is null) return;
        foreach (var box in Descendants(scrollBody).OfType<TextBox>())
        {
            if (!box.AcceptsReturn || double.IsNaN(box.Height)) continue;
            PromptBaseHeights.AddOrUpdate(box, box.Height);
        }
    }

    /// <summary>Gives the placeholders of the body's fields the dim placeholder colour.</summary>
    public static void MarkMacPlaceholders(Control scrollBody)
    {
        foreach (var box in Descendants(scrollBody).OfType<TextBox>())
        {
            if (box.IsSet(TextBox.PlaceholderForegroundProperty)) continue;
            box.PlaceholderForeground = NodeSettingsBuilder.Brush("LanreraSystemTertiaryLabelBrush", "LanreraSystemSecondaryLabelBrush");
        }
    }

    /// <summary>Wrapping text inside a horizontal row gets the row's remaining width as its
    /// limit, since a horizontal stack measures its children unbounded.</summary>
    public static void FixWrappingRows(Control scrollBody)
    {
        foreach (var text in Descendants(scrollBody).OfType<TextBlock>())
        {
            if (text.TextWrapping == TextWrapping.NoWrap || !double.IsPositiveInfinity(text.MaxWidth)) continue;
            if (text.Parent is not StackPanel { Orientation: Orientation.Horizontal } row) continue;
            row.SizeChanged += (_, _) =>
            {
                var others = row.Children.Where(c => c != text && c.IsVisible).Sum(c => c.DesiredSize.Width)
                             + row.Spacing * Math.Max(0, row.Children.Count - 1);
                var avail = (row.Parent as Control)?.Bounds.Width ?? 0;
                if (avail > others) text.MaxWidth = avail - others;
            };
        }
    }

    /// <summary>Prompt boxes noted by <see cref="PreparePromptBoxes"/> grow by the extra height
    /// the card gets beyond its base.</summary>
    public static void LinkPromptGrowth(Control scrollBody, ScrollViewer scroll, double baseHeight)
    {
        var prompts = Descendants(scrollBody).OfType<TextBox>()
            .Select(b => (Box: b, Base: PromptBaseHeights.TryGetValue(b, out var h) ? (double)h : double.NaN))
            .Where(p => !double.IsNaN(p.Base))
            .ToList();
        if (prompts.Count == 0) return;
        void Apply()
        {
            var extra = double.IsNaN(scroll.Height) ? 0 : Math.Max(0, scroll.Height - baseHeight);
            // The extra height goes to the first prompt only, so the body grows by exactly it.
            prompts[0].Box.Height = prompts[0].Base + extra;
        }
        Apply();
        scroll.PropertyChanged += (_, e) =>
        {
            if (e.Property == Layoutable.HeightProperty) Apply();
        };
    }
}
