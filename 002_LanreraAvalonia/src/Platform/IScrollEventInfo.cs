/*
 * Exposes the current OS scroll sample, which may be null.
 */
namespace Lanrera.Avalonia.Platform;

public interface IScrollEventInfo
{
    OsScrollSample? Current { get; }

}
