/*
 * Renders a named symbol image at a given point size, weight, scale and render scaling.
 */
namespace Lanrera.Avalonia.Platform;

public enum SymbolScale
{
    Small,
    Medium,
    Large,
}

public interface ISymbolIconSource
{
    SymbolImage Render(
        string name,
        double pointSize,
        SymbolWeight weight,
        SymbolScale scale,
        double renderScaling);
}
