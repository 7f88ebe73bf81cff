using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using Lanrera.Avalonia;
using Lanrera.Avalonia.Navigation;
using Lanrera.Avalonia.Views.Settings;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Views.Settings;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

// One App for the whole test assembly: the real App holds process-wide state (host, single-instance guard).
[assembly: AvaloniaTestApplication(typeof(Lanrera.Tests.HeadlessAppBuilder))]
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerAssembly)]
// The tests share that one app and its signed-in session: a collection that signs in or links a mailbox must not run
// beside one that reads the settings or the mail screen.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
// ...and in one order on every run: xunit's own collection order sorts by string hash codes, which .NET draws anew
// for each process.
[assembly: TestCollectionOrderer(typeof(Lanrera.Tests.CollectionsByName))]

namespace Lanrera.Tests;

public sealed class CollectionsByName : Xunit.v3.ITestCollectionOrderer
{
    public IReadOnlyCollection<TTestCollection> OrderTestCollections<TTestCollection>(IReadOnlyCollection<TTestCollection> testCollections)
        where TTestCollection : Xunit.Sdk.ITestCollection =>
        testCollections.OrderBy(c => c.TestCollectionDisplayName, StringComparer.Ordinal).ToArray();
}

/// <summary>
/// Builds the real <see cref="App"/> on the headless platform with a classic desktop lifetime, so that
/// App.OnFrameworkInitializationCompleted takes the same path as Program's StartWithClassicDesktopLifetime.
/// </summary>
public static class HeadlessAppBuilder
{
    public static AppBuilder BuildAvaloniaApp()
    {
        // The app's container reads LANRERA_SERVER_URL once, when it is built: it reaches the stand-in server.
        _ = LocalServer.Url;
        var builder = AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions())
            .AfterSetup(_ => HeadlessSession.AnswerNotices());
        // AppBuilder hands its lifetime to the App before OnFrameworkInitializationCompleted; the headless
        // session sets up without one, so the desktop lifetime goes into that slot here.
        typeof(AppBuilder).GetFields(BindingFlags.NonPublic | BindingFlags.Instance)
            .First(f => f.FieldType == typeof(IApplicationLifetime))
            .SetValue(builder, new ClassicDesktopStyleApplicationLifetime { Args = [], ShutdownMode = ShutdownMode.OnExplicitShutdown });
        return builder;
    }
}

public class AppStartTests
{
    [AvaloniaFact]
    public void App_start_opens_main_window_on_the_container_state()
    {
        var desktop = Assert.IsAssignableFrom<IClassicDesktopStyleApplicationLifetime>(Application.Current!.ApplicationLifetime);
        var window = Assert.IsType<MainWindow>(desktop.MainWindow);
        Assert.NotNull(App.Services);

        window.Show();

        Assert.True(window.IsVisible);
        var content = Assert.Single(window.GetLogicalDescendants().OfType<ContentView>());
        Assert.Same(App.Services.GetRequiredService<AppStateViewModel>(), content.DataContext);
    }

    [AvaloniaFact]
    public void Rail_settings_button_puts_the_settings_screen_in_the_content()
    {
        var window = Assert.IsType<MainWindow>(((IClassicDesktopStyleApplicationLifetime)Application.Current!.ApplicationLifetime!).MainWindow);
        window.Show();
        var content = Assert.Single(window.GetLogicalDescendants().OfType<ContentView>());
        var state = Assert.IsType<AppStateViewModel>(content.DataContext);

        // Settings is the one screen the sign-in gate lets the rail open before an account exists.
        Assert.Single(content.GetLogicalDescendants().OfType<RailSettingsButton>()).Command!.Execute(null);
        HeadlessSession.Settle(window);

        Assert.IsType<SettingsViewModel>(state.CurrentScreen);
        Assert.Single(content.GetVisualDescendants().OfType<SettingsView>());
    }
}
