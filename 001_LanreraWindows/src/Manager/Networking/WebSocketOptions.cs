namespace Lanrera.Windows.Manager.Networking;

/// <summary>Where <see cref="WebSocketManager"/> connects.</summary>
public sealed record WebSocketOptions(Uri Uri);
