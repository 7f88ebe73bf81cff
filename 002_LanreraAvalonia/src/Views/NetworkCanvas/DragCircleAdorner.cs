/*
 * Draws a colour-filled circle with a white ring and an optional bold white label centred on a
 * movable point. Configure sets colour, label and size, UpdatePosition moves it, and each call
 * requests a redraw.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Lanrera.Avalonia.Theme;

namespace Lanrera.Avalonia.Views.NetworkCanvas;

public sealed class DragCircleAdorner : Control
{
    private static readonly IPen RingPen = new ImmutablePen(new ImmutableSolidColorBrush(
Color.FromArgb(242, 255, 255, 255)), 2);

    private FormattedText? _text;
    private Point _pos;
    private IBrush _fill = Brushes.Gray;
    private double _diameter = 30;

    public void Configure(Color color, string? text, double diameter)
    {
        _fill = new ImmutableSolidColorBrush(color);

        _diameter = diameter;
        // Null or empty text draws no label; font size scales with the circle, e.g. diameter 30
        // gives 12.6.
        _text = string.IsNullOrEmpty(text) ? null :
            new FormattedText(text, System.Globalization.CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight, new Typeface(AppFonts.Ui, FontStyle.Normal, FontWeight.Bold),
            diameter * 0.42, Brushes.White);
        InvalidateVisual();
    }

    public void UpdatePosition(Point p)
    {
        _pos = p;
        InvalidateVisual();
    }

    public override void Render(DrawingContext dc)
    {
        // Diameter 30 gives radius 13.5, so the 2-wide ring's outer edge reaches 14.5 and stays
        // inside the 15 half-diameter.
        var r = (_diameter - 3) / 2;
        dc.DrawEllipse(_fill, RingPen, _pos, r, r);

        var txt = _text;
        // Shifting by half the text's width and height puts the label's centre on the circle's
        // centre.
        if (txt is not null)
            dc.DrawText(txt, new Point(
                _pos.X - txt.WidthIncludingTrailingWhitespace / 2,
                _pos.Y - txt.Height / 2));
    }
}
