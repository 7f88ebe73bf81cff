namespace Lanrera.Avalonia.Platform;

/// <summary>OS 스크롤 한 건 — 정밀 스크롤 여부와 두 축의 변화량.</summary>
public readonly record struct OsScrollSample(bool IsPrecise, double DeltaX, double DeltaY);
