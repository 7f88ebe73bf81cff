// Stand-in for the Lanrera server: builds the app and maps every area's routes (each *Routes class with a
// public static Map(WebApplication) in this folder). State lives in memory (StubStore).
using System.Reflection;

namespace LanreraServer;

public static class StubServer
{
    public static WebApplication Build(string url)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(url);
        builder.Logging.ClearProviders();
        var app = builder.Build();
        app.UseWebSockets();
        app.Use(async (ctx, next) =>
        {
            await next();
            Console.WriteLine($"{DateTime.Now:HH:mm:ss} {ctx.Request.Method} {ctx.Request.Path}{ctx.Request.QueryString} -> {ctx.Response.StatusCode}");
        });
        foreach (var type in typeof(StubServer).Assembly.GetTypes().Where(t => t.Name.EndsWith("Routes")).OrderBy(t => t.Name))
            type.GetMethod("Map", BindingFlags.Public | BindingFlags.Static, [typeof(WebApplication)])?.Invoke(null, [app]);
        return app;
    }

    /// <summary>Starts the stand-in on <paramref name="url"/> and returns once it listens (tests).</summary>
    public static async Task<WebApplication> StartAsync(string url)
    {
        var app = Build(url);
        await app.StartAsync();
        return app;
    }
}
