using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using Lanrera.Avalonia.Platform;

namespace Lanrera.Avalonia.Controls;

/// <summary>
/// 창 위에 덮는 시트 — 창의 오버레이 층에 반투명 바탕(scrim)을 깔고 그 위에 내용을 띄운다.
/// 바탕을 누르면 닫힌다(<c>swallowUnderlyingPointer</c>면 누름만 삼키고 닫지 않는다). Esc 는 <see cref="TryHandleEscape"/>가 맨 위 시트부터 닫는다.
/// </summary>
public sealed class WindowOverlayHost : Panel
{
    private static readonly List<WindowOverlayHost> Open = new();

    private readonly OverlayLayer _layer;
    /// <summary>
    /// Web views this sheet hid: a native web view draws above the overlay layer, and no picture of it
    /// stands in where WebViewSnapshot has no capture, so it stays hidden while a sheet is up.
    /// </summary>
    private readonly List<NativeWebView> _hiddenWebViews = new();
    private bool _closed;

    public event EventHandler? Closed;

    private WindowOverlayHost(OverlayLayer layer) => _layer = layer;

    /// <summary>
    /// 앵커가 속한 창에 시트를 띄운다. 창(오버레이 층)을 못 찾으면 null.
    /// <paramref name="coverArea"/>가 있으면 바탕은 그 영역만 덮고, 없으면 창 전체를 덮는다.
    /// <paramref name="editableWindowFrame"/>이면 제목 띠는 덮지 않아 창을 계속 끌 수 있다.
    /// <paramref name="centerHorizontally"/>이면 내용을 덮은 영역의 가로 가운데에, 아니면 창의 가운데에 둔다.
    /// </summary>
    public static WindowOverlayHost? Present(Visual anchor, Control content, uint scrimColor = 0x33000000u,
        Visual? coverArea = null, bool swallowUnderlyingPointer = false, bool editableWindowFrame = false,
        bool centerHorizontally = false)
    {
        if (OverlayLayer.GetOverlayLayer(anchor) is not { } layer || TopLevel.GetTopLevel(anchor) is not { } top)
            return null;

        var host = new WindowOverlayHost(layer) { Width = top.ClientSize.Width, Height = top.ClientSize.Height };
        var area = new Rect(top.ClientSize);
        if (coverArea is not null && coverArea.TranslatePoint(default, top) is { } origin)
            area = new Rect(origin, coverArea.Bounds.Size);
        if (editableWindowFrame)
        {
            var strip = Math.Min(WindowTitleBar.Current.TitleStripHeight, area.Height);
            area = new Rect(area.X, area.Y + strip, area.Width, area.Height - strip);
        }

        var scrim = new Border
        {
            Background = new SolidColorBrush(Color.FromUInt32(scrimColor)),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(area.X, area.Y, 0, 0),
            Width = area.Width,
            Height = area.Height,
        };
        scrim.PointerPressed += (_, e) =>
        {
            e.Handled = true;
            if (!swallowUnderlyingPointer) host.Close();
        };
        host.Children.Add(scrim);

        content.HorizontalAlignment = HorizontalAlignment.Center;
        content.VerticalAlignment = VerticalAlignment.Center;
        if (centerHorizontally)
        {
            var holder = new Panel
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(area.X, area.Y, 0, 0),
                Width = area.Width,
                Height = area.Height,
            };
            holder.Children.Add(content);
            host.Children.Add(holder);
        }
        else
        {
            host.Children.Add(content);
        }

        foreach (var web in top.GetVisualDescendants().OfType<NativeWebView>().Where(w => w.IsVisible).ToList())
        {
            web.IsVisible = false;
            host._hiddenWebViews.Add(web);
        }
        layer.Children.Add(host);
        Open.Add(host);
        return host;
    }

    /// <summary>앵커의 창에 띄운 시트가 있는지.</summary>
    public static bool IsShowing(Visual anchor) => Topmost(anchor) is not null;

    /// <summary>앵커의 창에 띄운 맨 위 시트를 닫는다. 닫았으면 true — 호출부는 Esc 를 처리한 것으로 본다.</summary>
    public static bool TryHandleEscape(Visual anchor)
    {
        if (Topmost(anchor) is not { } host) return false;
        host.Close();
        return true;
    }

    private static WindowOverlayHost? Topmost(Visual anchor)
    {
        var layer = OverlayLayer.GetOverlayLayer(anchor);
        return layer is null ? null : Open.LastOrDefault(h => ReferenceEquals(h._layer, layer));
    }

    /// <summary>시트를 닫는다. 두 번째 부름은 아무 일도 하지 않는다.</summary>
    public void Close() => CloseNow();

    /// <summary>시트를 곧바로 내리고 Closed 를 알린다.</summary>
    public void CloseNow()
    {
        if (_closed) return;
        _closed = true;
        Open.Remove(this);
        _layer.Children.Remove(this);
        // A sheet still up on the same window keeps the web views hidden until it closes too.
        if (Open.LastOrDefault(h => ReferenceEquals(h._layer, _layer)) is { } under) under._hiddenWebViews.AddRange(_hiddenWebViews);
        else foreach (var web in _hiddenWebViews) web.IsVisible = true;
        Closed?.Invoke(this, EventArgs.Empty);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Key == Key.Escape && !e.Handled)
        {
            e.Handled = true;
            Close();
        }
    }
}
