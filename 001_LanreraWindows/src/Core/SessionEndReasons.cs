/*
 * Session end reason codes; the last one uses a WS prefix instead of SESSION.
 */
namespace Lanrera.Windows.Core;

public static class SessionEndReasons
{
    public const string Idle = "SESSION_IDLE";
    public const string MaxAge = "SESSION_MAX_AGE";
    public const string Reused = "SESSION_REUSED";
    public const string TakenOver = "WS_TAKEN_OVER";
}
