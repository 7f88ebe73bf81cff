// Stand-in for the Lanrera server's WebSocket (/ws): takes the client's {"type":"auth","token":…} frame, answers
// {"type":"auth_success"} and keeps the socket open (closes 4001 on an unknown token, 4000 when no auth frame
// comes). Other areas push frames to a signed-in user with SocketRoutes.SendAsync. Not the real server.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace LanreraServer;

public static class SocketRoutes
{
    /// <summary>Open, authenticated sockets with the user id they belong to.</summary>
    private static readonly ConcurrentDictionary<WebSocket, string> Open = new();

    public static void Map(WebApplication app)
    {
        app.Map("/ws", async (HttpContext ctx) =>
        {
            if (!ctx.WebSockets.IsWebSocketRequest) return Results.BadRequest();
            using var socket = await ctx.WebSockets.AcceptWebSocketAsync();
            await ServeAsync(socket, ctx.RequestAborted);
            return Results.Empty;
        });
    }

    /// <summary>Sends a JSON frame to every open socket of the user; returns how many got it.</summary>
    public static async Task<int> SendAsync(string userId, object frame)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(frame);
        var sent = 0;
        foreach (var (socket, owner) in Open)
        {
            if (owner != userId || socket.State != WebSocketState.Open) continue;
            try { await socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None); sent++; }
            catch (Exception) { Open.TryRemove(socket, out _); }
        }
        return sent;
    }

    private static async Task ServeAsync(WebSocket socket, CancellationToken ct)
    {
        var buffer = new byte[16 * 1024];
        using var authWait = CancellationTokenSource.CreateLinkedTokenSource(ct);
        authWait.CancelAfter(TimeSpan.FromSeconds(10));
        string? userId = null;
        try
        {
            var first = await ReadTextAsync(socket, buffer, authWait.Token);
            using (var doc = first is null ? null : JsonDocument.Parse(first))
            {
                var root = doc?.RootElement;
                if (root is { ValueKind: JsonValueKind.Object } r && r.TryGetProperty("type", out var t) && t.GetString() == "auth"
                    && r.TryGetProperty("token", out var tok) && tok.GetString() is { } token
                    && StubStore.Sessions.TryGetValue(token, out var id))
                    userId = id;
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or JsonException or WebSocketException) { }
        if (userId is null)
        {
            var code = authWait.IsCancellationRequested && !ct.IsCancellationRequested ? 4000 : 4001;
            if (socket.State == WebSocketState.Open)
                await socket.CloseAsync((WebSocketCloseStatus)code, code == 4000 ? "auth timeout" : "token invalid", CancellationToken.None);
            return;
        }
        Open[socket] = userId;
        try
        {
            await socket.SendAsync("{\"type\":\"auth_success\"}"u8.ToArray(), WebSocketMessageType.Text, true, ct);
            // Keep the socket open; client frames (reconnect, ack) need no answer here.
            while (socket.State == WebSocketState.Open && await ReadTextAsync(socket, buffer, ct) is not null) { }
            if (socket.State == WebSocketState.CloseReceived)
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
        }
        catch (Exception ex) when (ex is OperationCanceledException or WebSocketException) { }
        finally { Open.TryRemove(socket, out _); }
    }

    /// <summary>One whole text message, or null when the client closed.</summary>
    private static async Task<string?> ReadTextAsync(WebSocket socket, byte[] buffer, CancellationToken ct)
    {
        using var message = new MemoryStream();
        WebSocketReceiveResult result;
        do
        {
            result = await socket.ReceiveAsync(buffer, ct);
            if (result.MessageType == WebSocketMessageType.Close) return null;
            message.Write(buffer, 0, result.Count);
        } while (!result.EndOfMessage);
        return Encoding.UTF8.GetString(message.ToArray());
    }
}
