using System.Net;
using System.Net.Sockets;
using LanreraServer;

namespace Lanrera.Tests;

/// <summary>
/// The stand-in server (stubs/LanreraServer), started once for the test run on a free loopback port; the
/// client reaches it through LANRERA_SERVER_URL as the app does.
/// </summary>
public static class LocalServer
{
    private static readonly Lazy<string> Started = new(() =>
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var url = $"http://127.0.0.1:{port}";
        StubServer.StartAsync(url).GetAwaiter().GetResult();
        Environment.SetEnvironmentVariable("LANRERA_SERVER_URL", url);
        return url;
    });

    public static string Url => Started.Value;
}
