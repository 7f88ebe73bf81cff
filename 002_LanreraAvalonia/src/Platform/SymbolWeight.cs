namespace Lanrera.Avalonia.Platform;

/// <summary>심볼 굵기 — 가는 것부터 굵은 것까지.</summary>
public enum SymbolWeight
{
    UltraLight,
    Thin,
    Light,
    Regular,
    Medium,
    Semibold,
    Bold,
    Heavy,
    Black,
}
