using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Lanrera.Avalonia.Controls;
using Lanrera.Avalonia.Views.MainUI.EmailDetail;
using Xunit;
using static Lanrera.Tests.HeadlessSession;

namespace Lanrera.Tests;

/// <summary>A sheet over the reading pane (the Remind dialog) hides the pane's native web view until it closes.</summary>
public class WebViewOverlayTests
{
    [AvaloniaFact]
    public void A_sheet_hides_the_web_view_under_it_until_it_closes()
    {
        var window = Show(new WindowlessWebViewHost());
        Settle(window);
        var web = window.GetVisualDescendants().OfType<NativeWebView>().Single();
        var sheet = WindowOverlayHost.Present(window, new Border { Width = 200, Height = 100 });
        Settle(window);
        Assert.False(web.IsVisible);
        sheet!.Close();
        Settle(window);
        Assert.True(web.IsVisible);
        window.Close();
    }
}
