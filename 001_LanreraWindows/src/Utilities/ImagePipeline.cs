/*
 * Deletes the avatars folder under the cache directory with all its contents. Any exception is
 * logged as a warning and swallowed, so clearing never throws to the caller.
 */
using Lanrera.Windows.Core;
using Serilog;

namespace Lanrera.Windows.Utilities;

public sealed class ImagePipeline
{
    private readonly AppPaths _paths;

    public ImagePipeline(AppPaths paths)
    {
        _paths = paths;
    }

    public void ClearAllCache()
    {
        try
        {
            string avatarDir = Path.Combine(_paths.CacheDir, "avatars");
            if (Directory.Exists(avatarDir))
            {
                Directory.Delete(avatarDir, true);
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[ImagePipeline] 아바타 캐시 정리 실패 — 계속 진행");
        }
    }
}
