/*
 * Log levels run from Debug at 0 to Critical at 4; Disabled is 999.
 */
namespace Lanrera.Windows.Logger;

public enum LogLevel
{
    Debug,
    Info,
    Warning,
    Error,
    Critical,
    Disabled = 999,
}
