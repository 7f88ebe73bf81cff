using System;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Lanrera.Avalonia.Controls;
using Lanrera.Avalonia.Converters;
using Lanrera.Avalonia.Views.Calendar;

namespace Lanrera.Avalonia.Views.Plan;

/// <summary>The converters, icons, panels and rows the code-built plan page asks for.</summary>
public partial class PlanView
{
    private static IValueConverter CreateArgbBrushConverter() => new ArgbBrushConverter();
    private static IValueConverter CreateArgbGradientConverter() => new PlanGradientConverter();
    private static IValueConverter CreateRatioWidthConverter() => new RatioWidthConverter();
    private static IValueConverter CreateArgbShadowConverter() => new ArgbShadowConverter();

    // Tier and check glyphs (24×24 paths).
    private static Geometry CreateLeafIcon() => StreamGeometry.Parse("M 4,20 C 4,10 14,4 20,4 C 20,14 13,20 4,20 Z M 7,17 C 11,13 15,10 18,8");
    private static Geometry CreateFlameIcon() => StreamGeometry.Parse("M 12,2 C 14,7 18,8 18,13 A 6,6 0 1,1 6,13 C 6,10 8,9 8,6 C 10,8 11,5 12,2 Z");
    private static Geometry CreateCrownIcon() => StreamGeometry.Parse("M 3,18 L 5,7 L 9,12 L 12,5 L 15,12 L 19,7 L 21,18 Z M 3,18 L 21,18 L 21,20 L 3,20 Z");
    private static Geometry CreatePeopleIcon() => StreamGeometry.Parse("M 12,8 A 3,3 0 1,1 12,2 A 3,3 0 1,1 12,8 Z M 5,8.5 A 2.2,2.2 0 1,1 5,4.1 A 2.2,2.2 0 1,1 5,8.5 Z M 19,8.5 A 2.2,2.2 0 1,1 19,4.1 A 2.2,2.2 0 1,1 19,8.5 Z M 6,20 C 6,14 18,14 18,20 Z M 1,19 C 1,15 5,15 5,18 M 23,19 C 23,15 19,15 19,18");
    private static Geometry CreateCheckIcon() => StreamGeometry.Parse("M 12,2 A 10,10 0 1,1 12,22 A 10,10 0 1,1 12,2 Z M 8,12 L 11,15 L 16,9");

    /// <summary>The tier cards sit side by side in one row.</summary>
    private static Panel BuildTierCardsPanel() => new UniformGrid { Rows = 1 };

    /// <summary>One comparison row: the feature, then the Free / Pro / Lifetime / Team cells.</summary>
    private Control BuildComparisonRow()
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,100,100,100,100") };
        grid.Classes.Add("cmpRow");
        grid.BindClass("even", new Binding("IsEven"), null);

        var feature = new TextBlock { FontSize = 12, Margin = new Thickness(16, 10, 16, 10), VerticalAlignment = VerticalAlignment.Center };
        feature.Bind(TextBlock.TextProperty, new Binding("Feature"));
        grid.Children.Add(feature);

        string[] cells = { "ValueFree", "ValuePro", "ValueLifetime", "ValueTeam" };
        for (int i = 0; i < cells.Length; i++)
        {
            var cell = new Panel { Margin = new Thickness(0, 10, 0, 10) };
            Grid.SetColumn(cell, i + 1);
            var text = new TextBlock { FontSize = 11, HorizontalAlignment = HorizontalAlignment.Center };
            text.Bind(TextBlock.TextProperty, new Binding(cells[i] + ".Text"));
            text.Bind(IsVisibleProperty, new Binding("!" + cells[i] + ".IsCheck"));
            text.Bind(TextBlock.ForegroundProperty, new Binding(cells[i] + ".TextArgb") { Converter = (IValueConverter)Resources["ArgbBrushConv"]! });
            cell.Children.Add(text);
            var check = new LanreraIcon { Size = 13, HorizontalAlignment = HorizontalAlignment.Center };
            check.SetValue(LanreraIcon.DataProperty, Resources["PlanIcon.Check"]);
            check.Bind(LanreraIcon.BrushProperty, check.GetResourceObservable("LanreraSuccessBrush"));
            check.Bind(IsVisibleProperty, new Binding(cells[i] + ".IsCheck"));
            cell.Children.Add(check);
            grid.Children.Add(cell);
        }
        return grid;
    }

    /// <summary>One feature line of a tier card: a check glyph and the feature text.</summary>
    private Control BuildFeatureItem()
    {
        var row = new DockPanel { Margin = new Thickness(0, 3, 0, 3) };
        var check = new LanreraIcon { Size = 12, Margin = new Thickness(0, 1, 6, 0), VerticalAlignment = VerticalAlignment.Top };
        check.SetValue(LanreraIcon.DataProperty, Resources["PlanIcon.Check"]);
        check.Bind(LanreraIcon.BrushProperty, check.GetResourceObservable("LanreraSuccessBrush"));
        DockPanel.SetDock(check, Dock.Left);
        row.Children.Add(check);
        var text = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap };
        text.Bind(TextBlock.TextProperty, new Binding());
        row.Children.Add(text);
        return row;
    }

    /// <summary>
    /// The usage bars hand a (start, end) ARGB pair, "horizontal" as parameter, and get a two-stop gradient;
    /// a single ARGB goes to the shared converter.
    /// </summary>
    private sealed class PlanGradientConverter : IValueConverter
    {
        private static readonly ArgbGradientConverter Single = new();

        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is not ValueTuple<uint, uint> (var start, var end))
                return Single.Convert(value, targetType, parameter, culture);
            var horizontal = parameter as string == "horizontal";
            return new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = horizontal ? new RelativePoint(1, 0, RelativeUnit.Relative) : new RelativePoint(0, 1, RelativeUnit.Relative),
                GradientStops = { new GradientStop(Color.FromUInt32(start), 0), new GradientStop(Color.FromUInt32(end), 1) },
            };
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => BindingOperations.DoNothing;
    }
}
