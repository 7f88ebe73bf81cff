using Serilog;

namespace Lanrera.Windows.Manager.Networking;

/// <summary>
/// Addresses of the program's own server: the REST base and the WebSocket. The environment
/// variables LANRERA_SERVER_URL and LANRERA_WS_URL point them elsewhere (for example at a stand-in
/// server on this machine); without LANRERA_WS_URL the WebSocket address follows the base
/// (http → ws, https → wss, path /ws).
/// </summary>
public static class ServerEndpoints
{
    public const string ServerUrlVariable = "LANRERA_SERVER_URL";
    public const string WebSocketUrlVariable = "LANRERA_WS_URL";
    private const string DefaultBaseUrl = "https://api.lanrera.example";

    public static string BaseUrl => Normalize(Environment.GetEnvironmentVariable(ServerUrlVariable)) ?? DefaultBaseUrl;

    public static string WebSocketUrl
        => Normalize(Environment.GetEnvironmentVariable(WebSocketUrlVariable)) ?? WebSocketUrlFor(BaseUrl);

    /// <summary>"production" for the default server, "local" for a loopback override, else "custom".</summary>
    public static string EnvironmentName
    {
        get
        {
            if (Normalize(Environment.GetEnvironmentVariable(ServerUrlVariable)) is null) return "production";
            return Uri.TryCreate(BaseUrl, UriKind.Absolute, out var u) && u.IsLoopback ? "local" : "custom";
        }
    }

    internal static string WebSocketUrlFor(string baseUrl)
    {
        var b = new UriBuilder(baseUrl);
        b.Scheme = string.Equals(b.Scheme, "http", StringComparison.OrdinalIgnoreCase) ? "ws" : "wss";
        b.Port = b.Uri.IsDefaultPort ? -1 : b.Port;
        b.Path = b.Path.TrimEnd('/') + "/ws";
        return b.Uri.ToString();
    }

    public static void ReportAtBoot()
        => Log.Information("Server endpoints — env={Env} base={Base} ws={Ws}", EnvironmentName, BaseUrl, WebSocketUrl);

    private static string? Normalize(string? value)
    {
        var v = value?.Trim().TrimEnd('/');
        return string.IsNullOrEmpty(v) ? null : v;
    }
}
