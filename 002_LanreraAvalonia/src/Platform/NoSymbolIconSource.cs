namespace Lanrera.Avalonia.Platform;

/// <summary>심볼 팩이 없는 출처 — 언제나 null.</summary>
public sealed class NoSymbolIconSource : ISymbolIconSource
{
    /// <summary>
    /// Always null, so callers fall back to their own icon.
    /// </summary>
    public SymbolImage Render(string name, double pointSize, SymbolWeight weight, SymbolScale scale, double renderScaling)
    {
        return null;
    }
}
