/*
 * Builds a small tip bubble in code from a title and a list of sections. Each section becomes a
 * header followed by one grid row per item: the description sits on the left and a symbol on the
 * right. A symbol is a vector icon taken from resources, a row of icons, text beside an icon, or a
 * keycap box, and any icon name with no matching geometry falls back to a keycap showing the
 * item's key symbol. Colours are bound as dynamic resources, so they follow theme changes without
 * a rebuild.
 */
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Lanrera.Avalonia.Controls;

namespace Lanrera.Avalonia.Views.MainUI.Components;

public partial class QuickTipBubble : UserControl
{
    private readonly TextBlock _titleText;
    private readonly StackPanel _sectionsHost;

    public QuickTipBubble()
    {
        InitializeComponent();
        // Both lookups are null-forgiven, so if the markup lacks either name, the failure only
        // shows up later as an exception in Configure.
        _titleText = this.FindControl<TextBlock>("TitleText")!;
        _sectionsHost = this.FindControl<StackPanel>("SectionsHost")!;
    }

    public void Configure(string title, IReadOnlyList<QuickTipSection> sections)
    {
        _titleText.Text = title;
        // Clearing first lets Configure be called again without stacking old sections; an empty
        // sections list leaves only the title visible.
        _sectionsHost.Children.Clear();
        var first = true;
        foreach (var section in sections)
        {
            _sectionsHost.Children.Add(BuildSection(section, first));
            first = false;
        }
    }

    private Control BuildSection(QuickTipSection section, bool isFirst)
    {
        // Only sections after the first get a 12px top gap, so the first one sits directly under
        // the title while later ones are spaced apart.
        var stack = new StackPanel { Margin = new Thickness(0, isFirst ? 0 : 12, 0, 0) };
        var header = new TextBlock
        {
            Text = section.Title,
            FontWeight = FontWeight.SemiBold,
            FontSize = 11,
            LineHeight = 14,
            Margin = new Thickness(0, 6, 0, 0),
        };
        stack.Children.Add(BindBrush(header, TextBlock.ForegroundProperty, "LanreraTextBrush"));

        foreach (var item in section.Items)
            stack.Children.Add(BuildRow(item));
        return stack;
    }

    private Control BuildRow(QuickTipItem item)
    {
        var grid = new Grid { Margin = new Thickness(0, 6, 0, 0) };
        // The star column takes whatever width the auto-sized symbol column leaves, which is what
        // lets the description wrap instead of pushing the symbol out.
        grid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));

        var desc = BindBrush(new KoreanTextBlock
        {
            Text = item.Description,
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
        }, TextBlock.ForegroundProperty, "LanreraTextBrush");
        Grid.SetColumn(desc, 0);
        grid.Children.Add(desc);

        var symbol = BuildSymbol(item);
        symbol.HorizontalAlignment = HorizontalAlignment.Right;
        symbol.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(symbol, 1);
        grid.Children.Add(symbol);

        return grid;
    }

    private Control BuildSymbol(QuickTipItem item)
    {
        switch (item.Symbol)
        {
            case SymbolKind.Image:
                // An empty image list passes "", which MapImage never matches, so the item falls
                // back to a keycap of its key symbol.
                return MakeIcon(item.ImageNames.Count > 0 ? item.ImageNames[0] : "", item.KeySymbol);
            case SymbolKind.Images:
            {
                var sp = new StackPanel { Orientation = Orientation.Horizontal };
                // Each name is resolved on its own, so one row can mix icons and keycap fallbacks;
                // an empty list gives an empty panel.
                foreach (var n in item.ImageNames)
                {
                    var icon = MakeIcon(n, item.KeySymbol);
                    icon.Margin = new Thickness(2, 0, 2, 0);
                    icon.VerticalAlignment = VerticalAlignment.Center;
                    sp.Children.Add(icon);
                }
                return sp;
            }
            case SymbolKind.TextAndImage:
            {
                var image = item.ImageNames.Count > 0 ? item.ImageNames[0] : "";
                var text = item.SymbolText ?? string.Empty;
                var sp = new StackPanel { Orientation = Orientation.Horizontal };
                // The mouse icon goes before its text with the 4px gap on its right; every other
                // image, including an unmatched one that became a keycap, follows the text with
                // the gap on its left.
                if (image == "computermouse")
                {
                    var icon = MakeIcon(image, item.KeySymbol);
                    icon.VerticalAlignment = VerticalAlignment.Center;
                    icon.Margin = new Thickness(0, 0, 4, 0);
                    sp.Children.Add(icon);
                    sp.Children.Add(MakeKeyText(text));
                }
                else
                {
                    sp.Children.Add(MakeKeyText(text));
                    var icon = MakeIcon(image, item.KeySymbol);
                    icon.VerticalAlignment = VerticalAlignment.Center;
                    icon.Margin = new Thickness(4, 0, 0, 0);
                    sp.Children.Add(icon);
                }
                return sp;
            }
            case SymbolKind.Text:
            // Text and any unlisted kind both render KeySymbol as a keycap.
            default:
                return MakeKeycap(item.KeySymbol);
        }
    }

    private Border MakeKeycap(string text)
    {
        var keycap = new Border
        {
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(6, 2, 6, 2),
            Child = BindBrush(new TextBlock
            {
                Text = text,
                FontSize = 11,
                FontWeight = FontWeight.SemiBold,
            }, TextBlock.ForegroundProperty, "LanreraTextBrush"),
        };
        return BindBrush(keycap, Border.BackgroundProperty, "LanreraBorderLightBrush");
    }

    private TextBlock MakeKeyText(string text)
    {
        var tb = new TextBlock
        {
            Text = text,
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        };
        return BindBrush(tb, TextBlock.ForegroundProperty, "LanreraTextBrush");
    }

    // SF Symbol 이름 →(LanreraIcon Geometry) 또는 키캡 폴백.
    private Control MakeIcon(string sfName, string keySymbolFallback)
    {
        // A null result covers both an unknown name and a known name whose resource is missing or
        // not a Geometry, since Res returns the default value in either case.
        var g = MapImage(sfName);
        if (g == null)
            return MakeKeycap(keySymbolFallback);
        var icon = new LanreraIcon { Data = g, Size = 12 };
        return BindBrush(icon, LanreraIcon.BrushProperty, "LanreraTextBrush");
    }

    private Geometry? MapImage(string sfName) => sfName switch
    {
        "arrow.left" => Res<Geometry>("QuickTip.ArrowLeft"),
        "arrow.up" => Res<Geometry>("QuickTip.ArrowUp"),
        "arrow.down" => Res<Geometry>("QuickTip.ArrowDown"),
        "arrow.up.and.down" => Res<Geometry>("QuickTip.ArrowUpDown"),
        "chevron.right" => Res<Geometry>("LanreraIcon.ChevronRight"),
        "computermouse" => Res<Geometry>("QuickTip.Mouse"),
        "info.circle" => Res<Geometry>("QuickTip.Info"),
        _ => null,
    };

    /// <summary>
    /// The lookup uses the current theme variant once, at build time, unlike the brush bindings,
    /// which keep updating.
    /// </summary>
    private T Res<T>(string key, T fallback = default!) =>
        this.TryFindResource(key, ActualThemeVariant, out var r) && r is T t ? t : fallback;

    private static T BindBrush<T>(T target, AvaloniaProperty property, string key)
        where T : AvaloniaObject
    {
        // The dynamic resource binding re-resolves whenever the resource or theme changes, and
        // returning the target lets calls nest inside object initializers and Add calls.
        target.Bind(property, new DynamicResourceExtension(key));
        return target;
    }
}
