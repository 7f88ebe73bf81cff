namespace Lanrera.Windows.EmailLogic;

/// <summary>
/// ClientId8 is kept exactly as given; nothing here checks its length or format.
/// </summary>
public sealed record OutboxFailureInfo(string ClientId8, string Code, DateTimeOffset At);
