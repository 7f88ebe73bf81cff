using System.Runtime.Versioning;

namespace Lanrera.Avalonia.Platform.Linux;

/// <summary>
/// Linux 구현 묶음 — 비밀 보호, 통로 찌꺼기 치우기, URL 스킴 등록(xdg)만 채우고, 나머지 자리는 기본 묶음과 같다.
/// </summary>
[SupportedOSPlatform("linux")]
public static class LinuxAdapters
{
    public static PlatformAdapters Create() => PlatformAdapters.CreateDefault() with
    {
        SecretProtector = new LinuxFileKeySecretProtector(),
        StalePipeCleaner = new PipeFileCleaner(),
        SchemeRegistrar = new LinuxUrlSchemeRegistrar(),
    };
}
