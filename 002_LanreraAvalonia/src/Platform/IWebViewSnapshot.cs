/*
 * Asynchronously captures a bitmap of the surface behind a platform handle, which may be null.
 */
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace Lanrera.Avalonia.Platform;

public interface IWebViewSnapshot
{
    Task<Bitmap?> CaptureAsync(IPlatformHandle handle);
}
