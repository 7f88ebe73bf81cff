using Lanrera.Windows.ViewModels;

namespace Lanrera.Avalonia.Platform;

/// <summary>
/// 이 판의 <see cref="ISecretVault"/> 자리다 — OS 자격 증명 저장소에 아직 붙지 않아 모든 호출이
/// <see cref="PlatformNotSupportedException"/>을 던지고, 호출부는 DPAPI 폴백을 탄다.
/// </summary>
public sealed class AvaloniaSecretVault : ISecretVault
{
    private const string Why = "아발론 판은 아직 OS 자격 증명 저장소에 붙어 있지 않다 — 호출부가 DPAPI 폴백을 탄다";

    /// <summary>
    /// Every member throws, so callers must catch PlatformNotSupportedException rather than test
    /// for null.
    /// </summary>
    public VaultEntry? Retrieve(string resource, string userName) => throw new PlatformNotSupportedException(Why);

    public IReadOnlyList<VaultEntry> FindAllByResource(string resource) => throw new PlatformNotSupportedException(Why);

    public IReadOnlyList<VaultEntry> RetrieveAll() => throw new PlatformNotSupportedException(Why);

    public void Add(string resource, string userName, string password) => throw new PlatformNotSupportedException(Why);

    public void Remove(string resource, string userName) => throw new PlatformNotSupportedException(Why);
}
